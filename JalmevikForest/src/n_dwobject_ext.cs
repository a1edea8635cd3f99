/*
 * Reads and writes Sybase DataWindow content through extension methods. LoadConfig walks every
 * object the DataWindow names, skips lines and rectangles, and returns one dictionary per object
 * sorted by x. Each dictionary holds the object's band, geometry and title, plus type and update
 * flags for columns. ExportJson turns a row range into a list of dictionaries keyed by column
 * name, and ImportJson inserts rows from such dictionaries, taking each column's type from a fresh
 * LoadConfig call. The DataStore helpers render one cell as text by its coltype, and
 * FindAndDeleteRow removes matching rows. LoadConfig changes the DataWindow as it reads, so
 * ImportJson does too.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using Sybase.DataWindow;
using g;
namespace Jalmevik.Forest
{
    /// <summary>
    /// Holds only static extension methods with no shared fields, so each call works solely on the
    /// DataWindow or DataStore passed to it.
    /// </summary>
    public static class n_dwobject_ext
    {
        // *************************************************************************************
        // 功能：读取数据窗口各对象的配置数据
        // 参数：idwc_child = 数据窗口子对象
        //       objname = 对象名称
        // 返回：符合条件的记录集
        // *************************************************************************************
        public static List<xdic> LoadConfig(this DataWindowChild idwc_child,string objname = "ALL")
        {
            string ls_objects = string.Empty;
            List<xdic> list_in = new List<xdic>();
            string ls_desc = string.Empty;
            string ls_tmp = string.Empty;
            string ls_tmp2 = string.Empty;
            xdic l_tag;
            string[] ls_obj;
            // Describe lists object names separated by tabs or spaces. Turning those into commas
            // and wrapping the list in commas lets later code test membership with
            // IndexOf(",name,") without matching part of a longer name: "amount\tamount_t" becomes
            // ",amount,amount_t,".
            ls_objects = "," + idwc_child.Describe("DataWindow.Objects").Replace("\t", ",").Replace(" ", ",") + ",";
            // objname is only tested against null. Any non-null value, including the default
            // "ALL", reads every object, and null returns an empty list.
            if (objname != null)
            {
                ls_obj = ls_objects.Split(',');
                foreach (string ls_name in ls_obj)
                {
                    // Empty entries come from the added leading and trailing commas and from
                    // doubled separators.
                    if (ls_name == string.Empty) continue;
                    l_tag = new xdic();
                    // If either type or band cannot be read, the object is left out of the result
                    // entirely.
                    try
                    {
                        ls_desc = idwc_child.Describe(ls_name + ".type").ToLower();
                        ls_tmp = idwc_child.Describe(ls_name + ".band").ToLower();
                    }catch
                    {
                        continue;
                    }
                    // A band of "?" means the property has no value, and such objects are filed
                    // under detail.
                    if (ls_tmp == "?") ls_tmp = "detail";
                    // Lines and rectangles carry no data or title, so they are dropped before any
                    // dictionary entry is made.
                    if (ls_desc == "line" || ls_desc == "rectangle") continue;
                    l_tag["name"] = ls_name;
                    l_tag["columnname"] = ls_name;
                    l_tag["type"] = ls_desc;
                    l_tag["band"] = ls_tmp;
                    ls_tmp2 = idwc_child.Describe(ls_name + ".visible").ToLower();
                    // A visible property set by expression comes back quoted with its default
                    // first, such as "1\tif(...)". A leading 1 in plain or quoted form counts as
                    // visible, and anything else counts as hidden.
                    ls_tmp2 = (ls_tmp2 == "1" || ls_tmp2.StartsWith("\"1") || ls_tmp2.StartsWith("'1")) ? "1" : "0";
                    l_tag["visible"] = ls_tmp2 == "1" ? 1 : 0;
                    try
                    {
                        ls_tmp2 = idwc_child.Describe(ls_name + ".alignment");
                        l_tag["alignment"] = ls_tmp2;
                    }
                    catch { }
                    // The title comes from a text object named with an _t suffix: column amount
                    // with text object amount_t reading Amount gets coltitle Amount. Without such
                    // an object, or on an error, the object's own name is used.
                    try
                    {
                        ls_tmp2 = ls_name + "_t";
                        if (ls_objects.IndexOf("," + ls_tmp2 + ",") >= 0)
                        {
                            ls_tmp2 = idwc_child.Describe(ls_name + "_t.text");
                        }
                        else
                        {
                            ls_tmp2 = ls_name;
                        }
                    }
                    catch
                    {
                        ls_tmp2 = ls_name;
                    }
                    l_tag["coltitle"] = ls_tmp2;
                    // Geometry is stored twice, under a dw-style key and a plain key, with the
                    // same value. A value that is "?", empty or not numeric leaves both keys
                    // unset, and a parse failure is swallowed.
                    try
                    {
                        ls_tmp2 = idwc_child.Describe(ls_name + ".x");
                        if (base_function.IsNumber(ls_tmp2))
                        {
                            l_tag["colx"] = double.Parse(ls_tmp2);
                            l_tag["x"] = double.Parse(ls_tmp2);
                        }
                    }
                    catch { }
                    try
                    {
                        ls_tmp2 = idwc_child.Describe(ls_name + ".y");
                        if (ls_tmp2 != "?" && ls_tmp2 != string.Empty)
                        {
                            l_tag["coly"] = double.Parse(ls_tmp2);
                            l_tag["y"] = double.Parse(ls_tmp2);
                        }
                    }
                    catch { }
                    try
                    {
                        ls_tmp2 = idwc_child.Describe(ls_name + ".width");
                        if (ls_tmp2 != "?" && ls_tmp2 != string.Empty)
                        {
                            l_tag["dw_width"] = double.Parse(ls_tmp2);
                            l_tag["width"] = double.Parse(ls_tmp2);
                        }
                    }
                    catch { }
                    try
                    {
                        ls_tmp2 = idwc_child.Describe(ls_name + ".height");
                        if (ls_tmp2 != "?" && ls_tmp2 != string.Empty)
                        {
                            l_tag["dw_height"] = double.Parse(ls_tmp2);
                            l_tag["height"] = double.Parse(ls_tmp2);
                        }
                    }
                    catch { }
                    try
                    {
                        ls_tmp2 = idwc_child.Describe(ls_name + ".tag");
                        if (ls_tmp2 != "?" && ls_tmp2 != string.Empty) l_tag["tag"] = ls_tmp2;
                    }
                    catch { }
                    // ColumnName
                    if (ls_desc == "column")
                    {
                        // Reset so that a failed coltype read stores an empty type instead of the
                        // previous property's text.
                        ls_tmp2 = string.Empty;
                        try
                        {
                            ls_tmp2 = idwc_child.Describe(ls_name + ".coltype");
                            // The length suffix is dropped, so char(10) becomes char and
                            // decimal(2) becomes decimal, which is the form ImportJson's type
                            // switch compares against.
                            if (ls_tmp2.IndexOf("(") > 0) ls_tmp2 = ls_tmp2.Substring(0, ls_tmp2.IndexOf("("));
                        }
                        catch { }
                        // The same bare type goes under three keys, so callers using any of these
                        // names read one value.
                        l_tag["ColumnType"] = ls_tmp2;
                        l_tag["coltype"] = ls_tmp2;
                        l_tag["DataType"] = ls_tmp2;
                        try
                        {
                            // Key, identity and update flags are normalized to exactly yes or no,
                            // and any other reply, including "?", becomes no.
                            ls_tmp2 = idwc_child.Describe(ls_name + ".key").ToLower();
                            l_tag["KeyColumn"] = (ls_tmp2 == "yes") ? "yes" : "no";
                        }
                        catch { }
                        try
                        {
                            ls_tmp2 = idwc_child.Describe(ls_name + ".identity").ToLower();
                            l_tag["identity"] = (ls_tmp2 == "yes") ? "yes" : "no";
                        }
                        catch { }
                        try
                        {
                            ls_tmp2 = idwc_child.Describe(ls_name + ".update").ToLower();
                            l_tag["updateenabled"] = (ls_tmp2 == "yes") ? "yes" : "no";
                            l_tag["update"] = (ls_tmp2 == "yes") ? "yes" : "no";
                        }
                        catch { }
                        try
                        {
                            ls_tmp2 = idwc_child.Describe(ls_name + ".tabsequence");
                            if (ls_tmp2 != "?" && ls_tmp2 != string.Empty) l_tag["tabsequence"] = double.Parse(ls_tmp2);
                        }
                        catch { }
                        // dddw
                        try
                        {
                            // A dropdown name of two characters or fewer after trimming, which
                            // covers a "?" reply, counts as no dropdown.
                            ls_tmp2 = idwc_child.Describe(ls_name + ".DDDW.name").ToLower();
                            if (ls_tmp2.Trim().Length > 2)
                            {
                                l_tag["d_dddw_name"] = ls_tmp2;
                                ls_tmp2 = idwc_child.Describe(ls_name + ".DDDW.AutoRetrieve").ToLower();
                                if (ls_tmp2.ToLower() == "yes") l_tag["autoretreive"] = ls_tmp2;
                                ls_tmp2 = idwc_child.Describe(ls_name + ".dddw.vscrollbar").ToLower();
                                // This writes to the DataWindow: every dropdown column found here
                                // is switched to show a vertical scrollbar, so LoadConfig is not a
                                // read-only call.
                                if (ls_tmp2 != "yes") idwc_child.Modify(ls_name + ".dddw.vscrollbar=yes");
                            }
                        }
                        catch
                        {}
                        try
                        {
                            ls_tmp2 = idwc_child.Describe(ls_name + ".format").ToLower();
                            // The default [general] display format is stored as empty, so only
                            // explicit formats carry text in the result.
                            switch (ls_tmp2)
                            {
                                case "[general]":
                                    ls_tmp2 = string.Empty;
                                    break;
                            }
                            l_tag["format"] = ls_tmp2;
                        }
                        catch
                        { }
                    }
                    else
                    {
                        try
                        {
                            if (ls_desc == "compute")
                            {
                                ls_tmp2 = idwc_child.Describe(ls_name + ".expression");
                                // compute所有行号列自动调整到最上面： 导出序号都是1
                                if (ls_tmp2.Length > 2)
                                {
                                    l_tag["expression"] = ls_tmp2;
                                    try
                                    {
                                        idwc_child.Modify(ls_name + ".tabsequence=3800");
                                    }
                                    catch { }
                                }
                                // A row-number compute such as getrow() passes both tests. It
                                // first gets 3800 and is then moved to tab sequence 1, and its
                                // title becomes the sequence-number label, replacing any _t text
                                // found earlier.
                                if (ls_tmp2.ToLower().StartsWith("getrow("))
                                {
                                    l_tag["coltitle"] = "序号";
                                    try
                                    {
                                        idwc_child.Modify(ls_name + ".tabsequence=1");
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch
                        { }
                    }
                    try
                    {// col text
                        if (ls_desc == "text")
                        {
                            // Text is lowercased here, while coltitle above keeps the original
                            // case.
                            ls_tmp2 = idwc_child.Describe(ls_name + ".text").ToLower();
                            l_tag["text"] = ls_tmp2;
                        }
                    }
                    catch { }
                    // Every object whose type and band were read is added, even when later
                    // property reads failed, so consumers must allow for missing keys. After the
                    // loop the list is ordered by x read as an integer, which gives left-to-right
                    // order.
                    list_in.Add(l_tag);
                }
                // 按x坐标排序
                list_in.Sort((row1, row2) => row1.GetInt32("x").CompareTo(row2.GetInt32("x")));
            }
            return list_in;
        }
        // *************************************************************************************
        // 获取相应数据, 使用时需要判断返回值是否合法
        // 示例 Description.DataWindow.Column.CoLTYPE GetItem（Row,DwName） 
        // Return
        // Description Returns a string describing the property（COLTYPE char(10) DECIMAL(3) decimal(6) datetime）.
        public static string DataStoreGetItemData(this DataStore myds, int li_current_row, string colname)
        {
            // Chooses a getter by the column's coltype with any length suffix removed, and returns
            // text: dates as yyyy-MM-dd, datetimes as yyyy-MM-dd HH:mm:ss, and long as a whole
            // number. Other numbers use their default ToString, and the remaining types use the
            // stored string. Every branch returns an empty string for a null cell.
            string column_type;
            string col_data = string.Empty;
            column_type = myds.Describe(colname + ".coltype");
            // IndexOf greater than zero requires text before the parenthesis, so decimal(2)
            // becomes decimal, and a coltype with no parenthesis is used as is.
            if (column_type.IndexOf("(") > 0) column_type = column_type.Substring(0, column_type.IndexOf("("));
            switch(column_type)
            {
                case "date":
                    if(!myds.IsItemNull(li_current_row,colname))
                    {
                        col_data = myds.GetItemDate(li_current_row, colname).ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "datetime":
                    if(!myds.IsItemNull(li_current_row,colname))
                    {
                        col_data = myds.GetItemDateTime(li_current_row, colname).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "long":
                    if(!myds.IsItemNull(li_current_row,colname))
                    {
                        // Format "0" prints the value with no fractional part, so 42 gives "42".
                        col_data = myds.GetItemDecimal(li_current_row, colname).ToString("0");
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "decimal":
                    if (!myds.IsItemNull(li_current_row,colname))
                    {
                        // The parameterless ToString follows the current thread culture, including
                        // its decimal separator.
                        col_data = myds.GetItemDouble(li_current_row, colname).ToString();
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "double":
                    if (!myds.IsItemNull(li_current_row,colname))
                    {
                        col_data = myds.GetItemDecimal(li_current_row, colname).ToString();
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "char":
                    if (!myds.IsItemNull(li_current_row,colname))
                    {
                        col_data = myds.GetItemString(li_current_row, colname);
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                // Types not listed above are read as strings.
                default:
                    if (!myds.IsItemNull(li_current_row,colname))
                    {
                        col_data = myds.GetItemString(li_current_row, colname);
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
            }
            return col_data;
        }
        // 示例 Description.DataWindow.Column.CoLTYPE GetItem（Row,DwName） 
        // Return
        // Description Returns a string describing the property（COLTYPE char(10) DECIMAL(3) decimal(6) datetime）.
        public static string DataStoreGetData(this DataStore myds, int li_current_row, string colname)
        {
            string column_type;
            string col_data = string.Empty;
            // Describes the coltype and picks the getter exactly as DataStoreGetItemData does, so
            // both return the same text for the same cell.
            column_type = myds.Describe(colname + ".coltype");
            if (column_type.IndexOf("(") > 0) column_type = column_type.Substring(0, column_type.IndexOf("("));
            switch (column_type)
            {
                case "date":
                    if (!myds.IsItemNull(li_current_row, colname))
                    {
                        col_data = myds.GetItemDate(li_current_row, colname).ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "datetime":
                    if (!myds.IsItemNull(li_current_row, colname))
                    {
                        col_data = myds.GetItemDateTime(li_current_row, colname).ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "long":
                    if (!myds.IsItemNull(li_current_row, colname))
                    {
                        col_data = myds.GetItemDecimal(li_current_row, colname).ToString("0");
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "decimal":
                    if (!myds.IsItemNull(li_current_row, colname))
                    {
                        col_data = myds.GetItemDouble(li_current_row, colname).ToString();
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "double":
                    if (!myds.IsItemNull(li_current_row, colname))
                    {
                        col_data = myds.GetItemDecimal(li_current_row, colname).ToString();
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                case "char":
                    if (!myds.IsItemNull(li_current_row, colname))
                    {
                        col_data = myds.GetItemString(li_current_row, colname);
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
                default:
                    if (!myds.IsItemNull(li_current_row, colname))
                    {
                        col_data = myds.GetItemString(li_current_row, colname);
                    }
                    else
                    {
                        col_data = string.Empty;
                    }
                    break;
            }
            return col_data;
        }
        // 功能: 导出数据集成 JSON
        public static List<xdic> ExportJson(this DataWindowChild idwc_child, int li_startrow, int li_endrow = 0, string option = "")
        {
            // Builds one dictionary per exported row, keyed by column name. option may carry
            // exportnull=yes and a query string with ExportColumn, DropColumn and FindStr.
            List<xdic> json_array = new List<xdic>();
            xdicstring query_string_dic = new xdicstring();
            string exclude_columnname = string.Empty;
            string export_columnname = string.Empty;
            string export_dddw = (option.ToLower().IndexOf("dddw=yes") >= 0 ? "YES" : "NO");
            // With exportnull=yes, null non-char cells appear as keys holding null. Otherwise they
            // are left out of the row's dictionary.
            bool export_null = (option.ToLower().IndexOf("exportnull=yes") < 0 ? false : true);
            string ls_find = string.Empty;
            int i = 0;
            int li_find = 0;
            xdic json_object;
            // Row range rules: (0,0) exports rows 1 to RowCount, (5,0) exports row 5 only, and
            // (5,-1) exports rows 5 to RowCount. Any end past RowCount is clamped, so (5,100) on
            // 20 rows exports rows 5 to 20.
            if (li_startrow == 0 && li_endrow == 0)
            {
                li_startrow = 1;
                li_endrow = idwc_child.RowCount;
            }
            else
            {
                if (li_endrow == 0) li_endrow = li_startrow;
                else if (li_endrow == -1) li_endrow = idwc_child.RowCount;
            }
            if (li_endrow > idwc_child.RowCount) li_endrow = idwc_child.RowCount;
            if (option != string.Empty)
            {
                try
                {
                    // If parsing the option or reading any of the three keys throws, the whole
                    // option string becomes the find expression. The column lists keep whatever
                    // was set before the failure.
                    ForestJson.ImportQueryString(query_string_dic, option); // 把FIND和EXCLUDE字段读出来  
                    export_columnname = "," + query_string_dic["ExportColumn"] + ","; // 导出字段 以逗号隔开
                    exclude_columnname = "," + query_string_dic["DropColumn"] + ","; // 不导出字段
                    // Colons in the find string become equals signs, so FindStr id:5 yields the
                    // expression id=5.
                    ls_find = query_string_dic["FindStr"].Replace(":", "=");
                }
                catch
                {
                    ls_find = option;
                }
            }

            // Column names are collected once, by position #1 to #count, into a comma list. The
            // trailing comma adds an empty last entry that goes through the same checks as the
            // real names.
            string ls_colnum = idwc_child.Describe("DataWindow.Column.Count");
            string column_names = string.Empty;
            string ls_col_type = string.Empty;
            if (base_function.IsNumber(ls_colnum))
            {
                i = int.Parse(ls_colnum);
                for (int j = 1; j <= i; j++)
                {
                    ls_colnum = idwc_child.Describe("#" + j.ToString() + ".name");
                    column_names = column_names + ls_colnum + ",";
                }
            }

            for (int rowno = li_startrow; rowno <= li_endrow; rowno++)
            {
                // The row count is checked again on each pass, in addition to the clamping above.
                if (rowno > idwc_child.RowCount) break;
                if (ls_find != string.Empty)
                {
                    try
                    {
                        // FindRow over the single row rowno returns rowno when it matches and 0
                        // otherwise. If the expression throws, the row is exported as though it
                        // matched.
                        li_find = idwc_child.FindRow(ls_find, rowno, rowno);
                    }
                    catch
                    {
                        li_find = rowno;
                    }
                    if (li_find <= 0) continue;
                }
                json_object = new xdic();
                foreach (string column_name in column_names.Split(','))
                {
                    // A list string of two characters or fewer, counting its surrounding commas,
                    // is treated as no filter. An unset list becomes ",," and so filters nothing.
                    if (export_columnname.Length > 2 && export_columnname.IndexOf("," + column_name + ",") < 0) //在导出的字段以外
                        continue;
                    // Exclusion is applied after the export list, so a column named in both lists
                    // is dropped.
                    if (exclude_columnname.Length > 2 && exclude_columnname.IndexOf("," + column_name + ",") >= 0) // 导出时需要排除的列
                        continue;
                    try
                    {
                        ls_col_type = idwc_child.Describe(column_name + ".type").ToLower();
                    }
                    catch { continue; }
                    // Only real columns and computed fields are exported, and other object types
                    // are skipped.
                    if (ls_col_type != "column" && ls_col_type != "compute") continue;
                    ls_colnum = idwc_child.Describe(column_name + ".coltype");
                    // Null char columns bypass this branch and are exported below as empty
                    // strings, even without exportnull.
                    if (idwc_child.IsItemNull(rowno, column_name) && !ls_colnum.StartsWith("char"))
                    {
                        if (export_null) json_object[column_name] = null;
                        continue;
                    }
                    int p = ls_colnum.IndexOf("(");
                    if (p > 0) ls_colnum = ls_colnum.Substring(0, p);
                            switch (ls_colnum)
                            {
                                case "date":
                                case "datetime":
                                    // Date and datetime columns share one text format that
                                    // includes milliseconds.
                                    json_object[column_name] = idwc_child.GetItemDateTime(rowno, column_name).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    break;
                                case "char":
                                    json_object[column_name] = (idwc_child.IsItemNull(rowno, column_name) ? string.Empty : idwc_child.GetItemString(rowno, column_name));
                                    break;
                                default:
                                    // Other types are tried as decimal first, which stores a
                                    // number rather than text. If that throws, the cell is read as
                                    // a string, and if that also fails, the column is left out of
                                    // the row.
                                    try
                        {
                            json_object[column_name] = idwc_child.GetItemDecimal(rowno, column_name);
                        }
                        catch
                                    {
                                        try
                        {
                            json_object[column_name] = (idwc_child.IsItemNull(rowno, column_name) ? string.Empty : idwc_child.GetItemString(rowno, column_name));
                        }
                        catch 
                                        { }
                    }
                    break;
            }
        }
                // A row that passed the find test is added even when every column was filtered
                // out, giving an empty dictionary.
                json_array.Add(json_object);
            }
            return json_array;
        }

        // Json数组导入dw
        public static void ImportJson(this DataWindowChild idwc_child, object obj, int li_row)
        {
            // Accepts one xdic or any enumerable of them, and any other object returns without
            // changes. Only the first record can be placed at a chosen row.
            IEnumerable arrayList = null;

            if (obj is IDictionary)
            {
                // For a single dictionary, a non-positive li_row is replaced by the record's
                // CurrentImportRow value.
                if (li_row <= 0) li_row = (((xdic)obj).GetInt32("CurrentImportRow"));
                arrayList = new object[] { obj };
            }
            else if (obj is IEnumerable)
            {
                arrayList = (IEnumerable)obj;
            }
            else
            {
                return;
            }

            string name = string.Empty;
            int CurrentImportRow = li_row;
            // Column names and types come from LoadConfig, which also applies its dropdown
            // scrollbar change to this DataWindow.
            List<xdic> configData = LoadConfig(idwc_child, "ALL");
            foreach (var arr in arrayList)
            {
                xdic object_in = arr as xdic;
                // Items that are not xdic are skipped without inserting a row.
                if (object_in == null) continue;
                // InsertRow(0) appends after the last row, and a positive row inserts before that
                // row. With 10 rows and li_row 3, the first record lands at row 3, and the next
                // two land at rows 12 and 13.
                if (li_row <= 0)
                    li_row = idwc_child.InsertRow(0);
                else
                    li_row = idwc_child.InsertRow(CurrentImportRow);

                foreach (xdic xdicItem in configData)
                {
                    name = xdicItem.GetString("name");
                    // Only column objects are written, and only for names present in the record;
                    // an absent key leaves the new row's initial value.
                    if (xdicItem.GetString("Type") != "column") continue;
                    if (!object_in.ContainsKey(name)) continue;
                    // A null value in the record sets the cell to null rather than skipping it.
                    if (object_in[name] == null)
                    {
                        idwc_child.SetItemNull(li_row, name);
                        continue;
                    }
                    // ColumnType holds the bare coltype from LoadConfig. All numeric kinds are
                    // written through SetItemDouble with the value converted by GetDouble, and
                    // unlisted kinds such as char are written as strings.
                    switch (xdicItem.GetString("ColumnType").ToLower())
                                        {
                        case "datetime":
                        case "date":
                            idwc_child.SetItemDateTime(li_row, name, object_in.GetDateTime(name));
                            break;
                        case "long":
                        case "decimal":
                        case "double":
                        case "int":
                        case "int32":
                        case "number":
                        case "int64":
                        case "short":
                            idwc_child.SetItemDouble(li_row, name, object_in.GetDouble(name));
                            break;
                        default:
                            idwc_child.SetItemString(li_row, name, object_in.GetString(name));
                            break;
                    }
                }
                // Resetting li_row makes every later record append at the end instead of going to
                // CurrentImportRow.
                li_row = 0;
            }
            return;
        }
        // =======================================================
        // 按条件查找并删除行
        // =======================================================
        public static void FindAndDeleteRow(this DataWindowChild idwc_child,string ls_findstr)
        {
            // Deletes every row matching the expression by searching from row 1 again after each
            // delete, because a delete shifts later rows up by one. A FindRow result of 0 (no
            // match) or a negative value ends the loop, and an expression that matches all rows
            // empties the DataWindow one row at a time.
            int index = 0;
            index = idwc_child.FindRow(ls_findstr, 1, idwc_child.RowCount);
            while (index > 0)
            {
                idwc_child.DeleteRow(index);
                index = idwc_child.FindRow(ls_findstr, 1, idwc_child.RowCount);
            }
        }
    }
}
