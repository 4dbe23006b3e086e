using System;
using System.Linq;
using Csla;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using System.Data.EntityClient;
using MatrixController.DataAccess;
using System.Security.Cryptography;
using static MatrixController.Library.App_Util;
using System.Reflection;
using Csla.Rules;

namespace MatrixController.Library.Servers
{
    [Serializable()]
    public class ServerCommand : CommandBase<ServerCommand>
    {
        #region enumeration
        enum EnumServerCommand
        {
            GEN_DB,
            CHECK_DB,
            CHECK_CONNECTION,
            CHECK_COMPUTER_CONNECTION
        }

        #endregion
        #region Properties
        int _serverID;
        public int ServerID
        {
            get { return _serverID; }
            set { _serverID = value; }
        }

        String _encryptedUsername;
        public String EncryptedUsername
        {
            get { return _encryptedUsername; }
            set { _encryptedUsername = value; }
        }

        String _encryptedPassword;
        public String EncryptedPassword
        {
            get { return _encryptedPassword; }
            set { _encryptedPassword = value; }
        }

        [Required]
        public String Username
        {
            get
            {
                try
                {
                    string result = CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(EncryptedUsername, Global.SALT, Global.SALT);
                    return result;
                }
                catch
                {
                    return "";
                }
            }
            set
            {
                EncryptedUsername = CypherUtility.Encrypt<TripleDESCryptoServiceProvider>(value, Global.SALT, Global.SALT);
            }
        }
        [Required]
        public String Password
        {
            get
            {
                try
                {
                    string result = CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(EncryptedPassword, Global.SALT, Global.SALT);
                    return result;
                }
                catch
                {
                    return "";
                }
            }
            set
            {
                EncryptedPassword = CypherUtility.Encrypt<TripleDESCryptoServiceProvider>(value, Global.SALT, Global.SALT);
            }
        }

        String _primaryIP;
        public String PrimaryIP
        {
            get { return _primaryIP; }
            set { _primaryIP = value; }
        }

        String _datasource;
        [Required]
        public String Datasource
        {
            get { return _datasource; }
            set { _datasource = value; }
        }

        String _databaseName;
        public String DatabaseName
        {
            get { return _databaseName; }
            set { _databaseName = value; }
        }
        bool _isValid;
        public bool IsValid
        {
            get { return _isValid; }
            set { _isValid = value; }
        }

        String _errorMessage;
        public String ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        EnumServerCommand _commandType;
        private EnumServerCommand CommandType
        {
            get { return _commandType; }
            set { _commandType = value; }
        }
        Server _server;
        private Server Server
        {
            get { return _server; }
            set { _server = value; }
        }

        #endregion
        #region Factory methods
        private ServerCommand() { /* require use of factory methods */ }

        public static ServerCommand CheckComputerConnection(Server server)
        {
            ServerCommand cmd = new ServerCommand();
            cmd.CommandType = EnumServerCommand.CHECK_COMPUTER_CONNECTION;
            cmd.Server = server;
            cmd = DataPortal.Execute<ServerCommand>(cmd);
            return cmd;
        }
        public static ServerCommand CreateInstance()
        {
            return new ServerCommand();

        }

        public static ServerCommand CheckAndGenerateDB(ServerCommand cmd)
        {
            cmd = CheckConnection(cmd);
            if (cmd.IsValid)
            {
                cmd = CheckDB(cmd);
                if (!cmd.IsValid)
                    return GenerateDatabase(cmd);
            }
            return cmd;
        }

        public static ServerCommand CheckDB(ServerCommand cmd)
        {
            cmd.CommandType = EnumServerCommand.CHECK_DB;
            cmd = DataPortal.Execute<ServerCommand>(cmd);
            return cmd;
        }

        public static ServerCommand GenerateDatabaseIfNotExist()
        {
            ServerCommand cmd = CreateInstance();
            cmd.CommandType = EnumServerCommand.GEN_DB;
            cmd = DataPortal.Execute<ServerCommand>(cmd);
            return cmd;
        }
        #endregion


        protected override void DataPortal_Execute()
        {
            String connectionString = "";
            IsValid = true;
            switch (CommandType)
            {
                case EnumServerCommand.GEN_DB:
                    try
                    {
                        DatabaseManager.GenerateDabase(Global.GETCONNECTION_STRING);

                        UpdateDbModel();
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = ex.Message;
                        IsValid = false;
                    }
                    break;

                case EnumServerCommand.CHECK_DB:
                    connectionString = "Data Source={0};Initial Catalog={1};User ID={2};Password={3}";
                    connectionString = String.Format(connectionString, Datasource, DatabaseName, Username, Password);
                    db_connect(connectionString);
                    if (IsValid)
                        UpdateDbModel();
                    break;
                case EnumServerCommand.CHECK_CONNECTION:
                    connectionString = "Data Source={0};Initial Catalog={1};User ID={2};Password={3}";
                    connectionString = String.Format(connectionString, Datasource, "master", Username, Password);
                    db_connect(connectionString);
                    break;

                case EnumServerCommand.CHECK_COMPUTER_CONNECTION:
                    try
                    {

                        Network.CheckSharingConnection(
                            this.Server.ServerPrimaryIPAddress,
                            this.Server.ServerUserID, this.Server.ServerUserPW);
                        if (!App_Util.Network.CheckComputerNameAndIP(this.Server.ServerName, this.Server.ServerPrimaryIPAddress))
                            throw new Exception("Invalid Machine Name!");
                        this.IsValid = true;
                    }
                    catch (Exception ex)
                    {
                        ErrorMessage = ex.Message;
                        IsValid = false;
                    }
                    break;
            }
        }

        private void db_connect(String cnn)
        {
            using (var sqlCon = new SqlConnection(cnn))
            {
                try
                {
                    sqlCon.Open();
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    IsValid = false;
                }
                finally
                {
                    sqlCon.Close();
                }

            }
        }

        private static ServerCommand GenerateDatabase(ServerCommand cmd)
        {
            cmd.CommandType = EnumServerCommand.GEN_DB;
            cmd = DataPortal.Execute<ServerCommand>(cmd);
            return cmd;
        }

        private static ServerCommand CheckConnection(ServerCommand cmd)
        {
            cmd.CommandType = EnumServerCommand.CHECK_CONNECTION;
            cmd = DataPortal.Execute<ServerCommand>(cmd);
            return cmd;

        }

        //update config version
        private void UpdateDbModel()
        {
            var connectionString = String.Format(Global.GETCONNECTION_STRING,
               Datasource, DatabaseName, Username, Password);
            var db = new VBDCS_CONFIGEntities(connectionString);

#if !DEBUG
            DataAccess.AppConfig productKeyConfig = db.AppConfigs.SingleOrDefault(item => item.AppConfig_Key == "MatrixControllerVersion");

            if (productKeyConfig == null)
            {
                var conf = new DataAccess.AppConfig();
                conf.AppConfig_Key = "MatrixControllerVersion";
                conf.AppConfig_Value = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                db.AddToAppConfigs(conf);
                db.SaveChanges();

                //execute script with version higher than dbVersion
                RunScript(connectionString);
            }
            else
            {
                if (productKeyConfig.AppConfig_Value
                    != Assembly.GetExecutingAssembly().GetName().Version.ToString())
                {
                    productKeyConfig.AppConfig_Value = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    db.SaveChanges();

                    RunScript(connectionString);
                }
            }
#endif

            DataAccess.AppConfig launchDarklyKeyConfig = db.AppConfigs.SingleOrDefault(item => item.AppConfig_Key == "PRODUCTKEY");

            if (launchDarklyKeyConfig == null)
            {
                var conf = new DataAccess.AppConfig();
                conf.AppConfig_Key = "PRODUCTKEY";
                conf.AppConfig_Value = "xxxxxxxxxxxxxxxxxxxxxxxx";

                db.AddToAppConfigs(conf);
                db.SaveChanges();
            }
        }

        private void RunScript(String connectionString)
        {
            DatabaseManager.ExecuteMatrixControllerVersionScript(DatabaseName, connectionString);

            var connectionString2 = String.Format(Global.GetConnectionString("VBDCS_CONFIGEntities"),
               Datasource, DatabaseName, Username, Password);
            DatabaseManager.ExecuteHouseKeeping(DatabaseName, connectionString);
        }
    }
}
