using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

#if !SILVERLIGHT
using System.Data.SqlClient;
using MatrixController.DataAccess;
#else
#endif

using Csla;
using Csla.Data;

using MatrixController.Library.Servers;
using MatrixController.Library.SystemObject;
using MatrixController.Library.Enums;

namespace MatrixController.Library.Components
{
    [Serializable()]
    public class ComponentList : ReadOnlyListBase<ComponentList, ComponentInfo>
    {
        public static ComponentList GetComponentAllServicesInstalled()
        {
            return DataPortal.Fetch<ComponentList>(new Criteria() { FactoryMethodType = Criteria.FactoryMethod.GetComponentAll });
        }

        public static ComponentList GetComponentListAllBySystem(SystemObject.SystemObject systemObject)
        {
            return DataPortal.Fetch<ComponentList>(new Criteria() { SystemObject = systemObject, FactoryMethodType = Criteria.FactoryMethod.GetComponentListAllBySystem });
        }

        public static ComponentList GetComponentListAllByServer(Server server)
        {
            return DataPortal.Fetch<ComponentList>(new Criteria() { Server = server, FactoryMethodType = Criteria.FactoryMethod.GetComponentListAllByServer });
        }

        public static ComponentList GetComponentWindowsServiceBySystem(SystemObject.SystemObject systemObject)
        {
            return DataPortal.Fetch<ComponentList>(new Criteria() { SystemObject = systemObject, FactoryMethodType = Criteria.FactoryMethod.GetComponentWindowsServiceBySystem });
        }

        public static ComponentList GetComponentWindowsServiceByServer(Server server)
        {
            return DataPortal.Fetch<ComponentList>(new Criteria() { Server = server, FactoryMethodType = Criteria.FactoryMethod.GetComponentWindowsServiceByServer });
        }

        private void DataPortal_Fetch(Criteria crit)
        {
            RaiseListChangedEvents = false;

            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING))
            {
                List<DataAccess.Component> comps = null;
                switch (crit.FactoryMethodType)
                {
                    case Criteria.FactoryMethod.GetComponentAll:
                        comps = ctx.ObjectContext.Components
                                .Where(r => r.ServerName.Server_IsDeleted == false && r.Component_IsInstalled == true)
                                .ToList();
                        break;
                    case Criteria.FactoryMethod.GetComponentWindowsServiceByServer:
                        comps = ctx.ObjectContext.Components
                                .Where(r => r.ServerNameID == crit.Server.ServerNameID && r.Component_IsInstalled == true && (ComponentType)r.ComponentClass.ComponentTypeID == ComponentType.WINSERVICE)
                                .ToList();
                        break;
                    case Criteria.FactoryMethod.GetComponentListAllByServer:
                        comps = ctx.ObjectContext.Components
                                .Where(r => r.ServerNameID == crit.Server.ServerNameID)
                                .ToList();
                        break;
                    case Criteria.FactoryMethod.GetComponentSearchCriteriaBySystem:
                        comps = ctx.ObjectContext.SystemComponents
                                .Where(r => r.System_Id == crit.SystemObject.System_Id
                                && r.Component.ServerName.Server_IsDeleted == false &&
                                r.Component.Component_IsInstalled == true
                                )
                                .Select(r => r.Component)
                                .ToList();
                        break;
                    case Criteria.FactoryMethod.GetComponentWindowsServiceBySystem:
                        comps = ctx.ObjectContext.SystemComponents
                            .Where(r => r.System_Id == crit.SystemObject.System_Id
                            && r.Component.Component_IsInstalled == true
                            && r.Component.ServerName.Server_IsDeleted == false
                            && r.Component.ComponentClass.ComponentTypeID == (int)ComponentType.WINSERVICE
                            )
                            .Select(r => r.Component)
                            .ToList();
                        break;
                    case Criteria.FactoryMethod.GetComponentListAllBySystem:
                        comps = ctx.ObjectContext.SystemComponents
                            .Where(r => r.System_Id == crit.SystemObject.System_Id
                            && r.Component.Component_IsInstalled == true
                            && r.Component.ServerName.Server_IsDeleted == false
                            )
                            .Select(r => r.Component)
                            .ToList();
                        break;
                }

                foreach (var item in comps)
                {
                    Add(DataPortal.FetchChild<ComponentInfo>(item));
                }
            }

            RaiseListChangedEvents = true;
        }

        private static void RegisterIsInstalled(List<ComponentInfo> objList)
        {
            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING))
            {
                foreach (ComponentInfo item in objList)
                {
                    var comp = ctx.ObjectContext.Components.Where(r => r.ComponentID == item.ComponentID).SingleOrDefault();
                    comp.Component_IsInstalled = item.IsInstalled;
                }
                ctx.ObjectContext.SaveChanges();
            }
        }
        #region Factory Methods

        private class Criteria
        {
                public enum FactoryMethod
                {
                    GetComponentListAllByServer,
                    GetComponentWindowsServiceByServer,
                    GetComponentWindowsServiceBySystem,
                    GetComponentAll,
                    GetComponentListAllBySystem,
                    GetComponentSearchCriteriaBySystem,
                    GetComponentWindowsServiceAll
                }

            #region Instance Variables

            private Server _server;
            private SystemObject.SystemObject _systemObject;
            private FactoryMethod _factoryMethodType;

            #endregion

            #region Public Properties
            public Server Server
            {
                get { return _server; }
                set { _server = value; }
            }

            public SystemObject.SystemObject SystemObject
            {
                get { return _systemObject; }
                set { _systemObject = value; }
            }

            public FactoryMethod FactoryMethodType
            {
                get { return _factoryMethodType; }
                set { _factoryMethodType = value; }
            }
            #endregion
        }

        #endregion
    }
}
