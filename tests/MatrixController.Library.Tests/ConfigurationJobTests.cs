/*
 * Exercises the server, DB server, system, component, configuration, process, import,
 * external-application and licence jobs against the configuration database. Each test inserts its
 * own rows with raw SQL through Insert and the New* helpers and names servers and systems after a
 * random per-instance tag, so assertions can filter to them, and Dispose flags those servers and
 * systems deleted afterwards. AsAgent stands in for the remote agent by copying requested service
 * states into statuses on a background thread while a command runs, and States reads the
 * status/request pairs back. The helpers connect through Global.GETCONNECTION_STRING, so the
 * constructor's Database.UseConfig call must run before any of them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using MatrixController.Library.AppConfig;
using MatrixController.Library.ComponentClasses;
using MatrixController.Library.Components;
using MatrixController.Library.Configuration;
using MatrixController.Library.DBServers;
using MatrixController.Library.Enums;
using MatrixController.Library.PreloadData;
using MatrixController.Library.Processes;
using MatrixController.Library.Servers;
using MatrixController.Library.VBDCS;
using Xunit;
using Comps = MatrixController.Library.Components.Components;
using Sys = MatrixController.Library.SystemObject.SystemObject;

namespace MatrixController.Library.Tests
{
    // J04-J17 on rows each test makes: its servers and systems, named after its tag, are retired by Dispose
    public class ConfigurationJobTests : IDisposable
    {
        /// <summary>
        /// The password "pw" encrypted with the same cipher and Global.SALT the library uses, so
        /// rows inserted directly hold it in the stored form; the tests then expect the library to
        /// read "pw" back.
        /// </summary>
        static readonly string Pw = App_Util.CypherUtility.Encrypt<TripleDESCryptoServiceProvider>("pw", Global.SALT, Global.SALT);
        // a Director template (Secret not viewable) and a current configuration
        static readonly string Tpl = Xml("VBMaster=x", "NumberOfChannelsToProcess=0", "TotalNumberOfServicesInTheSystem=0", "NumberOfTranscodeCaptureServices=0",
            "LogPath=c:/log", "Secret=tpl' IsViewable='false"), Cfg = Xml("LogPath= d:/kept ", "Secret=old");
        /// <summary>
        /// The tag is "t" plus 10 lowercase hex digits; being lowercase lets the lower() comparison
        /// in the duplicate test match it exactly.
        /// </summary>
        readonly string tag = "t" + Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Runs before each test, since xUnit builds one instance per test.
        /// </summary>
        public ConfigurationJobTests() { Database.UseConfig(); }

        /// <summary>
        /// Rows are only flagged deleted, not removed; the DB servers, classes, components, links
        /// and templates a test inserts stay in the tables.
        /// </summary>
        public void Dispose()
        {
            // The pattern matches every name that starts with the tag, such as the tag followed by
            // "local" or "dir".
            Database.ExecuteConfig($"update dbo.servername set server_isdeleted = true where servername like '{tag}%'");
            Database.ExecuteConfig($"update dbo.system set system_isdeleted = true where system_name like '{tag}%'");
        }

        /// <summary>
        /// Each argument is split at its first '=' only, so "Secret=tpl' IsViewable='false" gives a
        /// value text that closes the value attribute and adds IsViewable='false' to that element.
        /// </summary>
        static string Xml(params string[] adds) => "<configuration><appSettings>" + string.Concat(adds.Select(a => a.Split(new[] { '=' }, 2))
            .Select(a => $"<add key='{a[0]}' value='{a[1]}'/>")) + "</appSettings></configuration>";
        /// <summary>
        /// Flattens each add element into "key=value" and joins them with spaces, so a whole
        /// appSettings block compares as one string; other attributes such as IsViewable are
        /// dropped.
        /// </summary>
        static string Keys(string xml) => string.Join(" ", XDocument.Parse(xml).Descendants("add").Select(e => e.Attribute("key").Value + "=" + e.Attribute("value").Value));
        static T Get<T>(string sql)
        {
            // ExecuteStoreQuery maps the query's result to T, and First throws when the query
            // returns no rows.
            using (var ctx = new DataAccess.VBDCS_CONFIGEntities(Global.GETCONNECTION_STRING))
                return ctx.ExecuteStoreQuery<T>(sql).First();
        }
        // a row: its serial id, then values of the other columns in their order
        static int Insert(string table, params object[] values) => Get<int>($"insert into dbo.{table} values (default, " + string.Join(",", values.Select(v =>
            v == null ? "null" : v is string s ? "'" + s.Replace("'", "''") + "'" : v is bool ? v.ToString().ToLower() : v.ToString())) + ") returning lastval()::int");
        /// <summary>
        /// Insert renders null as SQL null, doubles quotes inside strings, writes bools lower-case
        /// and returns lastval(), the id taken by the default first column; here the name gets the
        /// tag prefix and deleted fills the sixth value.
        /// </summary>
        int NewServer(string name, string ip = "127.0.0.2", bool deleted = false) => Insert("servername", tag + name, ip, "u", Pw, null, deleted, null);
        /// <summary>
        /// Every other live row holding one of this machine's addresses is flagged deleted first,
        /// so Server.GetLocalServer can only resolve to the new row, which takes the first address
        /// in the list; those flags are outside the tag and are not undone by Dispose.
        /// </summary>
        int NewLocalServer() // the only live row with an address of this machine
        {
            var ips = App_Util.Network.GetLocalListIP();
            Database.ExecuteConfig($"update dbo.servername set server_isdeleted = true where serverprimaryipaddress in ('{string.Join("','", ips)}')");
            return NewServer("local", ips[0]);
        }
        /// <summary>
        /// The name is stored without a tag, and the row is not retired by Dispose; callers pass
        /// the tag themselves, and the display then reads "name | vbm".
        /// </summary>
        static int NewDB(string name) => Insert("dbserver", name, "vbm", "sa", Pw);
        /// <summary>
        /// Both the third and fourth values take the DB id; adding a GUID to the tag keeps several
        /// systems in one test distinct while Dispose's pattern still matches them.
        /// </summary>
        int NewSystem(int? db, bool deleted = false) => // its error-log DB (any id from 1) is the DB server's id
            Insert("system", tag + Guid.NewGuid(), null, db, db, null, null, deleted);
        /// <summary>
        /// In these tests, service type 4 with the default type id 1 shows as WINSERVICE, XcodeCap
        /// and "Windows Service", and type 0 marks the Director whose configuration the jobs read;
        /// a fresh GUID keeps each class distinct.
        /// </summary>
        static int NewClass(int serviceType, int typeId = 1, string name = "VBDCS_Test") => Insert("componentclass", name, "Display" + serviceType, typeId, Guid.NewGuid() + "", serviceType);
        /// <summary>
        /// The fourth value holds the component's configuration, which J09 reads back as
        /// ComponentConfiguration; status is the starting service status, and null means none is
        /// known.
        /// </summary>
        static int NewComp(int cls, int server, bool installed = true, int? status = null, string config = null) =>
            Insert("component", cls, server, null, config, null, installed, null, null, null, null, status);
        /// <summary>
        /// Inserts one link row per component, in the order given.
        /// </summary>
        static void Link(int system, params int[] components) { foreach (int c in components) Insert("systemcomponent", system, c); }
        /// <summary>
        /// Each component becomes "status/request" with '-' for null, so status 4 with no request
        /// reads "4/-"; the results are joined with spaces in argument order.
        /// </summary>
        static string States(params int[] components) => string.Join(" ", components.Select(c => Get<string>(
            $"select concat(coalesce(component_servicestatus::text, '-'), '/', coalesce(component_servicerequest::text, '-')) from dbo.component where componentid = {c}")));
        /// <summary>
        /// Single throws unless exactly one server has that id.
        /// </summary>
        static Server ServerOf(int id) => Servers.Servers.GetServerById(id).Single();

        // runs the command while a thread answers as the server's agent: status := request (stopped if none)
        static void AsAgent(int server, Action command)
        {
            // The Volatile reads and writes make the finally block's write visible to the agent
            // thread, so its loop ends.
            bool done = false;
            var agent = new Thread(() =>
            {
                // Every 20 ms, rows on this server move to their request: request 4 with status 1
                // becomes 4/4, and a null status with no request becomes 1. A status with no
                // request compares as unknown against null, so such a row is left alone.
                for (; !Volatile.Read(ref done); Thread.Sleep(20))
                    Database.ExecuteConfig($"update dbo.component set component_servicestatus = coalesce(component_servicerequest, 1) where servernameid = {server} and (component_servicestatus is null or component_servicestatus <> component_servicerequest)");
            });
            agent.Start();
            // The finally block stops and joins the thread even when an assertion inside the
            // command throws, so no thread keeps writing into later tests.
            try { command(); }
            finally { Volatile.Write(ref done, true); agent.Join(); }
        }

        // it reads all processes: one ending meanwhile makes Process.ProcessName throw; then it runs again
        static void ExecuteProccess()
        {
            // Failures at i = 0, 1 and 2 are swallowed and retried; the fourth
            // InvalidOperationException escapes because the filter is false at i = 3.
            for (int i = 0; ; i++)
                try { ProcessCommand.ExecuteProccess(); return; }
                catch (InvalidOperationException) when (i < 3) { }
        }

        [Fact]
        public void J04_ManageServers()
        {
            Database.ExecuteConfig("update dbo.servername set server_isdeleted = true"); // the list holds all live servers: start from none
            var list = Servers.Servers.GetServers();
            var a = list.AddNew();
            a.ServerName = tag + "a"; a.ServerPrimaryIPAddress = "127.0.0.2"; a.ServerUserID = "u"; a.ServerUserPW = "pw";
            // The password is given in plain text here, and the later check on a's row expects
            // "pw" back from the stored row.
            list.Save();
            list.AddNew(); // no ServerName: the list refuses to save, and nothing is stored
            Assert.Throws<InvalidOperationException>(() => list.Save());
            int b = NewServer("b", "127.0.0.3"), c = NewServer("c"), system = NewSystem(null), cls = NewClass(4);
            // Only b gets a current heartbeat, so in the expected string below only b shows
            // IsAgentRunning True, and a, which hosts no components, shows IsLocalAgentInstalled
            // False.
            Database.ExecuteConfig($"update dbo.servername set serveragentheartbeat = localtimestamp where servernameid = {b}");
            Link(system, NewComp(cls, b), NewComp(cls, b), NewComp(cls, c));
            Assert.Equal($"{tag}a True False False {tag}b True True True {tag}c True True False", string.Join(" ",
                Servers.Servers.GetServers().Select(s => $"{s.ServerName} {s.NetworkStatus} {s.IsLocalAgentInstalled} {s.IsAgentRunning}")));
            // b hosts two linked components but must appear once; OrderBy does not drop repeats,
            // so a duplicate would fail this check.
            Assert.Equal(new[] { b, c }, Servers.Servers.GetServerBySystemId(system).Select(s => s.ServerNameID).OrderBy(i => i));

            list = Servers.Servers.GetServerById(a.ServerNameID);
            list[0].Server_Description = "edited";
            list.Save();
            Assert.Equal("edited pw", ServerOf(a.ServerNameID).Server_Description + " " + ServerOf(a.ServerNameID).ServerUserPW);
            // Removing the item and saving takes the row out of what GetServerById returns.
            list.RemoveAt(0);
            list.Save();
            Assert.Empty(Servers.Servers.GetServerById(a.ServerNameID));
            // Three completed audit rows name server a, matching its three successful saves: the
            // add, the edit and the removal.
            Assert.Equal(3, SysAudit.SysAuditList.GetSysAuditListAll().Count(x => x.SysAudit_Message.Contains(a.ServerName + " : Server Management]") && x.SysAudit_Status == AuditResult.COMPLETED));
            list = Servers.Servers.GetServerById(NewServer("d"));
            list[0].Server_Description = "edited"; // its row is deleted meanwhile: the save fails
            Database.ExecuteConfig($"delete from dbo.servername where servernameid = {list[0].ServerNameID}");
            Assert.ThrowsAny<Exception>(() => list.Save());

            int local = NewLocalServer();
            var me = Server.GetLocalServer();
            // The local lookup finds the row NewLocalServer made, reports it available and gives
            // back the decrypted password.
            Assert.Equal(local + " True pw", $"{me.ServerNameID} {me.IsServerAvailable} {me.ServerUserPW}");
        }

        [Fact]
        public void J05_ManageDBServers()
        {
            int id = NewDB(tag);
            var all = DBServers.DBServers.GetDBServersAll();
            // The dummy variant puts one extra entry first, with id -1 and the "[SELECT DB
            // SERVER]" display, so its count is one more than the plain list.
            var dummy = DBServers.DBServers.GetDBServersAllWithDummyData();
            Assert.Equal($"{all.Count + 1} -1 [SELECT DB SERVER] {tag} | vbm", $"{dummy.Count} {dummy[0].DBServer_Id} {dummy[0].DBServer_Display} {all.Single(d => d.DBServer_Id == id).DBServer_Display}");
            // The connection string is built from the row's fields, with the password decrypted.
            Assert.Equal($"Data Source={tag};Initial Catalog=vbm;User ID=sa;Password=pw", DBServer.GetDBServer(id).LINQConnectionString);
            Assert.False(DBServer.NewDBServer().IsValid);
        }

        [Fact]
        public void DuplicateDBServerIsRefusedBeforeAnyConnection()
        {
            NewDB(tag);
            var list = DBServers.DBServers.GetDBServersAll();
            var copy = DBServer.NewDBServer();
            // The copy differs only in letter case, e.g. "VBM" against "vbm", yet is expected to
            // count as a duplicate.
            copy.DBServer_ServerName = tag.ToUpper(); copy.DBServer_DBName = "VBM";
            list.Add(copy);
            // Save does not throw here; it reports the refusal through IsObjectValid and
            // ErrorMessage, and only one row stays stored.
            list.Save();
            Assert.Equal("False MSSQL Duplication. Added Server is already in the list.", list.IsObjectValid + " " + list.ErrorMessage);
            Assert.Equal(1, Get<int>($"select count(*)::int from dbo.dbserver where lower(dbserver_servername) = '{tag}'"));
        }

        [Fact]
        public void J06_FetchSystem()
        {
            // The system's DB is the new DB server, so System_Database renders as "tag | vbm" with
            // decrypted credentials.
            var s = Sys.GetSystemObject(NewSystem(NewDB(tag)));
            Assert.Equal($"True True {tag} | vbm sa pw", $"{s.DBServer_IsAvailable} {s.IsValid} {s.System_Database} {s.System_Database.Username} {s.System_Database.Password}");
        }

        [Fact]
        public void SystemWithoutErrorLogDBBreaksTheMinValueRule()
        {
            // A system inserted with no error-log DB reads -1, breaking exactly one rule on that
            // property; setting it to 1 clears the rule.
            var s = Sys.GetSystemObject(NewSystem(null));
            Assert.Equal("-1 System_ErrorLogDB", s.System_ErrorLogDB + " " + s.BrokenRulesCollection.Single().Property);
            s.System_ErrorLogDB = 1;
            Assert.True(s.IsValid);
        }

        [Fact]
        public void J07_ComponentsOfASystem()
        {
            int live = NewServer("live"), cls = NewClass(4), system = NewSystem(null);
            int member = NewComp(cls, live), free = NewComp(cls, live), ofDeleted = NewComp(cls, live), held = NewComp(cls, live);
            int[] made = { member, free, ofDeleted, held, NewComp(cls, live, false), NewComp(cls, NewServer("gone", deleted: true)) };
            Link(system, member); Link(NewSystem(null), held); Link(NewSystem(null, true), ofDeleted);

            // Of the components made here, this lists member with IsInSystem true, and free and
            // ofDeleted (linked only to a deleted system) with false. It leaves out held (in
            // another live system), the uninstalled one and the one on a deleted server.
            var list = Comps.GetComponentsAllWithoutSystem(system);
            var mine = list.Where(c => made.Contains(c.ComponentID)).OrderBy(c => c.ComponentID).ToList();
            Assert.Equal($"{member} True {free} False {ofDeleted} False", string.Join(" ", mine.Select(c => c.ComponentID + " " + c.IsInSystem)));
            mine[0].IsInSystem = false;
            mine[1].IsInSystem = true;
            // Saving against the system applies the flipped flags, so member leaves the system and
            // free joins it.
            list.Save(system);
            Assert.Equal(new[] { free }, Comps.GetComponentsAllWithoutSystem(system).Where(c => c.IsInSystem).Select(c => c.ComponentID));
        }

        [Fact]
        public void J08_ListComponents()
        {
            int server = NewServer("s"), win = NewClass(4), id = NewSystem(null);
            // Class type id 3 makes app count as installed but not as a Windows service; loose is
            // installed but linked to no system, and uninstalled is linked but has its installed
            // flag false.
            int service = NewComp(win, server), app = NewComp(NewClass(2, 3), server), uninstalled = NewComp(win, server, false), loose = NewComp(win, server);
            int[] made = { service, app, uninstalled, loose, NewComp(win, NewServer("gone", deleted: true)) };
            Link(id, made.Where(c => c != loose).ToArray());
            var system = Sys.GetSystemObject(id);
            // Filtering to this test's ids keeps rows from other tests out of the comparison, and
            // sorting makes the order fixed.
            Func<ComponentList, int[]> ids = l => l.Select(c => c.ComponentID).Where(made.Contains).OrderBy(i => i).ToArray();
            // The installed lists skip the uninstalled component and the one on the deleted
            // server, while the by-server list keeps the uninstalled one.
            Assert.Equal(new[] { service, app, loose }, ids(ComponentList.GetComponentAllServicesInstalled()));
            Assert.Equal(new[] { service, app }, ids(ComponentList.GetComponentListAllBySystem(system)));
            Assert.Equal(new[] { service, app, uninstalled, loose }, ids(ComponentList.GetComponentListAllByServer(ServerOf(server))));
            Assert.Equal(new[] { service }, ids(ComponentList.GetComponentWindowsServiceBySystem(system)));
            var services = ComponentList.GetComponentWindowsServiceByServer(ServerOf(server));
            Assert.Equal(new[] { service, loose }, ids(services));
            // Both of the server's services share class win, so index 0 gives these values
            // whichever one comes first.
            Assert.Equal($"WINSERVICE XcodeCap {tag}s True", $"{services[0].ComponentType} {services[0].ServiceType} {services[0].ServerName} {services[0].IsInstalled}");
        }

        [Fact]
        public void J09_FetchComponentClass()
        {
            int cls = NewClass(4), id = NewComp(cls, NewServer("s"), true, null, "cfg");
            Database.ExecuteConfig($"update dbo.component set componentversion = '2.1', component_location = '/opt/vb', component_mode = 2 where componentid = {id}");
            // The argument is a component id; the result combines its class's id, names and type
            // display with that component's version, installed flag, location, mode and
            // configuration.
            var c = ComponentClass.GetComponentClass(id);
            Assert.Equal($"{cls} VBDCS_Test Display4 Windows Service 2.1 True /opt/vb 2 cfg", $"{c.ComponentClassID} {c.ComponentClassName} {c.ComponentClassDisplayName} " +
                $"{c.ComponentTypeDisplay} {c.ComponentVersion} {c.Component_IsInstalled} {c.ComponentLocation} {c.Component_Mode} {c.ComponentConfiguration}");
        }

        [Fact]
        public void J10_ControlComponents()
        {
            int server = NewServer("s"), id = NewSystem(null);
            // a and b start stopped (status 1) and the Director starts with status 4.
            int a = NewComp(NewClass(4), server, true, 1), b = NewComp(NewClass(2), server, true, 1), director = NewComp(NewClass(0, 1, "VBDCS_Director_Srvc"), server, true, 4);
            Link(id, a, b, director);
            var system = Sys.GetSystemObject(id);
            AsAgent(server, () =>
            {
                Assert.True(ComponentsCommand.StartComponents(a).IsSuccessfull);
                // The agent thread answered the start request, and the request is cleared
                // afterwards, which leaves "4/-".
                Assert.Equal("4/-", States(a));
                ComponentsCommand.StopComponents(a);
                Assert.Equal("1/-", States(a));
                ComponentsCommand.ExecuteCommandAllComponents(system, System.ServiceProcess.ServiceControllerStatus.Running);
                // Only a and b get a Running request; the Director keeps its status with no
                // request.
                Assert.Equal("4/4 4/4 4/-", States(a, b, director));
                ComponentsCommand.RestartAllComponents(system); // not the Director
                // a's and b's statuses are matched by any single character, so only their requests
                // of 4 are pinned, while the Director ends stopped with request 1.
                Assert.Matches("^./4 ./4 1/1$", States(a, b, director));
                ComponentsCommand.ResetServiceStatusByServer(ServerOf(server));
                Assert.Equal("1/- 1/- 1/-", States(a, b, director));
            });
            // The server now hosts components that carry statuses, while the idle server hosts
            // none.
            Assert.True(ComponentsCommand.IsLocalAgentInstalledCommand(ServerOf(server)));
            Assert.False(ComponentsCommand.IsLocalAgentInstalledCommand(ServerOf(NewServer("idle"))));
            // ResetServices clears both status and request to null for these components.
            ComponentsCommand.ResetServices();
            Assert.Equal("-/- -/- -/-", States(a, b, director));
            Assert.False(ComponentsCommand.StartComponents(a).IsSuccessfull); // no status known: it fails

            var command = ComponentsCommand.GetComponent(a);
            command.Component_Configuration = Cfg;
            command.Save();
            // The stored configuration comes back unchanged, including the spaces around d:/kept
            // in Cfg.
            Assert.Equal(Cfg, ComponentsCommand.GetComponent(a).Component_Configuration);
        }

        [Fact]
        public void J11_GenerateDirectorConfiguration()
        {
            int db = NewDB(tag), server = NewServer("dir"), id = NewSystem(db);
            // The template carries the Director's server name, padded with spaces and upper-cased,
            // and the assertion on Template_Content expects it to be picked for this system.
            Insert("template", $" {tag.ToUpper()}DIR ", Tpl);
            Link(id, NewComp(NewClass(0), server, true, null, Cfg), NewComp(NewClass(4), server), NewComp(NewClass(2), server));
            NewComp(NewClass(4), server); // not in the system
            // Besides the three linked components, this includes the one on the line above, since
            // it sits in no system; the expected output below lists four services.
            var components = Comps.GetComponentsAllWithoutSystem(id).Where(c => c.ServerName == tag + "dir").ToList();
            // db supplies VBMaster's connection string with the decrypted password, and 8 becomes
            // NumberOfChannelsToProcess.
            var command = ComponentsCommand.GenerateConfiguration(Sys.GetSystemObject(id), components, db, 8);
            Assert.Equal(Tpl, command.Template_Content);
            // The Director's own configuration gives LogPath, trimmed from " d:/kept ", while the
            // non-viewable Secret keeps the template's "tpl" rather than "old"; services follow
            // indexed 0 to 3, sorted by type 0, 2, 4, 4.
            Assert.Equal($"VBMaster=Persist Security Info=False;User ID=sa;Password=pw;Server={tag};Database=vbm; NumberOfChannelsToProcess=8 TotalNumberOfServicesInTheSystem=4 "
                + "NumberOfTranscodeCaptureServices=1 LogPath=d:/kept Secret=tpl" + string.Concat(new[] { 0, 2, 4, 4 }.Select((t, i) =>
                $" ServiceUniqueSystemID_{i}={i} ServiceType_{i}={t} ServiceServerName_{i}={tag}dir")), Keys(command.Component_Configuration));
        }

        [Fact]
        public void EmptyOrInvalidInput()
        {
            var reader = new ComponentsCommand.ConfigurationManager(Cfg);
            // The indexer returns the trimmed value and null for a key that is absent.
            Assert.Equal("True d:/kept True", $"{reader.IsValid} {reader["LogPath"]} {reader["None"] == null}");
            Assert.False(new ComponentsCommand.ConfigurationManager("").IsValid);
            Assert.False(new ComponentsCommand.ConfigurationManager("<configuration>").IsValid);

            string file = Path.Combine(Path.GetTempPath(), tag + ".xml");
            File.WriteAllText(file, "<DASHBOARD>");
            // An unclosed root element must fail the import with a message, and the file's name
            // must not be added to the ImportConfig setting.
            var import = PreloadDataCommand.CommandExecute(file);
            File.Delete(file);
            Assert.False(import.IsValid);
            Assert.NotEmpty(import.ErrorMessage);
            Assert.DoesNotContain(tag, AppConfigCommand.GetConfigCommand("ImportConfig").Value);
        }

        [Fact]
        public void J12_Processes()
        {
            int local = NewLocalServer(), system = NewSystem(null);
            Link(system, NewComp(NewClass(0), local));
            // A copy of sleep named with the VBDCS_Director_ prefix, so it is expected to be
            // listed as a process of the local server and the linked Director system.
            string exe = Path.Combine(Path.GetTempPath(), "VBDCS_Director_" + tag);
            File.Copy("/bin/sleep", exe, true);
            // The 60-second sleep outlasts the checks; the finally block kills the process and
            // removes the copy.
            var process = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            try
            {
                ExecuteProccess();
                foreach (var list in new[] { ProcessList.GetVBDCSProcessesAll(), ProcessList.GetVBDCSProcessesByServer(Server.GetLocalServer()), ProcessList.GetVBDCSProcessesBySystem(Sys.GetSystemObject(system)) })
                    Assert.Contains(list, p => p.ProcessID == process.Id && p.ProcessName == Path.GetFileName(exe) && p.ServerName == tag + "local");
            }
            finally
            {
                process.Kill();
                process.WaitForExit();
                File.Delete(exe);
            }
            // Running again after the kill must drop the ended process from the list.
            ExecuteProccess();
            Assert.DoesNotContain(ProcessList.GetVBDCSProcessesAll(), p => p.ProcessID == process.Id);
            Link(system, NewComp(NewClass(11), local)); // a service type with no known applications: the list fails instead of coming back short
            Assert.Throws<KeyNotFoundException>(() => ProcessList.GetVBDCSProcessesBySystem(Sys.GetSystemObject(system)));
        }

        [Fact]
        public void J13_TemplatesAndConfigurationViews()
        {
            Insert("template", tag, Tpl);
            // The lookup ignores padding and case, and Secret is left out because its element is
            // marked not viewable.
            Assert.Equal("VBMaster NumberOfChannelsToProcess TotalNumberOfServicesInTheSystem NumberOfTranscodeCaptureServices LogPath",
                string.Join(" ", Template.TemplateCommand.GetViewableKeysCommand($" {tag.ToUpper()} ")));
            Assert.Empty(Template.TemplateCommand.GetViewableKeysCommand(tag + "none"));
            // Listed keys get status True and the others False; ToString rebuilds the XML with
            // trimmed values.
            var editable = ConfigurationObjects.GetConfigurationEditableList(new List<string> { "Secret" }, Cfg);
            Assert.Equal("False True LogPath=d:/kept Secret=old", string.Join(" ", editable.Select(o => o.Status)) + " " + Keys(editable.ToString()));
            // Secret is not viewable in the tag template, so it is False here and ToString drops
            // it, while GetFullConfiguration keeps every key.
            var viewable = ConfigurationObjects.GetConfigurationViewableList(tag, Cfg);
            Assert.Equal("True False LogPath=d:/kept", string.Join(" ", viewable.Select(o => o.Status)) + " " + Keys(viewable.ToString()));
            Assert.Equal("LogPath=d:/kept Secret=old", Keys(viewable.GetFullConfiguration()));
        }

        [Fact]
        public void J14_ServiceConfiguration()
        {
            int server = NewServer("dir"), xcode = NewServer("x");
            Link(NewSystem(NewDB(tag)), NewComp(NewClass(0), server, true, null, Cfg), NewComp(NewClass(4), xcode));
            // Values are untrimmed and TaskFromDB is added; the XcodeCap server's own component
            // has no configuration, so its same pairs come from the Director component in its
            // system.
            Assert.Equal("[LogPath,  d:/kept ] [Secret, old] [TaskFromDB, true]", string.Join(" ", ConfigurationCommand.GetConfigurationsCommand(ServerOf(server))));
            Assert.Equal("[LogPath,  d:/kept ] [Secret, old] [TaskFromDB, true]", string.Join(" ", ConfigurationCommand.GetConfigurationsCommand(ServerOf(xcode), ServiceType.XcodeCap)));
            // Returns the system's DB server, with the credentials decrypted.
            var db = ConfigurationCommand.GetDBSchema(ServerOf(server), ServiceType.Director);
            Assert.Equal($"{tag} | vbm sa pw", $"{db} {db.Username} {db.Password}");
        }

        [Fact]
        public void J15_ImportComponentClasses()
        {
            string file = Path.Combine(Path.GetTempPath(), tag + ".xml");
            // An existing class is renamed to match entry C of the file, so the import updates it
            // instead of adding a new one.
            Database.ExecuteConfig($"update dbo.componentclass set componentservicename = '{tag}C' where componentclassid = {NewClass(4)}");
            File.WriteAllText(file, $"<DASHBOARD><ComponentClass><Components Name='{tag}A' Executable='A.exe' DisplayName='A' ComponentServiceType='4'/>"
                + $"<Components Name='{tag}B' Executable='B.exe' DisplayName='B' ComponentType='3'/><Components Name='{tag}C' Executable='C.exe' DisplayName='C' ComponentServiceType='2'/>"
                + $"<Components Name='{tag}D' Executable='D.exe' DisplayName='D' ComponentType='2' ComponentServiceType='5'/></ComponentClass></DASHBOARD>");
            Assert.True(PreloadDataCommand.CommandExecute(file).IsValid);
            Assert.Equal("5", Get<string>($"select concat(componentservicetype) from dbo.componentclass where componentservicename = '{tag}D'")); // a new class with a type keeps its service type
            Assert.True(PreloadDataCommand.CommandExecute(file).IsValid); // B is found now: it keeps service type 20
            File.Delete(file);
            // A and C have no ComponentType and show type id 1; C keeps its row but takes C.exe, C
            // and service type 2 from the file, and B, which has no service type, shows 20.
            Assert.Equal("A.exe|A|1|4 B.exe|B|3|20 C.exe|C|1|2 D.exe|D|2|5", Get<string>("select string_agg(concat_ws('|', componentclassname, componentclassdisplayname, componenttypeid, "
                + $"componentservicetype), ' ' order by componentservicename) from dbo.componentclass where componentservicename like '{tag}%'"));
            // The file was imported twice but its name appears once among the ';'-separated
            // entries.
            Assert.Single(AppConfigCommand.GetConfigCommand("ImportConfig").Value.Split(';'), tag + ".xml");
        }

        [Fact]
        public void J16_StopExternalApplications()
        {
            Insert("externalapplication", tag, null, null, "1.0", true);
            ExternalApplication.ExternalApplicationCommand.ExternalApplicationStop();
            // Stopping clears the running flag and version of every external application row, not
            // only this test's.
            Assert.Equal(0, Get<int>("select count(*)::int from dbo.externalapplication where externalapp_running is not null or externalapp_version is not null"));
        }

        [Fact]
        public void J17_LicenceIsRefused()
        {
            var key = AppConfigCommand.GetConfigCommand("PRODUCTKEY");
            string placeholder = key.Value;
            // The stored key shown in the assertion below gives REQUIRE ACTIVATION, while another
            // key string is reported as INVALID LICENSE KEY.
            var validity = Global.LicenseKeyValidity();
            Assert.Equal("xxxxxxxxxxxxxxxxxxxxxxxx False REQUIRE ACTIVATION", $"{placeholder} {validity.Valid} {validity.ErrorMessage}");
            try
            {
                key.Value = "MC100#01012099";
                AppConfigCommand.SaveConfigCommand(key);
                validity = Global.LicenseKeyValidity();
                Assert.Equal("False INVALID LICENSE KEY - ", $"{validity.Valid} {validity.ErrorMessage}");
            }
            finally
            {
                // The original key is saved back even when an assertion fails, so later tests read
                // the same PRODUCTKEY value.
                key.Value = placeholder;
                AppConfigCommand.SaveConfigCommand(key);
            }
        }
    }
}
