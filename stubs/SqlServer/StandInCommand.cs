// Stand-in for SQL Server (an ADO.NET provider over PostgreSQL), written for this project.
// A command that keeps the T-SQL it is given and runs its PostgreSQL rewrite through Npgsql.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>Command of the SQL Server stand-in: T-SQL in, PostgreSQL (via <see cref="TSqlRewriter"/>) out.</summary>
    public sealed class StandInCommand : DbCommand, ICloneable
    {
        private static readonly ConcurrentDictionary<string, string> RewriteCache = new ConcurrentDictionary<string, string>();

        private readonly NpgsqlCommand inner = new NpgsqlCommand();
        private string commandText = string.Empty;
        private CommandType commandType = CommandType.Text;
        private StandInConnection connection;
        private StandInTransaction transaction;
        private bool designTimeVisible = true;

        public StandInCommand()
        {
        }

        public StandInCommand(string commandText, StandInConnection connection = null)
        {
            CommandText = commandText;
            Connection = connection;
        }

        /// <summary>The Npgsql command underneath (its text is set at execution).</summary>
        public NpgsqlCommand Inner { get { return inner; } }

        /// <summary>The T-SQL as given.</summary>
        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? string.Empty; }
        }

        public override int CommandTimeout
        {
            get { return inner.CommandTimeout; }
            set { inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return commandType; }
            set { commandType = value; }
        }

        public override bool DesignTimeVisible
        {
            get { return designTimeVisible; }
            set { designTimeVisible = value; }
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return inner.UpdatedRowSource; }
            set { inner.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set
            {
                if (value != null && !(value is StandInConnection))
                    throw new ArgumentException("The SQL Server stand-in's commands need a StandInConnection, not " + value.GetType().FullName + ".");
                connection = (StandInConnection)value;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get { return transaction; }
            set
            {
                if (value != null && !(value is StandInTransaction))
                    throw new ArgumentException("The SQL Server stand-in's commands need a StandInTransaction, not " + value.GetType().FullName + ".");
                transaction = (StandInTransaction)value;
            }
        }

        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }

        protected override DbParameter CreateDbParameter()
        {
            return inner.CreateParameter();
        }

        public override void Cancel()
        {
            inner.Cancel();
        }

        public override void Prepare()
        {
            // nothing to do: statements are rewritten at execution
        }

        public override int ExecuteNonQuery()
        {
            PrepareInner();
            return Run(() => inner.ExecuteNonQuery());
        }

        public override object ExecuteScalar()
        {
            PrepareInner();
            return Run(() => inner.ExecuteScalar());
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            PrepareInner();
            // EF asks for SequentialAccess and may read a column more than once; Npgsql's buffered mode allows that.
            behavior &= ~CommandBehavior.SequentialAccess;
            return connection.OpenReader = Run(() => new StandInDataReader(inner.ExecuteReader(behavior)));
        }

        /// <summary>The PostgreSQL text this command runs (also what tracing prints).</summary>
        public string GetPostgreSqlText()
        {
            switch (commandType)
            {
                case CommandType.StoredProcedure:
                    var names = new List<string>();
                    foreach (NpgsqlParameter p in inner.Parameters)
                        if (p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput)
                            names.Add(p.ParameterName);
                    return TSqlRewriter.RewriteProcedureCall(commandText, names);
                case CommandType.TableDirect:
                    return "SELECT * FROM " + TSqlRewriter.QuoteName(commandText);
                default:
                    return RewriteCached(commandText);
            }
        }

        /// <summary>T-SQL -> PostgreSQL, cached (EF repeats its statements).</summary>
        public static string RewriteCached(string sql)
        {
            if (sql == null) return null;
            string result;
            if (RewriteCache.TryGetValue(sql, out result))
                return result;
            result = TSqlRewriter.Rewrite(sql);
            if (RewriteCache.Count < 2000)
                RewriteCache[sql] = result;
            return result;
        }

        private void PrepareInner()
        {
            if (connection == null)
                throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
            connection.OpenReader?.Detach();
            inner.Connection = connection.Inner;
            inner.Transaction = transaction == null ? null : transaction.Inner;
            inner.CommandType = CommandType.Text;
            inner.CommandText = GetPostgreSqlText();
            StandInTrace.Sql(commandText, inner.CommandText);
        }

        private T Run<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (Exception e)
            {
                StandInTrace.Failure(commandText, inner.CommandText, e);
                throw;
            }
        }

        public object Clone()
        {
            var copy = new StandInCommand
            {
                CommandText = commandText,
                CommandType = commandType,
                connection = connection,
                transaction = transaction,
                designTimeVisible = designTimeVisible
            };
            copy.inner.CommandTimeout = inner.CommandTimeout;
            copy.inner.UpdatedRowSource = inner.UpdatedRowSource;
            foreach (NpgsqlParameter p in inner.Parameters)
                copy.inner.Parameters.Add(p.Clone());
            return copy;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Tracing to standard error when the environment variable SQLSTANDIN_TRACE is set (1/true/sql/all).</summary>
    internal static class StandInTrace
    {
        internal static readonly bool Enabled;

        static StandInTrace()
        {
            string v = Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE");
            Enabled = !string.IsNullOrEmpty(v) && v != "0" && !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase);
        }

        internal static void Write(string message)
        {
            if (Enabled)
                Console.Error.WriteLine("[SqlServerStandIn] " + message);
        }

        internal static void Sql(string tsql, string pgsql)
        {
            if (Enabled)
                Console.Error.WriteLine("[SqlServerStandIn] T-SQL:\n" + tsql + "\n[SqlServerStandIn] PostgreSQL:\n" + pgsql);
        }

        internal static void Failure(string tsql, string pgsql, Exception e)
        {
            if (Enabled)
                Console.Error.WriteLine("[SqlServerStandIn] FAILED (" + e.GetType().Name + ": " + e.Message + ")\n" + pgsql);
        }
    }
}
