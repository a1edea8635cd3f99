/*
 * Extends a Sybase DataWindow control with lazily computed descriptions of the loaded DataWindow
 * and with grid editing behavior. Most properties fill a private backing field on first read, from
 * the config list of xdic rows or from Describe calls, and their setters can replace or clear that
 * cached value. OnDataWindowCreated clears config and __iConfig after an object loads, then
 * applies row selection, row colors and sorting when is_Style reads "1". Edit, focus and item
 * events keep is_CurrentColumn and il_CurrentRow current, filter or sort drop-down children, and
 * fill the nd, kd and TICK columns. ProcessCmdKeyxxxx turns Enter and arrow keys into moves across
 * columns, rows or sibling controls, using the first and last column properties.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Reflection;

using Sybase.DataWindow;

using Jalmevik;

using g;

namespace Jalmevik.Forest
{
    public partial class n_dwobject : Sybase.DataWindow.DataWindowControl
    {
        /// <summary>
        /// Cleared together with config in OnDataWindowCreated, so both start empty for each newly
        /// loaded DataWindow object.
        /// </summary>
        private List<xdic> __config = null;
        private List<xdic> __iConfig = null;

        /// <summary>
        /// Public backing list for dwColumn; leaving it null makes the next read of dwColumn
        /// rebuild it from config.
        /// </summary>
        public List<DataWindowColumn> __dwColumn = null;
        public List<DataWindowColumn> dwColumn
        {
            set
            {
                __dwColumn = value;
            }
            // Builds the list once, from config rows whose type is column or compute, in config
            // order. Later reads return the same list until something assigns dwColumn or
            // __dwColumn.
            get
            {
                List<xdic> cur;
                if (this.__dwColumn == null)
                {
                    this.__dwColumn = new List<DataWindowColumn>();
                    foreach (xdic obj in config)
                    {
                        if (obj.GetString("type") != "column" && obj.GetString("type") != "compute") continue;
                        DataWindowColumn dwc = new DataWindowColumn();
                        dwc.Band = obj.GetString("Band");
                        dwc.ColumnName = obj.GetString("name");
                        dwc.ColTitle = obj.GetString("ColTitle");
                        dwc.DwColumnType = obj.GetString("DwColumnType");
                        dwc.ColumnType = obj.GetString("ColumnType");                       
                        dwc.Type = obj.GetString("type");
                        // Length, decimals, user type, type name and withfh get fixed defaults
                        // because the config rows are not read for them.
                        dwc.ColumnLength = 0;
                        dwc.ColumnDot = 0;
                        dwc.UserType = 0;
                        // Visible is true only when the row's Visible value reads as the integer
                        // 1; any other value, including 0, gives false.
                        dwc.Visible = obj.GetInt32("Visible") == 1 ? true : false;
                        dwc.TypeName = string.Empty;
                        dwc.KeyColumn = obj.GetString("KeyColumn");
                        dwc.Identity = obj.GetString("Identity");
                        dwc.UpdateEnabled = obj.GetString("updateenabled");
                        dwc.withfh = string.Empty;
                        dwc.dw_width = obj.GetInt32("dw_width");
                        dwc.dw_height = obj.GetInt32("dw_height");
                        dwc.x = obj.GetInt32("x");
                        dwc.y = obj.GetInt32("y");
                        dwc.tabsequence = obj.GetInt32("tabsequence");
                        dwc.d_dddw_name = obj.GetString("d_dddw_name");
                        dwc.AutoRetreive = obj.GetString("AutoRetreive");
                        dwc.Expression = obj.GetString("Expression");
                        dwc.Format = obj.GetString("Format");
                        // computer
                        cur = config.FindAll((xdic row) => (row.GetString("band") == "summary" && row.GetInt32("x") <= dwc.x + 3 && row.GetInt32("x") >= dwc.x - 3 && row.GetInt32("dw_width") <= dwc.dw_width + 3 && row.GetInt32("dw_width") >= dwc.dw_width - 3));
                        if (cur != null && cur.Count > 0)
                        {
                            dwc.ComputeColumn = cur[0].GetString("name");
                            dwc.ComputeFormat = cur[0].GetString("format");
                        }
                        else
                        {
                            dwc.ComputeColumn = string.Empty;
                            dwc.ComputeFormat = string.Empty;
                        }
                        // A title equal to the column name counts as no real title, so the first
                        // non-empty header-band text aligned within 3 units on x and width
                        // replaces it. If no header matches, the name stays as the title.
                        if(dwc.ColTitle == dwc.ColumnName)
                        {
                            cur = config.FindAll((xdic row) => (row.GetString("band") == "header" && row.GetString("text") != string.Empty && row.GetInt32("x") <= dwc.x + 3 && row.GetInt32("x") >= dwc.x - 3 && row.GetInt32("dw_width") <= dwc.dw_width + 3 && row.GetInt32("dw_width") >= dwc.dw_width - 3));
                            if (cur != null && cur.Count > 0) dwc.ColTitle = cur[0].GetString("text");
                        }
                        this.__dwColumn.Add(dwc);

                     }
                }
                return this.__dwColumn;
            }
        }
        /// <summary>
        /// Reports whether config has been filled; several properties and handlers check it before
        /// reading config.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if(config == null) return false;
                else return true;
            }
        }

        private string __UpdateTable = string.Empty;
        public string is_UpdateTable
        {
            set
            {
                __UpdateTable = value;
            }
            // Not cached. While the backing field is null or empty, every read calls Describe
            // again; a value given through the setter is returned unchanged.
            get
            {
                string lst_update;
                if((__UpdateTable == null || __UpdateTable == string.Empty))
                {
                    lst_update = string.Empty;
                    // With no library list or no object name, the result is empty unless the
                    // control was built from syntax by Create.
                    if (this.LibraryList == string.Empty && CreateFs != "Syntax") return string.Empty;
                    if (this.DataWindowObject == string.Empty && CreateFs != "Syntax") return string.Empty;
                    try
                    {
                        // Lower-cased. A "?" reply or a name shorter than 3 characters counts as
                        // no update table, and any exception from Describe also leaves the result
                        // empty.
                        lst_update = this.Describe("DataWindow.Table.UpdateTable").ToLower();
                        if ( lst_update == "?" || lst_update.Length < 3) lst_update = string.Empty;
                    }
                    catch { }
                    return lst_update;
                }
                else return __UpdateTable;
            }
        }
        private string __is_KeyColumn = null;
        public string is_KeyColumn
        {
            set
            {
                __is_KeyColumn = value;
            }
            // Joins, with commas, the names of all config rows whose KeyColumn is "yes", for
            // example "id,code". When no row qualifies the field stays null, so the next read
            // searches again and returns empty.
            get
            {
                if (__is_KeyColumn == null)
                {
                    List<xdic> kcline = config.FindAll((xdic row) => row.GetString("KeyColumn") == "yes");
                    if (kcline != null && kcline.Count > 0) __is_KeyColumn = string.Join(",", kcline.Select(d => d.GetString("name")));
                }
                return __is_KeyColumn ?? string.Empty;
            }
        }

        /// <summary>
        /// The sentinel is the text "null", not a null reference; the getter recomputes on either.
        /// </summary>
        private string __UpdateStatus = "null";
        public string is_UpdateStatus
        {
            set
            {
                __UpdateStatus = value;
            }
            get
            {
                try
                {
                    // && binds tighter than ||, so the test reads: built from syntax, or both
                    // library list and object name are set, and the status is still unset.
                    if ((CreateFs == "Syntax" || (LibraryList != string.Empty) && (DataWindowObject != string.Empty)) && (__UpdateStatus == null || __UpdateStatus == "null"))
                        __UpdateStatus = (is_UpdateTable != "?" && is_UpdateTable.Length > 3) ? "yes" : "no";
                }
                catch { }
                return __UpdateStatus;
            }
        }
        private string __is_querystring = null;
        /// <summary>
        /// The setter ignores null or empty text. The first non-empty value also fills __is_sql
        /// when that field is still null, so __is_sql holds the first query given while is_sql
        /// holds the latest.
        /// </summary>
        public string is_sql
        {
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    __is_querystring = value;
                    if(__is_sql == null) __is_sql = value;
                }
            }
            get
            {
                // Tries the select text first; the procedure lookup runs only when the select
                // lookup threw and left the field null. Once found, the text is cached.
                if (__is_querystring == null)
                {
                    try { __is_querystring = Describe("DataWindow.Table.Select"); }
                    catch { }
                    try { if (__is_querystring == null) __is_querystring = Describe("DataWindow.Table.Procedure"); }
                    catch { }
                }
                return (__is_querystring == null) ? string.Empty : __is_querystring;
            }
        }
        private string __ObjectList = null;
        private string __ColumnObjectList = null;
        public string __is_style = null;
        /// <summary>
        /// Read from DataWindow.Processing once config exists; before that it stays null. Other
        /// code compares it with "1" for grid behavior and with "0" for tab-order moves.
        /// </summary>
        public string is_Style
        {
            set
            {
                __is_style = value;
            }
            get
            {
                if((__is_style == null) && IsValid)
                {
                    string ls_describe = Describe("DataWindow.Processing");
                    __is_style = ls_describe;
                }
                return  __is_style;
            }
        }
        private string __is_QueryType = null;
        public string is_QueryType
        {
            set
            {
                __is_QueryType = value;
            }
            get
            {
                // Both lookups run. The result is "procedure" only when the DataWindow names a
                // procedure, else "select". If both throw, the value stays null and is tried again on the next
                // read.
                if(__is_QueryType == null)
                {
                    string ls_describe = string.Empty;
                    try
                    {
                        ls_describe = Describe("DataWindow.Table.Select");
                        __is_QueryType = "select";
                    }catch { }
                    try
                    {
                        ls_describe = Describe("DataWindow.Table.Procedure");
                        if (ls_describe.Length > 1) __is_QueryType = "procedure";
                    }
                    catch { }
                }
                return __is_QueryType;
            }
        }
        private string __producer = null;
        /// <summary>
        /// Empty and cached for anything but a procedure query. Otherwise cuts is_sql after the
        /// first "execute " and before the first ";", then trims.
        /// </summary>
        public string proc
        {
            set
            {
                __producer = value;
            }
            get
            {
                if(__producer == null) 
                {
                    string ls_proc;
                    if (is_QueryType != "procedure")
                    {
                        __producer = string.Empty;
                        return __producer;
                    }
                    ls_proc = is_sql;
                    // Example: "execute dbo.p_list;0 @a = :a" is cut at index 7 to " dbo.p_list;0
                    // @a = :a", then at the ";" to " dbo.p_list", and trimmed to "dbo.p_list". The
                    // search is case-sensitive, so "EXECUTE " is not found and only the ";" cut
                    // applies.
                    int x = ls_proc.IndexOf("execute ");
                    if(x >= 0) ls_proc = ls_proc.Substring(x + 7);
                    x = ls_proc.IndexOf(";");
                    if (x >= 0) ls_proc = ls_proc.Substring(0, x);
                    __producer = ls_proc.Trim();
                }
                return __producer;
            }
        }
        /// <summary>
        /// Wraps the comma-joined column and compute names in leading and trailing commas, so
        /// searching for ",name," matches whole names only. With config null the cached result is
        /// ",,".
        /// </summary>
        public string ColumnObjectList
        {
            set { __ColumnObjectList = value; }
            get
            {
                List<xdic> cur;
                if(__ColumnObjectList == null)
                {
                    string ls_names = string.Empty;
                    cur = this.config?.FindAll((xdic row) => (row.GetString("type") == "column" || row.GetString("type") == "compute"));
                    if(cur != null && cur.Count > 0) ls_names = string.Join(",",cur.Select(d => d.GetString("name")));
                    __ColumnObjectList = "," + ls_names + ",";
                }
                return __ColumnObjectList;
            }
        }
        /// <summary>
        /// Tabs and spaces in the object list become commas and the result is wrapped in commas.
        /// The field stays null when no library list is set outside syntax mode, or when Describe
        /// throws, so a later read tries again.
        /// </summary>
        public string ObjectList
        {
            set { __ObjectList = value; }
            get
            {
                if (__ObjectList == null)
                {
                    if (LibraryList != string.Empty || CreateFs == "Syntax")
                    {
                        try
                        {
                            __ObjectList = "," + Describe("DataWindow.Objects").Replace("\t", ",").Replace(" ", ",") + ",";
                        }
                        catch { }
                    }
                }
                return __ObjectList;
            }
        }
        public string is_FindStr = string.Empty;
        /// <summary>
        /// Set once, when the control is constructed.
        /// </summary>
        public DateTime ConfigTime = System.DateTime.Now;
        public object __Locker { set; get; } = new object();
        public string Title = string.Empty;
        public string is_Primary = string.Empty;
        public string __is_sql = null;
        public string is_groupfs = string.Empty;
        /// <summary>
        /// Gates the Enter-key handling in ProcessCmdKeyxxxx, both the end-of-row logic and the Tab
        /// substitution.
        /// </summary>
        public bool ib_EnterKey = true;
        /// <summary>
        /// Switched on by OnDataWindowCreated for grid style; when true, Enter at the end of a row
        /// moves to or appends the next row.
        /// </summary>
        public bool ib_EnterKeyAddRow = false;
        /// <summary>
        /// When true, Right and Left arrows are sent on as Tab and Shift+Tab.
        /// </summary>
        bool ib_DirectionKey = false;
        public bool ib_DownArrowKeyAddRow = true;
        public string is_CurrentColumn = string.Empty;
        public string CurrentObject = string.Empty;
        public BandType CurrentBand = BandType.HeaderBand;
        public string is_DataFromTable = string.Empty;
        public string is_FathColumns = string.Empty;
        public string is_UnionColumn = string.Empty;
        public int il_postion = 0;
        public bool IsShardData = false;
        public bool ib_showonly = false;
        public int iHeight = 0;
        public int iWidth = 0;
        public bool CreateStandardMenu = false;
        /// <summary>
        /// Either "DataWindowObject", the default, or "Syntax", which Create sets; several getters
        /// skip the library-list checks in syntax mode.
        /// </summary>
        public string CreateFs = "DataWindowObject";
        public string PrimaryKeyColumn = string.Empty;
        public string iSort = string.Empty;
        public string RightMenu = string.Empty;
        public string RightExtMenu = string.Empty;
        public string RightMoreMenu = string.Empty;
        public string OutOfRightMenu = string.Empty;
        public bool IsMouseLeftUnSelected = true;
        public bool SystemKeyInputEnabled = false;
        public bool CodeIsEmptyRowCondition = true;
        public string Errmsg = string.Empty;
        /// <summary>
        /// Must be true for a double-click to copy anything or toggle row selection.
        /// </summary>
        public bool ib_dbClip = false;
        /// <summary>
        /// When true, a message box shows the text after each clipboard copy.
        /// </summary>
        public bool OnDoubleClickClipboard = true;
        public bool ibItemChanged = false;
        public string CorrelationKeyColumn = string.Empty;
        public string CorrelationDataColumn = string.Empty;
        public bool IsAppEvent = false;
        public string is_SearchCondition = string.Empty;
        public bool IsDetailDatawindow = false;
        /// <summary>
        /// Text such as "255,255,0" placed inside rgb(...) in the detail-color expression. It is
        /// used only when a comma appears after the first character.
        /// </summary>
        public string CurrentRowColor = string.Empty;
        public string EvenRowColor = string.Empty;
        private string __is_FirstColumn = null;
        private string __FirstColumn = null;
        private string __is_LastColumn = null;
        private string __LastColumn = null;
        /// <summary>
        /// An empty override counts as unset and falls back to FirstColumn; is_LastColumn works the
        /// same way with LastColumn.
        /// </summary>
        public string is_FirstColumn
        {
            set { __is_FirstColumn = value; }
            get
            {
                if (string.IsNullOrEmpty(__is_FirstColumn)) return FirstColumn;
                else return __is_FirstColumn;
            }
        }
        public string is_LastColumn
        {
            set { __is_LastColumn = value; }
            get
            {
                if (string.IsNullOrEmpty(__is_LastColumn)) return LastColumn;
                else return __is_LastColumn;
            }
        }
        public string FirstColumn
        {
            set { __FirstColumn = value; }
            get
            {
                List<xdic> cur;
                // Candidates are detail-band columns with visible "1", x above 0 and tab sequence
                // from 1 to 4999. The one with the smallest x wins, and an empty result is cached
                // as well.
                if (__FirstColumn == null)
                {
                    cur = config.FindAll((xdic row) => (row.GetString("band") == "detail" && row.GetString("type") == "column" && row.GetString("visible") == "1" && row.GetInt32("x") > 0 && row.GetInt32("tabsequence") > 0 && row.GetInt32("tabsequence") < 5000));
                    if (cur != null && cur.Count > 0)
                    {
                        cur.Sort((d1, d2) => d1.GetInt32("x").CompareTo(d2.GetInt32("x")));
                        __FirstColumn = cur[0].GetString("name");
                    }
                    else
                    {
                        __FirstColumn = string.Empty;
                    }
                }
                return __FirstColumn;
            }
        }
        public string LastColumn
        {
            set { __LastColumn = value; }
            get
            {
                List<xdic> cur;
                if (__LastColumn == null)
                {
                    cur = config.FindAll((xdic row) => (row.GetString("band") == "detail" && row.GetString("type") == "column" && row.GetString("visible") == "1" && row.GetInt32("x") > 0 && row.GetInt32("tabsequence") > 0 && row.GetInt32("tabsequence") < 5000));
                    if (cur != null && cur.Count > 0)
                    {
                        // Grid style picks the column furthest right; other styles pick the
                        // highest tab sequence. Example: a at x=10, tab 30 and b at x=200, tab 10
                        // give b for style "1" and a otherwise.
                        if (is_Style == "1")
                        {
                            cur.Sort((d1, d2) => d1.GetInt32("x").CompareTo(d2.GetInt32("x")));
                            __LastColumn = cur[cur.Count - 1].GetString("name");
                        }
                        else
                        {
                            cur.Sort((d1, d2) => d1.GetInt32("tabsequence").CompareTo(d2.GetInt32("tabsequence")));
                            __LastColumn = cur[cur.Count - 1].GetString("name");
                        }
                    }
                    else
                    {
                        __LastColumn = string.Empty;
                    }
                }
                return __LastColumn;
            }
        }
        private int __il_CurrentRow = 0;
        public int il_CurrentRow
        {
            // A row beyond RowCount is stored as 0. Example: with 5 rows, setting 7 stores 0.
            set { __il_CurrentRow = (value <= this.RowCount) ? value : 0; }
            get
            {
                // Checked again on read because rows can be removed after the set; a stored 5
                // reads as 0 once only 3 rows remain, though the field still holds 5.
                return (__il_CurrentRow <= this.RowCount) ? __il_CurrentRow : 0;
            }
        }
        /// <summary>
        /// Outcome of the last item change. OnEditChanged resets it to Accept, and OnGotFocus skips
        /// its auto-insert while it is Reject.
        /// </summary>
        public ItemChangedAction DataChangedAction = ItemChangedAction.Accept;
        public bool IsModifyRunning = false;
        public string DoubleClickedDropcolumn = string.Empty;
        public event EventHandler DataWindowObjectChanged = null;
        public event EventHandler RightMenuClick = null;
        private string __ReadOnly = "";
        public string ReadOnly
        {
            set
            {
                // Modify runs only for the exact texts yes, YES, no or NO and only when config
                // exists. Any value, "Yes" included, is still stored and returned by the getter.
                if (IsValid)
                {
                    if (value == "YES" || value == "yes")
                    {
                        Modify("DataWindow.Readonly='yes'");
                    }
                    else if (value == "NO" || value == "no")
                    {
                        Modify("DataWindow.Readonly='no'");
                    }
                }
                __ReadOnly = value;
            }
            get
            {
                return __ReadOnly;
            }
        }
        /// <summary>
        /// Rows in the primary buffer plus filtered-out rows; 8 shown and 3 filtered gives 11.
        /// </summary>
        public int AllRowcount => RowCount + FilteredCount;
        #region nativeclass
        /// <summary>
        /// Hooks the three handlers below to their events; their bodies are empty here.
        /// </summary>
        public n_dwobject() 
        {
            EnterKeyAddBefore += new EnterKeyAddBeforeHandle(OnEnterKeyAddBefore);
            DataWindowInsertRowAfter += new DataWindowInsertRowAfterHandle(OnDataWindowInsertRowAfter);
            ControlBoxClicked += new ControlBoxClickedHandle(OnControlBoxClicked);
        }

        private void OnControlBoxClicked(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The base runs first. Clearing config makes IsValid false until config is filled again;
        /// other cached properties keep their values unless reassigned.
        /// </summary>
        protected override void OnDataWindowCreated(DataWindowCreatedEventArgs e)
        {
            base.OnDataWindowCreated(e);
            config = null;
            __iConfig = null;
            // Only for a control named dw_tree. A compute_1 whose expression is getrow() gets tab
            // sequence 1; any other expression of 3 or more characters gets 980.
            if (this.Name == "dw_tree" && LibraryList != string.Empty && DataWindowObject != string.Empty && DataWindowColumnExists("compute_1"))
            {
                string ls_compute_exp;
                try
                {
                    ls_compute_exp = Describe("compute_1.expression");
                    if (ls_compute_exp.ToLower() == "getrow()")
                    {
                        this.Modify("compute_1.tabsequence=1");
                    }
                    else if (ls_compute_exp.Length >= 3)
                    {
                        this.Modify("compute_1.tabsequence=980");
                    }
                }catch { }
            }
            // Grid style: Enter appends rows, mouse selection is turned on, and row colors are set
            // when an object is loaded from a library.
            if (is_Style == "1")
            {
                try
                {
                    ib_EnterKeyAddRow = true;
                    Modify("DataWindow.selected.mouse=yes");
                    if (LibraryList != string.Empty && DataWindowObject != string.Empty)
                    {
                        // With both colors set, the current row takes CurrentRowColor, even rows
                        // EvenRowColor, and the rest the default value. With only one set, just
                        // that rule is applied.
                        if (CurrentRowColor != string.Empty && CurrentRowColor.IndexOf(",") > 0)
                        {
                            if (EvenRowColor.IndexOf(",") > 0)
                            {
                                Modify(@"DataWindow.Detail.Color='536870912~tif(currentRow()=getrow(),rgb(" + CurrentRowColor + @"),if(mod(getrow(),2)=0,rgb(" + EvenRowColor + @"),536870912))'");
                            }
                            else
                            {
                                Modify(@"DataWindow.Detail.Color='536870912~tif(currentRow()=getrow(),rgb(" + CurrentRowColor + @"),536870912)'");
                            }
                        }
                        else if (EvenRowColor != string.Empty && EvenRowColor.IndexOf(",") > 0)
                        {
                            Modify(@"DataWindow.Detail.Color='536870912~tif(mod(getrow(),2)=0,rgb(" + EvenRowColor + @"),536870912)'");
                        }
                    }
                }
                catch { }
                // Sorting by tick, then nd, follows the numbering that OnItemChanged writes into
                // TICK and nd.
                if (DataWindowColumnExists("nd") && DataWindowColumnExists("tick"))
                {
                    SetSort("tick A,nd A");
                }
            }
            // Raised after all setup above, so subscribers see the adjusted object.
            if (DataWindowObjectChanged != null) DataWindowObjectChanged(this, e);
        }
        /// <summary>
        /// CreateFs is set before base.Create so the syntax-mode checks in the getters hold during
        /// and after creation. Here only mouse selection and the tick/nd sort are applied, not row
        /// colors or ib_EnterKeyAddRow.
        /// </summary>
        public void Create(string Syntax)
        {
            CreateFs = "Syntax";
            base.Create(Syntax);
            if (is_Style == "1")
            {
                try
                {
                    Modify("DataWindow.selected.mouse=yes");
                }
                catch { }
                if (DataWindowColumnExists("nd") && DataWindowColumnExists("tick"))
                {
                    SetSort("tick A,nd A");
                }
            }
        }
        void OnDataWindowInsertRowAfter(object sender, DataWindowInsertRowAfterEventArgs e)
        {

        }
        protected override void OnDbError(DbErrorEventArgs e)
        {
            base.OnDbError(e);

        }

        /// <summary>
        /// Does nothing for an object-based control with no library list or object name, or when
        /// ib_dbClip is off or CurrentObject is empty.
        /// </summary>
        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            if (CreateFs == "DataWindowObject" && (LibraryList == string.Empty || DataWindowObject == string.Empty)) return;
            string ls_obj = CurrentObject;
            if (ls_obj != string.Empty && ib_dbClip)
            {
                string str = string.Empty;
                // In a grid other than dw_tree, a compute or date object whose expression starts
                // with getrow( toggles selection of the current row. Other compute or date objects
                // in that case copy nothing.
                if (is_Style == "1" && this.Name != "dw_tree" && (ls_obj.ToLower().StartsWith("compute") || ls_obj.ToLower().StartsWith("date")))
                {
                    SetRedrawOff();
                    try
                    {
                        string ls_express = Describe(ls_obj + ".Expression").ToLower().Trim();
                        if (ls_express.StartsWith("getrow("))
                        {
                            if (IsSelected(il_CurrentRow))  SelectRow(il_CurrentRow, false);
                            else SelectRow(il_CurrentRow, true);
                            // Returning inside the try still runs the finally, so redraw is turned
                            // back on.
                            return;
                        }
                    }catch { }finally { SetRedrawOn(); }
                }
                else
                {
                    // A column yields the current row's value through DataWindowGetData; any other
                    // object yields its text. A failed read ends the handler without copying.
                    if (DataWindowColumnExists(ls_obj))
                    {
                        if (il_CurrentRow > 0)
                        {
                            try
                            {
                                str = DataWindowGetData(il_CurrentRow, ls_obj, Sybase.DataWindow.DataBuffer.Primary, "yes");
                            }
                            catch { return; }
                            finally { SetRedrawOn(); }
                        }
                    }
                    else
                    {
                        try
                        {
                            SetRedrawOff();
                            str = Describe(ls_obj + ".text");
                        }
                        catch { return; }
                        finally { SetRedrawOn(); }
                    }
                    // Copies only non-empty text, never for t_printinfo, and not when the object's
                    // name appears anywhere inside DoubleClickedDropcolumn.
                    if (str != string.Empty && ls_obj != "t_printinfo" && DoubleClickedDropcolumn.IndexOf(ls_obj) < 0)
                    {
                        try
                        {
                            Clipboard.SetData(DataFormats.Text, str);
                            if (OnDoubleClickClipboard)
                            {
                                MessageBox.Show(str + "已复制到剪切板");
                            }
                        }
                        catch { }
                    }

                }
            }
        }

        /// <summary>
        /// Runs on each keystroke. It tracks the edited cell and, when the column has a drop-down,
        /// filters the child list to entries containing the typed text.
        /// </summary>
        protected override void OnEditChanged(EditChangedEventArgs e)
        {
            base.OnEditChanged(e);
            string result = string.Empty;
            string data = e.Data;
            string str_filter, datacolumn, displaycolumn;
            DataWindowChild dwc = null;
            DataChangedAction = ItemChangedAction.Accept;
            if (is_CurrentColumn != e.ColumnName || il_CurrentRow != e.RowNumber)
            {
                is_CurrentColumn = e.ColumnName;
                il_CurrentRow = e.RowNumber;
            }
            result = this.Describe(e.ColumnName + ".DDDW.name").ToLower();
            // A drop-down name of 3 or more characters means the column has a drop-down child.
            if(result.Length > 2) 
            {
                try
                {
                    dwc = GetChild(e.ColumnName);
                }
                catch
                {
                    dwc = null;
                }
                if (dwc != null)
                {
                    // Empty text sets an empty filter, which shows the whole list again.
                    if (data == string.Empty)
                    {
                        str_filter = "";
                    }
                    else
                    {
                        datacolumn = Describe(e.ColumnName + ".dddw.datacolumn");
                        displaycolumn = Describe(e.ColumnName + ".dddw.displaycolumn");
                        // Three named drop-downs search fixed columns (code, name, spell); the
                        // rest search the column's data and display columns. Example: data emp_id,
                        // display emp_name and text "li" give "(emp_id like '%li%') or (emp_name
                        // like '%li%')".
                        switch (result)
                        {
                            //拼音
                            case "d_dddw_provider":
                                str_filter = string.Format(@"({0} like '%{2}%') or ({1} like '%{2}%') or (spell like '%{2}%')", datacolumn, displaycolumn, data);
                                break;
                            case "d_dddw_feelist":
                                str_filter = string.Format(@"(code like '%{2}%') or (name like '%{2}%')", datacolumn, displaycolumn, data);
                                break;
                            case "d_dddw_facct_list":
                                str_filter = string.Format(@"(code like '%{2}%') or (name like '%{2}%') or (spell like '%{2}%')", datacolumn, displaycolumn, data);
                                break;
                            default:
                                str_filter = string.Format(@"({0} like '%{2}%') or ({1} like '%{2}%')", datacolumn, displaycolumn, data);
                                break;
                        }
                    }
                    try
                    {
                        dwc.SetFilter(str_filter);
                        dwc.Filter();
                    }
                    catch { }
                }
            }
            ibItemChanged = true;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            if (LibraryList != string.Empty && DataWindowObject != string.Empty && DataChangedAction != ItemChangedAction.Reject)
            {
                if(IsValid && is_Style == "1")
                {
                    // A grid with no rows gets one inserted and scrolled to, so there is always a
                    // row to type into.
                    if(RowCount == 0)
                    {
                        try
                        {
                            this.InsertRow(0);
                            this.ScrollToRow(1);
                        }
                        catch { }
                    }
                }
            }
        }

        protected override void OnItemChanged(Sybase.DataWindow.ItemChangedEventArgs e)
        {
            double ld_temp = 0d;
            string ls_temp = string.Empty;
            base.OnItemChanged(e);
            il_CurrentRow = e.RowNumber;
            is_CurrentColumn = e.ColumnName;
            // Unless SystemKeyInputEnabled, a value containing an apostrophe shows an error box
            // and is rejected before any column is filled.
            if (!SystemKeyInputEnabled && e.Data.IndexOf("'") >= 0)
            {
                MessageBox.Show("系统保留字不允许使用!", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                e.Action = ItemChangedAction.Reject;
                return;
            }
            if (e.Action != ItemChangedAction.Reject)
            {
                if(DataWindowColumnExists("nd"))
                {
                    // A null nd reads as -1 so it is refilled. Rows get numbers in steps of 100,
                    // so row 3 gets 300.
                    ld_temp = this.IsItemNull(e.RowNumber, "nd") ? -1 : this.GetItemDouble(e.RowNumber, "nd");
                    if(ld_temp <= 0)
                    {
                        ld_temp = e.RowNumber * 100;
                        SetItemDouble(e.RowNumber, "nd", ld_temp);
                    }
                }
                if (DataWindowColumnExists("kd"))
                {
                    // A null or empty kd gets a new lower-case GUID text.
                    ls_temp = this.IsItemNull(e.RowNumber, "kd") ? string.Empty : this.GetItemString(e.RowNumber, "kd");
                     if(ls_temp == string.Empty)
                    {
                        SetItemString(e.RowNumber, "kd", System.Guid.NewGuid().ToString().ToLower());

                    }
                }
                if (DataWindowColumnExists("TICK"))
                {
                    // A null TICK reads as 0 and gets the same row-times-100 value as nd.
                    ld_temp = this.IsItemNull(e.RowNumber, "TICK") ? 0d : this.GetItemDouble(e.RowNumber, "TICK");
                    if (ld_temp <= 0)
                    {
                        ld_temp = e.RowNumber * 100;
                        SetItemDouble(e.RowNumber, "TICK", ld_temp);
                    }
                }

            }
            // Records the final action, including a rejection set by base handlers, for
            // OnGotFocus.
            DataChangedAction = e.Action;
        }

        protected override void OnItemError(ItemErrorEventArgs e)
        {
            base.OnItemError(e);
            // Invalid input is always rejected after the base handler runs.
            e.Action = ItemErrorAction.Reject;
        }

        protected override void OnItemFocusChanged(ItemFocusChangedEventArgs e)
        {
            string ls_datacolumn = string.Empty;
            string ls_temp = string.Empty;
            DataWindowChild dwc = null;
            // With no config the handler returns before base.OnItemFocusChanged, so no tracking or
            // base handling happens.
            if (config == null) return;
            il_CurrentRow = e.RowNumber;
            // On leaving a column, its drop-down filter is cleared so the full list is shown when
            // the user comes back.
            if (is_CurrentColumn != e.ColumnName)
            {
                try
                {
                    ls_temp = this.Describe(is_CurrentColumn + ".DDDW.name").ToLower();
                    if (ls_temp.Length > 2)
                    {
                        dwc = GetChild(is_CurrentColumn);
                        dwc?.SetFilter("");
                        dwc?.Filter();
                    }
                }
                catch { }
            }
            il_CurrentRow = e.RowNumber;
            is_CurrentColumn = e.ColumnName;
            base.OnItemFocusChanged(e);
            // Entering the first column scrolls the grid back to the far left.
            if(is_FirstColumn != string.Empty && is_FirstColumn == e.ColumnName) this.Modify("DataWindow.HorizontalScrollPosition = 0");
            if (DataWindowColumnExists(e.ColumnName))
            {
                try
                {
                    ls_temp = this.Describe(e.ColumnName + ".DDDW.name").ToLower();
                    // Sorts the new column's drop-down child by its data column, ascending.
                    if (ls_temp.Length > 2)
                    {
                        dwc = GetChild(e.ColumnName);
                        ls_datacolumn = Describe(e.ColumnName + ".dddw.datacolumn");
                        try
                        {
                            dwc?.SetSort(ls_datacolumn + " A");
                            dwc?.Sort();
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns true when it handled the key itself. Any exception in the whole method makes it
        /// return false.
        /// </summary>
        protected bool ProcessCmdKeyxxxx(ref Message msg, Keys keyData)
        {
            string ls_data = string.Empty;
            try
            {
               if(ib_EnterKey && keyData == Keys.Return)
                {
                    List<xdic> cur = null;
                    if (is_CurrentColumn != string.Empty)
                    {
                        try
                        {
                            ls_data = this.Describe(is_CurrentColumn + ".x");
                            string ls_tabsequence = Describe(is_CurrentColumn + ".tabsequence");
                            if (base_function.IsNumber(ls_data))
                            {
                                // Style "0" looks for visible detail columns later in tab order,
                                // below 3000; other styles look for ones further right. If none
                                // qualifies, or parsing fails, cur stays null.
                                if(is_Style == "0")
                                {
                                    cur = config.FindAll((xdic row) =>
                                       (row.GetString("type") == "column" && row.GetString("band") == "detail" && row.GetInt32("visible") == 1 && row.GetInt32("tabsequence") > Int32.Parse(ls_tabsequence) && row.GetInt32("tabsequence") < 3000)
                                    ); ;
                                }
                                else
                                {
                                    cur = config.FindAll((xdic row) =>
                                       (row.GetString("type") == "column" && row.GetString("band") == "detail" && row.GetInt32("visible") == 1 && row.GetInt32("x") > Int32.Parse(ls_data))
                                    );
                                }
                                if (cur.Count == 0) cur = null;
                            }
                        }catch { }
                    }
                    // The end of a row is reached at the last column, when the column count equals
                    // the current column number, or when no later column exists.
                    if (
                       (is_CurrentColumn == is_LastColumn && is_CurrentColumn != string.Empty)
                       || (Convert.ToInt16(Describe("DataWindow.Column.Count")) == this.GetColumnNumber())
                       || cur == null
                    )
                    {
                        if (ib_EnterKeyAddRow)
                        {
                            // On the last row a new row is appended only if that row holds data;
                            // an empty last row just returns to the first column.
                            if (il_CurrentRow == RowCount)
                            {
                                if (!this.IsEmptyRow(DataBuffer.Primary, il_CurrentRow))
                                {
                                    this.DataWindowInsertRow(0);
                                    if (is_FirstColumn != "")
                                    {
                                        this.SetColumn(is_FirstColumn);
                                    }
                                    this.Modify("DataWindow.HorizontalScrollPosition='1'");
                                    return true;
                                }
                                else
                                {
                                    if (is_FirstColumn != "")
                                    {
                                        this.SetColumn(is_FirstColumn);
                                    }
                                    return true;
                                }
                            }
                            else
                            {
                                // Not the last row: moves down one row and back to the first
                                // column, scrolled to the left.
                                this.ScrollToRow(il_CurrentRow + 1);
                                if (is_FirstColumn != "")
                                {
                                    this.SetColumn(is_FirstColumn);
                                }
                                this.Modify("DataWindow.HorizontalScrollPosition='1'");
                                return true;
                            }
                        }
                        else
                        {
                            //避免轮替
                            if(is_Style == "0")
                            {
                                // Walks up to the enclosing Form, or to the topmost parent when no
                                // Form exists, then calls its public SetNextControl method, if it
                                // has one, passing this control.
                                Control control = this.Parent;
                                while (control != null)
                                {
                                    if (control is System.Windows.Forms.Form)
                                    {
                                        break;
                                    }
                                    if (control.Parent == null)
                                    {
                                        break;
                                    }
                                    control = control.Parent;
                                }
                                try
                                {
                                    MethodInfo info = control.GetType().GetMethod("SetNextControl");
                                    if (info != null)
                                    {
                                        info.Invoke(control, new object[] { this });
                                    }
                                }
                                catch { }
                                return true;
                            }
                        }
                    }
                }
               // Reached when Enter was not handled above, or for other keys. Enter raises
               // EnterKeyAddBefore and then sends Tab.
               switch (keyData)
                {
                    case Keys.Return:
                        if (ib_EnterKey)
                        {
                            EnterKeyAddBefore();
                            System.Windows.Forms.SendKeys.Send("{tab}");
                            return true;
                        }
                        break;
                    case Keys.Right:
                        if (ib_DirectionKey)
                        {
                            System.Windows.Forms.SendKeys.Send("{tab}");
                            return true;
                        }
                        break;
                    case Keys.Left:
                        if (ib_DirectionKey)
                        {
                            // SendKeys syntax for Shift+Tab, so Left moves to the previous field.
                            System.Windows.Forms.SendKeys.Send("+{" + Keys.Tab.ToString() + "}");
                            return true;
                        }
                        break;
                    case Keys.Down:
                        // Down on the last row appends a row only when that row is not empty, then
                        // moves to the first column.
                        if (this.CurrentRow == this.RowCount && !this.IsEmptyRow(DataBuffer.Primary, this.CurrentRow))
                        {
                            this.DataWindowInsertRow(0);
                            if (is_FirstColumn != string.Empty)
                            {
                                try
                                {
                                    this.SetColumn(is_FirstColumn);
                                }
                                catch { }
                            }
                            return true;
                        }
                        break;
                    case Keys.Up:
                        break;
                }
                return base.ProcessCmdKey(ref msg, keyData);
            }
            catch
            {
                return false;
            }

        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
        }

        /// <summary>
        /// Subscribed in the constructor; the Enter branch raises EnterKeyAddBefore, which reaches
        /// this empty handler.
        /// </summary>
        void OnEnterKeyAddBefore()
        {
        }
        #endregion
    }
}
