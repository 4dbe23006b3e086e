/*
 * Runs agent housekeeping for the local server as a CSLA command object. Each static factory picks
 * one operation, stores it in FactoryMethodsType and sends the object through the data portal.
 * DataPortal_Execute then opens one object context, finds the local server row and switches on
 * that operation. The operations keep the Components table in step with the Windows services
 * installed on the machine, carry out start and stop requests stored in the database, write NLog
 * and virtual logger config files, record external application processes, copy a template file
 * into the database, stamp a heartbeat and delete old map image files. Helper methods receive the
 * same server row and context manager, except ExternalAppChecking, which opens its own.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Xml;
using System.Configuration;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Text;
using Csla;
using Csla.Data;
using MatrixController.DataAccess;
using MatrixController.Library;
using MatrixController.Library.Enums;
using MatrixController.Library.CommonLibrary;
using MatrixController.Library.SysAudit;
using MatrixController.Library.AppConfig;
using ServiceType = MatrixController.Library.Enums.ServiceType;

namespace MatrixController.Library.Agent
{
    /// <summary>
    /// Serializable lets the data portal copy the command to the server side and back. What the
    /// server side changed is visible to callers only on the instance the portal returns.
    /// </summary>
    [Serializable]
    public class AgentCommand : CommandBase<AgentCommand>
    {
        #region Data Properties

        /// <summary>
        /// Only ExternalAppChecking appends to this. Errors in the other operations go to the audit
        /// log or the text trace and leave it untouched.
        /// </summary>
        private string _Message;
        
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }
        
        /// <summary>
        /// Set by each factory before execution. DataPortal_Execute switches on it to choose the
        /// single operation to run.
        /// </summary>
        private FactoryMethods _FactoryMethodsType;

        public FactoryMethods FactoryMethodsType
        {
            get { return _FactoryMethodsType; }
            set { _FactoryMethodsType = value; }
        }

        #endregion

        #region Factory methods

        /// <summary>
        /// Each factory follows the same steps: build a fresh command, set the operation, run it
        /// synchronously with DataPortal.Execute, and return the instance the portal hands back
        /// rather than the local one.
        /// </summary>
        public static AgentCommand RegisterComputerIP()
        {
            AgentCommand obj = new AgentCommand();
            obj.FactoryMethodsType = FactoryMethods.RegisterComputerIP;
            // Reassigning obj matters. With a remote portal the server-side changes, such as
            // Message, exist only on the returned copy.
            obj = Csla.DataPortal.Execute<AgentCommand>(obj);

            return obj;
        }

        /// <summary>
        /// Deletes files in the recorder's MapImages folder that have not been accessed for five
        /// minutes. It does not use the database beyond the local server lookup.
        /// </summary>
        public static AgentCommand RecorderServiceFilesCleaning()
        {
            AgentCommand obj = new AgentCommand();
            obj.FactoryMethodsType = FactoryMethods.RecorderServiceFilesCleaning;
            obj = Csla.DataPortal.Execute<AgentCommand>(obj);

            return obj;
        }

        /// <summary>
        /// Copies the director template file into the Templates row for this machine name, creating
        /// the row if there is none.
        /// </summary>
        public static AgentCommand InitializeDirectorAppConfigToController()
        {
            AgentCommand obj = new AgentCommand();
            obj.FactoryMethodsType = FactoryMethods.InitializeDirectorAppConfigToController;
            obj = Csla.DataPortal.Execute<AgentCommand>(obj);

            return obj;
        }

        /// <summary>
        /// Marks every Windows service component on this server as not installed and clears its
        /// recorded status and pending request.
        /// </summary>
        public static AgentCommand ServicesUnRegistrationCommand()
        {
            AgentCommand obj = new AgentCommand();
            obj.FactoryMethodsType = FactoryMethods.ServicesUnRegistrationCommand;
            obj = Csla.DataPortal.Execute<AgentCommand>(obj);

            return obj;
        }

        /// <summary>
        /// Adds a Components row for each component class this server lacks, and refreshes the
        /// stored version of installed ones.
        /// </summary>
        public static AgentCommand ServicesRegistrationCommand()
        {
            AgentCommand obj = new AgentCommand();
            obj.FactoryMethodsType = FactoryMethods.ServicesRegistrationCommand;
            obj = Csla.DataPortal.Execute<AgentCommand>(obj);

            return obj;
        }

        /// <summary>
        /// Sets the installed flag and current service status of each Windows service component
        /// from the services the operating system reports.
        /// </summary>
        public static AgentCommand CheckAndRegisterServicesStatusCommand()
        {
            AgentCommand obj = new AgentCommand();
            obj.FactoryMethodsType = FactoryMethods.CheckAndRegisterServicesStatusCommand;
            obj = Csla.DataPortal.Execute<AgentCommand>(obj);

            return obj;
        }

        /// <summary>
        /// Applies pending start or stop requests, writes pending NLog and virtual logger configs,
        /// and refreshes external application records when this server hosts the controller.
        /// </summary>
        public static AgentCommand ExecuteServiceCommand()
        {
            AgentCommand obj = new AgentCommand();
            obj.FactoryMethodsType = FactoryMethods.ExecuteServiceCommand;
            obj = Csla.DataPortal.Execute<AgentCommand>(obj);

            return obj;
        }

        /// <summary>
        /// Stamps the heartbeat time on this server's row.
        /// </summary>
        public static AgentCommand ExecuteAliveCommand()
        {
            AgentCommand obj = new AgentCommand();
            obj.FactoryMethodsType = FactoryMethods.ExecuteAliveCommand;
            obj = Csla.DataPortal.Execute<AgentCommand>(obj);

            return obj;
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Private, so commands come only from the factories, which always set FactoryMethodsType
        /// first.
        /// </summary>
        private AgentCommand() { }

        #endregion
        
        #region Server-side code (DataPortal methods)

        /// <summary>
        /// Runs on the server side of the data portal. The whole body sits in one try, so any
        /// exception is written to the text trace and swallowed, and callers get no error back.
        /// </summary>
        protected override void DataPortal_Execute()
        {                        
            try
            {
                // Every case runs inside this using block, so each SaveChanges must happen before
                // the switch ends and the manager is disposed.
                using (ObjectContextManager<VBDCS_CONFIGEntities> ctxManager = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
                {                    
                    ServerName locServer = Global.getLocalServer(ctxManager);

                    // If no row matches the local server, nothing runs. This includes cases that
                    // never use locServer, such as template copying and file cleaning.
                    if (locServer == null) return;

                    switch (FactoryMethodsType)
                    {
                        // Reads the virtual logger's config file into the database.
                        // SingleOrDefault requires at most one matching component; a second match
                        // throws and ends in the outer catch.
                        case FactoryMethods.InitializeVirtualLoggerAppConfigToController:
                            TextLogger.Trace(locServer.ServerPrimaryIPAddress);

                            var loggerComponent = (from agent in ctxManager.ObjectContext.Components
                                                   where
                                                       agent.ServerName.ServerPrimaryIPAddress == locServer.ServerPrimaryIPAddress
                                                       && agent.ServerName.Server_IsDeleted == false
                                                       && agent.ComponentClass.ComponentTypeID == (int)ServiceType.VirtualLogger
                                                   select agent).SingleOrDefault();

                            if (loggerComponent != null)
                            {
                                if (File.Exists(loggerComponent.Component_Location))
                                {
                                    string configContent = File.ReadAllText(loggerComponent.Component_Location);

                                    loggerComponent.Component_Configuration = configContent;
                                }

                                // The applied flag is set even when the file is missing. This
                                // keeps the ExecuteServiceCommand branch from writing a file out
                                // of the database copy until the flag is cleared again.
                                loggerComponent.Component_ConfigurationIsApplied = true;
                            }

                            ctxManager.ObjectContext.SaveChanges();
                            break;
                        // The template row is matched by Environment.MachineName, not by the
                        // server row. At most one row may match.
                        case FactoryMethods.InitializeDirectorAppConfigToController:                            
                            var template = (from t in ctxManager.ObjectContext.Templates
                                            where t.Template_ServerName == Environment.MachineName
                                            select t).SingleOrDefault();

                            // If the template file is absent, nothing is changed or saved.
                            // Otherwise an existing row has its content overwritten, or a new row
                            // is added with this machine name.
                            if (File.Exists(Global.DIRECTOR_TEMPLATE_CONFIG))
                            {
                                string templateContent = File.ReadAllText(Global.DIRECTOR_TEMPLATE_CONFIG);

                                if (template != null)
                                    template.Template_Content = templateContent;
                                else
                                {
                                    DataAccess.Template newTemplate = new DataAccess.Template();
                                    newTemplate.Template_Content = templateContent;
                                    newTemplate.Template_ServerName = Environment.MachineName;

                                    ctxManager.ObjectContext.Templates.AddObject(newTemplate);
                                }

                                ctxManager.ObjectContext.SaveChanges();
                            }

                            break;
                        // Only Windows service components on a non-deleted server row with this
                        // server's primary IP are reset.
                        case FactoryMethods.ServicesUnRegistrationCommand:
                            var allInstalledComponents = from agent in ctxManager.ObjectContext.Components
                                                         where
                                                             agent.ServerName.ServerPrimaryIPAddress == locServer.ServerPrimaryIPAddress
                                                             && agent.ServerName.Server_IsDeleted == false
                                                             && agent.ComponentClass.ComponentTypeID == (int)ComponentType.WINSERVICE
                                                         select agent;

                            // ToList loads the rows before the loop changes them. The single
                            // SaveChanges after the loop then writes every reset at once.
                            foreach (Component agent in allInstalledComponents.ToList())
                            {
                                agent.Component_IsInstalled = false;
                                agent.Component_ServiceStatus = null;
                                agent.Component_ServiceRequest = null;                                
                            }

                            ctxManager.ObjectContext.SaveChanges();
                            break;
                        // Selects installed components on this server. The list is reused by three
                        // passes: service requests, NLog configs and the virtual logger config.
                        case FactoryMethods.ExecuteServiceCommand:
                            var services = from agent in ctxManager.ObjectContext.Components
                                           where
                                               agent.ServerName.ServerPrimaryIPAddress == locServer.ServerPrimaryIPAddress
                                               && agent.Component_IsInstalled == true
                                               && agent.ServerName.Server_IsDeleted == false
                                           select agent;

                            // Materialized once, so all three passes work on the same tracked
                            // entities and each SaveChanges writes their changes.
                            List<Component> lstUpdateComponents = services.ToList();

                            // Only Windows service components get start and stop handling. The
                            // other types are dealt with in the later passes.
                            foreach (Component component in lstUpdateComponents
                                .Where(i => i.ComponentClass.ComponentTypeID == (int)ComponentType.WINSERVICE))
                            {
                                VBServiceControl serviceRunner = new VBServiceControl(component.ComponentClass.ComponentServiceName);

                                // Acts only when a request exists, is not zero and differs from
                                // the recorded status. For example, a status of 1 (Stopped) with a
                                // request of 4 (Running) leads to a start attempt. Once the status
                                // read back is also 4, the two match and later runs skip the
                                // component.
                                if (component.Component_ServiceStatus != component.Component_ServiceRequest
                                    && component.Component_ServiceRequest.GetValueOrDefault() != 0)
                                {
                                    // The request is read as a ServiceControllerStatus value.
                                    // Values other than Running and Stopped fall to default, and
                                    // then only the status is refreshed.
                                    switch ((ServiceControllerStatus)component.Component_ServiceRequest)
                                    {
                                        case ServiceControllerStatus.Running:
                                            try
                                            {
                                                // Starts the service only when it is fully Stopped.
                                                // A service in a pending state is left alone, and
                                                // its new status is recorded below.
                                                if (serviceRunner.ServiceStatus() == ServiceControllerStatus.Stopped)
                                                    serviceRunner.StartService();
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failed start is audited with the recorded status
                                                // and the exception message. The request is then
                                                // cleared so later runs do not retry it.
                                                SysAuditCommand.ExecuteCommand(
                                                    "Agent -> " +this.GetType().FullName,
                                                    locServer.ServerName1,
                                                    component.ComponentClass.ComponentServiceName,
                                                    ((ServiceControllerStatus?)component.Component_ServiceStatus).ToString() + "-" + ex.Message,
                                                    AuditResult.ERROR);

                                                component.Component_ServiceRequest = null;
                                            }
                                            break;
                                        case ServiceControllerStatus.Stopped:
                                            try
                                            {
                                                // Stops only a service that is fully Running,
                                                // mirroring the start branch. A failure is audited
                                                // and the request cleared in the same way.
                                                if (serviceRunner.ServiceStatus() == ServiceControllerStatus.Running)
                                                    serviceRunner.StopService();
                                            }
                                            catch (Exception ex)
                                            {
                                                SysAuditCommand.ExecuteCommand(
                                                    "Agent -> " +this.GetType().FullName,
                                                    locServer.ServerName1,
                                                    component.ComponentClass.ComponentServiceName,
                                                    ((ServiceControllerStatus?)component.Component_ServiceStatus).ToString() + "-" + ex.Message,
                                                    AuditResult.ERROR);

                                                component.Component_ServiceRequest = null;
                                            }
                                            break;
                                        default:
                                            break;
                                    }

                                    // The status is read back from the live service whether or not
                                    // an action ran or failed. It is saved per component, so
                                    // earlier components' updates persist if a later one throws.
                                    component.Component_ServiceStatus = (short)serviceRunner.ServiceStatus();

                                    ctxManager.ObjectContext.SaveChanges();
                                }
                            }

                            // This pass covers every installed component, not only Windows
                            // services. It writes an NLog config for any component whose log
                            // config is not yet applied and that is linked to at least one
                            // non-deleted system.
                            foreach (Component agent in lstUpdateComponents)
                            {
                                if (agent.Component_LogConfigApplied == false && agent.SystemComponents.Count(i => i.System.System_IsDeleted != true) > 0)
                                {
                                    // At most one non-deleted system may be linked. That system's
                                    // log levels fill the template below.
                                    SystemComponent curSystemComponent =
                                        agent.SystemComponents
                                        .Where(i => i.System.System_IsDeleted != true)
                                        .SingleOrDefault();

                                    // The target path comes from the static map keyed by the
                                    // class's service type. If no file exists at that path, the
                                    // component is skipped and the flag stays false, so a later
                                    // run tries again.
                                    String confPath = ServiceApplicationDictionary.DicServicesDirectoryPath[(ServiceType)agent.ComponentClass.ComponentServiceType.Value];

                                    if (File.Exists(confPath))
                                    {
                                        string logFmt = File.ReadAllText(Global.NLOG_TEMPLATE_PATH);

                                        AppConfigCommand nlogAddressCommand =
                                            AppConfigCommand.GetConfigCommand("NlogAddress");

                                        // The placeholders are replaced with plain Replace rather
                                        // than string.Format, so other braces in the XML template
                                        // are left as they are. A missing log level becomes 0
                                        // before it is turned into an ErrorLevel name.
                                        string logContent = 
                                            logFmt
                                            .Replace("{0}", nlogAddressCommand.Value)
                                            .Replace("{1}", ((ErrorLevel)curSystemComponent.System.System_LogFileLevel.GetValueOrDefault()).ToString())
                                            .Replace("{2}", ((ErrorLevel)curSystemComponent.System.System_LogViewerLevel.GetValueOrDefault()).ToString());

                                        // When an NLog address is configured, every comment
                                        // delimiter in the content is removed, so anything the
                                        // template wraps in a comment becomes live markup. With no
                                        // address those parts stay commented out.
                                        if(!string.IsNullOrEmpty(nlogAddressCommand.Value))
                                            logContent = logContent.Replace("<!--", "").Replace("-->", "");

                                        XmlDocument xmlDoc = new XmlDocument();
                                        // Parsing happens before the delete. Malformed content
                                        // therefore throws while the existing file is still in
                                        // place, and the outer catch ends the whole command.
                                        xmlDoc.LoadXml(logContent);

                                        try
                                        {
                                            File.Delete(confPath);
                                            xmlDoc.Save(confPath);
                                            // The flag is set only after the save succeeds. On
                                            // failure it stays false, the error is audited, and a
                                            // later run tries again.
                                            agent.Component_LogConfigApplied = true;
                                        }
                                        catch (Exception ex)
                                        {
                                            SysAuditCommand.ExecuteCommand(
                                                "NLog config -> " + this.GetType().FullName,
                                                locServer.ServerName1,
                                                "Create Nlog config",
                                                string.Format("Error {0} ; Stark Trace {1}", ex.Message, ex.StackTrace),
                                                AuditResult.ERROR);
                                        }
                                    }
                                }
                                // Saved once per component, including components that needed no
                                // change.
                                ctxManager.ObjectContext.SaveChanges();
                            }

                            // Picks the installed virtual logger whose database configuration has
                            // not yet been written to disk. At most one such component may exist.
                            Component virtualLoggerComponent =
                                lstUpdateComponents
                                .Where(i => i.ComponentClass.ComponentTypeID == (int)ServiceType.VirtualLogger
                                    && i.Component_ConfigurationIsApplied == false)
                                .SingleOrDefault();

                            if (virtualLoggerComponent != null)
                            {
                                try
                                {
                                    // The existing file is kept under a time-stamped name. For
                                    // example, C:\VL\logger.config becomes
                                    // C:\VL\logger.config_MM_dd_yy_HH_mm_ss, with the current
                                    // local time filled in.
                                    string newLocation =
                                        string.Format("{0}_{1}",
                                            virtualLoggerComponent.Component_Location,
                                            DateTime.Now.ToString("MM_dd_yy_HH_mm_ss"));

                                    // Creates the target folder if needed so the save below can
                                    // write the file.
                                    if (!Directory.Exists(Path.GetDirectoryName(virtualLoggerComponent.Component_Location)))
                                        Directory.CreateDirectory(Path.GetDirectoryName(virtualLoggerComponent.Component_Location));

                                    if(File.Exists(virtualLoggerComponent.Component_Location))
                                        File.Move(virtualLoggerComponent.Component_Location, newLocation);

                                    XmlDocument xmlDoc = new XmlDocument();
                                    // The database copy is parsed and written to the original
                                    // location. Any failure here is audited and leaves the applied
                                    // flag false, so a later run tries again.
                                    xmlDoc.LoadXml(virtualLoggerComponent.Component_Configuration);
                                    xmlDoc.Save(virtualLoggerComponent.Component_Location);
                                    
                                    virtualLoggerComponent.Component_ConfigurationIsApplied = true;

                                    ctxManager.ObjectContext.SaveChanges();
                                }
                                catch (Exception ex)
                                {
                                    SysAuditCommand.ExecuteCommand(
                                        "Virtual Logger config -> " + this.GetType().FullName,
                                        locServer.ServerName1,
                                        "Create Virtual Logger config",
                                        string.Format("Error {0} ; Stark Trace {1}", ex.Message, ex.StackTrace),
                                        AuditResult.ERROR);
                                }
                            }

                            // External applications are checked only when a system component of
                            // controller service type sits on this server. This match uses the
                            // server ID, not the IP address.
                            var directorSystemComponent =
                                (from agent in ctxManager.ObjectContext.SystemComponents
                                 where
                                     agent.Component.ComponentClass.ComponentServiceType == (int)ServiceType.VBController
                                     && agent.Component.ServerNameID == locServer.ServerNameID
                                 select agent).SingleOrDefault();
                            
                            if(directorSystemComponent != null)
                                ExternalAppChecking(locServer);

                            break;
                        // The list of installed services is taken once and shared by every
                        // component in the loop.
                        case FactoryMethods.CheckAndRegisterServicesStatusCommand:
                            ServiceController[] installedServices = ServiceController.GetServices();

                            var loadedServices = from agent in ctxManager.ObjectContext.Components
                                                 where
                                                     agent.ServerName.ServerPrimaryIPAddress == locServer.ServerPrimaryIPAddress
                                                     && agent.ComponentClass.ComponentTypeID == (int)ComponentType.WINSERVICE
                                                     && agent.ServerName.Server_IsDeleted == false
                                                 select agent;

                            foreach (Component component in loadedServices.ToList())
                            {                              
                                try
                                {
                                    // A component counts as installed when a service with the same
                                    // name exists, ignoring case and surrounding spaces. The live
                                    // status is then stored; otherwise the status becomes null.
                                    component.Component_IsInstalled = CheckServiceStatus(installedServices, component.ComponentClass.ComponentServiceName);

                                    if (component.Component_IsInstalled == true)
                                    {
                                        component.Component_ServiceStatus =
                                            (short)(new VBServiceControl(component.ComponentClass.ComponentServiceName)).ServiceStatus();
                                    }
                                    else
                                        component.Component_ServiceStatus = null;
                                    
                                    TextLogger.Trace(string.Format("{0} - {1}", component.ComponentClass.ComponentServiceName , component.Component_ServiceStatus));

                                    ctxManager.ObjectContext.SaveChanges();
                                }
                                catch (Exception ex)
                                {
                                    // A failure is reported and the loop moves on to the next
                                    // component. Components already saved keep their updates.
                                    SysAuditCommand.ExecuteCommandReportError(this.GetType().FullName,
                                        string.Format("Matrix Controller Agent: CheckStatusServicesCommand Unhandled exeption -- > Message {0} ; Stack Trace {1}",
                                            ex.Message, ex.StackTrace));
                                }
                            }
                            break;
                        case FactoryMethods.ServicesRegistrationCommand:
                            
                            if (locServer != null)
                                RegisterInstalledComponentsInDB(locServer, ctxManager);

                            break;
                        case FactoryMethods.RecorderServiceFilesCleaning:
                            RecorderServiceFilesCleaningMethod();
                            break;
                        case FactoryMethods.ExecuteAliveCommand:
                            ExecuteAliveCommand(locServer, ctxManager);
                            break;
                        case FactoryMethods.RegisterComputerIP:
                            break;
                        default:
                            break;
                    }
                }                
            }
            catch (Exception ex)
            {
                TextLogger.Trace(string.Format("{0} - {1}", ex.Message, ex.StackTrace));
            }
        }

        /// <summary>
        /// Reloads the server row by ID in the caller's context and stamps its heartbeat with the
        /// time from Global.SQLGetCurrentDateTime. A missing row leaves nothing to save.
        /// </summary>
        void ExecuteAliveCommand(ServerName server, ObjectContextManager<VBDCS_CONFIGEntities> ctx)
        {
            ServerName curServer = (from agent in ctx.ObjectContext.ServerNames
                where agent.ServerNameID == server.ServerNameID
                select agent).SingleOrDefault();

            if (curServer != null)
            {
                curServer.ServerAgentHeartBeat = Global.SQLGetCurrentDateTime();
                ctx.ObjectContext.SaveChanges();
            }
        }
        
        /// <summary>
        /// Ensures this server has a Components row for every component class. A missing row is
        /// created. An existing row that is marked installed gets its version updated when the
        /// version read now differs from the stored one.
        /// </summary>
        static void RegisterInstalledComponentsInDB(ServerName server, ObjectContextManager<VBDCS_CONFIGEntities> ctx)
        {
            List<ComponentClass> componentClasses =
                (from r in ctx.ObjectContext.ComponentClasses
                 select r)
                 .ToList();

            foreach (ComponentClass componentClass in componentClasses)
            {
                Component registeredComponent = (from agent in ctx.ObjectContext.Components
                                                 where
                                                     agent.ComponentClassID == componentClass.ComponentClassID
                                                     && agent.ServerNameID == server.ServerNameID
                                                 select agent).SingleOrDefault();

                // Only Windows service classes have a version read. All other classes compare and
                // store an empty string.
                string compVersion = "";

                if (componentClass.ComponentTypeID == (int)ComponentType.WINSERVICE)
                    compVersion = App_Util.Services.GetServiceVersion(componentClass.ComponentServiceName);

                if (registeredComponent == null)
                {
                    TextLogger.Trace(string.Format("Dashboard Agent: Version: {0} ; Service: {1} ", compVersion, componentClass.ComponentServiceName));

                    Component newComponent = new Component();

                    if(componentClass.ComponentTypeID == (int)ServiceType.VirtualLogger ||
                       componentClass.ComponentTypeID == (int)ServiceType.VBController)
                    {
                        // New virtual logger and controller rows start with status and request
                        // both set to -1. Because the two are equal, the service request pass
                        // finds nothing pending for them.
                        newComponent.Component_ServiceStatus = -1;
                        newComponent.Component_ServiceRequest = -1;
                    }

                    newComponent.ComponentVersion = compVersion;
                    newComponent.ComponentClassID = componentClass.ComponentClassID;
                    newComponent.ServerNameID = server.ServerNameID;

                    ctx.ObjectContext.AddToComponents(newComponent);
                }
                else
                    if (registeredComponent.ComponentVersion != compVersion
                            && registeredComponent.Component_IsInstalled == true)
                    {
                        TextLogger.Trace(string.Format("Dashboard Agent: Version: {0} ; Service: {1} ", compVersion, componentClass.ComponentServiceName));

                        registeredComponent.ComponentVersion = compVersion;
                    }

                // Saved after each class, so rows created for earlier classes persist if a later
                // class throws.
                ctx.ObjectContext.SaveChanges();
            }
        }
        
        /// <summary>
        /// A linear scan comparing names trimmed and in lower case. For example, " MySvc " matches
        /// "mysvc". Any exception, including one from a null serviceName, is swallowed and the
        /// result is false.
        /// </summary>
        bool CheckServiceStatus(ServiceController[] services, string serviceName)
        {
            bool result = false;

            try
            {
                foreach(ServiceController service in services) 
                    if (service.ServiceName.Trim().ToLower().Trim() == serviceName.ToLower().Trim())
                    {
                        result = true;
                        break;
                    }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Works only when the VRMRecorderServicePath setting exists. For example, D:\Rec becomes
        /// D:\Rec\MapImages\.
        /// </summary>
        private void RecorderServiceFilesCleaningMethod()
        {
            if (ConfigurationManager.AppSettings["VRMRecorderServicePath"] != null)
            {
                var recServerFolder = ConfigurationManager.AppSettings["VRMRecorderServicePath"];
                if (!recServerFolder.EndsWith("\\")) recServerFolder += "\\";

                recServerFolder += "MapImages\\";

                if (Directory.Exists(recServerFolder))
                {
                    // Only files directly in the folder are considered, not subfolders. A failed
                    // delete throws to the outer catch, and the remaining files are not processed.
                    string[] files = Directory.GetFiles(recServerFolder);
                    foreach (string f in files)
                    {
                        FileInfo fInfo = new FileInfo(f);

                        if (fInfo.LastAccessTime < DateTime.Now.AddMinutes(-5))
                            fInfo.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Records for each ExternalApplications row whether a local process with that name is
        /// running. Process.ProcessName carries no file extension, so stored names must match
        /// without one.
        /// </summary>
        void ExternalAppChecking(ServerName server)
        {
            // The process snapshot is taken once, before the context opens, and used for every
            // application row.
            var localProcesses = Process.GetProcesses();
            
            // Opens its own context manager, so these changes are saved on their own, apart from
            // the caller's context.
            using (ObjectContextManager<VBDCS_CONFIGEntities> ctxManager = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                try
                {
                    IQueryable<DataAccess.ExternalApplication> externalApps = from r in ctxManager.ObjectContext.ExternalApplications select r;

                    StringBuilder sbExtApp = new StringBuilder();

                    foreach (DataAccess.ExternalApplication e in externalApps)
                    {
                        List<Process> curProcess =
                            localProcesses.Where(i => i.ProcessName.ToLower().Trim() == e.ExternalApp_Name.ToLower().Trim()).ToList();

                        if (curProcess.Count() > 0)
                        {
                            try
                            {
                                // Reading another process's main module can throw. That failure is
                                // ignored, and the previously stored version is kept while the
                                // running flag and machine are still updated.
                                e.ExternalApp_Version = curProcess[0].MainModule.FileVersionInfo.FileVersion.ToString();
                            }
                            catch (Exception)
                            { }

                            e.ExternalApp_Running = true;
                            e.ExternalApp_Machine = server.ServerName1;
                        }
                        else
                        {
                            e.ExternalApp_Version = "0.0.0.0";
                            e.ExternalApp_Running = false;
                            e.ExternalApp_Machine = "";
                        }
                    }

                    ctxManager.ObjectContext.SaveChanges();

                }
                catch (Exception ex)
                {
                    // Errors are appended to Message with no separator between runs' entries, and
                    // DataPortal_Execute continues.
                    this.Message += string.Format("Message: {0} ; Trace: {1}", ex.Message, ex.StackTrace);
                }
            }
        }

        #endregion

        #region Enums

        /// <summary>
        /// The explicit numeric values fix each member's number. DataPortal_Execute uses this value
        /// to choose its branch.
        /// </summary>
        public enum FactoryMethods
        {
            CheckAndRegisterServicesStatusCommand = 0,
            ExecuteServiceCommand = 1,
            ServicesRegistrationCommand = 2,
            ServicesUnRegistrationCommand = 3,
            InitializeDirectorAppConfigToController = 4,
            InitializeVirtualLoggerAppConfigToController = 5,
            RecorderServiceFilesCleaning = 6,
            ExecuteAliveCommand = 7,
            RegisterComputerIP = 8
        }

        #endregion
    }
}
