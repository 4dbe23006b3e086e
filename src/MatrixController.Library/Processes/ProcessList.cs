/*
 * Reads application-process rows from the configuration database into a read-only list of
 * ProcessInfo children, using one of three CSLA data-portal fetches. Each public factory packs a
 * target object and a query kind into a private Criteria and sends it to DataPortal_Fetch. That
 * method picks its branch from whether the target is null and then from MethodTypeFactory. It
 * returns every process, the processes whose ServerNameID equals a server's, or those matched by
 * name to the installed Windows-service components of a system.
 */
using Csla;
using System;
using System.Linq;
using MatrixController.Library.SystemObject;
using MatrixController.Library.Servers;

namespace MatrixController.Library.Processes
{
    [Serializable]
    public class ProcessList : ReadOnlyListBase<ProcessList, ProcessInfo>
    {
        /// <summary>
        /// A null CurrentObject sends DataPortal_Fetch down the unfiltered branch, whatever
        /// MethodTypeFactory holds.
        /// </summary>
        public static ProcessList GetVBDCSProcessesAll()
        {
            return DataPortal.Fetch<ProcessList>(new Criteria() { CurrentObject = null });
        }

        /// <summary>
        /// A null system also yields null CurrentObject, so this returns every process rather than
        /// an empty list.
        /// </summary>
        public static ProcessList GetVBDCSProcessesBySystem(SystemObject.SystemObject system)
        {
            return DataPortal.Fetch<ProcessList>(new Criteria() { CurrentObject = system, MethodTypeFactory = Criteria.MethodType.GetVBDCSProcessesBySystem });
        }

        /// <summary>
        /// A null server likewise falls through to the unfiltered branch and returns all processes.
        /// </summary>
        public static ProcessList GetVBDCSProcessesByServer(Server server)
        {
            return DataPortal.Fetch<ProcessList>(new Criteria() { CurrentObject = server, MethodTypeFactory = Criteria.MethodType.GetVBDCSProcessesByServer });
        }

        /// <summary>
        /// Private so that instances come only from the factory methods through the data portal.
        /// </summary>
        private ProcessList() { }
        [Serializable]
        private class Criteria
        {
            private object currentObject;
            public object CurrentObject { get { return currentObject; } set { currentObject = value; } }
            private MethodType methodType;
            public MethodType MethodTypeFactory { get { return methodType; } set { methodType = value; } }
            /// <summary>
            /// These values matter only for a non-null CurrentObject, and anything other than
            /// GetVBDCSProcessesByServer takes the system path. The default,
            /// GetVBDCSProcessesBySystem, is the first member.
            /// </summary>
            public enum MethodType
            {
                GetVBDCSProcessesBySystem,
                GetVBDCSProcessesByServer
            }
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            RaiseListChangedEvents = false;
            using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                if (crit.CurrentObject == null)
                {
                    var result = from r in ctx.ObjectContext.AppProcesses
                                 select r;
                    var dataList = result.ToList();
                    foreach (var data in dataList)
                    {
                        Add(DataPortal.FetchChild<ProcessInfo>(data));
                    }
                }
                else
                {
                    if (crit.MethodTypeFactory == Criteria.MethodType.GetVBDCSProcessesByServer)
                    {
                        // Processes belong to a server only through an equal ServerNameID.
                        var server = crit.CurrentObject as Server;
                        try
                        {
                            var result = from r in ctx.ObjectContext.AppProcesses
                                         where r.ServerNameID == server.ServerNameID
                                         select r;

                            var dataList = result.ToList();
                            foreach (var data in dataList)
                            {
                                Add(DataPortal.FetchChild<ProcessInfo>(data));
                            }
                        }
                        catch (Exception) { throw; }
                    }
                    else
                    {
                        var system = crit.CurrentObject as SystemObject.SystemObject;
                        try
                        {
                            // Keeps only components of this system that are installed, sit on a
                            // non-deleted server and whose class type is WINSERVICE.
                            var componentQuery = from r in ctx.ObjectContext.SystemComponents
                                          where r.System_Id == system.System_Id &&
                                                r.Component.Component_IsInstalled == true &&
                                                r.Component.ServerName.Server_IsDeleted == false &&
                                                r.Component.ComponentClass.ComponentTypeID == (int)Enums.ComponentType.WINSERVICE
                                          select r.Component;
                            var components = componentQuery.ToList();
                            // Loads every AppProcess row once, so each component's filter runs in
                            // memory instead of sending one query per component.
                            var processes = ctx.ObjectContext.AppProcesses.ToList();
                            var appProcesses = new System.Collections.Generic.List<DataAccess.AppProcess>();
                            foreach (var component in components)
                            {
                                // Value throws if ComponentServiceType is null, and the indexer
                                // throws if the service type has no entry in the dictionary.
                                var applications = Enums.ServiceApplicationDictionary.DicServiceApplication[(Enums.ServiceType)component.ComponentClass.ComponentServiceType.Value];
                                var serverProcesses = processes.Where(r => r.ServerNameID == component.ServerNameID);
                                // Matches case-insensitive name prefixes. For example, an
                                // application entry "Abc" matches a process named "ABCService" but
                                // not "XAbc".
                                var matchingProcesses = serverProcesses.Where(p => applications.Any(q => p.AppProcess_Name.ToLower().StartsWith(q.ToLower())));

                                // Nothing removes duplicates, so a process matched by two
                                // components on the same server is added once per component.
                                foreach (var p in matchingProcesses)
                                {
                                    Add(DataPortal.FetchChild<ProcessInfo>(p));
                                }
                            }
                        }
                        catch (Exception) { throw; }
                    }
                }
            }
            RaiseListChangedEvents = true;
        }
    }
}
