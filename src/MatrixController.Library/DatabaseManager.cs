using System;
using System.Data.Common;
using System.Data.EntityClient;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using MatrixController.DataAccess;

namespace MatrixController.Library
{
    /// <summary>
    /// Runs the database scripts that ship with the library (embedded resources under Scripts/)
    /// </summary>
    public static class DatabaseManager
    {
        /// <summary>
        /// Creates the configuration database and its schema where they are missing
        /// </summary>
        public static void GenerateDabase(string connectionString)
        {
            CreateDatabaseIfNotExist(connectionString);
            ExecuteScript(new VBDCS_CONFIGEntities(connectionString), "Helpers.sql", "ConfigurationSchema.sql");
        }

        /// <summary>
        /// Brings the configuration schema to the version of this library
        /// </summary>
        public static void ExecuteMatrixControllerVersionScript(string databaseName, string connectionString)
        {
            ExecuteScript(new VBDCS_CONFIGEntities(connectionString), "ConfigurationSchema.sql");
        }

        /// <summary>
        /// Removes what the configuration database no longer needs
        /// </summary>
        public static void ExecuteHouseKeeping(string databaseName, string connectionString)
        {
            ExecuteScript(new VBDCS_CONFIGEntities(connectionString), "HouseKeeping.sql");
        }

        /// <summary>
        /// Installs the Matrix Controller's own objects in a VBMaster database
        /// </summary>
        public static void ExecuteGalsaVoScript(string connectionString)
        {
            ExecuteScript(new DCS_TESTEntities(connectionString), "Helpers.sql", "GalsaVo.sql");
        }

        /// <summary>
        /// Creates the database of an entity connection string from the server's master database, through the same
        /// provider, when the database can not be opened
        /// </summary>
        private static void CreateDatabaseIfNotExist(string connectionString)
        {
            var entityConnection = new EntityConnectionStringBuilder(connectionString);
            DbProviderFactory factory = DbProviderFactories.GetFactory(entityConnection.Provider);
            var builder = new SqlConnectionStringBuilder(entityConnection.ProviderConnectionString);
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = builder.ConnectionString;
                try
                {
                    connection.Open();
                    return;
                }
                catch (DbException) { }
            }
            string databaseName = builder.InitialCatalog;
            builder.InitialCatalog = "master";
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = builder.ConnectionString;
                connection.Open();
                using (DbCommand command = connection.CreateCommand())
                {
                    command.CommandText = "CREATE DATABASE [" + databaseName + "]";
                    command.ExecuteNonQuery();
                }
            }
        }

        private static void ExecuteScript(System.Data.Objects.ObjectContext context, params string[] scriptNames)
        {
            using (context)
            {
                foreach (string scriptName in scriptNames)
                    context.ExecuteStoreCommand(GetScript(scriptName));
            }
        }

        /// <summary>
        /// Text of a script that ships with the library (embedded resource)
        /// </summary>
        private static string GetScript(string scriptName)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MatrixController.Library.Scripts." + scriptName))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
