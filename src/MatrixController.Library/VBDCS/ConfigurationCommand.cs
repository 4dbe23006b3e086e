/*
 * Reads the service configuration for one server from the configuration database through a CSLA
 * command object. The static factories fill Server, ComponentServiceType and FactoryTypeMethod,
 * run DataPortal.Execute, and return either Configurations or DBSchemaProperty from the executed
 * command. DataPortal_Execute finds the single system component matching the server and service
 * type. It then either parses the XML appSettings of the Director component in the same system
 * into key-value pairs, or builds a DBSchema from that system's database server record with the
 * password decrypted. When no component matches, the requested result stays null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Csla;
using Csla.Data;
using VBDCS_Common_Library;
using System.Xml;
using System.Security.Cryptography;
using static MatrixController.Library.App_Util;
using MatrixController.Library.VBMaster;
using MatrixController.Library.VBDCS;

namespace MatrixController.Library.VBDCS
{
    /// <summary>
    /// Business class
    /// </summary>
    [Serializable()]
    public class ConfigurationCommand : CommandBase<ConfigurationCommand>
    {
        #region enumeration
        /// <summary>
        /// Selects the branch of DataPortal_Execute: Default fills Configurations, and DBSchema
        /// fills DBSchemaProperty.
        /// </summary>
        enum FactoryType { Default, DBSchema };
        #endregion
        #region properties
        /// <summary>
        /// Result of the Default branch; it stays null when no system component matches the server
        /// and service type.
        /// </summary>
        Dictionary<String, String> _configurations;
        private Dictionary<String, String> Configurations
        {
            get { return _configurations; }
            set { _configurations = value; }
        }

        Servers.Server _server;
        private Servers.Server Server
        {
            get { return _server; }
            set { _server = value; }
        }

        String _key;
        private String key
        {
            get { return _key; }
            set { _key = value; }
        }

        Enums.ServiceType _componentServiceType;
        private Enums.ServiceType ComponentServiceType
        {
            get { return _componentServiceType; }
            set { _componentServiceType = value; }
        }

        FactoryType _factoryTypeMethod;
        private FactoryType FactoryTypeMethod
        {
            get { return _factoryTypeMethod; }
            set { _factoryTypeMethod = value; }
        }

        DBSchema _dbSchemaProperty;
        private MatrixController.Library.VBMaster.DBSchema DBSchemaProperty
        {
            get { return _dbSchemaProperty; }
            set { _dbSchemaProperty = value; }
        }

        #endregion
        #region factory methods
        /// <summary>
        /// retrives configuration key-value pairs of task service configuration file.
        /// </summary>
        /// <param name="localServer"></param>
        /// <returns></returns>
        public static Dictionary<String, String> GetConfigurationsCommand(Servers.Server localServer)
        {
            // Uses Director as the default service type.
            return GetConfigurationsCommand(localServer, Enums.ServiceType.Director);
        }

        public static Dictionary<String, String> GetConfigurationsCommand(Servers.Server localServer, Enums.ServiceType serviceType)
        {

            ConfigurationCommand command = DataPortal.Execute<ConfigurationCommand>(
                 new ConfigurationCommand()
                 {
                     Server = localServer,
                     ComponentServiceType = serviceType,
                     FactoryTypeMethod = FactoryType.Default
                 });

            // Read from the command that DataPortal.Execute returns, which is the object the
            // portal actually executed.
            return command.Configurations;

  
        }

        /// <summary>
        /// Retrieves sql server schema
        /// </summary>
        /// <param name="localServer"></param>
        /// <param name="serviceType"></param>
        /// <returns></returns>
        public static DBSchema GetDBSchema(Servers.Server localServer, Enums.ServiceType serviceType)
        {

            //get DBSchema Object
            ConfigurationCommand command = DataPortal.Execute<ConfigurationCommand>(
                 new ConfigurationCommand()
                 {
                     Server = localServer,
                     ComponentServiceType = serviceType,
                     FactoryTypeMethod = FactoryType.DBSchema
                 });

            // Null when no system component matches the server and service type.
            return command.DBSchemaProperty;

        }

        #endregion
        #region constructor
        /// <summary>
        /// constructor
        /// </summary>
        ConfigurationCommand() { }
        #endregion
       

        #region DataPortal methods
        /// <summary>
        /// queries configuration from database.
        /// </summary>
        protected override void DataPortal_Execute()
        {
            var result = new Dictionary<String, String>();

            using (var ctx = ObjectContextManager<DataAccess.VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                // SingleOrDefault throws if more than one system component matches, and yields
                // null when none does.
                DataAccess.SystemComponent sysComponent = ctx.ObjectContext.SystemComponents.Where(r => (r.Component.ComponentClass.ComponentServiceType == (Byte)ComponentServiceType
                    && r.Component.ServerNameID == Server.ServerNameID)).SingleOrDefault();
                if (sysComponent != null)
                {
                    if (FactoryTypeMethod == FactoryType.Default)
                    {
                        // Settings always come from the Director component of the same system,
                        // whatever service type was used to find that system.
                        var component = ctx.ObjectContext.SystemComponents.Where(r => r.System_Id == sysComponent.System_Id
                            && r.Component.ComponentClass.ComponentServiceType == (int)Enums.ServiceType.Director).SingleOrDefault();
                        if (component != null)
                        {
                            if (!String.IsNullOrEmpty(component.Component.Component_Configuration))
                            {
                                XmlDocument xml = new XmlDocument();
                                // A null resolver stops LoadXml from fetching external DTDs or
                                // entities.
                                xml.XmlResolver = null;
                                xml.LoadXml(component.Component.Component_Configuration);
                                // Only add elements directly under /configuration/appSettings are
                                // read; for example, <add key="A" value="1"/> yields the pair A=1.
                                XmlNodeList settingsNodeList = xml.SelectNodes("/configuration/appSettings/add");
                                foreach (XmlNode node in settingsNodeList)
                                {
                                    // A repeated key makes Dictionary.Add throw, and an add
                                    // element missing its key or value attribute fails on the null
                                    // attribute.
                                    result.Add(node.Attributes["key"].Value, node.Attributes["value"].Value);
                                }
                            }
                        }


                        // Defaults TaskFromDB to "true" when the XML does not set it, while an
                        // existing value such as "false" is kept. For example, XML holding only
                        // A=1 gives {A=1, TaskFromDB=true}.
                        if (!result.ContainsKey("TaskFromDB"))
                            result.Add("TaskFromDB", "true");

                        Configurations = result;
                    }
                    else
                    {
                        DBSchema model = new DBSchema();
                        model.DBName = sysComponent.System.DBServer.DBServer_DBName;
                        model.Server = sysComponent.System.DBServer.DBServer_ServerName;
                        model.Username = sysComponent.System.DBServer.DBServer_Username;
                        // The stored password is decrypted here, so callers of GetDBSchema receive
                        // it as plain text.
                        model.Password = CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(sysComponent.System.DBServer.DBServer_Password, Global.SALT, Global.SALT);

                        DBSchemaProperty = model;
                    }

                }
            }

            // In the DBSchema branch, result stays empty, so only the Default branch writes trace
            // lines: one per pair, values included.
            foreach (KeyValuePair<string, string> t in result)
            {
                VBDCSLogger.TRACE(String.Format("key: {0} - value: {1}", t.Key, t.Value));
            }

        }
        #endregion


    }
}
