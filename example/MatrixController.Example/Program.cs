using System;
using MatrixController.Library;
using MatrixController.Library.ActiveUsers;
using MatrixController.Library.Servers;

namespace MatrixController.Example
{
    /// <summary>
    /// A host of the library, as the dashboard uses it: points it at a configuration database,
    /// creates the schema where it is missing, logs the user in, lists the servers and the licence state.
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
            Console.WriteLine("Logged in as {0} (session {1})", Environment.UserName, user.Id);
            foreach (Server server in Servers.GetServers())
                Console.WriteLine("Server {0} {1}: reachable {2}, agent running {3}", server.ServerName, server.ServerPrimaryIPAddress, server.NetworkStatus, server.IsAgentRunning);
            Console.WriteLine("Licence: {0}", Global.LicenseKeyValidity().ErrorMessage);
            ActiveUserCommand.CommandLogOut(user.Id);
            return 0;
        }
    }
}
