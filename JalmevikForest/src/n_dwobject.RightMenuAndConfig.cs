/*
 * Implements the context-menu actions of a DataWindow control and builds a per-object layout
 * configuration from the DataWindow's own Describe output. OnRightMenuClicked takes a caption,
 * either from a clicked menu item or passed in as a string. It either hands the caption to the
 * hosting form's public RightMenuClicked method through reflection, or it runs copy, sort, row
 * selection, insert or check-all itself; after a sort it draws an arrow bitmap on the column title
 * and can tell the form that focus moved to row 1. The row-focus and horizontal-scroll overrides
 * keep il_CurrentRow and il_postion current, and the menu actions read il_CurrentRow. LoadConfig
 * walks ObjectList, asks Describe for each object's type, band, geometry and column attributes,
 * and collects them as xdic entries sorted in layout order. SetColumn and SetDataWindowData are
 * guarded wrappers that move focus only to tabbable columns and write text into a cell according
 * to its column type.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Drawing.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Jalmevik;
using Sybase.DataWindow;
using g;
namespace Jalmevik.Forest
{
    public partial class n_dwobject : DataWindowControl   
    {
        /// <summary>
        /// Runs the action named by the menu caption and, on most paths, raises RightMenuClick at
        /// the end; captions listed in OutOfRightMenu and captions with no built-in action go to
        /// the hosting form instead.
        /// </summary>
        public virtual void OnRightMenuClicked(object sender, EventArgs e)
        {
            // Several of these locals are reused with different meanings across cases: ls_type
            // holds an object type or a checkbox value, and ls_format holds a display format or a
            // protect expression.
            string ls_type = string.Empty;
            string ls_caption = string.Empty;
            string ls_acolumn = string.Empty;
            string ls_order_picture = string.Empty;
            string ls_column_type = string.Empty;
            string ls_sort_Exp = string.Empty;
            string ls_value = string.Empty;
            string ls_format = string.Empty;
            int li_result = 0;
            string ls_currentCol = string.Empty;
            string ls_title_object = string.Empty;
            int li_value = 0;
            int j = 0;
            int li_new_row = 0;
            string ls_SetValue = string.Empty;

            var obj = this.Parent; //obj是form中当前dw的parent容器
            // Two kinds of sender are accepted: a ToolStripMenuItem, whose text is the caption and
            // which also picks up the focused column, and a plain string used directly as the
            // caption, so code can trigger a menu action without a menu; with a string sender
            // ls_currentCol stays empty.
            if (sender is ToolStripMenuItem)
            {
                ls_caption = (sender as ToolStripMenuItem).Text;
                ls_currentCol = is_CurrentColumn;
                if (ls_caption == "升序" || ls_caption == "降序")
                {
                    // Sorting needs a column, so without a focused column the sort captions do
                    // nothing at all, not even raising RightMenuClick.
                    if (ls_currentCol == string.Empty) return;
                }
            }
            else if (sender is string)
            {
                ls_caption = (sender as string);
            }
            // OutOfRightMenu lists the captions the host form handles itself: "*" or "%" means all
            // of them, otherwise it is read as a comma list, and both sides are wrapped in commas
            // so only a whole entry matches; for example ",复制,插入," contains ",插入," but does not
            // match a caption that is only part of an entry.
            if (OutOfRightMenu == "*" || OutOfRightMenu == "%" || ("," + OutOfRightMenu + ",").IndexOf("," + ls_caption + ",") >= 0)
            {
                // Walks up the parent chain to the first Form, stopping at the topmost container
                // when there is no Form; the same walk is repeated for the default case and after
                // sorting.
                while (obj != null)
                {
                    if (obj is Form)
                        break;
                    else if (obj.Parent == null)
                        break;
                    else
                        obj = obj.Parent;
                }
                List<object> ls = new List<object>(); ;
                ls.Add(ls_caption);
                ls.Add(null);
                // The form does not have to define this method; it is looked up by name at run
                // time and skipped when absent.
                MethodInfo methodInfo = obj.GetType().GetMethod("RightMenuClicked");
                if (methodInfo != null)
                {
                    // The caption travels through Tag because the call passes only this control
                    // and a null argument; the method returns here in every case, so delegated
                    // captions skip the built-in actions, the sort arrow and RightMenuClick.
                    Tag = ls_caption;
                    methodInfo.Invoke(obj, new object[] { this,null});
                }
                return;
            }
            // CurrentObject is the object under the pointer, which can be a text label or a
            // compute rather than a column, while is_CurrentColumn is the focused column.
            ls_acolumn = CurrentObject;
            switch (ls_caption)
            {
                case "复制":
                    if (ls_acolumn != string.Empty)
                    {
                        ls_SetValue = null;
                        // In the detail band the value at the current row and clicked column is
                        // read with the getter that matches the column type and turned into text.
                        if (CurrentBand == BandType.Detail)
                        {
                            ls_currentCol = CurrentObject;
                            li_new_row = il_CurrentRow;
                            try
                            {
                                this.SetRedrawOff();
                                try
                                {
                                    try
                                    {
                                        ls_column_type = this.Describe(ls_currentCol + ".coltype");
                                    }
                                    catch
                                    {
                                        throw;
                                    }
                                    // Describe reports sized types such as "char(20)" or
                                    // "decimal(2)"; cutting at the parenthesis leaves "char" or
                                    // "decimal" for the switch. Unlike the sort cases, the type is
                                    // not lowercased here.
                                    if (ls_column_type.IndexOf("(") > 0) ls_column_type = ls_column_type.Substring(0, ls_column_type.IndexOf("("));
                                    switch (ls_column_type)
                                    {
                                        case "date":
                                            // A null value is copied as the word null for every
                                            // type except char, where a null becomes an empty
                                            // string.
                                            ls_SetValue = this.IsItemNull(li_new_row, ls_currentCol, DataBuffer.Primary, false) ? "null" : this.GetItemDate(li_new_row, ls_currentCol, DataBuffer.Primary, false).ToString("yyyy-MM-dd");
                                            break;
                                        case "datetime":
                                            // ls_format is still empty at this point, so this
                                            // switch takes its default branch and datetimes are
                                            // copied as yyyy-MM-dd HH:mm:ss.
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
                                                default:
                                                    ls_format = "yyyy-MM-dd HH:mm:ss";
                                                    break;
                                            }
                                            ls_SetValue = this.IsItemNull(li_new_row, ls_currentCol, DataBuffer.Primary, false) ? "null" : this.GetItemDateTime(li_new_row, ls_currentCol, DataBuffer.Primary, false).ToString(ls_format);
                                            break;
                                        case "long":
                                            // Format "0" prints a whole number without group
                                            // separators, so 1234 is copied as 1234.
                                            ls_SetValue = this.IsItemNull(li_new_row, ls_currentCol, DataBuffer.Primary, false) ? "null" : this.GetItemDecimal(li_new_row, ls_currentCol, DataBuffer.Primary, false).ToString("0");
                                            break;
                                        case "decimal":
                                            // With an empty format string ToString gives the
                                            // number's general text, so 12.5 is copied as 12.5.
                                            ls_SetValue = this.IsItemNull(li_new_row, ls_currentCol, DataBuffer.Primary, false) ? "null" : this.GetItemDouble(li_new_row, ls_currentCol, DataBuffer.Primary, false).ToString(ls_format);
                                            break;
                                        case "double":
                                            ls_SetValue = this.IsItemNull(li_new_row, ls_currentCol, DataBuffer.Primary, false) ? "null" : this.GetItemDecimal(li_new_row, ls_currentCol, DataBuffer.Primary, false).ToString(ls_format);
                                            break;
                                        case "char":
                                            ls_SetValue = this.IsItemNull(li_new_row, ls_currentCol, DataBuffer.Primary, false) ? string.Empty : this.GetItemString(li_new_row, ls_currentCol, DataBuffer.Primary, false);
                                            break;
                                        default:
                                            ls_SetValue = this.IsItemNull(li_new_row, ls_currentCol, DataBuffer.Primary, false) ? "null" : this.GetItemString(li_new_row, ls_currentCol, DataBuffer.Primary, false);
                                            break;
                                    }
                                }
                                catch
                                {
                                    // When the object cannot be read as a column value, for
                                    // example a text label in the detail band, its displayed text
                                    // is copied instead; if that also fails, redraw and focus are
                                    // restored and nothing is copied.
                                    try
                                    {
                                        ls_SetValue = this.Describe(ls_acolumn + ".text");
                                    }
                                    catch
                                    {
                                        SetRedrawOn();
                                        this.Focus();
                                        return;
                                    }
                                }
                                // The clipboard is written only when a value was produced, so a
                                // failed read leaves the previous clipboard content in place.
                                if (ls_SetValue != null)
                                {
                                    Clipboard.SetData(DataFormats.Text, ls_SetValue);
                                }
                            }
                            catch
                            {
                            }
                            finally
                            {
                                // Redraw and focus are restored here whether the copy succeeded or
                                // threw.
                                SetRedrawOn();
                                this.Focus();
                            }
                        }
                        else if ((CurrentBand == BandType.Header || CurrentBand == BandType.Footer) && DataWindowObjectExists(ls_acolumn) )
                        {
                            try
                            {
                                SetRedrawOff();
                                ls_SetValue = this.Describe(ls_acolumn + ".text");
                                if (ls_SetValue != null)
                                {
                                    Clipboard.SetData(DataFormats.Text, ls_SetValue);
                                }
                            }
                            catch
                            {
                                this.Focus();
                                return;
                            }
                            finally
                            {
                                SetRedrawOn();
                            }

                        }
                        else
                        {
                            // For any other band the focused column is preferred over the object
                            // under the pointer.
                            if (is_CurrentColumn != string.Empty)
                                ls_currentCol = is_CurrentColumn;
                            else
                                ls_currentCol = ls_acolumn;
                            try
                            {
                                SetRedrawOff();
                                if (DataWindowColumnExists(ls_currentCol))
                                {
                                    // A known column is read only when there is a current row;
                                    // with il_CurrentRow at 0 nothing is copied.
                                    if (il_CurrentRow > 0)
                                        ls_SetValue = this.DataWindowGetData(il_CurrentRow, ls_currentCol, DataBuffer.Primary, "yes");
                                }
                                else
                                {
                                    // For a name that is not a column, reading data is still tried
                                    // first, and the object's text is used when that throws.
                                    try
                                    {
                                        ls_SetValue = this.DataWindowGetData(il_CurrentRow, ls_currentCol, DataBuffer.Primary, "yes");
                                    }
                                    catch
                                    {
                                        try
                                        {
                                            ls_SetValue = this.Describe(ls_acolumn + ".text");
                                        }
                                        catch
                                        {
                                            SetRedrawOn();
                                            this.Focus();
                                            return;
                                        }
                                    }
                                }
                                if (ls_SetValue != null)
                                {
                                    Clipboard.SetData(DataFormats.Text, ls_SetValue);
                                }
                            }
                            catch
                            {
                            }
                            finally
                            {
                                SetRedrawOn();
                                this.Focus();
                            }
                        }
                    }
                    break;
                case "升序":
                    try
                    {
                        // Removes the arrow bitmap left by the previous sort; when no such object
                        // exists the call throws, which is ignored.
                        this.Modify("destroy p_sort_picture");
                    }
                    catch
                    {
                    }
                    ls_order_picture = "orderup.BMP";
                    // Only real columns get a null-safe sort expression built from their type; any
                    // other object sorts on its name as given.
                    ls_type = this.Describe(ls_currentCol + ".type");
                    if (ls_type.ToLower() == "column")
                    {
                        ls_column_type = this.Describe(ls_currentCol + ".coltype").ToLower();
                        if (ls_column_type.IndexOf("(") > 0) ls_column_type = ls_column_type.Substring(0, ls_column_type.IndexOf("("));
                        switch (ls_column_type)
                        {
                            case "date":
                                // Nulls are replaced by a fixed low value so they sort together:
                                // 2000-01-01 for dates and datetimes, 0 for numbers and an empty
                                // string for chars. For a decimal column amount this builds
                                // "if(isnull(amount),0,amount) A".
                                ls_sort_Exp = string.Format("if(isnull({0}),date('2000-01-01'),{0}) A", ls_currentCol);
                                break;
                            case "long":
                            case "number":
                            case "double":
                            case "int":
                            case "decimal":
                                ls_sort_Exp = string.Format("if(isnull({0}),0,{0}) A", ls_currentCol);
                                break;
                            case "char":
                                ls_sort_Exp = string.Format("if(isnull({0}),'',{0}) A", ls_currentCol);
                                break;
                            case "datetime":
                                ls_sort_Exp = string.Format("if(isnull({0}),datetime('2000-01-01'),{0}) A", ls_currentCol);
                                break;
                            default:
                                ls_sort_Exp = ls_currentCol + " A";
                                break;
                        }
                    }
                    else
                    {
                        ls_sort_Exp = ls_currentCol + " A";
                    }
                    try
                    {
                        // If SetSort rejects the expression, the same text is written to
                        // DataWindow.Table.Sort through Modify; failures of both are ignored.
                        this.SetSort(ls_sort_Exp);
                    }
                    catch
                    {
                        try
                        {
                            this.Modify("DataWindow.Table.Sort='" + ls_sort_Exp + "'");
                        }
                        catch
                        {
                        }

                    }
                    try
                    {
                        // iSort keeps the last sort expression and is set before Sort runs, so it
                        // changes even when sorting then throws.
                        iSort = ls_sort_Exp;
                        this.Sort();
                    }
                    catch
                    {
                    }
                    break;
                // Same steps as the ascending case, with direction D and the down-arrow bitmap.
                case "降序":
                    try
                    {
                        this.Modify("destroy p_sort_picture");
                    }
                    catch
                    {
                    }
                    ls_order_picture = "orderdown.BMP";
                    ls_type = this.Describe(ls_currentCol + ".type");
                    if (ls_type.ToLower() == "column")
                    {
                        ls_column_type = this.Describe(ls_currentCol + ".coltype").ToLower();
                        if (ls_column_type.IndexOf("(") > 0) ls_column_type = ls_column_type.Substring(0, ls_column_type.IndexOf("("));
                        switch (ls_column_type)
                        {
                            case "date":
                                ls_sort_Exp = string.Format("if(isnull({0}),date('2000-01-01'),{0}) D", ls_currentCol);
                                break;
                            case "long":
                            case "number":
                            case "double":
                            case "int":
                            case "decimal":
                                ls_sort_Exp = string.Format("if(isnull({0}),0,{0}) D", ls_currentCol);
                                break;
                            case "char":
                                ls_sort_Exp = string.Format("if(isnull({0}),'',{0}) D", ls_currentCol);
                                break;
                            case "datetime":
                                ls_sort_Exp = string.Format("if(isnull({0}),datetime('2000-01-01'),{0}) D", ls_currentCol);
                                break;
                            default:
                                ls_sort_Exp = ls_currentCol + " D";
                                break;
                        }
                    }
                    else
                    {
                        ls_sort_Exp = ls_currentCol + " D";
                    }
                    try
                    {
                        this.SetSort(ls_sort_Exp);
                    }
                    catch
                    {
                        try
                        {
                            this.Modify("DataWindow.Table.Sort='" + ls_sort_Exp + "'");
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        iSort = ls_sort_Exp;
                        this.Sort();
                    }
                    catch
                    {
                    }
                    break;
                case "选中":
                case "选择":
                    // Row selection from the menu works only for style "1"; other styles ignore
                    // these captions.
                    if (is_Style == "1")
                    {
                        // FindRow returns the first selected row, or 0 when no row is selected.
                        li_result = this.FindRow("isSelected()", 1, this.RowCount);
                        if (li_result == il_CurrentRow)
                        {
                            // When the first selected row is the current row, only that row is
                            // deselected, even with Shift held, and other selected rows stay
                            // selected.
                            this.SelectRow(li_result, false);
                        }
                        else
                        {
                            // With Shift held, every row between the first selected row and the
                            // current row is selected, in whichever order the two rows come; with
                            // none selected yet, only the current row.
                            if ((ModifierKeys & Keys.Shift) != 0)
                            {
                                // Example: first selected row 7 and current row 3 select rows 3 to
                                // 7; first selected row 2 and current row 5 select rows 2 to 5.
                                int minLi_result = li_result > 0 && li_result < il_CurrentRow ? li_result : il_CurrentRow;
                                int maxLi_result = li_result > il_CurrentRow ? li_result : il_CurrentRow;
                                for (j = minLi_result; j <= maxLi_result; j++)
                                {
                                    this.SelectRow(j, true);
                                }
                            }
                            else
                            {
                                // Without Shift the current row's selection is toggled, but only
                                // when the row lies within 1..RowCount.
                                if (il_CurrentRow > 0 && il_CurrentRow <= this.RowCount)
                                    this.SelectRow(il_CurrentRow, !this.IsSelected(il_CurrentRow));
                            }
                        }
                    }
                    break;
                case "插入":
                    // When IsValid is false the method returns at once, and RightMenuClick is not
                    // raised.
                    if (IsValid)
                    {
                        // Redraw stays off during the insert and the tick update, so the control
                        // repaints once.
                        this.SetRedrawOff();
                        li_result = this.InsertRow(il_CurrentRow);
                        if (this.DataWindowColumnExists("tick")) 
                        {
                            // After the insert, the row that was pushed down follows the new row.
                            // The new row gets that row's tick minus 1, and only when the
                            // result is positive. For example, tick 5 gives the new row 4, while
                            // tick 1 or null leaves it unset.
                            li_value = this.IsItemNull(li_result + 1, "tick") ? 0 : this.GetItemInt32(li_result + 1, "tick") - 1;
                            if (li_value > 0) this.SetItemDouble(li_result, "tick", li_value);
                        }
                        this.SetRedrawOn();
                    }
                    else
                        return;
                    break;
                case "全选":
                case "全部选中":
                case "全否":
                case "全部取消":
                    // These captions set a checkbox column to its on or off value in every row.
                    // Nothing happens without a valid control, and a read-only control goes
                    // straight to the RightMenuClick event.
                    if (!IsValid) return;
                    if (ReadOnly == "yes") break;
                    ls_currentCol = is_CurrentColumn;
                    if (ls_currentCol != string.Empty)
                    {
                        // ls_type holds the checkbox's on value for the select-all captions and
                        // its off value for the clear captions, and that value is written into
                        // each row.
                        ls_type = this.Describe(ls_currentCol + ".checkbox." + ((ls_caption == "全选" || ls_caption == "全部选中") ? "on" : "off"));
                        ls_column_type = this.Describe(ls_currentCol + ".coltype");
                        if (ls_column_type.IndexOf("(") > 0) ls_column_type = ls_column_type.Substring(0, ls_column_type.IndexOf("("));
                        try
                        {
                            // ls_format is reused for the column's protect expression. The
                            // Describe result loses three leading characters and one trailing
                            // character, and a result of 7 characters or fewer counts as no
                            // expression; for a 10-character result Substring(3, 6) keeps the
                            // middle six.
                            ls_format = this.Describe(ls_currentCol + ".protect");
                            if (ls_format.Length > 7)
                                ls_format = ls_format.Substring(3,ls_format.Length-4);
                            else
                                ls_format = "";
                        }
                        catch{}
                        SetRedrawOff();
                        for (j = 1; j <= this.RowCount; j++)
                        {
                            // A row whose protect expression evaluates to "1" is left unchanged;
                            // an evaluation error leaves that row to be set as usual.
                            if (ls_format.Length>3)
                                {
                                    try
                                    {
                                        
                                        ls_value = GetExpression(ls_format,j);
                                        if (ls_value == "1")
                                            continue;
                                    }
                                    catch {}
                                }

                            // Only string and numeric column types are written. For numbers the
                            // on/off value is parsed as a double, so an on value of "1" stores
                            // 1.0. Other types, such as dates, are left unchanged in every row.
                            switch (ls_column_type)
                            {
                                case "char":
                                case "string":
                                    this.SetItemString(j, ls_currentCol, ls_type);
                                    break;
                                case "long":
                                case "number":
                                case "int":
                                case "decimal":
                                case "double":
                                    this.SetItemDouble(j, ls_currentCol, Double.Parse(ls_type));
                                    break;
                                    
                            }
                        }
                        SetRedrawOn();
                    }
                    break;
                default:
                    // Captions with no built-in action are forwarded to the form's
                    // RightMenuClicked with the original sender and arguments; a missing method or
                    // any exception it throws is ignored.
                    while (obj!=null)
                    {
                        if (obj is Form)
                            break;
                        else if (obj.Parent == null)
                            break;
                        else
                            obj = obj.Parent;
                    }
                    try
                    {
                        MethodInfo methodInfo = obj.GetType().GetMethod("RightMenuClicked");
                        if (methodInfo != null)
                            methodInfo.Invoke(obj, new object[] { sender, e });
                    }
                    catch{}
                    break;

            }
            // Only the two sort cases set ls_order_picture, so the arrow is drawn only after
            // sorting.
            if (ls_order_picture != string.Empty)
            {
                int iposx = 0;
                int iposy = 0;
                ls_title_object = this.GetTitleColumn(ls_currentCol);
                try
                {
                    this.SetRedrawOff();
                    if (ls_title_object == string.Empty)
                    {
                        // Without a title object the arrow goes in the header over the column
                        // itself: x = X + Width - 50 and y = header height - Height + (Height -
                        // 34) / 2. For X 100, Width 300, header height 80 and Height 60 this gives
                        // x 350 and y 33.
                        iposx = int.Parse(this.Describe(ls_currentCol + ".X"))+(int.Parse(this.Describe(ls_currentCol + ".Width"))-50);
                        iposy = int.Parse(this.Describe("DataWindow.Header.Height"))-int.Parse(this.Describe(ls_currentCol + ".Height"))+(int.Parse(this.Describe(ls_currentCol + ".Height"))-34)/2;
                    }
                    else
                    {
                        // A title object not found in ObjectList ends the method here; the finally
                        // block still restores redraw, but RightMenuClick is not raised.
                        if (ObjectList.IndexOf("," + ls_title_object + ",") < 0 && ObjectList.IndexOf ( ls_title_object) < 0) return;
                        // With a title object the arrow sits 50 units in from the title's right
                        // edge and is centred vertically on the title, using its own Y.
                        iposx = int.Parse(this.Describe(ls_title_object + ".X"))+(int.Parse(this.Describe(ls_title_object + ".Width"))-50);
                        iposy = int.Parse(this.Describe(ls_title_object + ".Y"))+(int.Parse(this.Describe(ls_title_object + ".Height"))-34)/2;
                    }
                    // The bitmap is 51 by 33 in the foreground layer and is named p_sort_picture,
                    // the name the next sort destroys first.
                    string  sitem = "create bitmap(band=foreground filename='" + ls_order_picture + "' x='" + iposx.ToString()
                               + "' y='" + iposy.ToString()
                               + "' height='33' width='51' border='0' name=p_sort_picture visible='1')";
                    this.Modify(sitem);

                    try
                    {
                        while (obj != null)
                        {
                            if (obj is Form)
                                break;
                            else if (obj.Parent == null)
                                break;
                            else
                                obj = obj.Parent;
                        }
                        // If the form defines dw_tree_RowFocusChanged and there are rows, the
                        // control scrolls to row 1, makes it current and calls that method as if
                        // focus had moved there, since sorting changes which record row 1 holds.
                        MethodInfo methodInfo = obj.GetType().GetMethod("dw_tree_RowFocusChanged");
                        if (methodInfo != null && this.RowCount>0)
                        {
                            this.ScrollToRow(1);
                            this.il_CurrentRow = 1;
                            methodInfo.Invoke(obj, new object[] { this, new RowFocusChangedEventArgs(il_CurrentRow)});
                        }
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
                finally
                {
                    this.SetRedrawOn();
                }
            }
            // RightMenuClick is raised last, after the built-in action, with the original sender
            // and arguments.
            RightMenuClick?.Invoke(sender, e);
        }

        /// <summary>
        /// Keeps il_CurrentRow on the last real row when the event reports row 0 or less, for
        /// example when no row has focus; the menu actions read this value.
        /// </summary>
        protected override void OnRowFocusChanged(RowFocusChangedEventArgs e)
        {
            base.OnRowFocusChanged(e);
            il_CurrentRow = e.RowNumber > 0 ? e.RowNumber : il_CurrentRow;
        }
        /// <summary>
        /// Stores the horizontal scroll position in il_postion for other members to read.
        /// </summary>
        protected override void OnScrollHorizontal(ScrollHorizontalEventArgs e)
        {
            base.OnScrollHorizontal(e);
            il_postion = e.ScrollPosition;
            
        }
 
        /// <summary>
        /// Builds one xdic per DataWindow object from Describe results. objname is a
        /// comma-separated list: null or "ALL" rebuilds the whole list from ObjectList, while any
        /// other value refreshes only the named objects in the existing list.
        /// </summary>
        public virtual System.Collections.Generic.List<g.xdic> LoadConfig(string objname = "ALL")
        {
            string ValueReturn = string.Empty;
            string type = string.Empty;
            string Band = string.Empty;
            string is_all = string.Empty;

            // A full rebuild first clears the double-underscore fields so their values are
            // gathered again; ObjectList is then read after its own field has been cleared.
            if (objname == null || objname == "ALL")
            {
                this.__is_querystring = null;
                this.__ObjectList = null;
                this.__UpdateStatus = null;
                this.__UpdateTable = null;
                this.__is_style = null;
                this.__is_QueryType = null;
                this.__dwColumn = null;
                this.__producer = null;
                this.__ColumnObjectList = null;
                this.__ColumnObjectList = null;
                this.__is_KeyColumn = null;
                this.__FirstColumn = null;
                this.__LastColumn = null;

                objname = this.ObjectList;
                is_all = "ALL";
            }

            this.__dwColumn = null; //__dwColumn 在构建配置时需要设NULL
            
            if (objname != null)
            {
                // Only a full rebuild starts a new list; a partial call edits the current __config
                // in place.
                if (is_all == "ALL")
                    this.__config = new List<xdic>();

                // ObjectList is wrapped in commas, so splitting it yields empty entries at the
                // ends, and these are skipped.
                string[] aColumns = objname.Split(',');
                foreach (string aColumn in aColumns)
                {
                    if (aColumn==string.Empty)
                        continue; 
                    // In partial mode, names not yet in ObjectList are appended in the same ,name,
                    // form, compared without regard to case.
                    if (is_all != "ALL" && ObjectList.ToLower().IndexOf("," + aColumn.ToLower() + ",")<0)
                        ObjectList = ObjectList + "," + aColumn + ",";

                    xdic dic = new xdic();
                    // Names that Describe cannot resolve are skipped entirely, a band of "?" is
                    // taken as detail, and lines and rectangles never get an entry.
                    try
                    {
                        type = Describe(aColumn + ".type").ToLower();
                        Band = Describe(aColumn + ".band").ToLower();
                    }
                    catch
                    {
                        continue;
                    }
                    if (Band == "?")
                        Band = "detail";
                    if (type == "line" || type == "rectangle")
                    {
                        continue;
                    }
                    // name and columnname hold the same value; several attributes below are also
                    // stored under two or three keys, so readers can use either spelling.
                    dic["name"] = aColumn;
                    dic["columnname"] = aColumn;
                    dic["type"] = type;
                    dic["band"] = Band;

                    ValueReturn = Describe(aColumn + ".visible").ToLower();
                    // A plain 1 counts as visible, and so does an expression that starts with a
                    // quoted 1; anything else, including "?", gives 0.
                    ValueReturn = (ValueReturn == "1" || ValueReturn.StartsWith("\"1") || ValueReturn.StartsWith("'1"))
                        ? "1" : "0";
                    dic["visible"] = ValueReturn == "1" ? 1 : 0;

                    try
                    {
                        ValueReturn = Describe(aColumn + ".alignment");
                        dic["alignment"] = ValueReturn;
                    }
                    catch
                    {
                    }
        

                    // The title is the text of a matching name_t object when ObjectList holds one,
                    // otherwise the name itself; for a column qty with a qty_t label, the title is
                    // the text of qty_t.
                    try
                    {
                        ValueReturn = aColumn + "_t";
                        if (ObjectList.IndexOf("," + ValueReturn + ",") >= 0)
                        {
                            ValueReturn = Describe(aColumn + "_t.text");
                        }
                        else
                        {
                            ValueReturn = aColumn;
                        }
                    }
                    catch
                    {
                        ValueReturn = aColumn;
                    }

                    dic["coltitle"] = ValueReturn;
                    //计算某一个column所在位置，dw没有Left属性
                    try
                    {
                        // x is stored only when it is numeric, and y, width and height only when
                        // they are neither "?" nor empty; a failed parse leaves that key out.
                        ValueReturn = Describe(aColumn + ".x");
                        if (ValueReturn.IsNumber())
                        {
                            dic["colx"] = double.Parse(ValueReturn);
                            dic["x"] = double.Parse(ValueReturn);
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        ValueReturn = Describe(aColumn + ".y");
                        if ( ValueReturn != "?" && ValueReturn != string.Empty)
                        {
                            dic["coly"] = double.Parse(ValueReturn);
                            dic["y"] = double.Parse(ValueReturn);
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        ValueReturn = Describe(aColumn + ".width");
                        if (ValueReturn != "?" && ValueReturn != string.Empty)
                        {
                            dic["dw_width"] = double.Parse(ValueReturn);
                            dic["width"] = double.Parse(ValueReturn);
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        ValueReturn = Describe(aColumn + ".height");
                        if (ValueReturn != "?" && ValueReturn != string.Empty)
                        {
                            dic["dw_height"] = double.Parse(ValueReturn);
                            dic["height"] = double.Parse(ValueReturn);
                         }
                    }
                    catch
                    {
                    }
                    try
                    {
                        ValueReturn = Describe(aColumn + ".tag");
                        if (ValueReturn != "?" && ValueReturn != string.Empty)
                            dic["tag"] = ValueReturn;
                    }
                    catch
                    {
                    }
                    // Column-only attributes follow: the type with its size cut off, and key,
                    // identity and update normalized to "yes" or "no".
                    if (type == "column")
                    {
                        ValueReturn = string.Empty;
                        try
                        {
                            ValueReturn = Describe(aColumn + ".coltype");
                            if (ValueReturn.IndexOf("(") > 0)
                                ValueReturn = ValueReturn.Substring(0, ValueReturn.IndexOf("("));

                        }
                        catch
                        {
                        }

                        dic["ColumnType"] = ValueReturn;
                        dic["coltype"] = ValueReturn;
                        dic["DataType"] = ValueReturn;
                                               
                        try
                        {
                            ValueReturn = Describe(aColumn + ".key").ToLower();
                            dic["KeyColumn"] = ValueReturn == "yes" ? "yes" : "no";
                        }
                        catch
                        {
                        }

                        try
                        {
                            ValueReturn = Describe(aColumn + ".identity").ToLower();
                            dic["identity"] = ValueReturn == "yes" ? "yes" : "no";
                        }
                        catch
                        {
                        }
                        try
                        {
                            ValueReturn = Describe(aColumn + ".update").ToLower();
                            dic["updateenabled"] = ValueReturn == "yes" ? "yes" : "no";
                            dic["update"] = ValueReturn == "yes" ? "yes" : "no";

                        }
                        catch
                        {
                        }


                        try
                        {
                            ValueReturn = Describe(aColumn + ".tabsequence");
                            if (ValueReturn != "?" && ValueReturn != string.Empty)
                                dic["tabsequence"] = double.Parse(ValueReturn);
                        }
                        catch
                        {
                        }
                        // A drop-down is recorded only when its name is longer than two characters
                        // after trimming, and the name is kept only when it is longer than three.
                        // autoretreive is stored only when yes, and a drop-down without a vertical
                        // scroll bar is modified to get one, so loading changes the control.
                        try
                        {
                            ValueReturn = Describe(aColumn + ".DDDW.name").ToLower();
                            if (ValueReturn.Trim().Length > 2)
                            {
                                dic["d_dddw_name"] = (ValueReturn.Length > 3) ? ValueReturn : "";
                                ValueReturn = Describe(aColumn + ".DDDW.AutoRetrieve").ToLower();
                                if (ValueReturn.ToLower() == "yes" )
                                    dic["autoretreive"] = ValueReturn;
                                ValueReturn = Describe(aColumn + ".dddw.vscrollbar").ToLower();
                                if (ValueReturn != "yes" )
                                    Modify(aColumn + ".dddw.vscrollbar=yes");

                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            // A format of [general] is stored as an empty string, so readers treat
                            // it as no explicit format.
                            ValueReturn = Describe(aColumn + ".format").ToLower();
                            switch (ValueReturn)
                            {
                                case "[general]":
                                    ValueReturn = string.Empty;
                                    break;
                            }
                            dic["format"] = ValueReturn;
                        }
                        catch
                        {
                        }
                        


                    }
                    else
                    {
                        try
                        {
                            // A computed field with an expression longer than two characters is
                            // stored with that expression and gets tab sequence 3800. One whose
                            // expression starts with getrow( is treated as a row-number column,
                            // titled 序号 and given tab sequence 1, which overrides the 3800 set
                            // just before.
                            if (type == "compute")
                            {
                                ValueReturn = Describe(aColumn + ".expression");
                                if (ValueReturn.Length > 2)
                                {
                                    dic["expression"] = ValueReturn;
                                    try
                                    {
                                        this.Modify( aColumn + ".tabsequence=3800" );
                                    }
                                    catch { }

                                }
                                if (ValueReturn.ToLower().StartsWith("getrow("))
                                {
                                    dic["coltitle"] = "序号";
                                    try
                                    {
                                        this.Modify(aColumn + ".tabsequence=1");
                                    }
                                    catch { }
                                }


                            }
                        }
                        catch {}
                    }
                    try
                    {
                        // Text objects keep their text in lowercase.
                        if (type == "text")
                        {
                            ValueReturn = Describe(aColumn + ".text").ToLower();
                            dic["text"] = ValueReturn;
                        }
                    }
                    catch
                    {
                    }

                    // In partial mode, older entries with the same name are removed before the new
                    // one is added, so each name appears once; the sort below then decides the new
                    // entry's position.
                    if (is_all != "ALL")
                    {
                        List<xdic> xdics = __config.FindAll(row => row.GetString("name") == aColumn);
                        foreach (xdic xdic in xdics)
                        {
                            __config.Remove(xdic);
                        }
                    }
                    __config.Add(dic);
                }
                // Style "1" orders entries by x and then y, column by column; every other style
                // orders them by y and then x, row by row. For entries at (x 10, y 50) and (x 200,
                // y 10), style "1" puts the first one first and other styles put the second one
                // first.
                if (is_Style == "1")
                {
                    this.__config.Sort((row1, row2) =>
                    {
                        int x = row1.GetInt32("x").CompareTo(row2.GetInt32("x"));
                        if (x != 0)
                            return x;
                        else
                            return row1.GetInt32("y").CompareTo(row2.GetInt32("y"));
                    }
                    );
                }
                else
                {
                    this.__config.Sort((row1, row2) =>
                    {
                        int y = row1.GetInt32("y").CompareTo(row2.GetInt32("y"));
                        if (y != 0)
                            return y;
                        else
                            return row1.GetInt32("x").CompareTo(row2.GetInt32("x"));

                    }
                    );
                }

            }
            // The method returns the config property, not __config directly.
            return config; 
        }

        /// <summary>
        /// Moves focus to a column only when it exists and its tab sequence is a number from 1 to
        /// 9998. A tab sequence of 0, a non-numeric result or a missing column leaves focus and
        /// is_CurrentColumn unchanged, and any exception is swallowed.
        /// </summary>
        public void SetColumn( string ColumnName )
        {
            string is_tag = string.Empty;
            int ll_tag = 0;

            try
            {
                if (this.DataWindowColumnExists(ColumnName))
                {

                    try
                    {
                        is_tag = this.Describe(ColumnName + ".tabsequence");
                    }
                    catch
                    {
                    }
                    if (is_tag.IsNumber())
                    {
                        ll_tag = int.Parse(is_tag);
                        if (ll_tag > 0 && ll_tag < 9999)
                        {
                            base.SetColumn(ColumnName);
                            // is_CurrentColumn is updated only after the base call succeeds, so it
                            // follows columns focused through this method; the menu's sort and
                            // copy actions read it.
                            is_CurrentColumn = ColumnName;
                        }
                    }
                }
            }
            catch {}

        }
        /// <summary>
        /// Writes text into a cell with the setter that matches the column type: dates and
        /// datetimes through DateTime.Parse, numeric types through double.Parse, and everything
        /// else as a string. For a column typed decimal(2), the type becomes decimal and "12.5" is
        /// stored as 12.5.
        /// </summary>
        public void SetDataWindowData(int li_current_row, string colname, string as_data)
        {

            string dataValue = string.Empty;
            string coltype = string.Empty;

            colname = colname.Trim();
            // An unknown column name is ignored without error.
            if (!this.DataWindowColumnExists(colname))
                return;

            try
            {
                dataValue = this.Describe(colname + ".coltype");
            }
            catch (Exception ex)
            {
                // A Describe failure is rethrown as a new Exception that carries only the message.
                throw new Exception(ex.Message);
            }
            if (dataValue.IndexOf("(") > 0)
                dataValue = dataValue.Substring(0, dataValue.IndexOf("("));

            coltype = string.Empty;

            switch (dataValue)
            {
                case "date":
                case "datetime":
                    // Parsing uses the current culture; text that does not parse throws a
                    // FormatException to the caller, and nothing is written.
                    this.SetItemDateTime(li_current_row, colname, DateTime.Parse(as_data));
                    break;
                case "decimal":
                case "int":
                case "double":
                case "long":
                case "number":
                    this.SetItemDouble(li_current_row, colname, double.Parse(as_data));
                    break;
                default:
                    this.SetItemString(li_current_row, colname, as_data);
                    break;
            }

        }
    }
}
