/*
 * Loads the editable list of Server children through the CSLA data portal. Each public factory
 * fills a private Criteria object and passes it to DataPortal_Fetch. DataPortal_Fetch picks a
 * query by the criteria's FactoryTypeMethods value and adds one Server child per returned
 * ServerName row. Servers flagged as deleted are filtered out in both queries, and rows are
 * ordered by server name.
 */
using System;
using Csla;
using Csla.Data;
using System.Linq;
using MatrixController.DataAccess;
using MatrixController.Library;



namespace MatrixController.Library.Servers
{
    [Serializable]
    public class Servers : BusinessBindingListBase<Servers, Server>
    {
        #region Factory Methods

        /// <summary>
        /// Gets the List of all Servers
        /// </summary>
        public static Servers GetServers()
        {
            // An id of -1 makes the default query match every server that is not flagged deleted.
            return DataPortal.Fetch<Servers>(
                new Criteria()
                {
                    ServerID = -1
                });
        }

        public static Servers GetServerById(int id)
        {
            return DataPortal.Fetch<Servers>(new Criteria()
            {
                ServerID = id
            });
        }

        public static Servers GetServerBySystemId(int system_id)
        {
            // Setting FactoryTypeMethods routes the fetch to the system-components query. The
            // other factories leave it at Default.
            return DataPortal.Fetch<Servers>(new Criteria()
            {
                System_ID = system_id,
                FactoryTypeMethods = Criteria.FactoryType.GetServerBySystemId
            });
        }
        #endregion Factory Methods

        #region Data Access

        /// <summary>
        /// Selects which query DataPortal_Fetch runs. ServerID is read only by the Default query,
        /// and System_ID only by the system query.
        /// </summary>
        private class Criteria
        {
            int _serverID;
            public int ServerID { get { return _serverID; } set { _serverID = value; } }

            int _system_id;
            public int System_ID { get { return _system_id; } set { _system_id = value; } }


            public enum FactoryType
            {
                Default = 0,
                GetServerBySystemId = 1
            }

            FactoryType _FactoryTypeMethods;
            public FactoryType FactoryTypeMethods
            {
                get { return _FactoryTypeMethods; }
                set { _FactoryTypeMethods = value; }
            }

            public Criteria()
            {
                FactoryTypeMethods = FactoryType.Default;
            }
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            // List-changed events are switched off while rows are added, so bound controls are not
            // notified once per item. They are switched back on at the end.
            this.RaiseListChangedEvents = false;
            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                if (crit.FactoryTypeMethods == Criteria.FactoryType.Default)
                {

                    // Matches the requested ServerNameID, or any server when ServerID is -1. For
                    // example, GetServerById(7) yields at most the server with id 7, and nothing
                    // if that server is flagged deleted.
                    var sql = from r in ctx.ObjectContext.ServerNames
                              where (r.ServerNameID == crit.ServerID || crit.ServerID == -1) && r.Server_IsDeleted == false
                              orderby r.ServerName1
                              select r;

                    foreach (ServerName data in sql)
                        this.Add(DataPortal.FetchChild<Server>(data));
                }
                else
                {
                    var sql = (from r in ctx.ObjectContext.SystemComponents
                              where r.System_Id == crit.System_ID && r.Component.ServerName.Server_IsDeleted == false
                              select r.Component.ServerName);

                    // Several components of one system can sit on the same server, so grouping by
                    // the server entity itself collapses those repeats to one entry each.
                    var sql2 = from r in sql
                              orderby r.ServerName1
                              group r by new { r } into g
                              select g.Key.r;
                    
                    foreach (ServerName data in sql2)
                        this.Add(DataPortal.FetchChild<Server>(data));
                }
            }
            this.RaiseListChangedEvents = true;
        }

        protected override void DataPortal_Update()
        {
            this.RaiseListChangedEvents = false;
            // Runs one pass per deleted item and then clears DeletedList. It then runs one pass
            // per current item, with list-changed events off throughout.
            for (int i = 0; i < this.DeletedList.Count(); i++)
            {
                Child_Update();
            }
            this.DeletedList.Clear();
            for (int i = 0; i < this.Count; i++)
            {
                Child_Update();
            }
            this.RaiseListChangedEvents = true;
        }

        #endregion Data Access

    }
}
