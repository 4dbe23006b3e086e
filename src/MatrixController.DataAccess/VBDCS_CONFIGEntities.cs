// Entity Framework 4 object context and POCO entities of the Matrix Controller configuration database (model VBDCS_CONFIG).
using System;
using System.Collections.Generic;
using System.Data.Objects;

namespace MatrixController.DataAccess
{
    public partial class VBDCS_CONFIGEntities : ObjectContext
    {
        /// <summary>
        /// BRALANIX_CONFIGEntities calls this constructor, so that subclass also opens the
        /// VBDCS_CONFIGEntities container and needs a connection string whose metadata defines it.
        /// </summary>
        public VBDCS_CONFIGEntities(string connectionString)
            : base(connectionString, "VBDCS_CONFIGEntities")
        {
            // With lazy loading on, navigation properties such as Component.ServerName,
            // AppProcess.ServerName or SystemComponent.System query the database on first read,
            // which fails once this context is disposed.
            ContextOptions.LazyLoadingEnabled = true;
        }

        #region Entity sets

        /// <summary>
        /// Same build-once-and-cache pattern as the sets in DCS_TESTEntities. Each string must
        /// equal the model's entity set name, and a mismatch throws on the first read.
        /// </summary>
        public ObjectSet<ActiveUser> ActiveUsers
        {
            get { return _ActiveUsers ?? (_ActiveUsers = CreateObjectSet<ActiveUser>("ActiveUsers")); }
        }
        private ObjectSet<ActiveUser> _ActiveUsers;

        public ObjectSet<AppConfig> AppConfigs
        {
            get { return _AppConfigs ?? (_AppConfigs = CreateObjectSet<AppConfig>("AppConfigs")); }
        }
        private ObjectSet<AppConfig> _AppConfigs;

        public ObjectSet<AppProcess> AppProcesses
        {
            get { return _AppProcesses ?? (_AppProcesses = CreateObjectSet<AppProcess>("AppProcesses")); }
        }
        private ObjectSet<AppProcess> _AppProcesses;

        public ObjectSet<Component> Components
        {
            get { return _Components ?? (_Components = CreateObjectSet<Component>("Components")); }
        }
        private ObjectSet<Component> _Components;

        public ObjectSet<ComponentClass> ComponentClasses
        {
            get { return _ComponentClasses ?? (_ComponentClasses = CreateObjectSet<ComponentClass>("ComponentClasses")); }
        }
        private ObjectSet<ComponentClass> _ComponentClasses;

        public ObjectSet<DBServer> DBServers
        {
            get { return _DBServers ?? (_DBServers = CreateObjectSet<DBServer>("DBServers")); }
        }
        private ObjectSet<DBServer> _DBServers;

        public ObjectSet<ExternalApplication> ExternalApplications
        {
            get { return _ExternalApplications ?? (_ExternalApplications = CreateObjectSet<ExternalApplication>("ExternalApplications")); }
        }
        private ObjectSet<ExternalApplication> _ExternalApplications;

        public ObjectSet<ServerName> ServerNames
        {
            get { return _ServerNames ?? (_ServerNames = CreateObjectSet<ServerName>("ServerNames")); }
        }
        private ObjectSet<ServerName> _ServerNames;

        public ObjectSet<SysAudit> SysAudits
        {
            get { return _SysAudits ?? (_SysAudits = CreateObjectSet<SysAudit>("SysAudits")); }
        }
        private ObjectSet<SysAudit> _SysAudits;

        public ObjectSet<SysLogger> SysLoggers
        {
            get { return _SysLoggers ?? (_SysLoggers = CreateObjectSet<SysLogger>("SysLoggers")); }
        }
        private ObjectSet<SysLogger> _SysLoggers;

        /// <summary>
        /// The entity class named System sits in this namespace, so inside
        /// MatrixController.DataAccess a bare System names this class, not the framework namespace.
        /// Framework types here are reached through the using directive, for example DateTime, or
        /// written with global::System.
        /// </summary>
        public ObjectSet<System> Systems
        {
            get { return _Systems ?? (_Systems = CreateObjectSet<System>("Systems")); }
        }
        private ObjectSet<System> _Systems;

        public ObjectSet<SystemComponent> SystemComponents
        {
            get { return _SystemComponents ?? (_SystemComponents = CreateObjectSet<SystemComponent>("SystemComponents")); }
        }
        private ObjectSet<SystemComponent> _SystemComponents;

        public ObjectSet<Template> Templates
        {
            get { return _Templates ?? (_Templates = CreateObjectSet<Template>("Templates")); }
        }
        private ObjectSet<Template> _Templates;

        #endregion

        #region AddTo methods

        /// <summary>
        /// Only stages the entity in the Added state. A later SaveChanges on this same context
        /// writes it, so staging through one context and saving another writes nothing.
        /// </summary>
        public void AddToAppConfigs(AppConfig appConfig)
        {
            AddObject("AppConfigs", appConfig);
        }

        public void AddToComponents(Component component)
        {
            AddObject("Components", component);
        }

        public void AddToDBServers(DBServer dBServer)
        {
            AddObject("DBServers", dBServer);
        }

        public void AddToServerNames(ServerName serverName)
        {
            AddObject("ServerNames", serverName);
        }

        public void AddToSysAudits(SysAudit sysAudit)
        {
            AddObject("SysAudits", sysAudit);
        }

        public void AddToSysLoggers(SysLogger sysLogger)
        {
            AddObject("SysLoggers", sysLogger);
        }

        /// <summary>
        /// The parameter is the System entity class of this namespace, not anything from the
        /// framework namespace.
        /// </summary>
        public void AddToSystems(System system)
        {
            AddObject("Systems", system);
        }

        #endregion

        #region Function imports

        /// <summary>
        /// The results are mapped to SysLogger entities and attached to this context. Under the
        /// default merge option, a row whose entity is already tracked comes back as the tracked
        /// instance with its in-memory values kept. All ten arguments are sent even when null, and
        /// the ObjectResult can be enumerated only once.
        /// </summary>
        public ObjectResult<SysLogger> spGetSysLogger(string servers, int? selID, int? selRange, int? numCount, int? errorLogDB, string levels, string applications, DateTime? dateFrom, DateTime? dateTo, bool? isNotification)
        {
            return ExecuteFunction<SysLogger>("spGetSysLogger", Parameter("servers", servers, typeof(string)), Parameter("selID", selID, typeof(int)), Parameter("selRange", selRange, typeof(int)), Parameter("numCount", numCount, typeof(int)), Parameter("errorLogDB", errorLogDB, typeof(int)), Parameter("levels", levels, typeof(string)), Parameter("applications", applications, typeof(string)), Parameter("dateFrom", dateFrom, typeof(DateTime)), Parameter("dateTo", dateTo, typeof(DateTime)), Parameter("isNotification", isNotification, typeof(bool)));
        }

        /// <summary>
        /// A null componentID is sent as a typed NULL int parameter through Parameter, and the rows
        /// are tracked SysLogger entities as with spGetSysLogger.
        /// </summary>
        public ObjectResult<SysLogger> spMessageLogger(int? componentID)
        {
            return ExecuteFunction<SysLogger>("spMessageLogger", Parameter("componentID", componentID, typeof(int)));
        }

        /// <summary>
        /// Same helper as in DCS_TESTEntities: a null value cannot give ObjectParameter its type,
        /// so the declared type is passed and the parameter goes out as NULL.
        /// </summary>
        private static ObjectParameter Parameter(string name, object value, Type type)
        {
            return value != null ? new ObjectParameter(name, value) : new ObjectParameter(name, type);
        }

        #endregion
    }

    public partial class ActiveUser
    {
        public virtual int ActiveUser_Id { get; set; }
        public virtual string ActiveUser_Name { get; set; }
        public virtual string ActiveUser_MachineName { get; set; }
        /// <summary>
        /// Nullable, so null, false and true are three distinct values: a filter written as != true
        /// keeps null rows, while == false drops them.
        /// </summary>
        public virtual bool? ActiveUser_IsDeleted { get; set; }
    }

    public partial class AppConfig
    {
        public virtual int AppConfig_Id { get; set; }
        public virtual string AppConfig_Key { get; set; }
        public virtual string AppConfig_Value { get; set; }
    }

    public partial class AppProcess
    {
        public virtual int AppProcess_Id { get; set; }
        public virtual int ServerNameID { get; set; }
        public virtual string AppProcess_Name { get; set; }
        public virtual string AppProcess_Description { get; set; }
        public virtual int AppProcess_PID { get; set; }
        public virtual string AppProcess_Version { get; set; }
        public virtual bool? AppProcess_IsDeleted { get; set; }
        /// <summary>
        /// ServerNameID is a non-nullable int, so every AppProcess row carries a server id, and
        /// this property loads the matching ServerName row on first read.
        /// </summary>
        public virtual ServerName ServerName { get; set; }
    }

    public partial class Component
    {
        public virtual int ComponentID { get; set; }
        public virtual int ComponentClassID { get; set; }
        public virtual int ServerNameID { get; set; }
        public virtual string ComponentVersion { get; set; }
        public virtual string Component_Configuration { get; set; }
        public virtual bool? Component_ConfigurationIsApplied { get; set; }
        public virtual bool? Component_IsInstalled { get; set; }
        public virtual string Component_Location { get; set; }
        public virtual bool? Component_LogConfigApplied { get; set; }
        public virtual int? Component_Mode { get; set; }
        /// <summary>
        /// Component_ServiceRequest and Component_ServiceStatus are short?, so values assigned from
        /// int need an explicit cast and must fit between -32768 and 32767.
        /// </summary>
        public virtual short? Component_ServiceRequest { get; set; }
        public virtual short? Component_ServiceStatus { get; set; }
        public virtual ServerName ServerName { get; set; }
        public virtual ComponentClass ComponentClass { get; set; }
        /// <summary>
        /// Starts empty so a new Component can collect SystemComponent rows before it is attached.
        /// For a tracked Component, lazy loading fills it with the rows whose ComponentID matches.
        /// </summary>
        public virtual ICollection<SystemComponent> SystemComponents { get; set; } = new List<SystemComponent>();
    }

    public partial class ComponentClass
    {
        public virtual int ComponentClassID { get; set; }
        public virtual string ComponentClassName { get; set; }
        public virtual string ComponentClassDisplayName { get; set; }
        /// <summary>
        /// ComponentTypeID and ComponentServiceType are byte?, so only values 0 to 255 fit, and
        /// larger ints need a checked cast.
        /// </summary>
        public virtual byte? ComponentTypeID { get; set; }
        public virtual string ComponentServiceName { get; set; }
        public virtual byte? ComponentServiceType { get; set; }
        public virtual ICollection<Component> Components { get; set; } = new List<Component>();
    }

    public partial class DBServer
    {
        public virtual int DBServer_Id { get; set; }
        public virtual string DBServer_ServerName { get; set; }
        public virtual string DBServer_DBName { get; set; }
        public virtual string DBServer_Username { get; set; }
        public virtual string DBServer_Password { get; set; }
        public virtual ICollection<System> Systems { get; set; } = new List<System>();
    }

    public partial class ExternalApplication
    {
        public virtual int ExternalApp_Id { get; set; }
        public virtual string ExternalApp_Name { get; set; }
        public virtual string ExternalApp_Description { get; set; }
        public virtual string ExternalApp_Machine { get; set; }
        public virtual string ExternalApp_Version { get; set; }
        public virtual bool? ExternalApp_Running { get; set; }
    }

    public partial class ServerName
    {
        public virtual int ServerNameID { get; set; }
        /// <summary>
        /// The suffix is needed because a member may not share its enclosing class's name.
        /// </summary>
        public virtual string ServerName1 { get; set; }
        public virtual string ServerPrimaryIPAddress { get; set; }
        public virtual string ServerUserID { get; set; }
        public virtual string ServerUserPW { get; set; }
        public virtual string Server_Description { get; set; }
        /// <summary>
        /// Unlike the other IsDeleted flags in this model, Server_IsDeleted is a non-nullable bool,
        /// so a ServerName created with new starts as false.
        /// </summary>
        public virtual bool Server_IsDeleted { get; set; }
        public virtual DateTime? ServerAgentHeartBeat { get; set; }
        public virtual ICollection<AppProcess> AppProcesses { get; set; } = new List<AppProcess>();
        public virtual ICollection<Component> Components { get; set; } = new List<Component>();
        public virtual ICollection<SysLogger> SysLoggers { get; set; } = new List<SysLogger>();
    }

    public partial class SysAudit
    {
        public virtual int SysAudit_Id { get; set; }
        public virtual string SysAudit_Action { get; set; }
        public virtual string SysAction_Description { get; set; }
        public virtual string SysAudit_Class { get; set; }
        public virtual string SysAudit_CrBy { get; set; }
        public virtual DateTime? SysAudit_CrDate { get; set; }
        public virtual int? SysAudit_Status { get; set; }
        public virtual bool? SysAudit_IsDeleted { get; set; }
    }

    public partial class SysLogger
    {
        public virtual int SysLogger_Id { get; set; }
        public virtual int? ServerNameID { get; set; }
        /// <summary>
        /// The string ServerName and the navigation ServerName1 are separate values. The string is
        /// a stored column, while ServerName1 follows the nullable ServerNameID, so the two can
        /// disagree and ServerName1 is null when ServerNameID is null.
        /// </summary>
        public virtual string ServerName { get; set; }
        public virtual int? Source_Id { get; set; }
        public virtual string SysLogger_Type { get; set; }
        public virtual string SysLogger_Application { get; set; }
        public virtual string SysLogger_Message { get; set; }
        public virtual DateTime? SysLogger_CrDate { get; set; }
        public virtual bool? SysLogger_MarkRead { get; set; }
        public virtual ServerName ServerName1 { get; set; }
    }

    public partial class System
    {
        public virtual int System_Id { get; set; }
        public virtual string System_Name { get; set; }
        public virtual string System_Description { get; set; }
        /// <summary>
        /// Nullable, so a System row may have no database server, and DBServer then stays null
        /// after loading.
        /// </summary>
        public virtual int? DBServer_Id { get; set; }
        public virtual int? System_ErrorLogDB { get; set; }
        public virtual short? System_LogFileLevel { get; set; }
        public virtual short? System_LogViewerLevel { get; set; }
        public virtual bool? System_IsDeleted { get; set; }
        public virtual DBServer DBServer { get; set; }
        public virtual ICollection<SystemComponent> SystemComponents { get; set; } = new List<SystemComponent>();
    }

    public partial class SystemComponent
    {
        /// <summary>
        /// SystemComponent is a join entity with its own key that pairs one System with one
        /// Component. The many-to-many link between them runs through these rows, not through
        /// direct collections.
        /// </summary>
        public virtual int SystemComponent_Id { get; set; }
        public virtual int System_Id { get; set; }
        public virtual int ComponentID { get; set; }
        public virtual Component Component { get; set; }
        /// <summary>
        /// The property has the same name and type as the class System, which C# allows; inside
        /// this class a bare System can mean either, depending on context.
        /// </summary>
        public virtual System System { get; set; }
    }

    public partial class Template
    {
        public virtual int Template_Id { get; set; }
        public virtual string Template_ServerName { get; set; }
        public virtual string Template_Content { get; set; }
    }
}
