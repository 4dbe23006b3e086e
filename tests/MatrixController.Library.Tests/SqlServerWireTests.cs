/*
 * Drives the library's SQL Server code against a live server: listing databases, checking the
 * error-log database, saving DB server entries and the check-and-generate command each open a real
 * SqlConnection. Each test first selects the config database in the constructor, then adds or
 * reads rows there. The DB server rows share one server name, so a test deletes its own leftovers
 * before adding new ones. J24 swaps the process-wide connection criteria and restores them in
 * finally, so later tests see the previous value.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using MatrixController.Library.DBServers;
using MatrixController.Library.Servers;
using Xunit;
using Util = MatrixController.Library.App_Util;

namespace MatrixController.Library.Tests
{
    // The code that opens System.Data.SqlClient.SqlConnection itself talks TDS to the listener that .ci/run starts on 127.0.0.1:1433.
    public class SqlServerWireTests
    {
        /// <summary>
        /// The exact message the error-log database check throws for a database it refuses;
        /// exceptions and saved-list errors are both compared against it, so any change in that
        /// wording breaks the tests.
        /// </summary>
        const string InvalidDB = "Invalid DB. This is not the correct DB for ErrorLog.";
        // the DB servers these tests add, named with the port so that no other test's rows collide
        const string DBServerName = Database.Server + ",1433";

        /// <summary>
        /// xUnit builds a new instance per test, so the config database is selected again before
        /// every test.
        /// </summary>
        public SqlServerWireTests()
        {
            Database.UseConfig();
        }

        /// <summary>
        /// Reads the whole stored list, appends one entry for the given database on DBServerName
        /// with the shared user and password, and saves the list. The result of that save comes
        /// back in IsObjectValid and ErrorMessage, which callers check instead of catching
        /// exceptions.
        /// </summary>
        static DBServers.DBServers AddDBServer(string dbName)
        {
            var list = DBServers.DBServers.GetDBServersAll();
            var server = DBServer.NewDBServer();
            server.DBServer_ServerName = DBServerName;
            server.DBServer_DBName = dbName;
            server.DBServer_Username = Database.User;
            server.DBServer_Password = Database.Password;
            list.Add(server);
            return list.Save();
        }

        /// <summary>
        /// Runs the check-and-generate command for the generated database with the given password.
        /// The outcome is reported through IsValid and ErrorMessage, so a bad password returns an
        /// invalid command rather than throwing.
        /// </summary>
        static ServerCommand Check(string password)
        {
            var cmd = ServerCommand.CreateInstance();
            cmd.Datasource = Database.Server;
            cmd.DatabaseName = Database.GeneratedName;
            cmd.Username = Database.User;
            cmd.Password = password;
            return ServerCommand.CheckAndGenerateDB(cmd);
        }

        [Fact]
        public void J48_SqlServerChecks()
        {
            // The VBMaster database is set up first so that the check on it passes without
            // throwing; the listing afterwards must contain both it and the config database.
            var vb = Database.UseVBMaster();
            Util.Database.CheckVBMasterErrorLogDBConnection(vb.Server, vb.DBName, vb.Username, vb.Password);

            var databases = Util.Database.GetDatabaseList(Database.Server, Database.User, Database.Password);
            Assert.Contains(Database.VBMasterName, databases);
            Assert.Contains(Database.ConfigName, databases);

            // a database dropped and created again under the same name: the listener's next login to it gets a live connection
            for (int i = 0; i < 2; i++)
            {
                Database.Drop(Database.GeneratedName, true);
                // After each drop the generated name is rejected with the InvalidDB message, so
                // the second round must behave exactly like the first.
                Assert.Equal(InvalidDB, Assert.Throws<Exception>(() => Util.Database.CheckVBMasterErrorLogDBConnection(Database.Server, Database.GeneratedName, Database.User, Database.Password)).Message);
            }
        }

        [Fact]
        public void J05_AddDBServer()
        {
            var vb = Database.UseVBMaster();
            // Removes rows left by earlier runs under the same server name, so the Single lookup
            // below finds only the row added here.
            Database.ExecuteConfig("delete from dbo.dbserver where dbserver_servername = {0}", DBServerName);

            var list = AddDBServer(vb.DBName);
            Assert.True(list.IsObjectValid, list.ErrorMessage);
            int id = list.Single(s => s.DBServer_ServerName == DBServerName).DBServer_Id;
            using (var ctx = new DataAccess.VBDCS_CONFIGEntities(Global.GETCONNECTION_STRING))
            {
                // The password column is read raw: it must differ from the plain password and
                // decrypt back to it with TripleDES, using Global.SALT as both key and IV.
                var stored = ctx.ExecuteStoreQuery<string>("select dbserver_password from dbo.dbserver where dbserver_id = {0}", id).Single();
                Assert.NotEqual(Database.Password, stored);
                Assert.Equal(Database.Password, Util.CypherUtility.Decrypt<TripleDESCryptoServiceProvider>(stored, Global.SALT, Global.SALT));
            }
            var read = DBServer.GetDBServer(id);
            // DBServer_Display is the server name and the database name joined by " | ".
            Assert.Equal(new[] { DBServerName, vb.DBName, Database.User, Database.Password, DBServerName + " | " + vb.DBName },
                new[] { read.DBServer_ServerName, read.DBServer_DBName, read.DBServer_Username, read.DBServer_Password, read.DBServer_Display });
            var withDummy = DBServers.DBServers.GetDBServersAllWithDummyData();
            // The list with dummy data puts an entry with id -1 ahead of the stored rows.
            Assert.Equal(-1, withDummy[0].DBServer_Id);
            Assert.Contains(withDummy, s => s.DBServer_Id == id);
        }

        [Fact]
        public void DBServersSave_RefusesDuplicateAndOtherDatabase()
        {
            Database.ExecuteConfig("delete from dbo.dbserver where dbserver_servername = {0}", DBServerName);
            // The config database is refused by the check itself, and saving a list that holds it
            // fails with the same message.
            Assert.Equal(InvalidDB, Assert.Throws<Exception>(() => Util.Database.CheckVBMasterErrorLogDBConnection(Database.Server, Database.ConfigName, Database.User, Database.Password)).Message);
            var list = AddDBServer(Database.ConfigName);
            Assert.False(list.IsObjectValid);
            Assert.Equal(InvalidDB, list.ErrorMessage);

            // Adding VBMaster once succeeds. Adding it again under the upper-cased name is refused
            // as a duplicate, so the comparison ignores case. The failed save leaves one row under
            // DBServerName.
            Assert.True(AddDBServer(Database.UseVBMaster().DBName).IsObjectValid);
            list = AddDBServer(Database.VBMasterName.ToUpper());
            Assert.False(list.IsObjectValid);
            Assert.Equal("MSSQL Duplication. Added Server is already in the list.", list.ErrorMessage);
            Assert.Single(DBServers.DBServers.GetDBServersAll(), s => s.DBServer_ServerName == DBServerName);
        }

        [Fact]
        public void J24_CheckAndGenerateDB()
        {
            // Global.CONNECTION_CRITERIA is shared by the whole process; the old value is kept so
            // that finally can put it back.
            var previous = Global.CONNECTION_CRITERIA;
            try
            {
                // GEN_DB and the version update after CHECK_DB work on the database of Global.CONNECTION_CRITERIA
                Global.CONNECTION_CRITERIA = new Global.ConnectionCriteria
                {
                    ConnectionKey = "VBDCS_CONFIGEntities", Datasource = Database.Server, Database = Database.GeneratedName, Username = Database.User, Password = Database.Password
                };
                // Dropping the database first makes the first check take the generate path.
                Database.Drop(Database.GeneratedName);
                Assert.True(Check(Database.Password).IsValid); // CheckDB can not open it: it is generated
                System.Data.SqlClient.SqlConnection.ClearAllPools(); // else SqlClient repeats the failed login for a few seconds
                // The second check finds the generated database and must report no error message
                // at all.
                var cmd = Check(Database.Password);
                Assert.True(cmd.IsValid, cmd.ErrorMessage);
                Assert.Null(cmd.ErrorMessage);
            }
            finally
            {
                Global.CONNECTION_CRITERIA = previous;
            }
        }

        [Fact]
        public void WrongPasswordOrAbsentServer()
        {
            // A wrong password is not thrown; ErrorMessage carries the server's login-failed text
            // for the user.
            var cmd = Check("wrong" + Database.Password);
            Assert.False(cmd.IsValid);
            Assert.Contains("Login failed for user '" + Database.User + "'", cmd.ErrorMessage);
            // nothing listens on port 1; SqlClient retries for its connect timeout (15 s unless shortened)
            Assert.Null(Util.Database.GetDatabaseList(Database.Server + ",1;Connect Timeout=2", Database.User, Database.Password));
        }
    }
}
