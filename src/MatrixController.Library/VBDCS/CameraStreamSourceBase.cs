/*
 * Looks up one camera stream source by id in a database whose location comes from the "VBMaster"
 * entry of a configuration dictionary. The static factory parses that entry into a
 * SqlConnectionStringBuilder and stores it on the new object. It then calls DataPortal_Fetch
 * directly rather than going through CSLA's data portal. The fetch builds a connection string from
 * the builder's parts and copies the matching row's three fields. When no row matches, or any
 * exception occurs, the properties keep their defaults: SourceId stays 0 and both strings stay
 * null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController;

namespace MatrixController.Library.VBDCS
{
    public class CameraStreamSourceBase
    {
        public int SourceId { get; set; }
        public string StreamAddress { get; set; }
        public string StreamSource { get; set; }

        /* Retrieve the SQLConnectionstring to populate StreamAddress */
        private SqlConnectionStringBuilder SqlConnectionString { get; set; }

        /// <summary>
        /// The "VBMaster" key is read outside any try block, so a missing key throws
        /// KeyNotFoundException to the caller.
        /// </summary>
        public static CameraStreamSourceBase GetCameraStreamSourceBaseBase(Dictionary<string, string> configuration, /* In the Config */int sourceId /* From SourceType/SourceId from the Schedule */)
        {
            /* Fake out the Factory Method Needed */
            CameraStreamSourceBase item = new CameraStreamSourceBase();

            /* Send in our connection builder so we can fetch from DCS_TEST */
            item.SqlConnectionString = new SqlConnectionStringBuilder(configuration["VBMaster"]);

            /* SourceId is our Primary Key */
            item.DataPortal_Fetch(new Criteria() { SourceId = sourceId });
            return item;
        }

        #region Data Access

        [Serializable()]
        private class Criteria
        {
            public int SourceId { get; set; }
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            // The format string from Global must take the data source, catalog, user and password
            // as placeholders {0} to {3}, in that order.
            string cs = string.Format(Global.GetConnectionString("DCS_TESTEntities"), this.SqlConnectionString.DataSource, this.SqlConnectionString.InitialCatalog, this.SqlConnectionString.UserID, this.SqlConnectionString.Password);
            try
            {
                using (var ctx = ObjectContextManager<MatrixController.DataAccess.DCS_TESTEntities>.GetManager(cs, false))
                {
                	// SingleOrDefault returns null when no row matches. When more than one row
                	// matches it throws, which the empty catch swallows.
                	var source =  ctx.ObjectContext.CameraStreamSources.Where(item => item.SourceId == crit.SourceId).SingleOrDefault();
                    if (source != null) {
                        this.SourceId = source.SourceId;
                        this.StreamAddress = source.StreamAddress;
                        this.StreamSource = source.StreamSource;
                    }
                
                }
            }
            catch (Exception) {
                 // ignore - will just return nothing
            }
            
        }
        #endregion
    }
}
