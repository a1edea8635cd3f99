/*
 * Turns query results into SQL text, XML files and summary rows, using the connection's own
 * `Database` and `DBMS` values as defaults. The `SQLTo*` overloads all funnel into one
 * six-argument method that opens a reader and picks a statement builder from a type tag and the
 * DBMS name. `SQLToXmlFile` streams a query into a flat XML file, one record element per row.
 * `TBColumnExists` asks the DBMS catalog whether a column exists. `UpdateTableInfo` rebuilds
 * per-day row counts and sums for a few known tables and writes them into `table_info` in one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.IO;
namespace Jalmevik.Forest
{
    public partial class SQLDbConnection : g.xsql, IForestConnection
    {
        /// <summary>
        /// 获取 Decimal 类型的值
        /// </summary>
        public decimal GetDecimal(string sql)
        {
            // Null and DBNull both give 0. Integer types are converted by round-tripping through
            // their text, so a long 42 becomes "42" and then 42m. A double is cast directly, which
            // throws OverflowException for NaN, infinity or values outside decimal's range.
            // Anything else goes to Convert.ToDecimal.
            object obj = GetObject(sql);
            if (obj == null || obj is DBNull)
                return 0;
            else if (obj is long || obj is int || obj is short || obj is int)
                return decimal.Parse(obj.ToString());
            else if (obj is double)
                return (decimal)(double)obj;
            else
                return Convert.ToDecimal(obj);
        }
        public decimal GetDecimal(string format, params object[] args)
        {
            // The arguments are formatted into the SQL text itself, and the resulting string is
            // sent to GetDecimal(string) as it is.
            return GetDecimal(string.Format(format, args));
        }
        public string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys)
        {
            // The short overloads fill in the connection's `Database` and a type tag, then end in
            // the six-argument SQLToInsertIntoTable.
            return SQLToDeleteAndInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, Database);
        }
        public string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys, string as_database)
        {
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, as_database, "SQLToDeleteAndInsertIntoTable");
        }
        public string SQLToInsertIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, Database);
        }
        public string SQLToInsertIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys, string as_database)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, as_database, "SQLToInsertIntoTable");
        }
        public string SQLToInsertIntoTable(string as_sql, string as_dbms, string as_tbname, string as_keys, string as_database, string as_type)
        {

            IDataReader dr = null;
            string sql = string.Empty;
            // The reader is disposed when this block ends, so each builder below must finish
            // reading it before returning its string.
            using (DbDataReader reader = GetReader(as_sql))
            {
                dr = reader;
                if (dr == null)
                {
                    // A null reader is logged through the error helper rather than thrown, and the
                    // caller gets an empty string.
                    g.xerr.save_exception(new Exception("SQLToInsertIntoTable Is null:" + as_sql));
                    return string.Empty;
                }
                // Tags are matched case-insensitively. For example,
                // "SQLToDeleteAndInsertIntoTable" upper-cases to the first case, and any
                // unrecognised tag falls through to a plain insert.
                switch (as_type.ToUpper())
                {
                    case "SQLTODELETEANDINSERTINTOTABLE":
                        // Within the delete-and-insert tag, SQLite gets its own builder, MariaDB
                        // and MySQL share the MariaDB builder with the option text shown, and
                        // every other DBMS uses the generic delete-and-insert builder keyed on
                        // as_keys.
                        switch (as_dbms.ToUpper())
                        {
                            case "SQLITE":
                                sql = DataReaderToDeleteAndInsertSQLiteSQL(dr, as_tbname, as_keys);
                                break;
                            case "MARIADB":
                            case "MYSQL":
                                sql = BuildMariaDBInsertStatement(dr, as_tbname, "update=replace&&without=,nd,");
                                break;
                            default:
                                sql = DataReaderToDeleteAndInsertSQL(dr, as_tbname, as_keys);
                                break;
                        }
                        break;
                    case "SQLTOINSERTINTOMARIADBTABLE":
                         sql = BuildMariaDBInsertStatement(dr, as_tbname,"insert"); 
                        break;
                    case "SQLTOINSERTINTOTABLE":
                    default:
                        // The DBMS name goes to the builder as an option string. For example,
                        // as_dbms "MySQL" becomes "dbms=MySQL".
                        sql = DataReaderToInsertSQL(dr, as_tbname, "dbms=" + as_dbms);
                        break;
                }
            }
            return sql;
        }
        public string SQLToReplaceIntoTable(string ls_sql, string ls_table, string as_keys)
        {
            // The tag is passed already upper-cased, so it selects the delete-and-insert branch
            // directly.
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, Database, "SQLTODELETEANDINSERTINTOTABLE");
        }
        public string SQLToReplaceIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, Database, "SQLTODELETEANDINSERTINTOTABLE");
        }
        public string SQLToReplaceIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys, string as_database)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, as_database, "SQLTODELETEANDINSERTINTOTABLE");
        }









        public virtual string SQLToXmlFile(string sql, string id_column, string filename)
        {
            IDataReader rd = null;
            string value = string.Empty;
            string type = string.Empty;
            int line = 1;
            string col_name = string.Empty;
            FileStream fs = null;
            StreamWriter sw = null;
            string text = string.Empty;
            string encoding = "UTF-8";
            // Column names are lower-cased below as well, so the id column match ignores case.
            id_column = id_column.ToLower();
            // An empty filename becomes a file named by the current tick count under the
            // application's temp folder. The chosen path is what the method returns.
            if (filename == string.Empty) filename = NoName.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + ".tmp";
            try
            {
                // The old file is deleted first because FileMode.OpenOrCreate does not truncate,
                // and a shorter new export would otherwise leave stale bytes at the end.
                if (File.Exists(filename)) File.Delete(filename);
                fs = new FileStream(filename, FileMode.OpenOrCreate);
                sw = new StreamWriter(fs);
                // The XML declaration and the opening root tag are written before the query runs,
                // so the file has a header even if the query returns no rows.
                text = "<?xml version=\"1.0\" encoding=\"" + encoding + "\"?>\r\n<RALTEREX-EI>";
                sw.WriteLine(text);
                rd = GetReader(sql);
                while (rd.Read())
                {
                    text = "\t<record>\r\n";
                    for (int j = 0; j < rd.FieldCount; j++)
                    {
                        col_name = rd.GetName(j).ToLower();
                        // The id column's data is ignored and replaced by a 1-based row counter,
                        // so the third record gets 3.
                        if (col_name == id_column)
                        {
                            value = line.ToString();
                        }
                        else
                        {
                            // The field's CLR type name is lower-cased before matching. For
                            // example, System.DateTime becomes "system.datetime" and is written as
                            // "yyyy-MM-dd HH:mm:ss.fff".
                            type = rd.GetFieldType(j).ToString().ToLower();
                            switch (type)
                            {
                                case "system.datetime":
                                case "datetime":
                                    value = rd.IsDBNull(j) ? "null" : rd.GetDateTime(j).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    break;
                                case "system.date":
                                case "date":
                                    value = rd.IsDBNull(j) ? "null" : rd.GetDateTime(j).ToString("yyyy-MM-dd");
                                    break;
                                case "system.boolean":
                                case "boolean":
                                    // A null boolean is written as "0", while nulls of the other
                                    // types become the literal text "null".
                                    value = rd.IsDBNull(j) ? "0" : (rd.GetBoolean(j) ? 1 : 0).ToString();
                                    break;

                                default:
                                    value = rd.IsDBNull(j) ? "null" : (rd[j]).ToString();
                                    break;
                            }
                            // Quotes are removed rather than escaped. The ampersand is replaced
                            // before the angle brackets so the "&" in "&lt;" is not escaped a
                            // second time.
                            value = value.Replace("'", "").Replace("\"", "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
                            // This catches values that print as True or False but did not come
                            // from a boolean column, such as a text column holding "True".
                            if (value == "True") value = "1";
                            if (value == "False") value = "0";
                            // Line breaks and one specific character are stripped, and each
                            // backslash is doubled, so a\b is written as a\\b.
                            value = value.Replace("\r", "").Replace("\n", "").Replace(((char)0xe813).ToString(), "").Replace(@"\", @"\\");
                        }

                        // The lower-cased column name is used directly as the element name.
                        text += string.Format("\t\t<{0}>{1}</{0}>\r\n", col_name, value);
                    }
                    text += "\t</record>";
                    sw.WriteLine(text);
                    line++;
                }
                text = "</RALTEREX-EI>";
                sw.WriteLine(text);
                sw.Flush();
            }
            catch
            {
                throw;
            }
            finally
            {
                // The reader is closed here whether the export succeeded or threw. Errors while
                // closing the writer and stream are swallowed so they do not hide an exception
                // that was already thrown.
                if (rd != null && !rd.IsClosed) rd.Close();
                try
                {
                    if (sw != null) sw.Close();
                    if (fs != null) fs.Close();
                }
                catch { }
            }
            return filename;
        }



        public virtual bool TBColumnExists(string tbname, string colname)
        {
            return TBColumnExists(Database, tbname, colname);
        }
        /// <summary>
        /// An empty database name falls back to the connection's `Database`. The name is placed in
        /// the query as written, without quoting.
        /// </summary>
        public virtual bool TBColumnExists(string dbname, string tbname, string colname)
        {
            string sql = string.Empty;
            bool result = false;
            if (dbname == string.Empty) dbname = Database;
            switch (DBMS.ToUpper())
            {
                case "SQLITE":
                    // SQLite has no column catalog here, so the table name is matched in three
                    // casings and the stored CREATE text is searched for the column name followed
                    // by a space. For example, "Qty" is tried as "%Qty %", "%QTY %" and "%qty %".
                    sql = string.Format(@"select name from sqlite_master 
                        where type='table' and (name='{0}' or name='{1}' or name='{2}') 
                            and (sql like '%{3} %' or sql like '%{4} %' or sql like '%{5} %')",
                              EscapeSqlLiteral(tbname), EscapeSqlLiteral(tbname.ToUpper()), EscapeSqlLiteral(tbname.ToLower()),
                              EscapeSqlLiteral(colname), EscapeSqlLiteral(colname.ToUpper()), EscapeSqlLiteral(colname.ToLower())
                            );
                    break;
                case "MARIADB":
                case "MYSQL":
                    // The MariaDB/MySQL and default branches differ only in the separator between
                    // database and catalog table: "." here and ".." in the default branch.
                    sql = string.Format(@"select 1 from {0}.sysobjects sysobjects,{0}.syscolumns syscolumns 
                            where sysobjects.name='{1}' and syscolumns.id=sysobjects.id and syscolumns.name='{2}'",
                                 dbname, EscapeSqlLiteral(tbname), EscapeSqlLiteral(colname));
                    break;
                default:
                    sql = string.Format(@"select 1 from {0}..sysobjects sysobjects,{0}..syscolumns syscolumns 
                            where sysobjects.name='{1}' and syscolumns.id=sysobjects.id and syscolumns.name='{2}'",
                                  dbname, EscapeSqlLiteral(tbname), EscapeSqlLiteral(colname));
                    break;
            }
            if (sql == string.Empty) return false;
            IDataReader dr = null;
            try
            {
                // Any returned row means the column exists. A query error is swallowed and leaves
                // the result false.
                dr = GetReader(sql);
                result = dr.Read();
            }
            catch { }
            finally
            {
                try
                {
                    dr.Close();
                }
                catch { }
            }
            return result;
        }
        private static string EscapeSqlLiteral(string value)
        {
            // Doubling single quotes keeps the value inside its SQL literal, so it's becomes
            // it''s. Null passes through unchanged.
            return value == null ? null : value.Replace("'", "''");
        }
        public virtual bool UpdataToServer(object obj)
        {
            // The single-argument overload passes an empty string as the second argument.
            return UpdataToServer(obj, "");
        }



        public virtual string UpdateTableInfo(string as_workstation,string as_tbname, string as_lastdate = "")
        {
            string sql = string.Empty;
            string lds = as_lastdate;
            string tickFieldName = string.Empty; //数据表节时间段(如指定按天处理，则为收予日期，按月 则处理完的日期
            string where = string.Empty;
            string s_kd = string.Empty;
            string sums = string.Empty;
         System.Text.StringBuilder insertsql = new System.Text.StringBuilder();
            int ti = 0;
            System.Collections.Generic.List<g.xdic> li = null;
             g.xdic row = null;
            // The workstation argument is overwritten, so every query and key below uses "SYSTEM".
            as_workstation = "SYSTEM";
            // Several tables can be given as comma-separated names. Each is trimmed, and empty
            // entries are skipped.
            string[] ls_tbnames = as_tbname.Split(',');
            foreach (string _as_tbname in ls_tbnames)
            {
                as_tbname = _as_tbname.Trim();
                if (string.IsNullOrEmpty(as_tbname))
                {
                    continue;
                }
                //获取服务器时间
                sql = "select date_format(now(),'%Y-%m-%d %H:%i:%s') as nowdate";
                lds = GetString(sql);
                //服务器时间无效则取本地时间
                if (!base_function.IsDateTime(lds)) lds = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                //查询最新的ND
                sql = string.Format(@"select * from table_info where tbname='{0}' and workstation='{1}' and state=1 order by busdate desc limit 1",
                    EscapeSqlLiteral(as_tbname), as_workstation
                   );
                // The newest active `table_info` row for this table supplies the last tick, or 0
                // when there is none.
                li = GetSQLJSon(sql);
                row = li.FirstOrDefault();
                ti = row == null ? 0 : row.GetInt32("tick");

                //查询最新的时间点
                lds = as_lastdate;
                // A valid as_lastdate takes priority. Otherwise the start point is that row's
                // moditime, or 2000-01-01 when no row exists.
                if (!base_function.IsDateTime(lds)) lds = row==null?"2000-01-01":row.GetDateTime("moditime").ToString("yyyy-MM-dd HH:mm:ss");

                //查询最新的数据
                sql = string.Empty;
                where = string.Empty;

                // Only the listed table names produce a summary, and any other name skips to the
                // next table. Each case sets the date column that days are grouped on and extra
                // sum columns appended to the select list.
                switch (as_tbname)
                {
                    case "account_prov":
                        tickFieldName = "accountdate";
                        sums = string.Format("sum(occur_sum) as sum_cost,sum(ifnull(sum_price,0)) as sum_price,date_format({0},'%Y-%m-%d') as busdate,'{0}' as keyname,", tickFieldName);
                        break;
                    case "balance_chi":
                        tickFieldName = "accountdate";
                        sums = string.Format("sum(occur_sum) as sum_cost,sum(ifnull(sum_price,0)) as sum_price,date_format({0},'%Y-%m-%d') as busdate,'{0}' as keyname,", tickFieldName);
                        break;
                    case "balance_fath":
                        tickFieldName = "busdate";
                        sums = "sum(sum_bala) as sum_cost,sum(ifnull(sell_price,0)) as sum_price,";
                        break;
                    case "pay_record":
                        tickFieldName = "busdate";
                        sums = "sum(sum_pay) as sum_cost,";
                        break;
                    case "xxxx":
                        break;
                    default:
                        continue;
                }
                // A trailing comma is needed because the sums are placed just before the final
                // remark column.
                if (sums != string.Empty && !sums.EndsWith(",")) sums += ",";

                // Results are grouped per calendar day of the date column.
                if (where == string.Empty) where = string.Format("group by date_format({0}.{1},'%Y-%m-%d')", as_tbname, tickFieldName); //where 为空时，服务器端where子句一并附上

                // The scan starts at the earliest date among rows whose nd is within 100 of the
                // last tick or whose date is on or after the start point. For example, tick 5000
                // admits rows with nd >= 4900. kd follows the pattern "SYSTEM-<table>-yyyyMMdd",
                // one key per day.
                sql = string.Format(@"
							select 
								'{0}' as tbname,
								'{1}' as workstation,
								date_format({4},'%Y-%m-%d') as busdate,
								'{4}' as keyname,
								count(*) as nums,
								count(*) as amount,
								count(*) as sum_cost,
								count(*) as sum_price,
								max(nd) as tick,
								1 as state,
								now() as moditime,
								concat('{1}-{0}-',date_format({4},'%Y%m%d')) as kd,
								{5}
								'' as remark
							from {0}
							where {0}.{4}>=ifnull((select min(a1.{4}) from {0} a1 where a1.nd>={2} - 100 or a1.{4}>='{3}'),'2000-01-01')
							{6}"
                    , as_tbname, as_workstation, ti, lds, tickFieldName, sums, where);

                if (string.IsNullOrEmpty(sql))
                {
                    continue;
                }

                li = GetSQLJSon(sql);
                if (li == null || li.Count == 0)
                {
                    continue;
                }

                // The first and last days in the fresh summary bound the range of existing
                // `table_info` rows to compare against.
                DateTime dtMin = li.Min(row1 => row1.GetDateTime("busdate"));
                DateTime dtMax = li.Max(row1 => row1.GetDateTime("busdate"));

                sql = string.Format(@"select kd from table_info where tbname='{0}' and workstation='{1}' and state=1 and busdate>='{2}' and busdate<='{3}'",
                              as_tbname, as_workstation, dtMin.ToString("yyyy-MM-dd"), dtMax.ToString("yyyy-MM-dd"), s_kd
                          );
                List<g.xdic> lif = GetSQLJSon(sql);
                var s9= li.Select(row1 => row1.GetString("kd"));
                // Existing keys in that range that no longer appear in the fresh summary are
                // zeroed rather than deleted.
                List<g.xdic> liy = lif.FindAll(row1 => !s9.Contains(row1.GetString("kd")));
                if (liy!=null && liy.Count > 0)
                {
                    s_kd = "'" + string.Join("','", liy.Select(row1 => row1.GetString("kd")).ToArray()) + "'";
                    sql = string.Format("update table_info set nums=0,amount=0,sum_cost=0,sum_price=0 where kd in ({0});",s_kd);
                    insertsql.AppendLine(sql);
                }

                var s1 = lif.Select(row1 => row1.GetString("kd"));
                // Days that already have a key get only their counts and sums updated. New days
                // are written with a replace statement over the listed columns.
                foreach (g.xdic item in li)
                {
                    if (s1.Contains(item.GetString("kd")))
                    {
                        sql = ForestJson.to_updatesql(item, "table_info", "kd",
                            "nums,amount,sum_cost,sum_price", "", ";"); //更新表_info中已存在的数据
                        insertsql.AppendLine(sql);
                    }
                    else
                    {
                        sql = ForestJson.to_sql(item, "table_info", "replace",
                            "tbname,workstation,busdate,keyname,nums,amount,sum_cost,sum_price,tick,state,kd", "", ";", 0);
                        insertsql.AppendLine(sql);
                    }
                }

                // The accumulated statements run as one transaction, and a failure raises an
                // exception instead of returning.
                if (!ExecuteSQLTransaction(insertsql.ToString())) throw ex ?? new Exception(ErrorMessage);
                ExecuteTransaction(insertsql.ToString());
            };

            return null;
        }


        public bool UpgradeFile(string LocalFile, string as_type, object parm)
        {
            bool result = true;
            return result;
        }
        public bool UploadFile(string filename)
        {
            // The single-argument overload passes an empty type and a null parameter object.
            return UploadFile(filename, "", null);
        }
        public bool UploadFile(string LocalFile, string as_type, object parm)
        {
            bool result = true;
            return result;
        }
    }
}
