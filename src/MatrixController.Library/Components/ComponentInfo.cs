/*
 * Holds a read-only snapshot of one component and its server, copied from a database Component row
 * when the data portal loads it as a child. The fields are plain auto-properties rather than CSLA
 * managed properties, so they have no change tracking or rule checks.
 */
using System;
using Csla;
using MatrixController.Library.Enums;

namespace MatrixController.Library.Components
{
    [Serializable]
    public class ComponentInfo : ReadOnlyBase<ComponentInfo>
    {
        #region Properties
        public int ComponentID { get; set; }
        public int ComponentClassID { get; set; }
        public string ComponentName { get; set; }
        public string ComponentServiceName { get; set; }
        public string ComponentVersion { get; set; }
        public ComponentType ComponentType { get; set; }
        public ServiceType ServiceType { get; set; }
        public int ServerNameID { get; set; }
        public string ServerName { get; set; }
        public string ServerPrimaryIPAddress { get; set; }
        public bool IsInstalled { get; set; }
        public int ServiceStatus { get; set; }
        public string ComponentLocation { get; set; }
        #endregion

        #region Data Access
        /// <summary>
        /// Nullable columns fall back to defaults: a missing type id becomes (ComponentType)0, a
        /// missing service type becomes ServiceType.None, IsInstalled becomes false and
        /// ServiceStatus becomes 0. The name comes from the same ComponentsCommand helper used by
        /// the editable Component, so both show the same name.
        /// </summary>
        private void Child_Fetch(MatrixController.DataAccess.Component data)
        {
            ComponentID = data.ComponentID;
            ComponentClassID = data.ComponentClassID;
            ComponentName = ComponentsCommand.ResolveComponentName(data);
            ComponentServiceName = data.ComponentClass.ComponentServiceName;
            ComponentVersion = data.ComponentVersion;
            ComponentType = (ComponentType)data.ComponentClass.ComponentTypeID.GetValueOrDefault();
            ServiceType = (ServiceType)data.ComponentClass.ComponentServiceType.GetValueOrDefault((byte)ServiceType.None);
            ServerNameID = data.ServerNameID;
            ServerName = data.ServerName.ServerName1;
            ServerPrimaryIPAddress = data.ServerName.ServerPrimaryIPAddress;
            IsInstalled = data.Component_IsInstalled.GetValueOrDefault();
            ServiceStatus = data.Component_ServiceStatus.GetValueOrDefault();
            ComponentLocation = data.Component_Location;
        }
        #endregion
    }
}
