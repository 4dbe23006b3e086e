/*
 * Loads every row of the EncodeProfiles table into a read-only Csla list. The factory wraps the
 * target database in a Criteria and passes it to DataPortal.Fetch, which runs DataPortal_Fetch.
 * That fills a connection string template with the database's details, opens a managed object
 * context, and builds each EncodeProfileInfo child from its entity, the server's current time and
 * the context.
 */
using System;
using Csla;
using Csla.Data;
using System.Linq;
using MatrixController.DataAccess;

namespace MatrixController.Library.VBMaster
{
	[Serializable]
	public class EncodeProfileList : ReadOnlyListBase<EncodeProfileList, EncodeProfileInfo>
    {
        #region Business Properties and Methods

        #region Factory Methods
        public static EncodeProfileList GetEncodeProfileListAll(DBSchema db)
        {
            return DataPortal.Fetch<EncodeProfileList>(new Criteria()
            {
                Database = db
            });

        }

        private EncodeProfileList() 
        {

        }

        [Serializable]
        private class Criteria
        {
            private DBSchema _db;
            public DBSchema Database { get { return _db; } set { _db = value; } }
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            this.RaiseListChangedEvents = false;
            string connString = Global.GetConnectionString("DCS_TESTEntities");
            // The template's placeholders {0} to {3} receive server, database name, username and
            // password in that order.
            string conn = string.Format(connString, crit.Database.Server, crit.Database.DBName, crit.Database.Username, crit.Database.Password);
            using(var ctx = ObjectContextManager<DCS_TESTEntities>.GetManager(conn, false))
            {
                try
                {
                    var r = from p in ctx.ObjectContext.EncodeProfiles select p;
                    // The server time is queried again for each profile rather than once for the
                    // whole list.
                    foreach (EncodeProfile ep in r)
                        this.Add(DataPortal.FetchChild<EncodeProfileInfo>(ep, ctx.ObjectContext.ExecuteStoreQuery<DateTime>("select getdate()").First(), ctx));
                }
                catch (Exception e)
                {
                    // Logs the message and stack trace, then rethrows so the data portal caller
                    // still receives the failure.
                    MatrixController.Library.CommonLibrary.TextLogger.Trace(e.Message + e.StackTrace);
                    throw;
                }
            }
            this.RaiseListChangedEvents = true;
        }

        #endregion

        #endregion
	}
}
