/*
 * A CSLA editable list of DBServer children loaded from the configuration database. Both factory
 * methods build a Criteria and share one DataPortal_Fetch, and the criteria decides whether a
 * placeholder entry is added first. Each child reports insert failures by setting IsObjectValid
 * and ErrorMessage on this list rather than throwing, so callers read those two after a save. The
 * constructor is private, so the factory methods are the only way to get an instance.
 */
using System;
using System.Linq;
using Csla;
using Csla.Data;
using MatrixController;
using static MatrixController.Library.App_Util;
using System.Data.SqlClient;

namespace MatrixController.Library.DBServers
{
    [Serializable()]
    public class DBServers : BusinessBindingListBase<DBServers, DBServer>
    {
        #region CRITERIA

        [Serializable()]
        private class Criteria
        {
            /// <summary>
            /// These values choose between a plain fetch and a fetch with a placeholder entry at
            /// the front.
            /// </summary>
            public enum FactoryMethod { GetDBServersAll, GetDBServersAllWithDummyData }
            public FactoryMethod FactoryMethodType { get; set; }
        }

        #endregion

        #region VARIABLES

        /// <summary>
        /// This starts true and is only set back to false by a child's failed insert.
        /// </summary>
        private Boolean _IsObjectValid = true;
        public Boolean IsObjectValid
        {
            get { return _IsObjectValid; }
            set { _IsObjectValid = value; }
        }
        private string _ErrorMessage;
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; }
        }
        #endregion

        #region FACTORY METHODS

        public static DBServers GetDBServersAll()
        {
            Criteria crit = new Criteria();
            crit.FactoryMethodType = Criteria.FactoryMethod.GetDBServersAll;
            return DataPortal.Fetch<DBServers>(crit);
        }

        public static DBServers GetDBServersAllWithDummyData()
        {
            Criteria crit = new Criteria();
            crit.FactoryMethodType = Criteria.FactoryMethod.GetDBServersAllWithDummyData;
            return DataPortal.Fetch<DBServers>(crit);
        }
        #endregion

        #region DATA ACCESS

        private DBServers()
        {
            IsObjectValid = true;
            /* Use factory methods and do not use direct creation.*/
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            // Turning off list-change events avoids raising one event per Add. They are switched
            // back on once loading ends.
            this.RaiseListChangedEvents = false;
           	using (var ctx = ObjectContextManager<MatrixController.DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                var result = from r in ctx.ObjectContext.DBServers
                             select r;
                // The placeholder is added before the stored rows, so it sits at index 0 with id
                // -1.
                if (crit.FactoryMethodType == Criteria.FactoryMethod.GetDBServersAllWithDummyData)
                    this.Add(DataPortal.CreateChild<DBServer>());
                foreach (var DBServer in result)
                {
                    // FetchChild hands each entity to DBServer.Child_Fetch, which decrypts the
                    // password and marks the child old.
                    this.Add(DataPortal.FetchChild<DBServer>(DBServer));
                }
            }
            this.RaiseListChangedEvents = true;
        }

        /// <summary>
        /// Child_Update here is the list's own inherited method, called once for each deleted item
        /// and then once for each remaining item.
        /// </summary>
        protected override void DataPortal_Update()
        {
           this.RaiseListChangedEvents = false;
            // loop through each deleted child object and call its Update() method
            for (int i = 0; i < this.DeletedList.Count(); i++)
            {
                Child_Update();
            }
            // removed all deleted objects from the list
            this.DeletedList.Clear();
            // loop through each non-deleted child object and call its Update() method
            for (int i = 0; i < this.Count(); i++)
            {
                Child_Update();
            }
            this.RaiseListChangedEvents = true;
        }
        #endregion
    }
}
