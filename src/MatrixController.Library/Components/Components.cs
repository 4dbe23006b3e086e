/*
 * Lists installed components on non-deleted servers that are not linked to any other live system,
 * so they can be chosen for one system. The static factory sends a Criteria with the system id
 * through the CSLA data portal to DataPortal_Fetch. That method loads the candidates and the
 * system's existing SystemComponent rows, then builds one Component child per remaining candidate.
 * Saving goes through Save(int), which stores the system id in a field before the base Save runs,
 * so DataPortal_Update can read it.
 */
using System;
using System.Data;
using System.Linq;

using Csla;
using Csla.Data;

using MatrixController.DataAccess;
using MatrixController.Library.Servers;
using MatrixController.Library.SystemObject;

namespace MatrixController.Library.Components
{
    [Serializable]
    public class Components : BusinessBindingListBase<Components, Component>
    {
        #region

        [Serializable]
        private class Criteria
        {
            int _system_Id;

            public int System_Id
            {
                get { return _system_Id; }
                set { _system_Id = value; }
            }

            public Criteria() { }
        }

        public static Components GetComponentsAllWithoutSystem(int system_Id)
        {
            return DataPortal.Fetch<Components>(new Criteria { System_Id = system_Id });
        }
        #endregion

        int _system_Id;
        private int System_Id
        {
            get { return _system_Id; }
            set { _system_Id = value; }
        }

        public Components()
        {
        }

        public Components Save(int systemId)
        {
            // The id must be set before Save is called, because DataPortal_Update reads System_Id
            // from this field rather than taking a parameter.
            System_Id = systemId;
            return Save();
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            // List-changed events are off while children are added, so bound controls are not
            // notified once per Add; they are switched back on at the end.
            RaiseListChangedEvents = false;

            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                // Both queries are materialised with ToList before the loop. The same
                // systemComponents list is handed to every child fetch, so each child can find its
                // own link to the requested system.
                var components = ctx.ObjectContext.Components.Where(r => r.ServerName.Server_IsDeleted == false && r.Component_IsInstalled == true).ToList();
                var systemComponents = ctx.ObjectContext.SystemComponents.Where(r => r.System_Id == crit.System_Id).ToList();
                
                foreach (DataAccess.Component Component in components)
                {
                    // Each candidate costs one extra query. Components linked only to
                    // crit.System_Id still pass, so a system's current components stay in its own
                    // list.
                    if (!IsAlreadyAssociated(ctx, Component.ComponentID, crit.System_Id))
                        Add(DataPortal.FetchChild<Component>(Component, systemComponents));
                }
            }
            RaiseListChangedEvents = true;
        }

        /// <summary>
        /// find out if the component is already associated to another system
        /// exception is if the component is already associated to the same system.
        /// this is excepted because of the implementation of Save AND RETURN
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="componentId"></param>
        /// <param name="exceptSystemId"></param>
        /// <returns></returns>
        private bool IsAlreadyAssociated(ObjectContextManager<VBDCS_CONFIGEntities> ctx, int componentId, int exceptSystemId)
        {
            // SingleOrDefault returns null when there is no match and throws
            // InvalidOperationException if the component is linked to two or more other
            // non-deleted systems.
            DataAccess.SystemComponent systemComponent = ctx.ObjectContext.SystemComponents
                .Where(r => r.ComponentID == componentId && r.System_Id != exceptSystemId && r.System.System_IsDeleted == false)
                .SingleOrDefault();
            return systemComponent == null ? false : true;
        }

        protected override void DataPortal_Update()
        {
            RaiseListChangedEvents = false;

            for (int index = 0; index < DeletedList.Count(); index++)
            {
                Child_Update(System_Id);
            }
            DeletedList.Clear();

            for (int index = 0; index < this.Count(); index++)
            {
                Child_Update(System_Id);
            }
            RaiseListChangedEvents = true;
        }
    }
}
