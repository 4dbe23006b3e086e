// Stand-in for SQL Server (an ADO.NET provider over PostgreSQL), written for this project.
// Entity Framework 4's provider services: SqlClient's manifest and T-SQL generator (System.Data.Entity's
// SqlProviderServices, read by reflection), with the generated SqlCommand turned into a stand-in command.

using System;
using System.Data;
using System.Data.Common;
using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;
using System.Data.SqlClient;
using System.Reflection;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    /// <summary>EF provider services of the SQL Server stand-in.</summary>
    public sealed class StandInProviderServices : DbProviderServices
    {
        /// <summary>The manifest token answered without connecting (SQL Server 2008).</summary>
        public const string ManifestToken = "2008";

        public static readonly StandInProviderServices Instance = new StandInProviderServices();

        private static readonly object Gate = new object();
        private static DbProviderServices sqlServices;

        private StandInProviderServices()
        {
        }

        /// <summary>
        /// System.Data.Entity's SqlClient provider services. Read from its static field "Instance": under Mono,
        /// SqlClientFactory does not implement IServiceProvider (casting it to one kills the runtime).
        /// </summary>
        internal static DbProviderServices SqlServices
        {
            get
            {
                if (sqlServices != null)
                    return sqlServices;
                lock (Gate)
                {
                    if (sqlServices == null)
                    {
                        Type type = typeof(DbProviderServices).Assembly.GetType("System.Data.SqlClient.SqlProviderServices", true);
                        FieldInfo field = type.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        object value = field == null ? null : field.GetValue(null);
                        if (value == null)
                        {
                            PropertyInfo property = type.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                            value = property == null ? null : property.GetValue(null, null);
                        }
                        sqlServices = value as DbProviderServices;
                        if (sqlServices == null)
                            throw new InvalidOperationException("System.Data.SqlClient.SqlProviderServices.Instance was not found in System.Data.Entity.");
                    }
                }
                return sqlServices;
            }
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            // The connection argument is ignored and never opened, so every connection gets the
            // 2008 manifest. SqlClient's provider services instead open the connection and take
            // the token from the server's version.
            return ManifestToken;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            EntityResources.Register();
            return SqlServices.GetProviderManifest(string.IsNullOrEmpty(manifestToken) ? ManifestToken : manifestToken);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            DbCommandDefinition sqlDefinition = SqlServices.CreateCommandDefinition(providerManifest, commandTree);
            DbCommand sqlCommand = sqlDefinition.CreateCommand();
            StandInCommand prototype = FromSqlCommand(sqlCommand);
            return new StandInCommandDefinition(prototype);
        }

        /// <summary>Turns a command of SqlClient (EF's generated one) into a stand-in command.</summary>
        public static StandInCommand FromSqlCommand(DbCommand sqlCommand)
        {
            var command = new StandInCommand
            {
                CommandText = sqlCommand.CommandText,
                CommandType = sqlCommand.CommandType
            };
            if (sqlCommand.CommandTimeout > 0)
                command.CommandTimeout = sqlCommand.CommandTimeout;
            foreach (DbParameter p in sqlCommand.Parameters)
                command.Parameters.Add(ToNpgsqlParameter(p));
            return command;
        }

        /// <summary>Copies a parameter with its type mapped to PostgreSQL; the name is kept, the size is not.</summary>
        public static NpgsqlParameter ToNpgsqlParameter(DbParameter p)
        {
            var np = new NpgsqlParameter
            {
                ParameterName = p.ParameterName,
                Direction = p.Direction,
                IsNullable = p.IsNullable,
                SourceColumn = p.SourceColumn,
                SourceVersion = p.SourceVersion,
                SourceColumnNullMapping = p.SourceColumnNullMapping
            };
            // Size is not copied: Npgsql would cut strings to it.
            NpgsqlDbType? type = null;
            var sp = p as SqlParameter;
            if (sp != null)
                type = Map(sp.SqlDbType);
            else
                type = Map(p.DbType);
            if (type.HasValue)
                np.NpgsqlDbType = type.Value;
            np.Value = p.Value;
            return np;
        }

        internal static NpgsqlDbType? Map(SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Bit: return NpgsqlDbType.Boolean;
                case SqlDbType.Int: return NpgsqlDbType.Integer;
                case SqlDbType.SmallInt:
                // TinyInt becomes Smallint, which also accepts negative values and values above
                // 255 that SQL Server's tinyint (0 to 255) rejects.
                case SqlDbType.TinyInt: return NpgsqlDbType.Smallint;
                case SqlDbType.BigInt: return NpgsqlDbType.Bigint;
                case SqlDbType.NVarChar:
                case SqlDbType.VarChar:
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.Text:
                case SqlDbType.NText:
                case SqlDbType.Xml: return NpgsqlDbType.Text;
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                case SqlDbType.SmallDateTime:
                // A Date parameter is sent as a PostgreSQL timestamp and so can carry a time of
                // day, whereas SqlClient sends a SqlDbType.Date value as the date alone.
                case SqlDbType.Date: return NpgsqlDbType.Timestamp;
                case SqlDbType.Time: return NpgsqlDbType.Time;
                case SqlDbType.DateTimeOffset: return NpgsqlDbType.TimestampTz;
                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney: return NpgsqlDbType.Numeric;
                case SqlDbType.Float: return NpgsqlDbType.Double;
                case SqlDbType.Real: return NpgsqlDbType.Real;
                case SqlDbType.UniqueIdentifier: return NpgsqlDbType.Uuid;
                case SqlDbType.VarBinary:
                case SqlDbType.Binary:
                case SqlDbType.Image:
                case SqlDbType.Timestamp: return NpgsqlDbType.Bytea;
                default: return null;
            }
        }

        internal static NpgsqlDbType? Map(DbType type)
        {
            switch (type)
            {
                case DbType.Boolean: return NpgsqlDbType.Boolean;
                case DbType.Int32: return NpgsqlDbType.Integer;
                case DbType.Int16:
                case DbType.Byte:
                case DbType.SByte: return NpgsqlDbType.Smallint;
                case DbType.Int64: return NpgsqlDbType.Bigint;
                case DbType.String:
                case DbType.AnsiString:
                case DbType.StringFixedLength:
                case DbType.AnsiStringFixedLength:
                case DbType.Xml: return NpgsqlDbType.Text;
                case DbType.DateTime:
                case DbType.DateTime2:
                case DbType.Date: return NpgsqlDbType.Timestamp;
                case DbType.Time: return NpgsqlDbType.Time;
                case DbType.DateTimeOffset: return NpgsqlDbType.TimestampTz;
                case DbType.Decimal:
                case DbType.Currency:
                case DbType.VarNumeric: return NpgsqlDbType.Numeric;
                case DbType.Double: return NpgsqlDbType.Double;
                case DbType.Single: return NpgsqlDbType.Real;
                case DbType.Guid: return NpgsqlDbType.Uuid;
                case DbType.Binary: return NpgsqlDbType.Bytea;
                default: return null;
            }
        }

        private sealed class StandInCommandDefinition : DbCommandDefinition
        {
            private readonly StandInCommand prototype;

            internal StandInCommandDefinition(StandInCommand prototype)
                : base(prototype)
            {
                this.prototype = prototype;
            }

            public override DbCommand CreateCommand()
            {
                return (DbCommand)prototype.Clone();
            }
        }
    }
}
