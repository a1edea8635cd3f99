/*
 * Runs SQL over one ADO.NET connection that a subclass supplies through GetConnection and
 * GetDataAdapter. Open must come before any command, because every command is built by new_command
 * on the current connection. Each command picks up the current Transaction and CommandTimeout and
 * gets its parameters by one of three rules. Stored procedures take their parameter names from
 * information_schema through a second query on the same connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace g
{
    /// <summary>
    /// 数据库连接的基类（ADO.NET）。
    /// 派生类以 GetConnection/GetDataAdapter 提供具体的数据库驱动。
    /// 参数 args：只有一个 IDictionary 时按命名参数，否则按顺序对应 SQL 中的 ? 占位符。
    /// </summary>
    public abstract class xsql : IDisposable
    {
        DbConnection __connection;

        protected xsql()
        {
        }

        /// <summary>
        /// 当前的数据库连接
        /// </summary>
        public DbConnection BaseConnection
        {
            get { return __connection; }
        }

        /// <summary>
        /// 当前事务（没有时为 null）
        /// </summary>
        public DbTransaction Transaction { get; protected set; }

        /// <summary>
        /// 命令超时（秒），0 为驱动的默认值
        /// </summary>
        public int CommandTimeout { get; set; }

        public string ConnectionString { get; set; }

        protected abstract DbConnection GetConnection();

        protected abstract DbDataAdapter GetDataAdapter(DbCommand command);

        #region 打开、关闭

        public virtual void Open()
        {
            Open(ConnectionString);
        }

        /// <summary>
        /// 以连接串新建连接并打开（原有连接先释放）
        /// </summary>
        public virtual void Open(string connectionString)
        {
            // The old connection is closed and disposed before it is replaced, so reopening does
            // not leave it open.
            if (__connection != null)
            {
                Close();
                __connection.Dispose();
            }
            ConnectionString = connectionString;
            __connection = GetConnection();
            __connection.ConnectionString = connectionString;
            __connection.Open();
        }

        public virtual void Close()
        {
            // Only the reference is dropped; no commit or rollback is issued here, and close
            // errors go to the error log instead of being thrown.
            Transaction = null;
            if (__connection == null) return;
            try
            {
                __connection.Close();
            }
            catch (Exception ex)
            {
                // 也会在析构时调用，不能抛出
                xerr.save_exception(ex);
            }
        }

        public void Dispose()
        {
            Close();
            if (__connection != null) __connection.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region 命令

        DbCommand new_command(CommandType type, string sql, object[] args)
        {
            // Throws NullReferenceException when Open has not been called.
            DbCommand cmd = __connection.CreateCommand();
            cmd.CommandType = type;
            cmd.CommandText = sql;
            cmd.Transaction = Transaction;
            if (CommandTimeout != 0) cmd.CommandTimeout = CommandTimeout;
            if (args == null) args = new object[0];
            if (type == CommandType.StoredProcedure)
            {
                CreateProcedureParameters(cmd, sql, args);
            }
            else if (args.Length == 1 && args[0] is IDictionary)
            {
                cmd.addParam(args[0] as IDictionary);
            }
            else
            {
                // Each value becomes an unnamed parameter in order, so exec("update t set a=?
                // where id=?", 5, 7) binds 5 and then 7.
                foreach (object arg in args) cmd.addParam(null, arg, true);
            }
            return cmd;
        }

        /// <summary>
        /// 执行 SQL，返回影响的行数
        /// </summary>
        public virtual int exec(string sql, params object[] args)
        {
            using (DbCommand cmd = new_command(CommandType.Text, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 查询是否有记录
        /// </summary>
        public virtual bool exists(string sql, params object[] args)
        {
            using (DbCommand cmd = new_command(CommandType.Text, sql, args))
            using (DbDataReader rs = cmd.ExecuteReader())
            {
                // Only the first row is read, and the reader is closed when the block ends.
                return rs.Read();
            }
        }

        /// <summary>
        /// 取第一行第一列
        /// </summary>
        public virtual object get_object(CommandType type, string sql, params object[] args)
        {
            using (DbCommand cmd = new_command(type, sql, args))
            {
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// 取第一行第一列的文本（null、DBNull 为 ""）
        /// </summary>
        public virtual string get_string(string sql, params object[] args)
        {
            // ExecuteScalar gives null for no rows and DBNull for a NULL value, and to_str maps
            // both to empty text.
            return xdic.to_str(get_object(CommandType.Text, sql, args));
        }

        public virtual DataTable get_table(string sql, params object[] args)
        {
            using (DbCommand cmd = new_command(CommandType.Text, sql, args))
            using (DbDataAdapter da = GetDataAdapter(cmd))
            {
                DataTable table = new DataTable();
                da.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// 结果先整个装入 DataTable，返回的 reader 在内存中读取，连接可同时执行其他命令
        /// </summary>
        public virtual DbDataReader get_table_reader(string sql, params object[] args)
        {
            return get_table(sql, args).CreateDataReader();
        }

        public virtual IDataReader reader(string sql, params object[] args)
        {
            DbCommand cmd = new_command(CommandType.Text, sql, args);
            // The caller owns the returned reader and should dispose it.
            return cmd.ExecuteReader();
        }

        #endregion

        #region 存储过程参数

        /// <summary>
        /// 按存储过程的参数名依次绑定 args
        /// </summary>
        protected virtual void CreateProcedureParameters(DbCommand cmd, string procname, object[] args)
        {
            if (args == null || args.Length == 0) return;
            // The number of names must match the number of args, or GetProcedureParameterNames
            // throws; a call without args skips the lookup.
            string[] names = GetProcedureParameterNames(procname, args.Length);
            for (int i = 0; i < args.Length; i++)
            {
                // Names are used as stored in the schema, without the @ that the dictionary path
                // adds when it is missing.
                cmd.addParam(names[i], args[i], false);
            }
        }

        /// <summary>
        /// 从 information_schema 取存储过程的参数名（按顺序）；length 不小于 0 时数量须一致
        /// </summary>
        protected virtual string[] GetProcedureParameterNames(string procname, int length)
        {
            List<string> names = new List<string>();
            // The lookup goes through new_command with a positional ? argument, so it runs on the
            // same connection and inside the current transaction.
            using (DbCommand cmd = new_command(CommandType.Text,
                "SELECT PARAMETER_NAME FROM information_schema.parameters WHERE SPECIFIC_NAME=? AND PARAMETER_NAME IS NOT NULL ORDER BY ORDINAL_POSITION",
                new object[] { procname }))
            using (DbDataReader rs = cmd.ExecuteReader())
            {
                while (rs.Read()) names.Add(rs.GetString(0));
            }
            // A negative length skips the count check; the query excludes rows with a NULL name,
            // and names follow ORDINAL_POSITION.
            if (length >= 0 && names.Count != length)
                throw new Exception("存储过程参数数量不一致");
            return names.ToArray();
        }

        #endregion
    }
}
