/*
 * Extends the DataWindow control with methods that push dictionary-shaped records into its rows,
 * mark key columns, set single values by column type, build SQL literals, copy rows between
 * controls, draw a sort arrow and filter window messages. SetDataWindowData does the core work;
 * UpdateFromJson and UpdateOrImportFromJson only choose its mode. It finds each target row either
 * by position or by a FindRow expression built from key columns, then writes each configured
 * column through a type-specific setter. Most methods read the shared config list, whose entries
 * give each object's "name", "type" and column type, so results depend on that list matching the
 * DataWindow's columns.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using Sybase.DataWindow;
using System.Linq;
namespace Jalmevik.Forest
{
    public partial class n_dwobject : DataWindowControl
    {
        public delegate void ControlBoxClickedHandle(object sender, EventArgs e);
        public delegate void EnterKeyAddBeforeHandle();
        /// <summary>
        /// Carries the index of the inserted row and the row that was current at the time; each is
        /// held in a public field and read through a property, and both stay 0 until the
        /// constructor sets them.
        /// </summary>
        public class DataWindowInsertRowAfterEventArgs : EventArgs
        {
        	public int li_InsertRow = 0;
        	public int li_CurrentRow = 0;
        	public DataWindowInsertRowAfterEventArgs(int ai_InsertRow,int ai_CurrentRow)
        	{
        		this.li_InsertRow = ai_InsertRow;
        		this.li_CurrentRow = ai_CurrentRow;
        	}
        	public int InsertRow { get{ return this.li_InsertRow;} }
        	public int CurrentRow { get{ return this.li_CurrentRow;} }
        }
        /// <summary>
        /// Signature for handlers that receive the sender and a DataWindowInsertRowAfterEventArgs.
        /// </summary>
        public delegate void DataWindowInsertRowAfterHandle(object sender, DataWindowInsertRowAfterEventArgs e);

         //更新数据集 
        public void SetDataWindowData(object obj1, string as_keycolumn, string as_updatecolumn = "", string as_dropcolumn = "", string as_importfs = "", int ai_startrow = 0, int ai_endrow = 0)
        {
            // as_keycolumn picks one of three modes. If it is empty and the mode is
            // "UpdateFromJson", records go to consecutive rows from ai_startrow. If it starts with
            // "(", it is a filter template whose {name} placeholders are filled from each record.
            // Otherwise it is a comma list of key columns that builds an equality filter. A found
            // row is overwritten; an unfound record is skipped, or appended when as_importfs is
            // "ImportOrUpdateFromJson".
            n_dwobject dw = this;
 
            int li_row = 0;
            string ls_column = string.Empty;
            string ls_value = string.Empty;
            string ls_filter = string.Empty;
            System.Collections.IEnumerable ier = null;
            string coltype = string.Empty;

            // Bounds of zero or less mean the whole range, e.g. (0,0) on a 12-row DataWindow
            // covers rows 1 to 12.
            if (ai_startrow <= 0) ai_startrow = 1;
            if (ai_endrow <= 0) ai_endrow = dw.RowCount;
            // Only the positional update may run without keys; import mode needs a key to choose
            // between updating and inserting.
            if (as_keycolumn == string.Empty && as_importfs != "UpdateFromJson") return;

            if (as_keycolumn != string.Empty && as_keycolumn.IndexOf(",") < 0)
            {
                // A single key name must be a real column unless it is a "(" template; comma lists
                // are not checked here, and the filter loop simply ignores names it cannot match.
                if (!DataWindowColumnExists(as_keycolumn) && !as_keycolumn.StartsWith("(")) return;

            }
            // A single dictionary is wrapped so the loop treats it as a one-record list; anything
            // that is not enumerable ends the call with no change.
            if (obj1 is System.Collections.IDictionary)
            {
                ier = new object[] { obj1 };
            }
            else if (obj1 is System.Collections.IEnumerable)
            {
                ier = obj1 as System.Collections.IEnumerable;
            }
            else
            {
                return;
            }
            //正确的数据集
            as_dropcolumn = "," + as_dropcolumn + ",";
            li_row = ai_startrow;//利用istartrow --不能先于传参替换
            foreach (object obj in ier)
            {
                g.xdic row = (obj) as g.xdic;
                // Elements that are not g.xdic are skipped without advancing li_row, so in
                // positional mode they use up no target row.
                if (row == null) { continue; }

                // Positional mode stops once it runs past ai_endrow; e.g. start 3 and end 4 with
                // five records fills rows 3 and 4 and ignores the rest.
                if( li_row >ai_endrow && as_importfs=="UpdateFromJson" && as_keycolumn == string.Empty) break;

                List<g.xdic> lx_rows = null;
                ls_value = string.Empty;
                if (as_keycolumn == string.Empty && as_importfs=="UpdateFromJson")
                {
                    ls_value= string.Empty;
                }
                else if (as_keycolumn.StartsWith(("(")))
                {
                    // An entry is selected when "{name}" appears in the template; both sides are
                    // lowered, so the match ignores case.
                    lx_rows = this.config.FindAll(row1 => as_keycolumn.IndexOf("{" + row1.GetString("name").ToLower() + "}") >= 0);
                    if (lx_rows == null || lx_rows.Count <= 0) {continue;}

                    // The whole template is lowered before substitution, so its literal text
                    // becomes lowercase while substituted values keep their case. In values, ~ and
                    // ' are escaped with ~ for the DataWindow expression syntax, e.g.
                    // "(code='{code}')" with code "A'b" gives "(code='A~'b')".
                    ls_value = as_keycolumn.ToLower();
                    foreach (g.xdic row1 in lx_rows)//守序  
                    {
                        ls_value = ls_value.Replace("{" + row1.GetString("name").ToLower() + "}", row.GetString(row1.GetString("name")).Replace("~", "~~").Replace("'", "~'"));
                    }

                    // A leftover brace means a placeholder had no config entry, so the record
                    // cannot be matched and is skipped.
                    if (ls_value.IndexOf("{") >= 0 || ls_value.IndexOf("}") >= 0) { continue; }
                }
                else
                {
                    // Key names are matched whole and without regard to case; the clauses follow
                    // config order, not the order of as_keycolumn.
                    lx_rows = this.config.FindAll(row1 => ("," + as_keycolumn.ToLower() + ",").IndexOf("," + row1.GetString("name").ToLower() + ",") >= 0);
                    if (lx_rows == null || lx_rows.Count <= 0) { continue; }

                    foreach (g.xdic row1 in lx_rows)//守序
                    {
                    	
                        // A key missing from the record adds no clause, so the search narrows only
                        // on the keys the record carries.
                        if (!row.ContainsKey(row1.GetString("name"))) continue;

                        ls_column = row.GetString(row1.GetString("name"));
                        // This switch reads the "coltype" entry, while the value writes further
                        // down read "ColumnType".
                        switch (row1.GetString("coltype").ToLower()) {
                            case "int":
                            case "decimal":
                            case "long":
                            case "number":
                            case "double":
                                // An empty numeric key gives the always-false "1<>1", so with the
                                // isnull clause added below only rows whose key is null can match.
                                if (ls_column != string.Empty)                                
                                	ls_value = ls_value + string.Format(" and ({0}={1}", row1.GetString("name"), ls_column);
                                else
                                    ls_value = ls_value + string.Format(" and (1<>1", row1.GetString("name"), ls_column);
                                break;
                            case "date":
                                ls_value = ls_value + string.Format(" and ({0}=date('{1}')", row1.GetString("name"), ls_column);
                                break;
                            case "datetime":
                                ls_value = ls_value + string.Format(" and ({0}=datetime('{1}')", row1.GetString("name"), ls_column);
                                break;
                            default:
                                ls_value = ls_value + string.Format(" and ({0}='{1}'", row1.GetString("name"), ls_column.Replace("~", "~~").Replace("'", "~'"));
                                break;
                        }

                        // Empty or null key values also accept null cells, e.g. an empty text key
                        // gives " and (name='' or isnull(name) ) ".
                        if (ls_column.Trim() == string.Empty || row[row1.GetString("name")]==null) { ls_value = ls_value + string.Format(" or isnull({0}) ", row1.GetString("name"));}
                        ls_value = ls_value + ") ";
                    }

                        // If none of the keys is present in the record, the whole call ends, not
                        // just this record, and later records are not processed.
                        if (ls_value == string.Empty) { return; }
                            // Example: with shopcode ahead of id in config, text shopcode "S1" and
                            // number id 5 give " 1=1  and (shopcode='S1')  and (id=5) ".
                            ls_value = " 1=1 " + ls_value;//类似1=1 shopcode="12" and 1=1 idps="ff"
                }

                if (ls_value != string.Empty)
                {
                    // Only the first match between ai_startrow and ai_endrow is updated; later
                    // duplicates keep their values.
                    li_row = dw.FindRow(ls_value, ai_startrow, ai_endrow);
                    
                    if (li_row <= 0)
                    {
                    	// InsertRow(0) appends a new row, which the column loop then fills; in
                    	// plain update mode an unmatched record is dropped.
                    	if(as_importfs=="ImportOrUpdateFromJson"){
                        	li_row = dw.InsertRow(0);
                    	}else continue; //可能是新订单过来的数据
                    }
                }

                // Drop and update lists are compared with case, unlike the key lists; an empty
                // as_updatecolumn selects every column that is not dropped.
                List<g.xdic> rows1 = this.config.FindAll(row1 => as_dropcolumn.IndexOf("," + row1.GetString("name") + ",") < 0 && (as_updatecolumn == string.Empty || ("," + as_updatecolumn + ",").IndexOf("," + row1.GetString("name") + ",") >= 0));
                foreach (g.xdic row1 in rows1)//守序
                {
                	
                    if (row1.GetString("type")!="column") { continue; }
                    ls_column = row1.GetString("name");

                    if (as_dropcolumn.IndexOf("," + ls_column + ",") >= 0) { continue; }

                    // Columns absent from the record keep their current cell value, so a partial
                    // record updates only what it carries.
                    if (!row.ContainsKey(ls_column)) { continue; }
                    // A null value clears the cell rather than writing 0 or an empty string.
                    if(row[ls_column]==null){
                    	dw.SetItemNull(li_row,ls_column);
                    	continue;
                    }
                    switch (row1.GetString("ColumnType").ToLower())
                    {
						case "int":
						case "decimal":
						case "long":
						case "number":
						case "double":
						case "int64":
						case "int32":
						case "short":
						case "real":
						case "ulong":
							// Every numeric kind is written through double.
							dw.SetItemDouble(li_row, ls_column, row.GetDouble(ls_column));
							break;
						case "date":
						case "datetime":
						case "time":
							ls_value = row.GetString(ls_column);
							// Text that does not parse as a date clears the cell instead of
							// keeping the old value.
							if(base_function.IsDateTime(ls_value))
								dw.SetItemDateTime(li_row, ls_column, DateTime.Parse(ls_value));
							else
								dw.SetItemNull(li_row, ls_column);
							break;
						default:							
                        	dw.SetItemString(li_row, ls_column, row.GetString(ls_column));
                        break;
                    }
                }
                // Only positional mode depends on this step; the keyed modes overwrite li_row with
                // the FindRow result.
                li_row++;
            }
        }
        // 数据集设置key
        public bool SetDataWindowKeyColumns(string ls_keycols)
        {
            // Only "column" entries are updated; other entries keep whatever KeyColumn value they
            // had, and the method returns true in every case.
            foreach (g.xdic dic in config)
            {//此处是否从window的参数获取则不行，但是从字段设置获取则可以设置关键字列                
                if (dic.GetString("type") != "column") { continue; }

                // Whole names are matched without regard to case, so a column "id" is not marked
                // as a key when the list contains "shopid".
                if (("," + ls_keycols.ToLower() + ",").IndexOf("," + dic.GetString("name").ToLower() + ",") >= 0)
                    dic["KeyColumn"] = "yes";
                else dic["KeyColumn"] = "no";
            }
            // The list is stored as given, without lowering.
            this.is_KeyColumn = ls_keycols;
            return true;
        }

        public bool SetItemText(int li_row, string colname, object data)
        {
            string srcx = string.Empty;
            string ls_coltype = string.Empty;
            string strValue = string.Empty;
            colname = colname.Trim();
            // Returns false when the trimmed name is not a column; otherwise it returns true, even
            // when a date value could not be used.
            if (!DataWindowColumnExists(colname)) { return false; }

            try{
                ls_coltype = Describe(colname + ".coltype");
            }catch(Exception e){
                // Any error from Describe comes out as a plain Exception with the same message.
                throw new Exception(e.Message);
            }
            // A length suffix is cut off, so "char(20)" becomes "char" and "decimal(2)" becomes
            // "decimal"; the case labels below are compared with case.
            if (ls_coltype.IndexOf("(") > 0)  ls_coltype = ls_coltype.Substring(0, ls_coltype.IndexOf("("));
            switch (ls_coltype)
            {
                case "date":
                case "datetime":
                    if (data is DateTime)
                    {
                        this.SetItemDateTime(li_row, colname, (DateTime)data);
                    }
                    else if (data is string && base_function.IsDateTime( data.ToString()))
                    {
                        this.SetItemDateTime(li_row, colname, DateTime.Parse(data.ToString()));
                    }
                    // A value that is neither a DateTime nor a date string leaves the cell
                    // unchanged.
                    break;
                case "int":
                case "long":
                case "decimal":
                case "number":
                case "double":
                    // double.Parse throws for text that is not a number, and data.ToString throws
                    // when data is null.
                    this.SetItemDouble(li_row, colname, double.Parse(data.ToString()));
                    break;
                default:
                    this.SetItemString(li_row, colname, data.ToString());
                    break;
            }
            return true;
        }

        public void SetTabsequence(string as_col, int li_tabsequence)
        {
            // Names are compared with case; because of the break, only the first match is changed,
            // and Modify runs only when a match exists.
            List<g.xdic> rows = this.config.FindAll(row => (row.GetString("name") == as_col));//守序
            if (rows != null && rows.Count > 0)
            {
                foreach (g.xdic row in rows)//守序
                {
                    row["tabsequence"] = li_tabsequence;
                    Modify(as_col + ".tabsequence=" + li_tabsequence);
                    break;
                }

            }
        }

        /// <summary>
        /// Numbers stay unquoted, dates are quoted or become null, and other text has ' and \
        /// doubled and is then quoted; e.g. "O'Brien" gives 'O''Brien' and an invalid date gives
        /// null.
        /// </summary>
        public string TextGenerateSQL(string ls_data, string ls_colType)
        {
            if (ls_data == null) return "null";
            switch (ls_colType.ToLower())
            {
                case "shortint":
                case "signle":
                case "ulong":
                case "long":
                case "int":
                case "numeric":
                case "decimal":
                case "double":
                case "money":
                case "bit":
                case "number":
                case "short":
                    break;
                case "date":
                case "datetime":
                    if (ls_data.Trim() == string.Empty || !base_function.IsDateTime(ls_data)) { ls_data = "null"; }
                    else { ls_data = "'" + ls_data + "'"; }
                    break;
                default:
                    ls_data = ls_data.Replace("'", "''").Replace("\\", "\\\\");
                    ls_data = "'" + ls_data + "'";
                    break;
            }
            // This catches blank numeric values, e.g. "" for a number type returns null; quoted
            // text never takes this branch because it is at least ''.
            if (ls_data.Trim() == string.Empty) { ls_data = "null"; }
            return ls_data;
        }

        public void UpdateFromJson(object obj1, string as_keycolumn, string as_updatecolumn = "", string as_dropcolumn = "",int ai_startrow = 0, int ai_endrow = 0)
        {
            // An empty as_keycolumn here means a positional update starting at ai_startrow.
            this.SetDataWindowData(obj1, as_keycolumn, as_updatecolumn, as_dropcolumn, "UpdateFromJson", ai_startrow, ai_endrow);
        }

        public void UpdateOrImportFromJson(object obj1,string as_keycolumn)
        {
            // Updates matched rows across the full row range and appends rows for unmatched
            // records, writing every column; an empty as_keycolumn makes SetDataWindowData return
            // at once.
            this.SetDataWindowData(obj1, as_keycolumn, "", "", "ImportOrUpdateFromJson");
        }

        public List<g.xdic> ToJson(int li_startrow,int li_endrow=0)
        {
        	// Forwards both bounds to ExportJson.
        	return this.ExportJson(li_startrow,li_endrow);        	
        }

        /// <summary>
        /// Copies each config column of dw_source row li_srow into row li_currentrow here, carrying
        /// nulls over as nulls. Returns false with no change when either row number is below 1 or
        /// li_srow is past the source's last row; li_currentrow is not checked against this
        /// control's row count.
        /// </summary>
        public bool uf_ShareRow(int li_currentrow, n_dwobject dw_source, int li_srow)
        {//itemchanged 专用
            string ls_column = string.Empty;
            if (li_currentrow <= 0) return false;
            if (li_srow <= 0) return false;
            if (dw_source.RowCount < li_srow) return false;//资料范围外儿
            foreach (g.xdic row in this.config)
            {
                ls_column = row.GetString("name");
                // Type is compared here without regard to case, unlike in SetDataWindowData.
                if (row.GetString("type").ToLower() != "column") { continue; }
               
                if(dw_source.IsItemNull(li_srow,ls_column)){
                	this.SetItemNull(li_currentrow,ls_column);
                	continue;
                }
                switch(row.GetString("ColumnType").ToLower()){
					case "int":
					case "decimal":
					case "long":
					case "number":
					case "int64":
					case "int32":
					case "double":
					case "ulong":
					case "uint":
					case "short":
					case "money":
						// Every numeric kind is copied through double.
						SetItemDouble(li_currentrow, ls_column, dw_source.IsItemNull(li_srow,ls_column)?0:dw_source.GetItemDouble(li_srow, ls_column));						
						break;
					case "datetime":
						SetItemDateTime(li_currentrow, ls_column, dw_source.GetItemDateTime(li_srow, ls_column));						
						break;
					case "date":
						SetItemDate(li_currentrow, ls_column, dw_source.GetItemDate(li_srow, ls_column));						
						break;
					default:
						SetItemString(li_currentrow, ls_column, dw_source.GetItemString(li_srow, ls_column));					
						break;
                }
            }
            return true;
        }

        /// <summary>
        /// Draws an up or down arrow on the header text object "&lt;column&gt;_t" and sorts by that
        /// column. It accepts "a"/"asc" and "d"/"desc" in any case; any other type returns after
        /// the old arrow is destroyed, leaving the sort unchanged.
        /// </summary>
        protected virtual void uf_sort(string as_column,string as_type)
        {
       		string ps_sortfile=string.Empty;
            string ls_column = as_column;
			try{			
            	// Any exception in this block is swallowed, and the default case's return still
            	// leaves the method.
            	Modify("destroy p_sort_picture");
            	switch(as_type.Trim().ToLower()){
               	case "a":
               	case "asc":
					Modify("destroy p_sort_picture");
               		ps_sortfile ="orderup.BMP";
               		break;
               		
               	case "d":
               	case "desc":
					Modify("destroy p_sort_picture");
               		ps_sortfile="orderdown.BMP";
               		break;
               	default:
               		return ;
            	}
			}catch{}
            // Places the arrow 50 units left of the header's right edge and centres it vertically,
            // e.g. X 100, Width 300, Y 10 and Height 60 give x 350 and y 23. int.Parse throws when
            // Describe does not return a number.
            int li_x = int.Parse(Describe(ls_column + "_t.X")) + (int.Parse(Describe(ls_column + "_t.Width")) - 50);
            int li_y = int.Parse(Describe(ls_column + "_t.Y")) + (int.Parse(Describe(ls_column + "_t.Height")) - 34) / 2;
            
            // The x attribute pairs the computed value with a ~t expression, so the position
            // follows the header when it is re-evaluated; height and width are fixed at 33 and 51.
            string ls_pb = string.Format("create bitmap(band=foreground filename='{0}' x='{1}~tInteger(describe(~'{2}_t.x~')) + (Integer(describe(~'{2}_t.Width~')) - 50)' y='{3}' height='33' width='51' border='0' name=p_sort_picture visible='1')",ps_sortfile,li_x.ToString(),ls_column,li_y.ToString());

			string ls_sortstr= ls_column + " "+as_type.Trim().Substring(0,1).ToUpper();
            // The sort expression is the column name followed by A or D, the first letter of the
            // type ("asc", "d" ...).
            SetSort(ls_sortstr);
			// The arrow is created only after the rows are sorted.
			Sort();
			
			Modify(ls_pb);			
        }
        protected override void WndProc(ref System.Windows.Forms.Message msg)
        {            
            // With no DataWindow object, or one ending in ".psr" in any case, every message passes
            // to the base unchanged.
            if (string.IsNullOrEmpty(this.DataWindowObject) || this.DataWindowObject.ToLower().EndsWith(".psr"))
            {
                base.WndProc(ref msg);
            }
            else if (msg.Msg == 0x0200 && g.xcfg.Default.GetInt32("dw.nomousemove", 0) == 1)//WM_MOUSEMOVE
            {
                // When the "dw.nomousemove" setting is 1, mouse moves are dropped without reaching
                // the base control.
                msg.Result = IntPtr.Zero;
            }
            else if (msg.Msg == 0x00A1)//WM_NCLBUTTONDOWN
            {
                // Minimise and close clicks on the caption are dropped, so those buttons do
                // nothing; a maximise click is processed first and then raises ControlBoxClicked
                // with null event data.
                switch (msg.WParam.ToInt32())
                {
                    case 9://HTMAXBUTTON
                        base.WndProc(ref msg);
                        if (ControlBoxClicked != null)
                        {
                            ControlBoxClicked(this, null);
                        }
                        break;
                    case 8://HTMINBUTTON
                    case 20://HTCLOSE
                        break;
                    default:
                        base.WndProc(ref msg);
                        break;
                }
            }
            else if (msg.Msg == 0x00A3)//WM_NCLBUTTONDBLCLK
            {
                // A caption double-click is processed normally and then also raises
                // ControlBoxClicked.
                base.WndProc(ref msg);
                if (ControlBoxClicked != null)
                {
                    ControlBoxClicked(this, null);
                }
            }
            else
            {
                base.WndProc(ref msg);
            }
        }
        
        private void LoadEmptyConfig() {
            this.LoadConfig(null);
        }
   } 
}
