/*
 * Adds keyboard navigation, row insertion, JSON import, typed value readers and a one-shot
 * right-click menu to a DataWindow-based grid control. OnKeyDown handles Enter, the arrow keys and
 * Ctrl+C. Enter moves to the next detail column found in the shared config list. At the end of a
 * row it either adds or moves to a row (style "1") or asks the enclosing form to move focus (style
 * "0"). Modify mirrors read-only changes and sets IsModifyRunning; the next SetRedrawOn clears
 * that flag and nulls config, which makes the config setter reload it. The JSON importers and
 * IsEmptyRow walk the same config list to match dictionary keys to columns and pick a setter by
 * column type.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Sybase.DataWindow;
using System.Drawing;
using System.Drawing.Design;
using System.Collections.Generic;
using System.Reflection;
using g;

namespace Jalmevik.Forest
{
	public partial class n_dwobject : DataWindowControl
        {
        #region "扩展事件"

        /// <summary>
        /// Raised by OnKeyDown on Enter, with no arguments, only when ib_EnterKey is set and the
        /// end-of-row branch did not already consume the key; it fires before the column jump or
        /// Tab step.
        /// </summary>
        [Category("功能扩展事件")]
        [Description("在Enter键增加行之前发生")]
        [EditorBrowsable(EditorBrowsableState.Always)]
        [Browsable(true)]
        public event EnterKeyAddBeforeHandle EnterKeyAddBefore;

        /// <summary>
        /// Raised by DataWindowInsertRow right after the base insert, with the new row number and
        /// CurrentRow as read before the grid scrolls to the new row.
        /// </summary>
        [Category("功能扩展事件")]
        [Description("在增加行之后发生")]
        [EditorBrowsable(EditorBrowsableState.Always)]
        [Browsable(true)]
        public event DataWindowInsertRowAfterHandle DataWindowInsertRowAfter;

        public event ControlBoxClickedHandle ControlBoxClicked;

        #endregion

        /// <summary>
        /// Every DataWindow call in this handler sits inside an outer catch that swallows
        /// exceptions, so a failing Describe or SetColumn ends handling silently and the key is not
        /// forwarded to the base. Only the default branch of the switch calls base.OnKeyDown; Enter
        /// and the arrow keys are never forwarded, even when their feature flags are off.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            string ls_data = string.Empty;
            string ls_tabsequence = string.Empty;
            int li_sequence = 0;
            // lstConfig stays null when there is no later column to move to; the end-of-row test
            // below relies on that.
            List<xdic> lstConfig = null;
            try
            {
                // Ctrl+C copies only in a read-only style "1" grid that has a selection; otherwise
                // the key falls through to the normal handling below.
                if (e.KeyCode == (Keys.C) && (Control.ModifierKeys & Keys.Control) != 0 && is_Style == "1" && ReadOnly.ToLower() == "yes")
                {
                    ls_data = Describe("datawindow.selected").Trim();
                    if (ls_data != string.Empty)
                    {
                        // The return skips all later handling, so the grid's own Ctrl+C handling
                        // is not run after the clipboard is filled.
                        Clipboard.SetText(Describe("DataWindow.Selected.Data"));
                        return;
                    }
                }
                this.DataChangedAction = ItemChangedAction.Accept;
                // KeyData must equal Return exactly, so Shift+Enter or Ctrl+Enter do not take this
                // path.
                if (ib_EnterKey == true && e.KeyData == Keys.Return)
                {
                    if (is_CurrentColumn != string.Empty)
                    {
                        try
                        {
                            // x and tabsequence come back from Describe as strings and are parsed
                            // only after the numeric checks below.
                            ls_data = Describe(is_CurrentColumn + ".x");
                            ls_tabsequence = Describe(is_CurrentColumn + ".tabsequence");
                            if (base_function.IsNumber(ls_data))
                            {
                                if (is_Style == "0")
                                {
                                    // Style "0" candidates are visible detail columns whose tab
                                    // sequence is higher than the current one and below 3000. With
                                    // a current tabsequence of 20 and columns at 10, 30 and 3500,
                                    // only the 30 column is kept. FindAll keeps config order, so
                                    // lstConfig[0] is the first match in config order, not the
                                    // lowest sequence.
                                    lstConfig = this.config.FindAll(row => row.GetString("type") == "column" && row.GetString("band") == "detail"
                                                                            && row.GetInt32("visible") == 1 && row.GetInt32("tabsequence") > int.Parse(ls_tabsequence) && row.GetInt32("tabsequence") < 3000);
                                }
                                else
                                {
                                    // Style "1" candidates are visible detail columns that are in
                                    // the tab order (sequence above 0) and lie further right than
                                    // the current column's x position.
                                    lstConfig = this.config.FindAll(row => row.GetString("type") == "column" && row.GetString("band") == "detail"
                                                                            && row.GetInt32("visible") == 1 && row.GetInt32("tabsequence") > 0 && row.GetInt32("x") > int.Parse(ls_data));
                                }
                                // An empty result becomes null, so "nothing further right" and
                                // "lookup not attempted" look the same to the end-of-row test.
                                if (lstConfig.Count == 0) lstConfig = null;
                            }
                            // li_sequence stays 0 when the tab sequence is not numeric. If
                            // int.Parse fails inside the FindAll lambda, the catch below leaves
                            // lstConfig null, which counts as end of row.
                            if (base_function.IsNumber(ls_tabsequence))
                                li_sequence = int.Parse(ls_tabsequence);
                        }
                        catch { }
                    }
                    // End of row means the current column is is_LastColumn, or no later column was
                    // found, or the current column is the last entry in config. With an empty
                    // is_CurrentColumn, lstConfig is never set, so this test is true.
                    if (is_CurrentColumn == is_LastColumn && is_CurrentColumn != string.Empty ||
                        Convert.ToInt16(Describe("DataWindow.Column.Count")) == GetColumnNumber() + 99999 || lstConfig == null
                        || is_CurrentColumn == this.config[this.config.Count - 1].GetString("name"))
                    {
                        // Only a style "1" grid with ib_EnterKeyAddRow adds or moves rows here;
                        // every path through this block marks the key handled, except when
                        // AcceptText fails.
                        if (ib_EnterKeyAddRow == true && is_Style == "1")
                        {
                            // On the last row, a row is appended only when the current row has
                            // data, so Enter cannot stack blank rows.
                            if (il_CurrentRow == RowCount)
                            {
                                // 如果当前行为空不增加行
                                if (IsEmptyRow(DataBuffer.Primary, il_CurrentRow) == false)
                                {
                                    //为了触发change事件
                                    if (AcceptText() == false)
                                    {
                                        // A failing AcceptText (for example a validation rule)
                                        // stops the Enter here, so no row is added while the
                                        // current value is rejected.
                                        e.Handled = true;
                                        return;
                                    }
                                    // InsertRow(0) appends after the last row. The cursor then
                                    // goes to the first column, and the horizontal scroll is reset
                                    // so that column is visible.
                                    DataWindowInsertRow(0);
                                    if (is_FirstColumn != "" && DataWindowColumnExists(is_FirstColumn))
                                    {
                                        SetColumn(is_FirstColumn);
                                    }
                                    Modify("DataWindow.HorizontalScrollPosition='1'");
                                }
                                else
                                {
                                    // For an empty last row, a row is still added when the grid
                                    // has a single entry column (first equals last). Otherwise the
                                    // cursor only returns to the first column of the same empty
                                    // row.
                                    if (is_FirstColumn == is_LastColumn)
                                    {
                                        if (AcceptText() == false)
                                        {
                                            e.Handled = true;
                                            return;
                                        }
                                        DataWindowInsertRow(0);
                                        if (is_FirstColumn != "" && DataWindowColumnExists(is_FirstColumn))
                                        {
                                            SetColumn(is_FirstColumn);
                                        }
                                        Modify("DataWindow.HorizontalScrollPosition='1'");
                                    }
                                    else
                                    {
                                        if (is_FirstColumn != "" && DataWindowColumnExists(is_FirstColumn))
                                        {
                                            SetColumn(is_FirstColumn);
                                        }
                                        Modify("DataWindow.HorizontalScrollPosition='1'");
                                    }
                                }
                            }
                            else
                            {
                                // On any row but the last, Enter moves to the first column of the
                                // next row instead of inserting.
                                ScrollToRow(il_CurrentRow + 1);
                                if (is_FirstColumn != string.Empty && DataWindowColumnExists(is_FirstColumn))
                                {
                                    SetColumn(is_FirstColumn);
                                }
                                Modify("DataWindow.HorizontalScrollPosition='1'");
                            }
                            e.Handled = true;
                            return;
                        }
                        // Style "0" treats Enter at the end as leaving the grid. It walks up the
                        // parent chain to the nearest Form, or the topmost parent if there is
                        // none, and calls that parent's public SetNextControl method with this
                        // control by reflection when such a method exists. If AcceptText fails, it
                        // returns without setting Handled.
                        if (is_Style == "0")
                        {
                            if (AcceptText() == false)
                                return;
                            var parent = this.Parent;
                            while (parent != null && parent as Form == null)
                            {
                                if (parent.Parent == null)
                                {
                                    break;
                                }
                                parent = parent.Parent;
                            }
                            try
                            {
                                // GetMethod looks up by name only. An overloaded SetNextControl
                                // (AmbiguousMatchException), a null parent, or an exception inside
                                // the called method is swallowed by the catch, and the key is
                                // still marked handled.
                                var m = parent.GetType().GetMethod("SetNextControl");
                                if (m != null)
                                {
                                    m.Invoke(parent, new object[] { this });
                                }
                            }
                            catch { }
                            e.Handled = true;
                            return;
                        }
                    }
                }
                // Enter arrives here when it was not at the end of a row, or when the end-of-row
                // branch did not apply to the grid's style.
                switch (e.KeyData)
                {
                    case Keys.Return:
                        if (ib_EnterKey == true)
                        {
                            //执行Enter键加行前事件
                            EnterKeyAddBefore?.Invoke();
                            // The grid jumps straight to the first candidate column only when the
                            // current tab sequence is out of the usual range. With li_sequence 0
                            // (not in the tab order or unreadable) it calls SetColumn on the
                            // candidate; with li_sequence 20 it accepts the text and hands off to
                            // base_function.KeyPress("tab").
                            if (lstConfig != null && lstConfig.Count > 0 &&
                                (li_sequence <= 0 || li_sequence > 4000))
                            {
                                SetColumn(lstConfig[0].GetString("name"));
                            }
                            else
                            {
                                if (AcceptText() == true)
                                {
                                    if (ib_EnterKey == true)
                                        base_function.KeyPress("tab");
                                }
                                ib_EnterKey = true;
                            }
                            e.Handled = true;
                        }
                        break;
                    // With ib_DirectionKey set, Right and Left are turned into Tab and Shift+Tab
                    // through SendKeys, where "+" means Shift. Keys.Tab.ToString() gives "Tab", so
                    // Left sends "+{Tab}".
                    case Keys.Right:
                        if (ib_DirectionKey == true)
                        {
                            SendKeys.Send("{tab}");
                            e.Handled = true;
                        }
                        break;
                    case Keys.Left:
                        if (ib_DirectionKey == true)
                        {
                            SendKeys.Send("+{" + Keys.Tab.ToString() + "}");
                            e.Handled = true;
                        }
                        break;

                    // Down on the last row of an editable grid with ib_DownArrowKeyAddRow appends
                    // a row unless the current row is empty. Either way, the cursor goes to the
                    // first column.
                    case Keys.Down:
                        // 如果当前行为最后一行的增加一行.  
                        if (CurrentRow == RowCount && ReadOnly.ToLower() != "yes" && ib_DownArrowKeyAddRow)
                        {
                            try
                            {
                                if (AcceptText() == false) return;
                                if (!IsEmptyRow(DataBuffer.Primary, CurrentRow) && ReadOnly != "YES")
                                {
                                    DataWindowInsertRow(0);
                                    ScrollToRow(RowCount);
                                }
                                // is_FirstColumn is used when it names an existing column;
                                // otherwise the FirstColumn property is the fallback. Each
                                // SetColumn and Modify is wrapped on its own, so a failure in one
                                // does not skip the other.
                                if (is_FirstColumn != string.Empty && DataWindowColumnExists(is_FirstColumn))
                                {
                                    try
                                    {
                                        SetColumn(is_FirstColumn);
                                    }
                                    catch { }
                                    try
                                    {
                                        Modify("DataWindow.HorizontalScrollPosition = 0");
                                    }
                                    catch { }
                                }
                                else
                                {
                                    if (FirstColumn != string.Empty)
                                    {
                                        try
                                        {
                                            SetColumn(FirstColumn);
                                        }
                                        catch { }
                                        try
                                        {
                                            Modify("DataWindow.HorizontalScrollPosition = 0");
                                        }
                                        catch { }
                                    }
                                }
                            }
                            finally
                            {
                                // The finally block marks Down handled even when AcceptText fails
                                // and returns early, so the grid does not also move down a row.
                                e.Handled = true;
                            }
                        }
                        break;
                    default:
                        base.OnKeyDown(e);
                        break;
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Before turning redraw back on, a row is inserted into a grid with no rows and no
        /// filtered rows, so the grid is never shown with zero rows. If a Modify ran since the last
        /// redraw, config is nulled so its setter reloads it. is_sql is saved and restored around
        /// that assignment, so any change the reload makes to it is undone. IsModifyRunning is
        /// cleared in finally even if the reload throws.
        /// </summary>
        public void SetRedrawOn()
        {
            string lv_sql = string.Empty;
            try
            {
                if (this.RowCount == 0 && FilteredCount <= 0)
                    InsertRow(0);
            }
            catch { }
            try
            {
                base.SetRedrawOn();
                
                if (IsModifyRunning)
                {
                    lv_sql = is_sql;
                    config = null;
                    is_sql = lv_sql;
                }
             }
            catch
            {
            }
            finally
            {
                IsModifyRunning = false;
            }
        }
        //增加转换语法
        public new void Modify(string Syntax)
        {
            // Hides the base Modify only for calls made through this type. The syntax is sent
            // first, so a throwing base call leaves both flags untouched. Read-only changes are
            // mirrored into __ReadOnly only for an exact match after lowercasing:
            // "DataWindow.ReadOnly='Yes'" matches, "DataWindow.ReadOnly = 'yes'" with spaces does
            // not.
            base.Modify(Syntax);
            if (Syntax.ToLower() == "datawindow.readonly='no'")
            {
                __ReadOnly = "NO";
            }
            else if (Syntax.ToLower() == "datawindow.readonly='yes'")
            {
                __ReadOnly = "YES";
            }
            // Every Modify, read-only or not, marks the layout as changed so the next SetRedrawOn
            // reloads config.
            IsModifyRunning = true;
        }

        /// <summary>
        /// 获取当前行的数据
        /// </summary>
        public string GetExpression(string ls_exp)
        {
            // Row 0 is passed on and mapped to row 1 by the overload.
            return this.GetExpression(ls_exp,0);
        }
        public string GetExpression(string ls_exp,int li_row)
        {
            string ls_result = string.Empty;
            try
            {
                // Builds an evaluate call such as evaluate("sum(qty for all)",1); a row of 0 or
                // less becomes 1. The expression is inserted as-is between double quotes. On an
                // exception the method returns the literal text "error" and stores the message in
                // Errmsg.
                ls_result = Describe(string.Format("evaluate(\"{0}\",{1})",ls_exp,(li_row<=0?1:li_row)));
            }
            catch(Exception e)
            {
                this.Errmsg = e.Message;
                return "error";
            }
            return ls_result;
        }
        /// <summary>
        /// 获取主报表的高度
        /// </summary>
        public int GetHeight()
        {
            // Uses the detail band; any band name accepted by Describe's DataWindow.<band>.Height
            // can be passed to the overload.
            return GetHeight("Detail");
        }
        /// <summary>
        /// Returns -1 when no DataWindowObject is set. Otherwise the band height is scaled by the
        /// DataWindow units value with integer truncation: "0" divides by 4 (400 gives 100), "1" is
        /// returned unchanged, "2" divides by 10, "3" divides by 26 (2605 gives 100), and any other
        /// units value returns the raw height. int.Parse throws if Describe returns non-numeric
        /// text, for example for an unknown band.
        /// </summary>
        public int GetHeight(string as_type)
        {
            if (this.DataWindowObject == string.Empty) return -1;
            string ls_result = Describe("DataWindow.units");
            int height = int.Parse(Describe("DataWindow." + as_type + ".Height"));
            switch (ls_result)
            {
                case "0":
                    height = (int)(height / (double)4);
                    break;
                case "1":
                    break;
                case "2":
                    height = height / 10;
                    break;
                case "3":
                    height = height / 26;
                    break;
            }
            return height;
        }


        /// <summary>
        /// 返回指定栏位的值.
        /// </summary>
        /// <param name="li_current_row">行</param>
        /// <param name="colname">栏位</param>
        /// <param name="bf">所属的缓存,如果在当前缓存则可忽略</param>
        /// <param name="keepdata">保留资料类型</param>
        public object GetItemData(int li_current_row, string colname, DataBuffer bf, string keepdata = "yes")
        {

            // Returns a boxed double for numeric columns, formatted text for date and datetime
            // columns, a string for other types, null for a null item, and an empty string when
            // the column does not exist. This lets callers tell a missing column (empty) from a
            // null value (null).
            string ls_coltype = string.Empty;
            string ls_format = string.Empty;

            object ls_result = string.Empty;
            colname = colname.Trim();
            if (!this.DataWindowColumnExists(colname))
                return string.Empty;
            try
            {
                ls_coltype = Describe(colname + ".coltype");
            }
            catch (Exception exp)
            {
                // Describe failures are rethrown as a plain Exception that carries only the
                // original message.
                throw new Exception(exp.Message);
            }
            // The display format is read only when keepdata is "no". It is cleared when it
            // contains "?" or contains "general" after its first character.
            if (keepdata == "no")
            {
                try
                {
                    ls_format = Describe(colname + ".format");
                }
                catch
                {
                }
                if (ls_format.ToLower().IndexOf("general") > 0 || ls_format.IndexOf("?") >= 0)
                    ls_format = string.Empty;
            }
            // A length or precision suffix is removed before the type switch, so "char(20)"
            // becomes "char" and "decimal(2)" becomes "decimal".
            if (ls_coltype.IndexOf("(") > 0)
                ls_coltype = ls_coltype.Substring(0, ls_coltype.IndexOf("("));
            ls_result = string.Empty;
            switch (ls_coltype)
            {
                case "long":
                case "decimal":
                case "number":
                case "double":
                    if (this.IsItemNull(li_current_row, colname, bf,false))
                        ls_result = null;
                    else
                        ls_result = this.GetItemDouble(li_current_row, colname, bf,false);
                    break;
                case "datetime":
                    //用来统一格式
                    switch (ls_format.ToLower())
                    {
                        case  "[longdate]":
                        case "yyyy-mm-dd":
                            ls_format = "yyyy-MM-dd";
                            break;
                        case "[shortdate] [time]":
                        case "yyyy-mm-dd hh:mm:ss":
                            ls_format = "yyyy-MM-dd HH:mm:ss";
                            break;
                        default:
                            ls_format = "yyyy-MM-dd HH:mm:ss";
                            break;
                    }
                    ls_result = this.IsItemNull(li_current_row, colname, bf,false) ? null : this.GetItemDateTime(li_current_row, colname, bf,false).ToString(ls_format);
                    break;
                case "date":
                    // date columns always use "yyyy-MM-dd", whatever format was read.
                    ls_result = this.IsItemNull(li_current_row, colname, bf, false) ? null : this.GetItemDate(li_current_row, colname, bf,false).ToString("yyyy-MM-dd");
                    break;
                case "char":
                    ls_result = this.IsItemNull(li_current_row, colname, bf, false) ? null : this.GetItemString(li_current_row, colname, bf,false);
                    break;
                default:
                    ls_result = this.IsItemNull(li_current_row, colname, bf, false) ? null : this.GetItemString(li_current_row, colname, bf, false);
                    break;
            }
            return ls_result;
        }

        /// <summary>
        /// 返回指定栏位的int值.
        /// </summary>
        /// <param name="rownum">行</param>
        /// <param name="colname">栏位</param>
        public int GetItemInt32(int rownum, string colname)
        {
            // The cast truncates toward zero, so 3.9 becomes 3 and -3.9 becomes -3.
            return (int)GetItemDouble(rownum, colname);
        }

        #region "GetObjectValue函数(需查询)"
        /// <summary>
        /// 获取对象的值
        /// </summary>
        public double GetObjectValue(string as_express)
        {
            string ls_objname = string.Empty;
            string ls_item = string.Empty;
            int li_pos = 0;
            // Splits at the first dot, so "t_1.x" becomes ("t_1","x") and "a.b.c" becomes
            // ("a","b.c"). With no dot, or a dot at position 0, the method returns 0, while
            // failures in the two-argument overload return -1.
            li_pos = as_express.IndexOf(".");
            if (li_pos <= 0)
                return 0;
            ls_objname = as_express.Substring(0, li_pos);
            ls_item = as_express.Substring(li_pos + 1);
            return GetObjectValue(ls_objname, ls_item);
        }
        /// <summary>
        /// 获取对象的值
        /// </summary>
        public double GetObjectValue(string objname, string item)
        {
            string ls_return = string.Empty;
            double ll_return = -1;
            try
            {
                // Returns -1 when Describe throws or returns non-numeric text; otherwise the
                // parsed number.
                ls_return = Describe(objname + "." + item);
                if (base_function.IsNumber(ls_return))
                    ll_return = double.Parse(ls_return);
            }
            catch
            {
            }
            return ll_return;
        }
        public string GetProperty(string as_object, string as_property)
        {
            string ls_return = string.Empty;
            try
            {
                // Joins object and property with a dot; any exception yields an empty string.
                ls_return = base.GetProperty(as_object + "." + as_property);
            }
            catch
            {
            }
            return ls_return;
        }
        #endregion
        #region "GetRowcount函数(需查询)"
        /// <summary>
        /// 返回符合过滤条件的行数
        /// </summary>
        /// <param name="as_filter">过滤条件,如:ls_type="A"</param>

        public virtual int GetRowcount(string as_filter)
        {
            string ls_result = string.Empty;
            int ll_result = 0;
            string ls_syntax = string.Empty;
            try
            {
                // Counts matching rows by evaluating a conditional sum at row 1. The filter qty >
                // 0 becomes evaluate("sum(if((qty > 0),1,0) for all)",1). Any failure, including a
                // non-integer result, returns -1.
                ls_syntax = String.Format("sum(if(({0}),1,0) for all)", as_filter);
                ls_result = Describe("evaluate(\"" + ls_syntax + "\",1)");
                ll_result = int.Parse(ls_result);
            }
            catch
            {
                ll_result = -1;
            }
            return ll_result;
        }
        #endregion


        /// <summary>
        /// Finds the header label for a column. First it tries "&lt;column&gt;_t" in ObjectList.
        /// Otherwise, for a visible column, it takes the first visible header-band object whose
        /// horizontal span covers the column's span. A column at x 100 with width 50 (100–150)
        /// matches a header at x 90 with width 80 (90–170), but not one at x 110.
        /// </summary>
        public string GetTitleColumn(string colname)
        {
            string ls_type = string.Empty;
            string ls_band = string.Empty;
            string ls_result = string.Empty;
            int MinX = 0;
            int MaxX = 0;
            int x = 0;
            int width = 0;
            if (colname == string.Empty)
                return string.Empty;
            // The name is wrapped in commas so only a whole ObjectList entry matches; "qty" does
            // not match inside ",qty2,".
            if (ObjectList.IndexOf("," + colname + ",") < 0)
                return string.Empty;
            ls_result = colname + "_t";
            if (ObjectList.IndexOf("," + ls_result + ",") >= 0)
                return ls_result;      //返回_t滴.
            ls_type = Describe(colname + ".visible");
            if (ls_type != "1")
                return string.Empty;
            ls_result = string.Empty;
            MinX = int.Parse(Describe(colname + ".x"));
            width = int.Parse(Describe(colname + ".width"));
            MaxX = MinX + width;
            // Splitting yields empty entries at the ends, which are skipped. The column itself is
            // skipped by the header-band check unless it sits in the header.
            string[] lsa_cols = ObjectList.Split(',');
            foreach (string temp in lsa_cols)
            {
                if (temp == string.Empty)
                    continue;
                ls_band = Describe(temp + ".band").ToLower();
                if (ls_band != "header")
                    continue;
                ls_type = Describe(temp + ".visible");
                if (ls_type != "1")
                    continue;
                x = int.Parse(Describe(temp + ".x"));
                width = int.Parse(Describe(temp + ".width"));
                if (x <= MinX && MaxX <= (x + width))
                {
                    ls_result = temp;
                    break;
                }
            }
            return ls_result;
        }

        /// <summary>
        /// 获取当前详细行不重复的数值到一个队列中.
        /// </summary>
        public List<string> GetUniqueColumnValue(string ls_column)
        {
            // Collects distinct values by sorting ascending on the column and hopping with FindRow
            // to the next row whose value differs from the last one collected. Sorting makes equal
            // values contiguous, so values A,A,B,B,C give hits at rows 1, 3 and 5 and the result
            // [A,B,C]. Null items are collected as empty strings. The loop ends when FindRow
            // returns 0. The original sort is then restored, and redraw comes back through this
            // class's SetRedrawOn.
            List<string> retlist = new List<string>();
            // A starting comparison value, so the first search matches the first row holding any
            // other value.
            string ls_data_pre = "adfadsfasdfasdfakjfljdasl;fa";
            int MinRow = 0;
            int MaxRow = 1;
            string ls_sort = Describe("DataWindow.Table.Sort");

            SetRedrawOff();
            base.SetSort(ls_column + " A");
            Sort();
            // Each value is escaped for the find expression by doubling "~" first and then turning
            // "'" into "~'". Doing tildes first keeps the added escapes from being doubled, so
            // it's becomes it~'s.
            MinRow = FindRow(ls_column + " <> '" + ls_data_pre.Replace("~", "~~").Replace("'", "~'") + "' ", MaxRow, RowCount);
            while (MinRow > 0)
            {
                ls_data_pre = IsItemNull(MinRow, ls_column) ? string.Empty : GetItemString(MinRow, ls_column);
                MaxRow = MinRow + 1;
                retlist.Add(ls_data_pre);
                MinRow = FindRow(ls_column + " <> '" + ls_data_pre.Replace("~", "~~").Replace("'", "~'") + "' ", MaxRow, RowCount);
            }
            base.SetSort(ls_sort);
            Sort();
            SetRedrawOn();
            return retlist;
        }

        /// <summary>
        /// Writes one dictionary into an existing row. It accepts an xdic, a List&lt;xdic&gt; or an
        /// object[], and uses only the first element of a list or array. A row of 0 or less, an
        /// empty collection or another type does nothing. A row beyond RowCount appends a new row
        /// and writes to it: with RowCount 3 and li_row 10, row 4 is written.
        /// </summary>
        public void SetItemJson(int li_row, object obj)
        {
            var light = string.Empty;
            xdic dyResult = null;
            object[] arr = null;
            if (li_row <= 0)
                return;
            if (obj is xdic)
            {
                dyResult = obj as xdic;
            }
            else if (obj is List<xdic>)
            {
                var lst = (obj as List<xdic>).ToArray();
                arr = lst;
                if (arr.Length == 0) return;
                dyResult = arr[0] as xdic;
            }
            else if (obj is object[])
            {
                arr = obj as object[];
                if (arr.Length == 0) return;
                dyResult = arr[0] as xdic;
            }
            else
            {
                return;
            }
            if (li_row > RowCount)
            {
                li_row = base.InsertRow(0);
                li_row = RowCount;
            }
            // Only config entries of Type "column" whose name is a key in the dictionary are
            // written; a null value sets the item null.
            foreach (xdic dr in config)
            {
                light = dr.GetString("name");
                if (dr.GetString("Type") != "column")
                    continue;
                if (!dyResult.ContainsKey(light))
                    continue;
                if (dyResult[light] == null)
                {
                    this.SetItemNull(li_row, light);
                    continue;
                }
                // ColumnType picks the setter: date types through GetDateTime, numeric types
                // through GetDouble, and anything else through GetString. Here "time" takes the
                // string branch, unlike in ImportJson.
                switch (dr.GetString("ColumnType").ToLower())
                {
                    case "datetime":
                    case "date":
                        this.SetItemDateTime(li_row, light, dyResult.GetDateTime(light));
                        break;
                    case "int":
                    case "int32":
                    case "int64":
                    case "long":
                    case "number":
                    case "decimal":
                    case "short":
                    case "double":
                        this.SetItemDouble(li_row, light, dyResult.GetDouble(light));
                        break;
                    default:
                        this.SetItemString(li_row, light, dyResult.GetString(light));
                        break;
                }
            }
        }
        public void ImportJson(object obj)
        {
            // Row 0 means every record is appended, unless a single dictionary supplies
            // CurrentImportRow.
            ImportJson(obj, 0);
        }
        /// <summary>
        /// Accepts a single dictionary or any enumerable and skips entries that are not xdic. A
        /// string is enumerable, so its characters are iterated and all skipped. For a single
        /// dictionary with li_row 0 or less, its "CurrentImportRow" value becomes the target row; a
        /// dictionary that is not an xdic gives 0.
        /// </summary>
        public void ImportJson(object obj, int li_row)
        {
            IEnumerable lstResult = null;
            var light = string.Empty;
            var li_rows = 0;
            if (obj is IDictionary)
            {
                if (li_row <= 0)
                    li_row = (obj as xdic)?.GetInt32("CurrentImportRow")??0;
                lstResult = new object[] { obj };
            }
            else if (obj is IEnumerable)
            {
                lstResult = obj as IEnumerable;
            }
            else
            {
                return;
            }
            li_rows = li_row;
            foreach (object tmp1 in lstResult)
            {
                var dyResult = tmp1 as xdic;
                if (dyResult == null)
                    continue;
                // Only the first record goes to position li_rows, because li_row is reset to 0
                // after each record. ImportJson(list of 3, 2) inserts the first record before row
                // 2 and appends the other two at the end.
                if (li_row <= 0)
                    li_row = InsertRow(0);
                else
                    li_row = InsertRow(li_rows);
                foreach (xdic dr in config)
                {
                    light = dr.GetString("name");
                    if (dr.GetString("Type") != "column")
                        continue;
                    if (!dyResult.ContainsKey(light))
                        continue;
                    if (dyResult[light] == null)
                    {
                        this.SetItemNull(li_row, light);
                        continue;
                    }
                    // Type mapping matches SetItemJson, plus "time", "real" and "ulong".
                    switch (dr.GetString("ColumnType").ToLower())
                    {
                        case "datetime":
                        case "date":
                        case "time":
                            this.SetItemDateTime(li_row, light, dyResult.GetDateTime(light));
                            break;
                        case "int":
                        case "int32":
                        case "int64":
                        case "long":
                        case "number":
                        case "decimal":
                        case "short":
                        case "double":
                        case "real":
                        case "ulong":
                            this.SetItemDouble(li_row, light, dyResult.GetDouble(light));
                            break;
                        default:
                            this.SetItemString(li_row, light, dyResult.GetString(light));
                            break;
                    }
                }
                li_row = 0;
            }
        }
        /// <summary>
        /// Deletes every selected row, or the current row when none is selected; exceptions are
        /// swallowed.
        /// </summary>
        public void DataWindowMultiDeleteRow()
        {
            try
            {
                int x, minrow, inRowCount;
                minrow = this.RowCount;
                inRowCount = minrow;
                for (x = 1; x <= minrow; x++)//多行删除.
                {
                    // After a delete the following rows shift up, so x is stepped back to re-check
                    // the same index and the upper bound shrinks. With rows 1–5 and rows 2 and 3
                    // selected, row 2 is deleted, the old row 3 becomes row 2 and is deleted too,
                    // and the loop then checks the old rows 4 and 5.
                    if (IsSelected(x))
                    {
                        base.DeleteRow(x);
                        x--;
                        minrow--;
                    }
                }
                // An unchanged row count means nothing was selected, so the current row is
                // deleted.
                if (minrow == inRowCount)
                {
                    base.DeleteRow(CurrentRow);
                }
            }
            catch { }

        }
        public void ImportOrUpdateFromJson(object obj1, string as_keycolumn)
        {
            // Delegates to SetDataWindowData, passing the key column and "ImportOrUpdateFromJson"
            // as the mode name.
            SetDataWindowData(obj1, as_keycolumn, "", "", "ImportOrUpdateFromJson", 0, 0);
        }
        public bool DataWindowColumnExists(string as_name)
        {
            // Case-insensitive whole-entry match: "Qty" matches ",qty," in ",id,qty,". A null
            // ColumnObjectList gives false.
            if (ColumnObjectList != null
                && ColumnObjectList.ToLower().IndexOf("," + as_name.ToLower() + ",") >= 0)
                return true;
            else
                return false;
        }
        public string GetDataWindowUpdateTable()
        {
            return is_UpdateTable;
        }
        //判断当前行是否为空行
        public bool IsEmptyRow(DataBuffer bf, int ai_CurrentRow)
        {
            // A row with status New (inserted, never edited) is always empty. When is_FindStr is
            // set, it is a find expression tested on this single row: a match means empty, and an
            // error means not empty. Otherwise the row is empty only when every named detail
            // column in config is null. With no detail columns in config, the result is false.
            int li_result = 0;
            string ls_colname = string.Empty;
            if (GetRowStatus(ai_CurrentRow, bf) == RowStatus.New)
                return true;
            if (is_FindStr != string.Empty)
            {
                try
                {
                    li_result = FindRow(is_FindStr, ai_CurrentRow, ai_CurrentRow);
                    if (li_result > 0)
                        return true;
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                var lstResult = this.config.FindAll(row => row.GetString("band") == "detail" && row.GetString("type") == "column");
                if (lstResult != null && lstResult.Count > 0)
                {
                    foreach (xdic dr in lstResult)
                    {
                        ls_colname = dr.GetString("name");
                        if (ls_colname == string.Empty) { continue; }
                        if (!IsItemNull(ai_CurrentRow, ls_colname))
                            return false;
                    }
                    return true;
                }
            }
            return false;
        }
             //增加行的方法
        public int DataWindowInsertRow(int ai_CurrentRow)
        {
            // InsertRow(0) appends; any other number inserts before that row. The after-insert
            // event is raised before the grid scrolls to the new row and takes focus. Any
            // exception, including one thrown by an event handler, returns 0.
            try
            {
                int li_return = 0;
                li_return = base.InsertRow(ai_CurrentRow);
                DataWindowInsertRowAfter?.Invoke(this, new DataWindowInsertRowAfterEventArgs(li_return, CurrentRow));
                ScrollToRow(li_return);
                base.Focus();
                return li_return;
            }
            catch  //V18Upd:增加行出错.
            {
                return 0;
            }

        }
        #region "Menu"
        /// <summary>
        /// Builds a context menu from a comma-separated spec and shows it at the cursor. The text
        /// "null" only removes the current menu. In a style "1" grid not named "dw_treexxx", a
        /// current column whose name starts with "compute" or "date" and whose expression starts
        /// with getrow( acts as a row selector. Such a click changes the row selection and returns
        /// without showing a menu.
        /// </summary>
        public virtual void CreateRightMenu(string as_items)
        {
            string[] lsa_item = as_items.Split(',');
            string ls_exists = ",";
            int li_pos = 0;
            string ls_pre = string.Empty;
            ContextMenuStrip = null;
            if (as_items == "null") return;
            if (this != null && is_Style == "1" && Name != "dw_treexxx" && (is_CurrentColumn.ToLower().StartsWith("compute") || is_CurrentColumn.ToLower().StartsWith("date")))
            {
                string ls_colname = is_CurrentColumn;
                SetRedrawOff();
                try
                {
                    string line_exp = Describe(ls_colname + ".Expression").ToLower().Trim();
                    if (line_exp.StartsWith("getrow("))//计算行
                    {
                        // With Shift held, the selection extends from the nearest selected
                        // row above to the current row. If no row above is selected, it extends
                        // down to the nearest selected row below.
                        if (((Control.ModifierKeys & Keys.Shift) != 0))
                        {
                            // FindRow scans from row 1, so minrow is the topmost selected row at
                            // or above the current row. With rows 2 and 4 selected and current row
                            // 6, rows 2 to 6 are selected. maxrow is searched below only when
                            // nothing at or above is selected.
                            int minrow = FindRow("isSelected()", 1, il_CurrentRow);
                            int maxrow = 0;
                            if (minrow == 0) maxrow = FindRow("isSelected()", il_CurrentRow + 1, RowCount);
                            if (minrow > 0 || maxrow > 0)
                            {
                                if (minrow > 0)
                                {
                                    for (int i = minrow; i <= il_CurrentRow; i++)
                                    {
                                        SelectRow(i, true);
                                    }
                                }
                                if (maxrow > 0)
                                {
                                    for (int i = il_CurrentRow; i <= maxrow; i++)
                                    {
                                        SelectRow(i, true);
                                    }
                                }
                            }
                            else
                            {
                                // With no selected row anywhere, the Shift click only toggles the
                                // current row, like a plain click.
                                if (IsSelected(il_CurrentRow))
                                    SelectRow(il_CurrentRow, false);
                                else
                                    SelectRow(il_CurrentRow, true);
                            }
                        }
                        else
                        {
                            if (IsSelected(il_CurrentRow))
                                SelectRow(il_CurrentRow, false);
                            else
                                SelectRow(il_CurrentRow, true);
                        }
                        // Returning here skips the menu; the finally block still restores redraw
                        // through this class's SetRedrawOn.
                        return;
                    }
                }
                catch { }
                finally { if (this != null) SetRedrawOn(); }
            }
            if (ContextMenuStrip == null)
            {
                ContextMenuStrip = new ContextMenuStrip();
            }
            else
            {
                ContextMenuStrip.Items.Clear();
            }
            // The object under the mouse is captured when the menu is built and kept on the
            // strip's Tag and on each top-level item. The click handler therefore sees what was
            // under the pointer at the right click, even if the pointer moves.
            Sybase.DataWindow.ObjectAtPointer ds = new Sybase.DataWindow.ObjectAtPointer();
            ds = ObjectUnderMouse;
            ContextMenuStrip.Tag = ds;
            // Spec rules: "-" adds a separator and is never deduplicated, a repeated name is
            // dropped, and "Parent->A&B&-" builds a submenu. "Copy,Paste,-,Export->Excel&PDF,Copy"
            // gives Copy, Paste, a separator and an Export submenu with Excel and PDF; the second
            // Copy is dropped. Top-level names are not trimmed, but submenu names are.
            foreach (string tmp in lsa_item)
            {
                if (tmp == string.Empty)
                {
                    continue;
                }
                if (tmp == "-")
                {
                    var item = new ToolStripSeparator();
                    ContextMenuStrip.Items.Add(item);
                }
                else
                {
                    if (ls_exists.IndexOf("," + tmp + ",") >= 0)
                    {
                        continue;
                    }
                    ls_exists = ls_exists + tmp + ",";
                    // "->" must follow at least one character; an entry starting with "->" becomes
                    // a plain item. The parent item has no click handler, and its sub-items carry
                    // only this control in Tag, without the pointer object.
                    if (tmp.IndexOf("->") > 0)
                    {
                        li_pos = tmp.IndexOf("->");
                        ls_pre = tmp.Substring(0, li_pos);
                        var item = new ToolStripMenuItem();
                        item.Text = ls_pre;
                        item.Tag = this;
                        string[] lsa_submenu = tmp.Substring(li_pos + 2).Split('&');
                        foreach (string submenu in lsa_submenu)
                        {
                            if (submenu.Trim() == string.Empty)
                                continue;
                            if (submenu == "-")
                            {
                                var item1 = new ToolStripSeparator();
                                item.DropDownItems.Add(item1);
                            }
                            else
                            {
                                var item1 = new ToolStripMenuItem();
                                item1.Text = submenu.Trim();
                                item1.Tag = this;
                                item1.Click += new EventHandler(OnRightMenuClicked);
                                item.DropDownItems.Add(item1);
                            }
                        }
                        ContextMenuStrip.Items.Add(item);
                    }
                    else
                    {
                        var item = new ToolStripMenuItem();
                        item.Text = tmp;
                        item.Tag = new object[] { this , ds};
                        item.Click += new EventHandler(OnRightMenuClicked);
                        ContextMenuStrip.Items.Add(item);
                    }
                }
            }
            // After being shown at the cursor, the strip is detached, so each call builds a fresh
            // menu. When the spec yields no items, the empty strip stays assigned.
            if (ContextMenuStrip.Items.Count > 0)
            {
                Point LMouseLocPt;
                LMouseLocPt = Cursor.Position;
                this.ContextMenuStrip.Show(LMouseLocPt);
                ContextMenuStrip = null;
            }
           
        }


        #endregion
        #region ========重载config属性,从实例信息中获取===========
        /// <summary>
        /// Assigning null reloads the configuration through LoadConfig(null), stamps ConfigTime,
        /// and copies __config into __iConfig only the first time a load leaves __config non-null.
        /// Assigning a list replaces __config directly and leaves __iConfig and ConfigTime
        /// unchanged.
        /// </summary>
        public List<xdic> config
        {
            get
            {
                return this.__config;
            }

            set
            {
                if (value == null)
                {
                    LoadConfig(null);
                    if (this.__iConfig == null && this.__config != null)
                        this.__iConfig = this.__config;
                    this.ConfigTime = DateTime.Now;
                }
                else
                   this.__config = value;
            }
        }
        #endregion "重载config属性,从实例信息中获取"
        }
}
