// Stand-in for System.Data.OleDb, whose calls work on Windows only. It holds just the classes and
// members that HX_DAL.OLEDBObject calls, and hands each call on to the matching System.Data.SqlClient
// object. It serves the provider SQLOLEDB: SqlConnection gets the connection string less its Provider part.
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal readonly SqlConnection Inner;

        public OleDbConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            // Unlike System.Data.OleDb, which takes any installed OLE DB provider, this stub
            // throws NotSupportedException in the constructor for every provider but SQLOLEDB.
            if (!"SQLOLEDB".Equals(builder["Provider"] as string, StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("This stand-in serves the provider SQLOLEDB only.");
            builder.Remove("Provider");
            Inner = new SqlConnection(builder.ConnectionString);
        }

        public void Open() { Inner.Open(); }

        public void Close() { Inner.Close(); }

        public OleDbTransaction BeginTransaction() { return new OleDbTransaction(Inner.BeginTransaction()); }
    }

    public class OleDbTransaction
    {
        internal readonly SqlTransaction Inner;

        internal OleDbTransaction(SqlTransaction inner) { Inner = inner; }

        public void Commit() { Inner.Commit(); }

        public void Rollback()
        {
            try
            {
                Inner.Rollback();
            }
            catch (SqlException e)
            {
                throw new OleDbException(e.Message, e);
            }
        }
    }

    public class OleDbCommand
    {
        internal readonly SqlCommand Inner = new SqlCommand();
        private OleDbConnection connection;
        private OleDbTransaction transaction;

        public OleDbCommand() { Parameters = new OleDbParameterCollection(Inner.Parameters); }

        public OleDbConnection Connection
        {
            get { return connection; }
            set { connection = value; Inner.Connection = value?.Inner; }
        }

        public OleDbTransaction Transaction
        {
            get { return transaction; }
            set { transaction = value; Inner.Transaction = value?.Inner; }
        }

        public string CommandText { get { return Inner.CommandText; } set { Inner.CommandText = value; } }

        public CommandType CommandType { get { return Inner.CommandType; } set { Inner.CommandType = value; } }

        public OleDbParameterCollection Parameters { get; }

        /// <summary>
        /// This gives back the SqlClient reader as a DbDataReader, where the library returns an
        /// OleDbDataReader.
        /// </summary>
        public DbDataReader ExecuteReader(CommandBehavior behavior) { return Inner.ExecuteReader(behavior); }

        public int ExecuteNonQuery() { return Inner.ExecuteNonQuery(); }

        public object ExecuteScalar() { return Inner.ExecuteScalar(); }
    }

    public class OleDbParameterCollection
    {
        private readonly SqlParameterCollection inner;

        internal OleDbParameterCollection(SqlParameterCollection inner) { this.inner = inner; }

        /// <summary>
        /// Returns nothing here; the library's AddWithValue returns the added OleDbParameter.
        /// </summary>
        public void AddWithValue(string parameterName, object value) { inner.AddWithValue(parameterName, value); }

        public void Clear() { inner.Clear(); }
    }

    public class OleDbDataAdapter
    {
        public OleDbCommand SelectCommand { get; set; }

        public int Fill(DataSet dataSet) { return new SqlDataAdapter(SelectCommand.Inner).Fill(dataSet); }
    }

    public class OleDbException : DbException
    {
        public OleDbException(string message, Exception innerException) : base(message, innerException) { }
    }
}
