using System;
using System.Linq;
using MatrixController.Library;
using MatrixController.Library.ActiveUsers;
using MatrixController.Library.Enums;
using MatrixController.Library.Servers;
using MatrixController.Library.SysAudit;

namespace MatrixController.Example
{
    /// <summary>
    /// A host of the library, as the dashboard uses it: points it at a configuration database (creating the
    /// schema where it is missing), logs the user in, writes an audit entry, prints the last audit messages
    /// and the active users, and logs the user out.
    /// Usage: MatrixController.Example.exe server database user password
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: MatrixController.Example.exe server database user password");
                return 2;
            }
            Global.CONNECTION_CRITERIA = new Global.ConnectionCriteria
            {
                ConnectionKey = "VBDCS_CONFIGEntities", Datasource = args[0], Database = args[1], Username = args[2], Password = args[3]
            };

            var database = ServerCommand.GenerateDatabaseIfNotExist();
            if (!database.IsValid)
            {
                Console.Error.WriteLine(database.ErrorMessage);
                return 1;
            }

            var user = ActiveUserCommand.CommandLogin(Environment.UserName, Environment.MachineName);
            Console.WriteLine("Logged in as {0} on {1} (session {2})", Environment.UserName, Environment.MachineName, user.Id);
            SysAuditCommand.ExecuteCommand("MatrixController.Example", Environment.MachineName, "Login", Environment.UserName + " logged in", AuditResult.COMPLETED);

            Console.WriteLine("Last audit messages:");
            foreach (SysAuditInfo audit in SysAuditList.GetSysAuditListAll().Take(5))
                Console.WriteLine("  {0}", audit.SysAudit_Message);
            Console.WriteLine("Active users:");
            foreach (ActiveUserInfo active in ActiveUserList.GetActiveUserListAll())
                Console.WriteLine("  {0} {1} on {2}", active.ActiveUser_Id, active.ActiveUser_Name, active.ActiveUser_MachineName);

            ActiveUserCommand.CommandLogOut(user.Id);
            Console.WriteLine("Logged out (session {0})", user.Id);
            return 0;
        }
    }
}
