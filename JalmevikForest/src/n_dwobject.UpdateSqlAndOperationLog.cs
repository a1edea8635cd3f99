/*
 * Turns the edits held in a DataWindow's buffers into SQL text and into readable change-log lines,
 * with helpers for reading cell text, copying rows and handling row selection.
 * DataWindowGenerateUpdateSQL walks a row range and puts the insert text from
 * DataWindowGenerateInsertSQL first. It then builds one UPDATE per modified row, reading values
 * through DataWindowGetData and column rules from the shared config list: key columns form the
 * WHERE clause and editable columns the SET list. DataWindowOperationLog compares original and
 * current values in the deleted, primary and filter buffers and emits one message per deleted row,
 * added cell or changed cell. Both rely on class state such as is_UpdateTable, is_KeyColumn,
 * is_Primary, is_FirstColumn, CreateFs and ObjectList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Sybase.DataWindow;
using System.Data;
using System.Windows.Forms;

namespace Jalmevik.Forest
{
    /// <summary>
    /// DataWindow基类
    /// </summary>
    public partial class n_dwobject:DataWindowControl
    {
        /// <summary>
        /// 生成更新SQL
        /// </summary>
        /// <param name="dbms"></param>
        /// <param name="bf"></param>
        /// <param name="li_StartRow"></param>
        /// <param name="li_EndRow"></param>
        public StringBuilder DataWindowGenerateUpdateSQL(String dbms, DataBuffer bf, int li_StartRow, int li_EndRow)
        {
            // Returns null when is_UpdateTable is empty. Otherwise it returns a builder holding
            // the insert text for the range followed by one UPDATE per data-modified row, each
            // ending in a semicolon and a newline.
            String ls_UpdateTable, ls_sql, ls_name;
            int li_rows = 0, i;

            string ls_colname = String.Empty, tCol = String.Empty;
            int eCounter;
            var ls_buffer = new StringBuilder();
            // Used only by the sum_cost correction below; overwritten for each row.
            decimal ld_amount = 0, ld_costprice = 0, ld_sum_cost = 0;
            ls_UpdateTable = is_UpdateTable;
            if (ls_UpdateTable != String.Empty)
            {
                // Only the primary and filter buffers give a row count. For any other buffer
                // li_rows stays 0, the end row is clamped to 0, and with any start row of 1 or
                // more the loop below runs nothing.
                switch (bf)
                {
                    case DataBuffer.Primary:
                        li_rows = base.RowCount;
                        break;
                    case DataBuffer.Filter:
                        li_rows = base.FilteredCount;
                        break;
                    default:
                        break;
                }
                // Clamp example: rows 1..50 requested on a primary buffer of 12 rows become 1..12.
                // The start row is not checked.
                if (li_EndRow > li_rows) li_EndRow = li_rows;
                // Whatever DataWindowGenerateInsertSQL returns for the same range is placed ahead
                // of all UPDATE statements.
                ls_buffer.Append(DataWindowGenerateInsertSQL(dbms, bf, li_StartRow, li_EndRow));
                ls_sql = "";
                #region 更新表数据
                #region 非计算列
                // Candidate columns are plain columns whose Expression is at most three
                // characters, whose name does not end in _1, and whose update flag is anything but
                // yesx.
                var config0 = config.FindAll(row =>
                        row.GetString("type") == "column" &&
                        row.GetString("Expression").Length <= 3 &&
                        !row.GetString("name").EndsWith("_1") &&
                        row.GetString("update").ToLower() != "yesx"
                    );
                #endregion 非计算列
                #region 构建SQL
                for (i = li_StartRow; i <= li_EndRow; i++)
                {
                    var lsWhereColumn = string.Empty;
                    eCounter = 0;
                    #region 检查数据状况
                    // Of all the row states, only DataModified gets past this test to build an
                    // UPDATE.
                    if (base.GetRowStatus(i, bf) == RowStatus.NotModified || base.GetRowStatus(i, bf) == RowStatus.New || base.GetRowStatus(i, bf) == RowStatus.NewModified) continue;
                    #region 处理ND数据
                    // When an ND column exists, a row whose ND is null (read as -1), zero or
                    // negative is written as an insert for that single row instead of an UPDATE.
                    if (DataWindowColumnExists("ND"))
                    {
                        var ndValue = base.IsItemNull(i, "nd", bf, false) ? -1 : base.GetItemDouble(i, "ND", bf, false);
                        if (ndValue <= 0 || base.GetRowStatus(i, bf) == RowStatus.NewModified)
                        {
                            ls_buffer.Append(DataWindowGenerateInsertSQL(dbms, bf, i, i));
                            continue;
                        }
                    }
                    #endregion 处理ND数据
                    #endregion 检查数据状况
                    // ls_sql is rebuilt for each row. eCounter counts SET items so that a comma
                    // goes before every item except the first.
                    ls_sql = string.Format("update {0} set ", ls_UpdateTable);
                    foreach (var collist in config0)
                    {
                        #region 获取列值
                        ls_colname = tCol = String.Empty;
                        ls_name = collist.GetString("name").ToLower();
                        if (collist.GetString("type") != "column") continue;
                        if (collist.GetString("Expression").Length > 3)
                        {
                            continue;
                        }
                        if (collist.GetString("name").EndsWith("_1"))
                        {
                            continue;
                        }
                        //成本修正
                        if (bf == DataBuffer.Primary && base.Name == "dw_2" && collist.GetString("name") == "sum_cost" && DataWindowColumnExists("amount") && DataWindowColumnExists("costprice"))
                        {
                            // Cost correction, only for the primary buffer of the control named
                            // dw_2 when amount and costprice columns exist. Nulls count as 0, and
                            // if sum_cost is more than 0.02 from amount*costprice it is
                            // overwritten with that product rounded to two places. Example: amount
                            // 3, costprice 1.333 and sum_cost 4.10 give 3.999, a gap of 0.101, so
                            // sum_cost becomes 4.00. Because the cell is read again below, the
                            // corrected figure goes into the SQL.
                            ld_amount = base.IsItemNull(i, "amount", bf, false) ? 0 : base.GetItemDecimal(i, "amount", bf, false);
                            ld_costprice = base.IsItemNull(i, "costprice", bf, false) ? 0 : base.GetItemDecimal(i, "costprice", bf, false);
                            ld_sum_cost = base.IsItemNull(i, "sum_cost", bf, false) ? 0 : base.GetItemDecimal(i, "sum_cost", bf, false);
                                if (Math.Abs(ld_sum_cost - ld_amount * ld_costprice) > 0.02m)
                                    base.SetItemDecimal(i, "sum_cost", Math.Round(ld_amount * ld_costprice, 2));
                        }
                        //成本修正

                        if (base.IsItemNull(i, ls_name, bf, false))
                        {
                            // A null cell is kept as a C# null, so the branches below write IS
                            // NULL or a null/empty literal instead of a quoted value.
                            tCol = null;
                        }
                        else
                        {
                            // keepdata is left at yes, so no display format is applied: numbers
                            // use default text and datetimes use yyyy-MM-dd HH:mm:ss.
                            tCol = DataWindowGetData(i, ls_name, bf);
                        }
                        // When both ND and KD exist, ND is left out entirely. It is neither
                        // matched in WHERE nor set.
                        if (ls_name == "nd" && DataWindowColumnExists("kd")) continue;
                        // For tables ending in _fath, the id column is flagged as a key in the
                        // shared config entry itself. The flag therefore stays set for later rows
                        // and later calls.
                        if (is_UpdateTable.ToLower().EndsWith("_fath") && ls_name.ToLower() == "id") collist["KeyColumn"] = "yes";
                        // Key columns (nd, kd, or any entry flagged KeyColumn=yes) feed the WHERE
                        // clause instead of SET. Each one adds a leading ' and ' that is trimmed
                        // once all columns are seen.
                        if (ls_name == "nd" ||
                            collist.GetString("KeyColumn") == "yes" ||
                            ls_name == "kd")
                        {
                            // ND is dropped from the WHERE clause for a _fath table that has an id
                            // column, and also whenever is_KeyColumn is set.
                            if (is_UpdateTable.ToLower().EndsWith("_fath") && DataWindowColumnExists("id") && ls_name == "nd") continue;
                            if (is_KeyColumn != string.Empty && ls_name == "nd") continue;
                            // A null key is matched with IS NULL, since comparing with = null
                            // would match no rows in SQL.
                            if (tCol == null || tCol == "null")
                            {
                                tCol = TextGenerateSQL(tCol, collist.GetString("ColumnType"));
                                lsWhereColumn = lsWhereColumn + $" and {ls_name} is null ";
                            }
                            else
                            {
                                tCol = TextGenerateSQL(tCol, collist.GetString("ColumnType"));
                                // Example: key id rendered by TextGenerateSQL as 5, then nd as 2,
                                // builds ' and id=5  and nd=2 '.
                                lsWhereColumn = lsWhereColumn + $" and {ls_name}={tCol} ";
                            }
                        }
                        else
                        {
                            #region 普通列
                            // Non-key columns are written only when their UpdateEnabled flag is
                            // yes, in any letter case.
                            if (collist.GetString("UpdateEnabled").ToLower() != "yes") continue;
                            if (tCol == null || tCol == "null")
                            {
                                // A null char column is written as an empty string ''; every other
                                // type is written as null.
                                ls_sql = ls_sql + (eCounter > 0 ? "," : "") + ls_name + "=" + (collist.GetString("ColumnType") == "char" ? "''" : "null");
                            }
                            else
                            {
                                ls_sql = ls_sql + (eCounter > 0 ? "," : "") + ls_name + "=" + TextGenerateSQL(tCol, collist.GetString("ColumnType"));
                            }
                            eCounter++;
                            #endregion 普通列
                        }
                        #endregion 获取列值
                    }
                    // With no key columns the WHERE becomes 1<>1, which matches nothing, so the
                    // statement changes no rows. Otherwise Substring(4) cuts the first ' and',
                    // turning ' and id=5  and nd=2 ' into ' where  id=5  and nd=2 '.
                    if (lsWhereColumn == string.Empty) lsWhereColumn = " where 1<>1 ";
                    else lsWhereColumn = " where " + (lsWhereColumn.Substring(4));
                    ls_sql = ls_sql + lsWhereColumn + ";";
                    #region 形成最后的SQL结果
                    // Each UPDATE goes on its own line, after all the insert text.
                    ls_buffer.AppendLine(ls_sql);
                    #endregion 形成最后的SQL结果
                }
                return ls_buffer;
                #endregion 构建SQL
                #endregion 更新表数据
            }
            // Reached only when is_UpdateTable is empty, so callers get null rather than an empty
            // builder.
            return null;
        }
        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="li_current_row">行</param>
        /// <param name="colname">列名</param>
        public String DataWindowGetData(int li_current_row, String colname, DataBuffer bf, String keepdata = "yes")
        {
            // Returns the cell as text. A missing column gives an empty string, and a null cell
            // gives the word null for every type except char, which gives an empty string. Any
            // other value is formatted according to its DataWindow coltype.
            String ls_value, ls_type, ls_format;
            ls_type = String.Empty;
            ls_format = String.Empty;
            colname = colname.Trim();
            if (!DataWindowColumnExists(colname)) return String.Empty;
            try
            {
                ls_type = base.Describe(colname + ".coltype");
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            // Only keepdata no applies the column's display format. With the default yes,
            // ls_format stays empty, so decimal and double use their default ToString and
            // datetimes fall back to yyyy-MM-dd HH:mm:ss.
            if (keepdata == "no")
            {
                try
                {
                    ls_format = base.Describe(colname + ".format");
                }
                catch { };
                // A format with general after its first character, or with any ?, is dropped. The
                // replace then shortens a five-zero fraction mask such as #,##0.00000 to
                // #,##0.0000.
                if (ls_format.ToLower().IndexOf("general") > 0 || ls_format.IndexOf("?") >= 0) ls_format = String.Empty;
                ls_format = ls_format.Replace(".00000", ".0000");
            }
            // Strips any size or precision suffix, so char(20) becomes char and decimal(2) becomes
            // decimal before the switch.
            if (ls_type.IndexOf("(") > 0) ls_type = ls_type.Substring(0, ls_type.IndexOf("("));
            ls_value = String.Empty;
            switch (ls_type)
            {
                case "date":
                    ls_value = base.IsItemNull(li_current_row, colname, bf, false) ? "null" : base.GetItemDate(li_current_row, colname, bf, false).ToString("yyyy-MM-dd");
                    break;
                case "datetime":
                    // The mask is matched in lowercase and replaced by a .NET pattern, in which MM
                    // is month and mm is minutes. Any unlisted mask, including an empty one, gives
                    // yyyy-MM-dd HH:mm:ss.
                    switch (ls_format.ToLower())
                    {
                        case "[longdate]":
                        case "yyyy-mm-dd":
                            ls_format = "yyyy-MM-dd";
                            break;
                        case "[shortdate] [time]":
                        case "yyyy-mm-dd hh:mm:ss":
                            ls_format = "yyyy-MM-dd HH:mm:ss";
                            break;
                        case "yyyy年mm月dd日":
                            ls_format = "yyyy年MM月dd日";
                            break;
                        default:
                            ls_format = "yyyy-MM-dd HH:mm:ss";
                            break;
                    }
                    ls_value = base.IsItemNull(li_current_row, colname, bf, false) ? "null" : base.GetItemDateTime(li_current_row, colname, bf, false).ToString(ls_format);
                    break;
                case "time":
                    ls_value = base.IsItemNull(li_current_row, colname, bf, false) ? "null" : base.GetItemTime(li_current_row, colname, bf, false).ToString("HH:mm:ss");
                    break;
                case "long":
                    // long is read as decimal and printed with no fraction digits, so any fraction
                    // is rounded away.
                    ls_value = base.IsItemNull(li_current_row, colname, bf, false) ? "null" : base.GetItemDecimal(li_current_row, colname, bf, false).ToString("0");
                    break;
                case "decimal":
                    // decimal is read as double and double as decimal. Both print with ls_format,
                    // which is empty unless keepdata is no.
                    ls_value = base.IsItemNull(li_current_row, colname, bf, false) ? "null" : base.GetItemDouble(li_current_row, colname, bf, false).ToString(ls_format);
                    break;
                case "double":
                    ls_value = base.IsItemNull(li_current_row, colname, bf, false) ? "null" : base.GetItemDecimal(li_current_row, colname, bf, false).ToString(ls_format);
                    break;
                case "char":
                    ls_value = base.IsItemNull(li_current_row, colname, bf, false) ? "" : base.GetItemString(li_current_row, colname, bf, false);
                    break;
                default:
                    ls_value = base.IsItemNull(li_current_row, colname, bf, false) ? "null" : base.GetItemString(li_current_row, colname, bf, false);
                    break;
            }
            return ls_value;
        }
        /// <summary>
        /// 获取现行数据
        /// </summary>
        public string DataWindowGetRowData(int li_row)
        {
            // Row 0 means every row of the primary buffer; any other value means just that row.
            // Each row becomes the values of its non-compute config columns, each followed by a
            // tab, then a newline, e.g. 5\tabc\t\n.
            string lsRet = "";
            int li_frow, li_trow, i;
            if (li_row == 0)
            {
                li_frow = 1;
                li_trow = this.RowCount;
            }
            else
            {
                li_frow = li_row;
                li_trow = li_row;
            }
            for (i = li_frow; i <= li_trow; i++)
            {
                foreach (var collist in config)
                {
                    if (collist.GetString("Type") == "compute") continue;
                    var lsFormat = string.Empty;
                    lsFormat = DataWindowGetData(i, collist.GetString("name"), DataBuffer.Primary);
                    lsRet = lsRet + lsFormat + "\t";
                }
                lsRet += "\n";
            }
            return lsRet;
        }
        /// <summary>
        /// 多行选择
        /// </summary>
        /// <param name="ai_Row"></param>
        /// <param name="ai_SRow"></param>
        /// <param name="ai_ERow"></param>
        /// <param name="ai_Flag"></param>
        public void DataWindowMultiSelectRow(int ai_Row, ref int ai_SRow, ref int ai_ERow, ref int ai_Flag)
        {
            // Click selection with modifier keys. ai_SRow is the anchor, ai_ERow the last Shift
            // target, and ai_Flag is below 1 before any anchor, 1 once anchored and 2 after a
            // range is drawn. The caller must keep these three values between calls.
            int i;
            try
            {
                // Shift with no anchor only anchors and selects the clicked row. With an anchor,
                // all selection is cleared (row 0 in SelectRow means every row) and the inclusive
                // range is reselected in either direction; e.g. anchor 7 and click 3 selects 3..7.
                // The anchor is kept, so further Shift clicks redraw from it.
                if ((Control.ModifierKeys & Keys.Shift) != 0)
                {
                    if (ai_Flag < 1)
                    {
                        ai_Flag = 1;
                        ai_SRow = ai_Row;
                        base.SelectRow(ai_Row, true);
                    }
                    else
                    {
                        ai_Flag = 2;
                        ai_ERow = ai_Row;
                        base.SelectRow(0, false);
                        if (ai_SRow > ai_ERow)
                        {
                            for (i = ai_ERow; i <= ai_SRow; i++)
                            {
                                base.SelectRow(i, true);
                            }
                        }
                        else
                        {
                            for (i = ai_SRow; i <= ai_ERow; i++)
                            {
                                base.SelectRow(i, true);
                            }
                        }
                    }
                }
                else if ((Control.ModifierKeys & Keys.Control) != 0)
                {
                    // Ctrl toggles only the clicked row and leaves the anchor and flag as they
                    // are.
                    if (base.IsSelected(ai_Row))
                    {
                        base.SelectRow(ai_Row, false);
                    }
                    else
                    {
                        base.SelectRow(ai_Row, true);
                    }
                }
                else
                {
                    // A plain click resets the anchor to the clicked row and makes it the only
                    // selected row. Any exception from these calls is swallowed below.
                    ai_Flag = 1;
                    ai_SRow = ai_Row;
                    base.SelectRow(0, false);
                    base.SelectRow(ai_Row, true);
                }
            }
            catch { }
        }
        /// <summary>
        /// 判断数据窗口对象是否存在
        /// </summary>
        /// <param name="as_objname"></param>
        /// <returns></returns>
        public virtual bool DataWindowObjectExists(String as_objname)
        {
            String ls_windonwlist;
            int li_len;

            ls_windonwlist = String.Empty;

            // A control built from a DataWindowObject with no library list or no object name
            // answers false without looking at ObjectList.
            if (CreateFs == "DataWindowObject" && (base.LibraryList == String.Empty || base.DataWindowObject == String.Empty))
                return false;

            // ObjectList becomes a comma list with commas at both ends, tabs and spaces also
            // counting as separators. The name is searched as ,name, ignoring case, so dw_a does
            // not match dw_ab. Example: dw_a\tdw_b becomes ,dw_a,dw_b, in which ,DW_B, is found.
            ls_windonwlist = "," + ObjectList + ",";
            ls_windonwlist = ls_windonwlist.Replace("\t", ",");
            ls_windonwlist = ls_windonwlist.Replace(" ", ",");
            as_objname = "," + as_objname.Trim() + ",";
            li_len = ls_windonwlist.ToLower().IndexOf(as_objname.ToLower());
            return li_len < 0 ? false : true;
        }
        /// <summary>
        /// 日志记录
        /// </summary>
        /// <param name="li_row"></param>
        /// <returns></returns>
        #region 日志记录
        public List<string> DataWindowOperationLog(int li_row)
        {
            // Logs only row li_row, using it as both the start and the end row.
            return DataWindowOperationLog(li_row, li_row);
        }

        public List<string> DataWindowOperationLog(int li_startrow, int li_endrow)
        {
            return DataWindowOperationLog(li_startrow, li_endrow, String.Empty);
        }

        public List<string> DataWindowOperationLog(int li_startrow, int li_endrow, String keycolumn)
        {
            // The single string is passed as both the data column and the key column, with no
            // window-name prefix. When it is empty, both fall back to the defaults in the full
            // overload.
            return DataWindowOperationLog(li_startrow, li_endrow, keycolumn, keycolumn, String.Empty);
        }
        /// <summary>
        /// 操作日志句柄
        /// </summary>
        /// <param name="li_startrow"></param>
        /// <param name="li_endrow"></param>
        /// <param name="datacolumn">链接的数据列，如合同号放在日志的前面，便于查询</param>
        /// <param name="keycolumn">关键字列，可以空，可以多个列，空为进货单中的imcode+sjkind</param>
        /// <param name="as_windown_name">工厂窗口名称</param>
        /// <returns></returns>
        public List<String> DataWindowOperationLog(int li_startrow, int li_endrow, String datacolumn, String keycolumn, String as_windown_name)
        {
            // laSQL collects readable messages, not statements. Deleted rows come first, then
            // added and changed cells from the primary buffer and then the filter buffer. Each
            // message starts with as_windown_name followed by the row's data-column value.
            String ls_valuenew, ls_value, ls_valueold, ls_value1;
            String ls_keytitle;
            String ls_type;

            String ls_name;
            String tKeyValue = String.Empty;

            int li_rows = 0;
            int k;
            var laSQL = new List<string>();
            // Same guard as DataWindowObjectExists: an unbuilt DataWindowObject yields an empty
            // list.
            if (CreateFs == "DataWindowObject" && (base.LibraryList == String.Empty || base.DataWindowObject == String.Empty))
                return laSQL;

            // The key column defaults to is_KeyColumn. The data column defaults to is_FirstColumn,
            // and only the first name of a comma list is kept, e.g. contract,item becomes
            // contract.
            if (string.IsNullOrEmpty(keycolumn))
            {
                if (!string.IsNullOrEmpty(is_KeyColumn)) keycolumn = is_KeyColumn;
            }
            if (datacolumn == String.Empty) datacolumn = is_FirstColumn;
            if (datacolumn.IndexOf(",") > 0) datacolumn = datacolumn.Split(',')[0];
            //主关键字
            if (keycolumn.EndsWith(",")) keycolumn = keycolumn.Substring(0, keycolumn.Length - 1);
            // If there is still no key column, the first config entry flagged KeyColumn=yes
            // supplies one. If no entry is flagged, it stays empty.
            if (keycolumn == String.Empty)
            {
                var config0 = config.FindAll(row => row.GetString("KeyColumn").ToLower() == "yes");
                if (config0 != null && config0.Count > 0)
                    keycolumn = config0[0].GetString("name");
            }
            // corpid is removed from a comma list of keys, so corpid,billno becomes billno. A
            // leftover edge comma is trimmed when more than two characters remain. A lone corpid
            // is left as is.
            keycolumn = keycolumn.Replace("corpid,", "").Replace(",corpid", "");
            if (keycolumn.StartsWith(",") && keycolumn.Length > 2) keycolumn = keycolumn.Substring(1);
            if (keycolumn.EndsWith(",") && keycolumn.Length > 2) keycolumn = keycolumn.Substring(0, keycolumn.Length - 1);
            #region 处理已删除的记录
            if (base.DeletedCount > 0)
            {
                // At most the first 2000 deleted rows are logged. The true argument reads original
                // values from the deleted buffer.
                for (k = 1; k <= base.DeletedCount && k <= 2000; k++)
                {
                    ls_keytitle = String.Empty;
                    String[] lstitle = is_Primary.Split(',');
                    // With a single key column, a missing key or data column ends the whole
                    // deleted-row loop, and a null key or data value skips only that row. With
                    // several key columns these checks are skipped, and tKeyValue keeps whatever
                    // an earlier row set, starting from empty.
                    if (keycolumn.IndexOf(",") < 0)
                    {
                        //无列或者空值
                        if (!DataWindowColumnExists(keycolumn)) break;
                        if (base.IsItemNull(k, keycolumn, DataBuffer.Deleted, true)) continue;
                        if (!DataWindowColumnExists(datacolumn)) break;
                        if (base.IsItemNull(k, datacolumn, DataBuffer.Deleted, true)) continue;
                        tKeyValue = base.GetItemString(k, datacolumn, DataBuffer.Deleted, true);
                    }
                    // Each name in is_Primary adds name=value, formatted by coltype: whole-number
                    // types with no fraction, decimal types with four places, dates in fixed
                    // patterns. Single quotes in values become #.
                    for (int j = 0; j < lstitle.Length; j++)
                    {
                        if (lstitle[j].Trim() == String.Empty) continue;
                        ls_type = base.Describe(lstitle[j] + ".coltype");
                        if (ls_type.IndexOf("(") > 0) ls_type = ls_type.Substring(0, ls_type.IndexOf("("));
                        switch (ls_type)
                        {
                            case "date":
                                ls_valueold = base.IsItemNull(k, lstitle[j], DataBuffer.Deleted, true) ? "null" : base.GetItemDate(k, lstitle[j], DataBuffer.Deleted, true).ToString("yyyy-MM-dd");
                                break;
                            case "datetime":
                                ls_valueold = base.IsItemNull(k, lstitle[j], DataBuffer.Deleted, true) ? "null" : base.GetItemDateTime(k, lstitle[j], DataBuffer.Deleted, true).ToString("yyyy-MM-dd HH:mm:ss");
                                break;
                            case "int":
                            case "bit":
                            case "int32":
                            case "int64":
                            case "short":
                            case "ulong":
                            case "integer":
                            case "number":
                            case "signle":
                            case "long":
                            case "shortint":
                                ls_valueold = base.IsItemNull(k, lstitle[j], DataBuffer.Deleted, true) ? "null" : base.GetItemDouble(k, lstitle[j], DataBuffer.Deleted, true).ToString("0");
                                break;
                            case "decimal":
                            case "money":
                            case "numeric":
                            case "double":
                                ls_valueold = base.IsItemNull(k, lstitle[j], DataBuffer.Deleted, true) ? "null" : base.GetItemDouble(k, lstitle[j], DataBuffer.Deleted, true).ToString("0.0000");
                                break;
                            default:
                                ls_valueold = base.IsItemNull(k, lstitle[j], DataBuffer.Deleted, true) ? "null" : base.GetItemString(k, lstitle[j], DataBuffer.Deleted, true);
                                break;
                        }
                        ls_keytitle = ls_keytitle + (j > 0 ? "," : "") + lstitle[j] + "=" + ls_valueold.Replace("'", "#");

                    }
                    // One message per deleted row: the window name and data value, then the joined
                    // key list, e.g. billno=A001,line=2.
                    laSQL.Add(as_windown_name + tKeyValue + "中删除" + ls_keytitle + "的记录!");
                }
            }
            #endregion 处理已删除的记录

            #region 处理修改的记录
            // Added and changed rows are logged only when ModifiedCount is above zero. The primary
            // buffer is walked first, then the filter buffer, each with its own row count.
            if (base.ModifiedCount > 0)
            {
                var dwbufferLst = new List<DataBuffer>();
                dwbufferLst.Add(DataBuffer.Primary);
                dwbufferLst.Add(DataBuffer.Filter);
                foreach (var dwbuffer in dwbufferLst)
                {
                    switch (dwbuffer)
                    {
                        case DataBuffer.Primary:
                            li_rows = base.RowCount;
                            break;
                        case DataBuffer.Filter:
                            li_rows = base.FilteredCount;
                            break;
                        default:
                            break;
                    }
                    int selIndex, endIndex;
                    // Out-of-range bounds mean the whole buffer: a start of 0 or past the end
                    // becomes 1, and an end of 0 or past the end becomes the last row. With 5
                    // rows, 0..0 scans 1..5 and 3..9 scans 3..5. Rows past 2000 are never visited.
                    if (li_startrow <= 0 || li_startrow > li_rows)
                    {
                        selIndex = 1;
                    }
                    else
                    {
                        selIndex = li_startrow;
                    }
                    if (li_endrow <= 0 || li_endrow > li_rows)
                    {
                        endIndex = li_rows;
                    }
                    else
                    {
                        endIndex = li_endrow;
                    }
                    for (k = selIndex; k <= endIndex && k <= 2000; k++)
                    {
                        switch (base.GetRowStatus(k, dwbuffer))
                        {
                            // Unchanged rows and new rows that were never edited produce no log
                            // line.
                            case RowStatus.NotModified:
                            case RowStatus.New:
                                break;
                            case RowStatus.NewModified:
                                #region 1. 记录新增的记录
                                // Added row: each updatable column with tab sequence 1..1000, plus
                                // moreitem whatever its tab sequence, logs its ColTitle and value.
                                // DataWindowGetData gives empty text for a null char column, so
                                // that column is skipped, while nulls of other types are logged as
                                // the word null.
                                ls_value = base.IsItemNull(k, datacolumn, dwbuffer, false) ? String.Empty : base.GetItemString(k, datacolumn, dwbuffer, false);
                                foreach (var collist in config)
                                {
                                    ls_name = collist.GetString("name");
                                    if (collist.GetString("type") != "column") continue;
                                    if (collist.GetInt32("tabsequence") == 0 || collist.GetInt32("tabsequence") > 1000)
                                    {
                                        if (ls_name != "moreitem") continue;
                                    }
                                    if (collist.GetString("UpdateEnabled").ToLower() != "yes") continue;
                                    ls_valuenew = DataWindowGetData(k, ls_name, dwbuffer);
                                    if (ls_valuenew == String.Empty) continue;
                                    ls_value1 = as_windown_name + ls_value + "新增记录:" + collist.GetString("ColTitle") + ":" + ls_valuenew;
                                    laSQL.Add(ls_value1);
                                }
                                #endregion 1. 记录新增的记录
                                break;
                            case RowStatus.DataModified:
                                #region 2. 记录修改的记录
                                // Changed row: visible, updatable columns with tab sequence 1..999
                                // are compared as original text against current text. Only columns
                                // that differ are logged, with single quotes turned into #.
                                ls_value = base.IsItemNull(k, datacolumn, dwbuffer, false) ? String.Empty : base.GetItemString(k, datacolumn, dwbuffer, false);
                                #region 处理keytitle
                                ls_keytitle = String.Empty;
                                foreach (var collist in config)
                                {
                                    ls_name = collist.GetString("name");
                                    if (collist.GetString("type") != "column") continue;
                                    if (collist.GetInt32("visible") == 0) continue;
                                    if (collist.GetInt32("tabsequence") == 0 || collist.GetInt32("tabsequence") >= 1000) continue;
                                    if (collist.GetString("UpdateEnabled").ToLower() != "yes") continue;
                                	string ls_columntype = collist.GetString("ColumnType").ToLower();
                                    switch (ls_columntype)
                                    {
                                        case "int":
                                        case "bit":
                                        case "int32":
                                        case "int64":
                                        case "short":
                                        case "ulong":
                                        case "integer":
                                        case "number":
                                        case "signle":
                                        case "long":
                                        case "shortint":
                                            ls_valueold = base.IsItemNull(k, ls_name, dwbuffer, true) ? "null" : base.GetItemDouble(k, ls_name, dwbuffer, true).ToString("0");
                                            ls_valuenew = base.IsItemNull(k, ls_name, dwbuffer, false) ? "null" : base.GetItemDouble(k, ls_name, dwbuffer, false).ToString("0");
                                            break;
                                        case "decimal":
                                        case "money":
                                        case "numeric":
                                        case "double":
                                            ls_valueold = base.IsItemNull(k, ls_name, dwbuffer, true) ? "null" : base.GetItemDouble(k, ls_name, dwbuffer, true).ToString("0.0000");
                                            ls_valuenew = base.IsItemNull(k, ls_name, dwbuffer, false) ? "null" : base.GetItemDouble(k, ls_name, dwbuffer, false).ToString("0.0000");
                                            break;
                                        case "date":
                                            ls_valueold = base.IsItemNull(k, ls_name, dwbuffer, true) ? "null" : base.GetItemDate(k, ls_name, dwbuffer, true).ToString("yyyy-MM-dd");
                                            ls_valuenew = base.IsItemNull(k, ls_name, dwbuffer, false) ? "null" : base.GetItemDate(k, ls_name, dwbuffer, false).ToString("yyyy-MM-dd");
                                            break;
                                        case "datetime":
                                            ls_valueold = base.IsItemNull(k, ls_name, dwbuffer, true) ? "null" : base.GetItemDateTime(k, ls_name, dwbuffer, true).ToString("yyyy-MM-dd HH:mm:ss");
                                            ls_valuenew = base.IsItemNull(k, ls_name, dwbuffer, false) ? "null" : base.GetItemDateTime(k, ls_name, dwbuffer, false).ToString("yyyy-MM-dd HH:mm:ss");
                                            break;
                                        default:
                                            ls_valueold = base.IsItemNull(k, ls_name, dwbuffer, true) ? "null" : base.GetItemString(k, ls_name, dwbuffer, true);
                                            ls_valuenew = base.IsItemNull(k, ls_name, dwbuffer, false) ? "null" : base.GetItemString(k, ls_name, dwbuffer, false);
                                            break;
                                    }
                                    // Key columns are found by substring match against keycolumn,
                                    // so no inside billno also counts. Their original values pile
                                    // up in ls_keytitle in config order, so a message carries the
                                    // keys met so far, e.g. billno:A001, then appears in every
                                    // later message for that row.
                                    if (keycolumn.IndexOf(ls_name) >= 0) ls_keytitle = ls_keytitle + ls_name + ":" + ls_valueold + ",";
                                    if (ls_valueold == ls_valuenew) continue;
                                    ls_valueold = ls_valueold.Replace("'", "#");
                                    ls_valuenew = ls_valuenew.Replace("'", "#");
                                    ls_value1 = as_windown_name + ls_value + "修改" + ls_keytitle + collist.GetString("coltitle") + "值" + ls_valueold + "为:" + ls_valuenew;
                                    laSQL.Add(ls_value1);
                                }
                                #endregion 处理keytitle
                                #endregion 2. 记录修改的记录
                                break;
                            default:
                                break;
                        }
                    }
                }
                #endregion 处理修改的记录
            }
            // An empty list means nothing in range was deleted or changed in a way these rules
            // log.
            return laSQL;
        }
        #endregion 日志记录
    }
}
