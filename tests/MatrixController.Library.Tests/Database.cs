using System;
using System.IO;
using MatrixController.DataAccess;
using MatrixController.Library.Servers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MatrixController.Library.Tests
{
    /// <summary>
    /// The PostgreSQL databases that .ci/run creates: the configuration database and a VBMaster database
    /// </summary>
    public static class Database
    {
        public const string Server = "127.0.0.1";
        public const string User = "matrix";
        public const string Password = "matrix";
        public const string ConfigName = "vbdcs_config";
        public const string VBMasterName = "vbmaster";

        static bool configReady;

        /// <summary>
        /// Points the library at the configuration database and creates its schema the way the dashboard does
        /// </summary>
        public static void UseConfig()
        {
            Global.CONNECTION_CRITERIA = new Global.ConnectionCriteria
            {
                ConnectionKey = "VBDCS_CONFIGEntities", Datasource = Server, Database = ConfigName, Username = User, Password = Password
            };
            if (!configReady)
            {
                var cmd = ServerCommand.GenerateDatabaseIfNotExist();
                Assert.True(cmd.IsValid, cmd.ErrorMessage);
                configReady = true;
            }
        }

        /// <summary>
        /// Runs SQL on the configuration database
        /// </summary>
        public static void ExecuteConfig(string sql, params object[] parameters)
        {
            using (var ctx = new VBDCS_CONFIGEntities(Global.GETCONNECTION_STRING))
                ctx.ExecuteStoreCommand(sql, parameters);
        }
    }
}
