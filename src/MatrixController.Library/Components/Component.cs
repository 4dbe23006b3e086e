/*
 * Represents one component of a live server as an editable CSLA child whose only persisted change
 * is its membership in a system. The data portal passes each database Component row, together with
 * the system's SystemComponent link rows, to Child_Fetch. Child_Fetch copies the display fields
 * and sets IsInSystem when a link row exists. When the parent saves, Child_Update receives the
 * system id and adds or deletes the link row so the database matches IsInSystem. The other
 * properties are for display and are not written back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Csla;
using Csla.Data;

using MatrixController.DataAccess;
using MatrixController.Library.Enums;

namespace MatrixController.Library.Components
{
    /// <summary>
    /// A component of a live server, and whether it is a member of the system being edited
    /// </summary>
    [Serializable]
    public class Component : BusinessBase<Component>
    {
        #region Properties

        /// <summary>
        /// Each value lives in a CSLA managed field registered this way, so SetProperty marks the
        /// object dirty and raises change notification.
        /// </summary>
        public static readonly PropertyInfo<int> ComponentIDProperty = RegisterProperty<int>(c => c.ComponentID);
        public int ComponentID
        {
            get { return GetProperty<int>(ComponentIDProperty); }
            set { SetProperty<int>(ComponentIDProperty, value); }
        }

        public static readonly PropertyInfo<string> ComponentNameProperty = RegisterProperty<string>(c => c.ComponentName);
        public string ComponentName
        {
            get { return GetProperty<string>(ComponentNameProperty); }
            set { SetProperty<string>(ComponentNameProperty, value); }
        }

        public static readonly PropertyInfo<string> ServerNameProperty = RegisterProperty<string>(c => c.ServerName);
        public string ServerName
        {
            get { return GetProperty<string>(ServerNameProperty); }
            set { SetProperty<string>(ServerNameProperty, value); }
        }

        public static readonly PropertyInfo<string> ServerPrimaryIPAddressProperty = RegisterProperty<string>(c => c.ServerPrimaryIPAddress);
        public string ServerPrimaryIPAddress
        {
            get { return GetProperty<string>(ServerPrimaryIPAddressProperty); }
            set { SetProperty<string>(ServerPrimaryIPAddressProperty, value); }
        }

        public static readonly PropertyInfo<ServiceType> ServiceTypeEnumProperty = RegisterProperty<ServiceType>(c => c.ServiceTypeEnum);
        public ServiceType ServiceTypeEnum
        {
            get { return GetProperty<ServiceType>(ServiceTypeEnumProperty); }
            set { SetProperty<ServiceType>(ServiceTypeEnumProperty, value); }
        }

        public static readonly PropertyInfo<string> Component_ConfigurationProperty = RegisterProperty<string>(c => c.Component_Configuration);
        public string Component_Configuration
        {
            get { return GetProperty<string>(Component_ConfigurationProperty); }
            set { SetProperty<string>(Component_ConfigurationProperty, value); }
        }

        /// <summary>
        /// The only property Child_Update acts on; the rest are never saved by this class.
        /// </summary>
        public static readonly PropertyInfo<bool> IsInSystemProperty = RegisterProperty<bool>(c => c.IsInSystem);
        public bool IsInSystem
        {
            get { return GetProperty<bool>(IsInSystemProperty); }
            set { SetProperty<bool>(IsInSystemProperty, value); }
        }

        #endregion

        #region Data Access

        /// <summary>
        /// Private so instances come only from the data portal; MarkAsChild makes the object save
        /// through its parent rather than on its own.
        /// </summary>
        private Component()
        {
            MarkAsChild();
        }

        private void Child_Fetch(DataAccess.Component data, List<SystemComponent> systemComponents)
        {
            ComponentID = data.ComponentID;
            ComponentName = ComponentsCommand.ResolveComponentName(data);
            ServerName = data.ServerName.ServerName1;
            ServerPrimaryIPAddress = data.ServerName.ServerPrimaryIPAddress;
            // A null service type on the component class maps to ServiceType.None instead of
            // failing the cast.
            ServiceTypeEnum = (ServiceType)data.ComponentClass.ComponentServiceType.GetValueOrDefault((byte)ServiceType.None);
            Component_Configuration = data.Component_Configuration;
            // Membership is decided by ComponentID alone, so duplicate link rows for the same
            // component still give true.
            IsInSystem = systemComponents.Any(r => r.ComponentID == data.ComponentID);
            // MarkOld clears the new and dirty flags that the assignments above set, so a freshly
            // loaded component is not saved unless it is edited.
            MarkOld();
        }

        private void Child_Update(int systemId)
        {
            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                // Looks up this system's existing link row for the component; FirstOrDefault takes
                // the first when duplicates exist.
                var systemComponent = ctx.ObjectContext.SystemComponents.Where(r => r.System_Id == systemId && r.ComponentID == ComponentID).FirstOrDefault();
                // Only two cases write anything: in the system with no row inserts one, and out of
                // the system with a row deletes it. For example, IsInSystem true with no row for
                // system 3 adds the pair (3, ComponentID); the other two combinations leave the
                // table unchanged.
                if (IsInSystem && systemComponent == null)
                    ctx.ObjectContext.SystemComponents.AddObject(new SystemComponent() { System_Id = systemId, ComponentID = ComponentID });
                else if (!IsInSystem && systemComponent != null)
                    ctx.ObjectContext.SystemComponents.DeleteObject(systemComponent);
                // SaveChanges runs for every child, even when nothing changed, so each child
                // commits its own insert or delete.
                ctx.ObjectContext.SaveChanges();
            }
        }

        #endregion
    }
}
