// Stand-in for SQL Server (an ADO.NET provider over PostgreSQL), written for this project.
// A connection that takes SqlClient connection strings and opens Npgsql underneath.

using System;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>Connection of the SQL Server stand-in: SqlClient connection string outside, Npgsql inside.</summary>
    public sealed class StandInConnection : DbConnection
    {
        private readonly NpgsqlConnection inner = new NpgsqlConnection();
        private string connectionString = string.Empty;

        public StandInConnection()
        {
            inner.StateChange += OnInnerStateChange;
        }

        public StandInConnection(string connectionString)
            : this()
        {
            ConnectionString = connectionString;
        }

        /// <summary>The last reader opened on this connection while open: detached (<see cref="StandInDataReader.Detach"/>) when another command runs.</summary>
        internal StandInDataReader OpenReader { get; set; }

        /// <summary>The Npgsql connection underneath.</summary>
        public NpgsqlConnection Inner { get { return inner; } }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value ?? string.Empty;
                inner.ConnectionString = ConnectionStrings.ToNpgsql(connectionString);
            }
        }

        public override int ConnectionTimeout { get { return inner.ConnectionTimeout; } }

        public override string Database
        {
            get
            {
                string db = ConnectionStrings.GetDatabase(connectionString);
                return db.Length > 0 ? db : inner.Database;
            }
        }

        public override string DataSource
        {
            get
            {
                string ds = ConnectionStrings.GetDataSource(connectionString);
                return ds.Length > 0 ? ds : inner.DataSource;
            }
        }

        public override string ServerVersion { get { return inner.ServerVersion; } }

        public override ConnectionState State { get { return inner.State; } }

        protected override DbProviderFactory DbProviderFactory { get { return StandInProviderFactory.Instance; } }

        public override void ChangeDatabase(string databaseName)
        {
            inner.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            inner.Open();
        }

        public override void Close()
        {
            inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            OpenReader?.Detach();
            return new StandInTransaction(this, inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand()
        {
            return new StandInCommand { Connection = this };
        }

        public override void EnlistTransaction(System.Transactions.Transaction transaction)
        {
            inner.EnlistTransaction(transaction);
        }

        public override DataTable GetSchema()
        {
            return inner.GetSchema();
        }

        public override DataTable GetSchema(string collectionName)
        {
            return inner.GetSchema(collectionName);
        }

        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            return inner.GetSchema(collectionName, restrictionValues);
        }

        private void OnInnerStateChange(object sender, StateChangeEventArgs e)
        {
            if (e.CurrentState == ConnectionState.Closed)
                OpenReader = null; // its rows went with the connection, which another may use now
            OnStateChange(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.StateChange -= OnInnerStateChange;
                if (inner.State != ConnectionState.Closed)
                    OnStateChange(new StateChangeEventArgs(inner.State, ConnectionState.Closed));
                inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Transaction of the SQL Server stand-in.</summary>
    public sealed class StandInTransaction : DbTransaction
    {
        private readonly StandInConnection connection;
        private readonly NpgsqlTransaction inner;

        internal StandInTransaction(StandInConnection connection, NpgsqlTransaction inner)
        {
            this.connection = connection;
            this.inner = inner;
        }

        /// <summary>The Npgsql transaction underneath.</summary>
        public NpgsqlTransaction Inner { get { return inner; } }

        public override IsolationLevel IsolationLevel { get { return inner.IsolationLevel; } }

        protected override DbConnection DbConnection
        {
            get { return inner.Connection == null ? null : connection; }
        }

        public override void Commit()
        {
            inner.Commit();
        }

        public override void Rollback()
        {
            inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
