/*
 * Fetches the VirtualLoggerClient rows with a given ID from the VBMaster database named in a
 * configuration dictionary and returns the first as a read-only item. It rebuilds the entity
 * connection string from the SQL Server connection string the same way the encode profile list
 * does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;

namespace MatrixController.Library.VBDCS
{
    [Serializable()]
    public class VirtualLoggerClientList : ReadOnlyListBase<VirtualLoggerClientList, VirtualLoggerClientInfo>
    {
        #region Factory Methods
        /// <summary>
        /// The virtual logger client of the VBMaster database that the configuration names
        /// </summary>
        public static VirtualLoggerClientInfo GetOneVirtualLoggerClient(Dictionary<string, string> configuration, int id)
        {
            // Needs a "VBMaster" entry in the configuration. It returns null when no client has
            // the ID, and the first loaded client when several share it.
            return DataPortal.Fetch<VirtualLoggerClientList>(new Criteria() { ConnectionString = configuration["VBMaster"], Id = id }).FirstOrDefault();
        }

        private VirtualLoggerClientList()
        {
        }

        [Serializable]
        private class Criteria
        {
            public string ConnectionString { get; set; }
            public int Id { get; set; }
        }
        #endregion

        #region Data Access
        private void DataPortal_Fetch(Criteria crit)
        {
            RaiseListChangedEvents = false;
            var sqlbuilder = new System.Data.SqlClient.SqlConnectionStringBuilder(crit.ConnectionString);
            // Data source, catalog, user ID and password fill arguments 0 to 3 of the
            // "DCS_TESTEntities" template.
            string connectionString = string.Format(Library.Global.GetConnectionString("DCS_TESTEntities"), sqlbuilder.DataSource, sqlbuilder.InitialCatalog, sqlbuilder.UserID, sqlbuilder.Password);
            using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
            {
                // Filtering on Id happens in the query, so only matching rows are loaded before
                // ToList.
                foreach (VirtualLoggerClient client in ctx.ObjectContext.VirtualLoggerClients.Where(r => r.Id == crit.Id).ToList())
                    Add(DataPortal.FetchChild<VirtualLoggerClientInfo>(client));
            }
            RaiseListChangedEvents = true;
        }
        #endregion
    }
}
