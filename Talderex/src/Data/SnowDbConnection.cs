/*
 * Wraps a provider DbConnection that a subclass supplies through GetConnection, and runs SQL text
 * and stored procedures on it, returning affected-row counts, DataTables, readers or scalars. The
 * connection is created lazily on first use of BaseConnection and discarded by Close, so Open
 * stores the connection string, applies it to a fresh connection and opens it. Most commands built
 * here take CommandTimeout when it is non-zero. Stored procedure calls go through
 * CreateProcedureCommand, an optional @result return-value parameter and positional @param0,
 * @param1… parameters. Each of these steps is virtual, so a provider subclass can change it.
 */
using System;
using System.Data;
using System.Data.Common;

namespace Talderex.Data
{
    public abstract class SnowDbConnection : SnowDbConnectionBase
    {
        /// <summary>
        /// Null until BaseConnection first creates a connection, and null again after Close; Close
        /// tests this field to tell whether a connection exists.
        /// </summary>
        private DbConnection __BaseConnection = null;

        /// <summary>
        /// Returns a new provider connection. It is called each time BaseConnection finds the field
        /// empty.
        /// </summary>
        protected abstract DbConnection GetConnection();

        /// <summary>
        /// Wraps a prepared command in the provider's adapter so that GetTable and
        /// GetProcedureTable can fill a DataTable.
        /// </summary>
        protected abstract DbDataAdapter GetDataAdapter(DbCommand command);

        #region 属性

        public DbConnection BaseConnection
        {
            get
            {
                // Because creation is lazy, a connection is built the first time any member
                // touches BaseConnection, even before Open is called.
                if (__BaseConnection == null)
                {
                    __BaseConnection = GetConnection();
                }
                return __BaseConnection;
            }
        }

        private string @__ConnectionString;
        public virtual string ConnectionString
        {
            get { return @__ConnectionString; }
            set { @__ConnectionString = value; }
        }

        /// <summary>
        /// Zero leaves the provider's default timeout in place; any other value is copied onto the
        /// commands created here.
        /// </summary>
        private int @__CommandTimeout;
        public int CommandTimeout
        {
            get { return @__CommandTimeout; }
            set { @__CommandTimeout = value; }
        }

        #endregion

        #region 构造析构

        public SnowDbConnection()
        {
        }

        ~SnowDbConnection()
        {
        }

        #endregion

        #region 连接操作

        public virtual void Open()
        {
            this.Open(this.ConnectionString);
        }

        /// <summary>
        /// Closing first discards the previous connection, so the BaseConnection access below
        /// builds a new one before the string is applied and the connection opened.
        /// </summary>
        public virtual void Open(string connstr)
        {
            this.Close();

            if (this.ConnectionString != connstr)
            {
                this.ConnectionString = connstr;
            }

            this.BaseConnection.ConnectionString = this.ConnectionString;
            this.BaseConnection.Open();
        }

        /// <summary>
        /// The connection string is composed with string.Format, so literal braces in format must
        /// be doubled.
        /// </summary>
        public void Open(string format, params object[] args)
        {
            this.Open(string.Format(format, args));
        }

        public virtual void Close()
        {
            // Reads the field instead of the property, so Close never creates a connection just to
            // close it.
            if (__BaseConnection == null) return;
            if (this.BaseConnection.State == ConnectionState.Open)
            {
                this.BaseConnection.Close();
            }

            // Dropping the reference makes the next BaseConnection access create a new connection.
            __BaseConnection = null;
        }

        #endregion

        #region 命令操作 - 非查询

        public override int Execute(string sql)
        {
            using (DbCommand command = this.BaseConnection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                if (this.CommandTimeout != 0) command.CommandTimeout = this.CommandTimeout;
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns a SnowDbCommand for tablename whose inner command is already bound to this
        /// connection, set to text type and given the timeout.
        /// </summary>
        public virtual SnowDbCommand ExecuteParameter(string tablename)
        {
            SnowDbCommand cmd = new SnowDbCommand(tablename);
            cmd.__Command = this.BaseConnection.CreateCommand();
            cmd.__Command.CommandType = CommandType.Text;
            if (this.CommandTimeout != 0) cmd.__Command.CommandTimeout = this.CommandTimeout;
            return cmd;
        }

        public override int ExecuteTransaction(string sql)
        {
            // Runs one statement in its own transaction. It commits on success, and on any
            // exception it rolls back and rethrows, so the caller sees the original error.
            using (DbTransaction tran = this.BaseConnection.BeginTransaction())
            {
                try
                {
                    using (DbCommand command = this.BaseConnection.CreateCommand())
                    {
                        command.Transaction = tran;
                        command.CommandType = CommandType.Text;
                        command.CommandText = sql;
                        if (this.CommandTimeout != 0) command.CommandTimeout = this.CommandTimeout;
                        int result = command.ExecuteNonQuery();
                        tran.Commit();

                        return result;
                    }
                }
                catch (System.Exception)
                {
                    tran.Rollback();
                    throw;
                }
            }
        }

        public virtual int ExecuteProcedure(string procname, params object[] args)
        {
            using (DbCommand cmd = this.CreateProcedureCommand(procname))
            {
                var @return = this.CreateProcedureReturnParameter(cmd);
                this.CreateProcedureParameters(cmd, procname, args);

                cmd.ExecuteNonQuery();

                return @return ? (int)cmd.Parameters["@result"].Value : 0;
            }
        }

        public virtual int ExecuteProcedureTransaction(string procname, params object[] args)
        {
            // Runs the same steps as ExecuteProcedure inside a transaction that commits after
            // execution and is rolled back before any exception is rethrown.
            using (DbTransaction tran = this.BaseConnection.BeginTransaction())
            {
                try
                {
                    using (DbCommand cmd = this.CreateProcedureCommand(procname))
                    {
                        cmd.Transaction = tran;
                        var @return = this.CreateProcedureReturnParameter(cmd);
                        this.CreateProcedureParameters(cmd, procname, args);

                        cmd.ExecuteNonQuery();
                        tran.Commit();

                        return @return ? (int)cmd.Parameters["@result"].Value : 0;
                    }
                }
                catch (System.Exception)
                {
                    tran.Rollback();
                    throw;
                }
            }
        }

        #endregion

        #region 命令操作 - 查询 - 表

        public override DataTable GetTable(string sql)
        {
            using (DbCommand command = this.BaseConnection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                if (this.CommandTimeout != 0) command.CommandTimeout = this.CommandTimeout;
                DataTable dt = new DataTable();
                // The adapter fills dt from the command, and both are disposed once the table
                // holds the rows.
                using (DbDataAdapter adapter = this.GetDataAdapter(command))
                {
                    adapter.Fill(dt);
                }
                return dt;
            }
        }

        /// <summary>
        /// Unlike ExecuteProcedure, this adds no return-value parameter, only the positional
        /// arguments.
        /// </summary>
        public virtual DataTable GetProcedureTable(string procname, params object[] args)
        {
            using (DbCommand cmd = this.CreateProcedureCommand(procname))
            {
                this.CreateProcedureParameters(cmd, procname, args);

                DataTable dt = new DataTable();
                using (DbDataAdapter adapter = this.GetDataAdapter(cmd))
                {
                    adapter.Fill(dt);
                }
                return dt;
            }
        }

        #endregion

        #region 命令操作 - 查询 - 读取器

        public override DbDataReader GetReader(string sql)
        {
            using (DbCommand command = this.BaseConnection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                if (this.CommandTimeout != 0) command.CommandTimeout = this.CommandTimeout;
                return command.ExecuteReader();
            }
        }

        public virtual DbDataReader GetTableReader(string sql)
        {
            // Loads the whole result into a DataTable first, so the returned reader reads from
            // memory instead of the connection.
            return GetTable(sql).CreateDataReader();
        }

        public virtual DbDataReader GetTableReader(string format, params object[] args)
        {
            return this.GetTableReader(string.Format(format, args));
        }

        public virtual DbDataReader GetProcedureReader(string procname, params object[] args)
        {
            using (DbCommand cmd = CreateProcedureCommand(procname))
            {
                this.CreateProcedureParameters(cmd, procname, args);
                return cmd.ExecuteReader();
            }
        }

        #endregion

        #region 命令操作 - 查询 - 单行

        public override object GetObject(string sql)
        {
            using (DbCommand command = this.BaseConnection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = sql;
                if (this.CommandTimeout != 0) command.CommandTimeout = this.CommandTimeout;
                return command.ExecuteScalar();
            }
        }

        #endregion

        #region 命令操作 - 查询 - 存在判断

        /// <summary>
        /// Returns true when the query yields at least one row; the rows themselves are not read.
        /// </summary>
        public override bool Exists(string sql)
        {
            using (DbDataReader reader = this.GetReader(sql))
            {
                bool result = reader.Read();
                reader.Close();

                return result;
            }
        }

        /// <summary>指示<paramref name="type"/>类型的名为<paramref name="name"/>的数据库对象是否存在
        /// </summary>
        /// <param name="name">对象名</param>
        /// <param name="type">对象类型。table是表，view是视图</param>
        /// <returns>如果存在返回true，否则返回false</returns>
        public virtual bool ExistsObject(string name, string type)
        {
            // information_schema 中表的类型为 BASE TABLE，视图为 VIEW。
            using (DbCommand command = this.BaseConnection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                command.CommandText = "SELECT 1 FROM information_schema.tables WHERE table_schema=? AND table_name=? AND table_type=?";
                // Parameters are positional ? placeholders, bound in the order database, name,
                // type. "table" in any case becomes "BASE TABLE", and other types are upper-cased,
                // so "view" becomes "VIEW".
                object[] values = { this.BaseConnection.Database, name, type.ToLower() == "table" ? "BASE TABLE" : type.ToUpper() };
                foreach (var value in values)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.Value = value;
                    command.Parameters.Add(parameter);
                }
                using (DbDataReader reader = command.ExecuteReader())
                {
                    return reader.Read();
                }
            }
        }

        #endregion

        #region 存储过程

        protected virtual DbCommand CreateProcedureCommand(string procname)
        {
            DbCommand command = this.BaseConnection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = procname;
            if (this.CommandTimeout != 0) command.CommandTimeout = this.CommandTimeout;
            return command;
        }

        protected virtual bool CreateProcedureReturnParameter(DbCommand cmd)
        {
            DbParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = "@result";
            parameter.DbType = DbType.Int32;
            parameter.Direction = ParameterDirection.ReturnValue;
            cmd.Parameters.Add(parameter);
            return true;
        }

        protected virtual void CreateProcedureParameters(DbCommand cmd, string procname, object[] args)
        {
            // Arguments are matched to names by position, so names must have at least args.Length
            // entries.
            var names = this.GetProcedureParameterNames(procname, args.Length);
            for (int i = 0; i < args.Length; i++)
            {
                DbParameter parameter = cmd.CreateParameter();
                parameter.ParameterName = names[i];
                parameter.Value = args[i];
                cmd.Parameters.Add(parameter);
            }
        }

        protected virtual string[] GetProcedureParameterNames(string procname, int length)
        {
            var names = new string[length];
            for (int i = 0; i < length; i++)
            {
                // Default names are @param0, @param1 and so on; three arguments give @param0 to
                // @param2.
                names[i] = string.Format("@param{0}", i);
            }
            return names;
        }

        #endregion
    }
}
