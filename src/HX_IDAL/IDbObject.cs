using System.Data;

namespace HX_IDAL
{
    /// <summary>
    /// 数据库抽象类
    /// </summary>
    public interface IDbObject
    {
        /// <summary>
        /// 产生结果集
        /// </summary>
        /// <param name="cmdtext">sql语句</param>
        /// <returns>结果集</returns>
        IDataReader ExcuteReader(string cmdtext);

        /// <summary>
        /// 产生结果集
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>结果集</returns>
        IDataReader ExcuteReader(string procedure, string[] p, string[] s);

        /// <summary>
        /// 返回影响行数
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>影响的行数</returns>
        int ExecuteNonQuery(string cmdtext);

        /// <summary>
        /// 返回影响行数
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>影响的行数</returns>
        int ExecuteNonQuery(string procedure, string[] p, string[] s);

        /// <summary>
        /// 返回首行首列
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>首行首列</returns>
        object ExcuteScalar(string cmdtext);

        /// <summary>
        /// 返回首行首列
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>首行首列</returns>
        object ExcuteScalar(string procedure, string[] p, string[] s);

        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="cmdtext">SQL语句</param>
        /// <returns>数据集</returns>
        DataSet ExcuteDataSet(string cmdtext);

        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>数据集</returns>
        DataSet ExcuteDataSet(string procedure, string[] p, string[] s);

        /// <summary>
        /// 返回一个DataTable
        /// </summary>
        /// <param name="cmdtext">sql语句</param>
        /// <returns>一个DataTable</returns>
        DataTable ExcuteDataTable(string cmdtext);

        /// <summary>
        /// 返回一个DataTable
        /// </summary>
        /// <param name="procedure">存储过程</param>
        /// <param name="p">存储过程参数名数组</param>
        /// <param name="s">存储过程参数值数组</param>
        /// <returns>一个DataTable</returns>
        DataTable ExcuteDataTable(string procedure, string[] p, string[] s);

        /// <summary>
        /// 事务
        /// </summary>
        /// <param name="cmdtext">批量SQL语句</param>
        /// <returns>影响的行数</returns>
        int ExcuteTrans(string[] cmdtext);
    }
}
