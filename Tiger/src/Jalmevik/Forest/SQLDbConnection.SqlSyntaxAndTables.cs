/*
 * Rewrites SQL text between the MariaDB/MySQL, SQLite, SQL Server and Sybase dialects by running
 * ordered, case-insensitive literal replacements, and FormatSQLSyntax picks the rewriter from a
 * DBMS name, by default the connection's own DBMS. The same partial class also runs scalar queries
 * with one reconnect-and-retry on lost-connection errors, and reorders the conditions of a delete
 * statement. It also rebuilds a stuck MariaDB table from its data files, builds connection strings
 * and last-insert-id queries, moves files, and reads procedure parameter names. The retry helpers
 * and the table rebuild call Open() on the shared BaseConnection, so they replace the connection
 * that other members use.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using g;
using Tero;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace Jalmevik.Forest
{
    public partial class SQLDbConnection:g.xsql,IForestConnection
    {
        #region 连接数据库字符串生成
        /// <summary>
        /// Converts SQL Server/Sybase style text to MariaDB. When the text contains lowercase
        /// "union all", each branch is converted on its own through the single-argument overload.
        /// The branches are then rejoined with "union all" on its own line. Without a union, the
        /// replacements below run in order, and later patterns depend on what earlier ones
        /// produced.
        /// </summary>
        public virtual string FormatMariaDBSQLSyntax(string ls_sql, string as_option)
        {
            string ls_sqlx = string.Empty;

            // 如果含有union all
            string[] xsqls = { "union all" };
            // The split is case-sensitive, so "UNION ALL" is not split and the whole text is
            // converted as one piece.
            string[] tmpstr = ls_sql.Split(xsqls, StringSplitOptions.None);
            if (tmpstr.Length > 1)
            {
                for (int i = 0; i < tmpstr.Length; i++)
                {
                    ls_sqlx = ls_sqlx + FormatMariaDBSQLSyntax(tmpstr[i]) + (i == (tmpstr.Length - 1) ? string.Empty : "\r\nunion all\r\n");
                }

                return ls_sqlx;
            }

            // 先修改格式
            while (ls_sql.ToLower().IndexOf("numeric(18, ") >= 0)
            {
                ls_sql = Regex.Replace(ls_sql, Regex.Escape("numeric(18, "), "numeric(18,", RegexOptions.IgnoreCase);
            }

            while (ls_sql.IndexOf("datetime  ") >= 0)
            {
                ls_sql = Regex.Replace(ls_sql, Regex.Escape("datetime  "), "datetime ", RegexOptions.IgnoreCase);
            }

            while (ls_sql.IndexOf("default  ") >= 0)
            {
                ls_sql = Regex.Replace(ls_sql, Regex.Escape("default  "), "default ", RegexOptions.IgnoreCase);
            }

            // This must run before the general "identity" rule: "numeric(18,0) identity" becomes
            // "int identity" and then "int AUTO_INCREMENT".
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("numeric(18,0) identity"), "int identity", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("identity"), "AUTO_INCREMENT", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("nd numeric(18,0)"), "nd int", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("getdate()"), "now()", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("isnull("), "ifnull(", RegexOptions.IgnoreCase);

            // This runs after getdate() has become now(). A source column "datetime default
            // getdate()" ends as plain "datetime", and "datetime not null default getdate()" ends
            // as "datetime null".
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("datetime default now()"), "datetime", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("datetime not null default now()"), "datetime null", RegexOptions.IgnoreCase);

            // Style codes are rewritten before the convert prefix.
            // "convert(char(10),getdate(),102)" first becomes "convert(char(10),now(),'%Y-%m-%d')"
            // and then "date_format(now(),'%Y-%m-%d')". Code 108 likewise gives '%H:%i:%s'.
            ls_sql = Regex.Replace(ls_sql, Regex.Escape(",102)"), ",'%Y-%m-%d')", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("convert(char(10),"), "date_format(", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape(",108)"), ",'%H:%i:%s')", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("convert(char(8),"), "date_format(", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape(")concat"), ")", RegexOptions.IgnoreCase);

            // This plain Replace is case-sensitive like any ordinal match. "concat(a||b)" becomes
            // "concat(a,b)", MariaDB's argument form.
            ls_sql = ls_sql.Replace("||", ",");

            ls_sql = Regex.Replace(ls_sql, Regex.Escape(")cast"), ")", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("datalength("), "length(", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("charindex("), "instr(", RegexOptions.IgnoreCase);

            // The replacement text equals the pattern, so the only effect is lowercasing " AS "
            // and other case variants.
            ls_sql = Regex.Replace(ls_sql, Regex.Escape(" as "), " as ", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("nowdate()"), "date_format(now(),'%Y-%m-%d %H:%i:%s')", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("/*mariadb"), "", RegexOptions.IgnoreCase);

            ls_sql = Regex.Replace(ls_sql, Regex.Escape("mariadb*/"), "", RegexOptions.IgnoreCase);

            return ls_sql;
        }

        /// <summary>
        /// Converts text for SQLite. getdate() is replaced by a quoted literal of the local time at
        /// formatting time, in yyyy-MM-dd HH:mm:ss.fff form, so the value is fixed when the text is
        /// built, not when it runs.
        /// </summary>
        public virtual string FormatSQLiteSQLSyntax(string ls_sql)
        {
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("getdate()"), "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("GETDATE()"), "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("identity"), "AUTO_INCREMENT", RegexOptions.IgnoreCase);
            // SQLite's total() returns 0.0 where sum() would return NULL over no rows.
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("sum("), "total(", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("concat("), "", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape(")concat"), "", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("convertToStr("), "convert(char,", RegexOptions.IgnoreCase);

            return ls_sql;
        }

        /// <summary>
        /// Converts MariaDB and Sybase style text to SQL Server. now() becomes getdate() first, so
        /// "date_format(now(),'%Y-%m-%d')" later matches the date_format(getdate(),...) rules and
        /// becomes "convert(char(10),getdate(),102)".
        /// </summary>
        public virtual string FormatSQLServerSQLSyntax(string ls_sql)
        {
            // mariadb to sqlserver
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("@@sqlstatus"), "@@fetch_status", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("charlength"), "datalength", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("now()"), "getdate()", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("ifnull("), "isnull(", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("@@SQLSTATUS"), "@@FETCH_STATUS", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("deallocate cursor"), "deallocate", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("deallocate  cursor"), "deallocate", RegexOptions.IgnoreCase);
            // Only a line consisting of just "as" between CRLF pairs matches. A procedure header
            // written that way gets WITH ENCRYPTION inserted before its body, while "as" inside a
            // line is untouched.
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("\r\nas\r\n"), "\r\nWITH ENCRYPTION\r\nas\r\n", RegexOptions.IgnoreCase);

            // sybase to sqlserver
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("concat("), "", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape(")concat"), "", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("||"), "+", RegexOptions.IgnoreCase);
            // Every double quote in the text becomes a single quote, including quotes inside
            // string literals and quoted identifiers.
            ls_sql = Regex.Replace(ls_sql, "\"", "'");
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("convertToStr("), "convert(char,", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("date_format(getdate(),'%Y-%m-%d')"), "convert(char(10),getdate(),102)", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("date_format(getdate(),'%H:%i:%s')"), "convert(char(8),getdate(),108)", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("nowdate()"), "convert(char(10),getdate(),102)+' '+convert(char(8),getdate(),108)", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("LOCATE("), "charindex(", RegexOptions.IgnoreCase);

            return ls_sql;
        }

        /// <summary>
        /// 格式化SQL语句
        /// </summary>
        /// <param name="ls_sql"></param>
        /// <returns></returns>
        public virtual string FormatSQLSyntax(string ls_sql)
        {
            // Uses the connection's own DBMS as the target.
            return FormatSQLSyntax(ls_sql, DBMS);
        }

        /// <summary>
        /// 格式化SQL语句
        /// </summary>
        /// <param name="ls_sql">要转换的sql语句</param>
        /// <param name="as_dbms">要转换成的目标数据库类型</param>
        /// <returns></returns>
        public virtual string FormatSQLSyntax(string ls_sql, string as_dbms)
        {
            // The name is uppercased before matching. "mysql" and "MySQL" both reach the MariaDB
            // branch, and a null name throws. Unrecognized names fall through and return the text
            // unchanged.
            switch (as_dbms.ToUpper())
            {
                case "MARIADB":
                case "MariaDB":
                case "MYSQL":
                    return FormatMariaDBSQLSyntax(ls_sql);
                case "SQLITE":
                case "SQLite":
                    return FormatSQLiteSQLSyntax(ls_sql);
                case "SQLSERVER":
                case "MSS":
                case "MSSQL":
                    return FormatSQLServerSQLSyntax(ls_sql);
                case "ODBC":
                case "ODB":
                case "SYBASE":
                case "SYC":
                case "ASA":
                    return FormatSybaseSQLSyntax(ls_sql);
            }

            return ls_sql;
        }

        public virtual string FormatSybaseSQLSyntax(string ls_sql)
        {
            // mariadb to sybase
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("@@fetch_status"), "@@sqlstatus", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("now()"), "getdate()", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("ifnull("), "isnull(", RegexOptions.IgnoreCase);

            // sql server to sybase
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("concat("), "", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape(")concat"), "", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("||"), "+", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("convertToStr("), "convert(char,", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("date_format(getdate(),'%Y-%m-%d')"), "convert(char(10),getdate(),102)", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("date_format(getdate(),'%H:%i:%s')"), "convert(char(8),getdate(),108)", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("nowdate()"), "convert(char(10),getdate(),102)+' '+convert(char(8),getdate(),108)", RegexOptions.IgnoreCase);
            ls_sql = Regex.Replace(ls_sql, Regex.Escape("LOCATE("), "charindex(", RegexOptions.IgnoreCase);

            return ls_sql;
        }
        #endregion

        #region GetDateTime
        /// <summary>
        /// Runs a scalar query and returns its value as a DateTime. A null or DBNull result yields
        /// 1900-01-01, and any other non-DateTime result throws on the cast.
        /// </summary>
        public System.DateTime GetDateTime(string sql)
        {
            object o = this.GetObject(sql);
            if (o == null || o is System.DBNull)
                return new System.DateTime(1900, 1, 1);
            else
            {
                System.DateTime dt = (System.DateTime)o;
                return dt;
            }

        }
        #endregion

        #region GetTableColumns
        /// <param name="as_tbname">表名</param>
        public string GetTableColumns(string as_tbname)
        {
            // Reads columns for the connection's current database with an empty exclusion list.
            return GetTableColumns(Database, as_tbname, "");
        }

        public string GetTableColumns(string as_tbname, string as_without)
        {
            return GetTableColumns(Database, as_tbname, as_without);
        }

        /// <summary>
        /// 表的Keycolumn,默认是firstcol
        /// </summary>
        /// <param name="ls_table"></param>
        /// <param name="firstcol"></param>
        /// <returns></returns>
        public virtual string GetTableKeycolumn(string ls_table, string firstcol)
        {
            return GetTableKeycolumn(ls_table, firstcol, this.Database);
        }

        /// <summary>
        /// Looks up the table name in lowercase and returns a comma-separated key column list.
        /// "Commodity" returns "code", "POSLIST" returns "corpid,posid", and a table not listed
        /// returns firstcol unchanged.
        /// </summary>
        public virtual string GetTableKeycolumn(string ls_table, string firstcol, string dbname)
        {
            switch (ls_table.ToLower())
            {
                case "comm_barcode":
                    return "corpid,barcode";
                case "comm_uncode":
                    return "corpid,uncode";
                case "commodity":
                case "sys_depart":
                case "sys_organ":
                case "sh_scale":
                case "receiver":
                case "receiver_pur":
                case "personnel":
                    return "code";
                case "poslist":
                    return "corpid,posid";
                case "posetup":
                    return "posid,item";
                case "pop_info":
                    return "CORPID,BILLID,DEPART,CODE,BILL_TYPE";
                case "d_datadel":
                    return "CORPID,TBNAME,DEPART,CODE";
                case "vip_integral_set":
                    return "organ,sort";
                case "vip_type":
                    return "type";
                case "vip_cards":
                    return "card_id";
                case "sh_tld":
                    return "plu";
                case "code_list":
                    return "corpid,class,code";

            }

            return firstcol;

        }

        #endregion

        #region get_object
        /// <summary>
        /// Runs a text command through the CommandType overload, which has its own single retry,
        /// and adds one more outer reconnect and retry. A persistent connection failure can
        /// therefore execute the query up to four times before the error reaches the caller.
        /// </summary>
        public object get_object(string sql, params object[] args)
        {
            int i = 0;
            object rtn = null;
            while (i <= 1)
            {
                try
                {
                    rtn = this.get_object(CommandType.Text, sql, args);
                }
                catch (Exception ex)
                {
                    // Retries when the message names any of the lost-connection texts, or when it
                    // mentions "active transaction". Every other error is logged with the SQL,
                    // data source and database and rethrown at once.
                    if (!(ex.Message.IndexOf("您的主机中的软件中止了一个已建立的连接") < 0 &&
                        ex.Message.IndexOf("Connection must be valid and open") < 0 &&
                        ex.Message.IndexOf("Connection must be Open") < 0 &&
                        ex.Message.IndexOf("Failed to read the result set") < 0 &&
                        ex.Message.IndexOf("Broken pipe") < 0 &&
                        ex.Message.IndexOf("was killed") < 0 &&
                        ex.Message.IndexOf("Connection reset by peer") < 0 &&
                        ex.Message.IndexOf("Failed to read the result set") < 0 &&
                        ex.Message.IndexOf("connection abort") < 0 &&
                        ex.Message.IndexOf("Connected but was Closed") < 0 &&
                        ex.Message.IndexOf("Connection is not open") < 0) ||
                        ex.Message.IndexOf("active transaction") >= 0)
                    {
                        if (i > 0)
                        {
                            g.xerr.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n" + sql + "\r\n----" + this.BaseConnection.DataSource + "/" + this.BaseConnection.Database + "\r\n" + ex.Message + "\r\n" + ex.StackTrace));
                            throw;
                        }
                        else
                        {

                            // Reopens and waits 300 ms before the second and last outer attempt.
                            // Open() is not guarded here, so an error from it escapes in place of
                            // the original one.
                            this.Open();
                            i++;
                            Thread.Sleep(300);
                            continue;
                        }
                    }
                    else
                    {
                        g.xerr.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n" + sql + "\r\n----" + this.BaseConnection.DataSource + "/" + this.BaseConnection.Database + "\r\n" + ex.Message + "\r\n" + ex.StackTrace));
                        throw;
                    }
                }
                // Success leaves the loop at once, returning the scalar result.
                i++;
                break;
            }
            return rtn;
        }
        /// <summary>
        /// Executes one scalar command on BaseConnection with the connection's timeout and the
        /// given parameters, returning ExecuteScalar's first column of the first row. It uses the
        /// same error classification as the text overload, with a single reconnect and retry.
        /// </summary>
        public override object get_object(CommandType type, string sql, params object[] args)
        {
            int i = 0;

            while (i <= 1)
            {
                try
                {
                    using (var cmd = this.BaseConnection.CreateCommand())
                    {
                        //打开
                        cmd.CommandType = type;
                        cmd.CommandText = sql;
                        cmd.CommandTimeout = this.CommandTimeout;
                        add_params(cmd, args);

                        return cmd.ExecuteScalar();
                    }
                }
                catch (Exception ex)
                {
                    if (!(ex.Message.IndexOf("您的主机中的软件中止了一个已建立的连接") < 0 &&
                        ex.Message.IndexOf("Connection must be valid and open") < 0 &&
                        ex.Message.IndexOf("Connection must be Open") < 0 &&
                        ex.Message.IndexOf("Failed to read the result set") < 0 &&
                        ex.Message.IndexOf("Broken pipe") < 0 &&
                        ex.Message.IndexOf("was killed") < 0 &&
                        ex.Message.IndexOf("Connection reset by peer") < 0 &&
                        ex.Message.IndexOf("Failed to read the result set") < 0 &&
                        ex.Message.IndexOf("connection abort") < 0 &&
                        ex.Message.IndexOf("Connected but was Closed") < 0 &&
                        ex.Message.IndexOf("Connection is not open") < 0) ||
                        ex.Message.IndexOf("active transaction") >= 0)
                    {
                        if (i > 0)
                        {
                            g.xerr.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n" + sql + "\r\n----" + this.BaseConnection.DataSource + "/" + this.BaseConnection.Database + "\r\n" + ex.Message + "\r\n" + ex.StackTrace));
                            throw;
                        }
                        else
                        {
                            // When reopening fails, the failure is logged and the original query
                            // exception is thrown instead of the Open error. ex is cleared only
                            // after a successful Open.
                            try
                            {
                                this.Open();
                                ex = null;
                            }
                            catch
                            {
                                g.xerr.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n" + sql + "\r\n----" + this.BaseConnection.DataSource + "/" + this.BaseConnection.Database + "\r\n" + ex.Message + "\r\n" + ex.StackTrace));
                                throw ex;
                            }
                            i++;
                            // Waits 100 ms after reconnecting, then loops for the second attempt.
                            // A second connection-type failure is logged and rethrown.
                            Thread.Sleep(100);
                            continue;
                        }
                    }
                    else
                    {
                        g.xerr.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n" + sql + "\r\n----" + this.BaseConnection.DataSource + "/" + this.BaseConnection.Database + "\r\n" + ex.Message + "\r\n" + ex.StackTrace));
                        throw;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Binds arguments in one of two modes. A single IDictionary argument binds as named
        /// parameters, and any other list binds each value in order with no name. An empty array
        /// adds nothing, and a null array throws on Length.
        /// </summary>
        internal static void add_params(System.Data.Common.DbCommand cmd, object[] args)
        {
            if (args.Length == 0)
            {

            }
            else if (args.Length == 1 && args[0] is IDictionary)
            {
                IDictionary dict = args[0] as IDictionary;
                cmd.addParam(dict); //按命名参数
            }
            else
            {
                foreach (object arg in args)
                {
                    cmd.addParam(null, arg, true);
                }
            }
        }
        #endregion

        /// <summary>
        /// Reorders the AND-joined conditions after the first lowercase " where " and keeps the
        /// prefix through " where " as is. Every condition must contain a single quote, or taking
        /// the substring from it throws. Text after the last condition, such as a semicolon, stays
        /// attached to that condition.
        /// </summary>
        public virtual string OptimizeDeleteIndexes(string as_sql)
        {
            int li_point = 0;
            string ls_sql1 = string.Empty;
            string ls_sql = string.Empty;
            List<xdic> dt = new List<xdic>();
            string ls_sqlx = string.Empty;

            li_point = as_sql.IndexOf(" where ");
            ls_sql = as_sql.Substring(0, li_point + 7);
            ls_sql1 = as_sql.Substring(li_point + 7);

            string[] xsqls = ls_sql1.Split(new string[] { " and " }, StringSplitOptions.None);
            foreach (string colsql in xsqls)
            {

                var row = new xdic();
                row["line"] = colsql;
                li_point = colsql.IndexOf("'");
                // The value is the condition's text from its first quote onward, e.g. "'5'" for
                // "c='5'".
                row["value"] = colsql.Substring(li_point);
                dt.Add(row);
            }

            // Equality conditions without > or < come first. Among the rest, conditions containing
            // ">='200" go last and ">" conditions go before the others. "<" conditions are ordered
            // by value, and the value descending breaks ties. Example: "c='5' and d>='2001-01' and
            // d<'2002-01' and e>'3'" becomes "c='5' and e>'3' and d<'2002-01' and d>='2001-01'".
            var v_dt = from row in dt
                       orderby row.GetString("line").IndexOf("=") > 0 && row.GetString("line").IndexOf(">") < 0 && row.GetString("line").IndexOf("<") < 0 ? 0 : 9,
                               row.GetString("line").IndexOf(">='200") > 0 ? 9 : 1,
                               row.GetString("line").IndexOf(">") > 0 ? 0 : 1,
                               row.GetString("line").IndexOf("<") > 0 ? row.GetString("value") : "zzzzzzzzzzzzzzzzzzzz",
                               row.GetString("value") descending
                       select row;

            foreach (xdic row in v_dt)
            {
                ls_sqlx = ls_sqlx + (ls_sqlx == string.Empty ? "" : " and ") + row.GetString("line");
            }

            ls_sql1 = ls_sql + ls_sqlx;

            return ls_sql1;
        }

        #region 创建还原表
        /// <summary>
        /// Uses "Maxpos" as the name of the database service to restart.
        /// </summary>
        public bool TableProcess(string tbname, string path)
        {
            return TableProcess(tbname, path, "Maxpos");
        }

        /// <summary>
        /// Removes table tbname from a MariaDB data directory, escalating step by step. First it
        /// flushes and drops the table. If the .ibd data file remains, it copies the .frm of a
        /// scratch table xxxx over the table's .frm and drops again. If the file is still there, it
        /// restarts the service sName, deletes the file and reopens the connection. It returns true
        /// whenever it does not throw.
        /// </summary>
        public bool TableProcess(string tbname, string path, string sName)
        {
            string sql = string.Empty;
            string files = string.Empty;
            string exfiles = string.Empty;
            int count = 0;

            if (path == string.Empty)
                path = @"D:\Jalmevik\Maxpos\data\maxpos";

            // Errors are ignored because the table may not exist or may be unreadable. The checks
            // on the data file below decide what follows.
            sql = string.Format("flush table {0};drop table if exists {0};", tbname);
            try
            {
                this.Execute(sql);
            }
            catch { }
            files = path + "\\" + tbname + ".ibd";

            if (File.Exists(files))                         //falsh table有时不生效，用覆盖的方法去除
            {
                // Gives the table a valid definition file by copying the scratch table's .frm
                // under the target's name, so the next drop can succeed.
                sql = "create table if not exists xxxx(code int);";
                this.Execute(sql);
                exfiles = path + "\\xxxx.frm";         //创建式样表，改名后复制
                files = path + "\\" + tbname + ".frm";
                File.Copy(exfiles, files, true);
                try
                {
                    sql = string.Format("flush table {0};drop table if exists {0};", tbname);
                    this.Execute(sql);
                }
                catch { }
            }

            files = path + "\\" + tbname + ".ibd";
            if (File.Exists(files))                 //仍有表存在，需要直接修改该表的数据
            {
                ServiceController sc = new ServiceController(sName);
                try
                {
                    if (sc == null)
                        return true;
                    sc.Stop();

                    #region 停止服务

                    try
                    {
                        // Polls up to five times, one second apart, until the service reports
                        // Stopped. A new controller is made on each pass so the status is read
                        // fresh, and the delete runs even if the service never stops.
                        while (count < 5)
                        {
                            sc = new ServiceController(sName);
                            if (sc.Status != ServiceControllerStatus.Stopped)
                            {
                                count++;
                                Console.WriteLine(count);
                                Console.WriteLine(sc.Status);
                                Thread.Sleep(1000);
                            }
                            else
                            {
                                break;
                            }

                        }
                        count = 0;
                        // Starts the service through net.exe, with quotes removed from the name,
                        // up to five times until it reports Running. Errors in stopping or
                        // starting are only written to the console.
                        while (count < 5)
                        {
                            Process p = new Process();
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.CreateNoWindow = true;
                            p.StartInfo.FileName = @"net.exe";
                            p.StartInfo.Arguments = "start \"" + sName.Replace("\"", string.Empty) + "\"";
                            p.Start();
                            p.WaitForExit();
                            Thread.Sleep(1000);
                            sc = new ServiceController(sName);
                            if (sc.Status == ServiceControllerStatus.Running)
                            {
                                break;
                            }
                            count++;
                        }
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine(ex.Message);
                    }
                    #endregion

                    File.Delete(files);
                    this.Open();
                }
                catch { }


                // Runs outside the try blocks. It renames the scratch table to the target name and
                // drops it, and an Execute error here propagates to the caller.
                sql = string.Format("alter table xxxx rename to {0};", tbname);
                this.Execute(sql);
                sql = string.Format("drop table if exists {0}", tbname);
                this.Execute(sql);
            }

            return true;
        }


        #endregion

        #region GenarateConnectionString

        /// <summary>
        /// 根据ConnectionType生成ConnectionString
        /// </summary>
        /// <returns></returns>
        public virtual string GenerateConnectionString()
        {
            return GenerateConnectionString(this.ConnectionType);
        }

        /// <summary>
        /// For SQLite, DBParm is overwritten with DBFile as a lasting side effect before anything
        /// is built. OLEDB and ODBC strings are generated from the driver, server, credential and
        /// port fields. Any other type, including null, returns ConnectionString unchanged.
        /// </summary>
        public virtual string GenerateConnectionString(string ConnType)
        {
            string retConnString = string.Empty;

            if (this.DBMS.ToUpper() == "SQLITE")
                this.DBParm = this.DBFile;


            switch (ConnType?.ToUpper())
            {
                case "OLEDB":
                    retConnString = Jalmevik.Forest.base_function.GenarateOleDbConnectionString(this.OleDBDriver, this.DBMS, this.Server, this.Database, this.Logid, this.LogPass, this.DBParm, this.ServerIP, this.Port);
                    break;
                case "ODBC":
                    retConnString = Jalmevik.Forest.base_function.GenarateConnectionString(this.OdbcDriver, this.DBMS, this.Server, this.Database, this.Logid, this.LogPass, this.DBParm, this.ServerIP, this.Port);
                    break;
                default:
                    retConnString = this.ConnectionString;
                    break;
            }

            return retConnString;
        }

        public virtual string GenerateIdentityString(string tbname)
        {
            return GenerateIdentityString(this.DBMS, tbname);
        }

        public virtual string GenerateIdentityString(string dbtype, string tbname)
        {
            string sql = string.Empty;
            switch (dbtype.ToUpper())
            {
                case "SQLITE":
                    sql = "select last_insert_rowid();";
                    break;
                    case "MYSQL":
                    case "MARIADB":
                        sql = "select LAST_INSERT_ID(); ";
                        break;
                    case "MSS":
                    case "MSSQL":
                    case "SQLSERVER":
                    default:
                        sql = "select  @@IDENTITY;";
                        break;
            }

            return sql;
        }

        #endregion

        public bool GetFile(string filename, string localfilename)
        {
            // Looks for the file in the TEMP folder under the application path.
            return GetFile(NoName.ApplicationPath + "\\TEMP", filename, localfilename, null);
        }

        /// <summary>
        /// Moves filetype\filename to localfilename, so the source no longer exists afterwards.
        /// File.Move throws if the source is missing or the destination already exists; otherwise
        /// the result is true.
        /// </summary>
        public bool GetFile(string filetype, string filename, string localfilename, Action<TeroResponse.ProgressStage, long> progress = null)
        {
            System.IO.File.Move(Path.Combine(filetype, filename), localfilename);
            return true;
        }

        #region GetMariaDBProcedureParameterNames
        /// <summary>
        /// Reads a stored procedure's parameter names from information_schema in declared order,
        /// within the current database. A negative length skips the count check. A length that
        /// differs from the rows found throws, e.g. length 3 with two parameters found.
        /// </summary>
        protected virtual String[] GetMariaDBProcedureParameterNames(String procname, int length)
        {
            List<string> ls_parNames = new List<string>();
            //定义变量
            string sql, dbName;
            dbName = this.Database;

            // Backslashes are doubled and single quotes are doubled before the names go into the
            // literals. Only routines of type PROCEDURE match, so functions return no rows.
            sql = string.Format(@"SELECT PARAMETER_NAME FROM information_schema.parameters WHERE ROUTINE_TYPE='PROCEDURE' AND SPECIFIC_NAME='{0}' AND SPECIFIC_SCHEMA='{1}' ORDER BY ordinal_position",
                procname == null ? null : procname.Replace("\\", "\\\\").Replace("'", "''"),
                dbName == null ? null : dbName.Replace("\\", "\\\\").Replace("'", "''"));
            IDataReader reader = this.GetReader(sql);
            int rows = 0;

            while (reader.Read())
            {
                ls_parNames.Add(reader.GetString(0));
                rows++;
            }

            // Closes the reader so the shared connection can run further commands.
            reader.Close();

            string[] names = ls_parNames.ToArray();
            if (rows != length && length >= 0)
                throw new Exception("存储过程参数数量不一致");
            return names;
        }
        #endregion

        #region 得到表的索引数
        public virtual string GetMariaDBTableIndexes(string as_tbname)
        {
            // Uses the connection's current database.
            return GetMariaDBTableIndexes(this.Database, as_tbname);
        }

        public virtual string GetMariaDBTableIndexes(string as_database, string as_tbname)
        {
            // Passes "%" as the third argument.
            return GetMariaDBTableIndexes(as_database, as_tbname, "%");
        }
        #endregion
    }
}
