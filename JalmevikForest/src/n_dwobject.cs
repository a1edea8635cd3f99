/*
 * Turns a DataWindow's buffered edits into SQL text and keeps its drop-down child lists filled.
 * CreateDataWindow builds the control from syntax and sets a default sort. The commit path runs in
 * a fixed order: delete statements from the Delete buffer first, then statements for the Primary
 * and Filter buffers. The insert builders read column settings from the shared config list, whose
 * entries are g.xdic rows. The child-list helpers fetch rows through an IForestConnection and
 * append placeholder items. is_KeyColumn, is_UpdateTable and is_FindStr are shared by the
 * generators and steer which rows and columns reach the SQL.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Sybase.DataWindow;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;

namespace Jalmevik.Forest
{
	public partial class n_dwobject : DataWindowControl
    {

        /// <summary>
        /// GetCursorPos is the Win32 call that writes the mouse position, in screen coordinates,
        /// into pt.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out Point pt);
        /// <summary>
        /// GetKeyState is the Win32 call that returns a short whose high bit is set while the given
        /// virtual key is held down.
        /// </summary>
        [DllImport("USER32.dll")]
        private static extern short GetKeyState(int nVirtKey);

        /// <summary>
        /// These are the Win32 virtual-key codes for the left Shift key (0xA0) and the left Ctrl
        /// key (0xA2), meant for GetKeyState.
        /// </summary>
        private const int VK_LSHIFT = 160;
        private const int VK_LCONTROL = 162;

        /// <summary>
        /// An empty or null syntax skips Create, so the control keeps whatever object it already
        /// had and only the style steps below run.
        /// </summary>
        public virtual void CreateDataWindow(string as_syntax)
        {

            if (as_syntax != null && as_syntax != string.Empty )
            {
                this.Create(as_syntax);
                // CreateFs records how the control was built. DataWindowChildRemoteRetrieve only
                // refuses to run when this value is "DataWindowObject" and the library or object
                // name is blank.
                this.CreateFs = "Syntax";
            }

            // config is dropped on every call. DataWindowChildAddItem and the insert builders
            // enumerate it, so they depend on it being filled again after this.
            config = null;
            if (this.is_Style == "1")
            {
                // Some objects lack the selected.mouse property. Modify then throws, and the empty
                // catch lets the sort step still run.
                try
                {
                    this.Modify("DataWindow.selected.mouse=yes");
                }
                catch { }//有些窗体无selected.mouse属性如dw_excel

                // The sort is applied only when both columns exist, for example "tick A,nd A"
                // orders rows by tick first and breaks ties by nd.
                if (this.DataWindowColumnExists("nd") && this.DataWindowColumnExists("tick"))
                {
                    base.SetSort("tick A,nd A");
                }
            }
        }

        public StringBuilder DataWindowGenerateCommitSQL()
        {
             return DataWindowGenerateCommitSQL("");
        }
        /// <summary>
        /// The dbms argument is passed only to the Primary and Filter steps. The delete step keys
        /// on is_KeyColumn instead.
        /// </summary>
        public StringBuilder DataWindowGenerateCommitSQL(string dbms)
        {
            StringBuilder sb = new StringBuilder();
            List<DataBuffer> list = new List<DataBuffer>();
            list.Add(DataBuffer.Delete);
            list.Add(DataBuffer.Primary);
            list.Add(DataBuffer.Filter);
            // Deletes come first so that rows being removed are handled before updates to rows
            // that remain. The order of the list fixes this sequence.
            foreach (DataBuffer bf in list)
            {
                if (bf == DataBuffer.Delete)
                {
                    sb.Append(DataWindowGenerateDeleteSQL(is_KeyColumn));
                }
                else
                {
                    sb.Append(DataWindowGenerateCommitSQL(dbms, bf, -1));
                }
            }

            return sb;
        }

        public StringBuilder DataWindowGenerateCommitSQL(string dbms, DataBuffer bf, int li_row)
        {
             // A positive li_row limits the range to that single row. Any other value asks for 1
             // to -1, which the four-argument overload widens to the buffer's full row count.
             if( li_row > 0 ) return DataWindowGenerateCommitSQL(dbms,bf,li_row,li_row); else return DataWindowGenerateCommitSQL(dbms,bf,1,-1); 
        }

        public StringBuilder DataWindowGenerateCommitSQL(string dbms, DataBuffer bf, int li_StartRow, int li_EndRow)
        {
            string ls_Describe = "";
            int li_Count = 0;
            StringBuilder sb = new StringBuilder();
            // The method returns null unless is_UpdateStatus is exactly "yes", so callers
            // appending the result get nothing for read-only windows.
            if (this.is_UpdateStatus != "yes") return null;

            // Only Primary and Filter set a count. Any other buffer leaves li_Count at 0, and the
            // end row is then clamped to 0.
            switch (bf)//指定保存的缓冲区
            {
                case DataBuffer.Primary:
                    li_Count = this.RowCount;
                    break;
                case DataBuffer.Filter://自定义过滤条件的缓冲区
                    li_Count = this.FilteredCount;
                    break;
            }

            // An end row of zero or less, or one past the buffer, is clamped to li_Count. For
            // example, with 12 rows and li_EndRow -1, the range becomes 1 to 12.
            if (li_EndRow <= 0 || li_EndRow > li_Count) li_EndRow = li_Count;
            // Empty rows are removed before the UpdateTable check, so they are gone even when the
            // method then throws.
            this.DeleteEmptyRow("");//删除空行

            ls_Describe = this.Describe("DataWindow.Table.UpdateTable");
            // Describe returns "?" for a missing property. Either that or an empty value means no
            // update table is set, and the method throws rather than building SQL.
            if (ls_Describe == string.Empty || ls_Describe == "?") throw new Exception("未正确设置保存属性!");

            sb = this.DataWindowGenerateUpdateSQL(dbms, bf, li_StartRow, li_EndRow);
            return sb;
        }
        public bool DataWindowDeleteRow(int li_row)
        {
            return this.DataWindowDeleteRow(li_row, li_row);
        }
        /// <summary>
        /// Rows are deleted from the highest index down. Deleting a row shifts the rows after it up
        /// by one, so going forward would skip rows. If li_startRow is greater than li_EndRow,
        /// nothing is deleted and true is still returned.
        /// </summary>
        public bool DataWindowDeleteRow(int li_startRow, int li_EndRow)
        {
            for (int i = li_EndRow; i >= li_startRow; i--)
            {
                this.DeleteRow(i);
            }

            return true;
        }
        public bool DataWindowChildRemoteRetrieve(IForestConnection zg1, string ls_chiname)
        {
            return this.DataWindowChildRemoteRetrieve(zg1, ls_chiname, "");
        }

        /// <summary>
        /// ls_chiname "%" means every qualifying column. A failure on one column is recorded in
        /// Errmsg and the loop carries on, so Errmsg keeps only the last error while the return
        /// value reports whether any column failed.
        /// </summary>
        public virtual bool DataWindowChildRemoteRetrieve(IForestConnection zg1, string ls_chiname, string ls_sql_where)
        {
            bool lsuccess = true;
            string ls_sql = string.Empty,ls_datastr=string.Empty;

            if (this.CreateFs == "DataWindowObject" && (this.LibraryList == string.Empty || this.DataWindowObject == string.Empty)) return false;

            foreach (DataWindowColumn element in dwColumn)
            {
                if (element.d_dddw_name == string.Empty) continue;

                // Only columns flagged AutoRetreive "yes" (case-insensitive) and carrying a
                // drop-down name are refreshed.
                if (element.AutoRetreive.ToLower() != "yes") continue;
                if (element.ColumnName != ls_chiname && ls_chiname != "%") continue;

                if (this.DataWindowColumnExists(element.ColumnName) == false) continue;

                try
                {

                    DataWindowChild dddw = this.GetChild(element.ColumnName);
                    ls_sql = dddw.Describe("DataWindow.Table.Select");
                    // A select text shorter than 5 characters, such as an empty result or "?", is
                    // treated as having no query, and the column is skipped.
                    if (ls_sql.Length < 5) continue;

                    // The extra condition is merged only when the SQL contains " from ", so a
                    // query with no FROM clause runs unchanged.
                    if (ls_sql_where != string.Empty && ls_sql.ToLower().IndexOf(" from ") >=0) ls_sql = base_function.gf_add_where(ls_sql, ls_sql_where);//增加查询条件
                    ls_datastr = zg1.GetSQLResult(ls_sql);
                    // Reset clears the old child rows before the import. Otherwise the fetched
                    // rows would be added after them.
                    dddw.Reset();
                    dddw.ImportString(ls_datastr, FileSaveAsType.Text);//将结果集赋给dddw
                }
                catch ( Exception ef)
                {
                    Errmsg = ef.Message;
                    lsuccess = false;
                }

            }

            return lsuccess;
        }

        public int DataWindowChildFindRow(string ChildName, string ls_FindStr)
        {
            int rt = 0;
            // The result stays 0 when the column is missing, when no row matches, or when
            // GetChild, SetFilter or FindRow throws.
            if (this.DataWindowColumnExists(ChildName))
            {
                try
                {
                    DataWindowChild child = this.GetChild(ChildName);
                    // An empty filter followed by Filter() brings any filtered child rows back, so
                    // the search covers every row of the child.
                    child.SetFilter("");
                    child.Filter();
                    rt = child.FindRow(ls_FindStr, 1, child.RowCount);
                }
                catch { }
            }

            return rt;
        }

        public bool DataWindowChildAddItem()
        {
            return this.DataWindowChildAddItem("%");
        }
        public bool DataWindowChildAddItem(string ls_childname)
        {
            // Defaults: "%" targets every auto-retrieving drop-down, with "+" as the stored value
            // and "[+]新建项目" as the label.
            return this.DataWindowChildAddItem(ls_childname, "+", "[+]新建项目");
        }

        public bool DataWindowChildAddItem(string ls_childname, string ls_data)
        {
            // An empty display text makes the four-argument overload show ls_data as the label.
            return this.DataWindowChildAddItem(ls_childname, ls_data, "");
        }

        public bool DataWindowChildAddItem(string ls_childname, string ls_data,string ls_Display)
        {
            bool lsuccess = true;

            // Only config rows whose d_dddw_name is longer than 2 characters are treated as
            // drop-down columns.
            List<g.xdic> lst = config.FindAll(row => row.GetString("d_dddw_name").Length > 2);
            foreach (g.xdic ls in lst)
            {
                string name = ls.GetString("name");
                if (ls.GetString("autoretreive") != "yes") continue;
                if (name != ls_childname && ls_childname != "%") continue;

                string ls_coltype = this.Describe(name + ".coltype");
                // The item is added only where coltype starts with "char", because numeric columns
                // cannot hold a "+" style value.
                if(! ls_coltype.StartsWith("char")) continue;//数字类型列不能添加

                string colname = this.Describe(name + ".DDDW.DataColumn");
                if (colname == string.Empty) continue;
                string dispname = this.Describe(name + ".DDDW.DisplayColumn");

                DataWindowChild dddw = this.GetChild(name);
                // InsertRow(0) appends after the last row, so the new item sits at the end of the
                // list.
                int row = dddw.InsertRow(0);
                dddw.SetItemString(row, colname, ls_data);
                dddw.SetItemString(row, dispname, ls_Display == string.Empty ? ls_data : ls_Display);
            }

            return lsuccess;

        }

        public StringBuilder DataWindowGenerateDeleteSQL(string as_keys)
        {

            // The key choice has a fixed priority. A "kd" column always overrides as_keys. Next, a
            // control named dw_1 with an "id" column uses "id". "nd" is used only when no keys
            // were passed.
            if (this.DataWindowColumnExists("kd")) 
            {
                as_keys = "kd";
            }
            else if (this.Name == "dw_1" && this.DataWindowColumnExists("id"))
            {
                as_keys = "id";

            }
            else if (as_keys == string.Empty && this.DataWindowColumnExists("nd"))
            {
                as_keys = "nd";
            }
            

            if (as_keys == null || as_keys == string.Empty) return null;


            string[] arr;
            // as_keys may name several columns, such as "a,b", and each becomes one AND condition.
            // Blank pieces from extra commas are skipped below.
            arr = as_keys.Split(new char[1] { ',' });
            

            String ls_UpdateTable = this.Describe("DataWindow.Table.UpdateTable");

            String ls_sql = string.Empty;
            String ls_a = string.Empty;
            StringBuilder sb = new StringBuilder();

            if (ls_UpdateTable == string.Empty) return null;

            for (int li_i = 1; li_i <= this.DeletedCount; li_i++)//删除缓冲区里的数据行
            {
                ls_a = string.Empty;
                // New and NewModified rows were never saved, so discarding them needs no SQL.
                if (this.GetRowStatus(li_i, DataBuffer.Delete) == RowStatus.New || this.GetRowStatus(li_i, DataBuffer.Delete) == RowStatus.NewModified) continue;
                ls_sql = string.Format("delete from {0} where 1=1 ", ls_UpdateTable);

                foreach (String where_column in arr)
                {
                    if (where_column.Trim() == string.Empty) continue;
                    string ls_item = string.Empty;
                    string ls_coltype = this.Describe(where_column + ".coltype").ToLower();

                    // The size part is cut from coltype, for example "decimal(10,2)" becomes
                    // "decimal" and "char(20)" becomes "char", so the switch can match the base
                    // type.
                    if (ls_coltype.IndexOf("(") > 0) ls_coltype = ls_coltype.Substring(0, ls_coltype.IndexOf("("));

                    switch (ls_coltype)
                    {
                        case "int":
                        case "integer":
                        case "long":
                        case "short":
                        case "shortint":
                        case "bit":
                        case "int32":
                        case "int64":
                        case "ulong":
                        case "number":
                        case "signle":
                            // Integer-like types are formatted with no decimals, for example 42.0
                            // becomes "42". The decimal types below keep four places, so 3.5
                            // becomes "3.5000".
                            ls_item = this.IsItemNull(li_i, where_column, DataBuffer.Delete, true) ? "null" : this.GetItemDouble(li_i, where_column, DataBuffer.Delete, true).ToString("0");
                            break;
                        case "decimal":
                        case "numeric":
                        case "money":
                        case "double":
                            ls_item = this.IsItemNull(li_i, where_column, DataBuffer.Delete, true) ? "null" : this.GetItemDouble(li_i, where_column, DataBuffer.Delete, true).ToString("0.0000");
                            break;
                        case "date":
                            ls_item = this.IsItemNull(li_i, where_column, DataBuffer.Delete, true) ? "null" : this.GetItemDate(li_i, where_column, DataBuffer.Delete, true).ToString("yyyy-MM-dd");
                            break;
                        case "datetime":
                            ls_item = this.IsItemNull(li_i, where_column, DataBuffer.Delete, true) ? "null" : this.GetItemDateTime(li_i, where_column, DataBuffer.Delete, true).ToString("yyyy-MM-dd HH:mm:ss");
                            break;
                        default:                            
                            // For text and other types, a null value stays a C# null. The string
                            // is then handed to TextGenerateSQL together with the column type.
                            ls_item = this.IsItemNull(li_i, where_column, DataBuffer.Delete, true) ? null : this.GetItemString(li_i, where_column, DataBuffer.Delete, true);
                            break;
                    }
                    ls_item = TextGenerateSQL(ls_item, ls_coltype);

                    // A value that comes out as "null" becomes an "is null" test, because "= null"
                    // never matches in SQL. For example, key "id" with 42 gives " and id = 42 ".
                    ls_a += string.Format(ls_item == "null" ? " and {0} is null " : " and {0} = {1} ", where_column, ls_item);

                }
                // A row whose keys all produced no condition makes the whole method return null,
                // and any statements already built for earlier rows are dropped.
                if (ls_a == string.Empty) return null;
                // Each row ends with ";\n", so the result is one DELETE per deleted row. The
                // "where 1=1" prefix lets every key condition start with " and ".
                ls_sql = ls_sql + ls_a + ";\n";

                sb.Append(ls_sql);
            }

            return sb;
          

        }


        public StringBuilder DataWindowGenerateInsertSQL()
        {
            return DataWindowGenerateInsertSQL("");
        }
        public StringBuilder DataWindowGenerateInsertSQL(string dbms)
        {
            StringBuilder sb = new StringBuilder();

            List<DataBuffer> list = new List<DataBuffer>();
            list.Add(DataBuffer.Primary);
            list.Add(DataBuffer.Filter);
            foreach (DataBuffer bf in list)
            {
               // -1 makes the three-argument overload cover the whole buffer. Primary rows are
               // emitted before filtered-out ones.
               sb.Append( DataWindowGenerateInsertSQL(dbms, bf, -1));
            }
            return sb;
        }

        public StringBuilder DataWindowGenerateInsertSQL(string dbms, DataBuffer bf,int li_row)
        {
            int li_Count = 0;
            switch (bf)//指定保存的缓冲区
            {
                case DataBuffer.Primary:
                    li_Count = this.RowCount;
                    break;
                case DataBuffer.Filter://自定义过滤条件的缓冲区
                    li_Count = this.FilteredCount;
                    break;
            }
            // A positive li_row gives a single-row range. The end is clamped to the row count, so
            // with 5 rows and li_row 8 the range is 8 to 5 and no row is produced.
            int li_Start=li_row<=0?1:li_row;
            int li_End = li_row <= 0 ? li_Count : li_row;
            if (li_End > li_Count) li_End = li_Count;

            return this.DataWindowGenerateInsertSQL(dbms, bf, li_Start, li_End);
        }

        public StringBuilder DataWindowGenerateInsertSQL(string dbms, DataBuffer bf, int li_StartRow, int li_EndRow)
        {


            string ls_data = string.Empty;
            string ls_UpdataTable = string.Empty;
            string ls_columnname = string.Empty;
            string ls_getstring = string.Empty;
            string ls_name = string.Empty;
            string ls_item = string.Empty;
            string ls_dName = string.Empty;

            string ls_a = string.Empty;
            string ls_b = string.Empty;
            bool ls_bool = true;


            StringBuilder rtsb = new StringBuilder();
            StringBuilder sbcolvalues = new StringBuilder();// 每行的值
            StringBuilder sbidcolvalues = new StringBuilder();// 插入语句的列名
            // The key list is wrapped in commas, for example ",kd,id,", so that IndexOf(",id,")
            // matches whole column names only. An empty is_KeyColumn gives ",,", which means there
            // are no keys.
            string ls_pk_columns = "," + is_KeyColumn.ToLower() + ",";

            string ls_sql_find = string.Empty;
            int li_found = 0;
            string ls_Values = string.Empty;
            string ls_returnSQLEnt = string.Empty;

            if (is_UpdateTable == string.Empty) return null;

            // For MySQL and MariaDB, all rows share one multi-row INSERT that ends with ";". Other
            // DBMS values get one INSERT per row, separated by line breaks.
            switch (dbms.ToLower())
            {
                case "mysql":
                case "mariadb":
                    ls_returnSQLEnt = ";";
                    break;
                default:
                    ls_returnSQLEnt = "\r\n";
                    break;
            }

            ls_UpdataTable = is_UpdateTable;
            // Columns are kept when they are of type "column", have an Expression of at most 3
            // characters, have a name not ending in "_1", and have an update flag other than
            // "yesx". The update == "yes" test follows per column.
            var lstc = config.FindAll(row => row.GetString("type") == "column" && row.GetString("Expression").Length <= 3 && ! row.GetString("name").EndsWith("_1") && row.GetString("update").ToLower() != "yesx");
            for (int li_i = li_StartRow; li_i <= li_EndRow; li_i++)
            {
                // Only NewModified rows are inserted. New rows were added but never edited, and
                // the other statuses already exist in the table.
                if (this.GetRowStatus(li_i, bf) == RowStatus.New) continue;

                if (this.GetRowStatus(li_i, bf) != RowStatus.NewModified) continue;
                        
                sbcolvalues = new StringBuilder();
                    
                // ls_bool true means "skip this row". It is reassigned column by column in config
                // order, so a later column can overturn what an earlier one decided.
                ls_bool = true;
                foreach (g.xdic lstitem in lstc)
                {
                    if (lstitem.GetString("type") == "compute") continue;

                    if (lstitem.GetString("Expression").Length > 3) continue;
                    if (lstitem.GetString("name").EndsWith("_1")) continue;
                    // For dw_2 in the Primary buffer, sum_cost is recomputed when it is more than
                    // 0.02 away from amount × costprice. For example, with amount 3, price 1.255
                    // and a stored 3.70, it becomes Math.Round(3.765, 2) = 3.76 (round half to
                    // even). This happens before the update flag is checked.
                    if (bf == DataBuffer.Primary && this.Name == "dw_2" && lstitem.GetString("name") == "sum_cost" && this.DataWindowColumnExists("amount") && this.DataWindowColumnExists("costprice"))
                    {
                        decimal am = this.IsItemNull(li_i, "amount", bf,false) ? 0 : this.GetItemDecimal(li_i, "amount",bf,false);
                        decimal price = this.IsItemNull(li_i, "costprice",bf,false) ? 0 : this.GetItemDecimal(li_i, "costprice",bf,false);
                        decimal sc = this.IsItemNull(li_i, "sum_cost",bf,false) ? 0 : this.GetItemDecimal(li_i, "sum_cost",bf,false);
                        if (Math.Abs(sc - am * price) > 0.02m) this.SetItemDecimal(li_i, "sum_cost", Math.Round(am * price, 2));
                    }

                    if (lstitem.GetString("update").ToLower() != "yes") continue;

                    ls_item = lstitem.GetString("name").ToLower();

                    // A null non-char column is written as SQL null. A null char column still goes
                    // through DataWindowGetData.
                    if (this.IsItemNull(li_i, ls_item, bf, false) && lstitem.GetString("ColumnType") != "char")
                    {
                        ls_data = "null";
                    }
                    else
                    {
                        ls_data = this.DataWindowGetData(li_i, lstitem.GetString("name"), bf, "yes");
                        // Empty, "null" and "0" values are passed through as they are. Everything
                        // else is formatted by TextGenerateSQL according to its column type.
                        if (ls_data != string.Empty && ls_data.ToLower() != "null" && ls_data != "0") ls_data = TextGenerateSQL(ls_data, lstitem.GetString("ColumnType"));
                    }

                    // A kd value shorter than 10 characters marks the row as skip, and kd is then
                    // left out of both the column list and the values.
                    if (lstitem.GetString("name").ToLower() == "kd" && ls_data.Length < 10)
                    {
                        ls_bool = true;//新增行，KEY列为空，暂时不插入
                    }
                    else
                    {
                        // With keys configured, any non-null key column marks the row for insert.
                        // Without keys, any value other than empty, "null" or "0" does.
                        if (ls_pk_columns != string.Empty && ls_pk_columns != ",,")
                        {
                            if (ls_pk_columns.IndexOf("," + ls_item + ",") >= 0)
                            {
                                if (!this.IsItemNull(li_i, ls_item,bf,false)) ls_bool = false;//function kd still insert
                            }
                        }
                        else
                        {
                            if (ls_data != string.Empty && ls_data != "null" && ls_data != "0") ls_bool = false;
                        }

                        li_found = 1;//全部插入
                        // is_FindStr is tested on Primary rows only. A row that does not match it
                        // is marked for insert, and a FindRow error leaves li_found at 1.
                        if (is_FindStr != string.Empty && bf == DataBuffer.Primary)
                        {
                            try
                            {
                                li_found = this.FindRow(is_FindStr, li_i, li_i);//在主数据缓冲区
                                if (li_found == 0)
                                {
                                    ls_bool = false;//抉择是否插入的决定性因素
                                }
                            }
                            catch { }
                        }

                        // When the row still looks empty, a non-empty code or card_id value is
                        // enough to mark it for insert.
                        if (li_found > 0 && ls_bool)
                        {
                            if (ls_item == "code" && ls_data != string.Empty)
                            {
                                ls_bool = false;
                            }
                            else if (ls_item == "card_id" && ls_data != string.Empty)
                            {
                                ls_bool = false;
                            }
                        }

                        // An empty code, card_id, kd or tick forces the row back to skip. For code
                        // and card_id this applies only when is_FindStr itself tests that column
                        // for null or ''. For code it also requires CodeIsEmptyRowCondition.
                        if (ls_item == "code" && CodeIsEmptyRowCondition && (ls_data == string.Empty || this.IsItemNull(li_i, ls_item, bf, false)) && (is_FindStr.IndexOf("isnull(code)") >= 0 || is_FindStr.IndexOf("code=''") >= 0))
                        {
                            ls_bool = true;
                        }
                        else if (ls_item == "card_id" && (ls_data == string.Empty || this.IsItemNull(li_i, ls_item, bf, false)) && (is_FindStr.IndexOf("isnull(card_id)") >= 0 || is_FindStr.IndexOf("card_id=''") >= 0))
                        {
                            ls_bool = true;
                        }
                        else if (ls_item == "kd" && (ls_data == string.Empty || this.IsItemNull(li_i, ls_item, bf, false)))//部分对象清规
                        {
                            ls_bool = true;
                        }
                        else if (ls_item == "tick" && (ls_data == string.Empty || this.IsItemNull(li_i, ls_item, bf, false)))
                        {
                            ls_bool = true;
                        }

                        // An empty value is written as '' so that the VALUES list keeps one entry
                        // per column.
                        if (ls_data == string.Empty || ls_data == "") ls_data = "''";
                        // Identity columns and nd are left out, so the database assigns them.
                        if (lstitem.GetString("identity").ToLower() == "yes")
                        {
                            continue;//自动生成的序列号列，不插入
                        }

                        if (lstitem.GetString("update").ToLower() != "yes") continue;
                        if (lstitem.GetString("name").ToLower() == "nd") continue;
                        if (ls_Values == string.Empty) sbidcolvalues.Append(ls_item).Append(",");
                        sbcolvalues.Append(ls_data).Append(",");
                    }
                }

                // The header is built once, for example "insert into stock(code,amount) values",
                // after the trailing comma is dropped.
                if (ls_Values == string.Empty) 
                {
                    sbidcolvalues.Length--;
                    ls_Values = string.Format("insert into {0}(", ls_UpdataTable);
                    sbidcolvalues.Insert(0, ls_Values);
                    sbidcolvalues.Append(") values");
                    ls_Values = sbidcolvalues.ToString();
                }

                
                
                // A row still marked skip adds nothing to the result, although it may have set the
                // header above.
                if (ls_bool == true) continue;

                sbcolvalues.Length--;
                if (dbms.ToLower() == "mysql" || dbms.ToLower() == "mariadb")
                {
                    // MySQL rows end in "),". Other DBMS rows each carry the full INSERT header
                    // and a line break.
                    sbcolvalues.Insert(0, "(").Append("),"); 
                }
                else
                {
                    sbcolvalues.Insert(0, "(").Append(")");
                    sbcolvalues.Insert(0, ls_Values ).Append(ls_returnSQLEnt);
                }

                rtsb.Append(sbcolvalues).Append("\r\n");
            }

            if (rtsb.Length > 0)
            {
                if (dbms.ToLower() == "mysql" || dbms.ToLower() == "mariadb")
                {
                    // Removing 3 characters drops the last row's ",\r\n". The shared header then
                    // goes in front and ";" at the end, for example "insert into t(a,b)
                    // values(1,'x'),\r\n(2,'y');".
                    rtsb.Length -= 3;
                    rtsb.Insert(0, ls_Values);
                }

                rtsb.Append(ls_returnSQLEnt);
            }

            return rtsb;
        }

        /// <summary>
        /// This is the MySQL-style builder over the whole config list. Unlike the dbms overload, it
        /// has no sum_cost fix, no nd or tick handling, and no "yesx" pre-filter, and it tests
        /// is_FindStr on any buffer.
        /// </summary>
        public StringBuilder DataWindowGenerateInsertMariaDBSQL(DataBuffer bf, int li_StartRow, int li_EndRow)
        {


            string ls_data = string.Empty;
            string ls_UpdataTable = string.Empty;
            string ls_columnname = string.Empty;
            string ls_getstring = string.Empty;
            string ls_name = string.Empty;
            string ls_item = string.Empty;
            string ls_dName = string.Empty;

            string ls_a = string.Empty;
            string ls_b = string.Empty;
            bool ls_bool = true;


            StringBuilder rtsb = new StringBuilder();
            StringBuilder sbcolvalues = new StringBuilder();// 每行的值
            StringBuilder sbidcolvalues = new StringBuilder();// 插入语句的列名
            string ls_pk_columns = "," + is_KeyColumn.ToLower() + ",";

            string ls_sql_find = string.Empty;
            int li_found = 0;
            string ls_Values = string.Empty;

            if (is_UpdateTable == string.Empty) return null;


            ls_UpdataTable = is_UpdateTable;
            for (int li_i = li_StartRow; li_i <= li_EndRow; li_i++)
            {
                if (this.GetRowStatus(li_i, bf) == RowStatus.New) continue;

                if (this.GetRowStatus(li_i, bf) != RowStatus.NewModified) continue;

                sbcolvalues = new StringBuilder();

                ls_bool = true;
                foreach (g.xdic lstitem in config)
                {
                    if (lstitem.GetString("type") == "compute") continue;

                    if (lstitem.GetString("Expression").Length > 3) continue;
                    if (lstitem.GetString("name").EndsWith("_1")) continue;
                    if (lstitem.GetString("update").ToLower() != "yes") continue;

                    ls_item = lstitem.GetString("name").ToLower();

                    // A null char column becomes '' and any other null column becomes null,
                    // without calling DataWindowGetData.
                    if (this.IsItemNull(li_i, ls_item, bf, false))
                    {
                        ls_data = lstitem.GetString("ColumnType") == "char" ? "''" : "null";
                    }
                    else
                    {
                        ls_data = this.DataWindowGetData(li_i, lstitem.GetString("name"), bf, "yes");
                        if (ls_data != string.Empty && ls_data.ToLower() != "null" && ls_data != "0") ls_data = TextGenerateSQL(ls_data, lstitem.GetString("ColumnType"));
                    }


                    // A kd value shorter than 10 characters leaves kd out of this row's columns
                    // without changing the skip flag.
                    if (lstitem.GetString("name").ToLower() == "kd" && ls_data.Length < 10)
                    {
                        continue;
                    }
                    else
                    {
                        if (ls_pk_columns != string.Empty && ls_pk_columns != ",,")
                        {
                            if (ls_pk_columns.IndexOf("," + ls_item + ",") >= 0)
                            {
                                if (!this.IsItemNull(li_i, ls_item, bf,false)) ls_bool = false;//function kd still insert
                            }
                        }
                        else
                        {
                            if (ls_data != string.Empty && ls_data != "null" && ls_data != "0") ls_bool = false;
                        }

                        li_found = 1;//全部插入
                        if (is_FindStr != string.Empty)
                        {
                            try
                            {
                                li_found = this.FindRow(is_FindStr, li_i, li_i);//在主数据缓冲区
                                if (li_found == 0)
                                {
                                    ls_bool = false;//抉择是否插入的决定性因素
                                }
                            }
                            catch { }
                        }

                        if (li_found > 0 && ls_bool)
                        {
                            if (ls_item == "code" && ls_data != string.Empty)
                            {
                                ls_bool = false;
                            }
                            else if (ls_item == "card_id" && ls_data != string.Empty)
                            {
                                ls_bool = false;
                            }
                        }

                        // These overrides check only for an empty string. A value already turned
                        // into null or '' does not force the row to be skipped.
                        if (ls_item == "code" && CodeIsEmptyRowCondition && ls_data == string.Empty && (is_FindStr.IndexOf("isnull(code)") >= 0 || is_FindStr.IndexOf("code=''") >= 0))
                        {
                            ls_bool = true;
                        }
                        else if (ls_item == "card_id" && ls_data == string.Empty && (is_FindStr.IndexOf("isnull(card_id)") >= 0 || is_FindStr.IndexOf("card_id=''") >= 0))
                        {
                            ls_bool = true;
                        }
                        else if (ls_item == "kd" && ls_data == string.Empty)//部分对象清规
                        {
                            ls_bool = true;
                        }

                        if (ls_data == string.Empty || ls_data == "") ls_data = "''";
                        if (lstitem.GetString("identity").ToLower() == "yes")
                        {
                            continue;//自动生成的序列号列，不插入
                        }

                        if (lstitem.GetString("update").ToLower() != "yes") continue;
                        // As in the other builder, the column list comes from the first row that
                        // reaches the header step and is reused for every row.
                        if (ls_Values == string.Empty) sbidcolvalues.Append(ls_item).Append(",");
                        sbcolvalues.Append(ls_data).Append(",");
                    }
                }

                if (ls_Values == string.Empty)
                {
                    sbidcolvalues.Length--;
                    ls_Values = string.Format("insert into {0}(", ls_UpdataTable);
                    sbidcolvalues.Insert(0, ls_Values);
                    sbidcolvalues.Append(") values");
                    ls_Values = sbidcolvalues.ToString();
                }


                if (ls_bool == true) continue;
                sbcolvalues.Length--;
                sbcolvalues.Insert(0, "(").Append("),");
                rtsb.Append(sbcolvalues).Append("\r\n");
            }

            // The result always takes the multi-row form. Dropping the final ",\r\n" and appending
            // ";" gives a single statement.
            if (rtsb.Length > 0)
            {
                rtsb.Length -= 3;
                rtsb.Insert(0, ls_Values);
                rtsb.Append(";");
            }
            return rtsb;
        }

        public StringBuilder DataWindowGenerateUpdateSQL()
        {
            return DataWindowGenerateUpdateSQL("");
        }
        public StringBuilder DataWindowGenerateUpdateSQL(string dbms)
        {
            StringBuilder sb = new StringBuilder();
            List<DataBuffer> list = new List<DataBuffer>();
            list.Add(DataBuffer.Primary);
            list.Add(DataBuffer.Filter);

            foreach (DataBuffer bf in list)
            {
               // 0 asks for every row of each buffer. Primary updates come before Filter updates.
               sb.Append(this.DataWindowGenerateUpdateSQL(dbms,bf,0));
            }

            return sb;
        }

        /// <summary>
        /// Delete and other buffers leave li_Count at 0. A non-positive li_row then asks for rows 1
        /// to 0, which is empty.
        /// </summary>
        public StringBuilder DataWindowGenerateUpdateSQL(string dbms,DataBuffer bf, int li_row)
        {
            int li_Count = 0;
        

            switch (bf)//指定保存的缓冲区
            {
                case DataBuffer.Primary:
                    li_Count = this.RowCount;
                    break;
                case DataBuffer.Filter://自定义过滤条件的缓冲区
                    li_Count = this.FilteredCount;
                    break;
            }
            if (li_row > 0)
            {
                return this.DataWindowGenerateUpdateSQL(dbms, bf, li_row, li_row);
            }
            else
            {
                return this.DataWindowGenerateUpdateSQL(dbms, bf, 1, li_Count);
            }
        }
    }
}
