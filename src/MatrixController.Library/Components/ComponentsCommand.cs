/*
 * Carries a component-management request through the CSLA data portal and carries its result back.
 * Each static factory method fills a new command's private fields, such as the component id, the
 * requested service state, a server, a system object or a component list. Most also set a
 * FactoryType selector. It then hands the command to DataPortal.Execute and returns the executed
 * command, whose public properties (IsSuccessfull, ErrorMessage and others) the caller reads
 * afterwards. A nested ConfigurationManager turns an appSettings XML string into a key/value
 * lookup, and ResolveComponentName builds a component's display name from its data record.
 */
namespace MatrixController.Library.Components
{
    using System;
    using System.Collections.Generic;
    using System.Xml;
    using System.ServiceProcess;
    using System.Data.Objects;
    using Enums = MatrixController.Library.Enums;
    using System.Xml.Serialization;
    using MatrixController.Library.Schema;
    using DataAccess = MatrixController.DataAccess;
    using Csla;
    using Util = App_Util;
    using MatrixController.Library.SystemObject;
    using MatrixController.Library.Servers;
    using MatrixController.Library.SysAudit;

    [Serializable]
    public partial class ComponentsCommand : CommandBase<ComponentsCommand>
    {
        /// <summary>
        /// Selects the operation a command stands for, with explicit int values. StartComponents
        /// and StopComponents leave it at Default, so the two are told apart only by ServiceRequest
        /// (Running or Stopped).
        /// </summary>
        public enum FactoryType : int
        {
            Default = 0,
            ResetServices = 1,
            ResetServiceStatusByServer = 2,
            ResetServiceStatusBySystem = 3,
            IsLocalAgentInstalledCommand = 4,
            ExecuteCommandAllComponents = 5,
            RestartAllComponents = 6,
            GetComponent = 7,
            GenerateConfiguration = 8
        }

        #region "Properties"

        int _componentID;
        int ComponentID
        {
            get { return this._componentID; }
            set { this._componentID = value; }
        }
        ServiceControllerStatus _serviceRequest;

        ServiceControllerStatus ServiceRequest
        {
            get { return this._serviceRequest; }
            set { this._serviceRequest = value; }
        }
        bool _isSuccessfull = false;
        public bool IsSuccessfull
        {
            get { return this._isSuccessfull; }
            set { this._isSuccessfull = value; }
        }
        string _errorMessage;
        public string ErrorMessage
        {
            get { return this._errorMessage; }
            set { this._errorMessage = value; }
        }
        Server _currentServer;
        public Server CurrentServer
        {
            get { return this._currentServer; }
            set { this._currentServer = value; }
        }
        /// <summary>
        /// -1 means no system has been chosen. None of the factory methods here assign it, so it
        /// keeps -1 unless a caller sets it.
        /// </summary>
        int _system_Id = -1;
        public int System_Id
        {
            get { return this._system_Id; }
            set { this._system_Id = value; }
        }
        FactoryType _factoryTypeMethods = FactoryType.Default;
        public FactoryType FactoryTypeMethods
        {
            get { return this._factoryTypeMethods; }
            set { this._factoryTypeMethods = value; }
        }
        string _component_Configuration;
        public string Component_Configuration
        {
            get { return this._component_Configuration; }
            set { this._component_Configuration = value; }
        }
        SystemObject _systemObject;
        public SystemObject SystemObject
        {
            get { return this._systemObject; }
            set { this._systemObject = value; }
        }

        string _template_Content;

        /// <summary>
        /// Template Content (valid XML)
        /// </summary>
        public string Template_Content
        {
            get { return this._template_Content; }
            set { this._template_Content = value; }
        }
        /// <summary>
        /// Private, so callers do not read it themselves. IsLocalAgentInstalledCommand reads it
        /// from the executed command and returns it as a bool.
        /// </summary>
        bool _isLocalAgentInstalled;
        bool IsLocalAgentInstalled
        {
            get { return this._isLocalAgentInstalled; }
            set { this._isLocalAgentInstalled = value; }
        }
        ComponentList _componentList;
        ComponentList ComponentList
        {
            get { return this._componentList; }
            set { this._componentList = value; }
        }
        int _dbServerID;
        int DBServerID
        {
            get { return this._dbServerID; }
            set { this._dbServerID = value; }
        }
        int _numberChannel;
        int NumberChannel
        {
            get { return this._numberChannel; }
            set { this._numberChannel = value; }
        }
        List<Component> _curComponents;
        List<Component> CurComponents
        {
            get { return this._curComponents; }
            set { this._curComponents = value; }
        }
        #endregion
        #region "Public Methods"
        /// <summary>
        /// ComponentServiceType must hold a value, since .Value on an empty nullable throws. For
        /// VideoEnhancement components, the mode is cast to EnhancementPlatform and its enum name
        /// is appended in brackets, so a display name "Scaler" with mode 2 becomes "Scaler
        /// (&lt;name of value 2&gt;)". A null Component_Mode counts as 0, and a number with no enum
        /// member prints as the number. Every other service type gets the plain display name.
        /// </summary>
        public static string ResolveComponentName(DataAccess.Component data)
        {
            string newName;
            if (data.ComponentClass.ComponentServiceType.Value == (int)Enums.ServiceType.VideoEnhancement)
                newName = string.Format("{0} ({1})", data.ComponentClass.ComponentClassDisplayName, (Enums.EnhancementPlatform)data.Component_Mode.GetValueOrDefault());
            else
                newName = data.ComponentClass.ComponentClassDisplayName;

            return newName;
        }
        public static ComponentsCommand GenerateConfiguration(SystemObject systemObject, List<Component> components, int dbServerId, int numberChannels)
        {
            // Packs the system, components, database server id and channel count into one command.
            // The caller reads the outcome from the returned instance.
            return DataPortal.Execute(new ComponentsCommand() { DBServerID = dbServerId, CurComponents = components, NumberChannel = numberChannels, SystemObject = systemObject, FactoryTypeMethods = FactoryType.GenerateConfiguration });
        }

        public static ComponentsCommand StartComponents(int id)
        {
            ComponentsCommand cmd = new ComponentsCommand { ComponentID = id, ServiceRequest = ServiceControllerStatus.Running };
            // The result is reassigned because DataPortal.Execute returns the executed command,
            // which may be a different instance from the one passed in. Values set during
            // execution are only on the returned one.
            cmd = DataPortal.Execute(cmd);

            return cmd;
        }
        public static ComponentsCommand StopComponents(int id)
        {
            ComponentsCommand cmd = new ComponentsCommand { ComponentID = id, ServiceRequest = ServiceControllerStatus.Stopped };
            cmd = DataPortal.Execute(cmd);

            return cmd;
        }
        public static ComponentsCommand ResetServices()
        {
            // Needs no input fields; the selector alone identifies the request.
            ComponentsCommand cmd = new ComponentsCommand { FactoryTypeMethods = FactoryType.ResetServices };
            cmd = DataPortal.Execute(cmd);

            return cmd;
        }
        public static ComponentsCommand ResetServiceStatusByServer(Server server)
        {
            ComponentsCommand cmd = new ComponentsCommand { CurrentServer = server, FactoryTypeMethods = FactoryType.ResetServiceStatusByServer };
            cmd = DataPortal.Execute(cmd);

            return cmd;
        }
        public static bool IsLocalAgentInstalledCommand(Server server)
        {
            ComponentsCommand cmd = new ComponentsCommand { CurrentServer = server, FactoryTypeMethods = FactoryType.IsLocalAgentInstalledCommand };
            cmd = DataPortal.Execute(cmd);

            // Only the agent flag is returned, so ErrorMessage and IsSuccessfull from this run are
            // not visible to the caller.
            return cmd.IsLocalAgentInstalled;
        }

        public static ComponentsCommand ExecuteCommandAllComponents(SystemObject systemObject, ServiceControllerStatus sc)
        {
            // The requested state sc is applied to every component of the given system object,
            // together with the ExecuteCommandAllComponents selector.
            ComponentsCommand cmd = new ComponentsCommand { SystemObject = systemObject, FactoryTypeMethods = FactoryType.ExecuteCommandAllComponents, ServiceRequest = sc };
            cmd = DataPortal.Execute(cmd);

            return cmd;
        }

        public static ComponentsCommand RestartAllComponents(SystemObject systemObject)
        {
            ComponentsCommand cmd = new ComponentsCommand { FactoryTypeMethods = FactoryType.RestartAllComponents, SystemObject = systemObject };
            cmd = DataPortal.Execute(cmd);

            return cmd;
        }

        public static ComponentsCommand GetComponent(int id)
        {
            return DataPortal.Execute(new ComponentsCommand()
            {
                FactoryTypeMethods = FactoryType.GetComponent,
                ComponentID = id
            });
        }
        #endregion

        #region "Methods"
        /// <summary>
        /// Calls DataPortal_Update directly on this instance instead of going through the
        /// DataPortal. It therefore runs in the current process and context.
        /// </summary>
        public void Save()
        {
            DataPortal_Update();
        }

        #endregion
        /// <summary>
        /// Reads the "add" entries under configuration/appSettings in an XML string. The entries
        /// can then be looked up by key.
        /// </summary>
        public class ConfigurationManager
        {
            bool _isValid;
            public bool IsValid
            {
                get { return this._isValid; }
                set { this._isValid = value; }
            }
            public ConfigurationManager(string configurationString)
            {
                // Any failure leaves IsValid false. That includes an empty string, malformed XML,
                // an entry without a key or value attribute, or a duplicate key (Dictionary.Add
                // throws). Entries added before the failure stay in the dictionary.
                try
                {
                    if (string.IsNullOrEmpty(configurationString))
                        throw new Exception("previous config is empty.");

                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(configurationString);
                    // The path is relative to the document, so it matches only when the root
                    // element is named configuration.
                    XmlNodeList nodes = doc.SelectNodes("configuration/appSettings/add");
                    foreach (XmlNode node in nodes)
                    {
                        var oldKey = node.Attributes["key"].Value;
                        var oldValue = node.Attributes["value"].Value;
                        // Keys and values are trimmed before they are stored. A lookup must use
                        // the trimmed key, and the default comparer makes it case-sensitive, so
                        // "Port " is stored as "Port" and "port" will not match it.
                        _innerDictionary.Add(oldKey.Trim(), oldValue.Trim());
                    }

                    // Set only after every entry was added without an exception.
                    IsValid = true;
                }
                catch (Exception)
                {
                    IsValid = false;
                }
            }

            private Dictionary<string, string> _innerDictionary = new Dictionary<string, string>();

            /// <summary>
            /// Returns null for a key that is absent. The result is the same whether parsing failed
            /// or the key is simply not there, so check IsValid to tell the two apart. A null key
            /// throws from ContainsKey.
            /// </summary>
            public string this[string key]
            {
                get
                {
                    if (_innerDictionary.ContainsKey(key))
                        return _innerDictionary[key];
                    else
                        return null;
                }
            }
        }
    }
}
