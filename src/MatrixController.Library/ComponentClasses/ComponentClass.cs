/*
 * A CSLA child business object that combines one row of the Components table with fields from its
 * related ComponentClass row. GetComponentClass goes through the data portal to DataPortal_Fetch,
 * which finds the component by ID and passes the entity to Child_Fetch to copy its values.
 * Child_Update writes the class-level fields back to the ComponentClass row and the instance-level
 * fields to the Components rows matching the stored ComponentID, then saves once. ComponentID,
 * ComponentType and ComponentTypeDisplay are plain properties, so CSLA does not track changes to
 * them.
 */
using Csla;
using System;
using System.Collections.Generic;
using System.Linq;
using MatrixController.Library.Enums;

namespace MatrixController.Library.ComponentClasses
{
    [Serializable]
    public class ComponentClass : BusinessBase<ComponentClass>
    {
        #region Properties

        public static PropertyInfo<int> ComponentClassIDProperty = RegisterProperty<int>(c => c.ComponentClassID);
        public int ComponentClassID
        {
            get { return GetProperty(ComponentClassIDProperty); }
            set { SetProperty(ComponentClassIDProperty, value); }
        }

        public static PropertyInfo<string> ComponentClassNameProperty = RegisterProperty<string>(c => c.ComponentClassName);
        public string ComponentClassName
        {
            get { return GetProperty(ComponentClassNameProperty); }
            set { SetProperty(ComponentClassNameProperty, value); }
        }
       
        public static PropertyInfo<string> ComponentClassDisplayNameProperty = RegisterProperty<string>(c => c.ComponentClassDisplayName);
        public string ComponentClassDisplayName
        {
            get { return GetProperty(ComponentClassDisplayNameProperty); }
            set { SetProperty(ComponentClassDisplayNameProperty, value); }
        }

        public static PropertyInfo<string> ComponentServiceNameProperty = RegisterProperty<string>(c => c.ComponentServiceName);
        public string ComponentServiceName
        {
            get { return GetProperty(ComponentServiceNameProperty); }
            set { SetProperty(ComponentServiceNameProperty, value); }
        }

        /// <summary>
        /// Key of the loaded Components row: -1 after Child_Create and set by Child_Fetch, and
        /// Child_Update uses it to pick which Components rows to write.
        /// </summary>
        private int ComponentID { get; set; }

        public static PropertyInfo<string> ComponentVersionProperty = RegisterProperty<string>(c => c.ComponentVersion);
        public string ComponentVersion
        {
            get { return GetProperty(ComponentVersionProperty); }
            set { SetProperty(ComponentVersionProperty, value); }
        }

        /// <summary>
        /// This plain property and ComponentType are not registered, so setting them never makes
        /// IsDirty true and Child_Update does not write them.
        /// </summary>
        public string ComponentTypeDisplay { get; set; }

        public ComponentType ComponentType { get; set; }

        public static PropertyInfo<bool> Component_IsInstalledProperty = RegisterProperty<bool>(c => c.Component_IsInstalled);
        public bool Component_IsInstalled
        {
            get { return GetProperty(Component_IsInstalledProperty); }
            set { SetProperty(Component_IsInstalledProperty, value); }
        }

        public static PropertyInfo<string> ComponentConfigurationProperty = RegisterProperty<string>(c => c.ComponentConfiguration);
        public string ComponentConfiguration
        {
            get { return GetProperty(ComponentConfigurationProperty); }
            set { SetProperty(ComponentConfigurationProperty, value); }
        }

        public static PropertyInfo<string> ComponentLocationProperty = RegisterProperty<string>(c => c.ComponentLocation);
        public string ComponentLocation
        {
            get { return GetProperty(ComponentLocationProperty); }
            set { SetProperty(ComponentLocationProperty, value); }
        }

        public static PropertyInfo<int> Component_ModeProperty = RegisterProperty<int>(c => c.Component_Mode);
        public int Component_Mode
        {
            get { return GetProperty(Component_ModeProperty); }
            set { SetProperty(Component_ModeProperty, value); }
        }

        #endregion 

        #region Fetch

        /// <summary>
        /// The id is matched against Components.ComponentID, not ComponentClassID.
        /// </summary>
        public static ComponentClass GetComponentClass(int id)
        {
            return DataPortal.Fetch<ComponentClass>(id);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor is private, so instances come only from the data portal. MarkAsChild
        /// means a parent's save calls Child_Update instead of this object saving itself.
        /// </summary>
        private ComponentClass()
        { MarkAsChild(); }

        [RunLocal]
        protected override void Child_Create()
        {
            // -1 serves as the placeholder key until Child_Fetch sets a real one.
            ComponentID = -1;
            BusinessRules.CheckRules();
        }

        private void DataPortal_Fetch(int id)
        {
            using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                // Single throws when no row or more than one row has this ID. Child_Fetch runs
                // inside the using block because it reads the ComponentClass navigation property
                // while the context is still open.
                Child_Fetch(ctx.ObjectContext.Components.Where(r => r.ComponentID == id).Single());
            }
        }

        private void Child_Fetch(MatrixController.DataAccess.Component data)
        {
            ComponentClassID = data.ComponentClassID;
            ComponentClassName = data.ComponentClass.ComponentClassName;
            ComponentClassDisplayName = data.ComponentClass.ComponentClassDisplayName;
            ComponentServiceName = data.ComponentClass.ComponentServiceName;
            ComponentID = data.ComponentID;
            ComponentVersion = data.ComponentVersion;
            // The cast has no range check, so a ComponentTypeID with no matching enum member
            // becomes an unnamed ComponentType value.
            ComponentType = (ComponentType)data.ComponentClass.ComponentTypeID;
            ComponentTypeDisplay = new ComponentTypeWrapper(ComponentType).ToString();
            // A null database flag becomes false, and further down a null mode becomes 0.
            Component_IsInstalled = data.Component_IsInstalled.GetValueOrDefault(false);
            ComponentLocation = data.Component_Location;
            Component_Mode = data.Component_Mode.GetValueOrDefault(0);
            ComponentConfiguration = data.Component_Configuration;
            // The SetProperty calls above mark the object dirty. MarkOld clears that, so a freshly
            // loaded object does not count as changed or new.
            MarkOld();
        }

        private void Child_Update()
        {
            // Only changes to registered properties make IsDirty true, so a save with no such
            // change skips the database entirely.
            if (IsDirty)
            {
                using (var ctx = Csla.Data.ObjectContextManager<MatrixController.DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
                {
                    MatrixController.DataAccess.ComponentClass dbc = (from r in ctx.ObjectContext.ComponentClasses
                                                                      where r.ComponentClassID == ComponentClassID
                                                                      select r).SingleOrDefault();
                    // When the class row is missing, nothing is written, including the component
                    // fields, and no error is raised.
                    if (dbc != null)
                    {
                        dbc.ComponentClassDisplayName = ComponentClassDisplayName;
                        dbc.ComponentServiceName = ComponentServiceName;
                        dbc.ComponentClassName = ComponentClassName;
                        IQueryable<DataAccess.Component> dbComps = from r in ctx.ObjectContext.Components
                                                                   where r.ComponentID == ComponentID
                                                                   select r;
                        // Every Components row with the stored ComponentID gets the same four
                        // values.
                        foreach (DataAccess.Component comp in dbComps)
                        {
                            comp.Component_IsInstalled = Component_IsInstalled;
                            comp.Component_Location = ComponentLocation;
                            comp.Component_Mode = Component_Mode;
                            comp.Component_Configuration = ComponentConfiguration;
                        }
                        // One SaveChanges call commits the class and component edits together.
                        ctx.ObjectContext.SaveChanges();
                    }
                }
            }
        }

        #endregion

    }
}
