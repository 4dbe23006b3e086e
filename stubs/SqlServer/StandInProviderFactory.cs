// Stand-in for SQL Server (an ADO.NET provider over PostgreSQL), written for this project.
// The provider factory: invariant name "SqlServerStandIn", registered by hosts in app.config:
//   <system.data><DbProviderFactories>
//     <add name="SQL Server stand-in" invariant="SqlServerStandIn" description="SQL Server stand-in over PostgreSQL"
//          type="SqlServerStandIn.StandInProviderFactory, SqlServerStandIn"/>
//   </DbProviderFactories></system.data>
// EF SSDL files name it: Provider="SqlServerStandIn" ProviderManifestToken="2008".

using System;
using System.Data;
using System.Data.Common;
using System.Reflection;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>ADO.NET provider factory of the SQL Server stand-in (Npgsql underneath).</summary>
    public sealed class StandInProviderFactory : DbProviderFactory, IServiceProvider
    {
        /// <summary>The invariant name hosts register and SSDL files use as Provider.</summary>
        public const string InvariantName = "SqlServerStandIn";

        /// <summary>The instance DbProviderFactories hands out.</summary>
        public static readonly StandInProviderFactory Instance = new StandInProviderFactory();

        static StandInProviderFactory()
        {
            // The factory is resolved before EF loads any metadata: make the EDM resources available now.
            EntityResources.Register();
        }

        private StandInProviderFactory()
        {
        }

        /// <summary>
        /// Makes Mono's System.Data.Entity find its schema resources (see <see cref="EntityResources"/>). Called by the
        /// factory's static constructor; hosts may call it earlier. Safe to call more than once.
        /// </summary>
        public static void Register()
        {
            EntityResources.Register();
        }

        /// <summary>
        /// For hosts without the app.config entry (test runners, for one): adds the invariant name to
        /// DbProviderFactories' table in this process, as the &lt;DbProviderFactories&gt; entry would. Uses
        /// DbProviderFactories' private table (.NET Framework and Mono alike). Returns whether
        /// DbProviderFactories.GetFactory("SqlServerStandIn") answers with this factory afterwards.
        /// </summary>
        public static bool RegisterInvariantName()
        {
            Register();
            try
            {
                DbProviderFactory found = TryGetFactory();
                if (found is StandInProviderFactory)
                    return true;
                MethodInfo getTable = typeof(DbProviderFactories).GetMethod("GetProviderTable", BindingFlags.Static | BindingFlags.NonPublic);
                var table = getTable == null ? null : getTable.Invoke(null, null) as DataTable;
                if (table == null)
                    return false;
                lock (table)
                {
                    DataRow existing = null;
                    foreach (DataRow r in table.Rows)
                        if (string.Equals(r["InvariantName"] as string, InvariantName, StringComparison.OrdinalIgnoreCase))
                            existing = r;
                    if (existing == null)
                    {
                        DataRow row = table.NewRow();
                        row["Name"] = "SQL Server stand-in";
                        row["Description"] = "SQL Server stand-in over PostgreSQL";
                        row["InvariantName"] = InvariantName;
                        row["AssemblyQualifiedName"] = typeof(StandInProviderFactory).AssemblyQualifiedName;
                        table.Rows.Add(row);
                    }
                }
                return TryGetFactory() is StandInProviderFactory;
            }
            catch (Exception e)
            {
                StandInTrace.Write("RegisterInvariantName failed: " + e);
                return false;
            }
        }

        private static DbProviderFactory TryGetFactory()
        {
            try
            {
                return DbProviderFactories.GetFactory(InvariantName);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (System.Configuration.ConfigurationException)
            {
                return null;
            }
        }

        public override bool CanCreateDataSourceEnumerator { get { return false; } }

        public override DbConnection CreateConnection()
        {
            return new StandInConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new StandInCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new NpgsqlParameter();
        }

        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return new DbConnectionStringBuilder();
        }

        public override DbDataAdapter CreateDataAdapter()
        {
            return new StandInDataAdapter();
        }

        public override DbCommandBuilder CreateCommandBuilder()
        {
            return null;
        }

        /// <summary>Entity Framework asks for <see cref="System.Data.Common.DbProviderServices"/> here.</summary>
        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(DbProviderServices))
                return StandInProviderServices.Instance;
            return null;
        }
    }

    /// <summary>A data adapter over the stand-in's commands.</summary>
    public sealed class StandInDataAdapter : DbDataAdapter
    {
    }
}
