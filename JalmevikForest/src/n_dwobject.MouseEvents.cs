/*
 * Turns mouse clicks on the data grid into a current row and column, Ctrl-click selection
 * toggling, and a right-click context menu. Both handlers first identify the clicked column,
 * either from the object under the mouse or by hit-testing the layout entries in config against
 * the mouse position. The result goes into shared fields (CurrentObject, is_CurrentColumn,
 * il_CurrentRow, CurrentBand). OnMouseUp reads the CurrentObject value it finds on entry, normally
 * the one set by the preceding OnMouseDown, before overwriting it. For right clicks it builds a
 * comma-separated menu string, merging RightMenu, RightMoreMenu and RightExtMenu, and passes it to
 * CreateRightMenu.
 */
using System;
using System.Collections.Generic;
using System.Text;
using xdic = g.xdic;

namespace Jalmevik.Forest
{
	public partial class n_dwobject : Sybase.DataWindow.DataWindowControl
	{
		/// <summary>
		/// Resolves the clicked column and row, scrolls to a newly clicked row, and toggles that
		/// row's selection on Ctrl+left click.
		/// </summary>
		protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
		{
			decimal li_step = 1;
			int li_current_row = 0;
			int y = 0;
			base.OnMouseDown(e);
			// Both early returns come before SetRedrawOff, so they never leave redraw switched
			// off.
			if (CreateFs == "DataWindowObject" && (DataWindowObject == string.Empty)) return;
			if (this.DataChangedAction == Sybase.DataWindow.ItemChangedAction.Reject) return;
			this.SetRedrawOff();
			this.is_CurrentColumn = string.Empty;
			// ObjectUnderMouse is read once here; the name, row and band are then reused for the
			// rest of the method.
			this.CurrentObject = this.ObjectUnderMouse.Gob.Name;
			li_current_row = this.ObjectUnderMouse.RowNumber;
			this.CurrentBand = this.ObjectUnderMouse.Band.Type;
			// An object named "datawindow" means no named object was hit, so the column is found
			// by hit-testing the detail-band column and compute entries in config.
			if (this.CurrentObject.ToLower() == "datawindow")
			{
				if (this.CurrentBand == Sybase.DataWindow.BandType.Detail || this.CurrentBand == Sybase.DataWindow.BandType.Header || this.CurrentBand == Sybase.DataWindow.BandType.Summary)
				{
					List<xdic> row_column = new List<xdic>();
					li_step = (decimal)4.59;
					switch (this.is_Style)
					{
						case "1":
							li_step = (decimal)4.59;
							row_column = this.config?.FindAll(delegate (xdic row)
								{
									// Example: with e.X=100, li_step 4.59 and il_postion 200 the
									// test point is 659, so an entry with x=600 and width=100
									// matches (600 <= 659 <= 700).
									return row.GetDecimal("x") <= e.X * li_step + this.il_postion && (row.GetInt32("x") + row.GetInt32("width")) >= e.X * li_step + this.il_postion && (row.GetString("type") == "column" || row.GetString("type") == "compute") && row.GetString("band") == "detail";
								});
							break;
						default:
							li_step = (decimal)4.59;
							row_column = this.config?.FindAll(delegate (xdic row)
							{
								// Unlike style "1", this case also tests y against e.Y*li_step,
								// with no il_postion offset on the vertical axis.
								return row.GetDecimal("x") <= e.X * li_step + this.il_postion && (row.GetInt32("x") + row.GetInt32("width")) >= e.X * li_step + this.il_postion && row.GetDecimal("y") <= e.Y * li_step && (row.GetInt32("y") + row.GetInt32("height")) >= e.Y * li_step && ((row.GetString("type") == "column" || row.GetString("type") == "compute") && row.GetString("band") == "detail");
							});
							break;
					}
					// The first matching entry wins; if none match, or config is null,
					// is_CurrentColumn stays empty.
					if (row_column != null && row_column.Count > 0)
					{
						this.is_CurrentColumn = row_column[0].GetString("name");
						this.CurrentObject = this.is_CurrentColumn;
					}
				}
				else
				{
					// Resetting to 0 disables the Ctrl toggle below, which requires a positive
					// row.
					this.il_CurrentRow = 0;
				}
			}
			else
			{
				if (this.ObjectUnderMouse.Band.Type == Sybase.DataWindow.BandType.Detail || this.ObjectUnderMouse.Band.Type == Sybase.DataWindow.BandType.Summary)
				{
					this.is_CurrentColumn = this.CurrentObject;
				}
				else if (this.ObjectUnderMouse.Band.Type == Sybase.DataWindow.BandType.Header || this.ObjectUnderMouse.Band.Type == Sybase.DataWindow.BandType.Footer)
				{
					this.il_CurrentRow = 0;
					// A header text object named like "qty_t" maps to column "qty" when that
					// column exists; otherwise the column is hit-tested by x only.
					if (this.CurrentObject.EndsWith("_t") && this.DataWindowColumnExists(this.CurrentObject.Substring(0, this.CurrentObject.Length - 2)))
					{
						this.is_CurrentColumn = this.CurrentObject.Substring(0, this.CurrentObject.Length - 2);
					}
					else
					{
						// Here the default style uses a step of 1, while the background branch
						// above uses 4.59 in both cases.
						switch (this.is_Style)
						{
							case "1":
								li_step = (decimal)4.59;
								break;
							default:
								li_step = (decimal)1;
								break;
						}
						List<xdic> row_column = this.config?.FindAll(delegate (xdic row)
						{
							return row.GetDecimal("x") <= e.X * li_step + this.il_postion && (row.GetInt32("x") + row.GetInt32("width")) >= e.X * li_step + this.il_postion && (row.GetString("type") == "column" || row.GetString("type") == "compute") && row.GetString("band") == "detail";
						});
						if (row_column != null && row_column.Count > 0)
						{
							this.is_CurrentColumn = row_column[0].GetString("name");
						}
					}
				}
				else
				{
					this.il_CurrentRow = 0;
				}
			}
			// Clamps il_CurrentRow to the range 0..RowCount before comparing it with the clicked
			// row.
			if (this.il_CurrentRow < 0) this.il_CurrentRow = 0;
			if (this.il_CurrentRow > this.RowCount) this.il_CurrentRow = this.RowCount;
			// Only a positive clicked row that differs from the stored one triggers a scroll;
			// clicking the current row again does nothing here.
			if (this.il_CurrentRow != li_current_row && li_current_row > 0)
			{
				this.IsAppEvent = true;
				this.il_CurrentRow = li_current_row;
				// il_postion is saved before ScrollToRow and written back as the horizontal scroll
				// position afterwards, with IsAppEvent true only while both run.
				y = this.il_postion;
				this.ScrollToRow(li_current_row);
				this.Modify("DataWindow.HorizontalScrollPosition='" + y.ToString() + "'");
				this.IsAppEvent = false;
			}

			// A selection toggle needs a resolved column, a positive row, the left button and the
			// Ctrl key held.
			if (this.is_CurrentColumn != string.Empty && this.il_CurrentRow > 0 && e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0)
				{
					if (IsSelected(this.il_CurrentRow))
					{
						SelectRow(this.il_CurrentRow, false);
					}
					else
					{
						SelectRow(this.il_CurrentRow, true);
					}
				}
			}
			this.SetRedrawOn();
			Console.WriteLine("Mouse down,line:{0},column:{1}", il_CurrentRow, is_CurrentColumn);
		}
		/// <summary>
		/// Handles right clicks only: re-resolves the column and row, then either toggles
		/// selection, focuses an editable cell, or builds and shows the context menu.
		/// </summary>
		protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
		{
			string ls_cols = string.Empty;
			string ls_content = string.Empty;
			int li_itab = 0;
			string ls_checkbox = string.Empty;
			string ls_more = string.Empty;
			int li_more = -1;
			// Captured before CurrentObject is overwritten below; the ticket items added later
			// depend on this earlier value.
			string ls_object = this.CurrentObject;
			string ls_html = string.Empty;
			int li_row = 0;
			decimal li_step = 1;
			base.OnMouseUp(e);
			if (e.Button != System.Windows.Forms.MouseButtons.Right) return;
			// This check also returns when LibraryList is empty, unlike the matching check in
			// OnMouseDown.
			if (CreateFs == "DataWindowObject" && (LibraryList == string.Empty || DataWindowObject == string.Empty)) return;
			
			this.is_CurrentColumn = string.Empty;
			this.CurrentObject = this.ObjectUnderMouse.Gob.Name;
			li_row = this.ObjectUnderMouse.RowNumber;
			this.CurrentBand = this.ObjectUnderMouse.Band.Type;

			if (CurrentObject.ToLower() == "datawindow")
			{
				if (CurrentBand == Sybase.DataWindow.BandType.Detail || CurrentBand == Sybase.DataWindow.BandType.Header)
				{
					// A row number of 0 keeps the previous il_CurrentRow rather than clearing it.
					il_CurrentRow = this.ObjectUnderMouse.RowNumber > 0 ? this.ObjectUnderMouse.RowNumber : il_CurrentRow;

					switch (is_Style)
					{
						case "1":
							li_step = (decimal)4.59;
							break;
						default:
							li_step = (decimal)1;
							break;
					}
					List<xdic> row_column = this.config?.FindAll(delegate (xdic row)
					{
						return row.GetDecimal("x") <= e.X * li_step + this.il_postion && (row.GetInt32("x") + row.GetInt32("width")) >= e.X * li_step + this.il_postion && (row.GetString("type") == "column" || row.GetString("type") == "compute") && row.GetString("band") == "detail";
					});
					if (row_column != null && row_column.Count > 0)
					{
						this.is_CurrentColumn = row_column[0].GetString("name");
						this.CurrentObject = this.is_CurrentColumn;
					}
				}
				else
				{
					il_CurrentRow = 0;
				}
			}
			else
			{
				if ((this.ObjectUnderMouse.Band.Type == Sybase.DataWindow.BandType.Detail || this.ObjectUnderMouse.Band.Type == Sybase.DataWindow.BandType.Summary))
				{
					this.is_CurrentColumn = this.CurrentObject;
					// Scrolls only when the row changes, then stores the clicked row, even when it
					// is 0.
					if (il_CurrentRow != li_row)
					{
						this.IsAppEvent = true;
						this.ScrollToRow(li_row);
						this.IsAppEvent = false;
					}
					il_CurrentRow = li_row;
				}
				else if (this.ObjectUnderMouse.Band.Type == Sybase.DataWindow.BandType.Header || this.ObjectUnderMouse.Band.Type == Sybase.DataWindow.BandType.Footer)
				{
					il_CurrentRow = 0;
					if (this.CurrentObject.EndsWith("_t") && this.DataWindowColumnExists(this.CurrentObject.Substring(0, this.CurrentObject.Length - 2)))
					{
						this.is_CurrentColumn = this.CurrentObject.Substring(0, this.CurrentObject.Length - 2);
					}
					else
					{
						switch (this.is_Style)
						{
							case "1":
								li_step = (decimal)4.59;
								break;
							default:
								li_step = (decimal)1;
								break;
						}
						List<xdic> row_column = this.config?.FindAll(delegate (xdic row)
						{
							return row.GetDecimal("x") <= e.X * li_step + this.il_postion && (row.GetInt32("x") + row.GetInt32("width")) >= e.X * li_step + this.il_postion && (row.GetString("type") == "column" || row.GetString("type") == "compute") && row.GetString("band") == "detail";
						});
						if (row_column != null && row_column.Count > 0)
						{
							this.is_CurrentColumn = row_column[0].GetString("name");
						}
					}
				}
				else
				{
					il_CurrentRow = 0;
				}
			}
			// In style "1", Ctrl+right click toggles selection of il_CurrentRow and returns
			// without showing a menu.
			if (is_Style == "1")
			{
				if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0)
				{
					if (!(this.IsSelected(il_CurrentRow)))
					{
						this.SelectRow(il_CurrentRow, true);
					}
					else
					{
						this.SelectRow(il_CurrentRow, false);
					}
					return;
				}

                if (string.IsNullOrEmpty(RightMoreMenu))
                {
                    // On the first call RightMenu is split at the submenu marker. Example:
                    // "A,B,-,<marker>C,D" leaves RightMenu "A,B", caches RightMoreMenu "C,D" and
                    // sets ls_more to "C&D". Because both fields change, later calls take the else
                    // branch.
                    li_more = RightMenu.IndexOf(",-,更多操作->");
                    if (li_more >= 0)
                    {
                        ls_more = RightMenu.Substring(li_more + ",-,更多操作->".Length);
                        RightMoreMenu = ls_more;
                        ls_more = ls_more.Replace(",", "&");
                        RightMenu = RightMenu.Substring(0, li_more);
                    }
                    else
                    {
                        // Reached only when RightMoreMenu is an empty string rather than null; a
                        // fixed submenu list is then used.
                        if (RightMoreMenu != null) ls_more = "SQL高级检索&-&设置为我的默认风格&设置为系统默认风格&-&清除我的默认风格&清除系统默认风格&清除全部默认风格";
                    }
                }
                else
                {
                    // This check looks for the marker without its arrow and needs a position above
                    // 0. It trims any marker text that remains in RightMenu before the cached
                    // submenu is reused.
                    li_more = RightMenu.IndexOf(",-,更多操作");
                    if (li_more > 0)
                        RightMenu = RightMenu.Substring(0, li_more);
                    ls_more = RightMoreMenu.Replace(",-,更多操作->", "").Replace(",", "&");
                }
				// In style "1", an empty RightMenu falls back to a fixed default item list.
				if (RightMenu == string.Empty)
					ls_content = "复制,选择,-,升序,降序,-,查找,导出,删除,打印,Excel导出";
				else
					ls_content = RightMenu;
			}
			else
			{
				// Outside style "1", an empty RightMenu means no menu at all. Otherwise
				// RightMoreMenu is appended as an '&'-separated submenu.
				if (RightMenu == string.Empty) return;
				ls_content = RightMenu + ((RightMoreMenu != null && RightMoreMenu.Trim() != string.Empty) ? ",-,更多操作->" + RightMoreMenu.Replace(",", "&") : string.Empty);
			}

			// The trailing comma this may leave is collapsed later by the double-comma loop.
			if (RightExtMenu != string.Empty) ls_content = ls_content + ",-," + RightExtMenu + ",";
			if (CurrentObject == string.Empty) return;
			if (e.Button != System.Windows.Forms.MouseButtons.Right)
			{
				if (is_Style == "1" && Name != "dw_tree" && (is_CurrentColumn.ToLower().StartsWith("compute") || is_CurrentColumn.ToLower().StartsWith("date"))) return;
				if (il_CurrentRow > 0 && IsMouseLeftUnSelected)
				{
					if (this.IsSelected(il_CurrentRow))
						this.SelectRow(il_CurrentRow, false);
				}
			}
			else
			{
				// Adds the same extra item for either of these two objects.
				switch (ls_object)
				{
					case "acceptid":
						ls_content += ",-,显示票据";
						break;
					case "billid":
						ls_content += ",-,显示票据";
						break;
				}
				// When the click hit blank grid area, the column resolved by hit-testing becomes
				// the menu object. In style "1" the menu is skipped if no column was found.
				if (this.CurrentObject.ToLower() == "datawindow")
				{
					ls_object = this.is_CurrentColumn;
					if ((ls_object == string.Empty || ls_object.ToLower() == "datawindow") && is_Style == "1") return;
					// Each item is matched with commas on both sides, so only items between two
					// commas are removed, from both the main list and the submenu.
					ls_content = ls_content.Replace(",查看资料,", ",").Replace(",显示库存,", ",").Replace(",商品台帐,", ",").Replace(",商品撤柜,", ",").Replace(",商品清退,", ",");
					ls_more = ls_more.Replace(",查看资料,", ",").Replace(",显示库存,", ",").Replace(",商品台帐,", ",").Replace(",商品撤柜,", ",").Replace(",商品清退,", ",");
					// These names are mapped to their "_t" header form so that they follow the
					// header-object path further down.
					if (ls_object == "ifchoosed") ls_object = "ifchoosed_t";
					else if (ls_object == "choosed") ls_object = "choosed_t";
				}

				// The submenu is appended after a separator only when it is non-empty.
				ls_content += ls_more == string.Empty ? string.Empty : ",-,更多操作->" + ls_more;

				while (ls_content.IndexOf(",,") > 0) ls_content = ls_content.Replace(",,", ",");
				ls_content = ls_content.Replace("-,-", "-,");

				// An ifchoosed column whose threed property is "yes" or "no" is handled as its
				// header object.
				if (ls_object == "ifchoosed")
				{
					ls_checkbox = Describe(ls_object + ".checkbox.threed");
					if (ls_checkbox.ToLower() == "yes" || ls_checkbox.ToLower() == "no") ls_object = "ifchoosed_t";
				}

				// Objects that are not columns, such as header texts, have "_t" removed. When the
				// base column is a checkbox, two checkbox items go at the front of the menu, and a
				// failing Describe is ignored.
				if (ls_object != string.Empty && !this.DataWindowColumnExists(ls_object))
				{
					if (ls_object.ToLower().EndsWith("_t"))
					{
						ls_object = ls_object.Substring(0, ls_object.Length - 2);
						try
						{
							ls_checkbox = Describe(ls_object + ".checkbox.threed");
							if (ls_checkbox.ToLower() == "yes" || ls_checkbox.ToLower() == "no") ls_content = "全选,全否,-," + ls_content;
						}
						catch { }
					}
				}
				else
				{
					#region 类似网页控制
					// If ReadOnly cannot be read, it is treated as "yes", which skips the edit
					// path.
					try
					{
						ls_checkbox = Describe("DataWindow.ReadOnly");
					}
					catch
					{
						ls_checkbox = "yes";
					}
					if (ls_checkbox.ToLower() == "no" && ObjectUnderMouse.Band.Type == Sybase.DataWindow.BandType.Detail && is_CurrentColumn != string.Empty)
					{
						try
						{
							ls_cols = Describe(is_CurrentColumn + ".tabsequence");
							li_itab = int.Parse(ls_cols);
							ls_html = Describe(is_CurrentColumn + ".type");
						}
						catch { }
						// An editable detail column with a tab sequence from 2 to 9998 gets focus
						// instead of a menu. For example, "10" parses to 10 and calls SetColumn.
						// If Describe or parsing fails, li_itab stays 0 and the menu is shown.
						if (li_itab > 1 && li_itab < 9999 && ls_html == "column")
						{
							this.SetColumn(is_CurrentColumn);
							return;
						}
					}
					#endregion
				}

				// The finally block turns redraw back on even if CreateRightMenu throws; that
				// exception is swallowed.
				SetRedrawOff();
				try
				{
					this.CreateRightMenu(ls_content);
				}
				catch { }
				finally
				{
					SetRedrawOn();
				}
			}
		}
	}
}
