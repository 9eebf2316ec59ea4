/*
 * Runs SQL text, stored procedures and transaction batches against SQL Server through SqlClient,
 * returning readers, affected-row counts, scalars, DataSets or DataTables. Public methods forward
 * to protected workers, and each worker creates its own command and connection. The only state
 * shared across calls is the two connection strings: read for queries, write for non-queries and
 * transactions. Stored-procedure calls bind names to values by index through giveCmdValue, which
 * passes each value exactly as given. Returned readers keep their connection open until the caller
 * closes them.
 */
using System.Data;
using System.Data.SqlClient;
using HX_IDAL;

namespace HX_DAL
{
    /// <summary>
    /// 数据库抽象类
    /// </summary>
    public class SQLDBObject : IDbObject
    {
        /// <summary>
        /// Connection string for readers, scalars, DataSets and the DataTable builders.
        /// </summary>
        private readonly string read;
        /// <summary>
        /// Connection string for the ExecuteNonQuery overloads and the transaction batch.
        /// </summary>
        private readonly string write;
        public SQLDBObject(string read, string write)
        {
            this.write = write;
            this.read = read;
        }
        /// <summary>
        /// Uses one connection string for both reading and writing.
        /// </summary>
        public SQLDBObject(string both) : this(both, both) { }
        
        /// <summary>
        /// 字符串过滤过滤
        /// </summary>
        /// <param name="s">传入的字符串</param>
        /// <returns>过滤后的字符串</returns>
        protected string clearString(string s)
        {
            return DbFactory.Filtration.ClearString(s);
        }

        /// <summary>
        /// 给Command赋值
        /// </summary>
        /// <param name="sqlcmd">Command</param>
        /// <param name="procedure">存储过程名称</param>
        /// <param name="p">参数数组</param>
        /// <param name="s">值数组</param>
        protected virtual bool giveCmdValue(SqlCommand sqlcmd, string procedure, string[] p, string[] s)
        {
            // The command becomes a stored-procedure call before the count check, so it is
            // configured even when false is returned.
            sqlcmd.CommandText = procedure;
            sqlcmd.CommandType = CommandType.StoredProcedure;
            // A null value array means no parameters and counts as success. A non-null value array
            // requires a name array, because p.Length is read next.
            if (s != null) {
                // Names and values pair by index, so 2 names with 3 values rejects the call.
                // Callers map false to null, or to 0 for ExecuteNonQuery.
                if (s.Length != p.Length)
                {
                    return false;
                }
                for (int i = 0; i < s.Length; i++)
                {
                    // Values go in as strings exactly as given, so a quote in "O'Neil" reaches the
                    // procedure unchanged. AddWithValue infers the parameter type from each
                    // string.
                    sqlcmd.Parameters.AddWithValue(p[i], s[i]);
                }
            }
            return true;
        }
        

        /// <summary>
        /// 产生结果集
        /// </summary>
        /// <param name="cmdtext">sql语句</param>
        /// <returns>结果集流</returns>
        protected virtual IDataReader excuteReader(string cmdtext)
        {
            SqlDataReader result = null;
            var sqlcmd = new SqlCommand();
            try
            {
                sqlcmd.Connection = new SqlConnection(read);
                sqlcmd.CommandText = cmdtext;
                sqlcmd.CommandType = CommandType.Text;
                sqlcmd.Connection.Open();
                // CommandBehavior.CloseConnection hands the connection to the reader, so the
                // caller must close or dispose the reader to release it.
                result = sqlcmd.ExecuteReader(CommandBehavior.CloseConnection);
                sqlcmd.Parameters.Clear();
                return result;
            }
            catch (System.Exception e)
            {
                // If opening or executing fails, no reader owns the connection yet, so it is
                // closed here before the exception is thrown again.
                sqlcmd.Parameters.Clear();
                sqlcmd.Connection.Close();
                throw e;
            }
        }

        /// <summary>
        /// 产生结果集
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>结果集流</returns>
        protected virtual IDataReader excuteReader(string procedure, string[] p, string[] s)
        {
            SqlDataReader result = null;
            SqlCommand sqlcmd = new SqlCommand();
            try
            {
                SqlConnection conn = new SqlConnection(read);
                sqlcmd.Connection = conn;
                // A mismatch returns null from inside try. Nothing has thrown, so the catch does
                // not run, and the connection was never opened.
                if (!this.giveCmdValue(sqlcmd, procedure, p, s))
                    return null;
                conn.Open();
                // From here on the open reader owns the connection, as in the text overload.
                result = sqlcmd.ExecuteReader(CommandBehavior.CloseConnection);
                sqlcmd.Parameters.Clear();
                return result;

            }
            catch (System.Exception e)
            {
                sqlcmd.Parameters.Clear();
                sqlcmd.Connection.Close();
                throw e;
            }

        }

        /// <summary>
        /// 返回影响行数
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>影响的行数</returns>
        protected virtual int executeNonQuery(string cmdtext)
        {
            int result = 0;
            var cmd = new SqlCommand();
            try
            {
                cmd.Connection = new SqlConnection(write);
                cmd.Connection.Open();
                cmd.CommandText = cmdtext;
                cmd.CommandType = CommandType.Text;
                // Returns the affected-row count that the server reports for the statement.
                result = cmd.ExecuteNonQuery();
            }
            finally
            {
                // Runs on both success and failure, so each call closes its own write connection.
                cmd.Parameters.Clear();
                cmd.Connection.Close();
            }
            return result;
        }

        /// <summary>
        /// 返回影响行数
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>影响的行数</returns>
        protected virtual int executeNonQuery(string procedure, string[] p, string[] s)
        {
            int result = 0;
            var cmd = new SqlCommand();
            try
            {
                cmd.Connection = new SqlConnection(write);
                // A mismatch returns 0 from inside try, and finally still closes the unopened
                // connection. A result of 0 therefore covers both a rejected call and no affected
                // rows.
                if (!this.giveCmdValue(cmd, procedure, p, s))
                    return 0;
                cmd.Connection.Open();
                result = cmd.ExecuteNonQuery();
            }
            finally
            {
                cmd.Parameters.Clear();
                cmd.Connection.Close();
            }
            return result;
        }

        /// <summary>
        /// 返回首行首列
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>首行首列</returns>
        protected virtual object excuteScalar(string cmdtext)
        {
            object result;
            var cmd = new SqlCommand();
            try
            {
                cmd.Connection = new SqlConnection(read);
                cmd.CommandText = cmdtext;
                cmd.CommandType = CommandType.Text;
                cmd.Connection.Open();
                // ExecuteScalar returns the first column of the first row. It gives null when no
                // rows come back and DBNull.Value when that cell is NULL.
                result = cmd.ExecuteScalar();
            }
            finally
            {
                cmd.Parameters.Clear();
                cmd.Connection.Close();
            }
            return result;
        }

        /// <summary>
        /// 返回首行首列
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>首行首列</returns>
        protected virtual object excuteScalar(string procedure, string[] p, string[] s)
        {
            object result;
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = new SqlConnection(read);
            // A mismatch returns null before try, without opening the connection. That null looks
            // the same as a procedure that returns no rows.
            if (!this.giveCmdValue(cmd, procedure, p, s))
                return null;
            try
            {
                cmd.Connection.Open();
                result = cmd.ExecuteScalar();
            }
            finally
            {
                cmd.Parameters.Clear();
                cmd.Connection.Close();
            }
            return result;
        }

        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>数据集</returns>
        protected DataSet excuteDataSet(string cmdtext)
        {
            DataSet result = new DataSet();
            var cmd = new SqlCommand();
            try
            {
                cmd.Connection = new SqlConnection(read);
                cmd.CommandText = cmdtext;
                cmd.CommandType = CommandType.Text;
                // Opening before Fill makes the adapter leave the connection open, so the finally
                // block is what closes it.
                cmd.Connection.Open();
                SqlDataAdapter oda = new SqlDataAdapter();
                oda.SelectCommand = cmd;
                // Fill adds one DataTable for each result set the statement returns.
                oda.Fill(result);
            }
            finally
            {
                cmd.Parameters.Clear();
                cmd.Connection.Close();
            }
            return result;
        }

        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>数据集</returns>
        protected DataSet excuteDataSet(string procedure, string[] p, string[] s)
        {
            DataSet result = new DataSet();
            SqlCommand cmd = new SqlCommand();
            try
            {
                cmd.Connection = new SqlConnection(read);
                // A mismatch returns null from inside try, and finally then closes the connection
                // that was never opened.
                if (!this.giveCmdValue(cmd, procedure, p, s))
                    return null;
                SqlDataAdapter oda = new SqlDataAdapter();
                oda.SelectCommand = cmd;
                cmd.Connection.Open();
                oda.Fill(result);
            }
            finally
            {
                cmd.Parameters.Clear();
                cmd.Connection.Close();
            }
            return result;
        }
        
        /// <summary>
        /// 事务
        /// </summary>
        /// <param name="cmdtext">批量SQL语句</param>
        /// <returns>影响的行数</returns>
        protected int excuteTrans(string[] cmdtext)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = new SqlConnection(write);
            // Opening the connection and beginning the transaction happen outside try, so a
            // failure there propagates without a rollback attempt.
            cmd.Connection.Open();
            SqlTransaction sqlt = cmd.Connection.BeginTransaction();
            cmd.Transaction = sqlt;
            int result = 0;
            try
            {
                // Statements run in array order on one command inside one transaction. An empty
                // array commits at once and returns 0.
                for (int i = 0; i < cmdtext.Length; i++)
                {
                    cmd.CommandText = cmdtext[i];
                    cmd.CommandType = CommandType.Text;
                    // Counts accumulate, so 2, 0 and 5 affected rows give 7. SqlClient reports -1
                    // for statements without a row count, and that -1 is added as is.
                    result += cmd.ExecuteNonQuery();
                }
                sqlt.Commit();
            }
            catch (System.Exception ex)
            {
                // A failure is written to the console and not rethrown, and the result becomes 0.
                // The rollback undoes every earlier statement in the batch.
                System.Console.WriteLine(ex.Message + "1");
                result = 0;
                try
                {
                    sqlt.Rollback();
                }
                catch (System.Data.SqlClient.SqlException ex1)
                {
                    // A SqlException from Rollback is rethrown as a plain Exception carrying its
                    // message. Exceptions of other types from Rollback propagate unchanged.
                    throw new System.Exception("异常信息：" + ex1.Message);
                }
            }
            finally
            {
                cmd.Parameters.Clear();
                // Runs after commit, after rollback, and when rollback throws, so the write
                // connection is always closed.
                cmd.Connection.Close();
            }
            return result;
        }

        /// <summary>
        /// 产生结果集
        /// </summary>
        /// <param name="cmdtext">sql语句</param>
        /// <returns>结果集</returns>
        public IDataReader ExcuteReader(string cmdtext)
        {
            // The public methods forward to the protected workers, so overriding a virtual worker
            // in a subclass also changes the matching public method. The DataSet and transaction
            // workers are not virtual.
            return this.excuteReader(cmdtext);
        }

        /// <summary>
        /// 产生结果集
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>结果集</returns>
        public IDataReader ExcuteReader(string procedure, string[] p, string[] s)
        {
            return this.excuteReader(procedure, p, s);
        }

        /// <summary>
        /// 返回影响行数
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>影响的行数</returns>
        public int ExecuteNonQuery(string cmdtext)
        {
            return this.executeNonQuery(cmdtext);
        }

        /// <summary>
        /// 返回影响行数
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>影响的行数</returns>
        public int ExecuteNonQuery(string procedure, string[] p, string[] s)
        {
            return this.executeNonQuery(procedure, p, s);
        }

        /// <summary>
        /// 返回首行首列
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>首行首列</returns>
        public object ExcuteScalar(string cmdtext)
        {
            return this.excuteScalar(cmdtext);
        }

        /// <summary>
        /// 返回首行首列
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>首行首列</returns>
        public object ExcuteScalar(string procedure, string[] p, string[] s)
        {
            return this.excuteScalar(procedure, p, s);
        }

        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>数据集</returns>
        public DataSet ExcuteDataSet(string cmdtext)
        {
            return this.excuteDataSet(cmdtext);
        }

        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>数据集</returns>
        public DataSet ExcuteDataSet(string procedure, string[] p, string[] s)
        {
            return this.excuteDataSet(procedure, p, s);
        }

        /// <summary>
        /// 返回一个DataTable
        /// </summary>
        /// <param name="cmdtext">sql语句</param>
        /// <returns>一个DataTable</returns>
        public DataTable ExcuteDataTable(string cmdtext)
        {
            // The table is built from a reader, not an adapter, so its columns follow the reader's
            // schema.
            IDataReader reader = this.excuteReader(cmdtext);
            DataTable result = new DataTable();
            try
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    DataColumn dc = new DataColumn();
                    // The column type comes from the reader, so an int field gives an Int32 column
                    // that then parses the text written into it.
                    dc.DataType = reader.GetFieldType(i);
                    dc.ColumnName = reader.GetName(i);
                    result.Columns.Add(dc);
                }
                while (reader.Read())
                {
                    DataRow dr = result.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Every cell is stored as ToString(), and values rely on the column accepting
                        // that text, for example "12" into an Int32 column; DBNull becomes an empty
                        // string in a string column and stays DBNull in a typed one.
                        dr[i] = reader.IsDBNull(i) && result.Columns[i].DataType != typeof(string)
                            ? System.DBNull.Value : (object)reader[i].ToString();
                    }
                    result.Rows.Add(dr);
                    dr = null;
                }
                // Closing the reader also closes its connection through CloseConnection, on
                // success here and on failure in the catch.
                reader.Close();
                return result;
            }
            catch (System.Exception e)
            {
                reader.Close();
                // Wrapping keeps the original exception as InnerException but throws a plain
                // Exception, so callers cannot catch SqlException from this method directly.
                throw new System.Exception(e.Message, e);
            }
        }

        /// <summary>
        /// 返回一个DataTable
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>一个DataTable</returns>
        public DataTable ExcuteDataTable(string procedure, string[] p, string[] s)
        {
            // This overload returns null on a name/value count mismatch. In that case
            // reader.FieldCount below throws NullReferenceException, which the catch wraps.
            IDataReader reader = this.excuteReader(procedure, p, s);
            DataTable result = new DataTable();
            try
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    DataColumn dc = new DataColumn();
                    dc.DataType = reader.GetFieldType(i);
                    dc.ColumnName = reader.GetName(i);
                    result.Columns.Add(dc);
                }
                while (reader.Read())
                {
                    DataRow dr = result.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        dr[i] = reader.IsDBNull(i) && result.Columns[i].DataType != typeof(string)
                            ? System.DBNull.Value : (object)reader[i].ToString();
                    }
                    result.Rows.Add(dr);
                    dr = null;
                }
                reader.Close();
                return result;
            }
            catch (System.Exception e)
            {
                // The null check covers only that mismatch case; closing a real reader also
                // releases its connection.
                if (reader != null)
                    reader.Close();
                throw new System.Exception(e.Message, e);
            }
        }
        
        /// <summary>
        /// 事务
        /// </summary>
        /// <param name="cmdtext">批量SQL语句</param>
        /// <returns>影响的行数</returns>
        public int ExcuteTrans(string[] cmdtext)
        {
            // Returns the summed row count, or 0 when the batch was rolled back.
            return this.excuteTrans(cmdtext);
        }
    }
}
