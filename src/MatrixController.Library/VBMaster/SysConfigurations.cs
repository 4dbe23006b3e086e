/*
 * Builds an editable list that holds a single SysConfiguration assembled from the WebRoots table
 * of a chosen database. The DBServer overload copies the server name, database name and
 * credentials into a DBSchema and calls the DBSchema overload. That overload passes them through
 * Criteria to DataPortal_Fetch. The fetch reads every WebRoots row and maps the DEFAULT, PRODUCT
 * and ARCHIVE formats onto a VBMasterSysConfig. It then creates the one child from that config
 * plus the schema.
 */
using System;
using System.Linq;
using Csla;
using MatrixController.DataAccess;
using Csla.Data;

namespace MatrixController.Library.VBMaster
{
    [Serializable()]
    public class SysConfigurations : BusinessBindingListBase<SysConfigurations, SysConfiguration>
    {
        [Serializable]
        private class Criteria
        {
            private DBSchema _db;
            public DBSchema Database { get { return _db; } set { _db = value; } }
        }

        public static SysConfigurations GetSysConfigurationsAll(DBSchema db)
        {
            return DataPortal.Fetch<SysConfigurations>(new Criteria()
                                            {
                                                Database = db
                                            });
        }

        public static SysConfigurations GetSysConfigurationsAll(Library.DBServers.DBServer db)
        {
            return GetSysConfigurationsAll(new DBSchema()
                                                {
                                                    DBName = db.DBServer_DBName,
                                                    Server = db.DBServer_ServerName,
                                                    Username = db.DBServer_Username,
                                                    Password = db.DBServer_Password
                                                });
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            // Change notifications stay off while loading so bound controls are not told about
            // each step; an exception leaves the method through the rethrow before they are turned
            // back on.
            this.RaiseListChangedEvents = false;
            try
            {
                string connection = string.Format(Global.GetConnectionString("DCS_TESTEntities"),
                            crit.Database.Server,
                            crit.Database.DBName,
                            crit.Database.Username,
                            crit.Database.Password);
                var data = new Library.Schema.VBMasterSysConfig();
                using (var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(connection, false))
                {
                    // Select(r => r) returns all rows, unfiltered.
                    var query = ctx.ObjectContext.WebRoots.Select(r => r);
                    foreach (var row in query)
                    {
                        string key = row.WebFormat;
                        // Rows with a null WebFormat are skipped, and any format other than the
                        // three cases below is ignored.
                        if (key != null)
                        {
                            // When two rows share a key, the one enumerated later overwrites the
                            // earlier paths, e.g. two PRODUCT rows leave only the last row's
                            // values.
                            switch (key)
                            {
                                case "DEFAULT":
                                    data.WebRootDefaultPath = row.WebRoot1;
                                    data.FolderDefaultPath = row.FolderPath;
                                    break;
                                case "PRODUCT":
                                    data.WebRootProductPath = row.WebRoot1;
                                    data.FolderProductPath = row.FolderPath;
                                    break;
                                case "ARCHIVE":
                                    data.WebRootArchivePath = row.WebRoot1;
                                    data.FolderArchivePath = row.FolderPath;
                                    break;
                            }
                        }
                    }
                }

                // Exactly one child is added, even when no row matched and the config paths are
                // still unset; the array supplies the config and the schema as the child fetch's
                // two arguments.
                this.Add(DataPortal.FetchChild<SysConfiguration>(new object[] { data, crit.Database }));
            }
            catch (Exception ex)
            {
                throw;
            }
            this.RaiseListChangedEvents = true;
        }

        /// <summary>
        /// Makes one Child_Update call per deleted item and then one per current item. DeletedList
        /// is cleared between the two passes, and change notifications are suppressed throughout.
        /// </summary>
        protected override void DataPortal_Update()
        {
            RaiseListChangedEvents = false;
            for (int i = 0; i < DeletedList.Count(); i++)
            {
                Child_Update();
            }
            DeletedList.Clear();

            for (int i = 0; i < this.Count(); i++)
            {
                Child_Update();
            }

            RaiseListChangedEvents = true;
        }
    }
}
