// Stand-in for SQL Server (an ADO.NET provider over PostgreSQL), written for this project.
// A data reader over Npgsql's that converts where PostgreSQL's types are wider than SQL Server's
// (count/sum give bigint, avg gives numeric, ...): GetInt32 on a bigint column converts instead of throwing.

using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace SqlServerStandIn
{
    /// <summary>Data reader of the SQL Server stand-in.</summary>
    public sealed class StandInDataReader : DbDataReader
    {
        private DbDataReader inner;
        private bool onRow;

        internal StandInDataReader(DbDataReader inner)
        {
            this.inner = inner;
        }

        public override int Depth { get { return inner.Depth; } }
        public override int FieldCount { get { return inner.FieldCount; } }
        public override bool HasRows { get { return inner.HasRows; } }
        public override bool IsClosed { get { return inner.IsClosed; } }
        public override int RecordsAffected { get { return inner.RecordsAffected; } }
        public override int VisibleFieldCount { get { return inner.VisibleFieldCount; } }

        public override object this[int ordinal] { get { return inner[ordinal]; } }
        public override object this[string name] { get { return inner[name]; } }

        public override bool Read() { return onRow = inner.Read(); }
        public override bool NextResult() { onRow = false; return inner.NextResult(); }
        public override void Close() { inner.Close(); }
        public override DataTable GetSchemaTable() { return inner.GetSchemaTable(); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this, false); }

        public override string GetName(int ordinal) { return inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return inner.GetOrdinal(name); }
        public override string GetDataTypeName(int ordinal) { return inner.GetDataTypeName(ordinal); }
        public override Type GetFieldType(int ordinal) { return inner.GetFieldType(ordinal); }
        public override object GetValue(int ordinal) { return inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return inner.GetValues(values); }
        public override bool IsDBNull(int ordinal) { return inner.IsDBNull(ordinal); }

        public override bool GetBoolean(int ordinal) { return Get(ordinal, inner.GetBoolean); }
        public override byte GetByte(int ordinal) { return Get(ordinal, inner.GetByte); }
        public override char GetChar(int ordinal) { return Get(ordinal, inner.GetChar); }
        public override DateTime GetDateTime(int ordinal) { return Get(ordinal, inner.GetDateTime); }
        public override decimal GetDecimal(int ordinal) { return Get(ordinal, inner.GetDecimal); }
        public override double GetDouble(int ordinal) { return Get(ordinal, inner.GetDouble); }
        public override float GetFloat(int ordinal) { return Get(ordinal, inner.GetFloat); }
        public override Guid GetGuid(int ordinal) { return Get(ordinal, inner.GetGuid); }
        public override short GetInt16(int ordinal) { return Get(ordinal, inner.GetInt16); }
        public override int GetInt32(int ordinal) { return Get(ordinal, inner.GetInt32); }
        public override long GetInt64(int ordinal) { return Get(ordinal, inner.GetInt64); }
        public override string GetString(int ordinal) { return Get(ordinal, inner.GetString); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override T GetFieldValue<T>(int ordinal)
        {
            return Get(ordinal, inner.GetFieldValue<T>);
        }

        private T Get<T>(int ordinal, Func<int, T> typed)
        {
            try
            {
                return typed(ordinal);
            }
            catch (InvalidCastException)
            {
                object value = inner.GetValue(ordinal);
                if (value == null || value is DBNull)
                    throw;
                Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (target == typeof(Guid) && value is string)
                    return (T)(object)Guid.Parse((string)value);
                if (target == typeof(string))
                    return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
                if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                    return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                throw;
            }
        }

        /// <summary>
        /// SQL Server with MultipleActiveResultSets (EF's connection strings have it) runs a command while a reader is open;
        /// PostgreSQL does not: the open reader keeps its current and remaining rows in memory and frees the connection.
        /// </summary>
        internal void Detach()
        {
            if (inner.IsClosed || inner is DataTableReader)
                return;
            var table = new DataTable();
            for (int i = 0; i < inner.FieldCount; i++)
                table.Columns.Add(table.Columns.Contains(inner.GetName(i)) ? inner.GetName(i) + "#" + i : inner.GetName(i), inner.GetFieldType(i));
            var values = new object[inner.FieldCount];
            for (bool row = onRow || inner.Read(); row; row = inner.Read())
            {
                inner.GetValues(values);
                table.Rows.Add(values);
            }
            inner.Dispose();
            inner = table.CreateDataReader();
            if (onRow)
                inner.Read();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
