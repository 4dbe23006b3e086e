/*
 * Runs the agent's commands against a configuration database and checks the rows and files they
 * leave behind. Each test builds its own rows through Db, which opens a context, runs a lambda,
 * saves and disposes. LocalServer soft-deletes any server row holding one of this machine's
 * addresses and adds a fresh one, so the agent works for the test's row. Tests repoint the static
 * template paths and the Director's NLog.config entry at files in a per-test temporary folder, and
 * Dispose restores the paths and deletes the folder. The recorder-cleaning test runs the agent in
 * a separate mono process, from an executable emitted at run time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using MatrixController.DataAccess;
using MatrixController.Library.Agent;
using MatrixController.Library.AppConfig;
using MatrixController.Library.Enums;
using MatrixController.Library.Servers;
using Xunit;

namespace MatrixController.Library.Tests
{
    // J23-J25. Windows services cannot be listed, started or stopped under Mono (DESIGN.md): CheckAndRegisterServicesStatusCommand
    // and the pending-request branch of ExecuteServiceCommand (VBServiceControl) are followed through the code only.
    public class AgentJobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder. NewFile
        /// writes here, and Dispose removes it.
        /// </summary>
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agt_" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The original static paths are kept so Dispose can put them back after a test overwrites
        /// them.
        /// </summary>
        readonly string directorTemplate = Global.DIRECTOR_TEMPLATE_CONFIG, nlogTemplate = Global.NLOG_TEMPLATE_PATH;
        /// <summary>
        /// This dictionary entry is kept for the same reason, because NewDirector points it at a
        /// temporary NLog.config.
        /// </summary>
        readonly string directorNLog = ServiceApplicationDictionary.DicServicesDirectoryPath[ServiceType.Director];
        const byte VirtualLogger = (byte)ServiceType.VirtualLogger, VBController = (byte)ServiceType.VBController;

        public AgentJobTests()
        {
            // Runs before every test, because the constructor runs once per test instance.
            Database.UseConfig();
        }

        public void Dispose()
        {
            Global.DIRECTOR_TEMPLATE_CONFIG = directorTemplate;
            Global.NLOG_TEMPLATE_PATH = nlogTemplate;
            ServiceApplicationDictionary.DicServicesDirectoryPath[ServiceType.Director] = directorNLog;
            // The delete is recursive because tests create the "logger" and "rec…" entries under
            // the folder.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Entities added in f are saved before the context is disposed, so their store-generated
        /// keys are filled in when the caller reads them (NewComponent reads server.ServerNameID
        /// and cls.ComponentClassID).
        /// </summary>
        static T Db<T>(Func<VBDCS_CONFIGEntities, T> f)
        {
            using (var ctx = new VBDCS_CONFIGEntities(Global.GETCONNECTION_STRING))
            {
                var result = f(ctx);
                ctx.SaveChanges();
                return result;
            }
        }

        string NewFile(string name, string content)
        {
            File.WriteAllText(Path.Combine(dir, name), content);
            // The full path is returned so callers can hand it to the code under test or read the
            // file back.
            return Path.Combine(dir, name);
        }

        // the agent works for the first undeleted server row carrying one of this machine's addresses: the test's own row, or none
        static ServerName LocalServer(bool add = true)
        {
            // ips[0] is used below, so this machine needs at least one address.
            var ips = App_Util.Network.GetLocalListIP();
            return Db(ctx =>
            {
                // Every earlier row for these addresses is marked deleted, so only the row added
                // below can match. Removing this machine's Templates rows lets the later Single
                // and Any checks see only this run's template.
                ctx.ServerNames.Where(s => ips.Contains(s.ServerPrimaryIPAddress)).ToList().ForEach(s => s.Server_IsDeleted = true);
                ctx.Templates.Where(t => t.Template_ServerName == Environment.MachineName).ToList().ForEach(ctx.DeleteObject);
                // The password is encrypted with TripleDES, using Global.SALT both as key and as
                // IV.
                var server = new ServerName { ServerName1 = "localhost", ServerPrimaryIPAddress = ips[0], Server_IsDeleted = false,
                    ServerUserPW = App_Util.CypherUtility.Encrypt<TripleDESCryptoServiceProvider>("pw", Global.SALT, Global.SALT) };
                // With add false the entity is never saved, which leaves the machine with no
                // undeleted server row.
                if (add) ctx.AddToServerNames(server);
                return server;
            });
        }

        static ComponentClass NewClass(byte type, byte serviceType) => Db(ctx =>
        {
            // A GUID suffix keeps class and service names distinct across runs that share the
            // database.
            var name = "agt" + Guid.NewGuid().ToString("N");
            var cls = new ComponentClass { ComponentClassName = name, ComponentServiceName = name, ComponentTypeID = type, ComponentServiceType = serviceType };
            ctx.ComponentClasses.AddObject(cls);
            return cls;
        });

        static Component NewComponent(ServerName server, ComponentClass cls, Action<Component> set, DataAccess.System system = null) => Db(ctx =>
        {
            var component = new Component { ServerNameID = server.ServerNameID, ComponentClassID = cls.ComponentClassID };
            set(component);
            ctx.AddToComponents(component);
            // The SystemComponent references the component object rather than an ID, so both are
            // inserted by the same SaveChanges.
            if (system != null) ctx.SystemComponents.AddObject(new SystemComponent { System_Id = system.System_Id, Component = component });
            return component;
        });

        /// <summary>
        /// A new context reads the current row, so changes made by the agent's own contexts are
        /// visible.
        /// </summary>
        static Component Reload(Component c) => Db(ctx => ctx.Components.Single(r => r.ComponentID == c.ComponentID));

        // an installed Director service with an NLog.config to rewrite, in a system logging DEBUG to file and INFO to the viewer
        Component NewDirector(ServerName server, out DataAccess.System system)
        {
            // ExecuteServiceCommand rewrites this file, and MissingTemplatesChangeNothing checks
            // that it still reads "<nlog />".
            ServiceApplicationDictionary.DicServicesDirectoryPath[ServiceType.Director] = NewFile("NLog.config", "<nlog />");
            // Level 1 gives the file rule Debug and level 2 gives the viewer rule Info, as
            // asserted in ServiceCommandWritesLogConfigurationsAndRecordsExternalApps.
            var s = system = Db(ctx => { var y = new DataAccess.System { System_Name = "agt", System_LogFileLevel = 1, System_LogViewerLevel = 2, System_IsDeleted = false }; ctx.AddToSystems(y); return y; });
            // Component_LogConfigApplied starts false, so the service command has log
            // configuration to apply.
            return NewComponent(server, NewClass((byte)ComponentType.WINSERVICE, 0), c => { c.Component_IsInstalled = true; c.Component_LogConfigApplied = false; }, s);
        }

        [Fact]
        public void J23_AgentCommands()
        {
            var server = LocalServer();
            var logger = NewClass(VirtualLogger, VirtualLogger);
            var installed = NewComponent(server, NewClass((byte)ComponentType.WINSERVICE, 0), c => { c.Component_IsInstalled = true; c.ComponentVersion = "1.0.0.0"; c.Component_ServiceStatus = 4; });
            Global.DIRECTOR_TEMPLATE_CONFIG = NewFile("director.config", "<configuration>1</configuration>");

            AgentCommand.ExecuteAliveCommand();
            AgentCommand.ServicesRegistrationCommand();
            AgentCommand.InitializeDirectorAppConfigToController();
            // The template changes between the two calls. The later Single check (one row holding
            // "2") shows that the second call updates the row instead of adding another.
            File.WriteAllText(Global.DIRECTOR_TEMPLATE_CONFIG, "<configuration>2</configuration>");
            AgentCommand.InitializeDirectorAppConfigToController();

            var beat = Db(ctx => ctx.ServerNames.Single(s => s.ServerNameID == server.ServerNameID).ServerAgentHeartBeat);
            // Database time (SQLGetCurrentDateTime) is compared with the stored heartbeat, so it
            // must fall within 0 to 30 seconds of the present.
            Assert.InRange((Global.SQLGetCurrentDateTime() - beat.Value).TotalSeconds, 0, 30);
            var components = Db(ctx => ctx.Components.Where(c => c.ServerNameID == server.ServerNameID).ToList());
            // Registration adds one component for every class in the table, including classes left
            // by other tests.
            Assert.Equal(Db(ctx => ctx.ComponentClasses.Count()), components.Count);
            // GetServiceVersion of a service not installed here
            Assert.Equal("0.0.0.0", Reload(installed).ComponentVersion);
            var newLogger = components.Single(c => c.ComponentClassID == logger.ComponentClassID);
            // The new VirtualLogger component starts with status and request both -1.
            Assert.Equal(new short?[] { -1, -1 }, new[] { newLogger.Component_ServiceStatus, newLogger.Component_ServiceRequest });
            Assert.Equal("<configuration>2</configuration>", Db(ctx => ctx.Templates.Single(t => t.Template_ServerName == Environment.MachineName).Template_Content));

            AgentCommand.ServicesUnRegistrationCommand();
            installed = Reload(installed);
            Assert.False(installed.Component_IsInstalled);
            // Unregistration clears the installed flag and nulls the status.
            Assert.Null(installed.Component_ServiceStatus);
        }

        [Fact]
        public void ServiceCommandWritesLogConfigurationsAndRecordsExternalApps()
        {
            var server = LocalServer();
            // the template that ships with the library, copied to the output folder
            Global.NLOG_TEMPLATE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog_Template.txt");
            // The viewer target is expected to take this saved address.
            var address = AppConfigCommand.GetConfigCommand("NlogAddress");
            address.Value = "udp://127.0.0.1:4000";
            AppConfigCommand.SaveConfigCommand(address);
            var director = NewDirector(server, out var system);
            // a Director whose only system is deleted gets no log configuration; the rest of the command goes on
            NewComponent(server, NewClass((byte)ComponentType.WINSERVICE, 0), c => { c.Component_IsInstalled = true; c.Component_LogConfigApplied = false; },
                Db(ctx => { var y = new DataAccess.System { System_Name = "agt", System_IsDeleted = true }; ctx.AddToSystems(y); return y; }));
            // The "logger" folder is not created by the test, so the final file check also shows
            // that the command created it.
            var loggerConfig = Path.Combine(dir, "logger", "VirtualLogger.config");
            var logger = NewComponent(server, NewClass(VirtualLogger, VirtualLogger), c =>
            {
                c.Component_IsInstalled = true; c.Component_ConfigurationIsApplied = false; c.Component_Location = loggerConfig; c.Component_Configuration = "<configuration />";
            });
            NewComponent(server, NewClass(VBController, VBController), c => { }, system);
            // The first name matches this test process, so it is running. The second, a random
            // name, matches no process.
            var apps = new[] { Process.GetCurrentProcess().ProcessName, "agt" + Guid.NewGuid().ToString("N") }
                .Select(n => Db(ctx => { var e = new DataAccess.ExternalApplication { ExternalApp_Name = n }; ctx.ExternalApplications.AddObject(e); return e; }))
                .ToList();

            AgentCommand.ExecuteServiceCommand();

            var config = new NLog.Config.XmlLoggingConfiguration(Path.Combine(dir, "NLog.config"));
            Assert.Equal("'udp://127.0.0.1:4000'", config.FindTargetByName<NLog.Targets.NLogViewerTarget>("viewer").Address.ToString());
            // The rules are expected in order, file then viewer, with lowest levels Debug and Info
            // taken from the system's levels 1 and 2.
            Assert.Equal(new[] { "file Debug", "viewer Info" }, config.LoggingRules.Select(r => r.Targets[0].Name + " " + r.Levels.Min()));
            Assert.True(Reload(director).Component_LogConfigApplied);
            Assert.Equal("<configuration />", File.ReadAllText(loggerConfig));
            Assert.True(Reload(logger).Component_ConfigurationIsApplied);
            var states = Db(ctx => apps.Select(a => ctx.ExternalApplications.Single(e => e.ExternalApp_Id == a.ExternalApp_Id)).ToList());
            Assert.Equal(new[] { "True localhost", "False " }, states.Select(e => e.ExternalApp_Running + " " + e.ExternalApp_Machine));
            Assert.Equal("0.0.0.0", states[1].ExternalApp_Version);
        }

        [Fact]
        public void MissingTemplatesChangeNothing()
        {
            var server = LocalServer();
            // Both template paths name files that do not exist.
            Global.DIRECTOR_TEMPLATE_CONFIG = Path.Combine(dir, "none.config");
            Global.NLOG_TEMPLATE_PATH = Path.Combine(dir, "none.txt");
            var director = NewDirector(server, out _);

            AgentCommand.InitializeDirectorAppConfigToController();
            AgentCommand.ExecuteServiceCommand();

            Assert.False(Db(ctx => ctx.Templates.Any(t => t.Template_ServerName == Environment.MachineName)));
            Assert.Equal("<nlog />", File.ReadAllText(Path.Combine(dir, "NLog.config")));
            Assert.False(Reload(director).Component_LogConfigApplied);
        }

        [Fact]
        public void AgentWithoutLocalServerDoesNothing()
        {
            // This only marks this machine's server rows deleted, so the agent finds no server of
            // its own.
            LocalServer(add: false);
            var cls = NewClass((byte)ComponentType.WINSERVICE, 0);

            AgentCommand.ServicesRegistrationCommand();

            // No component is created for a class added while the agent has no server.
            Assert.False(Db(ctx => ctx.Components.Any(c => c.ComponentClassID == cls.ComponentClassID)));
        }

        [Fact]
        public void RecorderServiceFilesCleaningDeletesMapImagesNotAccessedForFiveMinutes()
        {
            LocalServer();
            // the agent appends "MapImages\" to VRMRecorderServicePath: on Linux "\" is a file-name character, so its folder is one entry
            Directory.CreateDirectory(Path.Combine(dir, "rec\\MapImages\\"));
            // The "/" after the backslash puts the file inside that single directory.
            var old = NewFile("rec\\MapImages\\/old.png", "");
            var recent = NewFile("rec\\MapImages\\/new.png", "");
            // Six minutes exceeds the five-minute limit. The recent file was just written, so it
            // stays.
            File.SetLastAccessTime(old, DateTime.Now.AddMinutes(-6));

            // the agent: a process with the setting in its app.config (in a second AppDomain, Mono's System.Web, started by EF, hides appSettings)
            var exe = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("agent"), AssemblyBuilderAccess.Save, dir);
            var type = exe.DefineDynamicModule("agent", "agent.exe").DefineType("Agent");
            var main = type.DefineMethod("Main", MethodAttributes.Static, null, null);
            // The emitted Main only calls CleanRecorderFiles, which must be public and static for
            // the emitted call to bind.
            main.GetILGenerator().Emit(OpCodes.Call, typeof(AgentJobTests).GetMethod(nameof(CleanRecorderFiles)));
            main.GetILGenerator().Emit(OpCodes.Ret);
            type.CreateType();
            exe.SetEntryPoint(main);
            exe.Save("agent.exe");
            // The agent's config is this test's own config with the recorder path inserted at the
            // start of appSettings, pointing at dir/rec.
            NewFile("agent.exe.config", File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile)
                .Replace("<appSettings>", "<appSettings><add key=\"VRMRecorderServicePath\" value=\"" + Path.Combine(dir, "rec") + "\" />"));
            // MONO_PATH lets the child process load this test assembly and the libraries from the
            // test output folder.
            var start = new ProcessStartInfo("mono", Path.Combine(dir, "agent.exe")) { UseShellExecute = false, EnvironmentVariables = { ["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory } };
            using (var agent = Process.Start(start))
            {
                agent.WaitForExit();
                // A nonzero exit code shows that the cleaning failed in the child process.
                Assert.Equal(0, agent.ExitCode);
            }

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
        }

        public static void CleanRecorderFiles()
        {
            // This code runs in the child process, so it sets up the database there.
            Database.UseConfig();
            AgentCommand.RecorderServiceFilesCleaning();
        }

        [Fact]
        public void J24_CheckComputerConnection()
        {
            LocalServer();
            var server = Server.GetLocalServer();
            server.ServerPrimaryIPAddress = "127.0.0.1";
            var cmd = ServerCommand.CheckComputerConnection(server);
            Assert.True(cmd.IsValid, cmd.ErrorMessage);

            server.ServerPrimaryIPAddress = "127.0.0.2";
            Assert.Equal("Invalid Machine Name!", ServerCommand.CheckComputerConnection(server).ErrorMessage);
            server.ServerPrimaryIPAddress = "127.0.0.x";
            cmd = ServerCommand.CheckComputerConnection(server);
            Assert.False(cmd.IsValid);
            Assert.Equal("Unable to connect the Server.", cmd.ErrorMessage);
        }

        // the stored MatrixControllerVersion, and the row version of mc_spmissionpurge, which the GalsaVo script (re)creates
        static string[] VBMasterState(string command = "SELECT 1")
        {
            var db = Database.UseVBMaster();
            using (var ctx = new DCS_TESTEntities(string.Format(Global.GetConnectionString("DCS_TESTEntities"), db.Server, db.DBName, db.Username, db.Password)))
            {
                // The command runs before the state is read. The default "SELECT 1" changes
                // nothing.
                ctx.ExecuteStoreCommand(command);
                // The function's xmin changes whenever the script recreates it. SingleOrDefault
                // gives null when the setting row is absent.
                return new[] { "SELECT settingdetail FROM dbo.systemsettings WHERE settingname = 'MatrixControllerVersion'",
                    "SELECT CAST(xmin AS text) FROM pg_proc WHERE proname = 'mc_spmissionpurge'" }.Select(q => ctx.ExecuteStoreQuery<string>(q).SingleOrDefault()).ToArray();
            }
        }

        [Fact]
        public void J25_VBMasterDatabaseUpdate()
        {
            // The stored version is deleted first, so the update has to write it.
            var before = VBMasterState("DELETE FROM dbo.systemsettings WHERE settingname = 'MatrixControllerVersion'");
            Assert.Null(before[0]);

            DatabaseUpdateCommand.ExecuteCommand(Database.UseVBMaster());
            var updated = VBMasterState();
            // The stored version must equal this library's assembly version. A changed xmin shows
            // that the script ran.
            Assert.Equal(typeof(Global).Assembly.GetName().Version.ToString(), updated[0]);
            Assert.NotEqual(before[1], updated[1]);

            // a current version changes nothing: the GalsaVo script does not run again
            DatabaseUpdateCommand.ExecuteCommand(Database.UseVBMaster());
            // Both the version and xmin match, so the second run neither wrote the version nor ran
            // the script.
            Assert.Equal(updated, VBMasterState());

            // an older version is updated and the script runs again
            VBMasterState("UPDATE dbo.systemsettings SET settingdetail = '1.0.0.0' WHERE settingname = 'MatrixControllerVersion'");
            DatabaseUpdateCommand.ExecuteCommand(Database.UseVBMaster());
            var again = VBMasterState();
            Assert.Equal(updated[0], again[0]);
            Assert.NotEqual(updated[1], again[1]);

            // a database that cannot be opened is reported, not taken as updated
            Assert.ThrowsAny<Exception>(() => DatabaseUpdateCommand.ExecuteCommand(Database.MissingVBMaster()));
        }
    }
}
