/*
 * Tests the log viewer queries, the listeners that receive log messages, and the text and NLog
 * loggers, all against the configuration database. Each database test builds its own Site, which
 * inserts server, class, component and system rows with unique names. It then inserts syslogger
 * rows through Site.Log and compares the ids the library returns, in order. Listener tests start a
 * listener on a background thread and poll until it has bound its port or acted. They then send
 * datagrams or TCP data over loopback, and call Terminate before joining the thread. TraceToNLog
 * briefly unlocks the read-only app settings to set IS_DEBUG, and captures in memory what the
 * trace calls hand to NLog.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using MatrixController.DataAccess;
using MatrixController.Library.CommonLibrary;
using MatrixController.Library.Schema;
using MatrixController.Library.SysLogger;
using MatrixController.Library.VBDCS;
using NLog.Targets;
using Xunit;

namespace MatrixController.Library.Tests
{
    public class LogJobTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so Database.UseConfig runs before every test
        /// and before any query that test makes.
        /// </summary>
        public LogJobTests()
        {
            Database.UseConfig();
        }

        /// <summary>
        /// Runs an INSERT into the named dbo table and returns the new row's id, read back through
        /// RETURNING lastval()::int; the args fill the {0}, {1} placeholders as query parameters.
        /// The table and column text is concatenated, so callers pass only literal SQL. None of
        /// these tests deletes rows, which is why every name they insert is made unique.
        /// </summary>
        static int Insert(string sql, params object[] args)
        {
            using (var ctx = new VBDCS_CONFIGEntities(Global.GETCONNECTION_STRING))
                return ctx.ExecuteStoreQuery<int>("INSERT INTO dbo." + sql + " RETURNING lastval()::int", args).First();
        }

        /// <summary>
        /// Appends the first 12 hex digits of a new GUID to the prefix, so "srv" becomes a
        /// 15-character name that no other test or run shares.
        /// </summary>
        static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 12);

        // a server in a system (with an error-log DB) running a component of a new class, and a server in no system
        class Site
        {
            /// <summary>
            /// Service is the class's service name; J20 shows that log rows whose application is
            /// either this name or Class count as the component's messages.
            /// </summary>
            public string Name = Unique("srv"), Class = Unique("cls"), Service = Unique("svc");
            /// <summary>
            /// ErrorLogDB is a random id from 100000 upwards, stored as the system's error-log DB
            /// and used as the source_id of error-log rows. The other ints hold the ids of the rows
            /// that the constructor inserts.
            /// </summary>
            public int Server, Lone, Component, System, ErrorLogDB = new Random().Next(100000, int.MaxValue);

            /// <summary>
            /// Inserts in foreign-key order: both servers, the class, the component on Server, the
            /// system, and finally the link that puts the component into the system. Lone gets no
            /// component, so it belongs to no system.
            /// </summary>
            public Site()
            {
                Server = Insert("servername (servername, server_isdeleted) VALUES ({0}, false)", Name);
                Lone = Insert("servername (servername, server_isdeleted) VALUES ({0}, false)", Unique("srv"));
                int cls = Insert("componentclass (componentclassname, componentservicename) VALUES ({0}, {1})", Class, Service);
                Component = Insert("component (componentclassid, servernameid) VALUES ({0}, {1})", cls, Server);
                System = Insert("system (system_name, system_errorlogdb, system_isdeleted) VALUES ({0}, {1}, false)", Name, ErrorLogDB);
                Insert("systemcomponent (system_id, componentid) VALUES ({0}, {1})", System, Component);
            }

            /// <summary>
            /// Inserts one syslogger row with a unique message and returns its id. A source id sets
            /// the machine name to "DB1", as the error-log DB's rows carry it; without one, the
            /// machine name stays null. The date defaults to now and read to false, and read: null
            /// leaves syslogger_markread null.
            /// </summary>
            public int Log(int? server, string type, string app, DateTime? date = null, bool? read = false, int? source = null) =>
                Insert("syslogger (servernameid, servername, source_id, syslogger_type, syslogger_application, syslogger_message, syslogger_crdate, " +
                    "syslogger_markread) VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})", server, source == null ? null : "DB1", source, type, app, Unique("msg"), date ?? DateTime.Now, read);

            /// <summary>
            /// A single checked filter entry for this site's server, whose class names are the
            /// given ones plus this site's class, so results are narrowed to rows this test wrote.
            /// </summary>
            public List<FilterApplication> Filter(params string[] classes) =>
                new List<FilterApplication> { new FilterApplication { Server_ID = Server, Is_Checked = true, ComponentClassNames = classes.Concat(new[] { Class }).ToList() } };

            // the dashboard's manual mode on this server and class (and the given ones), no date filter, newest page
            public int[] Manual(Dictionary<string, bool> levels, SystemObject.SystemObject system = null, params string[] classes) =>
                Ids(LogViewerList.GetLogViewerListAllManualMode(system, levels, DateTime.MinValue, DateTime.MinValue, Filter(classes), false, -1, 10));
        }

        /// <summary>
        /// Maps each of the six levels the viewer filters on to whether it was chosen; Levels()
        /// with no arguments turns every level off.
        /// </summary>
        static Dictionary<string, bool> Levels(params string[] chosen) =>
            new[] { "DEBUG", "ERROR", "FATAL", "INFO", "WARN", "TRACE" }.ToDictionary(l => l, l => chosen.Contains(l));

        /// <summary>
        /// Reduces a result to its syslogger ids in the order returned, so each assertion checks
        /// both which rows come back and their order.
        /// </summary>
        static int[] Ids(IEnumerable<LogViewerInfo> list) => list.Select(l => l.SysLogger_Id).ToArray();

        /// <summary>
        /// Inserts DEBUG, ERROR and INFO rows for the site's class, plus an ERROR row under another
        /// application. It then checks the single-row lookup, manual and auto mode, and the
        /// unread-error list.
        /// </summary>
        [Fact]
        public void J19_LogViewer()
        {
            var site = new Site();
            int debug = site.Log(site.Server, "DEBUG", site.Class), error = site.Log(site.Server, "ERROR", site.Class);
            site.Log(site.Server, "INFO", site.Class);
            site.Log(site.Server, "ERROR", Unique("app"));

            var l = LogViewerList.GetLogViewerById(error).Single();
            // The lookup fills the machine name from the server row and the application from the
            // row itself, and reports the false markread as false.
            Assert.Equal(new object[] { "ERROR", site.Name, site.Class, false }, new object[] { l.Type, l.MachineName, l.Application, l.MarkRead });

            var levels = Levels("DEBUG", "ERROR");
            // With DEBUG and ERROR chosen, the INFO row drops out by level and the foreign
            // application's row by the class filter. The later insert, error, comes first.
            Assert.Equal(new[] { error, debug }, site.Manual(levels));
            // Passing error's id and 1 in place of -1 and 10 returns only debug, the row that
            // follows error in this order.
            Assert.Equal(new[] { debug }, Ids(LogViewerList.GetLogViewerListAllManualMode(null, levels, DateTime.MinValue, DateTime.MinValue, site.Filter(), false, error, 1)));
            // Auto mode with a false flag and a MinValue date returns the same two rows in the
            // same order.
            Assert.Equal(new[] { error, debug }, Ids(LogViewerList.GetLogViewerListAllAutoMode(null, levels, site.Filter(), false, DateTime.MinValue)));
            // With the flag true and a date five minutes ahead, no row qualifies, since every row
            // was stamped before that date.
            Assert.Empty(LogViewerList.GetLogViewerListAllAutoMode(null, levels, site.Filter(), true, DateTime.Now.AddMinutes(5)));

            // The unread ERROR row, on a server inside a system, is listed with that system's id.
            Assert.Equal(site.System, LogViewerList.GetLogViewerListErrorDetectedMarkAsUnreadLinkWithSystem().Single(l => l.SysLogger_Id == error).System_ID);
        }

        /// <summary>
        /// Every level is false, so nothing comes back even though a matching ERROR row exists.
        /// </summary>
        [Fact]
        public void LogViewer_NoLevelChosen_ReturnsEmpty()
        {
            var site = new Site();
            site.Log(site.Server, "ERROR", site.Class);
            Assert.Empty(site.Manual(Levels()));
        }

        [Fact]
        public void LogViewer_DateFilterOnAndOff()
        {
            var site = new Site();
            // Two WARN rows: one stamped now and one ten days old.
            int today = site.Log(site.Server, "WARN", site.Class), old = site.Log(site.Server, "WARN", site.Class, DateTime.Now.AddDays(-10));
            // off: the last days only; on: the chosen range
            Assert.Equal(new[] { today }, site.Manual(Levels("WARN")));
            // With the date filter on, the window from 11 to 9 days back holds only the
            // ten-day-old row and leaves out today's.
            var list = LogViewerList.GetLogViewerListAllManualMode(null, Levels("WARN"), DateTime.Now.AddDays(-11), DateTime.Now.AddDays(-9), site.Filter(), true, -1, 10);
            Assert.Equal(new[] { old }, Ids(list));
        }

        [Fact]
        public void LogViewer_ErrorLogApplicationAddsRowsOfTheSystemErrorLogDB()
        {
            var site = new Site();
            // errorLog has no server, the application "sqlserver" and the system's ErrorLogDB as
            // source, so neither the server filter nor the class filter can match it directly.
            int app = site.Log(site.Server, "ERROR", site.Class), errorLog = site.Log(null, "ERROR", "sqlserver", source: site.ErrorLogDB);
            var system = SystemObject.SystemObject.GetSystemObject(site.System);
            // Passing the system together with the "Error Log" class name adds that system's
            // error-log rows. errorLog was inserted after app, so it comes first.
            Assert.Equal(new[] { errorLog, app }, site.Manual(Levels("ERROR"), system, "Error Log"));
            // Without "Error Log", the same system returns only the application's row.
            Assert.Equal(new[] { app }, site.Manual(Levels("ERROR"), system));
        }

        [Fact]
        public void Notification_KeepsOnlyUnreadErrorsOfServersInASystem()
        {
            var site = new Site();
            // Only unread rows count: markread false or null. The read row, the row of Lone (a
            // server in no system) and the WARN row must all be left out.
            int unread = site.Log(site.Server, "ERROR", site.Class), neverMarked = site.Log(site.Server, "ERROR", site.Class, read: null);
            site.Log(site.Server, "ERROR", site.Class, read: true);
            site.Log(site.Lone, "ERROR", site.Class);
            site.Log(site.Server, "WARN", site.Class);
            var ids = Ids(LogViewerList.GetLogViewerListErrorDetectedMarkAsUnreadLinkWithSystem());
            // The list holds rows of every test. Ids are assigned in increasing order, so the ids
            // from unread on cover this test's rows, and newest first puts neverMarked before
            // unread.
            Assert.Equal(new[] { neverMarked, unread }, ids.Where(id => id >= unread));
        }

        [Fact]
        public void J20_MessageLogOfAComponent()
        {
            var site = new Site();
            // A row belongs to the component when its server matches and its application is the
            // component's class name or service name. The foreign application's row and Lone's row
            // are left out.
            int byClass = site.Log(site.Server, "INFO", site.Class), byService = site.Log(site.Server, "ERROR", site.Service);
            site.Log(site.Server, "INFO", Unique("app"));
            site.Log(site.Lone, "INFO", site.Class);
            var list = LogViewerDisplayList.GetLogViewerDisplayListAll(site.Component);
            Assert.Equal(new[] { byService, byClass }, list.Select(l => l.SysLogger_Id));
            // Every row carries the component's server name as its machine name.
            Assert.All(list, l => Assert.Equal(site.Name, l.MachineName));
        }

        /// <summary>
        /// Binds to port 0 on loopback so the OS picks an unused port, reads the port back, then
        /// closes the socket so the test can bind it.
        /// </summary>
        static int FreePort(SocketType type, ProtocolType protocol)
        {
            using (var s = new Socket(AddressFamily.InterNetwork, type, protocol))
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)s.LocalEndPoint).Port;
            }
        }

        // a listener runs on a thread of its own, as in a service
        static Thread Run(ThreadStart start)
        {
            // A background thread, so a listener that never stops does not keep the test process
            // alive.
            var thread = new Thread(start) { IsBackground = true };
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart, for about ten seconds in all. It then asserts the
        /// condition once more, so a timeout fails the test instead of passing silently.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        // as NLog's log4j layout writes it
        static string Event(string machine, string message) =>
            "<log4j:event logger=\"Director\" level=\"ERROR\" timestamp=\"1700000000000\"><log4j:message>" + message + "</log4j:message><log4j:properties>" +
            "<log4j:data name=\"log4japp\" value=\"Director\" /><log4j:data name=\"log4jmachinename\" value=\"" + machine + "\" /></log4j:properties></log4j:event>";

        /// <summary>
        /// Loads the stored rows with this exact message; messages are unique, so the count shows
        /// whether the listener wrote the event.
        /// </summary>
        static List<DataAccess.SysLogger> Stored(string message)
        {
            using (var ctx = new VBDCS_CONFIGEntities(Global.GETCONNECTION_STRING))
                return ctx.SysLoggers.Where(l => l.SysLogger_Message == message).ToList();
        }

        /// <summary>
        /// Sends two log4j events to the listener: one from a machine that no server row names, and
        /// one from the site's server name in upper case.
        /// </summary>
        [Fact]
        public void J21_NLogReceiver()
        {
            var site = new Site();
            int port = FreePort(SocketType.Dgram, ProtocolType.Udp);
            // The listener writes into the database this connection string names, and listens on
            // the chosen UDP port.
            var listener = new NLogListener(Global.GETCONNECTION_STRING, port);
            var thread = Run(listener.Start);
            // Waits until the kernel's UDP table lists the port, written as four uppercase hex
            // digits after a colon; port 5000, for example, appears as ":1388 ". Reading /proc
            // ties this wait to Linux.
            WaitFor(() => File.ReadAllText("/proc/net/udp").Contains(":" + port.ToString("X4") + " "));

            string unknown = Unique("msg"), known = Unique("msg");
            // Each datagram carries one event; ASCII gives one byte per character, so e.Length is
            // the byte count.
            using (var udp = new UdpClient())
                foreach (var e in new[] { Event(Unique("nohost"), unknown), Event(site.Name.ToUpper(), known) })
                    udp.Send(Encoding.ASCII.GetBytes(e), e.Length, new IPEndPoint(IPAddress.Loopback, port));

            WaitFor(() => Stored(known).Count == 1);
            var row = Stored(known).Single();
            // The stored row links to the server whose name matches regardless of case, keeps the
            // event's level, and takes its application from log4japp.
            Assert.Equal(new object[] { site.Server, "ERROR", "Director" }, new object[] { row.ServerNameID, row.SysLogger_Type, row.SysLogger_Application });
            // An event whose machine matches no server is not stored.
            Assert.Empty(Stored(unknown));

            // Terminate must end the listener's loop, so that the thread finishes within five
            // seconds.
            listener.Terminate();
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void J21_UdpListenerWaitsForABusyPort()
        {
            int port = FreePort(SocketType.Dgram, ProtocolType.Udp);
            var listener = new AsyncUDPSocketListener(port);
            var received = new List<string>();
            // The handler runs on the listener's thread and receives the text as sender, so the
            // list is locked on every access.
            listener.Event_ReceivedData += (sender, e) => { lock (received) received.Add((string)sender); };
            Thread thread = null;
            string[] traces;
            using (var holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                holder.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false); // another program holds the port for a while
                holder.Bind(new IPEndPoint(IPAddress.Any, port));
                // Starts the listener while holder still binds the port, capturing traces for 1.5
                // seconds so its failed attempts are recorded; leaving the using block frees the
                // port.
                traces = TraceToNLog(true, () => { thread = Run(listener.StartListening); Thread.Sleep(1500); });
            }
            Assert.InRange(traces.Count(t => t.StartsWith("Trace|StartListening ErrorMessage")), 1, 3); // it waits between attempts
            // Once holder is closed, a later attempt by the listener binds the port.
            WaitFor(() => File.ReadAllText("/proc/net/udp").Contains(":" + port.ToString("X4") + " "));
            using (var udp = new UdpClient())
                udp.Send(new byte[] { 65 }, 1, new IPEndPoint(IPAddress.Loopback, port));
            // The single byte sent arrives as the text "A".
            WaitFor(() => { lock (received) return received.Contains("A"); });
            listener.Terminate();
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void J21_TcpListenerReleasesItsSockets()
        {
            int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
            var listener = new AsyncTCPSocketListener(IPAddress.Loopback, port);
            var thread = Run(listener.StartListening);
            TcpClient client = null;
            // Retries the connection until the listener accepts, with a new TcpClient on each
            // attempt.
            WaitFor(() => { try { client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } });
            using (client)
            {
                client.Client.Shutdown(SocketShutdown.Send); // the client is done: the listener closes its side
                client.Client.ReceiveTimeout = 5000;
                // Receive returns 0 only when the listener has closed its side; the five-second
                // timeout makes a missing close throw instead of hanging.
                Assert.Equal(0, client.Client.Receive(new byte[1]));
            }
            listener.Terminate(); // while it waits for the next connection
            Assert.True(thread.Join(5000));
            // Binding the same port succeeds only if the listener has closed its listening socket.
            using (var again = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                again.Bind(new IPEndPoint(IPAddress.Loopback, port)); // the port is free again

            // busy keeps a port in the listening state, so a second listener cannot bind it.
            var busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            int taken = ((IPEndPoint)busy.LocalEndpoint).Port;
            try
            {
                // StartListening runs on the test thread here, so the test needs it to return
                // after the failed bind; the trace names the port.
                var traces = TraceToNLog(true, new AsyncTCPSocketListener(IPAddress.Loopback, taken).StartListening);
                Assert.Contains(traces, t => t.StartsWith("Trace|AsyncTCPSocketListener Port " + taken + ": ErrorMessage"));
            }
            finally { busy.Stop(); }
        }

        [Fact]
        public void TcpListener_RaisesDataOnceTheEventIsComplete()
        {
            // The event must not be raised until a whole event has arrived, even when it reaches
            // the listener in two writes.
            int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
            var listener = new AsyncTCPSocketListener(IPAddress.Loopback, port);
            var received = new List<string>();
            listener.Event_ReceivedData += (sender, e) => { lock (received) received.Add((string)sender); };
            Run(listener.StartListening);

            TcpClient client = null;
            WaitFor(() => { try { client = new TcpClient(); client.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } });
            byte[] data = Encoding.ASCII.GetBytes(Event("host", "first"));
            using (client)
            using (var stream = client.GetStream())
            {
                // The first 40 bytes end inside the opening element, so nothing may be raised
                // within 300 ms.
                stream.Write(data, 0, 40);
                Thread.Sleep(300);
                lock (received) Assert.Empty(received);
                stream.Write(data, 40, data.Length - 40);
                WaitFor(() => { lock (received) return received.Count == 1; });
                // The text raised equals the whole event, with both writes joined.
                Assert.Equal(Event("host", "first"), received[0]);
            }
        }

        [Fact]
        public void J22_TextLogging()
        {
            // day is today's date as eight digits, yyyyMMdd, the form the daily file names use.
            string previous = Global.LOG_PATH, dir = Path.Combine(Path.GetTempPath(), Unique("logs")), day = DateTime.Now.ToString("yyyyMMdd");
            Func<string, string[]> read = name => File.ReadAllLines(Path.Combine(dir, name));
            try
            {
                // Points the loggers at a fresh temp directory; the finally block restores the
                // previous path, so other tests keep theirs.
                Global.LOG_PATH = dir;
                TextLogger.Trace("J22_", "traced");
                TextLogger.Error("failed");
                VBDCSLogger.ERROR("dcs failed");
                // Two separate Logger instances on the same file both append, one line each, in
                // call order.
                new Logger(Path.Combine(dir, "plain.log")).Write("one");
                new Logger(Path.Combine(dir, "plain.log")).Write("two");

                Assert.Equal(new[] { "one", "two" }, read("plain.log"));
                // The trace file name is the prefix passed to Trace, then the day, then
                // _trace.log.
                Assert.Matches(@"^\[TRACE\]\[\d\d:\d\d:\d\d.*\] traced$", read("J22_" + day + "_trace.log").Single());
                var errors = read(day + "_err.log");
                // TextLogger.Error and VBDCSLogger.ERROR write to the same daily error file, in
                // call order.
                Assert.True(errors.Length == 2 && errors.All(e => e.StartsWith("[ERROR][")) && errors[1].EndsWith("] dcs failed"));
                // With IS_DEBUG true, both trace calls also reach NLog at the Trace level.
                Assert.Equal(new[] { "Trace|traced", "Trace|dcs traced" }, TraceToNLog(isDebug: true));
            }
            finally
            {
                Global.LOG_PATH = previous;
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Trace_GoesToNLogOnlyInDebug()
        {
            // With IS_DEBUG false, the same two trace calls hand nothing to NLog.
            Assert.Empty(TraceToNLog(isDebug: false));
        }

        // what the trace calls hand to NLog while the host's IS_DEBUG setting has the given value
        static string[] TraceToNLog(bool isDebug, ThreadStart traced = null)
        {
            var settings = ConfigurationManager.AppSettings;
            // AppSettings is read-only at run time; its non-public IsReadOnly flag, declared on
            // NameObjectCollectionBase, is cleared so IS_DEBUG can change, and set again in
            // finally.
            var readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);
            string previous = settings["IS_DEBUG"];
            // Each captured log reads level|message, for example "Trace|traced".
            var memory = new MemoryTarget { Layout = "${level}|${message}" };
            readOnly.SetValue(settings, false);
            try
            {
                settings["IS_DEBUG"] = isDebug.ToString();
                // Replaces NLog's configuration, so every event from Trace upward goes to the
                // memory target alone.
                NLog.Config.SimpleConfigurator.ConfigureForTargetLogging(memory, NLog.LogLevel.Trace);
                // When an action is given, it replaces the two default trace calls.
                if (traced != null)
                    traced();
                else
                {
                    TextLogger.Trace("traced");
                    VBDCSLogger.TRACE("dcs traced");
                }
                return memory.Logs.ToArray();
            }
            finally
            {
                settings["IS_DEBUG"] = previous;
                readOnly.SetValue(settings, true);
                // Clearing the configuration detaches the memory target, so later logging does not
                // reach it.
                NLog.LogManager.Configuration = null;
            }
        }
    }
}
