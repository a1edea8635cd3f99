/*
 * Turns the rows of an IDataReader into SQL text, files, text tables or lists of dictionaries, and
 * one method runs the generated SQL itself inside a transaction on base.BaseConnection. Most
 * methods follow the same path: read to the end with Read(), and for each column take the
 * lowercased type name from GetFieldType. They then format dates with a fixed pattern, map
 * booleans to 1/0, stringify everything else, and pass non-null values to DataGenerateSQL, which
 * decides whether to quote them. Each such call consumes the reader, so one reader can feed only
 * one of these methods. Overloads mostly fill defaults and forward to a fuller overload.
 */
using System;
using System.Collections.Generic; // for class List<T>
using System.Text; // for StringBuilder class
using System.IO;
using System.Data;
using System.Data.Common;


// using System.Data.Common; 和 using System.Data; 这两个不能少

namespace Jalmevik.Forest {

    public partial class SQLDbConnection : g.xsql, IForestConnection, IDisposable {

        /// <summary>
        /// Builds an optional delete plus an insert for each row and runs each with its own
        /// ExecuteNonQuery inside one transaction. It commits after the last row and returns the
        /// number of rows read, or -1 if the commit fails. If any statement fails, it rolls back
        /// every earlier row of this call and throws with the failing SQL. The reader is closed on
        /// every path.
        /// </summary>
        public virtual int DataReaderInsertToTable(IDataReader dr
            , string tbname
            , string as_dbms
            , string as_option
            , string keycolumn) {
            // keycolumn,用于构造 delete 的条件
            StringBuilder sb = new StringBuilder(256);
            // Stays empty except in SQLite UPDATE mode, where it turns the statement into "insert
            // or replace into".
            string cbasync = string.Empty;
            string ls_type;
            int li_ret;
            // Wrapping in commas makes the key test match whole names only: "id,code" becomes
            // ",id,code,", so column "id" matches ",id," while a column "i" does not. A null
            // keycolumn throws here, before the transaction starts.
            keycolumn = "," + keycolumn.Trim() + ",";

            DbConnection c = base.BaseConnection;
            
            //开始一个事务进行性能优化
            DbTransaction t = c.BeginTransaction();
            DbCommand cmd = c.CreateCommand();
            // Enlists the command in t, so every statement of this call is undone by the Rollback
            // calls below.
            cmd.Transaction = t;
            cmd.CommandType = CommandType.Text;


            int li_rets0 = 0;
            string ls_where = string.Empty;
            // For SQLite, clearing as_option disables the delete step because "or replace" handles
            // duplicates. Other dbms values keep "UPDATE" and get a delete by key before each
            // insert.
            if (as_option.ToUpper() == "UPDATE") {
                switch (as_dbms.ToUpper())
                {
                    case "SQLITE":
                        cbasync = " or replace ";
                        as_option = string.Empty;
                        break;
                }
            }

            while (dr.Read()) {
                // Reuses one builder per row; each row becomes a separate CommandText.
                sb.Length = 0;

                // insert into tbname(col1,col2,col3) values('1','2','3')
                string ls_colname = string.Empty;
                string ls_colvalue = string.Empty;
                ls_type = string.Empty;
                ls_where = string.Empty;
                for (int j = 0; j < dr.FieldCount; j++) {

                    // Column names are lowercased in this method, while DataReaderToInsertSQL
                    // keeps their original case.
                    ls_colname += dr.GetName(j).ToLower(); 
                    string ls_data = string.Empty;
                    // For example, System.DateTime gives "system.datetime". The same string picks
                    // the formatting below and the quoting in DataGenerateSQL.
                    ls_type = dr.GetFieldType(j).ToString().ToLower();
                    switch (ls_type)
                    {
                        case "system.datetime":
                        case "datetime":
                            ls_data = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd HH:mm:ss.fff");
                            break;
                        case "system.date":
                        case "date":
                            ls_data = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd");
                            break;
                        case "system.boolean":
                        case "boolean":
                            // A null boolean is written as 0, not null.
                            ls_data =dr.IsDBNull(j)?"0": (dr.GetBoolean(j)==true?"1":"0");
                            break;
                        default:
                            ls_data = dr.IsDBNull(j) ? "null" : dr[j].ToString();
                            break;
                    }
                    // These two checks only change values from the default branch whose text is
                    // exactly "True" or "False", such as a string column holding those words.
                    if (ls_data == "True")
                        ls_data = "1";
                    if (ls_data == "False") 
                        ls_data = "0";
                    // 20241010, 这是从远程桌面复制内容可能导致的不期望的字符
                    ls_data = ls_data.Replace("\uE813",""); // 数据中存在的异常.

                    // The "null" marker stays unquoted so it lands in SQL as the null keyword. A
                    // text value that is literally "null" is also emitted unquoted.
                    if (ls_data != "null") 
                        ls_data = SQLDbConnection.DataGenerateSQL(ls_data, ls_type);

                    ls_colname += (j == dr.FieldCount - 1 ? string.Empty : ",");
                    ls_colvalue += ls_data + (j == dr.FieldCount - 1 ? string.Empty : ",");


                    // A key column adds " and name is null" when it is null, or " and name =
                    // <literal>" when it is not. For example, keycolumn "id" with an int id of 5
                    // gives " and id = 5".
                    if (keycolumn.ToLower().IndexOf("," + dr.GetName(j).ToLower().Trim() + ",") >= 0)
                        ls_where += " and " + dr.GetName(j) + (dr.IsDBNull(j)?" is ":" = ") + (dr.IsDBNull(j)?"null":ls_data);
                }

                // delete from the_table where id = ''
                if (ls_where != string.Empty && as_option.ToUpper()=="UPDATE") 
                    sb.Append("delete from ").Append(tbname).Append(" where 1=1 ").Append(ls_where)
                        .Append(";\n");

                // The delete (if any) and the insert go into one CommandText, separated by ";\n".
                sb.Append("insert").Append(cbasync).Append(" into ").Append(tbname).Append('(').Append(ls_colname).Append("  ) ")
                  .Append(" values(").Append(ls_colvalue).Append("  );\n");

                cmd.CommandText = sb.ToString();
                try
                {
                    li_ret = cmd.ExecuteNonQuery();
                }
                catch {
                    // Cleans up here and throws straight away, because the finally block below
                    // belongs only to the commit and would not run for an exception raised inside
                    // the loop.
                    try { t.Rollback(); } catch { }
                    t.Dispose();
                    cmd.Dispose();
                    try { dr.Close(); } catch { }
                    throw new Exception("语法错误:" + sb.ToString());
                }

                // Counts rows sent, not the counts returned by ExecuteNonQuery.
                li_rets0++;
            }

            try
            {
                t.Commit();
                return li_rets0;
            }
            catch
            {
                // A failed commit is reported as -1 rather than thrown; the finally block still
                // disposes the command and transaction and closes the reader.
                t.Rollback();
                return -1;
            }
            finally {
                cmd.Dispose();
                t.Dispose();
                try
                {
                    dr.Close();
                }
                catch { }
            }

        }


        /// <summary>
        /// Same as the four-argument overload with as_sqlite set to "NO", so key columns produce a
        /// delete before each insert.
        /// </summary>
        public string DataReaderToDeleteAndInsertSQL(IDataReader dr, string tbname, string keycolumn)
        {
            return this.DataReaderToDeleteAndInsertSQL(dr, tbname, keycolumn, "NO");
        }

        /// <summary>
        /// Fixes the option to "UPDATE". With as_sqlite "YES" this becomes "insert or replace" with
        /// no delete; otherwise each row gets "delete ... where 1=1 and key = value;" before its
        /// insert.
        /// </summary>
        public string DataReaderToDeleteAndInsertSQL(IDataReader dr, string tbname, string keycolumn, string as_sqlite)
        {
            return DataReaderToInsertSQL(dr, tbname, "UPDATE", keycolumn, as_sqlite).ToString();
        }

        /// <summary>
        /// Passes no key columns; the SQLite path ignores keys anyway.
        /// </summary>
        public string DataReaderToDeleteAndInsertSQLiteSQL(IDataReader dr, string tbname) {
            return this.DataReaderToDeleteAndInsertSQLiteSQL(dr, tbname, string.Empty);
        }
        public string DataReaderToDeleteAndInsertSQLiteSQL(IDataReader dr, string tbname, string keycolumn)
        {
            return this.DataReaderToDeleteAndInsertSQL(dr, tbname, keycolumn, "YES");
        }
        /// <summary>
        /// Default chain: no option, no keys, as_sqlite "NO", which yields plain inserts only.
        /// </summary>
        public virtual string DataReaderToInsertSQL(IDataReader dr, string ls_tbname) {
            return this.DataReaderToInsertSQL(dr, ls_tbname, string.Empty);
        }

        public virtual string DataReaderToInsertSQL(IDataReader dr, string ls_tbname, string as_option) {
            return this.DataReaderToInsertSQL(dr, ls_tbname, as_option, string.Empty);
        }
        public virtual string DataReaderToInsertSQL(IDataReader dr, string ls_tbname, string as_option, string as_keys) {
            return this.DataReaderToInsertSQL(dr, ls_tbname, as_option, as_keys, "NO");
        }

        // as_option,update,
        public virtual string DataReaderToInsertSQL(IDataReader dr, string tbname, string as_option, string keycolumn, string as_sqlite)
        {
            // keycolumn,用于构造 delete 的条件
            string cbasync = string.Empty;
            string ls_value = string.Empty;
            string ls_str = string.Empty;
            string ls_str_delete = string.Empty;
            string ls_end = ";";
            // Same comma wrapping as in DataReaderInsertToTable, so key names match whole column
            // names.
            keycolumn = "," + keycolumn.Trim() + ",";

            // Preallocates about twenty million characters, because every row of the reader is
            // collected into this one string.
            StringBuilder char4256 = new StringBuilder(20480000);
            // An empty table name returns before Read is called, so the reader is left untouched.
            if (tbname == string.Empty) return string.Empty;


            // The SQLite UPDATE case clears both keys and option, so only "insert or replace"
            // statements are produced.
            if (as_option.ToUpper() == "UPDATE" && as_sqlite == "YES")
            {
                cbasync = " or replace ";
                keycolumn = string.Empty;
                as_option = string.Empty;
            }
            else if (as_option.ToLower().IndexOf("dbms=syc") >= 0) {
                ls_end = "";
            }

            while (dr.Read())
            {
                ls_str = string.Empty;
                ls_str_delete = string.Empty;

                // 下面的char4256存储的是真实的SQL文句
                // insert into tbname(col1,col2,col3) values('1','2','3')
                string ls_colname = string.Empty;
                for (int j = 0; j < dr.FieldCount; j++)
                {
                    // ls_type 必须显示的定义
                    string ls_type = dr.GetFieldType(j).ToString().ToLower();
                    switch (ls_type)
                    {
                        case "system.datetime":
                        case "datetime":
                            ls_value = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd HH:mm:ss.fff");
                            break;
                        case "system.date":
                        case "date":
                            ls_value = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd");
                            break;
                        case "system.boolean":
                        case "boolean":
                            ls_value = dr.IsDBNull(j) ? "0" : (dr.GetBoolean(j) == true ? "1" : "0");
                            break;
                        default:
                            ls_value = dr.IsDBNull(j) ? "null" : dr[j].ToString();
                            // Only default-typed values lose single and double quotes, so O'Brien
                            // becomes OBrien. Dates and booleans skip this step.
                            ls_value = ls_value.Replace("'", "").Replace("\"", "");
                            break;
                    }
                    if (ls_value == "True") ls_value = "1";
                    if (ls_value == "False") ls_value = "0";

                    if (ls_value != "null")
                        ls_value = SQLDbConnection.DataGenerateSQL(ls_value.Trim(), ls_type);

                    // Runs after quoting. It strips CR, LF and the listed character and doubles
                    // every backslash, so a backslash inside a quoted string appears as two.
                    ls_value = ls_value.Replace("\r", "").Replace("\n", "").Replace("\uE813", "").Replace("\\", "\\\\");

                    ls_colname = ls_colname + dr.GetName(j) + (j == dr.FieldCount - 1 ? string.Empty : ",");
                    ls_str = ls_str + ls_value + (j == dr.FieldCount - 1 ? string.Empty : ",");


                    // Builds the delete condition the same way as DataReaderInsertToTable, using
                    // the final converted literal.
                    if (keycolumn.ToLower().IndexOf("," + dr.GetName(j).ToLower().Trim() + ",") >= 0)
                        ls_str_delete += " and " + dr.GetName(j)
                            + (dr.IsDBNull(j) ? " is " : " = ") + (dr.IsDBNull(j) ? "null" : ls_value);
                }

                // A delete is written only in UPDATE mode and only when at least one key column
                // was found in the row.
                if (ls_str_delete != string.Empty && as_option.ToUpper() == "UPDATE") char4256.Append("delete from ").Append(tbname).Append(" where 1=1 ").Append(ls_str_delete)
                        .Append(";\n");

                char4256.Append("insert").Append(cbasync).Append(" into ").Append(tbname).Append("(" + ls_colname).Append(") values(").Append(ls_str).Append("  )").Append(ls_end)
                    .Append("\n");
            }

            // Returns every row's statements joined in one string, or an empty string when the
            // reader had no rows.
            return char4256.ToString();
        }


        /// <summary>
        /// Uses the reader's current row and never calls Read, so the caller must already have
        /// advanced it. Column 0 is always left out of both the name list and the value list, and
        /// no trailing semicolon is added. With a single column the result is "insert into t()
        /// values(  )".
        /// </summary>
        public static string BuildInsertStatement(IDataReader dr, string tbname) {
            StringBuilder char4256 = new StringBuilder(512);
            string ls_colname = string.Empty;
            string ls_type = string.Empty;
            string ls_str = string.Empty;
            string ls_value = string.Empty;
            
            for (int j = 0; j < dr.FieldCount; j++)
            {
                // 数据rowid必须放置在第一列,才可以用于mysql，mariadb
                if (j == 0)
                {}
                else {
                    string ls_data = string.Empty;
                    ls_type = dr.GetFieldType(j).ToString().ToLower();
                    switch (ls_type)
                    {
                        case "system.datetime":
                        case "datetime":
                            ls_data = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd HH:mm:ss.fff");
                            break;
                        case "system.date":
                        case "date":
                            ls_data = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd");
                            break;
                        case "system.boolean":
                        case "boolean":
                            ls_data = dr.IsDBNull(j) ? "0" : (dr.GetBoolean(j) == true ? "1" : "0");
                            break;
                        default:
                            ls_data = dr.IsDBNull(j) ? "null" : dr[j].ToString();
                            ls_data = ls_data.Replace("'", "").Replace("\"", "");
                            break;
                    }
                    if (ls_data == "True")
                        ls_data = "1";
                    if (ls_data == "False")
                        ls_data = "0";
                    if (ls_data != "null")
                        ls_data = SQLDbConnection.DataGenerateSQL(ls_data.Trim(), ls_type);

                    // Follows the same post-quoting cleanup as DataReaderToInsertSQL.
                    ls_data = ls_data.Replace("\r", "").Replace("\n", "")
                        .Replace("\uE813", "")
                        .Replace("\\", "\\\\"); // 解决复制插入的时候\n变成n的问题

                    // Separators depend on the last index, which is safe here because only column
                    // 0 is ever skipped.
                    ls_colname += dr.GetName(j) + (j == dr.FieldCount - 1 ? string.Empty : ",");
                    ls_str += ls_data + (j == dr.FieldCount - 1 ? string.Empty : ",");
                }
            }

            char4256.Append("insert into ").Append(tbname).Append("(" + ls_colname).Append(") values(").Append(ls_str).Append("  )");
            return char4256.ToString();
        }

        /// <summary>
        /// Produces a single multi-row "replace into" statement.
        /// </summary>
        public virtual string BuildMariaDBReplaceStatement(IDataReader dr, string tbname){
            return BuildMariaDBInsertStatement(dr, tbname, "replace");
        }

        /// <summary>
        /// Produces a single multi-row "insert into" statement.
        /// </summary>
        public virtual string BuildMariaDBInsertStatement(IDataReader dr, string tbname) {
            return BuildMariaDBInsertStatement(dr, tbname, "insert");
        }

        // as_option: insert / replace, 可带 without= 指定不输出的栏位
        public virtual string BuildMariaDBInsertStatement(IDataReader dr, string tbname, string as_option) {
            string ls_value = string.Empty;
            string ls_colname = string.Empty;
            string ls_str = string.Empty;
            string ls_header = string.Empty;
            int li_pos = 0;
            StringBuilder sb = new StringBuilder();
            string ls_without = string.Empty;

            // For example, "replace&without=id,nd" gives ls_without ",id,nd," and as_option
            // "replace" once the trailing separator is trimmed. A "without=" at position 0 is not
            // parsed, because li_pos must be greater than 0.
            li_pos = as_option.IndexOf("without=");
            if (li_pos > 0) {
                ls_without = "," + as_option.Substring(li_pos + "without=".Length).ToLower().Trim() + ",";
                as_option = as_option.Substring(0, li_pos).Trim().TrimEnd(',', ';', '&').Trim();
            }
            // Any option containing "replace" becomes exactly "replace". Any other option text is
            // used as given as the statement's leading keyword.
            if (as_option.IndexOf("replace") >= 0)
                as_option = "replace";
            if (tbname == string.Empty) return string.Empty;

            int li_rows = 0;
            int li_cols = 0;
            // All rows share one statement: "insert into t(a,b) values\n(1,'x'  ),\n(2,'y'  );".
            while (dr.Read()) {
                if (li_rows > 0)
                    sb.Append(",\n");
                li_rows++;
                ls_str = string.Empty;
                li_cols = 0;
                for (int j = 0; j < dr.FieldCount; j++) {
                    // Excluded names are matched case-insensitively, since both sides are
                    // lowercased.
                    if (ls_without.IndexOf("," + dr.GetName(j).ToLower() + ",") >= 0)
                        continue;

                    // li_cols counts the columns emitted in this row, so the first emitted column
                    // gets no comma even when earlier columns were skipped. Column names are only
                    // gathered while no header exists, which means during the first row.
                    if (j > 0 && li_cols > 0) {
                        ls_str += ",";
                        if (ls_header == string.Empty)
                            ls_colname += ",";
                    }
                    li_cols++;

                    string ls_type = dr.GetFieldType(j).ToString().ToLower();
                    switch (ls_type)
                    {
                        case "system.datetime":
                        case "datetime":
                            ls_value = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd HH:mm:ss.fff");
                            break;
                        case "system.date":
                        case "date":
                            ls_value = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd");
                            break;
                        case "system.boolean":
                        case "boolean":
                            ls_value = dr.IsDBNull(j) ? "0" : (dr.GetBoolean(j) == true ? "1" : "0");
                            break;
                        default:
                            ls_value = dr.IsDBNull(j) ? "null" : dr[j].ToString();
                            ls_value = ls_value.Replace("'", "").Replace("\"", "");
                            break;
                    }
                    if (ls_value == "True") ls_value = "1";
                    if (ls_value == "False") ls_value = "0";
                    if (ls_value != "null")
                        ls_value = SQLDbConnection.DataGenerateSQL(ls_value.Trim(), ls_type);

                    ls_value = ls_value.Replace("\r", "").Replace("\n", "").Replace("\uE813", "").Replace("\\", "\\\\");

                    if (ls_header == string.Empty)
                        ls_colname += dr.GetName(j);
                    ls_str += ls_value;
                }

                // The header is emitted once, on the first row, using the column list built during
                // that row.
                if (ls_header == string.Empty) {
                    ls_header = ls_colname;
                    sb.Append(string.Format("{2} into {0}({1}) values\n", tbname, ls_header, as_option));
                }
                sb.Append("(").Append(ls_str).Append("  )");
            }

            // With zero rows nothing was written, so an empty string is returned without a
            // semicolon.
            if (sb.Length > 1)
                sb.Append(";");
            return sb.ToString();
        }

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname, string filename) {
            return BuildMariaDBInsertFile(dr, tbname, filename, "insert");
        }

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname, string filename, string as_option) {
            return BuildMariaDBInsertFile(dr, tbname, filename, as_option, 0, "");
        }

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname, string filename, string as_option, int ai_rows) {
            // Forwards with MariaDB as the dbms, no dropped columns and no "nd" column.
            object lo_ret = DataReaderBuildInsertFile(dr, "MariaDB", tbname, filename, as_option, "", "", ai_rows, "");
            return lo_ret as List<string>;
        }

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn) {
            object lo_ret = DataReaderBuildInsertFile(dr, "MariaDB", tbname, filename, as_option, as_dropcolumn, "", ai_rows, "");
            return lo_ret as List<string>;
        }

        public virtual List<string> BuildMariaDBInsertFile(IDataReader dr, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn, string as_includeND) {
            // Fills only RetType and uses the fullest overload.
            object lo_ret = DataReaderBuildInsertFile(dr, "MariaDB", tbname, filename, as_option, as_dropcolumn, "", ai_rows, as_includeND);
            return lo_ret as List<string>;
        }

        public virtual object DataReaderBuildInsertFile(IDataReader dr, string as_dbms, string as_tbname, string filename, string as_option, string as_dropcolumn, string RetType, int ai_rows) {
            // Forwards with an empty as_includeND, so a column named nd is always dropped.
            return DataReaderBuildInsertFile(dr, as_dbms, as_tbname, filename, as_option, as_dropcolumn, "", ai_rows, "");
        }

        // ai_rows > 0 时，每 ai_rows 行另起一个文件，文件名后加 .0001, .0002 ...
        public virtual object DataReaderBuildInsertFile(IDataReader dr, string as_dbms, string as_tbname, string filename, string as_option, string as_dropcolumn, string RetType, int ai_rows, string as_includeND) {
            // Holds the names of the files written. It is returned empty when the table name is
            // empty.
            List<string> files = new List<string>();
            if (as_tbname == string.Empty) return files;

            string ls_value = string.Empty;
            string ls_colname = string.Empty;
            string ls_str = string.Empty;
            string ls_header = string.Empty;
            int li_row = 0;
            StringBuilder sb = new StringBuilder(2048);
            int li_file = 0;
            StreamWriter sw = null;
            string ls_filename = filename;
            bool lb_hasdata = false;
            // Comma-wrapped and lowercased for whole-name matching, the same as the key lists
            // above.
            as_dropcolumn = "," + as_dropcolumn.ToLower() + ",";
            bool lb_first = false;
            string ls_rowsep = string.Empty;
            string ls_quote = string.Empty;

            // With no row limit, a single file is created or overwritten at once, even if the
            // reader turns out to be empty. This writer uses Encoding.UTF8, which writes a byte
            // order mark. The split files below use StreamWriter's default UTF-8 without one.
            if (ai_rows <= 0)
                sw = new StreamWriter(filename, false, Encoding.UTF8);

            // MariaDB and MySQL get multi-row tuples joined by ",\n" and backquoted column names.
            // Any other dbms gets one full statement per row, separated by newlines.
            switch (as_dbms.ToLower())
            {
                case "mariadb":
                case "mysql":
                    ls_rowsep = ",\n";
                    ls_quote = "`";
                    break;
                default:
                    ls_rowsep = "\n";
                    break;
            }

            // RowsAffected is reset, then counts every row read, including rows that go to split
            // files.
            RowsAffected = 0;
            while (dr.Read()) {
                lb_hasdata = true;
                sb.Length = 0;
                RowsAffected = RowsAffected + 1;

                if (ai_rows > 0) {
                    // For example, with ai_rows 1000, rows 1 to 1000 go to filename.0001 and row
                    // 1001 opens filename.0002. Resetting li_row makes each file start with its
                    // own header.
                    if (li_row % ai_rows == 0) {
                        if (sw != null) sw.Close();
                        li_row = 0;
                        li_file++;
                        ls_filename = filename + "." + li_file.ToString().PadLeft(4, '0');
                        sw = new StreamWriter(ls_filename, false);
                        files.Add(ls_filename);
                    }
                }

                // The row separator is written before every row except the first one in a file.
                if (li_row > 0)
                    sb.Append(ls_rowsep);
                ls_str = string.Empty;
                lb_first = true;

                for (int j = 0; j < dr.FieldCount; j++) {
                    string ls_type = dr.GetFieldType(j).ToString().ToLower();
                    switch (ls_type)
                    {
                        case "system.datetime":
                        case "datetime":
                            ls_value = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd HH:mm:ss.fff");
                            break;
                        case "system.date":
                        case "date":
                            ls_value = dr.IsDBNull(j) ? "null" : dr.GetDateTime(j).ToString("yyyy-MM-dd");
                            break;
                        case "system.boolean":
                        case "boolean":
                            ls_value = dr.IsDBNull(j) ? "0" : (dr.GetBoolean(j) == true ? "1" : "0");
                            break;
                        default:
                            ls_value = dr.IsDBNull(j) ? "null" : dr[j].ToString();
                            ls_value = ls_value.Replace("'", "").Replace("\"", "");
                            break;
                    }
                    if (ls_value == "True") ls_value = "1";
                    if (ls_value == "False") ls_value = "0";
                    if (ls_value != "null")
                        ls_value = SQLDbConnection.DataGenerateSQL(ls_value.Trim(), ls_type);

                    // Backslashes are doubled before CR and LF become the escapes \r and \n.
                    // Reversing the order would double the backslashes just inserted.
                    ls_value = ls_value.Replace("\\", "\\\\");
                    ls_value = ls_value.Replace("\r", "\\r").Replace("\n", "\\n");
                    // 数据中存在的异常字符
                    ls_value = ls_value.Replace("\uE813", "").Replace("\uF8DD", "").Replace("\uF8F6", "").Replace("\uF8DE", "").Replace("\uF8E1", "");
                    ls_value = ls_value.Replace("\uF8ED", "").Replace("\uF8E2", "");
                    ls_value = ls_value.Replace("\uE53E", "");
                    ls_value = ls_value.Replace("\uE5C5", "").Replace("\uE769", "");
                    // Every '?' in the value becomes a space.
                    ls_value = ls_value.Replace('?', ' ');

                    // Dropped columns and the nd column are filtered after conversion, so they
                    // still go through GetFieldType and formatting but leave no output.
                    if (as_dropcolumn.IndexOf("," + dr.GetName(j).ToLower() + ",") >= 0)
                        continue;
                    if (dr.GetName(j).ToLower() == "nd" && as_includeND.ToUpper() != "YES")
                        continue;

                    if (ls_header == string.Empty)
                        ls_colname = ls_colname + (!lb_first ? "," : string.Empty) + ls_quote + dr.GetName(j) + ls_quote;
                    ls_str = ls_str + (!lb_first ? "," : string.Empty) + ls_value;
                    lb_first = false;
                }

                // A header is written when none exists yet, at the start of each file, and for
                // every row when the dbms is not MariaDB or MySQL. No semicolon is ever appended
                // in this method.
                if (ls_header == string.Empty || li_row == 0
                    || (as_dbms.ToLower() != "mariadb" && as_dbms.ToLower() != "mysql")) {
                    ls_header = ls_colname;
                    // An empty option falls back to "insert".
                    sb.Append(string.Format("{2} into {0}({1}) values\n", as_tbname, ls_header, (as_option == string.Empty ? "insert" : as_option)));
                }
                sb.Append("(").Append(ls_str).Append("  )");
                li_row++;
                // Each row is written as soon as it is built, so memory use does not grow with row
                // count. sw is non-null here in both modes.
                sw.Write(sb.ToString());
            }

            if (sw != null) sw.Close();
            // In single-file mode the file name is listed only if a row was read, even though the
            // file itself always exists.
            if (files.Count == 0 && lb_hasdata)
                files.Add(ls_filename);
            return files;
        }

        /// <summary>
        /// Returns a List of g.xdic with one entry per row, keyed by lowercased column name; no
        /// serialization happens here. A null reader returns null. DBNull becomes null, DateTime
        /// becomes a formatted string, bool becomes 1 or 0, and every other value is stored as the
        /// reader's object.
        /// </summary>
        public object DataReaderToJson(IDataReader dr) {
            List<g.xdic> rows = new List<g.xdic>();
            if (dr == null) return null;

            while (dr.Read()) {
                g.xdic row = new g.xdic();
                for (int i = 0; i < dr.FieldCount; i++) {
                    string ls_name = dr.GetName(i).ToLower();
                    if (dr[i] is DBNull || dr[i] == null)
                        row[ls_name] = null;
                    else if (dr[i] is DateTime)
                        row[ls_name] = dr.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    else if (dr[i] is bool)
                        row[ls_name] = ((bool)dr[i] ? 1 : 0);
                    else
                        row[ls_name] = dr[i];
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Same output as BuildMariaDBReplaceStatement.
        /// </summary>
        public string DataReaderToReplaceSQL(IDataReader dr, string tbname) {
            return BuildMariaDBInsertStatement(dr, tbname, "replace");
        }
        public string DataReaderToTableCreateSQL(IDataReader dr,string as_tbname) {
            return DataReaderToTableCreateSQL(dr,as_tbname,string.Empty);
        }
        // 这个条件下， 主键可以传入 string.Empty，而这时候会将第一个栏位当做主键
        // 但是实际上，主键也可以设置为一个特定的栏位，这时候将该栏位
        // 作为主键，而不是第一个栏位作为主键
        public string DataReaderToTableCreateSQL(IDataReader dr,string as_tbname,string as_keys) {
            string ls_name=string.Empty;
            string ls_type = string.Empty;
            string ls_sql = string.Empty;
            string ls_add = string.Empty;

            // An empty as_keys makes column 0 the primary key. Otherwise only the column whose
            // name equals the whole as_keys string (ignoring case) gets it, so "id,code" matches
            // no column and no key is declared.
            for (int i = 0; i < dr.FieldCount; i++) {
                ls_add = String.Empty;
                ls_name = dr.GetName(i);
                ls_type = dr.GetFieldType(i).ToString();

                if (as_keys == string.Empty && i == 0) {
                    ls_add=" primary key ";
                }
                else {
                    if (as_keys.ToLower() == ls_name.ToLower())
                        ls_add=" primary key ";
                }

                // GenerateColumnTypeSQL receives the .NET type name, such as "System.String". Each
                // line has the form "name TYPE  primary key ," with the comma left off the last
                // column.
                ls_sql +=string.Format("{0} {1} {2}{3}\r\n", ls_name,GenerateColumnTypeSQL(ls_type), ls_add,(i == dr.FieldCount - 1 ? string.Empty : ","));
            }

            // The table name is uppercased; column names keep their case.
            ls_sql = "create table " + as_tbname.ToUpper() + "(\r\n" + ls_sql + ");";
            ls_sql = ls_sql.Replace("null  primary key", "null primary key");
            // When the type text ends in "null" on the key column, these two replacements turn
            // "null  primary key" into "primary key not null".
            ls_sql = ls_sql.Replace("null primary key", "primary key not null");

            return ls_sql;
        }

        /// <summary>
        /// Tab-separated rows with no header line.
        /// </summary>
        public string DataReaderConvertToText(IDataReader dr) {
            return this.ConvertToText(dr, "");
        }

        public string DataReaderToText(IDataReader dr) {
            return this.ConvertToText(dr,"");
        }
        /// <summary>
        /// Puts non-key columns into SET and key columns into WHERE, one update per row. Values are
        /// not type-formatted first: dates use their default ToString and booleans arrive as "True"
        /// or "False", which DataGenerateSQL leaves unquoted. For example, keycolumn "id" gives
        /// "update t set name = &lt;quoted&gt; where 1=1 and id = 7;\r\n".
        /// </summary>
        public string DataReaderToUpdateSQL(IDataReader dr,string tbname,string keycolumn) {
            string ls_set = string.Empty;
            string ls_where = string.Empty;
            string ls_str = string.Empty;
            StringBuilder char4256= new StringBuilder(20480000);
            if (tbname == string.Empty) return string.Empty;

            // 注意，此处是可以支持多value组成的key的
            keycolumn = "," + keycolumn.Trim() + ",";

            while (dr.Read()) {
                ls_set = string.Empty;
                ls_where = string.Empty;
                for (int j = 0; j < dr.FieldCount; j++) {
                    // ls_type 必须显示的定义
                    string ls_type = dr.GetFieldType(j).ToString();
                    // A non-null string column holding "null" is also written as the null keyword
                    // below.
                    if(dr.IsDBNull( j))
                        ls_str="null";
                    else ls_str =dr[j].ToString();

                    if (keycolumn.ToLower().IndexOf("," + dr.GetName(j).ToLower().Trim() + ",") < 0)
                        ls_set += dr.GetName(j) + " = " + ( ls_str == "null" ? "null" : DataGenerateSQL(ls_str, ls_type)) + ",";
                    else
                        ls_where += " and " + dr.GetName(j) + (dr.IsDBNull(j) ? " is " : " = ") + (dr.IsDBNull(j) ? "null" : DataGenerateSQL(ls_str, ls_type));
                }

                // A row with no SET column or no key column makes the whole call return an empty
                // string, discarding the statements already built.
                if(ls_set == string.Empty || ls_where == string.Empty)
                    return string.Empty;

                // Removes the trailing comma left after the last SET entry.
                char4256.Append("update ").Append(tbname).Append(" set ").Append(ls_set.Substring(0,ls_set.Length-1))
                    .Append(" where 1=1 ").Append(ls_where)
                    .Append(";\r\n");
            }

            return char4256.ToString();
        }

        /// <summary>
        /// 通用方法，提取数据内容的方法
        /// </summary>
        public string ConvertToText(IDataReader dr)
        {
            // Same as passing an empty option: no header line.
            return this.ConvertToText(dr, "");
        }
        /// <summary>
        /// One line per row with fields separated by tabs. The exact option "withheader" adds a
        /// first line of column names. Null fields become empty text, and non-null fields go
        /// through base_function.EQ, then trimming, then CR/LF replaced by spaces so each row stays
        /// on one line.
        /// </summary>
        public string ConvertToText(IDataReader dr, string as_option)
        {
            StringBuilder sb1 = new StringBuilder();
            if (as_option == "withheader")
            {
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    sb1.Append(dr.GetName(i));
                    if (i != dr.FieldCount - 1)
                    {
                        sb1.Append("\t");
                    }
                }
                sb1.Append("\n");
            }

            string ls_data = string.Empty;
            while (dr.Read())
            {
                ls_data = String.Empty;
                try
                {
                    for (int i = 0; i < dr.FieldCount; i++)
                    {
                        // Collects the row's raw values so that an error message can show how far
                        // the row got.
                        ls_data += dr[i].ToString();
                        string ls_text = string.Empty;

                        if (!dr.IsDBNull(i))
                        {
                            ls_text = base_function.EQ(dr[i].ToString());
                        }

                        sb1.Append(ls_text.Trim().Replace('\r', ' ').Replace('\n', ' '));
                        if (i != dr.FieldCount - 1)
                        {
                            sb1.Append("\t");
                        }
                    }
                }
                catch (Exception err)
                {
                    throw new Exception(ls_data + ":" + err.Message);
                }
                sb1.Append("\n");
            }

            return sb1.ToString();
        }

        /// <summary>
        /// 从 dr 到 sql 语句转换函数辅助函数
        /// </summary>
        public static string DataGenerateSQL(string ls_data, string ls_colType)
        {
            
            // Type names are lowercased, so "System.Int32" and "int32" both match. Numeric and
            // boolean names return the value unchanged; every other name, including dates, strings
            // and unknown types, is wrapped in single quotes after base_function.EQ. For example,
            // ("42","System.Int32") gives 42.
            switch (ls_colType.ToLower())
            {
                case "long":
                case "decimal":
                case "double":
                case "money":
                case "bit":
                case "number":
                case "numeric":
                case "int":
                case "signle":
                case "short":
                case "shortint":
                case "ulong":
                    break;
                case "system.decimal":
                case "system.int":
                case "int16":
                case "system.int16":
                case "int32":
                case "system.int32":
                case "int64":
                case "system.int64":
                case "system.money":
                case "float":
                case "system.float":
                case "system.double":
                case "system.long":
                case "system.ulong":
                case "single":
                case "system.single":
                case "system.boolean":
                case "boolean":
                case "system.uint64":
                case "uint64":
                case "uint":
                case "system.uint32":
                case "uint32":
                    break;
                case "system.date":
                case "date":
                case "system.datetime":
                case "datetime":
                case "char":
                case "varchar":
                case "text":
                case "nchar":
                case "nvarchar":
                default:
                    ls_data = "'" + base_function.EQ(ls_data) + "'";
                    break;
            }

            // Only an unquoted value can be empty here, because quoting adds at least two
            // characters. So ("", "system.int32") gives null.
            if (ls_data == string.Empty) ls_data = "null";

            return ls_data;
        }

        /// <summary>
        /// 检查数据对象存在, 返回 true 存在,false 不存在
        /// </summary>
        public virtual bool DBObjectExists(string name) {
            // Delegates to ExistsObject with "%" as the second argument.
            return ExistsObject(name, "%");
        }

        /// <summary>
        /// FormatMariaDBSQLSyntax
        /// 函数本质是，对于可能有异常的SQL，对表关键字，保留关键字，进行检查基础功能，
        /// </summary>
        public virtual string FormatMariaDBSQLSyntax(string ls_sql)
        {
            // Delegates to the two-argument overload with "all".
            return this.FormatMariaDBSQLSyntax(ls_sql, "all");
        }
    }
}
