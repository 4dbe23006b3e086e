/*
 * Checks the configuration database's active-user logins, app settings, audit trail, server clock
 * and schema generation through the library's command and list classes. Each test's constructor
 * calls Database.UseConfig, which points Global.CONNECTION_CRITERIA at the configuration database
 * and builds its schema only the first time it runs in the process. J24 switches the static
 * criteria to a separate generated database and restores them in a finally block, so later tests
 * still reach the configuration database. Parallel test runs are turned off for the assembly, so
 * tests sharing these static settings and tables run one at a time.
 */
using System;
using System.Linq;
using System.Reflection;
using MatrixController.Library.ActiveUsers;
using MatrixController.Library.AppConfig;
using MatrixController.Library.Enums;
using MatrixController.Library.SysAudit;
using MatrixController.Library.Servers;
using Xunit;

namespace MatrixController.Library.Tests
{
    public class ConfigDatabaseTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this runs before each one; the schema
        /// step inside UseConfig is skipped after its first success.
        /// </summary>
        public ConfigDatabaseTests()
        {
            Database.UseConfig();
        }

        [Fact]
        public void J01_LoginLogoutActiveUsers()
        {
            // The GUID in "N" format adds 32 hex digits without hyphens, so rows left from earlier
            // runs cannot match this user.
            string user = "user" + Guid.NewGuid().ToString("N");
            var first = ActiveUserCommand.CommandLogin(user, "MACHINE1");
            Assert.True(first.Id > 0);
            // A second login of a user who is still logged in, here with the name upper-cased, is
            // expected to return the first row's id rather than a new one.
            Assert.Equal(first.Id, ActiveUserCommand.CommandLogin(user.ToUpper(), "MACHINE1").Id);
            Assert.Contains(ActiveUserList.GetActiveUserListAll(), u => u.ActiveUser_Id == first.Id && u.ActiveUser_Name == user);

            ActiveUserCommand.CommandLogOut(first.Id);
            Assert.DoesNotContain(ActiveUserList.GetActiveUserListAll(), u => u.ActiveUser_Id == first.Id);
            // Once logged out, the old row is not reused, so the next login gets a different id.
            Assert.NotEqual(first.Id, ActiveUserCommand.CommandLogin(user, "MACHINE1").Id);
        }

        [Fact]
        public void J02_ReadAndSaveSetting()
        {
            var setting = AppConfigCommand.GetConfigCommand("NlogAddress");
            Assert.True(setting.Id > 0);
            // The padding spaces are expected to be gone when the value is read back.
            setting.Value = " udp://127.0.0.1:4000 ";
            AppConfigCommand.SaveConfigCommand(setting);
            // Reads through the overload that takes the connection string explicitly.
            Assert.Equal("udp://127.0.0.1:4000", AppConfigCommand.GetConfigCommand(Global.GETCONNECTION_STRING, "NlogAddress").Value);
            // A missing key gives an object whose Id is -1, not null and not an exception.
            Assert.Equal(-1, AppConfigCommand.GetConfigCommand("NoSuchKey").Id);
        }

        [Fact]
        public void J03_AuditTrail()
        {
            SysAuditCommand.ExecuteCommand("J03", "source", "action", "first Stopped", AuditResult.COMPLETED);
            SysAuditCommand.ExecuteCommandReportError("J03", "second");
            var list = SysAuditList.GetSysAuditListAll();
            // The list comes newest first: the error-report call is at index 0 with status FAILED,
            // and the ids descend.
            Assert.Equal(AuditResult.FAILED, list[0].SysAudit_Status);
            Assert.Contains("second", list[0].SysAudit_Message);
            Assert.Contains("first Stop", list[1].SysAudit_Message);
            Assert.True(list[0].SysAudit_Id > list[1].SysAudit_Id);
            // a row whose status is not set yet reads as EXECUTE
            Database.ExecuteConfig("INSERT INTO dbo.sysaudit (sysaudit_class, sysaction_description, sysaudit_isdeleted) VALUES ('J03', 'third', false)");
            Assert.Equal(AuditResult.EXECUTE, SysAuditList.GetSysAuditListAll()[0].SysAudit_Status);

            // The index checks above assume no other writes to the audit table between these
            // calls, which holds because tests run one at a time.
            SysAuditCommand.ClearCommand();
            Assert.Empty(SysAuditList.GetSysAuditListAll());
        }

        [Fact]
        public void J18_DatabaseTime()
        {
            // Math.Abs allows a skew in either direction, so a database clock 3 minutes behind or
            // ahead passes and 5 or more fails.
            Assert.True(Math.Abs((Global.SQLGetCurrentDateTime() - DateTime.Now).TotalMinutes) < 5);
        }

        [Fact]
        public void J24_GenerateDatabaseIfNotExist()
        {
            Database.Drop(Database.GeneratedName); // the database is created where it is missing
            // Kept so the finally block can restore it; without that, every later test would
            // connect to the generated database.
            var previous = Global.CONNECTION_CRITERIA;
            try
            {
                Global.CONNECTION_CRITERIA = new Global.ConnectionCriteria
                {
                    ConnectionKey = "VBDCS_CONFIGEntities", Datasource = Database.Server, Database = Database.GeneratedName, Username = Database.User, Password = Database.Password
                };
                // The first call creates the missing database and its schema and seeds the
                // PRODUCTKEY and MatrixControllerVersion settings checked next.
                var cmd = ServerCommand.GenerateDatabaseIfNotExist();
                Assert.True(cmd.IsValid, cmd.ErrorMessage);
                Assert.Equal("xxxxxxxxxxxxxxxxxxxxxxxx", AppConfigCommand.GetConfigCommand("PRODUCTKEY").Value);
                // The stored version must equal the library assembly's own version string.
                Assert.Equal(typeof(Global).Assembly.GetName().Version.ToString(), AppConfigCommand.GetConfigCommand("MatrixControllerVersion").Value);
                // a changed version is stored again and the version and housekeeping scripts run
                Database.ExecuteConfig("UPDATE dbo.appconfig SET appconfig_value = '1.0.0.0' WHERE appconfig_key = 'MatrixControllerVersion';" +
                    "INSERT INTO dbo.sysaudit (sysaudit_class, sysaudit_isdeleted) VALUES ('J24', true)");
                Assert.True(ServerCommand.GenerateDatabaseIfNotExist().IsValid);
                Assert.Equal(typeof(Global).Assembly.GetName().Version.ToString(), AppConfigCommand.GetConfigCommand("MatrixControllerVersion").Value);
                // The audit row inserted with the deleted flag must be gone after the second
                // generation run.
                using (var ctx = new DataAccess.VBDCS_CONFIGEntities(Global.GETCONNECTION_STRING))
                    Assert.Equal(0, ctx.SysAudits.Count(r => r.SysAudit_IsDeleted == true));
            }
            finally
            {
                Global.CONNECTION_CRITERIA = previous;
            }
        }
    }
}
