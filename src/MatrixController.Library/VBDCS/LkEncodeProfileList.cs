/*
 * Loads every encode profile from a VBMaster database, ordered by ID, into a read-only list. The
 * caller supplies a plain SQL Server connection string, which is turned into an entity connection
 * string by filling the "DCS_TESTEntities" template. The database clock is read once, and that
 * same time is handed to each profile as it is created.
 */
using MatrixController.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using Csla;
using Csla.Data;

namespace MatrixController.Library.VBDCS
{
    [Serializable]
    public class LkEncodeProfileList : ReadOnlyListBase<LkEncodeProfileList, LkEncodeProfileInfo>
    {
        #region Factory Methods
        public static LkEncodeProfileList GetLkEncodeProfileListAll(Dictionary<string, string> configuration)
        {
            // Uses the "VBMaster" entry; a dictionary without that key throws
            // KeyNotFoundException.
            return GetLkEncodeProfileListAll(configuration["VBMaster"]);
        }

        /// <summary>
        /// All encode profiles of the VBMaster database that the SQL Server connection string names
        /// </summary>
        public static LkEncodeProfileList GetLkEncodeProfileListAll(string vbMasterConnectionString)
        {
            return DataPortal.Fetch<LkEncodeProfileList>(new Criteria() { ConnectionString = vbMasterConnectionString });
        }

        private LkEncodeProfileList()
        {
        }

        [Serializable]
        private class Criteria
        {
            public string ConnectionString { get; set; }
        }
        #endregion

        #region Data Access
        private void DataPortal_Fetch(Criteria crit)
        {
            // Turns off change notifications so that adding each profile does not raise an event;
            // they are turned back on after the load.
            RaiseListChangedEvents = false;
            var sqlbuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(crit.ConnectionString);
            // The template receives data source, catalog, user ID and password as arguments 0 to
            // 3. A connection string with integrated security therefore fills the last two with
            // empty text.
            string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), sqlbuilder.DataSource, sqlbuilder.InitialCatalog, sqlbuilder.UserID, sqlbuilder.Password);
            // The second argument changes nothing here. A context for the same connection string
            // is shared with any manager already open on this thread.
            using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
            {
                // Reading the server's time once gives every profile the same reference time,
                // taken from the database clock rather than the local one.
                DateTime currentTime = ctx.ObjectContext.ExecuteStoreQuery<DateTime>("select getdate()").First();
                foreach (EncodeProfile profile in ctx.ObjectContext.EncodeProfiles.OrderBy(r => r.ID).ToList())
                    Add(DataPortal.FetchChild<LkEncodeProfileInfo>(profile, currentTime));
            }
            RaiseListChangedEvents = true;
        }
        #endregion
    }
}
