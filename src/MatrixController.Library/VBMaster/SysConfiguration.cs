/*
 * Holds the system configuration: web root URLs and local folder paths for the default, product
 * and archive formats, collaboration addresses, the component list and a per-restream channel
 * count. Child_Fetch fills it from a VBMasterSysConfig row and the DBSchema that says where the
 * database is. Child_Update pushes these values into several tables through one object context:
 * WebRoots, EncodeProfiles, SystemServiceSettings, WebVideoSettings and SystemSettings. Each table
 * step has its own try/catch and SaveChanges, so a failure is reported through SysAuditCommand and
 * the later steps still run. Database and SystemComponents must be assigned before Child_Update
 * runs.
 */
using Csla;
using MatrixController.DataAccess;
using MatrixController.Library.Components;
using MatrixController.Library.Enums;
using MatrixController.Library.Schema;
using MatrixController.Library.SysAudit;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Objects;
using System.Linq;


namespace MatrixController.Library.VBMaster
{
    /// <summary>
    /// A CSLA child object. Its parent saves it through the Child_ hooks below, and it never saves
    /// itself.
    /// </summary>
    [Serializable]
    public class SysConfiguration : BusinessBase<SysConfiguration>
    {

        #region private_properties
        /// <summary>
        /// These six values go through the CSLA field manager. Setting them changes IsDirty, and
        /// the [Required] rules are checked against them. The other properties use plain fields,
        /// which the field manager does not track.
        /// </summary>
        public static PropertyInfo<string> WebRootDefaultPathProperty = RegisterProperty<string>(c => c.WebRootDefaultPath);
        public static PropertyInfo<string> WebRootProductPathProperty = RegisterProperty<string>(c => c.WebRootProductPath);
        public static PropertyInfo<string> WebRootArchivePathProperty = RegisterProperty<string>(c => c.WebRootArchivePath);
        public static PropertyInfo<string> FolderDefaultPathProperty = RegisterProperty<string>(c => c.FolderDefaultPath);
        public static PropertyInfo<string> FolderProductPathProperty = RegisterProperty<string>(c => c.FolderProductPath);
        public static PropertyInfo<string> FolderArchivePathProperty = RegisterProperty<string>(c => c.FolderArchivePath);

        #endregion

        #region scalar_properties

        /// <summary>
        /// Connection details filled in by Child_Fetch. Child_Update reads Server, DBName, Username
        /// and Password from it to build the connection string.
        /// </summary>
        private DBSchema _Database;
        public DBSchema Database
        {
            get { return _Database; }
            set { _Database = value; }
        }

        [Required]
        public string WebRootDefaultPath
        {
            get { return GetProperty(WebRootDefaultPathProperty); }
            set { SetProperty(WebRootDefaultPathProperty, value); }
        }

        [Required]
        public string WebRootProductPath
        {
            get { return GetProperty(WebRootProductPathProperty); }
            set { SetProperty(WebRootProductPathProperty, value); }
        }

        [Required]
        public string WebRootArchivePath
        {
            get { return GetProperty(WebRootArchivePathProperty); }
            set { SetProperty(WebRootArchivePathProperty, value); }
        }

        [Required]
        public string FolderDefaultPath
        {
            get { return GetProperty(FolderDefaultPathProperty); }
            set { SetProperty(FolderDefaultPathProperty, value); }
        }

        [Required]
        public string FolderProductPath
        {
            get { return GetProperty(FolderProductPathProperty); }
            set { SetProperty(FolderProductPathProperty, value); }
        }

        [Required]
        public string FolderArchivePath
        {
            get { return GetProperty(FolderArchivePathProperty); }
            set { SetProperty(FolderArchivePathProperty, value); }
        }

        /// <summary>
        /// Backing field only, so changing this value alone does not make IsDirty true.
        /// Child_Update writes it to the CollaborationPublicIP row of SystemSettings.
        /// </summary>
        private string _CollaborationPublicIP;
        public string CollaborationPublicIP
        {
            get { return _CollaborationPublicIP; }
            set
            {
                _CollaborationPublicIP = value;
            }
        }

        /// <summary>
        /// Also untracked. Child_Update writes it to the CollaborationPrivateIP row of
        /// SystemSettings.
        /// </summary>
        private string _CollaborationPrivateIP;
        public string CollaborationPrivateIP
        {
            get { return _CollaborationPrivateIP; }
            set
            {
                _CollaborationPrivateIP = value;
            }
        }

        /// <summary>
        /// Child_Update reads this list for in-system XcodeRestream and LoadbalancingService
        /// components. Child_Fetch does not set it, so it must be assigned before an update.
        /// </summary>
        private Components.Components _SystemComponents;
        public Components.Components SystemComponents
        {
            get { return _SystemComponents; }
            set { _SystemComponents = value; }
        }

        /// <summary>
        /// How many encode profiles share one restream component before the next component is used.
        /// If it is zero or negative, IndexChannels never equals it, so every profile goes to the
        /// first component.
        /// </summary>
        private int _NumberOfChannelsPerRestreamService;
        public int NumberOfChannelsPerRestreamService
        {
            get { return _NumberOfChannelsPerRestreamService; }
            set { _NumberOfChannelsPerRestreamService = value; }
        }

        #endregion

        #region Factory Methods

        /// <summary>
        /// Loads the object through the CSLA data portal, keyed by id.
        /// </summary>
        public static SysConfiguration GetSysConfiguration(int id)
        {
            return DataPortal.Fetch<SysConfiguration>(id);
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The constructor is private, so instances come only through the data portal. MarkAsChild
        /// makes the parent collection drive the save.
        /// </summary>
        private SysConfiguration()
        {
            MarkAsChild();
        }

        #endregion

        #region DataPortal_Hooks

        /// <summary>
        /// Runs the rules at once, so a new object with empty required paths starts out invalid.
        /// </summary>
        private void Child_Create()
        {
            this.BusinessRules.CheckRules();
        }

        /// <summary>
        /// Web root values are copied as given. Each folder path gets a trailing backslash if it
        /// lacks one, for example C:\Media becomes C:\Media\. A null folder value throws here.
        /// </summary>
        private void Child_Fetch(VBMasterSysConfig data, DBSchema database)
        {
            Database = database;

            WebRootDefaultPath = data.WebRootDefaultPath;
            WebRootProductPath = data.WebRootProductPath;
            WebRootArchivePath = data.WebRootArchivePath;
            FolderDefaultPath = data.FolderDefaultPath.EndsWith("\\") ? data.FolderDefaultPath : data.FolderDefaultPath + "\\";
            FolderProductPath = data.FolderProductPath.EndsWith("\\") ? data.FolderProductPath : data.FolderProductPath + "\\";
            FolderArchivePath = data.FolderArchivePath.EndsWith("\\") ? data.FolderArchivePath : data.FolderArchivePath + "\\";
        }

        /// <summary>
        /// Normalising the paths comes before the IsDirty check on purpose. Appending through a
        /// setter marks the object dirty, so a path that lacked a backslash forces the full write
        /// even when nothing else changed.
        /// </summary>
        private void Child_Update()
        {
            if (!FolderDefaultPath.EndsWith("\\")) FolderDefaultPath += "\\";
            if (!FolderProductPath.EndsWith("\\")) FolderProductPath += "\\";
            if (!FolderArchivePath.EndsWith("\\")) FolderArchivePath += "\\";

            if (IsDirty)
            {
                // The named connection string is used as a format template. Its placeholders are
                // filled in order with server, database name, username and password.
                string connectionString = string.Format(Global.GetConnectionString("DCS_TESTEntities"), Database.Server, Database.DBName, Database.Username, Database.Password);

                // The false argument tells the manager that the string is a connection string, not
                // a config name. The using block disposes the context after all the steps.
                using (var ctx = Csla.Data.ObjectContextManager<DCS_TESTEntities>.GetManager(connectionString, false))
                {
                    #region clean_webroot
                    // Tries to add a primary key to each table. Any error, such as a key that
                    // already exists, is thrown away so the updates below still run.
                    try
                    {
                        ctx.ObjectContext.ExecuteStoreCommand("ALTER TABLE WebRoots ADD PRIMARY KEY (WebRootID)");
                    }
                    catch (Exception f)
                    { }
                    #endregion

                    #region clean_webvideo
                    try
                    {
                        ctx.ObjectContext.ExecuteStoreCommand("ALTER TABLE WebVideoSettings ADD PRIMARY KEY (WebVideoSettingsID)");
                    }
                    catch (Exception f)
                    { }
                    #endregion

                    #region clean_encode profile
                    try
                    {
                        ctx.ObjectContext.ExecuteStoreCommand("ALTER TABLE EncodeProfile ADD PRIMARY KEY (ID)");
                    }
                    catch (Exception f)
                    { }
                    #endregion

                    #region WebRoot
                    try
                    {
                        // Only rows whose WebFormat is DEFAULT, PRODUCT or ARCHIVE are changed.
                        // Rows with any other format keep their values.
                        IQueryable<WebRoot> webRoots = from r in ctx.ObjectContext.WebRoots select r;
                        foreach (WebRoot wr in webRoots)
                        {
                            switch (wr.WebFormat)
                            {
                                case "DEFAULT":
                                    wr.WebRoot1 = WebRootDefaultPath;
                                    wr.FolderPath = FolderDefaultPath;
                                    break;
                                case "PRODUCT":
                                    wr.WebRoot1 = WebRootProductPath;
                                    wr.FolderPath = FolderProductPath;
                                    break;
                                case "ARCHIVE":
                                    wr.WebRoot1 = WebRootArchivePath;
                                    wr.FolderPath = FolderArchivePath;
                                    break;
                            }
                        }

                        // Saving after each step commits that step on its own. Later failures do
                        // not undo the web root changes.
                        ctx.ObjectContext.SaveChanges();
                    }
                    catch (Exception f)
                    {
                        SysAuditCommand.ExecuteCommandReportError(this.GetType().FullName + "WebRoot", f.Message);
                    }
                    #endregion

                    #region Encode_Profile
                    try
                    {
                        // The components keep their list order, and that order decides which IP
                        // each encode profile gets.
                        List<Components.Component> xcodeRestreamComponents = SystemComponents.Where(i => i.ServiceTypeEnum == ServiceType.XcodeRestream && i.IsInSystem).ToList();

                        IQueryable<EncodeProfile> encodeprofiles = from r in ctx.ObjectContext.EncodeProfiles select r;

                        int ComponentsCount = xcodeRestreamComponents.Count();
                        int EncodesCount = encodeprofiles.Count();

                        int NumberOfChannelsPerSystem = NumberOfChannelsPerRestreamService;
                        int IndexComponents = 0;
                        int IndexChannels = 0;

                        // Profiles are given to components in blocks of
                        // NumberOfChannelsPerRestreamService. Take two components, three channels
                        // and seven profiles: profiles 1–3 get component A, profiles 4–6 get
                        // component B, and profile 7 finds IndexComponents equal to
                        // ComponentsCount and gets the placeholder. With no components, every
                        // profile gets the placeholder.
                        foreach (var item in encodeprofiles)
                        {
                            // Every profile's Path is set to the archive folder, whether or not it
                            // gets a component.
                            item.Path = FolderArchivePath;

                            if (IndexComponents == ComponentsCount)
                            {
                                // A fixed placeholder string is written once the components run
                                // out. IndexComponents then stays at the count, so all remaining
                                // profiles get the same value.
                                item.MMSAddress = "XX.XX.XX.XX";
                            }
                            else
                            {
                                item.MMSAddress = xcodeRestreamComponents[IndexComponents].ServerPrimaryIPAddress;
                                IndexChannels++;
                                if (IndexChannels == NumberOfChannelsPerSystem)
                                {
                                    IndexComponents++;
                                    IndexChannels = 0;
                                }
                            }
                        }

                        ctx.ObjectContext.SaveChanges();
                    }
                    catch (Exception f)
                    {
                        SysAuditCommand.ExecuteCommandReportError(this.GetType().FullName + "Encode Profile", f.Message);
                    }
                    #endregion

                    #region System_Service_Setting
                    try
                    {
                        // SingleOrDefault throws if more than one in-system load balancing
                        // component exists. That error is caught below and reported with the same
                        // message text. With none, the table is left alone, but SaveChanges still
                        // runs.
                        Components.Component loadbalancing = SystemComponents.Where(i => i.ServiceTypeEnum == ServiceType.LoadbalancingService && i.IsInSystem).SingleOrDefault();
                        if (loadbalancing != null)
                        {
                            IQueryable<SystemServiceSetting> system_service_setting = from r in ctx.ObjectContext.SystemServiceSettings select r;

                            // Every existing row is overwritten with the balancer's values. Only
                            // an empty table gets a new row inserted.
                            if (system_service_setting.Count() > 0)
                            {
                                foreach (var item in system_service_setting)
                                {
                                    item.ServiceUniqueSystemID = 0;
                                    item.ServiceType = 1;
                                    item.ServiceServerName = loadbalancing.ServerName;
                                    item.ServiceServerIP = loadbalancing.ServerPrimaryIPAddress;
                                    // These are MSMQ direct format names for private queues on the
                                    // balancer. For a primary address A, the control queue becomes
                                    // DIRECT=TCP:A\private$\Director_Control_IQ.
                                    item.ServiceControlQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_Control_IQ", loadbalancing.ServerPrimaryIPAddress);
                                    item.ServiceCommandQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_Command_IQ", loadbalancing.ServerPrimaryIPAddress);
                                    item.ServiceMSQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_MS_IQ", loadbalancing.ServerPrimaryIPAddress);
                                    item.ServiceGUIInputQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_GUI_IQ", loadbalancing.ServerPrimaryIPAddress);
                                    item.ServiceGUIOutputQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_GUI_OQ", loadbalancing.ServerPrimaryIPAddress);
                                    item.ServiceDBInformationUpdateQueueName = "";
                                    item.ServiceDBInformationRequestQueueName = "";
                                    item.LastUpdatedDate = DateTime.Now;
                                }
                            }
                            else
                            {
                                // This insert uses the same values as the update branch, so the
                                // two must be kept in step.
                                SystemServiceSetting setting = new SystemServiceSetting();
                                setting.ServiceUniqueSystemID = 0;
                                setting.ServiceType = 1;
                                setting.ServiceServerName = loadbalancing.ServerName;
                                setting.ServiceServerIP = loadbalancing.ServerPrimaryIPAddress;
                                setting.ServiceControlQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_Control_IQ", loadbalancing.ServerPrimaryIPAddress);
                                setting.ServiceCommandQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_Command_IQ", loadbalancing.ServerPrimaryIPAddress);
                                setting.ServiceMSQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_MS_IQ", loadbalancing.ServerPrimaryIPAddress);
                                setting.ServiceGUIInputQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_GUI_IQ", loadbalancing.ServerPrimaryIPAddress);
                                setting.ServiceGUIOutputQueueName = string.Format(@"DIRECT=TCP:{0}\private$\Director_GUI_OQ", loadbalancing.ServerPrimaryIPAddress);
                                setting.ServiceDBInformationUpdateQueueName = "";
                                setting.ServiceDBInformationRequestQueueName = "";
                                setting.LastUpdatedDate = DateTime.Now;
                                ctx.ObjectContext.AddToSystemServiceSettings(setting);
                            }
                        }
                        ctx.ObjectContext.SaveChanges();
                    }
                    catch (Exception f)
                    {
                        // Any error in this step is logged with the same text saying the table
                        // does not exist, whatever the real cause. The message from the exception
                        // is appended.
                        SysAuditCommand.ExecuteCommandReportError(this.GetType().FullName, "table - [VB_DCS].[SystemServiceSettings] - not exist " + f.Message);
                    }
                    #endregion

                    #region Web_Video_Setting
                    try
                    {
                        // Every web video setting row is pointed at the archive folder and the
                        // archive web root.
                        IQueryable<WebVideoSetting> websettings = from r in ctx.ObjectContext.WebVideoSettings select r;

                        foreach (var item in websettings)
                        {
                            item.FolderPath = FolderArchivePath;
                            item.WebRoot = WebRootArchivePath;
                        }

                        ctx.ObjectContext.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        SysAuditCommand.ExecuteCommandReportError(this.GetType().FullName, string.Format("WebVideoSettings: error {0} ; stacktrace {1}", ex.Message, ex.StackTrace));
                    }
                    #endregion

                    #region user_management - update settings folders and urls
                    try
                    {
                        // These raw statements run at once, not through SaveChanges. @p0 is bound
                        // to the argument that follows. A setting name with no matching row is
                        // left unchanged, because nothing is inserted.
                        ctx.ObjectContext.ExecuteStoreCommand("UPDATE SystemSettings SET SettingDetail = @p0 WHERE SettingName = 'ProductDestPath'", FolderProductPath);
                        ctx.ObjectContext.ExecuteStoreCommand("UPDATE SystemSettings SET SettingDetail = @p0 WHERE SettingName = 'CollaborationPublicIP'", CollaborationPublicIP);
                        ctx.ObjectContext.ExecuteStoreCommand("UPDATE SystemSettings SET SettingDetail = @p0 WHERE SettingName = 'CollaborationPrivateIP'", CollaborationPrivateIP);
                    }
                    catch (Exception ex)
                    {
                        SysAuditCommand.ExecuteCommandReportError(this.GetType().FullName, string.Format("UPDATE SystemSettings: error {0} ; stacktrace {1}", ex.Message, ex.StackTrace));
                    }
                    #endregion
                }
            }
        }

        private void Child_Insert()
        {
        }
        #endregion
    }
}
