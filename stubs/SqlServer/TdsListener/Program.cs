// TdsListener: stands in for SQL Server's TDS endpoint, over PostgreSQL, for the project's direct SqlConnection
// callers (App_Util.Database.CheckVBMasterErrorLogDBConnection: Open + GetSchema("TABLES", {null, null, "ErrorsLog"});
// App_Util.Database.GetDatabaseList: Open + GetSchema("Databases"); ServerCommand.db_connect: Open).
// Serves Mono 6.8's managed SqlClient (the corefx one, TDS 7.4): PRELOGIN without encryption, LOGIN7 checked by
// opening PostgreSQL with the same user, password and database ("master"/empty -> "postgres"), SQL batches and
// sp_executesql RPCs. GetSchema's INFORMATION_SCHEMA.TABLES and sysdatabases queries are answered from PostgreSQL's
// catalogue; any other SQL goes through SqlServerStandIn.TSqlRewriter.Rewrite to PostgreSQL.
// Usage: mono TdsListener.exe [port]   (127.0.0.1, port 1433 by default; PostgreSQL at PGHOST/PGPORT or 127.0.0.1:5432;
// TDS_TRACE=1 dumps every message to stderr).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace SqlServerStandIn.Tds
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 1433;
            if (args.Length > 1 || (args.Length == 1 && !int.TryParse(args[0], out port)))
            {
                Console.Error.WriteLine("usage: mono TdsListener.exe [port]");
                return 2;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("TdsListener: SQL Server TDS on 127.0.0.1:{0} -> PostgreSQL {1}:{2}", port, TdsSession.PgHost, TdsSession.PgPort);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
            }
        }
    }

    sealed class TdsSession
    {
        public static readonly string PgHost = Environment.GetEnvironmentVariable("PGHOST") ?? "127.0.0.1";
        public static readonly int PgPort = int.TryParse(Environment.GetEnvironmentVariable("PGPORT"), out int p) ? p : 5432;
        static readonly bool Trace = Environment.GetEnvironmentVariable("TDS_TRACE") == "1";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS, LCID 1033
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        static int lastSpid = 50;

        const byte TokColMetadata = 0x81, TokRow = 0xD1, TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly int spid = Interlocked.Increment(ref lastSpid);
        NpgsqlConnection pg;
        int packetSize = 4096;
        byte packetId;

        public TdsSession(TcpClient client) { this.client = client; stream = client.GetStream(); }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte[] m = ReadMessage(out byte type);
                    if (m == null) return;
                    switch (type)
                    {
                        case 0x12: SendPrelogin(); break;
                        case 0x10: if (!Login(m)) return; break;
                        case 0x01: Execute(Encoding.Unicode.GetString(m, SkipHeaders(m), m.Length - SkipHeaders(m)), null, false); break;
                        case 0x03: Rpc(m); break;
                        // An attention message is only read after the previous request has run to
                        // its end, so the DONE with the attention bit cancels nothing, unlike SQL
                        // Server, which stops a running batch.
                        case 0x06: Send(w => Done(w, TokDone, DoneAttn, 0, 0)); break;
                        // Any other message type, such as bulk load (0x07) or a transaction
                        // manager request (0x0E), gets error 50000 and a DONE with the error bit,
                        // where SQL Server would serve it.
                        default: Send(w => { Error(w, 50000, 16, "TdsListener: TDS message type 0x" + type.ToString("X2") + " is not supported."); Done(w, TokDone, DoneError, 0, 0); }); break;
                    }
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine("TdsListener: session {0}: {1}", spid, e); }
            finally { pg?.Dispose(); client.Close(); }
        }

        // ---- framing ----------------------------------------------------------------------------------------

        byte[] ReadMessage(out byte type)
        {
            var ms = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] h = ReadExact(8);
                if (h == null) return null;
                type = h[0];
                byte[] body = ReadExact(((h[2] << 8) | h[3]) - 8);
                if (body == null) return null;
                ms.Write(body, 0, body.Length);
                if ((h[1] & 1) != 0) break;
            }
            byte[] m = ms.ToArray();
            if (Trace) Dump("<- 0x" + type.ToString("X2"), m);
            return m;
        }

        byte[] ReadExact(int n)
        {
            var b = new byte[n];
            for (int off = 0; off < n;)
            {
                int r = stream.Read(b, off, n - off);
                if (r <= 0) return null;
                off += r;
            }
            return b;
        }

        void Send(Action<BinaryWriter> tokens)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms, Encoding.Unicode, true)) tokens(w);
            byte[] data = ms.ToArray();
            if (Trace) Dump("-> 0x04", data);
            int off = 0;
            do
            {
                int n = Math.Min(packetSize - 8, data.Length - off);
                var pkt = new byte[n + 8];
                pkt[0] = 0x04;
                pkt[1] = (byte)(off + n >= data.Length ? 1 : 0);
                pkt[2] = (byte)((n + 8) >> 8); pkt[3] = (byte)(n + 8);
                pkt[4] = (byte)(spid >> 8); pkt[5] = (byte)spid;
                pkt[6] = ++packetId;
                Buffer.BlockCopy(data, off, pkt, 8, n);
                stream.Write(pkt, 0, pkt.Length);
                off += n;
            } while (off < data.Length);
        }

        static void Dump(string what, byte[] m)
        {
            var sb = new StringBuilder(what + " (" + m.Length + " bytes)\n");
            for (int i = 0; i < m.Length; i += 16)
            {
                sb.Append(i.ToString("X4")).Append("  ");
                for (int j = i; j < i + 16; j++) sb.Append(j < m.Length ? m[j].ToString("X2") + " " : "   ");
                for (int j = i; j < i + 16 && j < m.Length; j++) sb.Append(m[j] >= 32 && m[j] < 127 ? (char)m[j] : '.');
                sb.Append('\n');
            }
            Console.Error.Write(sb);
        }

        static int SkipHeaders(byte[] m)
        {
            int total = m.Length >= 4 ? BitConverter.ToInt32(m, 0) : 0; // ALL_HEADERS (TDS 7.2+)
            return total >= 4 && total <= m.Length ? total : 0;
        }

        // ---- PRELOGIN / LOGIN7 --------------------------------------------------------------------------------

        void SendPrelogin()
        {
            // VERSION 11.0.2100, ENCRYPTION = NOT_SUP (nothing is encrypted, not even the login), INSTOPT ok,
            // THREADID empty, MARS off.
            var opts = new List<KeyValuePair<byte, byte[]>> {
                new KeyValuePair<byte, byte[]>(0, new byte[] { 11, 0, 0x08, 0x34, 0, 0 }),
                new KeyValuePair<byte, byte[]>(1, new byte[] { 2 }),
                new KeyValuePair<byte, byte[]>(2, new byte[] { 0 }),
                new KeyValuePair<byte, byte[]>(3, new byte[0]),
                new KeyValuePair<byte, byte[]>(4, new byte[] { 0 }),
            };
            var ms = new MemoryStream();
            int offset = opts.Count * 5 + 1;
            foreach (var o in opts)
            {
                ms.WriteByte(o.Key);
                ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
                ms.WriteByte((byte)(o.Value.Length >> 8)); ms.WriteByte((byte)o.Value.Length);
                offset += o.Value.Length;
            }
            ms.WriteByte(0xFF);
            foreach (var o in opts) ms.Write(o.Value, 0, o.Value.Length);
            Send(w => w.Write(ms.ToArray()));
        }

        static string LoginField(byte[] m, int at, bool password = false)
        {
            int off = BitConverter.ToUInt16(m, at), len = BitConverter.ToUInt16(m, at + 2) * 2;
            var b = new byte[len];
            Buffer.BlockCopy(m, off, b, 0, len);
            if (password)
                for (int i = 0; i < len; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)((x << 4) | (x >> 4)); }
            return Encoding.Unicode.GetString(b);
        }

        bool Login(byte[] m)
        {
            uint tdsVersion = Math.Min(BitConverter.ToUInt32(m, 4), 0x74000004u);
            int requestedPacket = BitConverter.ToInt32(m, 8);
            string user = LoginField(m, 40), password = LoginField(m, 44, true), database = LoginField(m, 68);
            // An empty database name in LOGIN7 always means master here, while SQL Server opens
            // the login's default database.
            if (database == "") database = "master";
            string pgDatabase = database.Equals("master", StringComparison.OrdinalIgnoreCase) ? "postgres" : database;
            try
            {
                try { pg = OpenPostgres(user, password, pgDatabase); }
                catch (PostgresException e) when (e.SqlState == "3D000" && pgDatabase != pgDatabase.ToLowerInvariant())
                {
                    pg = OpenPostgres(user, password, pgDatabase.ToLowerInvariant()); // SQL Server names are case-insensitive
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("TdsListener: login of '{0}' to '{1}' refused: {2}", user, pgDatabase, e.Message);
                Send(w =>
                {
                    if ((e as PostgresException)?.SqlState == "3D000")
                        Error(w, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                    Error(w, 18456, 14, "Login failed for user '" + user + "'.");
                    Done(w, TokDone, DoneError, 0, 0);
                });
                return false;
            }
            int newPacket = requestedPacket >= 512 && requestedPacket <= 32767 ? requestedPacket : 4096;
            Send(w =>
            {
                // The database change always names master as the old value, and the language and
                // collation that follow are fixed values, where SQL Server reports those of the
                // login and database.
                EnvChange(w, 1, database, "master");
                EnvChange(w, 2, "us_english", "");
                w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
                const string prog = "Microsoft SQL Server";
                w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4)); w.Write((byte)1);
                w.Write((byte)(tdsVersion >> 24)); w.Write((byte)(tdsVersion >> 16)); w.Write((byte)(tdsVersion >> 8)); w.Write((byte)tdsVersion);
                BVarChar(w, prog);
                // LOGINACK always claims SQL Server 11.00.2100, whatever PostgreSQL version
                // answers the connection.
                w.Write(new byte[] { 11, 0, 2100 >> 8, 2100 & 0xFF }); // 11.00.2100
                EnvChange(w, 4, newPacket.ToString(), "4096");
                Done(w, TokDone, 0, 0, 0);
            });
            packetSize = newPacket;
            return true;
        }

        static NpgsqlConnection OpenPostgres(string user, string password, string database)
        {
            var cs = new NpgsqlConnectionStringBuilder
            {
                Host = PgHost, Port = PgPort, Username = user, Password = password, Database = database,
                SearchPath = "dbo,public", Timeout = 15, Pooling = false,
            };
            var c = new NpgsqlConnection(cs.ToString());
            try { c.Open(); return c; }
            catch { c.Dispose(); throw; }
        }

        // ---- requests -------------------------------------------------------------------------------------------

        void Rpc(byte[] m)
        {
            int p = SkipHeaders(m);
            string proc;
            int nameLen = BitConverter.ToUInt16(m, p); p += 2;
            // Of the numbered procedures only id 10 is recognised; others, such as sp_execute (12)
            // or sp_prepexec (13), end in the not-supported error below, where SQL Server runs
            // them.
            if (nameLen == 0xFFFF) { int id = BitConverter.ToUInt16(m, p); p += 2; proc = id == 10 ? "sp_executesql" : "proc id " + id; }
            else { proc = Encoding.Unicode.GetString(m, p, nameLen * 2); p += nameLen * 2; }
            p += 2; // option flags
            var names = new List<string>();
            var values = new List<object>();
            try
            {
                // SQL Server runs every RPC batched in one request; here reading stops at the
                // first 0xFF or 0xFE separator, so later RPCs in the same message get no reply.
                while (p < m.Length && m[p] != 0xFF && m[p] != 0xFE) // one RPC per request (0xFF/0xFE: next one)
                {
                    int n = m[p++];
                    names.Add(Encoding.Unicode.GetString(m, p, n * 2)); p += n * 2;
                    // Status flags are skipped, so output parameters never get a RETURNVALUE token
                    // back as they do from SQL Server.
                    p++; // status flags
                    values.Add(ReadValue(m, ref p));
                }
            }
            catch (Exception e)
            {
                SendFailure(new NotSupportedException("TdsListener: cannot read the parameters of " + proc + ": " + e.Message), true);
                return;
            }
            if (!Regex.IsMatch(proc, @"(^|\.)\[?sp_executesql\]?$", RegexOptions.IgnoreCase) || values.Count < 1 || !(values[0] is string))
            {
                SendFailure(new NotSupportedException("TdsListener: only sp_executesql is served, not " + proc + "."), true);
                return;
            }
            var args = new List<KeyValuePair<string, object>>();
            // values[1], the parameter declaration string, is not parsed; each value keeps the CLR
            // type read from its own TYPE_INFO, not the type declared there.
            for (int i = 2; i < values.Count; i++) args.Add(new KeyValuePair<string, object>(names[i], values[i]));
            Execute((string)values[0], args, true);
        }

        void Execute(string sql, List<KeyValuePair<string, object>> args, bool rpc)
        {
            if (Trace) Console.Error.WriteLine("   sql: {0}", sql);
            try
            {
                string pgSql;
                // Any text mentioning INFORMATION_SCHEMA.TABLES, or sysdatabases below, is
                // replaced by a fixed catalogue query whatever else it says, unlike SQL Server,
                // which runs the statement as written; create_date comes back null unless the
                // PostgreSQL login is a member of pg_read_server_files, while SQL Server always
                // fills it.
                if (Regex.IsMatch(sql, @"\bINFORMATION_SCHEMA\.TABLES\b", RegexOptions.IgnoreCase))
                    // GetSchema("Tables"): @Catalog, @Owner, @Name, @TableType; SQL Server compares case-insensitively.
                    pgSql = "select table_catalog::text as \"TABLE_CATALOG\", table_schema::text as \"TABLE_SCHEMA\", " +
                            "table_name::text as \"TABLE_NAME\", table_type::text as \"TABLE_TYPE\" from information_schema.tables " +
                            "where table_schema not in ('pg_catalog', 'information_schema') " +
                            "and (@Catalog::text is null or lower(table_catalog) = lower(@Catalog::text)) " +
                            "and (@Owner::text is null or lower(table_schema) = lower(@Owner::text)) " +
                            "and (@Name::text is null or lower(table_name) = lower(@Name::text)) " +
                            "and (@TableType::text is null or lower(table_type) = lower(@TableType::text)) order by 1, 2, 3";
                else if (Regex.IsMatch(sql, @"\bsysdatabases\b|\bsys\s*\.\s*databases\b", RegexOptions.IgnoreCase))
                    // GetSchema("Databases"): database_name, dbid (smallint), create_date (datetime), filter @Name.
                    pgSql = "select datname::text as database_name, (row_number() over (order by oid))::smallint as dbid, " +
                            "case when pg_has_role('pg_read_server_files', 'MEMBER') then (pg_stat_file('base/' || oid || '/PG_VERSION', true)).modification::timestamp end as create_date " +
                            "from pg_database where not datistemplate and (@Name::text is null or lower(datname) = lower(@Name::text)) order by oid";
                else
                    pgSql = TSqlRewriter.Rewrite(sql);
                if (Trace && pgSql != sql) Console.Error.WriteLine("   pg:  {0}", pgSql);

                var results = new List<ResultSet>();
                int affected;
                using (var cmd = new NpgsqlCommand(pgSql, pg))
                {
                    foreach (var a in args ?? new List<KeyValuePair<string, object>>())
                        cmd.Parameters.AddWithValue(a.Key.TrimStart('@'), a.Value ?? DBNull.Value);
                    foreach (string want in new[] { "Catalog", "Owner", "Name", "TableType" }) // restrictions never sent
                        if (pgSql.Contains("@" + want + "::") && !cmd.Parameters.Contains(want))
                            cmd.Parameters.AddWithValue(want, DBNull.Value);
                    using (var r = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (r.FieldCount > 0) results.Add(ResultSet.Read(r));
                        } while (r.NextResult());
                        affected = r.RecordsAffected;
                    }
                }
                byte doneTok = rpc ? TokDoneInProc : TokDone;
                Send(w =>
                {
                    foreach (var rs in results)
                    {
                        rs.Write(w);
                        Done(w, doneTok, (ushort)(DoneCount | DoneMore), 0xC1, rs.Rows.Count);
                    }
                    if (rpc)
                    {
                        if (results.Count == 0) Done(w, TokDoneInProc, (ushort)(DoneCount | DoneMore), 0, Math.Max(affected, 0));
                        // RETURNSTATUS is always 0, whatever the statement did.
                        w.Write((byte)0x79); w.Write(0); // RETURNSTATUS 0
                        Done(w, TokDoneProc, 0, 0, 0);
                    }
                    else Done(w, TokDone, (ushort)(results.Count == 0 && affected >= 0 ? DoneCount : 0), 0, Math.Max(affected, 0));
                });
            }
            catch (Exception e) when (!(e is IOException))
            {
                SendFailure(e, rpc);
            }
        }

        void SendFailure(Exception e, bool rpc)
        {
            var pe = e as PostgresException;
            int number = 50000;
            if (pe != null)
                switch (pe.SqlState)
                {
                    case "42P01": number = 208; break;   // Invalid object name
                    case "42703": number = 207; break;   // Invalid column name
                    case "42601": number = 102; break;   // Incorrect syntax
                    case "23505": number = 2627; break;  // unique violation
                    case "23503": number = 547; break;   // constraint conflict
                }
            string message = pe != null ? pe.MessageText : e.Message;
            Console.Error.WriteLine("TdsListener: session {0}: {1}", spid, pe != null ? pe.SqlState + ": " + message : e.ToString());
            Send(w =>
            {
                Error(w, number, 16, message);
                Done(w, rpc ? TokDoneProc : TokDone, DoneError, 0, 0);
            });
        }

        // ---- RPC parameter values (TYPE_INFO + value) -----------------------------------------------------------

        static object ReadValue(byte[] m, ref int p)
        {
            byte t = m[p++];
            switch (t)
            {
                case 0x1F: return null;                                                     // NULLTYPE
                case 0x30: return m[p++];                                                   // INT1
                case 0x32: return m[p++] != 0;                                              // BIT
                case 0x34: p += 2; return BitConverter.ToInt16(m, p - 2);                   // INT2
                case 0x38: p += 4; return BitConverter.ToInt32(m, p - 4);                   // INT4
                case 0x7F: p += 8; return BitConverter.ToInt64(m, p - 8);                   // INT8
                case 0x3B: p += 4; return (double)BitConverter.ToSingle(m, p - 4);          // FLT4
                case 0x3E: p += 8; return BitConverter.ToDouble(m, p - 8);                  // FLT8
                case 0x3D: p += 8; return Fixed(0x6F, m, p - 8, 8);                         // DATETIME
                case 0x3C: p += 8; return Fixed(0x6E, m, p - 8, 8);                         // MONEY
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:          // INTN BITN FLTN DATETIMN MONEYN GUID
                {
                    p++;
                    int len = m[p++];
                    p += len;
                    return len == 0 ? null : Fixed(t, m, p - len, len);
                }
                case 0x6A: case 0x6C:                                                       // DECIMALN NUMERICN
                {
                    int scale = m[p + 2];
                    p += 3;
                    int len = m[p++];
                    p += len;
                    if (len == 0) return null;
                    var mag = new byte[len];
                    Buffer.BlockCopy(m, p - len + 1, mag, 0, len - 1);
                    var v = new BigInteger(mag);
                    if (m[p - len] == 0) v = -v;
                    return (decimal)v / (decimal)BigInteger.Pow(10, scale);
                }
                case 0x28: case 0x29: case 0x2A: case 0x2B:                                 // DATE TIME DATETIME2 DATETIMEOFFSET
                {
                    int scale = t == 0x28 ? 0 : m[p++];
                    int len = m[p++];
                    p += len;
                    if (len == 0) return null;
                    int q = p - len, timeLen = t == 0x28 ? 0 : t == 0x2B ? len - 5 : t == 0x2A ? len - 3 : len;
                    long units = 0;
                    for (int i = timeLen - 1; i >= 0; i--) units = (units << 8) | m[q + i];
                    var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
                    if (t == 0x29) return time;
                    int days = m[q + timeLen] | (m[q + timeLen + 1] << 8) | (m[q + timeLen + 2] << 16);
                    DateTime dt = new DateTime(1, 1, 1).AddDays(days) + time;
                    return t == 0x2B ? (object)new DateTimeOffset(dt, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(BitConverter.ToInt16(m, q + len - 2))) : dt;
                }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:          // (N)VARCHAR (N)CHAR VARBINARY BINARY
                {
                    int max = BitConverter.ToUInt16(m, p);
                    p += 2;
                    bool binary = t == 0xA5 || t == 0xAD;
                    if (!binary) p += 5; // collation
                    byte[] data;
                    if (max == 0xFFFF) data = ReadPlp(m, ref p);
                    else
                    {
                        int len = BitConverter.ToUInt16(m, p);
                        p += 2;
                        data = null;
                        if (len != 0xFFFF) { data = new byte[len]; Buffer.BlockCopy(m, p, data, 0, len); p += len; }
                    }
                    if (data == null || binary) return data;
                    return t == 0xE7 || t == 0xEF ? Encoding.Unicode.GetString(data) : Latin1.GetString(data);
                }
                case 0x23: case 0x63: case 0x22:                                            // TEXT NTEXT IMAGE
                {
                    p += 4;
                    if (t != 0x22) p += 5;
                    int len = BitConverter.ToInt32(m, p);
                    p += 4;
                    if (len < 0) return null;
                    p += len;
                    if (t == 0x22) { var d = new byte[len]; Buffer.BlockCopy(m, p - len, d, 0, len); return d; }
                    return t == 0x63 ? Encoding.Unicode.GetString(m, p - len, len) : Latin1.GetString(m, p - len, len);
                }
                default: throw new NotSupportedException("TDS type 0x" + t.ToString("X2"));
            }
        }

        static object Fixed(byte t, byte[] m, int q, int len)
        {
            switch (t)
            {
                case 0x26: return len == 1 ? m[q] : len == 2 ? BitConverter.ToInt16(m, q) : len == 4 ? (object)BitConverter.ToInt32(m, q) : BitConverter.ToInt64(m, q);
                case 0x68: return m[q] != 0;
                case 0x6D: return len == 4 ? BitConverter.ToSingle(m, q) : BitConverter.ToDouble(m, q);
                case 0x6E: return (len == 4 ? BitConverter.ToInt32(m, q) : ((long)BitConverter.ToInt32(m, q) << 32) | BitConverter.ToUInt32(m, q + 4)) / 10000m;
                case 0x24: { var g = new byte[16]; Buffer.BlockCopy(m, q, g, 0, 16); return new Guid(g); }
                default: // 0x6F DATETIMN: days since 1900 + 1/300 s, or (smalldatetime) days + minutes
                    return len == 4
                        ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(m, q)).AddMinutes(BitConverter.ToUInt16(m, q + 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, q)).AddTicks(BitConverter.ToUInt32(m, q + 4) * 100000L / 3);
            }
        }

        static byte[] ReadPlp(byte[] m, ref int p)
        {
            ulong total = BitConverter.ToUInt64(m, p);
            p += 8;
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            for (int len; (len = BitConverter.ToInt32(m, p)) != 0; p += len) { p += 4; ms.Write(m, p, len); }
            p += 4;
            return ms.ToArray();
        }

        // ---- tokens -----------------------------------------------------------------------------------------------

        static void BVarChar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

        static void EnvChange(BinaryWriter w, byte type, string now, string before)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (now.Length + before.Length)));
            w.Write(type);
            BVarChar(w, now);
            BVarChar(w, before);
        }

        static void Error(BinaryWriter w, int number, byte severity, string message)
        {
            string server = Environment.MachineName;
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(number);
            w.Write((byte)1); // state
            w.Write(severity);
            w.Write((ushort)message.Length); w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, server);
            BVarChar(w, "");
            w.Write(1); // line
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort curCmd, long rows)
        {
            w.Write(token); w.Write(status); w.Write(curCmd); w.Write(rows);
        }

        // ---- result sets: PostgreSQL values -> COLMETADATA + ROW ------------------------------------------------

        sealed class ResultSet
        {
            public string[] Names;
            public Type[] Types;
            public int[] Scales;       // decimal columns
            public bool[] Max;         // string / binary columns that need (max), i.e. PLP
            public List<object[]> Rows = new List<object[]>();

            public static ResultSet Read(NpgsqlDataReader r)
            {
                int n = r.FieldCount;
                var rs = new ResultSet { Names = new string[n], Types = new Type[n], Scales = new int[n], Max = new bool[n] };
                for (int i = 0; i < n; i++)
                {
                    rs.Names[i] = r.GetName(i) == "?column?" ? "" : r.GetName(i);
                    rs.Types[i] = r.GetFieldType(i);
                }
                while (r.Read())
                {
                    var row = new object[n];
                    for (int i = 0; i < n; i++)
                    {
                        object v;
                        try { v = r.IsDBNull(i) ? null : r.GetValue(i); }
                        catch (Exception) { v = r.GetProviderSpecificValue(i)?.ToString(); } // e.g. infinity, huge numeric
                        row[i] = v;
                    }
                    rs.Rows.Add(row);
                }
                for (int i = 0; i < n; i++)
                {
                    Type t = rs.Types[i];
                    bool known = t == typeof(bool) || t == typeof(byte) || t == typeof(short) || t == typeof(int) || t == typeof(long)
                        || t == typeof(float) || t == typeof(double) || t == typeof(decimal) || t == typeof(DateTime)
                        || t == typeof(Guid) || t == typeof(byte[]);
                    foreach (var row in rs.Rows)
                        if (row[i] != null && row[i].GetType() != t) known = false;
                    if (!known) rs.Types[i] = t = typeof(string); // anything else travels as text
                    foreach (var row in rs.Rows)
                    {
                        if (row[i] == null) continue;
                        if (t == typeof(string)) { row[i] = Convert.ToString(row[i], System.Globalization.CultureInfo.InvariantCulture); rs.Max[i] |= ((string)row[i]).Length > 4000; }
                        if (t == typeof(byte[])) rs.Max[i] |= ((byte[])row[i]).Length > 8000;
                        if (t == typeof(decimal)) rs.Scales[i] = Math.Max(rs.Scales[i], (decimal.GetBits((decimal)row[i])[3] >> 16) & 0xFF);
                    }
                }
                return rs;
            }

            public void Write(BinaryWriter w)
            {
                w.Write(TokColMetadata);
                w.Write((ushort)Names.Length);
                // Column metadata comes from the returned values, not declared column types: every
                // column is flagged nullable, integers go as INTN, floats always as 8-byte FLTN,
                // decimals always with precision 38, and anything else as NVARCHAR, so a client
                // may see other types than SQL Server would send for the same table.
                for (int i = 0; i < Names.Length; i++)
                {
                    Type t = Types[i];
                    w.Write(0);              // user type
                    w.Write((ushort)0x0001); // flags: nullable
                    if (t == typeof(bool)) { w.Write((byte)0x68); w.Write((byte)1); }
                    else if (t == typeof(byte) || t == typeof(short) || t == typeof(int) || t == typeof(long)) { w.Write((byte)0x26); w.Write((byte)IntSize(t)); }
                    else if (t == typeof(float) || t == typeof(double)) { w.Write((byte)0x6D); w.Write((byte)8); }
                    else if (t == typeof(decimal)) { w.Write((byte)0x6A); w.Write((byte)17); w.Write((byte)38); w.Write((byte)Scales[i]); }
                    else if (t == typeof(DateTime)) { w.Write((byte)0x6F); w.Write((byte)8); }
                    else if (t == typeof(Guid)) { w.Write((byte)0x24); w.Write((byte)16); }
                    else if (t == typeof(byte[])) { w.Write((byte)0xA5); w.Write((ushort)(Max[i] ? 0xFFFF : 8000)); }
                    else { w.Write((byte)0xE7); w.Write((ushort)(Max[i] ? 0xFFFF : 8000)); w.Write(Collation); }
                    BVarChar(w, Names[i]);
                }
                foreach (var row in Rows)
                {
                    w.Write(TokRow);
                    for (int i = 0; i < row.Length; i++) WriteValue(w, Types[i], row[i], Scales[i], Max[i]);
                }
            }

            static int IntSize(Type t) { return t == typeof(byte) ? 1 : t == typeof(short) ? 2 : t == typeof(int) ? 4 : 8; }

            static void WriteValue(BinaryWriter w, Type t, object v, int scale, bool max)
            {
                if (t == typeof(string) || t == typeof(byte[]))
                {
                    byte[] data = v == null ? null : v is string s ? Encoding.Unicode.GetBytes(s) : (byte[])v;
                    if (!max) { w.Write((ushort)(data == null ? 0xFFFF : data.Length)); if (data != null) w.Write(data); return; }
                    if (data == null) { w.Write(ulong.MaxValue); return; }
                    w.Write((ulong)data.Length);
                    if (data.Length > 0) { w.Write(data.Length); w.Write(data); }
                    w.Write(0); // PLP terminator
                    return;
                }
                if (v == null) { w.Write((byte)0); return; }
                if (t == typeof(bool)) { w.Write((byte)1); w.Write((bool)v ? (byte)1 : (byte)0); }
                else if (t == typeof(byte)) { w.Write((byte)1); w.Write((byte)v); }
                else if (t == typeof(short)) { w.Write((byte)2); w.Write((short)v); }
                else if (t == typeof(int)) { w.Write((byte)4); w.Write((int)v); }
                else if (t == typeof(long)) { w.Write((byte)8); w.Write((long)v); }
                else if (t == typeof(float) || t == typeof(double)) { w.Write((byte)8); w.Write(Convert.ToDouble(v)); }
                else if (t == typeof(Guid)) { w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); }
                else if (t == typeof(DateTime))
                {
                    var d = (DateTime)v;
                    w.Write((byte)8);
                    w.Write((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays);
                    w.Write((uint)Math.Round(d.TimeOfDay.Ticks * 3 / 100000.0));
                }
                else // decimal: sign byte + 16-byte little-endian magnitude at the column's scale
                {
                    int[] bits = decimal.GetBits((decimal)v);
                    var mag = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
                    mag *= BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
                    var bytes = new byte[16];
                    byte[] raw = mag.ToByteArray();
                    Buffer.BlockCopy(raw, 0, bytes, 0, Math.Min(raw.Length, 16));
                    w.Write((byte)17);
                    w.Write(bits[3] < 0 ? (byte)0 : (byte)1);
                    w.Write(bytes);
                }
            }
        }
    }
}
