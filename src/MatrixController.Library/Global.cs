/*
 * Holds process-wide static state: appSettings values with fallbacks, the database connection
 * string built from either an explicit ConnectionCriteria or those settings, and fixed install and
 * log paths. It validates the stored product key by decrypting it with SALT and reading an expiry
 * date, reads flags and defaults from configuration template XML, finds this machine's server row
 * by IP, and kills tracked timeline processes. Assigning CONNECTION_CRITERIA changes the database
 * that every later GETCONNECTION_STRING read targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Configuration.Internal;
using System.Diagnostics;
using MatrixController.Library;
using Csla.Data;
using MatrixController.DataAccess;
using static MatrixController.Library.App_Util;
using MatrixController.Library.Enums;
using System.Xml;
using MatrixController.Library.AppConfig;
using MatrixController.Library.Schema;

namespace MatrixController.Library
{
    public class Global
    {
        public const int GRID_MAX_COUNT = 2000;
        /// <summary>
        /// ff adds hundredths of a second; FORMAT2 stops at whole seconds, and both use a two-digit
        /// year and 24-hour clock.
        /// </summary>
        public const string DATE_TIME_FORMAT1 = "MM-dd-yy HH:mm:ss ff";
        public const string DATE_TIME_FORMAT2 = "MM-dd-yy HH:mm:ss";
        public const int SQLTimeout = 1800;

        /// <summary>
        /// Explicit connection details; once assigned to CONNECTION_CRITERIA they take precedence
        /// over the appSettings values in GETCONNECTION_STRING.
        /// </summary>
        public class ConnectionCriteria
        {
            public string ConnectionKey { get; set; }
            public string Datasource { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string Database { get; set; }

            public override string ToString()
            {
                return string.Format("ConnectionKey: {0} ; Datasource: {1} ; Database: {2} ;  Username: {3} ; Password: {4}",
                    this.ConnectionKey, this.Datasource, this.Database, this.Username, this.Password);
            }
        }
        /// <summary>
        /// Null until set; while null, GETCONNECTION_STRING falls back to appSettings.
        /// </summary>
        public static ConnectionCriteria CONNECTION_CRITERIA;

        public static ActiveUsers.ActiveUserCommand CURRENT_USER { get; set; }
        /// <summary>
        /// Read on every access from the appSettings key salt, returning the fixed fallback when
        /// the key is missing or the read throws; passed twice to CypherUtility.Decrypt for the
        /// product key and database credentials.
        /// </summary>
        public static string SALT
        {
            get
            {
                try
                {
                    if (System.Configuration.ConfigurationManager.AppSettings["salt"] != null)
                        return System.Configuration.ConfigurationManager.AppSettings["salt"].ToString();
                    else
                        return "YOUR_SALT_HERE";
                }
                catch (Exception) { return "YOUR_SALT_HERE"; }
            }
        }
        /// <summary>
        /// Kills each PID in TIMELINEPROCESS, skipping any that throw, such as a process that has
        /// already exited, then empties the list so a later call does not retry them.
        /// </summary>
        public static void Terminate_Timeline_Process()
        {
            Process currentProcess;
            foreach (int pid in TIMELINEPROCESS)
            {
                try
                {
                    currentProcess = Process.GetProcessById(pid);
                    currentProcess.Refresh();
                    currentProcess.Kill();
                }
                catch (Exception) { continue; }
            }
            TIMELINEPROCESS.Clear();
        }

        /// <summary>
        /// Mode 0 maps to BOTH, 1 to LOCAL and 2 to SERVER; a missing or other value, such as 3,
        /// also yields BOTH.
        /// </summary>
        public static Enums.ServiceMode SERVICE_MODE
        {
            get
            {
                if (System.Configuration.ConfigurationManager.AppSettings["Mode"] != null)
                {
                    switch (System.Configuration.ConfigurationManager.AppSettings["Mode"])
                    {
                        case "0":
                            return Enums.ServiceMode.BOTH;
                        case "1":
                            return Enums.ServiceMode.LOCAL;
                        case "2":
                            return Enums.ServiceMode.SERVER;
                    }
                }
                return Enums.ServiceMode.BOTH;
            }
        }

        #region App Config
        public static string SHAREDFOLDER
        {
            get
            {
                try
                {
                    if (ConfigurationManager.AppSettings["SHAREDFOLDER"] != null)
                        return System.Configuration.ConfigurationManager.AppSettings["SHAREDFOLDER"].ToString();
                    else
                        return "vb_dashboard";
                }
                catch (Exception) { return "vb_dashboard"; }
            }
        }

        /// <summary>
        /// Empty when unset, which makes GETCONNECTION_STRING use the stored connection string
        /// unchanged instead of formatting it.
        /// </summary>
        public static string DB_SERVER
        {
            get
            {
                if (System.Configuration.ConfigurationManager.AppSettings["DB_ServerName"] != null)
                    return System.Configuration.ConfigurationManager.AppSettings["DB_ServerName"].ToString();
                else
                    return string.Empty;
            }
        }

        public static string DB_NAME
        {
            get
            {
                if (System.Configuration.ConfigurationManager.AppSettings["DB_Name"] != null)
                    return System.Configuration.ConfigurationManager.AppSettings["DB_Name"].ToString();
                else
                    return "VB_MatrixController";
            }
        }

        /// <summary>
        /// Decrypted with SALT by GetConnectionStringAppSettingsValue before use, as DB_PASSWORD
        /// is.
        /// </summary>
        public static string DB_USERNAME
        {
            get
            {
                if (System.Configuration.ConfigurationManager.AppSettings["DB_Username"] != null)
                    return System.Configuration.ConfigurationManager.AppSettings["DB_Username"].ToString();
                else
                    return string.Empty;
            }
        }

        public static string DB_PASSWORD
        {
            get
            {
                if (System.Configuration.ConfigurationManager.AppSettings["DB_Password"] != null)
                    return System.Configuration.ConfigurationManager.AppSettings["DB_Password"].ToString();
                else
                    return string.Empty;
            }
        }
        /// <summary>
        /// A missing key, non-numeric text or an out-of-range number all fall through to 11000.
        /// </summary>
        public static int TCP_PORT
        {
            get
            {
                try
                {
                    if (System.Configuration.ConfigurationManager.AppSettings["Port"] != null)
                        return int.Parse(System.Configuration.ConfigurationManager.AppSettings["Port"].ToString());
                }
                catch (Exception) { }
                return 11000;
            }
        }

        /// <summary>
        /// bool.Parse accepts only true or false, in any case and with surrounding spaces; anything
        /// else, like 1 or yes, reads as false.
        /// </summary>
        public static bool IS_DEBUG
        {
            get
            {
                try
                {
                    if (System.Configuration.ConfigurationManager.AppSettings["IS_DEBUG"] != null)
                        return bool.Parse(System.Configuration.ConfigurationManager.AppSettings["IS_DEBUG"].ToString());
                    else
                        return false;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Three sources in order: CONNECTION_CRITERIA if set, filling the template under its
        /// ConnectionKey with {0} Datasource, {1} Database, {2} Username, {3} Password; otherwise,
        /// when DB_SERVER is set, the VBDCS_CONFIGEntities template filled from appSettings;
        /// otherwise that stored string as is.
        /// </summary>
        public static string GETCONNECTION_STRING
        {
            get
            {
                string _connstr = "";
                if (CONNECTION_CRITERIA != null)
                    _connstr = string.Format(
                        GetConnectionString(CONNECTION_CRITERIA.ConnectionKey),
                        CONNECTION_CRITERIA.Datasource,
                        CONNECTION_CRITERIA.Database,
                        CONNECTION_CRITERIA.Username,
                        CONNECTION_CRITERIA.Password);
                else
                {
                    if (!string.IsNullOrEmpty(DB_SERVER)) _connstr = GetConnectionStringAppSettingsValue("VBDCS_CONFIGEntities");
                    else _connstr = GetConnectionString("VBDCS_CONFIGEntities");
                }

                return _connstr;
            }
        }
        #endregion
        #region product key
        /// <summary>
        /// Valid stays false with an ErrorMessage unless the decrypted PRODUCTKEY holds a date not
        /// yet past; both config values are fetched before the try, so a failure there reaches the
        /// caller.
        /// </summary>
        public static ProductValidation LicenseKeyValidity()
        {
            ProductValidation ret = new ProductValidation();

            AppConfigCommand cmdVer = AppConfigCommand.GetConfigCommand("MatrixControllerVersion");
            AppConfigCommand cmd = AppConfigCommand.GetConfigCommand("PRODUCTKEY");
            ret.Valid = false;
            // Version digits taken from the key for the invalid-key message; stays empty if
            // decryption or splitting fails first.
            var dummy = "";
            try
            {
                var instVer = cmdVer.Value;

                // The fixed unactivated value skips decryption entirely.
                if (cmd.Value == "xxxxxxxxxxxxxxxxxxxxxxxx")
                {
                    ret.ErrorMessage = "REQUIRE ACTIVATION";

                }
                else
                {
                    var keyx = CypherUtility.Decrypt<System.Security.Cryptography.TripleDESCryptoServiceProvider>(cmd.Value, SALT, SALT);
                    var str2 = keyx.Split('#');
                    dummy = str2[0].Replace("MC", "");


                    // Dots are dropped from the installed version, so version a.b.c strips MCabc#;
                    // a key issued for another version keeps its MC prefix, int.Parse below
                    // throws, and the result is INVALID LICENSE KEY followed by the key's version.
                    var str = keyx.Replace(string.Format("MC{0}#", instVer.Replace(".", "")), "");

                    // The remainder must begin with eight digits in MMddyyyy order; shorter text
                    // or an impossible date also lands in the invalid-key branch.
                    int mm = int.Parse(str.Substring(0, 2));
                    int dd = int.Parse(str.Substring(2, 2));
                    int yy = int.Parse(str.Substring(4, 4));
                    DateTime ex = new DateTime(yy, mm, dd);


                    // ex is midnight of the expiry date, so adding a day keeps the key valid
                    // through that whole day.
                    if (ex.AddDays(1) > DateTime.Now)
                    {
                        ret.Valid = true;
                        ret.Validity = ex;
                    }
                    else
                    {
                        ret.ErrorMessage = "LICENSE EXPIRED - " + ex.ToString("MM/dd/yyyy");
                    }
                }
            }
            catch (Exception) { ret.ErrorMessage = "INVALID LICENSE KEY - " + dummy; }

            return ret;
        }
        #endregion

        /// <summary>
        /// Built from the Program Files folder of the running process, which is the x86 folder for
        /// a 32-bit process on 64-bit Windows.
        /// </summary>
        public static string VB_CONTROLS_MNGR = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\VideoBank\GalsaVo Matrix Controller\plugins\Timeline\GalsaVo.Controls.Manager.exe";
        public static string DIRECTORY_DCS_DIRECTOR = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\VideoBank\VBDCS_Director_Service\";
        public static string DIRECTORY_CONFIG = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\VideoBank\config\";
        public static string DIRECTOR_TEMPLATE_CONFIG = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\VideoBank\VBDCS_Director_Service\VBDCS_Director_Srvc_Template.config";

        public static string NLOG_TEMPLATE_PATH = @"C:\Program Files (x86)\VideoBank\GalsaVo Matrix Controller Service\NLog_Template.txt";




        /// <summary>
        /// Root for TextLogger's daily files; TextLogger creates it when missing.
        /// </summary>
        public static string LOG_PATH = @"c:\temp\VB_Controller\";
        public static List<int> TIMELINEPROCESS = new List<int>();

        /// <summary>
        /// Reads from the configuration opened for the executable; if that throws, as when the key
        /// is absent and the entry is null, it retries through
        /// ConfigurationManager.ConnectionStrings, where a missing key throws in turn.
        /// </summary>
        public static string GetConnectionString(string key)
        {
            try
            {
                System.Configuration.Configuration appConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                return appConfig.ConnectionStrings.ConnectionStrings[key].ConnectionString;
            }
            catch (Exception)
            {
                return ConfigurationManager.ConnectionStrings[key].ConnectionString;
            }
        }

        /// <summary>
        /// The stored string serves as a composite format: {0} server, {1} database name, {2} and
        /// {3} the decrypted user name and password.
        /// </summary>
        public static string GetConnectionStringAppSettingsValue(string key)
        {
            var result = GetConnectionString(key);
            return string.Format(result, DB_SERVER, DB_NAME,
                CypherUtility.Decrypt<System.Security.Cryptography.TripleDESCryptoServiceProvider>(DB_USERNAME, SALT, SALT),
                CypherUtility.Decrypt<System.Security.Cryptography.TripleDESCryptoServiceProvider>(DB_PASSWORD, SALT, SALT));
        }

        /// <summary>
        /// Matches non-deleted ServerNames rows whose primary IP is one of this machine's
        /// addresses; null when none match, the first row when several do.
        /// </summary>
        public static ServerName getLocalServer(ObjectContextManager<VBDCS_CONFIGEntities> ctx)
        {
            var ipAddresses = Network.GetLocalListIP();

            return ctx.ObjectContext.ServerNames.Where(r => ipAddresses.Contains(r.ServerPrimaryIPAddress) && r.Server_IsDeleted == false).ToList().FirstOrDefault();
        }

        /// <summary>
        /// Keys without an IsEditable attribute are left out.
        /// </summary>
        public static List<string> GetEditableKeys(string templateXml)
        {
            return GetValueForAllKeys(templateXml, "IsEditable", false);
        }
        /// <summary>
        /// Keys without an IsViewable attribute are included.
        /// </summary>
        public static List<string> GetViewableKeys(string templateXml)
        {
            return GetValueForAllKeys(templateXml, "IsViewable", true);
        }

        /// <summary>
        /// Visits each add element under configuration/appSettings; an explicit attribute decides
        /// through bool.Parse, otherwise defaultValue does. A node lacking key, or a flag that is
        /// not true or false, throws to the caller.
        /// </summary>
        public static List<string> GetValueForAllKeys(string templateXml, string attributeName, bool defaultValue)
        {
            List<string> ret = new List<string>();
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(templateXml);
                var addNodes = doc.SelectNodes("configuration/appSettings/add");
                foreach (XmlNode xmlNode in addNodes)

                {
                    string key = xmlNode.Attributes["key"].Value;

                    if (xmlNode.Attributes[attributeName] != null)
                    {
                        if (bool.Parse(xmlNode.Attributes[attributeName].Value))
                            ret.Add(key);
                    }
                    else
                    {
                        if (defaultValue)
                            ret.Add(key);
                    }
                }                
            }
            catch (Exception) { throw; }

            return ret;
        }

        /// <summary>
        /// One Config per add element, IsEditable false and IsViewable true unless attributes say
        /// otherwise; a repeated key makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, Config> ConfigDefaultValue(string templateXml)
        {
            Dictionary<string, Config> ret = new Dictionary<string, Config>();
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(templateXml);
            var addNodes = doc.SelectNodes("configuration/appSettings/add");
            Config data;
            foreach (XmlNode xmlNode in addNodes)
            {
                data = new Config();
                data.IsEditable = false;
                data.IsViewable = true;
                string key = xmlNode.Attributes["key"].Value;
                string value = xmlNode.Attributes["value"].Value;

                // For vbmaster, in any case and trimmed, the template value is swapped for a
                // format string: {0} user, {1} password, {2} server, {3} database.
                if(key.Trim().ToLower().Equals("vbmaster"))
                    value = "Persist Security Info=False;User ID={0};Password={1};Server={2};Database={3};";                

                data.Key= key;
                data.Value = value;
                if (xmlNode.Attributes["IsViewable"] != null) 
                    data.IsViewable = bool.Parse(xmlNode.Attributes["IsViewable"].Value);
                if (xmlNode.Attributes["IsEditable"] != null) 
                    data.IsEditable = bool.Parse(xmlNode.Attributes["IsEditable"].Value);

                ret.Add(key, data);
            }
            return ret;
        }

        /// <summary>
        /// Returns the database server's getdate() rather than the local clock; the initial
        /// DateTime.Now is never returned, since a failed or empty query throws instead.
        /// </summary>
        public static DateTime SQLGetCurrentDateTime()
        {
            DateTime dt = DateTime.Now;
            using (var ctx = ObjectContextManager<VBDCS_CONFIGEntities>.GetManager(Global.GETCONNECTION_STRING, false))
            {
                dt = ctx.ObjectContext.ExecuteStoreQuery<DateTime>("select getdate()").First();
            }
            return dt;
        }
    }
}
