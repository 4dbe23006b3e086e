/*
 * Carries out the database side of component commands. These read and save a component's
 * configuration, generate a Director configuration from a template, and start, stop, restart or
 * reset services. DataPortal_Execute opens one VBDCS_CONFIG context, dispatches on
 * FactoryTypeMethods and passes that context to the helpers. Service commands only write
 * Component_ServiceRequest, then poll Component_ServiceStatus, which this class only reads, until
 * it matches. Failures in the service branches are recorded through SysAuditCommand and reported
 * through ErrorMessage and IsSuccessfull rather than thrown.
 */
namespace MatrixController.Library.Components
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.ServiceProcess;
    using System.Data.Objects;
    using System.Security.Cryptography;
    using Enums = MatrixController.Library.Enums;
    using System.Xml.Serialization;
    using MatrixController.Library.Schema;
    using DataAccess = MatrixController.DataAccess;
    using Csla;
    using Csla.Data;
    using Util = App_Util;
    using MatrixController.Library.SystemObject;
    using MatrixController.Library.Servers;
    using MatrixController.Library.SysAudit;

    public partial class ComponentsCommand
    {
        #region "Methods"

        /// <summary>
        /// With FactoryTypeMethods left at Default, a command falls to the single-service branch.
        /// IsSuccessfull starts true and only the error handlers clear it. System_Id of -1 makes
        /// the reset branch select components by server unless a positive id is set.
        /// </summary>
        private ComponentsCommand()
        {
            this.FactoryTypeMethods = FactoryType.Default;
            this.IsSuccessfull = true;
            this.System_Id = -1;
        }

        /// <summary>
        /// Only GetComponent mode writes anything here: it saves Component_Configuration back to
        /// the row with this ComponentID. Other modes leave the database untouched on update.
        /// </summary>
        protected void DataPortal_Update()
        {
            if (this.FactoryTypeMethods == FactoryType.GetComponent)
            {
                using (var ctx = ObjectContextManager<DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
                {
                    var db = ctx.ObjectContext.Components.Where(r => r.ComponentID == this.ComponentID).SingleOrDefault();
                    db.Component_Configuration = this.Component_Configuration;
                    ctx.ObjectContext.SaveChanges();
                }
            }
        }

        private void ExecuteCommandAllComponents(ObjectContextManager<DataAccess.VBDCS_CONFIGEntities> ctx)
        {
            try
            {
                // Selects components in the opposite state to the request. A Running request picks
                // those currently Stopped, and any other request picks those currently Running, so
                // components already in the target state are left alone.
                short status = this.ServiceRequest == ServiceControllerStatus.Running ? (short)ServiceControllerStatus.Stopped : (short)ServiceControllerStatus.Running;
                SysAuditCommand.ExecuteCommand(this.GetType().FullName, string.Format("System [{0}] - Services", this.SystemObject.System_Name), "ExecuteCommandAllComponents", string.Format("{0} Command.", this.ServiceRequest), Enums.AuditResult.EXECUTE);
                // components is a deferred query, so every enumeration, including those inside
                // CheckServiceStatus, runs it against the database again using the current
                // statuses.
                IQueryable<DataAccess.Component> components = ctx.ObjectContext.SystemComponents.Where(r =>  r.System_Id == this.SystemObject.System_Id &&
                                                                                    r.Component.ServerName.Server_IsDeleted == false &&
                                                                                    r.Component.Component_IsInstalled == true &&
                                                                                    r.Component.Component_ServiceStatus == (int)status).Select(r => r.Component);

                foreach (var item in components)
                {
                    item.Component_ServiceRequest = (short)this.ServiceRequest;
                }

                // One SaveChanges writes every request before any waiting begins.
                ctx.ObjectContext.SaveChanges();

                CheckServiceStatus(ctx, components);

                SysAuditCommand.ExecuteCommand(this.GetType().FullName, string.Format("System [{0}] - Services", this.SystemObject.System_Name), "ExecuteCommandAllComponents", string.Format("{0} Command.", this.ServiceRequest), Enums.AuditResult.COMPLETED);
            }
            catch (Exception ex)
            {
                // Any failure, including one raised during the wait, is audited as ERROR with the
                // exception message and returned through ErrorMessage and IsSuccessfull instead of
                // propagating.
                SysAuditCommand.ExecuteCommand(this.GetType().FullName, string.Format("System [{0}] - Services", this.SystemObject.System_Name), "ExecuteCommandAllComponents", string.Format("{0} Command. " + ex.Message, this.ServiceRequest), Enums.AuditResult.ERROR);
                this.ErrorMessage = ex.Message;
                this.IsSuccessfull = false;
            }
        }

        private void RestartAllComponents(ObjectContextManager<DataAccess.VBDCS_CONFIGEntities> ctx)
        {
            try
            {
                SysAuditCommand.ExecuteCommand(this.GetType().FullName, string.Format("System [{0}] - Services", this.SystemObject.System_Name), "RestartAllComponents", string.Format("{0} Command.", "RESTART"), Enums.AuditResult.EXECUTE);
                IQueryable<DataAccess.Component> components = ctx.ObjectContext.SystemComponents.Where(r => r.System_Id == this.SystemObject.System_Id && r.Component.ServerName.Server_IsDeleted == false && r.Component.Component_IsInstalled == true).Select(r => r.Component);
                // The running set is materialised into a list before anything is stopped, so it
                // still names the components that were running at the start after their statuses
                // change.
                List<DataAccess.Component> runningComponents = ctx.ObjectContext.SystemComponents.Where(r => r.System_Id == this.SystemObject.System_Id && r.Component.ServerName.Server_IsDeleted == false && r.Component.Component_IsInstalled == true && r.Component.Component_ServiceStatus == (int)ServiceControllerStatus.Running).Select(r => r.Component).ToList();

                foreach (var item in components)
                {
                    // Only components that were running get a stop request; installed but stopped
                    // ones are untouched and stay stopped after the restart.
                    if (runningComponents.Count(r  => r.ComponentID == item.ComponentID) > 0)
                        item.Component_ServiceRequest = (short)ServiceControllerStatus.Stopped;
                }
                ctx.ObjectContext.SaveChanges();
                // CheckServiceStatus picks its wait condition from this.ServiceRequest, whatever
                // the caller left it as at this point.
                CheckServiceStatus(ctx, components);

                foreach (var item in components)
                {
                    if (runningComponents.Count(r => r.ComponentID == item.ComponentID) > 0)
                    {
                        // Components whose class name contains "VBDCS_Director_" are stopped above
                        // but not given a start request here.
                        if (!item.ComponentClass.ComponentClassName.Contains("VBDCS_Director_"))
                            item.Component_ServiceRequest = (short)ServiceControllerStatus.Running;
                    }
                }

                ctx.ObjectContext.SaveChanges();
                // Set before the second wait so CheckServiceStatus waits for components to leave
                // Stopped; the command also reports Running afterwards.
                this.ServiceRequest = ServiceControllerStatus.Running;
                CheckServiceStatus(ctx, components);

                SysAuditCommand.ExecuteCommand(this.GetType().FullName, string.Format("System [{0}] - Services", this.SystemObject.System_Name), "RestartAllComponents", string.Format("{0} Command.", "RESTART"), Enums.AuditResult.COMPLETED);
            }
            catch (Exception ex)
            {
                SysAuditCommand.ExecuteCommand(this.GetType().FullName, string.Format("System [{0}] - Services", this.SystemObject.System_Name), "RestartAllComponents", string.Format("{0} Command." + ex.Message, "RESTART"), Enums.AuditResult.ERROR);
                this.ErrorMessage = ex.Message;
                this.IsSuccessfull = false;
            }
        }

        /// <summary>
        /// Polls by refreshing the components from the store and then counting mismatches in the
        /// database. For a Running request it loops while any component is Stopped and its status
        /// differs from its request. For any other request it loops while any component is Running
        /// with such a difference. There is no delay between rounds, and the method returns only
        /// when the count reaches zero.
        /// </summary>
        private void CheckServiceStatus(ObjectContextManager<DataAccess.VBDCS_CONFIGEntities> ctx, IQueryable<DataAccess.Component> components)
        {
            if (ServiceRequest == ServiceControllerStatus.Running)
            {
                do
                {
                    ctx.ObjectContext.Refresh(RefreshMode.StoreWins, components);
                } while (components.Where(i => i.Component_ServiceStatus.Value == (int)ServiceControllerStatus.Stopped && i.Component_ServiceStatus != i.Component_ServiceRequest).Count() > 0);
            }
            else
            {
                do
                {
                    ctx.ObjectContext.Refresh(RefreshMode.StoreWins, components);
                } while (components.Where(i => i.Component_ServiceStatus.Value == (int)ServiceControllerStatus.Running && i.Component_ServiceStatus != i.Component_ServiceRequest).Count() > 0);
            }
        }

        protected override void DataPortal_Execute()
        {
            using (var ctx = ObjectContextManager<DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                switch (FactoryTypeMethods)
                {
                    case FactoryType.GenerateConfiguration:
                        // SingleOrDefault gives null when nothing matches and throws when more
                        // than one row does; the same holds for the Director lookup, so
                        // CurComponents must hold at most one Director.
                        var srvr = ctx.ObjectContext.DBServers.Where(r => r.DBServer_Id == DBServerID).SingleOrDefault();
                        var dir = CurComponents.Where(i => i.ServiceTypeEnum == Enums.ServiceType.Director).SingleOrDefault();
                        if (dir != null)
                        {
                            // Templates are matched to the Director's server by name, ignoring
                            // case and surrounding spaces. With no Director or no template,
                            // Component_Configuration and Template_Content keep their previous
                            // values.
                            var template = ctx.ObjectContext.Templates.Where(r => r.Template_ServerName.Trim().ToLower() == dir.ServerName.ToLower().Trim()).SingleOrDefault();
                            if (template != null)
                            {
                                Template_Content = template.Template_Content;
                                Component_Configuration = GenerateConfigurationCommand(dir.Component_Configuration, srvr, template.Template_Content);
                            }
                        }
                        break;

                    case FactoryType.GetComponent:

                        // Copies the stored configuration into this command so a caller can edit
                        // it and save it back through DataPortal_Update.
                        var data = ctx.ObjectContext.Components.Where(r => r.ComponentID == this.ComponentID).SingleOrDefault();
                        this.ComponentID = data.ComponentID;
                        this.Component_Configuration = data.Component_Configuration;
                        break;

                    case FactoryType.ExecuteCommandAllComponents:
                        this.ExecuteCommandAllComponents(ctx);
                        break;

                    case FactoryType.RestartAllComponents:
                        this.RestartAllComponents(ctx);
                        break;

                    case FactoryType.IsLocalAgentInstalledCommand:
                        // True when at least one installed component of any type exists on
                        // CurrentServer.
                        this.IsLocalAgentInstalled = ctx.ObjectContext.Components.Where(r => r.ServerName.ServerNameID == this.CurrentServer.ServerNameID && r.Component_IsInstalled == true).Count() > 0;
                        break;

                    case FactoryType.ResetServices:

                        // Clears status and request on every component row in the table, not only
                        // those of one system or server.
                        var components = ctx.ObjectContext.Components.Select(r => r).ToList();                       

                        foreach (var item in components)
                        {
                            item.Component_ServiceStatus = null;
                            item.Component_ServiceRequest = null;
                        }

                        ctx.ObjectContext.SaveChanges();
                        break;

                    case FactoryType.ResetServiceStatusByServer:
                    case FactoryType.ResetServiceStatusBySystem:

                        IQueryable<DataAccess.Component> systemComponents;

                        // A positive System_Id selects the system's components through its link
                        // rows. Otherwise, including the default of -1, the Windows-service
                        // components of CurrentServer are used.
                        if (this.System_Id > 0)
                            systemComponents = ctx.ObjectContext.SystemComponents.Where(r => r.System_Id == this.System_Id).Select(r => r.Component);
                        else
                            systemComponents = ctx.ObjectContext.Components.Where(r => r.ServerNameID == this.CurrentServer.ServerNameID && r.ComponentClass.ComponentTypeID == (int)Enums.ComponentType.WINSERVICE);

                        foreach (var item in systemComponents)
                        {
                            item.Component_ServiceStatus = null;
                            item.Component_ServiceRequest = null;
                        }

                        ctx.ObjectContext.SaveChanges();

                        bool isWaiting;

                        // After clearing, waits for fresh status reports. It keeps looping while
                        // any installed component on a server that answers a ping still has no
                        // status. Components that are not installed, or whose servers do not
                        // answer, do not hold the loop. For example, with two installed components
                        // where one server is unreachable, only the other must report before the
                        // branch ends.
                        do
                        {
                            isWaiting = false;
                            ctx.ObjectContext.Refresh(RefreshMode.StoreWins, systemComponents);
                            foreach (var item in systemComponents)
                            {
                                if (Util.Network.PingServer(item.ServerName.ServerPrimaryIPAddress) && !item.Component_ServiceStatus.HasValue && item.Component_IsInstalled.GetValueOrDefault())
                                {
                                    isWaiting = true;
                                    break;
                                }
                            }

                        } while (isWaiting);
                        break;

                    default:

                        // First throws when no component has this ComponentID, and because this
                        // lookup sits outside the try, that failure is not audited.
                        var srvc = ctx.ObjectContext.Components.First(i => i.ComponentID == this.ComponentID);
                        try
                        {
                            // When the current status already equals the request, nothing is sent
                            // or audited. A null status makes .Value throw, and the catch below
                            // records that as an error.
                            if (srvc.Component_ServiceStatus.Value != (int)this.ServiceRequest)
                            {
                                SysAuditCommand.ExecuteCommand(this.GetType().FullName, srvc.ServerName.ServerName1, srvc.ComponentClass.ComponentServiceName, string.Format("{0} Command.", this.ServiceRequest.ToString()), Enums.AuditResult.EXECUTE);
                                srvc.Component_ServiceRequest = (short)this.ServiceRequest;
                                ctx.ObjectContext.SaveChanges();
                                // Waits until the reported status equals the request, or until the
                                // request is cleared by another writer. For example, a stopped
                                // service with status 1 given a Running request of 4 keeps looping
                                // until its status reads 4.
                                while (true)
                                {
                                    ctx.ObjectContext.Refresh(RefreshMode.StoreWins, srvc);
                                    if (srvc.Component_ServiceStatus != srvc.Component_ServiceRequest && srvc.Component_ServiceRequest.HasValue)
                                        continue;
                                    else
                                        break;
                                }
                                // Once the request is met it is cleared, so the component is left
                                // with no pending request.
                                srvc.Component_ServiceRequest = null;
                                ctx.ObjectContext.SaveChanges();

                                SysAuditCommand.ExecuteCommand(this.GetType().FullName, srvc.ServerName.ServerName1, srvc.ComponentClass.ComponentServiceName, string.Format("{0} Command.", this.ServiceRequest.ToString()), Enums.AuditResult.COMPLETED);
                            }
                        }
                        catch (Exception ex)
                        {
                            SysAuditCommand.ExecuteCommand(this.GetType().FullName, srvc.ServerName.ServerName1, srvc.ComponentClass.ComponentServiceName, string.Format("{0} Command: {1}", this.ServiceRequest.ToString(), ex.Message), Enums.AuditResult.ERROR);
                            this.ErrorMessage = ex.Message;
                            this.IsSuccessfull = false;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Builds an appSettings XML document from the template's keys, filling some values from
        /// the live system and keeping others from the current configuration. A null or empty
        /// template gives an empty string. A template that fails to parse gives text beginning "XML
        /// Parsing Errror: " instead of XML, and the caller stores that text as the configuration.
        /// </summary>
        private string GenerateConfigurationCommand(string currentConfiguration, DataAccess.DBServer dbserver, string configTemplate)
        {
            string XMLConfig;

            if (string.IsNullOrEmpty(configTemplate))
                XMLConfig = string.Empty;
            else
            {
                ConfigurationManager curConfigManager = new ConfigurationManager(currentConfiguration);

                Dictionary<string, Config> configs;
                try
                {
                    configs = Global.ConfigDefaultValue(configTemplate);
                }
                catch (Exception ex)
                {
                    return "XML Parsing Errror: " + string.Format(ex.Message);
                }

                StringBuilder sb;
                XmlWriter xtw;
                sb = new StringBuilder();
                xtw = XmlWriter.Create(sb);
                xtw.WriteStartDocument();
                xtw.WriteStartElement("configuration");
                xtw.WriteStartElement("appSettings");

                Config config;
                foreach (var item in configs)
                {
                    xtw.WriteStartElement("add");
                    xtw.WriteAttributeString("key", item.Key);
                    config = item.Value;

                    switch (item.Key)
                    {
                        // The VBMaster value is the template's format string filled with the
                        // chosen DB server's user name, decrypted password, server name and
                        // database name, in that order.
                        case "VBMaster": xtw.WriteAttributeString("value", string.Format(config.Value,
 dbserver.DBServer_Username, Util.CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(dbserver.DBServer_Password, Global.SALT, Global.SALT), dbserver.DBServer_ServerName, dbserver.DBServer_DBName)); break;
                        case "NumberOfChannelsToProcess": xtw.WriteAttributeString("value", this.NumberChannel.ToString()); break;
                        // This total counts every entry in CurComponents, while the per-type
                        // counts below include only those with IsInSystem set.
                        case "TotalNumberOfServicesInTheSystem": xtw.WriteAttributeString("value", this.CurComponents.Count().ToString()); break;
                        case "NumberOfTranscodeCaptureServices": xtw.WriteAttributeString("value", (this.CurComponents.Where(i => i.IsInSystem == true && i.ServiceTypeEnum == Enums.ServiceType.XcodeCap)).Count().ToString()); break;
                        case "NumberOfRestreamServices": xtw.WriteAttributeString("value", (this.CurComponents.Where(i => i.IsInSystem == true && i.ServiceTypeEnum == Enums.ServiceType.XcodeRestream)).Count().ToString()); break;
                        case "NumberOfTelemetryServices": xtw.WriteAttributeString("value", (this.CurComponents.Where(i => i.IsInSystem == true && i.ServiceTypeEnum == Enums.ServiceType.TelemetryService)).Count().ToString()); break;
                        case "NumberOfRawCaptureServices": xtw.WriteAttributeString("value", (this.CurComponents.Where(i => i.IsInSystem == true && i.ServiceTypeEnum == Enums.ServiceType.StreamRawCapture)).Count().ToString()); break;
                        case "NumberOfPGServices": xtw.WriteAttributeString("value", (this.CurComponents.Where(i => i.IsInSystem == true && i.ServiceTypeEnum == Enums.ServiceType.ProdGen)).Count().ToString()); break;
                        default:
                            {
                                // A key keeps its current value only when the current
                                // configuration parsed, holds a non-empty value for that key and
                                // the template marks the key viewable; otherwise the template
                                // value is written.
                                if (curConfigManager.IsValid && !string.IsNullOrEmpty(curConfigManager[item.Key]) && config.IsViewable == true)
                                    xtw.WriteAttributeString("value", curConfigManager[item.Key]);
                                else
                                    xtw.WriteAttributeString("value", config.Value);
                            }
                            break;
                    }

                    xtw.WriteEndElement();
                }

                // Each entry in CurComponents adds three keys that share one index, assigned in
                // ServiceTypeEnum order. For example, with two components the one with the lower
                // ServiceTypeEnum gets ServiceUniqueSystemID_0 = 0, ServiceType_0 and
                // ServiceServerName_0, and the other gets the same keys ending in _1.
                int ix = 0;
                foreach (Component o in this.CurComponents.OrderBy(i => i.ServiceTypeEnum))
                {
                    xtw.WriteStartElement("add");
                    xtw.WriteAttributeString("key", string.Format("ServiceUniqueSystemID_{0}", ix));
                    xtw.WriteAttributeString("value", ix.ToString());
                    xtw.WriteEndElement();
                    xtw.WriteStartElement("add");
                    xtw.WriteAttributeString("key", string.Format("ServiceType_{0}", ix));
                    xtw.WriteAttributeString("value", ((int)o.ServiceTypeEnum).ToString());
                    xtw.WriteEndElement();
                    xtw.WriteStartElement("add");
                    xtw.WriteAttributeString("key", string.Format("ServiceServerName_{0}", ix));
                    xtw.WriteAttributeString("value", o.ServerName);
                    xtw.WriteEndElement();
                    ix++;
                }

                // Closes appSettings; WriteEndDocument then closes the configuration element that
                // is still open.
                xtw.WriteEndElement();
                xtw.WriteEndDocument();
                xtw.Flush();

                // A writer over a StringBuilder declares utf-16 in the XML declaration; the
                // replace makes the declaration read utf-8.
                XMLConfig = sb.ToString().Replace("utf-16", "utf-8");
            }

            return XMLConfig;
        }
        #endregion
    }
}
