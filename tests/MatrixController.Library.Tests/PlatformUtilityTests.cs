/*
 * Runs App_Util, Global and other platform helpers against the real machine: settings read in a
 * separate AppDomain, files and folders, network calls, processes and services, UDP multicast,
 * message queues and Windows Forms helpers. The tests share one collection with parallel runs
 * disabled, since they start and kill processes, show message boxes and write into the working
 * directory. Most of them give what they create GUID-based names and remove it afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using MatrixController.Library;
using MatrixController.Library.CommonLibrary;
using MatrixController.Library.CommonLibrary.MSMQ;
using MatrixController.Library.Servers;
using Microsoft.Win32;
using Xunit;
using Util = MatrixController.Library.App_Util;

namespace MatrixController.Library.Tests
{
    // Runs alone: it starts and kills processes, opens message boxes and writes in the working directory.
    [CollectionDefinition("PlatformUtility", DisableParallelization = true)]
    public class PlatformUtilityCollection { }

    /// <summary>
    /// Joins the collection defined above, so no test of it runs alongside another.
    /// </summary>
    [Collection("PlatformUtility")]
    public class PlatformUtilityTests
    {
        // J42: each host has its own app.config; a new AppDomain reads Global's settings from the file the test writes.
        static string[] Host(string appSettings)
        {
            // Writes an app.config with a {0}..{3} connection string template and the given
            // appSettings, then runs ReadGlobal in a new AppDomain that uses this file. It returns
            // the three strings ReadGlobal stored; the domain is unloaded and the file deleted
            // even if the callback throws.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<configuration><connectionStrings><add name=\"VBDCS_CONFIGEntities\" connectionString=\"" +
                "Data Source={0};Initial Catalog={1};User ID={2};Password={3}\" /></connectionStrings><appSettings>" + appSettings + "</appSettings></configuration>");
            // ApplicationBase is the test directory, so the new domain loads the same assemblies.
            var domain = AppDomain.CreateDomain("J42", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try { domain.DoCallBack(ReadGlobal); return (string[])domain.GetData("global"); }
            finally { AppDomain.Unload(domain); File.Delete(file); }
        }

        static void ReadGlobal()
        {
            // Turns an exception into its type name, so a failure comes back as a plain string
            // across the domain boundary, for example "CryptographicException".
            string Read(Func<string> f) { try { return f(); } catch (Exception e) { return e.GetType().Name; } }
            // The joined order is fixed: salt, mode, shared folder, DB server, DB name, TCP port,
            // debug flag.
            var settings = string.Join("|", Global.SALT, Global.SERVICE_MODE, Global.SHAREDFOLDER, Global.DB_SERVER, Global.DB_NAME, Global.TCP_PORT, Global.IS_DEBUG);
            // This connection string is built from the settings alone, before any criteria are
            // set.
            var fromSettings = Read(() => Global.GETCONNECTION_STRING);
            // set in the new AppDomain only: the tests' own Global.CONNECTION_CRITERIA stays untouched
            Global.CONNECTION_CRITERIA = new Global.ConnectionCriteria { ConnectionKey = "VBDCS_CONFIGEntities", Datasource = "127.0.0.1", Database = "cfg", Username = "sa", Password = "pw" };
            // Strings cross AppDomains by value; the third element is built from the criteria just
            // set.
            AppDomain.CurrentDomain.SetData("global", new[] { settings, fromSettings, Read(() => Global.GETCONNECTION_STRING) });
        }

        /// <summary>
        /// Encrypts with TripleDES, the given password and the fixed salt "s4lt", the form in which
        /// the config stores DB_Username and DB_Password.
        /// </summary>
        static string Enc(string value, string password) => Util.CypherUtility.Encrypt<TripleDESCryptoServiceProvider>(value, password, "s4lt");

        [Fact]
        public void J42_SettingsAndConnectionStrings()
        {
            // What GETCONNECTION_STRING returns once ConnectionCriteria is set, in every case
            // below, whatever the settings.
            var criteria = "Data Source=127.0.0.1;Initial Catalog=cfg;User ID=sa;Password=pw";
            var set = Host("<add key=\"salt\" value=\"s4lt\" /><add key=\"Mode\" value=\"1\" /><add key=\"SHAREDFOLDER\" value=\"share\" /><add key=\"DB_ServerName\" value=\"db1\" />" +
                "<add key=\"DB_Name\" value=\"cfg\" /><add key=\"DB_Username\" value=\"" + Enc("sa", "s4lt") + "\" /><add key=\"DB_Password\" value=\"" + Enc("pw", "s4lt") + "\" />" +
                "<add key=\"Port\" value=\"12000\" /><add key=\"IS_DEBUG\" value=\"true\" />");
            // Mode 1 reads as LOCAL, the port as 12000 and "true" as True; the user name and
            // password are decrypted with the salt and fill the template.
            Assert.Equal(new[] { "s4lt|LOCAL|share|db1|cfg|12000|True", "Data Source=db1;Initial Catalog=cfg;User ID=sa;Password=pw", criteria }, set);

            var none = Host("<add key=\"Mode\" value=\"9\" /><add key=\"Port\" value=\"x\" /><add key=\"IS_DEBUG\" value=\"yes\" />");
            // Mode 9, port "x" and "yes" fall back to BOTH, 11000 and False, the missing keys give
            // their defaults, and the connection string comes back as the unfilled template.
            Assert.Equal(new[] { "YOUR_SALT_HERE|BOTH|vb_dashboard||VB_MatrixController|11000|False", "Data Source={0};Initial Catalog={1};User ID={2};Password={3}", criteria }, none);

            // Mode 2 reads as SERVER; a password encrypted under another key makes building the
            // connection string throw CryptographicException.
            var wrongPassword = Host("<add key=\"Mode\" value=\"2\" /><add key=\"salt\" value=\"s4lt\" /><add key=\"DB_ServerName\" value=\"db1\" />" +
                "<add key=\"DB_Username\" value=\"" + Enc("sa", "s4lt") + "\" /><add key=\"DB_Password\" value=\"" + Enc("pw", "other") + "\" />");
            Assert.StartsWith("s4lt|SERVER|", wrongPassword[0]);
            Assert.Equal("CryptographicException", wrongPassword[1]);
        }

        [Fact]
        public void J45_FilesAndFolders()
        {
            var root = Path.Combine(Path.GetTempPath(), "J45_" + Guid.NewGuid().ToString("N"));
            var src = Directory.CreateDirectory(Path.Combine(root, "src")).FullName;
            var dst = Directory.CreateDirectory(Path.Combine(root, "dst")).FullName;
            try
            {
                var file = Path.Combine(src, "a.txt");
                File.WriteAllText(file, "a");
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(src, "sub")).FullName, "b.txt"), "b");
                // While this handle denies all sharing, the file counts as locked; once the handle
                // is closed, it does not.
                using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
                    Assert.True(Util.IsFileLocked(file));
                Assert.False(Util.IsFileLocked(file));
                // A file that does not exist also counts as locked.
                Assert.True(Util.IsFileLocked(Path.Combine(src, "missing.txt")));

                Assert.True(Util.CheckFileExist(file));
                // UNC paths to this machine's address or name report false instead of throwing.
                Assert.False(Util.CheckFileExist(@"\\127.0.0.1\share\a.txt"));
                Assert.False(Util.CheckFileExist(@"\\localhost\share\a.txt"));
                // a server name that does not resolve never answers
                Assert.Equal(@"Unable to access Network path: \\nohost", Assert.Throws<Exception>(() => Util.CheckFileExist(@"\\nohost\share\a.txt")).Message);

                // Copy is recursive: the sub folder and its file arrive under dst.
                Util.Directory.Copy(src, dst);
                Assert.Equal("b", File.ReadAllText(Path.Combine(dst, "sub", "b.txt")));
                Assert.True(File.Exists(Path.Combine(dst, "a.txt")));
                // DeleteAll empties dst but keeps the directory itself, which the following
                // listing needs.
                Util.Directory.DeleteAll(dst);
                Assert.Empty(Directory.GetFileSystemEntries(dst));

                Assert.True(Util.Directory.IsDirectoryPermitted(dst));
                // A directory that does not exist is not permitted.
                Assert.False(Util.Directory.IsDirectoryPermitted(Path.Combine(root, "none")));
                // its test file "dir\temp_..." lands beside the directory on Linux; nobody may create one in /proc
                Assert.False(Util.Directory.IsDirectoryPermitted("/proc/self"));
            }
            finally { Directory.Delete(root, true); }

            // Extensions are given without a dot, and the checks ignore case, as "Png" shows.
            Assert.True(Helper.FileInfo.IsDocument("pdf") && Helper.FileInfo.IsImage("Png") && Helper.FileInfo.IsVideo("ts") && Helper.FileInfo.IsZIP("zip"));
            Assert.False(Helper.FileInfo.IsImage("pdf") || Helper.FileInfo.IsVideo(null));
            Assert.Contains("MXF", Helper.FileInfo.GetFileExtensions("VIDEO"));
            // The ZIP category has no extension list, although IsZIP accepts "zip".
            Assert.Empty(Helper.FileInfo.GetFileExtensions("ZIP"));

            // its path c:\temp\... is, on Linux, a file of that name in the working directory
            var history = @"c:\temp\MatrixController_HistoryConnections.xml";
            // Records whether the history file existed, so it is deleted only when this test
            // created it.
            var existed = File.Exists(history);
            var server = "J45-" + Guid.NewGuid().ToString("N");
            var password = "pw" + server;
            ServerHistoryCommand.AddEntry(server, "cfg", "sa", password);
            // After the same server and database are added again in upper case, exactly one entry
            // must still carry the original lowercase names and the password.
            ServerHistoryCommand.AddEntry(server.ToUpper(), "CFG", "sa", password);
            Assert.Single(ServerHistoryCommand.GetEntries(), e => e.Server == server && e.DBName == "cfg" && e.Password == password);
            Assert.DoesNotContain(password, File.ReadAllText(history)); // kept encrypted
            if (!existed) File.Delete(history);
        }

        [Fact]
        public void J46_Network()
        {
            // Every local address listed is IPv4, and the first one counts as this machine's.
            var mine = Util.Network.GetLocalListIP();
            Assert.NotEmpty(mine);
            Assert.All(mine, ip => Assert.Equal(AddressFamily.InterNetwork, IPAddress.Parse(ip).AddressFamily));
            Assert.True(Util.Network.IsMyIP(mine[0]));
            Assert.False(Util.Network.IsMyIP("203.0.113.7"));
            Assert.True(Util.Network.CheckComputerNameAndIP("localhost", "127.0.0.1"));
            Assert.False(Util.Network.CheckComputerNameAndIP("localhost", "203.0.113.7"));

            // UDP and RTSP URLs count as network streams regardless of the scheme's case; a file
            // path does not.
            Assert.True(Util.Network.IsNetworkStream("UDP://239.1.1.1:5000") && Util.Network.IsNetworkStream("rtsp://127.0.0.1/cam"));
            Assert.False(Util.Network.IsNetworkStream("/media/cam.ts"));

            Assert.True(Util.Network.PingServer("127.0.0.1"));
            // Malformed addresses give false instead of throwing.
            Assert.False(Util.Network.PingServer("127.0.0.x"));
            Assert.False(Util.Network.PingServer("300.0.0.1"));

            Util.Network.CheckSharingConnection("127.0.0.1", "user", "pw");
            Assert.Equal("Unable to connect the Server.", Assert.Throws<Exception>(() => Util.Network.CheckSharingConnection("nohost", "user", "pw")).Message);

            // Maps drive letter v to localhost and unmaps it again.
            Util.Directory.MapCDrive("localhost", "user", "pw", 'v');
            Util.Directory.UnMapCDrive('v');
            // a label over 63 characters cannot resolve, and no DNS query leaves the machine for it
            var unresolvable = new string('x', 64) + ".invalid";
            Assert.Equal(53, Assert.Throws<Win32Exception>(() => Util.Directory.MapCDrive(unresolvable, "user", "pw", 'v')).NativeErrorCode);
        }

        [Fact]
        public void J47_ProcessesAndServices()
        {
            // Two sleep processes: one to terminate directly by id, one to go on the timeline
            // list.
            var sleeper = Process.Start("sleep", "60");
            var timeline = Process.Start("sleep", "61");
            try
            {
                // The name matches after trimming and ignoring case, so " Sleep " finds sleep.
                Assert.True(Util.Processes.IsLocalApplicationExist(" Sleep "));
                Assert.False(Util.Processes.IsLocalApplicationExist("no-such-process-J47"));
                // Id 0 must not throw.
                Util.Processes.TerminateActiveProcess(0);
                Util.Processes.TerminateActiveProcess(sleeper.Id);
                Assert.True(sleeper.WaitForExit(5000));

                // int.MaxValue is an id no process can have; Terminate_Timeline_Process must still
                // kill timeline and leave the list empty.
                Global.TIMELINEPROCESS.AddRange(new[] { timeline.Id, int.MaxValue });
                Global.Terminate_Timeline_Process();
                Assert.True(timeline.WaitForExit(5000));
                Assert.Empty(Global.TIMELINEPROCESS);
            }
            finally
            {
                // Kills whichever process is still running if an assertion failed first.
                foreach (var p in new[] { sleeper, timeline }) if (!p.HasExited) p.Kill();
            }

            // An unknown service reports version 0.0.0.0.
            Assert.Equal("0.0.0.0", Util.Services.GetServiceVersion("NoSuchServiceJ47"));
            Assert.Null(Util.Services.GetExecutablePathForService("NoSuchServiceJ47", RegistryView.Registry64, false));
            // With the last flag false, an unknown service gives null; with it true, the call
            // throws ArgumentException naming serviceName.
            Assert.Equal("serviceName", Assert.Throws<ArgumentException>(() => Util.Services.GetExecutablePathForService("NoSuchServiceJ47", RegistryView.Registry32, true)).ParamName);

            // Mono keeps the registry in files: an unquoted image path with arguments gives the program alone
            string name = "J47_" + Guid.NewGuid().ToString("N"), key = @"SYSTEM\CurrentControlSet\Services\" + name;
            // The image path is unquoted and contains both spaces and arguments.
            using (var service = Registry.LocalMachine.CreateSubKey(key)) service.SetValue("ImagePath", @"C:\Program Files\VideoBank\svc.exe -k net");
            try { Assert.Equal(@"C:\Program Files\VideoBank\svc.exe", Util.Services.GetExecutablePathForService(name, RegistryView.Registry32, true)); }
            finally { Registry.LocalMachine.DeleteSubKeyTree(key); }
        }

        [Fact]
        public void J49_Multicast()
        {
            int port;
            // Takes a free port from a probe socket that is disposed before the receiver binds the
            // port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            // The receiver binds loopback; the sender has no local address and sends to loopback
            // on the same port.
            var receiver = new CoTMulticast { iPort = port, IPLocal = IPAddress.Loopback, IPRemote = IPAddress.Loopback };
            var sender = new CoTMulticast { iPort = port, IPRemote = IPAddress.Loopback };
            var got = new BlockingCollection<byte[]>();
            receiver.OnDataRecieved += got.Add;
            // Init(false) succeeds and leaves bMulticastListner false.
            Assert.True(receiver.Init(false));
            Assert.False(receiver.bMulticastListner);

            // 16 GUID bytes followed by an ASCII payload, so the message differs on every run.
            var message = Guid.NewGuid().ToByteArray().Concat(System.Text.Encoding.ASCII.GetBytes("<event/>")).ToArray();
            Assert.True(sender.SendData(message));
            // TryTake waits up to five seconds for the handler to add the bytes.
            Assert.True(got.TryTake(out var bytes, 5000));
            Assert.Equal(message, bytes);
            using (var udp = new UdpClient())
                udp.Send(new byte[0], 0, new IPEndPoint(IPAddress.Loopback, port)); // an empty datagram: reception goes on
            // A second message still arrives after the empty datagram.
            Assert.True(sender.SendData(message));
            Assert.True(got.TryTake(out bytes, 5000));

            // ShutDown clears the sender's oBroad and frees the receiver's port, as the bind that
            // follows shows.
            sender.ShutDown();
            receiver.ShutDown();
            Assert.Null(sender.oBroad);
            using (new UdpClient(new IPEndPoint(IPAddress.Loopback, port))) { } // the receiver's port is free again

            var idle = new CoTMulticast { iPort = port, IPLocal = IPAddress.Loopback }; // a receiver that got no datagram
            // Shutting down a receiver that never received anything must free the port as well.
            Assert.True(idle.Init(false));
            idle.ShutDown();
            using (new UdpClient(new IPEndPoint(IPAddress.Loopback, port))) { }
        }

        [Fact]
        public void J50_MessageQueues()
        {
            // Both queue paths end in vb_player: a direct TCP format name for an IP, and a private
            // path on the local machine.
            Assert.Equal(@"FormatName:Direct=TCP:127.0.0.1\Private$\vb_player", MSMQManager.CreateQueueByIP("127.0.0.1"));
            Assert.Equal(@".\Private$\vb_player", MSMQManager.CreateQueueByLocal());
            // Mono's access-control entries throw NotImplementedException: the code turns it into false
            Assert.False(MSMQManager.EnsureQueueExists(MSMQManager.CreateQueueByIP("127.0.0.1")));
            Assert.False(MSMQManager.EnsureQueueExists(MSMQManager.CreateQueueByLocal()));
        }

        /// <summary>
        /// Records, in order, which of EndEdit and CancelEdit the binding source calls on the item.
        /// </summary>
        class Edited : IEditableObject
        {
            public string Calls = "";
            public void BeginEdit() { }
            public void EndEdit() => Calls += "End;";
            public void CancelEdit() => Calls += "Cancel;";
        }

        // Shows a box through the library and closes it from the box's own message loop; Mono's box keeps text and icon in fields.
        static string Shown(Action show)
        {
            string seen = null;
            // A WinForms timer ticks on the UI thread inside the box's modal loop, so it can find
            // and close the box while show() is blocked.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Finds the box by its caption; until the box is open, each tick returns.
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "System Message");
                    if (box == null) return;
                    timer.Stop();
                    // Reads the non-public fields by name; ToString turns the icon value into a
                    // name such as "Information".
                    string Field(string name) => box.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box).ToString();
                    seen = Field("msgbox_text") + "|" + Field("alert_type");
                    box.Close();
                };
                timer.Start();
                // show() returns once the box is closed, and seen then holds text|type.
                show();
            }
            return seen;
        }

        [Fact]
        public void J51_WindowsFormsHelpers()
        {
            using (var panel = new Panel())
            using (var control = new UserControl())
            {
                panel.Controls.Add(new Label());
                // BindControl replaces the panel's controls with this one and docks it to fill, so
                // the label is gone.
                Util.Win_Form.BindControl(panel, control);
                Assert.Same(control, Assert.Single(panel.Controls.Cast<Control>()));
                Assert.Equal(DockStyle.Fill, control.Dock);
            }

            var item = new Edited();
            var source = new BindingSource { DataSource = new List<Edited> { item } };
            // With both flags false, the item gets EndEdit only.
            Util.Win_Form.UnbindBindingSource(source, false, false);
            Assert.Equal("End;", item.Calls);
            // With both flags true, CancelEdit follows and the data source is cleared.
            Util.Win_Form.UnbindBindingSource(source, true, true);
            Assert.Equal("End;Cancel;", item.Calls);
            Assert.Null(source.DataSource);

            // Each helper shows a "System Message" box with its own icon type.
            Assert.Equal("saved|Information", Shown(() => Util.Win_Form.SuccessfullMessage("saved")));
            Assert.Equal("failed|Error", Shown(() => Util.Win_Form.ErrorMessage("failed")));
            Assert.Equal("careful|Warning", Shown(() => Util.Win_Form.ExclamationMessage("careful")));

            object sender = null;
            // TriggerHandler passes its first argument as sender; a null handler is ignored.
            Util.Events.TriggerHandler("J51", (s, e) => sender = s);
            Util.Events.TriggerHandler("J51", null);
            Assert.Equal("J51", sender);
        }
    }
}
