// Stand-in for ODP.NET (Oracle.DataAccess.Client): no Oracle server runs here. It executes
// nothing: each command's text and parameters are written to System.Diagnostics.Trace; readers
// return no rows, scalars are null and output parameters DBNull.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;

using Oracle.DataAccess.Types;

namespace Oracle.DataAccess.Client
{
    /// <summary>
    /// Only the types this program names; ODP.NET's OracleDbType has many more, such as Clob, Date
    /// and Decimal.
    /// </summary>
    public enum OracleDbType
    {
        Blob, Char, Int16, Int32, Int64, NVarchar2, RefCursor, Varchar2
    }

    public enum OracleCollectionType
    {
        None, PLSQLAssociativeArray
    }

    /// <summary>
    /// Built here through a public constructor from a number and a message; ODP.NET's
    /// OracleException has no public constructor and also carries an Errors collection.
    /// </summary>
    public class OracleException : DbException
    {
        public OracleException(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; private set; }
    }

    public sealed class OracleConnection : DbConnection
    {
        private ConnectionState _State = ConnectionState.Closed;

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        /// <summary>
        /// Fixed values: ODP.NET reports the data source named in the connection string and, once
        /// open, the version the server gives.
        /// </summary>
        public override string Database { get { return string.Empty; } }
        public override string DataSource { get { return string.Empty; } }
        public override string ServerVersion { get { return "stand-in"; } }
        public override ConnectionState State { get { return _State; } }

        public static void ClearAllPools()
        {
            Trace.WriteLine("OracleConnection.ClearAllPools");
        }

        /// <summary>
        /// Only sets the state: no server is contacted, so an unusable connection string never
        /// fails here as it does with ODP.NET.
        /// </summary>
        public override void Open()
        {
            _State = ConnectionState.Open;
        }

        public override void Close()
        {
            _State = ConnectionState.Closed;
        }

        public override void ChangeDatabase(string databaseName)
        {
        }

        public new OracleCommand CreateCommand()
        {
            return new OracleCommand(string.Empty, this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        /// <summary>
        /// Accepts any isolation level and a closed connection; ODP.NET throws for both, supporting
        /// only ReadCommitted and Serializable.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            Trace.WriteLine("OracleConnection.BeginTransaction " + isolationLevel);
            return new OracleTransaction(this, isolationLevel);
        }

        protected override void Dispose(bool disposing)
        {
            _State = ConnectionState.Closed;
            base.Dispose(disposing);
        }
    }

    public sealed class OracleTransaction : DbTransaction
    {
        private readonly OracleConnection _Connection;
        private readonly IsolationLevel _IsolationLevel;

        internal OracleTransaction(OracleConnection connection, IsolationLevel isolationLevel)
        {
            _Connection = connection;
            _IsolationLevel = isolationLevel;
        }

        public override IsolationLevel IsolationLevel { get { return _IsolationLevel; } }
        protected override DbConnection DbConnection { get { return _Connection; } }

        /// <summary>
        /// Commit, Save and both Rollback overloads only trace: no work is kept or undone, since no
        /// command ever ran.
        /// </summary>
        public override void Commit()
        {
            Trace.WriteLine("OracleTransaction.Commit");
        }

        public override void Rollback()
        {
            Trace.WriteLine("OracleTransaction.Rollback");
        }

        public void Save(string savepointName)
        {
            Trace.WriteLine("OracleTransaction.Save " + savepointName);
        }

        public void Rollback(string savepointName)
        {
            Trace.WriteLine("OracleTransaction.Rollback " + savepointName);
        }
    }

    public sealed class OracleCommand : DbCommand
    {
        private readonly OracleParameterCollection _Parameters = new OracleParameterCollection();

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            CommandType = CommandType.Text;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public bool AddToStatementCache { get; set; }
        public new OracleConnection Connection { get; set; }
        public new OracleParameterCollection Parameters { get { return _Parameters; } }
        protected override DbConnection DbConnection { get { return Connection; } set { Connection = (OracleConnection)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return _Parameters; } }
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Writes the command to the trace and sets every output parameter to DBNull.
        /// </summary>
        private void _Execute(string how)
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("Connection must be open for this operation");
            Trace.WriteLine(string.Format("Oracle {0}: {1}", how, CommandText));
            foreach (OracleParameter parameter in _Parameters)
            {
                // InputOutput and ReturnValue parameters count as output here too, so a value
                // passed in is neither traced nor sent but replaced by DBNull.
                if (parameter.Direction == ParameterDirection.Input)
                    Trace.WriteLine(string.Format("    {0} {1} = {2}", parameter.ParameterName, parameter.OracleDbType, _Format(parameter.Value)));
                else
                    parameter.Value = DBNull.Value;
            }
        }

        private static string _Format(object value)
        {
            var bytes = value as byte[];
            if (bytes != null)
                return "0x" + BitConverter.ToString(bytes).Replace("-", string.Empty);
            var chars = value as char[];
            if (chars != null)
                return new string(chars);
            var array = value as Array;
            if (array != null)
                return "[" + string.Join(", ", array.Cast<object>().Select(_Format)) + "]";
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Always 0, where ODP.NET returns the rows a DML statement changed, or -1 for other
        /// statements.
        /// </summary>
        public override int ExecuteNonQuery()
        {
            _Execute("ExecuteNonQuery");
            return 0;
        }

        public override object ExecuteScalar()
        {
            _Execute("ExecuteScalar");
            return null;
        }

        public new OracleDataReader ExecuteReader()
        {
            _Execute("ExecuteReader");
            return new OracleDataReader();
        }

        /// <summary>
        /// behavior is ignored, so CommandBehavior.CloseConnection does not close the connection
        /// when the reader closes.
        /// </summary>
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return ExecuteReader();
        }

        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new OracleParameter();
        }
    }

    public sealed class OracleParameter : DbParameter, IDisposable
    {
        public OracleParameter()
        {
            Direction = ParameterDirection.Input;
        }

        public OracleParameter(string name, OracleDbType type) : this()
        {
            ParameterName = name;
            OracleDbType = type;
        }

        public OracleParameter(string name, OracleDbType type, int size) : this(name, type)
        {
            Size = size;
        }

        public OracleParameter(string name, OracleDbType type, ParameterDirection direction) : this(name, type)
        {
            Direction = direction;
        }

        public OracleParameter(string name, OracleDbType type, object value, ParameterDirection direction) : this(name, type, direction)
        {
            Value = value;
        }

        /// <summary>
        /// OracleDbType defaults to the enum's first member, Blob, where ODP.NET defaults to
        /// Varchar2, and it is not tied to DbType as in ODP.NET, where setting one sets the other.
        /// </summary>
        public OracleDbType OracleDbType { get; set; }
        public OracleCollectionType CollectionType { get; set; }
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class OracleParameterCollection : DbParameterCollection
    {
        private readonly List<OracleParameter> _Items = new List<OracleParameter>();

        public OracleParameter Add(OracleParameter parameter)
        {
            _Items.Add(parameter);
            return parameter;
        }

        public OracleParameter Add(string name, OracleDbType type)
        {
            return Add(new OracleParameter(name, type));
        }

        public OracleParameter Add(string name, OracleDbType type, ParameterDirection direction)
        {
            return Add(new OracleParameter(name, type, direction));
        }

        public OracleParameter Add(string name, OracleDbType type, object value, ParameterDirection direction)
        {
            return Add(new OracleParameter(name, type, value, direction));
        }

        public new OracleParameter this[int index]
        {
            get { return _Items[index]; }
            set { _Items[index] = value; }
        }

        public override int Count { get { return _Items.Count; } }
        public override object SyncRoot { get { return ((ICollection)_Items).SyncRoot; } }

        public override int Add(object value)
        {
            Add((OracleParameter)value);
            return _Items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values)
                Add(value);
        }

        public override void Clear() { _Items.Clear(); }
        public override bool Contains(object value) { return _Items.Contains((OracleParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)_Items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return _Items.GetEnumerator(); }
        public override int IndexOf(object value) { return _Items.IndexOf((OracleParameter)value); }
        public override int IndexOf(string parameterName) { return _Items.FindIndex(p => p.ParameterName == parameterName); }
        public override void Insert(int index, object value) { _Items.Insert(index, (OracleParameter)value); }
        public override void Remove(object value) { _Items.Remove((OracleParameter)value); }
        public override void RemoveAt(int index) { _Items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return _Items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return _Items[IndexOf(parameterName)]; }
        protected override void SetParameter(int index, DbParameter value) { _Items[index] = (OracleParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { _Items[IndexOf(parameterName)] = (OracleParameter)value; }
    }

    /// <summary>
    /// A reader over no rows: the stand-in's answer to every query.
    /// </summary>
    public sealed class OracleDataReader : DbDataReader
    {
        private bool _Closed;

        /// <summary>
        /// Read returns false even after Close, where ODP.NET throws on a closed reader.
        /// </summary>
        public override bool Read() { return false; }
        public override bool NextResult() { return false; }
        public override int FieldCount { get { return 0; } }
        public override int Depth { get { return 0; } }
        public override bool HasRows { get { return false; } }
        public override bool IsClosed { get { return _Closed; } }
        public override int RecordsAffected { get { return 0; } }
        public override void Close() { _Closed = true; }

        private static Exception _NoData() { return new InvalidOperationException("No data exists for the row/column."); }

        public override object this[int ordinal] { get { throw _NoData(); } }
        public override object this[string name] { get { throw _NoData(); } }
        public override bool GetBoolean(int ordinal) { throw _NoData(); }
        public override byte GetByte(int ordinal) { throw _NoData(); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { throw _NoData(); }
        public override char GetChar(int ordinal) { throw _NoData(); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { throw _NoData(); }
        public override string GetDataTypeName(int ordinal) { throw _NoData(); }
        public override DateTime GetDateTime(int ordinal) { throw _NoData(); }
        public override decimal GetDecimal(int ordinal) { throw _NoData(); }
        public override double GetDouble(int ordinal) { throw _NoData(); }
        public override Type GetFieldType(int ordinal) { throw _NoData(); }
        public override float GetFloat(int ordinal) { throw _NoData(); }
        public override Guid GetGuid(int ordinal) { throw _NoData(); }
        public override short GetInt16(int ordinal) { throw _NoData(); }
        public override int GetInt32(int ordinal) { throw _NoData(); }
        public override long GetInt64(int ordinal) { throw _NoData(); }
        public override string GetName(int ordinal) { throw _NoData(); }
        public override int GetOrdinal(string name) { throw _NoData(); }
        public override string GetString(int ordinal) { throw _NoData(); }
        public override object GetValue(int ordinal) { throw _NoData(); }
        public override int GetValues(object[] values) { throw _NoData(); }
        public override bool IsDBNull(int ordinal) { throw _NoData(); }
        public OracleBlob GetOracleBlob(int ordinal) { throw _NoData(); }
        public OracleDecimal GetOracleDecimal(int ordinal) { throw _NoData(); }
        public override IEnumerator GetEnumerator() { return Enumerable.Empty<object>().GetEnumerator(); }
    }
}
