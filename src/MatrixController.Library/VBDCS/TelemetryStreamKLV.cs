/*
 * Holds one telemetry record and writes it to the database through a function on the entity
 * context. Callers get an instance from TelemetryStreamKLV_Create, which stores the connection
 * details. They then fill the public properties and call Save, which runs DataPortal_Insert and
 * reports the result.
 */
using System.Data.Entity;
using System.Data.SqlClient;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using System.Collections.Generic;
using VBDCS_Common_Library;

namespace MatrixController.Library.VBDCS
{
    public class TelemetryStreamKLV
    {
        public string VT { get; set; }
        public string Cd { get; set; }
        public string Ct { get; set; }
        public string Cl { get; set; }
        public string Fv { get; set; }
        public string Ic { get; set; }
        public string Ih { get; set; }
        public string Ip { get; set; }
        public string Ir { get; set; }
        public string Iv { get; set; }
        public string Mn { get; set; }
        public string Md { get; set; }
        public string Mt { get; set; }
        public string Pc { get; set; }
        public string Sa { get; set; }
        public string Se { get; set; }
        public string Sl { get; set; }
        public string Sn { get; set; }
        public string So { get; set; }
        public string Sp { get; set; }
        public string Sr { get; set; }
        public string Ta { get; set; }
        public string To { get; set; }
        public string Tw { get; set; }
        public string Te { get; set; }
        public decimal SaDecimal { get; set; }
        public decimal SoDecimal { get; set; }
        public decimal TaDecimal { get; set; }
        public decimal ToDecimal { get; set; }

        public string RawData { get; set; }
        public string VideoTime { get; set; }
        public int EncodeProfileStreamSourceID { get; set; }

        public string BaseISCI { get; set; }


        private SqlConnectionStringBuilder SqlConnectionString { get; set; }
	    private bool result {get;set;}


        public static TelemetryStreamKLV TelemetryStreamKLV_Create(Dictionary<string, string> configuration)
	    {
	        var result = new TelemetryStreamKLV();
            
            // configuration must contain a "VBMaster" entry holding a SQL Server connection
            // string. A missing key throws KeyNotFoundException, and malformed text throws from
            // the builder.
            result.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);
	        return result;
	    }

	    public bool Save()
    	{
            DataPortal_Insert();
            // Returns true only after the insert call returns; a failure in DataPortal_Insert
            // propagates as an exception instead of returning false.
            return result;
	    }

	    private void DataPortal_Insert()
        {
            var constr = Global.GetConnectionString("DCS_TESTEntities");
            // Fills the entity-connection template's four placeholders with the server, database,
            // user and password held by the builder.
            var con = string.Format(constr, SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);

            using (var mgr = ObjectContextManager<DCS_TESTEntities>.GetManager(con, false))
            {
               // Only these fourteen values are sent, in this order; RawData, VideoTime,
               // EncodeProfileStreamSourceID and the remaining string properties are not passed.
               mgr.ObjectContext.AddTelemetryStreamKLV(BaseISCI,To, Ta, So, Sa, Sl, Sr, Se,Ih,VT,SaDecimal,SoDecimal,TaDecimal,ToDecimal);
               result = true;
            }

        }
	}
}
