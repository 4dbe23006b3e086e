/*
 * Runs the VBMaster jobs against a live VBMaster database. Each test inserts its own rows with raw
 * SQL through small helpers, calls the library code under test, then reads the tables back. Many
 * checks join several values into one space-separated string with J, so a single assertion covers
 * them. Numbers from N keep names and ids distinct across tests and runs. The cfg dictionary hands
 * the VBMaster connection string to the VBDCS calls, while GoneCfg and MissingVBMaster point at an
 * absent database for the failure paths. Tests that build a system in the config database
 * soft-delete its servers afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using MatrixController.DataAccess;
using MatrixController.Library.BRALANIX;
using MatrixController.Library.Enums;
using MatrixController.Library.VBDCS;
using MatrixController.Library.VBDCS.Schema;
using MatrixController.Library.VBMaster;
using VBDCS_Common_Library;
using Xunit;
using F = MatrixController.Library.VBDCS.VBDCSFactory;
using ServiceType = MatrixController.Library.Enums.ServiceType;

namespace MatrixController.Library.Tests
{

    /// <summary>The VBMaster jobs J26-J41, on rows each test makes in the VBMaster database</summary>
    public class VBMasterJobTests
    {
        /// <summary>
        /// Start of the unique numbers, shared by all tests of the class: Next(1, 100000) gives 1
        /// to 99999, times 100 gives 100 to 9,999,900. This makes it unlikely that two runs on the
        /// same database reuse a name.
        /// </summary>
        static int next = new Random().Next(1, 100000) * 100;
        const ServiceType D = ServiceType.Director;
        /// <summary>
        /// Field initializers run before the constructor body, so VBMaster is selected before
        /// UseConfig on every new instance.
        /// </summary>
        readonly DBSchema db = Database.UseVBMaster();
        readonly Dictionary<string, string> cfg;

        public VBMasterJobTests()
        {
            Database.UseConfig();
            // The VBDCS calls find the VBMaster database through the "VBMaster" key of this
            // dictionary.
            cfg = new Dictionary<string, string> { { "VBMaster", db.GetConnectionString() } };
        }

        /// <summary>
        /// Pre-increment, so the first value handed out is one above the start, e.g. 101 when next
        /// starts at 100.
        /// </summary>
        static int N() => ++next;
        /// <summary>
        /// Joins the values' string forms with spaces, e.g. J(3, "a", true) gives "3 a True".
        /// </summary>
        static string J(params object[] v) => string.Join(" ", v);
        /// <summary>
        /// Fills server, database name, user and password into the DCS_TESTEntities connection
        /// string template and opens a new context; callers dispose it.
        /// </summary>
        static DCS_TESTEntities Ctx()
        {
            var v = Database.UseVBMaster();
            return new DCS_TESTEntities(string.Format(Global.GetConnectionString("DCS_TESTEntities"), v.Server, v.DBName, v.Username, v.Password));
        }
        /// <summary>
        /// ToArray reads every row while the context is still open, before the using disposes it.
        /// </summary>
        static T[] Q<T>(string sql, params object[] p) { using (var c = Ctx()) return c.ExecuteStoreQuery<T>(sql, p).ToArray(); }
        /// <summary>
        /// Single throws unless exactly one row returns, so every INSERT ... RETURNING helper built
        /// on it also checks that one row was inserted.
        /// </summary>
        static T One<T>(string sql, params object[] p) => Q<T>(sql, p).Single();
        static void Exec(string sql, params object[] p) { using (var c = Ctx()) c.ExecuteStoreCommand(sql, p); }
        /// <summary>
        /// Same shape as cfg, but its VBMaster key names a database that does not exist.
        /// </summary>
        static Dictionary<string, string> GoneCfg() => new Dictionary<string, string> { { "VBMaster", Database.MissingVBMaster().GetConnectionString() } };
        /// <summary>
        /// Local time h hours from now, in the text form the inserts use; e.g. At(-1) is one hour
        /// ago.
        /// </summary>
        static string At(int h) => DateTime.Now.AddHours(h).ToString("yyyy-MM-dd HH:mm:ss");

        // an encode profile of the channel, recording from hours - 48 to hours from now
        static int Profile(int ch, string source = "", int hours = 24) => One<int>("INSERT INTO dbo.encodeprofile (channel, filename, path, alternativestreamurl, dataip1, dataport1, mmsaddress, mmsport, " +
            "scheduledstartcr, scheduledendcr, setting5val, setting10val, streamstatus) VALUES ({0}, 'B' || {0}, '/a', '239.0.0.1:5000', 'i', 6, 'm', 8, {1}, {2}, '1.257', {3}, 'Streaming') RETURNING id", ch, At(hours - 48), At(hours), source);
        /// <summary>
        /// A processed value of -1 becomes NULL through NULLIF, so Edit(2, -1) stores an edit at
        /// position 2 with no processed value.
        /// </summary>
        static int Edit(int position, int processed) => One<int>("INSERT INTO dbo.telemetrystreamsearch_edits (edlposition, processed) VALUES ({0}, NULLIF({1}, -1)) RETURNING id", position, processed);
        /// <summary>
        /// Returns the new camera's sourceid, which Profile takes as a source string.
        /// </summary>
        static int Camera(string source) => One<int>("INSERT INTO dbo.camerastreamsource (streamsource) VALUES ({0}) RETURNING sourceid", source);
        /// <summary>
        /// In one statement, inserts a VLC restreamer profile on port 9 and an active logger client
        /// that uses it with the given encode profile; returns the client id.
        /// </summary>
        static int Logger(int profile) => One<int>("WITH r AS (INSERT INTO dbo.restreamerprofile (name, port) VALUES ('VLC', '9') RETURNING id) " +
            "INSERT INTO dbo.virtualloggerclient (machineip, isactive, encodeprofile_id, restreamerprofile_id) SELECT 'ip', true, {0}, id FROM r RETURNING id", profile);
        /// <summary>
        /// Replaces all web roots with three formats. The PRODUCT folder path ends in a newline and
        /// the ARCHIVE one in a backslash. J33 shows ProductionFolderFormatCommand returning the
        /// PRODUCT path without the newline.
        /// </summary>
        static void WebRoots() => Exec("DELETE FROM dbo.webroots; INSERT INTO dbo.webroots (webformat, webroot, folderpath) VALUES ('DEFAULT', 'http://d', '/d'), ('PRODUCT', 'http://p', {0}), ('ARCHIVE', 'http://a', '/a\\')", "/p" + Environment.NewLine);
        /// <summary>
        /// Leaves only the edits a test inserts afterwards, so GetTelemetryStreamSearchEditByOne
        /// picks among them alone.
        /// </summary>
        static void ClearEdits() => Exec("DELETE FROM dbo.telemetrystreamsearch_edits");
        // a job on a VBMaster database that is not there fails with the connection error
        static void Fails(Action job) => Assert.Throws<System.Data.EntityException>(job);

        // a new server with one installed component per service type in a new system, whose Director holds the settings; returns the system id
        static int MakeSystem(string ip, string name, Dictionary<string, string> settings, params ServiceType[] types)
        {
            // Each setting becomes an appSettings entry whose value is HTML-encoded, so quotes or
            // ampersands in connection strings keep the XML well formed.
            string xml = "<configuration><appSettings>" + string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{WebUtility.HtmlEncode(s.Value)}\" />")) + "</appSettings></configuration>";
            // One statement chains the inserts: a server, a system, one component class per
            // requested type, one installed component per class on that server, and one system
            // link per component. Only a class of service type 0 gets the XML; the others get
            // NULL. Every returned row carries the same system id, so First is enough.
            using (var c = new VBDCS_CONFIGEntities(Global.GETCONNECTION_STRING))
                return c.ExecuteStoreQuery<int>("WITH s AS (INSERT INTO dbo.servername (servername, serverprimaryipaddress, serveruserpw, server_isdeleted) VALUES ({0}, {1}, {2}, false) RETURNING servernameid), " +
                    "y AS (INSERT INTO dbo.system (system_name, system_errorlogdb) VALUES ({0}, 1) RETURNING system_id), c AS (INSERT INTO dbo.componentclass (componentclassname, componentservicetype) " +
                    "SELECT {0}, t FROM (VALUES (" + string.Join("), (", types.Select(t => (int)t)) + ")) v(t) RETURNING *), d AS (INSERT INTO dbo.component (componentclassid, servernameid, component_configuration, " +
                    "component_isinstalled) SELECT componentclassid, servernameid, CASE componentservicetype WHEN 0 THEN {3} END, true FROM c, s RETURNING componentid) " +
                    "INSERT INTO dbo.systemcomponent (system_id, componentid) SELECT system_id, componentid FROM y, d RETURNING system_id",
                    name, ip, App_Util.CypherUtility.Encrypt<System.Security.Cryptography.TripleDESCryptoServiceProvider>("pw", Global.SALT, Global.SALT), xml).First();
        }
        /// <summary>
        /// Marks servers as deleted by IP instead of removing rows, so the library stops finding
        /// them.
        /// </summary>
        static void DeleteServers(string ip) => Database.ExecuteConfig("UPDATE dbo.servername SET server_isdeleted = true WHERE serverprimaryipaddress = {0}", ip);

        // the settings of a Director configuration, as ComponentsCommand.GenerateConfiguration writes them
        Dictionary<string, string> Services(string server, params ServiceType[] types)
        {
            // Copies cfg so the VBMaster key carries over, then adds the service count and the
            // channels per restream and telemetry service that J39 splits up.
            var s = new Dictionary<string, string>(cfg) { { "TotalNumberOfServicesInTheSystem", types.Length + "" }, { "NumberOfChannelsPerRestreamService", "4" }, { "NumberOfChannelsPerTelemetryService", "2" } };
            // Service i gets id i, its type as a number and the server name, e.g. (Director,
            // DB_Access) give ServiceType_0 = 0's numeric type and ServiceType_1 = DB_Access's.
            for (int i = 0; i < types.Length; i++)
            {
                s["ServiceUniqueSystemID_" + i] = i + "";
                s["ServiceType_" + i] = (int)types[i] + "";
                s["ServiceServerName_" + i] = server;
            }
            return s;
        }

        // this machine becomes the only server, holding the Director of a new system
        Dictionary<string, string> LocalDirector()
        {
            var s = Services(Dns.GetHostName(), D);
            // The VBMaster entry is replaced by a connection string built from the schema fields.
            s["VBMaster"] = $"Persist Security Info=False;User ID={db.Username};Password={db.Password};Server={db.Server};Database={db.DBName};";
            // Soft-deletes servers on every local IP first, so the one made on the first local IP
            // is the only server matching this machine.
            App_Util.Network.GetLocalListIP().ForEach(DeleteServers);
            MakeSystem(App_Util.Network.GetLocalListIP()[0], Dns.GetHostName(), s, D);
            return s;
        }

        // an ARCHIVE mission of two DATA segments (and a VIDEO row) and a target folder
        static void Bank(string m, string t, string dir) => Exec("INSERT INTO dbo.mainbank (isci, product, client) VALUES ({0} || '_1', {0}, 'ARCHIVE'), ({0} || '_2', {0}, 'ARCHIVE'), ({1}, {1}, 'TARGET FOLDER'); " +
            "INSERT INTO dbo.format (isci, format, fdate, path, filename) VALUES ({0} || '_1', 'DATA', '2020-01-02', {2} || '/m', 'a'), ({0} || '_2', 'DATA', '2020-01-01', {2} || '/m', 'b'), " +
            "({0} || '_2', 'VIDEO', '2019-01-01', NULL, 'c'), ({1}, 'DATA', '2021-01-01', {2} || '/t\\', 'd')", m, t, dir);

        [Fact]
        public void J26_MissionsAndTargetFolders()
        {
            string m = "M" + N(), t = "T" + N();
            Bank(m, t, "/tmp");
            var one = Missions.GetOneMissionByProductName(db, m).Single();
            // The mission starts on 2020-01-01, the earlier DATA date, not the 2019 VIDEO date,
            // and counts 2 segments. The target folder's year comes from its own DATA row.
            Assert.Equal("2020-01-01 2 2021", J(one.Channel_MissionStartDate.Value.ToString("yyyy-MM-dd"), one.Channel_TotalSegments, Missions.GetOneTargetFolerByProductName(db, t).Single().Channel_MissionStartDate.Value.Year));
            Assert.Contains(Missions.GetMissionsAll(db), x => x.Channel_ProductName == m);
            Assert.Contains(Missions.GetTargetFolderAll(db), x => x.Channel_ProductName == t && x.FactoryType == Mission.FactoryTypeEnum.TargetFolder);
        }

        [Fact]
        public void J27_MissionPurge()
        {
            // The expected paths mix separators: dir from GetTempPath, "/m" from the format path,
            // then a backslash before the file name.
            string m = "M" + N(), t = "T" + N(), dir = Path.GetTempPath() + m, a = dir + "/m\\a", b = dir + "/m\\b";
            Bank(m, t, dir);
            Directory.CreateDirectory(dir);
            File.WriteAllText(a, "");   // the code joins PATH and FILENAME with a Windows separator
            // The query lists both DATA files even though only a exists on disk.
            var cmd = MissionCommand.ExecuteFilesQueryCommand(db, AssetEnum.Mission, m);
            Assert.Equal(new[] { a, b }, cmd.DirectoryFiles.OrderBy(f => f));
            // Verification drops the missing file b from the list and writes an audit entry naming
            // it.
            cmd.ExecuteFileVerification();
            Assert.Equal(new[] { a }, cmd.DirectoryFiles);
            Assert.Contains(SysAudit.SysAuditList.GetSysAuditListAll(), x => x.SysAudit_Message.Contains("Unable to locate Asset " + b));
            // Deleting the only listed file also removes the folder that held it.
            cmd.DeleteDirectoryFile();
            Assert.False(Directory.Exists(dir));
            // After DeleteMission(1) the mission still appears, but with zero segments.
            cmd.DeleteMission(1);
            Assert.Equal(0L, Missions.GetOneMissionByProductName(db, m).Single().Channel_TotalSegments);
            cmd = MissionCommand.ExecuteFilesQueryCommand(db, AssetEnum.TargetFolder, t);
            Assert.Equal(new[] { dir + "/t\\d" }, cmd.DirectoryFiles);
            // A target folder, unlike a mission, leaves the list entirely.
            cmd.DeleteMission(1);
            Assert.DoesNotContain(Missions.GetTargetFolderAll(db), x => x.Channel_ProductName == t);
            MissionCommand.CheckConstrains(db);
            // After CheckConstrains, exactly two primary keys exist on tables whose names start
            // with streamlogproducts.
            Assert.Equal(2L, One<long>("SELECT count(*) FROM information_schema.table_constraints WHERE constraint_type = 'PRIMARY KEY' AND table_name LIKE 'streamlogproducts%'"));
            Directory.CreateDirectory(dir + "/s"); // the last file of a folder that holds a subfolder: the folder stays
            File.WriteAllText(a, "");
            // DirectoryFiles can be set directly, so DeleteDirectoryFile works on any given list.
            cmd.DirectoryFiles = new List<string> { a };
            cmd.DeleteDirectoryFile();
            Assert.True(!File.Exists(a) && Directory.Exists(dir + "/s"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void J28_ProcessingProducts()
        {
            int p = N(), old = N(), three = N(), done = N();
            // p and old have far-future product dates so they sort near the top, p first as the
            // later date. Since N increments, the ids rise in the order p, old, three, done.
            Exec("INSERT INTO dbo.processingproducts (processingproductid, productdate) VALUES ({0}, '2091-01-01'), ({1}, '2090-01-01'), ({2}, '2000-01-01'), ({3}, '2000-01-01'); " +
                "INSERT INTO dbo.processingproductsaudit (processingproductid, remarks, crdate) VALUES ({0}, 'Error ID:9-x', '2020-01-01'), ({0}, 'Error ID:4-Bad', '2020-01-02'), ({2}, 'Error ID:3-x', '2020-01-01'), ({3}, 'Done', '2020-01-01')", p, old, three, done);
            var ids = ProcessingProductList.GetProcessingProductListAll(db).Select(i => i.ProcessingProductID).ToList();
            Assert.InRange(ids.IndexOf(p), 0, ids.IndexOf(old) - 1);
            // The list is capped at 2000 rows.
            Assert.True(ids.Count <= 2000);
            foreach (int id in new[] { p, old, three, done })
                ProcessingProductCommand.ReprocessCommand(db, id);
            // Worked result: p and three, the two with an "Error ID" remark, end with processed
            // status 3, while old and done end with 1. The last two values are the audit statuses
            // above 0 for p and three, highest first.
            Assert.Equal("3 1 3 1 3 1", J(Q<int>("(SELECT processedstatus FROM dbo.processingproducts WHERE processingproductid IN ({0}, {1}, {2}, {3}) ORDER BY processingproductid) " +
                "UNION ALL (SELECT status FROM dbo.processingproductsaudit WHERE status > 0 AND processingproductid IN ({0}, {2}) ORDER BY 1 DESC)", p, old, three, done).Cast<object>().ToArray()));
            Assert.ThrowsAny<Exception>(() => ProcessingProductList.GetProcessingProductListAll(Database.MissingVBMaster()));
            Assert.ThrowsAny<Exception>(() => ProcessingProductCommand.ReprocessCommand(Database.MissingVBMaster(), p));
        }

        [Fact]
        public void J29_EncodeProfiles()
        {
            // Four profiles: a plain one on ch, one whose source is a camera row id, one whose
            // recording window ended an hour ago, and one with source "0".
            int ch = N(), p = Profile(ch), cam = Profile(N(), Camera("rtsp://c").ToString()), past = Profile(N(), "", -1), zero = Profile(N(), "0");
            var list = EncodeProfileList.GetEncodeProfileListAll(db);
            var i = list.Single(x => x.EncodeProfileInfo_ID == p);
            Assert.Equal("udp://@239.0.0.1:5000 239.0.0.1 5000 True True rtsp://c", J(i.CompleteStreamURL, i.AlternativeStreamURL_IP, i.AlternativeStreamURL_Port, i.IsRecording, i.IsStreaming, list.Single(x => x.EncodeProfileInfo_ID == cam).CompleteStreamURL));
            var z = list.Single(x => x.EncodeProfileInfo_ID == zero); // source 0: no camera, the profile's own stream
            Assert.Equal("udp://@239.0.0.1:5000 239.0.0.1 5000", J(z.CompleteStreamURL, z.AlternativeStreamURL_IP, z.AlternativeStreamURL_Port));
            // Loaded by channel number; the check after it confirms this resolves to profile p.
            var b = EncodeProfileBase.GetOneEncodeProfileBase(cfg, ch);
            b.EncodeProfileObjectProperty.StreamStatus = false;
            Assert.True(b.EncodeProfileObjectProperty.ID == p && b.Save());
            // Saving StreamStatus false stores the text "Stopped".
            Assert.Equal("Stopped", One<string>("SELECT streamstatus FROM dbo.encodeprofile WHERE id = {0}", p));
            // The profile whose end passed an hour ago is not recording; the live one is.
            Assert.Equal(new[] { true, false }, LkEncodeProfileList.GetLkEncodeProfileListAll(cfg).Where(x => x.ID == p || x.ID == past).Select(x => x.IsRecording));
            Fails(() => EncodeProfileBase.GetOneEncodeProfileBase(GoneCfg(), ch));
        }

        [Fact]
        public void J30_EncodeProfileStatus()
        {
            int p = Profile(N()), q = Profile(N());
            // Each status row as its streaming flag followed by its image flag in text, sorted by
            // that text so the result does not depend on which id is which.
            Func<string> flags = () => J(Q<string>("SELECT encodeprofilestatus_isstreaming || '' || encodeprofilestatus_isimageenable FROM dbo.encodeprofilestatus WHERE encodeprofile_id IN ({0}, {1}) ORDER BY 1", p, q));
            EncodeProfileStatusCommand.ConnectChannelStatus(cfg);
            // Connecting creates one status row per encode profile, with both flags false.
            Assert.Equal(One<long>("SELECT count(*) FROM dbo.encodeprofile"), One<long>("SELECT count(*) FROM dbo.encodeprofilestatus"));
            Assert.Equal("falsefalse falsefalse", flags());
            EncodeProfileStatusCommand.SetStreamingStatusCommand(cfg, new Dictionary<int, bool> { { p, true } });
            EncodeProfileStatusCommand.SetImageStatusCommand(cfg, new Dictionary<int, bool> { { q, true } });
            // q now reads falsetrue and p truefalse, sorted into that order.
            Assert.Equal("falsetrue truefalse", flags());
            int late = Profile(N());    // no status row yet: the rest of the batch is saved
            EncodeProfileStatusCommand.SetStreamingStatusCommand(cfg, new Dictionary<int, bool> { { late, true }, { q, true } });
            EncodeProfileStatusCommand.SetImageStatusCommand(cfg, new Dictionary<int, bool> { { late, true }, { p, true } });
            // Even with the row for late missing, q gains streaming and p gains image, so both
            // read truetrue.
            Assert.Equal("truetrue truetrue", flags());
            Fails(() => EncodeProfileStatusCommand.CloseChannelStatus(GoneCfg()));
            // The failing close against the absent database comes first; the real close then
            // removes every status row.
            EncodeProfileStatusCommand.CloseChannelStatus(cfg);
            Assert.Equal(0L, One<long>("SELECT count(*) FROM dbo.encodeprofilestatus"));
        }

        [Fact]
        public void J31_KLVAndAudioSources()
        {
            int p = Profile(N());
            string type = "Klv" + N();
            // Links one KLV source and one audio source to profile p through the two join tables.
            Exec("WITH k AS (INSERT INTO dbo.klvstreamsource (klvtype, source_ip, source_port, restream_ip, restream_port) VALUES ({1}, 'k', '1', 'kr', '2') RETURNING *) INSERT INTO dbo.encodeprofileklv (encodeprofileid, klvstreamsourceid) SELECT {0}, klvstreamsourceid FROM k; " +
                "WITH a AS (INSERT INTO dbo.audiostreamsource (source_ip, source_port, restream_ip, restream_port) VALUES ('a', '3', 'ar', '4') RETURNING *) INSERT INTO dbo.encodeprofileaudio (encodeprofileid, audiostreamsourceid) SELECT {0}, audiostreamsourceid FROM a", p, type);
            var k = EncodeProfileKLV.GetEncodeProfileKLV(cfg, p).Single();
            var a = EncodeProfileAudio.GetEncodeProfileAudioBase(cfg, p).Single();
            // The lookup with the upper-cased type still finds the row stored in mixed case.
            var s = VBDCS.KLVStreamSource.GetKLVStreamSource(cfg, type.ToUpper()).Single();
            Assert.ThrowsAny<Exception>(() => EncodeProfileKLV.GetEncodeProfileKLV(GoneCfg(), p));
            Assert.Equal($"k 1 kr 2 {p} a 3 ar 4 {p} k 1 False True", J(k.Source_IP, k.Source_Port, k.Restream_IP, k.Restream_Port, k.EncodeProfileID, a.Source_IP, a.Source_Port, a.Restream_IP, a.Restream_Port, a.EncodeProfileID, s.Source_IP, s.Source_Port, s.Capture, s.Production));
            Fails(() => VBDCS.KLVStreamSource.GetKLVStreamSource(GoneCfg(), type));
        }

        [Fact]
        public void J32_CameraStreamSources()
        {
            string source = "rtsp://c/" + N();
            // A new camera gets its id on Save; it is found again through the list by its unique
            // source.
            var camera = VBMaster.CameraStreamSource.CreateNew(db);
            camera.Source = source;
            camera.Save();
            camera = VBMaster.CameraStreamSource.GetOne(db, VBMaster.CameraStreamSource.GetList(db).Single(c => c.Source == source).Id);
            Assert.Equal(source, camera.Source);
            camera.Source = source + "/2";
            camera.Save();
            var found = CameraStreamSourceBase.GetCameraStreamSourceBaseBase(cfg, camera.Id);
            // The VBDCS reader of the same row reports StreamAddress 1 next to the updated source.
            Assert.Equal($"{camera.Id} 1 {source}/2", J(found.SourceId, found.StreamAddress, found.StreamSource));
            var listed = VBMaster.CameraStreamSource.GetList(db).Single(c => c.Id == camera.Id); // an item of the list saves too
            listed.Source = source + "/3";
            listed.Save();
            Assert.Equal(source + "/3", VBMaster.CameraStreamSource.GetOne(db, camera.Id).Source);
            // Delete removes the row, so the id no longer appears in the list.
            camera.Delete();
            Assert.DoesNotContain(VBMaster.CameraStreamSource.GetList(db), c => c.Id == camera.Id);
        }

        [Fact]
        public void J33_WebRootsAndSystemConfiguration()
        {
            WebRoots();
            // The single system configuration gathers the default web root, the default folder and
            // the archive folder.
            var s = SysConfigurations.GetSysConfigurationsAll(db).Single();
            Assert.ThrowsAny<Exception>(() => SysConfigurations.GetSysConfigurationsAll(Database.MissingVBMaster()));
            // Folder paths read back with a trailing backslash: "/d" becomes "/d\", while "/a\"
            // stays as stored.
            Assert.Equal(@"/p http://a http://d /d\ /a\", J(WebRootCommand.ProductionFolderFormatCommand(cfg), WebRootCommand.GetWebRootByFormat(cfg, "ARCHIVE").WebRoot, s.WebRootDefaultPath, s.FolderDefaultPath, s.FolderArchivePath));
            // Empties the tables the save writes to and seeds three named settings, so the query
            // at the end sees only what this save wrote.
            Exec("DELETE FROM dbo.encodeprofile; DELETE FROM dbo.systemservicesettings; DELETE FROM dbo.webvideosettings; DELETE FROM dbo.systemsettings; INSERT INTO dbo.webvideosettings (webroot) VALUES ('x'); " +
                "INSERT INTO dbo.systemsettings (settingname) VALUES ('ProductDestPath'), ('CollaborationPublicIP'), ('CollaborationPrivateIP')");
            Profile(N());
            Profile(N());
            int system = MakeSystem("127.0.0.7", "s" + N(), cfg, ServiceType.XcodeRestream, ServiceType.LoadbalancingService);
            var server = DBServers.DBServer.NewDBServer();
            server.DBServer_ServerName = db.Server; server.DBServer_DBName = db.DBName; server.DBServer_Username = db.Username; server.DBServer_Password = db.Password;
            // Loading through a DBServer entry rather than a schema gives a list whose Save writes
            // back.
            var all = SysConfigurations.GetSysConfigurationsAll(server);
            s = all.Single();
            s.WebRootArchivePath = "";
            Assert.Throws<InvalidOperationException>(() => all.Save()); // [Required]: nothing is stored
            s.WebRootArchivePath = "http://v"; s.FolderArchivePath = "/v"; s.CollaborationPublicIP = "127.0.0.8"; s.CollaborationPrivateIP = "10.0.0.8"; s.NumberOfChannelsPerRestreamService = 1;
            s.SystemComponents = Components.Components.GetComponentsAllWithoutSystem(system);
            all.Save();
            // The servers are removed only after the save has read them.
            DeleteServers("127.0.0.7");
            Assert.Equal(@"http://v /v\|/v\ 127.0.0.7|/v\ XX.XX.XX.XX|127.0.0.7 DIRECT=TCP:127.0.0.7\private$\Director_Control_IQ|http://v /v\|10.0.0.8|127.0.0.8|/p" + Environment.NewLine + @"\", string.Join("|", Q<string>(
                "SELECT webroot || ' ' || folderpath FROM dbo.webroots WHERE webformat = 'ARCHIVE' UNION ALL (SELECT path || ' ' || mmsaddress FROM dbo.encodeprofile ORDER BY 1) UNION ALL SELECT serviceserverip || ' ' || servicecontrolqueuename " +
                "FROM dbo.systemservicesettings UNION ALL SELECT webroot || ' ' || folderpath FROM dbo.webvideosettings UNION ALL (SELECT settingdetail FROM dbo.systemsettings ORDER BY settingname)")));
        }

        [Fact]
        public void J34_StreamLogRecords()
        {
            int status = N();
            var log = StreamLogRawBase.CreateNewStreamLogRawBase(cfg);
            log.StreamLogRawProperty = new StreamLogRawObject { ISCI = "S", OFFSET = 3, PROCESSED = status, PRODUCTDATE = new DateTime(2020, 1, 1), FormatIDKey = 9 };
            Assert.True(log.Save());
            var one = StreamLogRawBase.GetOneStreamLogRawBase(cfg, log.StreamLogRawProperty.StreamLogRawID);
            var o = one.StreamLogRawProperty;
            // The record round-trips, and the unique status finds exactly this row.
            Assert.Equal($"S 3 9 2020 {o.StreamLogRawID}", J(o.ISCI, o.OFFSET, o.FormatIDKey, o.PRODUCTDATE.Year, StreamLogRawBase.GetListStreamLogRawBaseByProcessStatus(cfg, status).Single().StreamLogRawID));
            // Changing PROCESSED and saving moves the row from one status list to the other.
            o.PROCESSED = status + 1;
            Assert.True(one.Save());
            Assert.Empty(StreamLogRawBase.GetListStreamLogRawBaseByProcessStatus(cfg, status));
            Assert.Equal(o.StreamLogRawID, StreamLogRawBase.GetListStreamLogRawBaseByProcessStatus(cfg, status + 1).Single().StreamLogRawID);
            Assert.ThrowsAny<Exception>(() => StreamLogRawBase.GetOneStreamLogRawBase(GoneCfg(), o.StreamLogRawID));
            Assert.ThrowsAny<Exception>(() => StreamLogRawBase.GetListStreamLogRawBaseByProcessStatus(GoneCfg(), status));
        }

        [Fact]
        public void J35_TelemetrySearchEdits()
        {
            ClearEdits();
            // later sits at position 2 with no processed value, first at position 1 with 0, and
            // done at position 0 with 2.
            int later = Edit(2, -1), first = Edit(1, 0), done = Edit(0, 2);
            var list = TelemetryStreamSearchEditList.GetTelemetryStreamSearchEditByOne(cfg);
            // The pick is first: done is skipped for its processed value of 2, and position 1
            // comes before position 2.
            Assert.Equal(first, list.Single().ID);
            list.MarkAsProcessing();
            // While an edit is processing, nothing else is handed out, not even later.
            Assert.Empty(TelemetryStreamSearchEditList.GetTelemetryStreamSearchEditByOne(cfg));
            list.MarkAsDone();
            Assert.Equal(later, TelemetryStreamSearchEditList.GetTelemetryStreamSearchEditByOne(cfg).Single().ID);
            var edit = TelemetryStreamSearchEditBase.GetOneTelemetryStreamSearchEditBase(cfg, later);
            // A NULL processed value reads as Waiting.
            Assert.Equal(TelemetryStreamSearchEditBase.Enum.Waiting, edit.Process);
            edit.Process = TelemetryStreamSearchEditBase.Enum.Done;
            edit.Save();
            Assert.Empty(TelemetryStreamSearchEditList.GetTelemetryStreamSearchEditByOne(cfg));
            Fails(() => TelemetryStreamSearchEditBase.GetOneTelemetryStreamSearchEditBase(GoneCfg(), later));
        }

        [Fact]
        public void J36_TelemetryRecords()
        {
            int source = N();
            var klv = TelemetryStreamKLV.TelemetryStreamKLV_Create(cfg);
            // Sa is stored as text and SaDecimal as a number; both read back as 1.5.
            klv.BaseISCI = "K" + source; klv.Sa = "1.5"; klv.SaDecimal = 1.5m; klv.VT = "01";
            Assert.True(klv.Save());
            Assert.Equal("1.5 1.5 01", One<string>("SELECT sa || ' ' || sadecimal || ' ' || vt FROM dbo.telemetrystreamklv WHERE baseisci = {0}", klv.BaseISCI));
            // Two sensor rows under the same source id, differing only in latitude.
            foreach (string latitude in new[] { "10", "11" })
            {
                var s = TelemetryStreamSensor.TelemetryStreamKLV_Create(cfg);
                s.KLVStreamSourceID = source; s.Sa = latitude; s.So = "20"; s.Sl = "30"; s.Ai = "40"; s.Ih = "50"; s.Mn = "AC";
                Assert.True(s.Save());
            }
            var m = TelemetryMessage.GetTelemetryMessage(cfg, source);
            // The rows come back in insertion order, mapping Sa, So, Sl, Ai, Ih and Mn to
            // LATITUDE, LONGITUDE, HEIGHT, SPEED, HEADING and ACADDR.
            Assert.Equal($"10 11 20 30 40 50 AC {source}", J(m[0].LATITUDE, m[1].LATITUDE, m[0].LONGITUDE, m[0].HEIGHT, m[0].SPEED, m[0].HEADING, m[0].ACADDR, m[0].KLVStreamSourceID));
            // TIME_HR is four two-digit groups separated by colons.
            Assert.Matches(@"^\d\d:\d\d:\d\d:\d\d$", m[0].TIME_HR);
            Fails(() => TelemetryMessage.GetTelemetryMessage(GoneCfg(), source));
        }

        [Fact]
        public void J37_ScrubbingImages()
        {
            int ch = N();
            // Channel ch gets 41 images, one second apart, starting just after an hour ago;
            // channel ch + 1 gets a single image from 2000.
            Exec("INSERT INTO dbo.imagegeneration (channelid, imagefilename, crdate) SELECT {0}, 'old' || g, localtimestamp - interval '1 hour' + g * interval '1 second' FROM generate_series(1, 41) g; " +
                "INSERT INTO dbo.imagegeneration (channelid, imagefilename, crdate) VALUES ({0} + 1, 'other', '2000-01-01')", ch);
            ImageGenerationCommand.InsertCommand(cfg, ch, "new");
            // The inserted image is stamped with the current time.
            Assert.InRange(One<DateTime>("SELECT crdate FROM dbo.imagegeneration WHERE imagefilename = 'new' AND channelid = {0}", ch), DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(5));
            ImageGenerationCommand.RemoveCommand(cfg, ch);
            var kept = Q<string>("SELECT imagefilename FROM dbo.imagegeneration WHERE channelid IN ({0}, {0} + 1) ORDER BY crdate", ch);
            // Worked result: removal dropped old1 and old2, the two oldest of ch, leaving old3 to
            // old41 plus new, i.e. 40 for ch. The untouched image of ch + 1 brings the total to
            // 41.
            Assert.Equal("41 other old3 new", J(kept.Length, kept[0], kept[1], kept.Last()));
        }

        [Fact]
        public void J38_VirtualLoggerClient()
        {
            int ch = N(), id = Logger(Profile(ch));
            var c = VirtualLoggerClientList.GetOneVirtualLoggerClient(cfg, id);
            // Channel_Number is the encode profile's channel, and the profile fields come from the
            // restreamer row.
            Assert.Equal($"{id} ip True {ch} VLC 9 True", J(c.ID, c.Machine_IP, c.IsActive, c.Channel_Number, c.Profile_Name, c.Profile_Port, c.Profile_Id > 0));
            // An id with no row gives null.
            Assert.Null(VirtualLoggerClientList.GetOneVirtualLoggerClient(cfg, -1));
            var bare = VirtualLoggerClientList.GetOneVirtualLoggerClient(cfg, One<int>("INSERT INTO dbo.virtualloggerclient (machineip) VALUES ('bare') RETURNING id"));   // no profiles
            // A client without profiles reads channel 0, profile id 0 and a null profile name.
            Assert.Equal("bare 0 0 True", J(bare.Machine_IP, bare.Channel_Number, bare.Profile_Id, bare.Profile_Name == null));
        }

        [Fact]
        public void J39_ServiceRegister()
        {
            // Leaves exactly two INBOUND_OUTBOUND KLV sources, differing only in case; every entry
            // below reports NumberOfInboundStreamToProcess 2.
            Exec("DELETE FROM dbo.klvstreamsource WHERE lower(klvtype) = 'inbound_outbound'; INSERT INTO dbo.klvstreamsource (klvtype) VALUES ('INBOUND_OUTBOUND'), ('Inbound_Outbound')");
            var t = ServiceType.TelemetryService;
            var s = Services("localhost", D, ServiceType.DB_Access, ServiceType.XcodeRestream, ServiceType.XcodeRestream, t, t, t);
            var list = ServiceRegisterList.GetServiceRegisterListAll(s);
            Assert.Equal(@"FormatName:Direct=TCP:127.0.0.1\Private$\director_command_iq FormatName:Direct=TCP:127.0.0.1\Private$\db_access_telemetry_data_q", J(list[0].CommandQName, list[1].ParamInfo2));
            // Worked split: the two XcodeRestream services (type 5) take 4 channels each, starting
            // at 0 and 4. The three telemetry services (type 7) take 2 each, starting at 0, 2 and
            // 4, with the inbound stream start following the channel start.
            Assert.Equal(new[] { "5 0+4:0", "5 4+4:0", "7 0+2:0", "7 2+2:2", "7 4+2:4" }, list.Skip(2).Select(i => $"{i.ServiceType} {i.StartProcessingFromChannelNumbr}+{i.NumberOfChannelsToProcess}:{i.StartProcessingInboundStream}"));
            Assert.All(list, i => Assert.Equal(("localhost", "127.0.0.1", 2, (object)s), (i.ServerName, i.ServerIP, i.NumberOfInboundStreamToProcess, i.ParamInfo1)));
            // A missing key reads as 0.
            Assert.Equal("7 0", J(ServiceRegisterInfo.ReadNewParameterInt(s, "TotalNumberOfServicesInTheSystem"), ServiceRegisterInfo.ReadNewParameterInt(s, "Missing")));
        }

        [Fact]
        public void J40_DCSFactory()
        {
            var s = LocalDirector();
            int ch = N(), p = Profile(ch);
            Assert.Equal(Dns.GetHostName(), F.GetLocalServer().ServerName);
            // GetConfiguration returns the Director's stored settings plus TaskFromDB set to true.
            Assert.Equal(s.Append(new KeyValuePair<string, string>("TaskFromDB", "true")).OrderBy(c => c.Key), F.GetConfiguration(D).OrderBy(c => c.Key));
            Assert.Equal(F.GetConfiguration(D), F.GetAllConfiguration(D));
            Assert.Equal(Dns.GetHostName() + F.GetServiceRegisterOneByServiceType(D).CommandQName, F.GetServiceInfoOneByServiceType(D).ServerName + F.GetServiceRegisterListAll(D).Single().CommandQName);
            // Channel info looked up by ch - 1 yields profile p, so channel numbers there count
            // from zero; J41 shows ChannelNumber = ch - 1 as well.
            Assert.Equal($"{p} {p} {p}", J(F.GetOneChannelInfoByChannelNumber(D, ch - 1).WorkerChannelNumber, F.GetEncodeProfileListByChannelNumber(D, ch).ID, F.GetEncodeProfileList(D).Single(i => i.Channel == ch).ID));
            Assert.Equal(LkEncodeProfileList.GetLkEncodeProfileListAll(s).Count, F.GetChannelInfo(D).Count);
            // A new profile has neither KLV nor audio rows.
            Assert.Empty(F.GetEncodeProfileKLV(D, p).Concat<object>(F.GetEncodeProfileAudioBase(D, p)));
            Assert.True(F.UpdateStreamStatus(D, new EncodeProfileObject { Channel = ch, StreamStatus = false }));
            // UpdateStreamStatus matches by channel, and the reread shows the stored false.
            Assert.False(F.GetOneEncodeProfileBase(D, ch).StreamStatus);
            WebRoots();
            Assert.Equal("/p http://a", J(F.GetProductionFolderPath(D), F.GetWebRootCommand(D, "ARCHIVE").WebRoot));
            F.ConnectEncodeProfileStatus(D);
            F.SetStreamingEncodeProfileStatus(D, new Dictionary<int, bool> { { p, true } });
            F.SetImageEncodeProfileStatus(D, new Dictionary<int, bool> { { p, true } });
            string count = "SELECT count(*) FROM dbo.encodeprofilestatus WHERE encodeprofilestatus_isstreaming AND encodeprofilestatus_isimageenable";
            // Only p has both flags set after the two calls.
            Assert.Equal(1L, One<long>(count));
            F.CloseEncodeProfileStatus(D);
            Assert.Equal(0L, One<long>(count));
            // Without configuration, the schema call throws an ArgumentException carrying the
            // license validity message.
            Assert.Equal(Global.LicenseKeyValidity().ErrorMessage, Assert.Throws<ArgumentException>(() => F.GetDBSchemaWithoutConfig(D)).Message);
            Assert.Throws<ArgumentException>(() => F.GetChannelInfoWithoutConfig(D));
            // Soft-deletes this machine's servers so later tests do not find this Director.
            App_Util.Network.GetLocalListIP().ForEach(DeleteServers);
        }

        [Fact]
        public void J40_DCSFactoryRecordsAndNoLocalServer()
        {
            LocalDirector();
            int ch = N(), p = Profile(ch), status = N();
            var log = F.InsertStreamLogRaw(D, new StreamLogRawObject { ISCI = "F", PROCESSED = status });
            log.PROCESSED = status + 1;
            // The record is read back, then updated with the new PROCESSED value.
            Assert.True(F.GetOneStreamLogRaw(D, log.StreamLogRawID).ISCI == "F" && F.UpdateStreamLogRaw(D, log));
            Assert.Equal(log.StreamLogRawID, F.GetAllStreamLogRawByProcessStatus(D, status + 1).Single().StreamLogRawID);
            ClearEdits();
            int edit = Edit(1, -1);
            Assert.Equal(edit, F.GetTelemetryStreamSearchEditByOne(D).Single().ID);
            F.UpdateTelemetryStreamSearchEditStatus(D, edit, TelemetryStreamSearchEditBase.Enum.Done);
            Assert.Empty(F.GetTelemetryStreamSearchEditByOne(D));
            // The encode profile id serves as the channel id for the image.
            F.InsertScrubbingImage(D, p, "f");
            F.RemoveImagesDatabaseRecord(D, p);
            // The image just inserted survives the removal, since it is the channel's only one.
            Assert.Equal($"rtsp://f {ch} f", J(F.GetCameraStreamSourceBaseBase(D, Camera("rtsp://f")).StreamSource, F.GetVirtualLoggerClient(D, Logger(p)).Channel_Number, One<string>("SELECT imagefilename FROM dbo.imagegeneration WHERE channelid = {0}", p)));
            F.RegisterCollaborationSupportApplication();
            App_Util.Network.GetLocalListIP().ForEach(DeleteServers);
            // Once this machine has no server, each factory lookup returns null instead of
            // throwing.
            Assert.Equal(new object[4], new object[] { F.GetLocalServer(), F.GetConfiguration(D), F.GetChannelInfo(D), F.GetVirtualLoggerClient(D, 1) });
            Assert.Equal(new object[5], new object[] { F.GetOneChannelInfoByChannelNumber(D, 1), F.GetServiceInfoOneByServiceType(D), F.GetEncodeProfileAudioBase(D, 1), F.GetEncodeProfileKLV(D, 1), F.GetEncodeProfileListByChannelNumber(D, 1) });
        }

        [Fact]
        public void J41_MappingAndPrinting()
        {
            int ch = N(), p = Profile(ch);
            string nl = Environment.NewLine;
            var profile = LkEncodeProfileList.GetLkEncodeProfileListAll(cfg).Single(i => i.ID == p);
            var c = Mapper.Map(profile, new DCSChannelInfo());
            // Worked mapping: WorkerChannelNumber is the profile id and ChannelNumber is ch - 1.
            // SourceIP_Port is the alternative stream URL, and RestreamerIP_Port is MMS address
            // and port. BaseISCI is the file name and ArchiveLocation the path. Telemetry out is
            // data IP and port, RestreamerBitrate is setting5val, and TaskRawCapture is True.
            Assert.Equal($"{p} {ch - 1} 239.0.0.1:5000 m:8 B{ch} /a i 6 1.257 {profile.ScheduledEndCR} True", J(c.WorkerChannelNumber, c.ChannelNumber, c.SourceIP_Port, c.RestreamerIP_Port, c.BaseISCI,
                c.ArchiveLocation, c.TelemetryOutIP, c.TelemetryOutPort, c.RestreamerBitrate, c.RecordingStopDateTime.ToString("yyyy-MM-dd HH:mm:ss"), c.TaskRawCapture));
            Assert.StartsWith($"List 1: WorkerChannelNumber={p}{nl}", ObjectParser.ParserDCSChannelInfoList(new List<DCSChannelInfo> { c }));
            // The bitrate 1.257 prints rounded to two decimals, as 1.26.
            Assert.Contains($"{nl}RestreamerBitrate=1.26{nl}", ObjectParser.ParserDCSChannelInfo(c));
            Assert.Contains($"{nl}Setting5Val=1.26{nl}", profile.ToString());
            var services = ServiceRegisterList.GetServiceRegisterListAll(Services("localhost", D));
            var s = Mapper.Map(services[0], new ServiceInfo());
            Assert.Equal(J(services[0].CommandQName, services[0].ParamInfo2, services[0].ServerIP), J(s.CommandQName, s.ParamInfo2, s.ServerIP));
            // The list's ToString prints in the same format as ParseListServiceInfoList.
            Assert.All(new[] { ObjectParser.ParseListServiceInfoList(new List<ServiceInfo> { s }), services.ToString() }, x => Assert.StartsWith($"List 1: CommandQName={s.CommandQName}{nl}", x));
            // Each parser prints "null" for a null argument.
            Assert.Equal("nullnullnullnull", ObjectParser.ParseListServiceInfoList(null) + ObjectParser.ParseListServiceInfo(null) + ObjectParser.ParserDCSChannelInfoList(null) + ObjectParser.ParserDCSChannelInfo(null));
            ClearEdits();
            Edit(7, -1);
            Assert.Contains($"{nl}EDLPosition=7{nl}", TelemetryStreamSearchEditList.GetTelemetryStreamSearchEditByOne(cfg).Single().ToString());
            Assert.Contains($"{nl}Profile_Name=VLC{nl}", VirtualLoggerClientList.GetOneVirtualLoggerClient(cfg, Logger(p)).ToString());
        }
    }
}
