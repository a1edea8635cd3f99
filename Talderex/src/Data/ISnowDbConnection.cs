using System.Data;
using System.Data.Common;

namespace Talderex.Data
{
    public interface ISnowDbConnection
    {
        /// <summary>
        /// 通过执行SQL查询，并返回受影响的行数。
        /// </summary>
        /// <param name="sql">要执行的SQL查询。</param>
        /// <returns>受影响的行数。</returns>
        int Execute(string sql);

        /// <summary>
        /// Returns the affected-row count like Execute, presumably inside a transaction.
        /// </summary>
        int ExecuteTransaction(string sql);

        /// <summary>
        /// 通过执行SQL查询，并创建一个DbDataReader。
        /// </summary>
        /// <param name="sql">要执行的SQL查询。</param>
        /// <returns>DbDataReader对象。</returns>
        DbDataReader GetReader(string sql);

        /// <summary>
        /// Loads the full result set into memory.
        /// </summary>
        DataTable GetTable(string sql);

        /// <summary>
        /// Returns a single value from the query.
        /// </summary>
        object GetObject(string sql);

        /// <summary>
        /// 返回sql查询是否存在数据行。
        /// </summary>
        /// <param name="sql">要执行的SQL查询。</param>
        /// <returns>若存在行，返回true否则返回false。</returns>
        bool Exists(string sql);
    }
}
