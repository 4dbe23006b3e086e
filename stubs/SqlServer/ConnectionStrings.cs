// Stand-in for SQL Server (an ADO.NET provider over PostgreSQL), written for this project.
// Converts SqlClient connection strings into Npgsql ones. Depends on System.Data only, so the TDS
// listener can link this file as it is.

using System;
using System.Data.Common;
using System.Globalization;

namespace SqlServerStandIn
{
    /// <summary>SqlClient-style connection strings -> Npgsql connection strings.</summary>
    public static class ConnectionStrings
    {
        /// <summary>The PostgreSQL search path every connection gets: T-SQL's dbo first.</summary>
        public const string SearchPath = "dbo,public";

        /// <summary>
        /// Converts e.g. <c>Data Source=127.0.0.1,5432;Initial Catalog=vbmaster;User ID=matrix;Password=matrix</c>
        /// into <c>Host=127.0.0.1;Port=5432;Database=vbmaster;Username=matrix;Password=matrix;Search Path=dbo,public</c>.
        /// Unknown keys are ignored. "master" (and no catalog at all) becomes PostgreSQL's "postgres".
        /// A string that already uses Npgsql's keys (Host=, Username=) passes through, with the search path added.
        /// </summary>
        public static string ToNpgsql(string sqlConnectionString)
        {
            var source = new DbConnectionStringBuilder();
            source.ConnectionString = sqlConnectionString ?? string.Empty;

            string host = null, database = null, user = null, password = null, searchPath = null;
            int? port = null, timeout = null, commandTimeout = null, minPool = null, maxPool = null;
            bool? pooling = null;
            string appName = null;

            foreach (string rawKey in source.Keys)
            {
                string key = rawKey.Trim().ToLowerInvariant().Replace("_", " ");
                string value = Convert.ToString(source[rawKey], CultureInfo.InvariantCulture);
                // Keys not matched below are ignored, unlike SqlClient, which rejects an unknown
                // keyword with ArgumentException.
                switch (key)
                {
                    case "data source":
                    case "server":
                    case "address":
                    case "addr":
                    case "network address":
                    case "host":
                        host = value;
                        break;
                    case "port":
                        port = ParseInt(value);
                        break;
                    case "initial catalog":
                    case "database":
                        database = value;
                        break;
                    case "user id":
                    case "uid":
                    case "user":
                    case "username":
                    case "user name":
                        user = value;
                        break;
                    case "password":
                    case "pwd":
                        password = value;
                        break;
                    case "connect timeout":
                    case "connection timeout":
                    case "timeout":
                        timeout = ParseInt(value);
                        break;
                    case "command timeout":
                        commandTimeout = ParseInt(value);
                        break;
                    case "pooling":
                        pooling = ParseBool(value);
                        break;
                    case "min pool size":
                    case "minimum pool size":
                        minPool = ParseInt(value);
                        break;
                    case "max pool size":
                    case "maximum pool size":
                        maxPool = ParseInt(value);
                        break;
                    case "application name":
                    case "app":
                    case "applicationname":
                        appName = value;
                        break;
                    case "search path":
                    case "searchpath":
                        searchPath = value;
                        break;
                    // everything else (Integrated Security, MultipleActiveResultSets, Persist Security Info, Encrypt, ...) is ignored
                }
            }

            // Data Source: [tcp:]host[\instance][,port]
            if (host != null)
            {
                host = host.Trim();
                if (host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) host = host.Substring(4);
                int comma = host.IndexOf(',');
                if (comma >= 0)
                {
                    int? p = ParseInt(host.Substring(comma + 1));
                    if (p.HasValue) port = p;
                    host = host.Substring(0, comma).Trim();
                }
                int backslash = host.IndexOf('\\');
                // A named instance is dropped and only the host and port are used, whereas
                // SqlClient looks the instance up through the SQL Server Browser to find its port;
                // for example, tcp:db\main,1500 gives host db and port 1500.
                if (backslash >= 0) host = host.Substring(0, backslash);
                if (host.Length == 0 || host == "." || string.Equals(host, "(local)", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(host, "(localdb)", StringComparison.OrdinalIgnoreCase))
                    host = "127.0.0.1";
            }
            if (string.IsNullOrEmpty(host)) host = "127.0.0.1";
            if (string.IsNullOrEmpty(database) || string.Equals(database, "master", StringComparison.OrdinalIgnoreCase))
                database = "postgres";

            var target = new DbConnectionStringBuilder();
            target["Host"] = host;
            target["Port"] = (port ?? 5432).ToString(CultureInfo.InvariantCulture);
            target["Database"] = database;
            if (!string.IsNullOrEmpty(user)) target["Username"] = user;
            if (password != null) target["Password"] = password;
            target["Search Path"] = string.IsNullOrEmpty(searchPath) ? SearchPath : searchPath;
            // The connect timeout is clamped to 1 through 1024 seconds, so 0 becomes 1 and 1800
            // becomes 1024, whereas SqlClient reads 0 as waiting without limit.
            if (timeout.HasValue) target["Timeout"] = Math.Max(1, Math.Min(1024, timeout.Value)).ToString(CultureInfo.InvariantCulture);
            if (commandTimeout.HasValue) target["Command Timeout"] = commandTimeout.Value.ToString(CultureInfo.InvariantCulture);
            if (pooling.HasValue) target["Pooling"] = pooling.Value ? "true" : "false";
            if (minPool.HasValue) target["Minimum Pool Size"] = minPool.Value.ToString(CultureInfo.InvariantCulture);
            if (maxPool.HasValue) target["Maximum Pool Size"] = maxPool.Value.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(appName)) target["Application Name"] = appName;
            return target.ConnectionString;
        }

        /// <summary>The database name (Initial Catalog) of a SqlClient connection string, as SqlConnection.Database reports it.</summary>
        public static string GetDatabase(string sqlConnectionString)
        {
            var source = new DbConnectionStringBuilder();
            source.ConnectionString = sqlConnectionString ?? string.Empty;
            object value;
            if (source.TryGetValue("Initial Catalog", out value) || source.TryGetValue("Database", out value))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.Empty;
        }

        /// <summary>The Data Source of a SqlClient connection string, as SqlConnection.DataSource reports it.</summary>
        public static string GetDataSource(string sqlConnectionString)
        {
            var source = new DbConnectionStringBuilder();
            source.ConnectionString = sqlConnectionString ?? string.Empty;
            object value;
            // Host is also accepted here, which SqlClient would refuse as an unknown keyword.
            foreach (string k in new[] { "Data Source", "Server", "Address", "Addr", "Network Address", "Host" })
                if (source.TryGetValue(k, out value))
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.Empty;
        }

        private static int? ParseInt(string s)
        {
            int v;
            return int.TryParse((s ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : (int?)null;
        }

        private static bool? ParseBool(string s)
        {
            switch ((s ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "1":
                    return true;
                case "false":
                case "no":
                case "0":
                    return false;
                default:
                    return null;
            }
        }
    }
}
