using System;
using System.IO;
using MatrixController.DataAccess;
using MatrixController.Library.Servers;
using MatrixController.Library.VBMaster;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MatrixController.Library.Tests
{
    /// <summary>
    /// The PostgreSQL databases that .ci/run creates: the configuration database and a VBMaster database
    /// </summary>
    public static class Database
    {
        /// <summary>
        /// The credentials and the names below must match the databases .ci/run creates.
        /// </summary>
        public const string Server = "127.0.0.1";
        public const string User = "matrix";
        public const string Password = "matrix";
        // MC_TEST_DB_PREFIX lets several checkouts test side by side on one PostgreSQL server
        static readonly string Prefix = Environment.GetEnvironmentVariable("MC_TEST_DB_PREFIX") ?? "";
        public static readonly string ConfigName = Prefix + "vbdcs_config";
        public static readonly string GeneratedName = Prefix + "vbdcs_generated";
        public static readonly string VBMasterName = Prefix + "vbmaster";

        /// <summary>
        /// The schema is set up once per process. The assembly turns off test parallelization, so
        /// these flags are never set by two tests at once.
        /// </summary>
        static bool configReady;

        /// <summary>
        /// Points the library at the configuration database and creates its schema the way the dashboard does
        /// </summary>
        public static void UseConfig()
        {
            // This is set on every call, not just the first, so each test starts pointed at the
            // configuration database.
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

        static bool vbmasterReady;

        /// <summary>
        /// The VBMaster database: the VBMaster product's tables and procedures (Scripts/VBMasterSchema.sql)
        /// and the Matrix Controller's own objects
        /// </summary>
        public static VBMaster.DBSchema UseVBMaster()
        {
            if (!vbmasterReady)
            {
                // The stored connection string is a template, filled with server, database, user
                // and password in that order.
                string cs = string.Format(Global.GetConnectionString("DCS_TESTEntities"), Server, VBMasterName, User, Password);
                // Helpers.sql runs before VBMasterSchema.sql, and both run before the Matrix
                // Controller's own objects are added.
                using (var ctx = new DCS_TESTEntities(cs))
                    foreach (var script in new[] { "Helpers.sql", "VBMasterSchema.sql" })
                        using (var reader = new StreamReader(typeof(Global).Assembly.GetManifestResourceStream("MatrixController.Library.Scripts." + script)))
                            ctx.ExecuteStoreCommand(reader.ReadToEnd());
                DatabaseManager.ExecuteGalsaVoScript(cs);
                vbmasterReady = true;
            }
            return new VBMaster.DBSchema { Server = Server, DBName = VBMasterName, Username = User, Password = Password };
        }

        /// <summary>
        /// A VBMaster database that is not there: the jobs on it fail, they do not look empty
        /// </summary>
        public static VBMaster.DBSchema MissingVBMaster()
        {
            // UseVBMaster makes sure the real database exists. The suffixed name is never created,
            // and each call returns a new DBSchema, so renaming it changes no shared object.
            var missing = UseVBMaster();
            missing.DBName += "_gone";
            return missing;
        }

        /// <summary>
        /// Drops a database, ending its sessions, and creates it again empty where create is set; the pooled
        /// connections of this process (SqlClient's and the stand-in's) are closed first and cleared after
        /// </summary>
        public static void Drop(string name, bool create = false)
        {
            // Closing pooled SqlClient connections first keeps idle sessions of this process from
            // holding the database; FORCE ends any that remain.
            System.Data.SqlClient.SqlConnection.ClearAllPools();
            // These statements run from the master database, because a database cannot be dropped
            // from a session connected to it.
            using (var ctx = new VBDCS_CONFIGEntities(string.Format(Global.GetConnectionString("VBDCS_CONFIGEntities"), Server, "master", User, Password)))
            {
                ctx.ExecuteStoreCommand("DROP DATABASE IF EXISTS [" + name + "] WITH (FORCE)");
                if (create)
                    ctx.ExecuteStoreCommand("CREATE DATABASE [" + name + "]");
            }
            // Cleared after the drop, so no later connection reuses a pooled one to the dropped
            // database.
            Npgsql.NpgsqlConnection.ClearAllPools();
        }

        /// <summary>
        /// Runs SQL on the configuration database
        /// </summary>
        public static void ExecuteConfig(string sql, params object[] parameters)
        {
            // This uses the connection UseConfig set, so UseConfig must run first. The parameters
            // fill {0}, {1}, … in the SQL.
            using (var ctx = new VBDCS_CONFIGEntities(Global.GETCONNECTION_STRING))
                ctx.ExecuteStoreCommand(sql, parameters);
        }
    }
}
