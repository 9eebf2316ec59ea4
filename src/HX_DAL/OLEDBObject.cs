/*
 * Runs SQL text, stored procedures and transaction batches against an OLE DB source, returning
 * readers, affected-row counts, scalars, DataSets or DataTables. Each public method forwards to a
 * protected worker that builds a fresh command and connection for that call, so the only state
 * shared between calls is the two connection strings. Queries use the read string, while
 * non-queries and transactions use the write string. Procedure calls go through giveCmdValue,
 * which binds parameter names to values by index after passing each value through
 * Filtration.ClearString. Readers are returned open, and each one closes its connection when the
 * caller closes the reader.
 */
using System;
using System.Data;
using System.Data.OleDb;
using HX_IDAL;

namespace HX_DAL
{
    /// <summary>
    /// 数据库抽象类
    /// </summary>
    public class OLEDBObject : IDbObject
    {
        /// <summary>
        /// Connection string for every query path: readers, scalars, DataSets and the DataTable
        /// builders, which read through a reader.
        /// </summary>
        private readonly string read;
        /// <summary>
        /// Connection string for the ExecuteNonQuery overloads and the transaction batch.
        /// </summary>
        private readonly string write;
        public OLEDBObject(string read, string write)
        {
            this.write = write;
            this.read = read;
        }
        /// <summary>
        /// Uses one connection string for both reading and writing.
        /// </summary>
        public OLEDBObject(string both) : this(both, both) { }

        /// <summary>
        /// 字符串过滤过滤
        /// </summary>
        /// <param name="s">传入的字符串</param>
        /// <returns>过滤后的字符串</returns>
        protected string clearString(string s)
        {
            // Delegates to Filtration.ClearString, which returns null for null; otherwise a quote
            // becomes &quot;, angle brackets become &lt; and &gt;, and a double hyphen becomes a
            // single dash character, so "a'b--c" comes back as "a&quot;b—c".
            return DbFactory.Filtration.ClearString(s);
        }

        /// <summary>
        /// 给Command赋值
        /// </summary>
        /// <param name="olecmd">Command</param>
        /// <param name="procedure">存储过程名称</param>
        /// <param name="p">参数数组</param>
        /// <param name="s">值数组</param>
        protected virtual bool giveCmdValue(OleDbCommand olecmd, string procedure, string[] p, string[] s)
        {
            // The command is set up as a stored procedure before any check, so it is already
            // configured even when the method then returns false.
            olecmd.CommandText = procedure;
            olecmd.CommandType = CommandType.StoredProcedure;
            // A null value array means a procedure with no parameters and counts as success. A
            // non-null value array needs a name array as well, because p.Length is read next.
            if (s != null)
            {
                // Names and values pair by index, so 3 names with 2 values rejects the call.
                // Callers turn false into null for readers, scalars and DataSets, and into 0 for
                // ExecuteNonQuery.
                if (s.Length != p.Length)
                {
                    return false;
                }
                for (int i = 0; i < s.Length; i++)
                {
                    // Each value is stored after filtering, so "O'Neil" is sent as "O&quot;Neil".
                    // Filtration.ReClearString reverses these replacements when the text is read
                    // back.
                    olecmd.Parameters.AddWithValue(p[i], this.clearString(s[i]));
                }
            }
            return true;
        }

        /// <summary>
        /// 方法
        /// </summary>
        /// <param name="cmdtext">sql语句</param>
        /// <returns>结果集</returns>
        protected virtual IDataReader excuteReader(string cmdtext)
        {
            IDataReader result = null;
            OleDbCommand cmd = new OleDbCommand();
            // The connection is not disposed here because CommandBehavior.CloseConnection ties it
            // to the returned reader. The caller must close or dispose the reader to release the
            // connection.
            cmd.Connection = new OleDbConnection(read);
            cmd.CommandText = cmdtext;
            cmd.CommandType = CommandType.Text;
            try
            {
                cmd.Connection.Open();
                result = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return result;
            }
            catch
            {
                // If opening or executing fails, no reader exists to own the connection, so it is
                // closed here and the original exception is rethrown with its stack intact.
                cmd.Parameters.Clear();
                cmd.Connection.Close();
                throw;
            }
        }

        /// <summary>
        /// 方法
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>结果集</returns>
        protected virtual IDataReader excuteReader(string procedure, string[] p, string[] s)
        {
            OleDbCommand cmd = new OleDbCommand();
            IDataReader result = null;
            cmd.Connection = new OleDbConnection(read);
            // On a name/value count mismatch this returns null before any connection is opened, so
            // callers of this overload must check for null.
            if (!this.giveCmdValue(cmd, procedure, p, s))
                return null;
            try
            {
                cmd.Connection.Open();
                // As in the text overload, the open reader owns the connection from this point on.
                result = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return result;
            }
            catch
            {
                cmd.Parameters.Clear();
                cmd.Connection.Close();
                throw;
            }
        }

        /// <summary>
        /// 方法
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>影响的行数</returns>
        protected virtual int executeNonQuery(string cmdtext)
        {
            int result = 0;
            OleDbCommand cmd = new OleDbCommand();
            try
            {
                cmd.Connection = new OleDbConnection(write);
                cmd.Connection.Open();
                cmd.CommandText = cmdtext;
                cmd.CommandType = System.Data.CommandType.Text;
                // Returns the affected-row count that the provider reports for the statement.
                result = cmd.ExecuteNonQuery();
            }
            finally
            {
                // Runs on both success and failure, so every call closes its own write connection
                // before it returns or rethrows.
                cmd.Parameters.Clear();
                cmd.Connection.Close();
            }
            return result;
        }

        /// <summary>
        /// 方法
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>影响的行数</returns>
        protected virtual int executeNonQuery(string procedure, string[] p, string[] s)
        {
            int result = 0;
            OleDbCommand cmd = new OleDbCommand();
            try
            {
                cmd.Connection = new OleDbConnection(write);
                // A count mismatch returns 0 from inside try, and finally still runs and closes
                // the unopened connection. A result of 0 can therefore mean either a rejected call
                // or no affected rows.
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
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = new OleDbConnection(read);
            try
            {
                cmd.CommandText = cmdtext;
                cmd.CommandType = CommandType.Text;
                cmd.Connection.Open();
                // ExecuteScalar yields the first column of the first row, or null when the query
                // returns no rows.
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
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = new OleDbConnection(read);
            // A mismatch returns null before try, and the connection is never opened. Null is also
            // the result when the procedure returns no rows, so callers cannot tell the two cases
            // apart.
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
            OleDbCommand cmd = new OleDbCommand();
            OleDbConnection conn = new OleDbConnection(read);
            try
            {
                cmd.Connection = conn;
                cmd.CommandText = cmdtext;
                // The connection is opened before Fill, so the adapter leaves it open and the
                // finally block closes it.
                cmd.Connection.Open();
                OleDbDataAdapter oda = new OleDbDataAdapter();
                oda.SelectCommand = cmd;
                // Set after the adapter takes the command but before Fill, which is when the
                // adapter reads it.
                cmd.CommandType = CommandType.Text;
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
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = new OleDbConnection(read);
            try
            {
                // A mismatch returns null from inside try, and finally then closes the connection
                // that was never opened.
                if (!this.giveCmdValue(cmd, procedure, p, s))
                    return null;
                OleDbDataAdapter oda = new OleDbDataAdapter();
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
            // Open and BeginTransaction sit outside try, so a failure there propagates directly
            // and no rollback is attempted.
            OleDbConnection conn = new OleDbConnection(write);
            OleDbCommand cmd = new OleDbCommand();
            cmd.Connection = conn;
            cmd.Connection.Open();
            OleDbTransaction olet = conn.BeginTransaction();
            cmd.Transaction = olet;
            int result = 0;
            try
            {
                // Statements run in array order on one command inside one transaction. An empty
                // array commits nothing and returns 0.
                for (int i = 0; i < cmdtext.Length; i++)
                {
                    cmd.CommandText = cmdtext[i];
                    cmd.CommandType = CommandType.Text;
                    // Counts accumulate, so statements that affect 2, 0 and 5 rows give 7.
                    result += cmd.ExecuteNonQuery();
                }
                olet.Commit();
            }
            catch (Exception ex)
            {
                // A failure is written to the console instead of being rethrown, and the result
                // becomes 0. The rollback undoes every earlier statement in the batch.
                Console.WriteLine(ex.Message + "1");
                result = 0;
                try
                {
                    olet.Rollback();
                }
                catch (OleDbException ex1)
                {
                    // An OleDbException from Rollback is rethrown as a plain Exception with its
                    // message appended. Exceptions of other types from Rollback propagate
                    // unchanged.
                    throw new Exception("回滚失败！" + ex1.Message);
                }
            }
            finally
            {
                cmd.Parameters.Clear();
                // Runs after commit, after rollback, and when rollback throws, so the write
                // connection is always closed.
                conn.Close();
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
            // The public methods forward to the protected workers, so a subclass that overrides a
            // virtual worker also changes the matching public method. The DataSet and transaction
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
            // The table is built from a reader rather than an adapter, so column names and types
            // come from the reader's schema.
            IDataReader reader = this.excuteReader(cmdtext);
            DataTable result = new DataTable();
            try
            {
                // One column per field, typed by GetFieldType, so an integer field produces an
                // Int32 column.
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
                        // Each cell is written as text and converted back by the typed column, for
                        // example "12" into Int32. A null in a string column becomes "" because
                        // DBNull.ToString returns an empty string, while nulls in other columns
                        // stay DBNull.
                        dr[i] = reader.IsDBNull(i) && result.Columns[i].DataType != typeof(string)
                            ? DBNull.Value : (object)reader[i].ToString();
                    }
                    result.Rows.Add(dr);
                    dr = null;
                }
                // Closing the reader also closes the connection, here on success and in the catch
                // on failure.
                reader.Close();
                return result;
            }
            catch (Exception e)
            {
                reader.Close();
                // Wrapping keeps the original exception as InnerException but changes the thrown
                // type to Exception, so callers cannot catch OleDbException from this method
                // directly.
                throw new Exception(e.Message, e);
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
                            ? DBNull.Value : (object)reader[i].ToString();
                    }
                    result.Rows.Add(dr);
                    dr = null;
                }
                reader.Close();
                return result;
            }
            catch (Exception e)
            {
                // The null check applies only to that mismatch case; a non-null reader is closed,
                // which also releases its connection.
                if (reader != null)
                    reader.Close();
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// 事务
        /// </summary>
        /// <param name="cmdtext">批量SQL语句</param>
        /// <returns>影响的行数</returns>
        public int ExcuteTrans(string[] cmdtext)
        {
            // Returns the summed row count, or 0 after a rollback.
            return this.excuteTrans(cmdtext);
        }
    }
}
