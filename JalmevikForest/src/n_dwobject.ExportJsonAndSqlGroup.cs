/*
 * Extends a DataWindow control with row cleanup, export, SQL rewriting and layout queries.
 * ExportJson turns a range of rows from a chosen buffer into a list of dictionaries, one per row,
 * keyed by column name, walking the column metadata in config for each row. DynamicSQLGroup
 * rewrites the stored select (__is_sql) into a group-by query and passes the select-list parsing
 * to __DynamicSQLGroup. It then writes the result back into is_sql, is_groupfs and the control's
 * Table.Select. GetEQData formats one cell as a SQL literal, and the remaining methods report the
 * max/min value, column type, width, fixed column syntax or stored fields.
 */
using System;

namespace Jalmevik.Forest
{
	public partial class n_dwobject : Sybase.DataWindow.DataWindowControl
	{
		/// <summary>
		/// Deletes matching rows from the primary buffer and always returns true. The find
		/// expression is taken from the argument, else from is_FindStr, else built from
		/// is_FirstColumn. New rows the user never modified are always deleted as well.
		/// </summary>
		public bool DeleteEmptyRow(string as_FindStr = "")
		{
			string ls_findStr = string.Empty;
			int li_row = 0;
			string ls_coltype = string.Empty;

			if (as_FindStr != string.Empty)
			{
				ls_findStr = as_FindStr;
			}
			else
			{
				if (is_FindStr == string.Empty)
				{
					if (is_FirstColumn == string.Empty)
					{
						// An expression that never matches, so only the new-and-unmodified clause
						// below can select rows.
						ls_findStr = "1<>1";
					}
					else
					{
						ls_coltype = Describe(is_FirstColumn + ".coltype");
						// Drops the size suffix ("char(20)" becomes "char") so the type can be matched in the
						// switch below.
						if (ls_coltype.IndexOf("(") > 0) ls_coltype = ls_coltype.Substring(0, ls_coltype.IndexOf("("));
						switch (ls_coltype)
						{
							case "char" :
								// For a text first column, an empty string counts as empty as well
								// as null; other types only test for null.
								ls_findStr = "(isnull(" + is_FirstColumn + ") or " + is_FirstColumn + "='')";
								break;
							default:
								ls_findStr = "isnull(" + is_FirstColumn + ")";
								break;
						}
					}
				}
				else
				{
					ls_findStr = is_FindStr;
				}
			}
			// The OR binds loosest, so a supplied expression such as "a=1 and b=2" stays grouped
			// ahead of the added clause.
			ls_findStr = ls_findStr + " or (isRowNew() and (not isRowModified())) ";

			// Each search restarts at row 1 because DeleteRow shifts later rows up. Searching from
			// the old position would skip the row that moved into it.
			li_row = FindRow(ls_findStr, 1, RowCount);
			while (li_row > 0)
			{
				DeleteRow(li_row);
				li_row = FindRow(ls_findStr, 1, RowCount);
			}

			return true;
		}

		/// <summary>
		/// Same export, read from the primary buffer.
		/// </summary>
		public System.Collections.Generic.List<g.xdic> ExportJson(int li_startrow,int li_endrow = 0,string option = "",string as_droprow = "")
		{
			return ExportJson(Sybase.DataWindow.DataBuffer.Primary,li_startrow, li_endrow, option, as_droprow);
		}

		/// <summary>
		/// Returns one dictionary per exported row, in row order, with column names as keys. When
		/// li_startrow and li_endrow are both 0, every row is exported. An end of 0 with a start
		/// exports just the start row, and a negative end runs to the end of the buffer. The option
		/// string selects columns and rows and switches on drop-down display values and null
		/// output. as_droprow lists row numbers to skip, or carries "exportcolumn=" when option
		/// gave no column list.
		/// </summary>
		public System.Collections.Generic.List<g.xdic> ExportJson(
			Sybase.DataWindow.DataBuffer bf,int li_startrow, int li_endrow = 0, string option = "", string as_droprow = "")
		{
			System.Collections.Generic.List<g.xdic> jaData = new System.Collections.Generic.List<g.xdic>();
			g.xdicstring jsQuery = new g.xdicstring();
			
			string dropColumn = string.Empty; 
			string exportColumn = string.Empty;
			
			// "dddw=yes" anywhere in the option, in any case, switches drop-down columns to their
			// displayed text instead of the stored value.
			string dddw = option.ToLower().IndexOf("dddw=yes") >= 0 ? 
				"YES" : "NO";
			// With exportnull=yes, a null non-text column is written as a null entry; otherwise it
			// is left out of that row's dictionary.
			bool exportnull = option.ToLower().IndexOf("exportnull=yes") >= 0;
			string findstr = string.Empty;
			
			int li_newrow;
			string columnname = string.Empty;
			string moneyType = string.Empty;
			int digits = 0;
			bool handlerDeleted = false;
			
			if( li_startrow == 0 && li_endrow == 0)
			{
				li_startrow = 1;
				// -1 is resolved below to the row count of the chosen buffer.
				li_endrow = -1;
			}
			else
			{
				if (li_endrow == 0) li_endrow = li_startrow;
			}
			
			
			if( li_endrow < 0)
			{
				switch(bf)
				{
					case Sybase.DataWindow.DataBuffer.Primary:
						li_endrow = base.RowCount;
						break;
						
					// handlerDeleted is passed as the last argument of every IsItemNull and
					// GetItem call below. It is set only when the end row is resolved here, so an
					// explicit range on the delete buffer leaves it false.
					case Sybase.DataWindow.DataBuffer.Delete:
						li_endrow = DeletedCount;
						handlerDeleted = true;
						break;
						
					case Sybase.DataWindow.DataBuffer.Filter:
						li_endrow = FilteredCount;
						break;
				}			
			}
			
			// An end row past the primary buffer is capped at its row count.
			if( bf == Sybase.DataWindow.DataBuffer.Primary && li_endrow > base.RowCount)
				li_endrow = RowCount;
			
			if(option != string.Empty)
			{
				// This branch handles name=value lists that carry a "name:value" filter or an
				// exportnull flag. Plain "exportcolumn=a,b" and bare filters such as "status=1"
				// fall to the else branch.
				if( ( option.IndexOf("&") > 0 || option.IndexOf("=") > 0 ) 
					 && (option.IndexOf(":") > 0 || option.ToLower().IndexOf("exportnull=") >= 0)){
					string s = "findstr=";
					// exportcolumn=column1,column2,...
					// findstr=name:value&exportnull=yes
					// findstr=jsonsmv:rowchange:1&exportnull=yes&exportcolumn=bankcode,entry_id
					// A findstr followed by more options is read with them, name by name, below.
					if( option.ToLower().StartsWith(s) && option.IndexOf("&") < 0)
					{
						// A lone "findstr=status:1" becomes the filter "status=1"; the colon
						// stands in for the equals sign, which would otherwise split the option.
						findstr = System.Text.RegularExpressions.Regex.Replace(option,s,"",System.Text.RegularExpressions.RegexOptions.IgnoreCase);		
						findstr = findstr.Replace(":","=");
					}
					else
					{
						// An option that begins with exportnull= is not parsed further; only the
						// exportnull and dddw flags read above apply.
						if( !option.ToLower().StartsWith("exportnull=") ) 
						{
							// jsQuery keys are read below as ExportColumn, DropColumn and FindStr.
							// If any read throws, the assignments after it are skipped and keep
							// their empty defaults.
							ForestJson.ImportQueryString(jsQuery,option);
							try
							{
								// Each list is wrapped in commas so that IndexOf matches whole
								// names only. For example, ",a,b," contains ",a," but not ",ab,".
								// A missing key reads as empty, which leaves that option unused.
								exportColumn = "," + jsQuery["ExportColumn"] + ",";
								dropColumn = "," + jsQuery["DropColumn"] + ",";
								findstr = jsQuery["FindStr"].Replace(":","=");
							}
							catch
							{
							}
						}
					}
				}
				else
				{
					if( option.ToLower().StartsWith("exportcolumn="))
					{
						// 13 is the length of "exportcolumn=". An empty list leaves exportColumn
						// empty, meaning every column is exported.
						exportColumn =  option.Substring(13) == string.Empty ? "" : ("," + option.Substring(13) + ",");
					}
					else
					{
						// Any other option is used as the row filter itself, with a "dddw=yes"
						// flag removed. A lone "dddw=yes" leaves the filter empty.
						findstr = option.Replace("dddw=yes","");
					}
				}
				
			}
			
			// Lets callers put the column list in the last argument. It is then lowercased and no
			// rows are dropped by number.
			if( exportColumn == string.Empty && as_droprow.StartsWith("exportcolumn="))
			{
				exportColumn  = "," + as_droprow.Replace("exportcolumn=","").ToLower() + ",";
				as_droprow = string.Empty;
			}
			else
				as_droprow = "," + as_droprow.ToLower() + ",";
			
			for(int i = li_startrow;i <= li_endrow;i++)
			{
				if( as_droprow.IndexOf("," + i.ToString() + ",") >= 0) continue;		
				// The filter is applied only to the primary buffer; deleted and filtered rows are
				// exported unfiltered.
				if( findstr != string.Empty  && bf == Sybase.DataWindow.DataBuffer.Primary)
				{
					try
					{					
						// Searching the range i..i tests just row i: a positive result means it
						// matches.
						li_newrow = base.FindRow(findstr,i,i);
					}
					catch
					{//ignore error;
						// A filter that cannot be evaluated lets the row through.
						li_newrow = i;
					}
					if( li_newrow <= 0)  continue;		
				}							
				
				g.xdic ojMain = new g.xdic();
				
				// config holds one metadata entry per DataWindow object. Only detail-level columns
				// and computed fields are exported; summary-band items are left out.
				foreach(g.xdic row in config)
				{
					if( row.GetString("type") != "column" && row.GetString("type") != "compute") continue;
					if( row.GetString("band") == "summary") continue;
					
					columnname = row.GetString("name");
					
					// A length under 3 means no list was given, since an empty list wrapped in
					// commas is just ",,". The export list is compared in lowercase, the drop list
					// as written.
					if(exportColumn.Length >= 3 && exportColumn.IndexOf("," +  columnname.ToLower() + ",") < 0) continue;
					if(dropColumn.Length >= 3 && dropColumn.IndexOf("," +  columnname + ",") >= 0 ) continue;
					
					
					try
					{
						// Null text columns go on to the type switch and become empty strings.
						// Null values of other types are written as null only when exportnull is
						// set. A column that cannot be read is skipped for this row.
						if( base.IsItemNull(i,columnname,bf,handlerDeleted) && row.GetString("ColumnType").ToLower() != "char")
						{
							if(exportnull)
								ojMain[columnname] = null;
							continue;
						}
					}
					catch
					{
						continue;
					}
					
					digits = 0;	
					
					switch(dddw)
					{
						case "YES" :
							
							// Only entries whose d_dddw_name has at least four characters are
							// treated as drop-downs.
							if(row.GetString("d_dddw_name").Length >= 4 ) 
							{
								try
								{
									// Evaluates LookupDisplay on row i to get the text the
									// drop-down shows for the stored value.
									ojMain[columnname] = base.Describe("Evaluate('LookupDisplay(" + columnname + ")', " + i.ToString() + ")");						
								}
								catch
								{
									// On failure the break leaves the dddw switch, and the raw
									// value is exported by the type switch below.
									break;
								}
								continue;
							}
							break;
							
					}
					
					
					// Text and dates are stored directly and move on to the next column. Numeric
					// types only choose the rounding digits, and the value is read after the
					// switch.
					switch(row.GetString("ColumnType").ToLower()) 
					{
						case "char":
							ojMain[columnname] = base.IsItemNull(i,columnname,bf,handlerDeleted) ? string.Empty : base.GetItemString(i,columnname,bf,handlerDeleted);							
							continue;
						case "int":
						case "long":
						case "number":
						case "int32":
							digits = 0;
							break;
						case "datetime":
						case "date":
							ojMain[columnname] = base.GetItemDateTime(i,columnname,bf,handlerDeleted);
							continue;
						case "decimal":
						case "money":
						case "double":
							
							// Digits come from a "0." format: "0.00" keeps 2 and "0.00%" keeps 4,
							// two extra for the percent scaling. Any other format keeps 2.
							digits = row.GetString("format").StartsWith("0.") ? 
								row.GetString("format").Replace("0.","").Replace("%","").Length + (row.GetString("format").EndsWith("%") ? 2 : 0) : 2;
							break;
						default:
							moneyType = row.GetString("format");
							if(moneyType.StartsWith("0."))
							{
								digits = moneyType.StartsWith("0.") ? 
									moneyType.Replace("0.","").Replace("%","").Length + (moneyType.EndsWith("%") ? 2 : 0) : 2;
							}
							else
							{
								digits = 2;
							}
							
							break;
					}
					
					try
					{
						// Math.Round on a decimal rounds half to even, so 0.125 with two digits
						// gives 0.12 and 2.5 with none gives 2.
						ojMain[columnname] = Math.Round(base.GetItemDecimal(i,columnname,bf,handlerDeleted) , digits ); 
					}
					catch
					{
						try
						{
							// A value that cannot be read as a decimal is exported as its text, or
							// as an empty string when null.
							ojMain[columnname] = base.IsItemNull(i,columnname,bf,handlerDeleted) ?
								string.Empty : base.GetItemString(i,columnname,bf,handlerDeleted);
						}
						catch					
						{
						}
					}
				}
				jaData.Add(ojMain);
			}
			
			return jaData;
		}

		/// <summary>
		/// Returns the largest value of the column over all rows, as text, or an empty string when
		/// the column does not exist.
		/// </summary>
		public virtual string GetColumnMaxvalue(string colname)
		{
			string ls_Result = string.Empty;
			if(DataWindowColumnExists(colname)) ls_Result = base.Describe("evaluate('max(" + colname + " for all)',1)");
			return ls_Result;
		}
		
		/// <summary>
		/// Same as the maximum, but returns the smallest value.
		/// </summary>
		public virtual string GetColumnMinvalue(string colname)
		{
			string ls_Result = string.Empty;
			if(DataWindowColumnExists(colname)) ls_Result = base.Describe("evaluate('min(" + colname + " for all)',1)");
			return ls_Result;
		}

		/// <summary>
		/// Returns the lowercased column type without its size, so "char(20)" gives "char".
		/// </summary>
		public string GetColumnType(string ls_colname)
		{
			string ls_type = string.Empty;
			ls_type = base.Describe(ls_colname + ".coltype").ToLower();
			if(ls_type.IndexOf("(") > 0)ls_type = ls_type.Substring(0,ls_type.IndexOf("("));
			return ls_type;
		}
		
		public string GetCurrentColumnName(System.Drawing.Point MousePosition)
		{
			return GetCurrentColumnName(MousePosition.X,MousePosition.Y,il_postion);
		}
		
		/// <summary>
		/// Always returns is_CurrentColumn; the coordinates and position are not used.
		/// </summary>
		public string GetCurrentColumnName(int MouseX,int MouseY,int li_postion)
		{
			return is_CurrentColumn;
		}

		/// <summary>
		/// Always returns an empty string.
		/// </summary>
		public string GetDataWindowDataGroup()
		{
			return string.Empty;
		}
		
		public string GetDataWindowKeyColumns()
		{
			return is_KeyColumn;
		}
		
		// 获得DW风格
		public string GetDataWindowStyle()
		{
			return is_Style;
		}
		
		public string GetDataWindowTableQuery()
		{
			// Always returns an empty string.
			return string.Empty;
		}
		
		/// <summary>
		/// Rebuilds the stored select as a group-by query and returns the new SQL. Columns kept in
		/// the output are as_group plus every visible detail column or computed field not named in
		/// as_dropcolumn. Other plain select items become null, and aggregate calls are kept as
		/// they are. The new SQL is applied to the control and saved in is_sql, with the group list
		/// saved in is_groupfs. Returns null unless is_QueryType is "select".
		/// </summary>
		public string DynamicSQLGroup(string as_sql,string as_group,string as_dropcolumn)
		{
			int li_pos = 0;
			string ls_where = string.Empty;
			string ls_from = string.Empty;
			string ls_group = string.Empty;
			string ls_select = string.Empty;
			string ls_from_where = string.Empty;
			System.Collections.Generic.List<g.xdic> rows;
			
			if( is_QueryType.ToLower() != "select" ) return null;
			// The as_sql argument is replaced here, so the query always comes from __is_sql,
			// lowercased and trimmed.
			as_sql = __is_sql.ToLower().Trim();
			ls_group = "," + as_group + ",";
			as_dropcolumn = "," + as_dropcolumn + ",";

			
			rows = __iConfig.FindAll( (row) => row.GetString("band")=="detail" && row.GetInt32("visible")==1 &&
				                          (row.GetString("type") == "column" || row.GetString("type") == "compute"));
			foreach(g.xdic row in rows)
			{
				if( as_dropcolumn.IndexOf("," + row.GetString("name") + ",") >= 0)
				{
					// Dropped columns are hidden by zero width; kept ones get their configured
					// width back and join the group list.
					Modify(row.GetString("name") + ".width=0");						
				}
				else
				{
					Modify(row.GetString("name") + ".width=" + row.GetString("width"));						
					ls_group = ls_group + row.GetString("name") + ",";
				}
  			}
			// The text before the first "from " is the select list and the rest is split into from
			// and where parts. When no "from " appears after the start, all three parts stay
			// empty.
			li_pos = as_sql.IndexOf("from ");
			if(li_pos > 0 ) 
			{
				ls_from = as_sql.Substring(li_pos);
				ls_from_where = as_sql.Substring(0,li_pos);
			}
			li_pos = ls_from.IndexOf("where ");
			if(li_pos > 0) 
			{
				ls_where = ls_from.Substring(li_pos);
				ls_from = ls_from.Substring(0,li_pos);
			}
			
			// Any existing group by is cut off both parts so the new one can be appended.
			li_pos = ls_where.IndexOf("group by");
			if(li_pos > 0 )ls_where = ls_where.Substring(0,li_pos);
			li_pos = ls_from.IndexOf("group by");
			if(li_pos > 0 )ls_from = ls_from.Substring(0,li_pos);

			// Element 0 is the rewritten select list; element 1 is the comma-separated group-by
			// expressions.
			string[] ls_sels =__DynamicSQLGroup(ls_from_where,ls_group);
			ls_select = "select " + ls_sels[0] + " " + ls_from + " " + ls_where  + "\r\n group by " + ls_sels[1] ;
			// Line breaks are removed so the stored group list is one line.
			is_groupfs = ls_sels[1].Replace("\r\n","").Replace("\n","");
			Modify("DataWindow.Table.Select=\"" + ls_select + "\"" );
			is_sql = ls_select;
			return ls_select;
		}

		/// <summary>
		/// Parses a select list written one item per line. It returns the rewritten list and the
		/// group-by expressions built from the items named in groups.
		/// </summary>
		private string[] __DynamicSQLGroup(string ls_column,string groups )
		{
			string[] las_column = null;
			string s = string.Empty;
			System.Text.StringBuilder sbColumn = new System.Text.StringBuilder();
			System.Text.StringBuilder sbCompute = new System.Text.StringBuilder();
			string ls_temp = string.Empty ;
			int li_pos = 0;
			string lsColumn = string.Empty;
			// Drops any from clause and a leading "select" line, which is 8 characters or 10 with
			// a line break in front.
			li_pos = ls_column.IndexOf("\r\nfrom ");
			if( li_pos > 0) ls_column = ls_column.Substring(0,li_pos);
			if(ls_column.StartsWith("select\r\n")) ls_column = ls_column.Substring(8);
			if(ls_column.StartsWith("\r\nselect\r\n")) ls_column = ls_column.Substring(10);
			
			
			// Splitting on line breaks assumes each select item sits on its own line.
			las_column =ls_column.Split(new string[]{"\r\n"},System.StringSplitOptions.None);
			// Doubling every comma gives each name its own pair: ",a,b," becomes ",,a,,b,,". A
			// search for ",b," then matches, and so does ",b,," for an item that still carries its
			// trailing comma.
			groups = ("," + groups + ",").Replace(",",",,");
			foreach(string sVar in las_column)
			{
				s = sVar.Trim().ToLower();
				// Lines under five characters, such as a lone comma or "select", are not select
				// items.
				if( s.Length < 5)
				{
					continue;
				}
				li_pos = s.StartsWith("\t")  ? 1 : -1; //修改TAB字符为1个单位长度 
				while( li_pos > 0)
				{
					s = s.Substring(1);
					li_pos = s.StartsWith("\t")  ? 1 : -1;
				}
				// A group-by line ends the list.
				if( s.Trim().StartsWith("group by") )
				{
					break; //没有下一列
				}
				
				//需要处理select语句查询出来的int类性列的Sum,Max,Min这些函数操作, 经测试, SUM(select_explan.flag_man)只会返回null的bug
				if(s.StartsWith("sum(") || s.StartsWith("max(") || s.StartsWith("min(") || s.StartsWith("count(") 
					|| s.StartsWith("round(sum(") || s.StartsWith("round(max(") || s.StartsWith("round(min(") )
				{
					// Aggregate calls are kept as they are and are not added to the group by.
					sbColumn.AppendLine(s);
					continue;
				}
				// An aliased item is matched by its alias, and the alias keeps any trailing comma.
				// "t.amt as total," is matched as "total,".
				li_pos = s.IndexOf(" as ");
				if(li_pos >= 0)
				{
					lsColumn = s.Substring(li_pos + 4);
					if(groups.IndexOf("," + lsColumn + ",") < 0)
					{
						// Items not being grouped are replaced by a null of the same name, so the
						// result keeps every column. For example, "t.amt as total," becomes "null
						// as total,".
						ls_temp = "null as " + lsColumn;
						sbColumn.AppendLine(ls_temp);
					}
					else
					{
						sbColumn.AppendLine(s);
						// The group by takes the expression before " as ", followed by a comma and
						// a line break.
						ls_temp = s.Substring(0,li_pos) + ",";
						sbCompute.Append(ls_temp).Append("\r\n");
					}
				}
				else
				{
					// Without an alias, the name after the table prefix is compared. An unprefixed
					// item is compared whole; like the names above, a trailing comma still matches
					// in the doubled-comma list.
					li_pos = s.IndexOf(".");
					if(li_pos < 0 ) 
						lsColumn = s;
					else
						lsColumn = s.Substring(li_pos + 1);
					if(groups.IndexOf("," + lsColumn + ",") < 0)
					{
						ls_temp = "null as " + lsColumn;
						sbColumn.AppendLine(ls_temp);
					}
					else
					{
						sbColumn.AppendLine(s);
						ls_temp = s;
						sbCompute.Append(ls_temp).Append("\r\n");
					}
					
				}
			}
			
			// Trims the final separator: a trailing ",\r\n" loses 3 characters, otherwise a
			// trailing "\r\n" loses 2. For example, "t.dept,\r\n" becomes "t.dept".
			if(sbCompute.ToString().EndsWith(",\r\n"))
			{
				sbCompute.Length -= 3;
			}
			else
			{
				sbCompute.Length -= sbCompute.Length == 0 ? 0 : 2;
			}
			
			return new string[] {sbColumn.ToString() ,sbCompute.ToString()};
		}
		
		
		/// <summary>
		/// Returns the right edge of the widest visible object, scaled by the DataWindow units
		/// setting. Returns 0 when no DataWindow object is assigned.
		/// </summary>
		public int GetDataWindowWidth()
		{
			if(base.DataWindowObject == string.Empty) return 0;
			
			int li_theory_width = 0;
			string ls_band = string.Empty;
			string ls_temp = string.Empty;
			int li_units = 0;
			string ls_visible = string.Empty;
			
			// ls_band holds the units setting despite its name.
			ls_band = this.Describe("DataWindow.units");
			
			string[] ass_column = ObjectList.Split(new char[]{','});
			foreach(string s in ass_column)
			{
				//ignore ","
				if(s.Trim() == string.Empty)
				{
					continue;
				}

				ls_visible = this.Describe(s + ".visible");
				// Objects whose visible property reads "0" or empty are left out of the width.
				if(ls_visible == "0" || ls_visible == string.Empty)
				{
					continue;
				}

				try
				{
					// An object whose x or width does not parse as an integer is skipped.
					li_theory_width = int.Parse(Describe(s + ".x")) + 
						int.Parse(Describe(s + ".width"));
					if( li_theory_width > li_units)
					{ //横坐标+控件宽度超过了本宽度时
						li_units = li_theory_width;
					}
				}
				catch
				{
					//ignore error;
				}
			}
			// Units "0" divide by 4, "2" by 10 and "3" by 26, truncating; "1" and unknown values
			// are returned unscaled. For example, a right edge of 1000 with units "2" gives 100.
			switch(ls_band)
			{
				case "0" : 
					li_units =(int)(li_units / 4d);break;
				case "1" :
					break;
				case "2" :
					li_units /= 10;break;
				case "3" :
					li_units /= 26;break;
			}
			
			return li_units;
		}
		
		// 获得Column的Syntax
		public string GetDwColumnSyntax()
		{
			string ls_dw_column = string.Empty;
			// A fixed DataWindow syntax in units=1 with an empty header, footer and summary. It
			// has a table of column-metadata fields (band, column name, title, types, sizes,
			// visibility, position, key, identity, drop-down name, expression, format, id). It
			// shows one bordered coltitle column and a today() compute in the detail band.
			ls_dw_column = "release 12.5;\r\ndatawindow(units=1 timer_interval=0 color=16777215 brushmode=0 transparency=0 gradient.angle=0 gradient.color=8421504 gradient.focus=0 gradient.repetition.count=0 gradient.repetition.length=100 gradient.repetition.mode=0 gradient.scale=100 gradient.spread=100 gradient.transparency=0 picture.blur=0 picture.clip.bottom=0 picture.clip.left=0 picture.clip.right=0 picture.clip.top=0 picture.mode=0 picture.scale.x=100 picture.scale.y=100 picture.transparency=0 processing=1 HTMLDW=no print.printername='' print.documentname='' print.orientation = 0 print.margin.left = 24 print.margin.right = 24 print.margin.top = 24 print.margin.bottom = 24 print.paper.source = 0 print.paper.size = 0 print.canusedefaultprinter=yes print.prompt=no print.buttons=no print.preview.buttons=no print.cliptext=no print.overrideprintjob=no print.collate=yes print.background=no print.preview.background=no print.preview.outline=yes hidegrayline=no showbackcoloronxp=no picture.file='' grid.lines=0 )\r\nheader(height=0 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\nsummary(height=0 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\nfooter(height=0 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\ndetail(height=24 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\ntable(column=(type=char(20) updatewhereclause=yes name=band dbname='band' )\r\n column=(type=char(30) updatewhereclause=no name=columnname dbname='ColumnName' )\r\n column=(type=char(50) updatewhereclause=no name=coltitle dbname='colTitle' )\r\n column=(type=char(30) updatewhereclause=no name=dwcolumntype dbname='dwColumnType' )\r\n column=(type=char(30) updatewhereclause=no name=columntype dbname='ColumnType' )\r\n column=(type=char(20) updatewhereclause=no name=type dbname='type' )\r\n column=(type=char(30) updatewhereclause=no name=ctype dbname='CType' )\r\n column=(type=number updatewhereclause=no name=columnlength dbname='ColumnLength' )\r\n column=(type=number updatewhereclause=no name=columndot dbname='ColumnDot' )\r\n column=(type=number updatewhereclause=no name=usertype dbname='UserType' )\r\n column=(type=number updatewhereclause=no name=visible dbname='visible' initial='0' )\r\n column=(type=number updatewhereclause=no name=colvisible dbname='colVisible' )\r\n column=(type=char(30) updatewhereclause=no name=typename dbname='TypeName' )\r\n column=(type=char(10) updatewhereclause=no name=keycolumn dbname='keycolumn' initial='no' )\r\n column=(type=char(10) updatewhereclause=no name=identity dbname='Identity' initial='no' )\r\n column=(type=char(10) updatewhereclause=no name=updateenabled dbname='UpdateEnabled' initial='no' )\r\n column=(type=char(20) updatewhereclause=no name=withfh dbname='withfh' )\r\n column=(type=number updatewhereclause=no name=colx dbname='ColX' )\r\n column=(type=number updatewhereclause=no name=coly dbname='ColY' )\r\n column=(type=number updatewhereclause=yes name=x dbname='x' initial='0' )\r\n column=(type=number updatewhereclause=yes name=y dbname='y' initial='0' )\r\n column=(type=number updatewhereclause=no name=dw_width dbname='dw_width' )\r\n column=(type=number updatewhereclause=no name=dw_height dbname='dw_height' )\r\n column=(type=number updatewhereclause=yes name=tabsequence dbname='tabsequence' initial='0' )\r\n column=(type=char(30) updatewhereclause=yes name=d_dddw_name dbname='d_dddw_name' )\r\n column=(type=char(10) updatewhereclause=yes name=autoretreive dbname='AutoRetreive' initial='no' )\r\n column=(type=char(100) updatewhereclause=yes name=expression dbname='Expression' )\r\n column=(type=char(30) updatewhereclause=yes name=format dbname='format' )\r\n column=(type=char(30) updatewhereclause=yes name=ComputeColumn dbname='ComputeColumn' )\r\n column=(type=char(30) updatewhereclause=yes name=ComputeFormat dbname='ComputeFormat' )\r\n column=(type=number updatewhereclause=yes name=id dbname='id' )\r\n )\r\ntext(band=header alignment='0' text='Coltitle' border='0' color='33554432' x='5' y='1' height='19' width='109' html.valueishtml='0'  name=coltitle_t visible='1'  font.face='Tahoma' font.height='-12' font.weight='400'  font.family='2' font.pitch='2' font.charset='0' background.mode='2' background.color='1073741824' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\ncolumn(band=detail id=3 alignment='2' tabsequence=32766 border='6' color='0' x='6' y='3' height='19' width='108' format='[general]' html.valueishtml='0'  name=coltitle visible='1' edit.limit=0 edit.case=any edit.focusrectangle=no edit.autoselect=no  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='67108864' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\ncompute(band=detail alignment='0' expression='today()'border='0' color='0' x='1' y='35' height='14' width='3' format='[general]' html.valueishtml='0'  name=date_1 visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='67108864' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\nhtmltable(border='1' )\r\nhtmlgen(clientevents='1' clientvalidation='1' clientcomputedfields='1' clientformatting='0' clientscriptable='0' generatejavascript='1' encodeselflinkargs='1' netscapelayers='0' pagingmethod=0 generatedddwframes='1' )\r\nxhtmlgen() cssgen(sessionspecific='0' )\r\nxmlgen(inline='0' )\r\nxsltgen()\r\njsgen()\r\nexport.xml(headgroups='1' includewhitespace='0' metadatatype=0 savemetadata=0  template=(comment='' encoding='UTF-16LE' name='dw_column' xml='<?xml version=~'1.0~' encoding=~'UTF-16LE~' standalone=~'no~'?><dw_column><dw_column_row __pbband=~'detail~'><columnname/><coltitle>coltitle</coltitle><columntype/><ctype/><columnlength/><columndot/><usertype/><visible/><typename/><colx/><coly/></dw_column_row></dw_column>'))\r\nimport.xml()\r\nexport.pdf(method=0 distill.custompostscript='0' xslfop.print='0' )\r\nexport.xhtml()\r\n ";
			return ls_dw_column;
		}


		/// <summary>
		/// Returns one cell as a SQL literal: dates, datetimes and text are quoted with embedded
		/// quotes doubled, and null values become the keyword null. With keepdata "no", the
		/// column's display format is used for dates and numbers. With "eData", the passed text
		/// replaces the cell value but is still quoted by type. Returns an empty string for an
		/// unknown column.
		/// </summary>
		public string GetEQData(int li_current_row, string colname, Sybase.DataWindow.DataBuffer bf,  string eData,string keepdata = "yes")
		{
			string ls_data = string.Empty;
			string ls_coltype = string.Empty;
			string ls_format = string.Empty;	
			
			colname = colname.Trim();
			
			if(! DataWindowColumnExists(colname)) 
				return string.Empty;
			
			try
			{
				ls_coltype = Describe(colname + ".coltype");
			}
			catch(Exception ex)
			{
				// The failure is rethrown as a plain Exception carrying only the original message.
				throw new Exception(ex.Message);
			}
			
			
			if(keepdata == "no")
			{
				try
				{
					ls_format =  base.Describe(colname + ".format");
				}
				catch
				{
				}
				
				// "[general]" (matched at index 1) and formats containing "?" are cleared, so
				// numbers fall back to default ToString output.
				if(ls_format.ToLower().IndexOf("general") > 0 || ls_format.IndexOf("?") >= 0 )
					ls_format = string.Empty;
			}
			
			if(ls_coltype.IndexOf("(") > 0) 
				ls_coltype = ls_coltype.Substring(0,ls_coltype.IndexOf("("));
			
			
			ls_data = string.Empty;
			switch(ls_coltype)
			{
				case "date" :
					ls_data = base.IsItemNull(li_current_row,colname, bf,false) ? "null" : 
							base.GetItemDate(li_current_row,colname, bf,false).ToString("yyyy-MM-dd");
					break;
				case "datetime":
					// "[longdate]" and "yyyy-mm-dd" give a date-only literal. Every other format,
					// including the empty one used when keepdata is not "no", keeps time to
					// milliseconds.
					switch(ls_format.ToLower())
					{
						case "[longdate]":
						case "yyyy-mm-dd":
							ls_format = "yyyy-MM-dd";
							break;
						case "[shortdate] [time]":
						case "yyyy-mm-dd hh:mm:ss":
							ls_format = "yyyy-MM-dd HH:mm:ss.fff";
							break;
						default:
							ls_format = "yyyy-MM-dd HH:mm:ss.fff";
							break;
					}
					ls_data = base.IsItemNull(li_current_row,colname, bf,false) ? "null" : 
						base.GetItemDateTime(li_current_row,colname, bf,false).ToString(ls_format);
					break;
				case "long":
					// Long values are written with the "0" format, with no decimals or separators.
					ls_data = base.IsItemNull(li_current_row,colname, bf,false) ? "null" : 
							base.GetItemDecimal(li_current_row,colname, bf,false).ToString("0");
					break;
				case "decimal" :
					ls_data = base.IsItemNull(li_current_row,colname, bf,false) ? "null" : 
							base.GetItemDouble(li_current_row,colname, bf,false).ToString(ls_format);
					break;
				case "double" :
					ls_data = base.IsItemNull(li_current_row,colname, bf,false) ? "null" : 
							base.GetItemDecimal(li_current_row,colname, bf,false).ToString(ls_format);
					break;
				case "char" :
					ls_data =base.IsItemNull(li_current_row,colname, bf,false) ? string.Empty : 
							base.GetItemString(li_current_row,colname, bf,false);
					break;
				default :
					ls_data = base.IsItemNull(li_current_row,colname, bf,false) ? "null" : 
							base.GetItemString(li_current_row,colname, bf,false);
					break;
			}

			// The cell is still read first, so an unknown column type or bad row fails before
			// eData is used.
			if(keepdata == "eData") ls_data = eData;
			switch(ls_coltype.ToLower())
			{
				case "date":
				case "datetime":
				case "char":
				case "varchar":
					// Embedded single quotes are doubled: O'Neil becomes 'O''Neil'.
					ls_data = "'" + ls_data.Replace("'","''") + "'";
					break;
			}
			
			// Any quoted value equal to 'null' becomes the bare keyword, whether it came from a
			// null date or from text holding "null".
			if(ls_data == "'null'")ls_data = "null";
			
			return ls_data;
			
		}



	}
}
