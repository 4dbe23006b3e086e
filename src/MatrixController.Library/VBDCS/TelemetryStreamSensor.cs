/*
 * Holds one telemetry sensor reading and writes it to the database through an entity context.
 * Instances must come from TelemetryStreamKLV_Create, which stores the connection details from the
 * "VBMaster" configuration entry that Save needs. Callers then fill the reading through the
 * setters, and Save inserts it with a timecode taken from the database server clock rather than
 * from the TimeCode property.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using NLog;

namespace MatrixController.Library.VBDCS
{
    public class TelemetryStreamSensor
    {
        private int _KLVStreamSourceID;
        private string _TimeCode;
        private int _Frame;
        private string _Mn;
        private string _Sa;
        private string _So;
        private string _Sl;
        private string _Ai;
        private string _Ih;
        private Decimal _SaDecimal;
        private Decimal _SoDecimal;
        private Decimal _TaDecimal;
        private Decimal _ToDecimal;
        private string _RawData;

        public int KLVStreamSourceID
        {
            get { return _KLVStreamSourceID; }
            set { _KLVStreamSourceID = value; }
        }
        public string TimeCode
        {
            get { return _TimeCode; }
            set { _TimeCode = value; }
        }
        public int Frame
        {
            get { return _Frame; }
            set { _Frame = value; }
        }
        public string Mn
        {
            get { return _Mn; }
            set { _Mn = value; }
        }
        public string Sa
        {
            get { return _Sa; }
            set { _Sa = value; }
        }
        public string So
        {
            get { return _So; }
            set { _So = value; }
        }
        public string Sl
        {
            get { return _Sl; }
            set { _Sl = value; }
        }
        public string Ai
        {
            get { return _Ai; }
            set { _Ai = value; }
        }
        public string Ih
        {
            get { return _Ih; }
            set { _Ih = value; }
        }
        public Decimal SaDecimal
        {
            get { return _SaDecimal; }
            set { _SaDecimal = value; }
        }
        public Decimal SoDecimal
        {
            get { return _SoDecimal; }
            set { _SoDecimal = value; }
        }
        public Decimal TaDecimal
        {
            get { return _TaDecimal; }
            set { _TaDecimal = value; }
        }
        public Decimal ToDecimal
        {
            get { return _ToDecimal; }
            set { _ToDecimal = value; }
        }
        public string RawData
        {
            get { return _RawData; }
            set { _RawData = value; }
        }
        private SqlConnectionStringBuilder _SqlConnectionString;
        private SqlConnectionStringBuilder SqlConnectionString
        {
            get { return _SqlConnectionString; }
            set { _SqlConnectionString = value; }
        }
        private Boolean _result;
        private Boolean result
        {
            get { return _result; }
            set { _result = value; }
        }
        // Factory for TelemetryImportService
        public static TelemetryStreamSensor TelemetryStreamKLV_Create(Dictionary<string, string> configuration)
        {
            TelemetryStreamSensor telemetryStreamSensor = new TelemetryStreamSensor();
            // A missing "VBMaster" key throws KeyNotFoundException. An instance built with new
            // leaves this builder null, so its Save fails with NullReferenceException.
            telemetryStreamSensor.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);

            return telemetryStreamSensor;
        }
        public bool Save()
        {
            DataPortal_Insert();
            // Returns true after a successful insert; a failed insert surfaces as an exception
            // from DataPortal_Insert rather than as false.
            return result;
        }
        public override string ToString()
        {
            // Only the first six values appear; the decimals, Sl, Ai, Ih and RawData are left out.
            return string.Format("KLVStreamSourceID:{0} TimeCode:{1} Frame:{2} Mn:{3} Sa:{4} So:{5}",
                KLVStreamSourceID, TimeCode, Frame, Mn, Sa, So);
        }


        /*Data Method */
        private void DataPortal_Insert()
        {
            // Fills placeholders {0} to {3} of the named connection string with the server,
            // database, user and password parsed from the VBMaster string.
            string connstr = string.Format(MatrixController.Library.Global.GetConnectionString("DCS_TESTEntities"),
                SqlConnectionString.DataSource, SqlConnectionString.InitialCatalog, SqlConnectionString.UserID, SqlConnectionString.Password);
            // Passing false makes the manager treat connstr as a complete connection string rather
            // than as a configuration name.
            using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.DCS_TESTEntities>.GetManager(connstr, false))
            {
                try
                {
                    // Taking the time from the database server puts every saved row on that
                    // server's clock, whichever machine calls Save.
                    DateTime datetimeNow = ctx.ObjectContext.ExecuteStoreQuery<DateTime>("select getdate()").First();

                    decimal msecDec = datetimeNow.Millisecond / 1000m;
                    // Milliseconds become a frame count at 30 per second: 500 ms gives 0.5 × 30 =
                    // 15, and 999 ms gives floor(29.97) = 29, so frames stay within 00 to 29.
                    decimal ff = Math.Floor(msecDec * 30);
                    string hmsec = datetimeNow.ToString("HH:mm:ss");
                    // For example, 14:03:07 plus 500 ms becomes "14:03:07:15".
                    string timeCode = hmsec + ":" + ff.ToString("00");

                    // The computed timeCode is sent in place of the TimeCode property, Frame is
                    // not passed, and the two empty strings fill the slots after So.
                    ctx.ObjectContext.AddTelemetryStreamSensor(KLVStreamSourceID, datetimeNow, timeCode,
                    Mn, Sa, So, "", "", Sl, Ai, Ih, SaDecimal, SoDecimal, TaDecimal, ToDecimal, RawData);
                    // Reached only when the insert call returns; if it throws, result keeps its
                    // previous value.
                    result = true;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
        }
    }
}
