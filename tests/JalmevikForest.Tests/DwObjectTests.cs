/*
 * Exercises the n_dwobject grid control with xUnit facts. Each fact builds a fresh Grid from
 * generated DataWindow syntax, drives it with rows, keys, mouse, menu items or window messages,
 * and compares the SQL, logs, JSON and layout against expected values. Grid's helpers turn column
 * specs into syntax, create the control, fill rows and forward protected event hooks. Host only
 * records the Tag of a menu sender, so routing to the parent form can be checked. Parallelization
 * is off for the whole assembly, so the control-creating facts run one at a time.
 */
using System;
using System.Text;
using System.Windows.Forms;
using g;
using Jalmevik.Forest;
using Sybase.DataWindow;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalmevikForest.Tests
{
	// n_dwobject is a WinForms control on the DataWindow stand-in: run under a display (xvfb-run -a dotnet test).
	public class Grid : n_dwobject
	{
		// A grid (PowerBuilder units) on table tb from "name:type[:key]" columns, left to right, each with a "<name>_t" header.
		public static string Syntax(string tb, params string[] cols)
		{
			// t collects the table clause's column definitions and o the header texts and detail
			// columns, so the finished table clause can be placed before the object list in the
			// returned text.
			var t = new StringBuilder();
			var o = new StringBuilder();
			for (int i = 0; i < cols.Length; i++)
			{
				// p[0] is the column name and p[1] the type; any third part, whatever its text,
				// only marks the column as key. A spec without a colon throws when p[1] is read.
				string[] p = cols[i].Split(':');
				// Columns start 300 units apart from 10 and are 290 wide, so the third column
				// (i=2) spans 610 to 900, leaving a 10-unit gap before the next one at 910.
				int x = 10 + 300 * i;
				t.Append($"column=(type={p[1]} update=yes {(p.Length > 2 ? "key=yes" : "")} name={p[0]} dbname='{tb}.{p[0]}') ");
				o.Append($"text(band=header text='{p[0]}名' x='{x}' y='4' height='64' width='290' name={p[0]}_t)\n");
				// Column ids are 1-based in spec order and tab sequence steps by 10, so the second
				// spec gets id=2 tabsequence=20.
				o.Append($"column(band=detail id={i + 1} tabsequence={10 * (i + 1)} x='{x}' y='4' height='76' width='290' name={p[0]} visible='1')\n");
			}
			// Retrieve selects every column of tb and update targets that same table.
			return $"release 12.5;\ndatawindow(units=0 processing=1)\nheader(height=72)\ndetail(height=84)\ntable({t}retrieve=\"select * from {tb}\" update=\"{tb}\")\n{o}";
		}

		/// <summary>
		/// The name is assigned before CreateDataWindow runs, so it is already set during creation;
		/// facts pass dw_2 to get a distinctly named grid.
		/// </summary>
		public static Grid Of(string name, string tb, params string[] cols)
		{
			var dw = new Grid { Name = name };
			dw.CreateDataWindow(Syntax(tb, cols));
			return dw;
		}

		/// <summary>
		/// kd is the only column carrying a key marker; nd and tick are the longs checked by the
		/// SQL and default-value facts.
		/// </summary>
		public static readonly string[] BillColumns = { "code:char(20)", "name:char(40)", "amount:decimal(2)", "kd:char(36):key", "nd:long", "tick:long" };
		public static Grid Bill(string name = "dw_1") => Of(name, "bill_item", BillColumns);

		/// <summary>
		/// kv alternates column name and value, so Add("code","A1","amount",1.5) fills two cells of
		/// one appended row. An odd count throws on kv[i+1], and a non-string name throws on the
		/// cast.
		/// </summary>
		public int Add(params object[] kv)
		{
			int r = InsertRow(0);
			for (int i = 0; i < kv.Length; i += 2) SetItemText(r, (string)kv[i], kv[i + 1]);
			return r;
		}

		/// <summary>
		/// Stripping carriage returns and trimming lets expected SQL be written with bare \n
		/// separators.
		/// </summary>
		public string Sql(string dbms = "mariadb") => DataWindowGenerateCommitSQL(dbms).ToString().Replace("\r", "").Trim();
		public void Key(Keys k) => OnKeyDown(new KeyEventArgs(k));
		public void Mouse(int x, int y) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
		public void Edit(int r, string c, string d) => OnItemChanged(new Sybase.DataWindow.ItemChangedEventArgs(r, c, d));
		public void Typing(int r, string c, string d) => OnEditChanged(new EditChangedEventArgs(r, c, d));
		/// <summary>
		/// The message has zero wParam and lParam and goes straight to WndProc, bypassing the
		/// queue; reading Handle creates the window handle if none exists yet.
		/// </summary>
		public void Msg(int msg) { var m = Message.Create(Handle, msg, IntPtr.Zero, IntPtr.Zero); WndProc(ref m); }
		public void SortArrow(string c, string t) => uf_sort(c, t);
	}

	public class Host : Form
	{
		public string Got;
		/// <summary>
		/// The cast throws if the sender is not a Control or its Tag is not a string.
		/// </summary>
		public void RightMenuClicked(object sender, EventArgs e) => Got = (string)((Control)sender).Tag;
	}

	public class DwObjectTests
	{
		// Two saved rows; then row 2 edited and row 1 deleted.
		static Grid Edited()
		{
			// ResetUpdate marks both rows as unmodified, so the rename and delete that follow are
			// the only pending changes. After the delete, the renamed row becomes row 1.
			var dw = Grid.Bill();
			dw.Add("code", "A1", "name", "苹果", "amount", 1.5, "kd", "k-00000001", "nd", 100, "tick", 100);
			dw.Add("code", "A2", "name", "梨", "amount", 2, "kd", "k-00000002", "nd", 200, "tick", 200);
			dw.ResetUpdate();
			dw.SetItemString(2, "name", "雪梨");
			dw.DataWindowDeleteRow(1);
			return dw;
		}

		[Fact]
		public void A_create_from_syntax()
		{
			var dw = new Grid();
			object changed = null;
			dw.DataWindowObjectChanged += (s, e) => changed = s;
			dw.CreateDataWindow(Grid.Syntax("bill_item", Grid.BillColumns));
			Assert.Same(dw, changed);
			// Creation alone is expected to set an ascending sort on tick, then nd, and to enable
			// mouse selection.
			Assert.Equal("tick A,nd A", dw.Describe("DataWindow.Table.Sort"));
			Assert.Equal("yes", dw.Describe("DataWindow.selected.mouse"));
		}

		[Fact]
		public void B_layout()
		{
			var dw = Grid.Bill();
			Assert.Equal("kd", dw.is_KeyColumn);
			Assert.Equal("bill_item", dw.is_UpdateTable);
			Assert.Equal("code/tick", dw.is_FirstColumn + "/" + dw.is_LastColumn);
			Assert.Equal("name_t", dw.GetTitleColumn("name"));
			Assert.Equal("decimal", dw.GetColumnType("amount"));
			Assert.Equal("code名", dw.dwColumn.Find(c => c.ColumnName == "code").ColTitle);
			// Code in mixed case is expected to match the code column, giving two key entries
			// together with kd.
			dw.SetDataWindowKeyColumns("Code,kd");
			Assert.Equal(2, dw.config.FindAll(c => c.GetString("KeyColumn") == "yes").Count);
		}

		[Fact]
		public void C_commit_sql()
		{
			var dw = Grid.Bill();
			dw.Add("code", "A1", "name", "苹果", "amount", 1.5, "kd", "k-00000001", "nd", 100, "tick", 100);
			dw.Add("code", "A2", "name", "梨", "amount", 2, "kd", "k-00000002", "nd", 200, "tick", 200);
			// This blank third row produces no insert. nd is left out of the column list while
			// tick stays, and the two filled rows share one multi-row mariadb insert.
			dw.InsertRow(0);
			Assert.Equal("insert into bill_item(code,name,amount,kd,tick) values('A1','苹果',1.5,'k-00000001',100),\n('A2','梨',2,'k-00000002',200);", dw.Sql());
			// For sqlserver the same rows give two separate inserts, counted by splitting on the
			// keyword.
			Assert.Equal(2, dw.Sql("sqlserver").Split(new[] { "insert into" }, StringSplitOptions.None).Length - 1);
			// The delete keys on the removed row's kd. The update sets every column except kd and
			// nd and is keyed by kd.
			Assert.Equal("delete from bill_item where 1=1  and kd = 'k-00000001' ;\nupdate bill_item set code='A2',name='雪梨',amount=2,tick=200 where  kd='k-00000002' ;", Edited().Sql());
		}

		[Fact]
		public void D_change_log()
		{
			// Each entry is prefixed with 单据 and the row's code: one for the deleted record, and
			// one for name moving from 梨 to 雪梨 under its header title.
			var log = Edited().DataWindowOperationLog(0, 0, "code", "", "单据");
			Assert.Equal(new[] { "单据A1中删除的记录!", "单据A2修改name名值梨为:雪梨" }, log);
		}

		[Fact]
		public void E_json()
		{
			var dw = Grid.Bill();
			dw.Add("code", "A1", "amount", 1.5, "kd", "k-00000001");
			// Only cells given a value are exported, so nd is absent and amount comes back as a
			// decimal.
			var js = dw.ExportJson(0, 0);
			Assert.Equal(1.5m, js[0]["amount"]);
			Assert.False(js[0].ContainsKey("nd"));
			dw.Add("code", "A2", "amount", 2);
			// a filter followed by more options filters the rows, and the other options still apply
			Assert.Equal("code", Assert.Single(Assert.Single(dw.ExportJson(0, 0, "findstr=code:'A2'&exportcolumn=code")).Keys));
			var copy = Grid.Bill("dw_2");
			// copy starts with A1. After amount is changed and A2 is appended, merging on kd
			// updates A1 to 3 and imports A2 as a new row, giving two rows.
			copy.ImportJson(js);
			js[0]["amount"] = 3;
			js.Add(new xdic { { "code", "A2" }, { "kd", "k-00000002" } });
			copy.UpdateOrImportFromJson(js, "kd");
			Assert.Equal(2, copy.RowCount);
			Assert.Equal(3m, copy.GetItemDecimal(1, "amount"));
			// a keyed record that lands on the last row does not end the update
			copy.UpdateFromJson(new[] { new xdic { { "kd", "k-00000002" }, { "amount", 5 } }, new xdic { { "kd", "k-00000001" }, { "amount", 6 } } }, "kd");
			// Row 1 holds k-00000001, so the second record still sets it to 6 after the first
			// record matched the last row.
			Assert.Equal(6m, copy.GetItemDecimal(1, "amount"));
		}

		[Fact]
		public void F_cells_and_expressions()
		{
			var dw = Grid.Bill();
			int r = dw.Add("code", "A1", "amount", 2.5);
			dw.Add("code", "A2", "amount", 1);
			// The decimal cell 2.5 reads back as a double from the primary buffer.
			Assert.Equal(2.5d, (double)dw.GetItemData(r, "amount", DataBuffer.Primary));
			Assert.Equal(1, dw.GetRowcount("amount > 2"));
			// Aggregates cover all rows: 2.5 + 1 = 3.5, returned as text; for the count, only row
			// 1 exceeds 2.
			Assert.Equal("3.5", dw.GetExpression("sum(amount for all)"));
			var other = Grid.Bill();
			other.InsertRow(0);
			// Shares row 1 of dw into row 1 of other, so other then reads A1.
			other.uf_ShareRow(1, dw, 1);
			Assert.Equal("A1", other.GetItemString(1, "code"));
		}

		[Fact]
		public void G_rows_and_defaults()
		{
			var dw = Grid.Bill();
			int inserted = 0;
			dw.DataWindowInsertRowAfter += (s, e) => inserted = e.InsertRow;
			// The insert event reports row 1, and defaults fill nd and tick with 100 and kd with a
			// 36-character value.
			int r = dw.DataWindowInsertRow(0);
			dw.Edit(r, "code", "A1");
			Assert.Equal(1, inserted);
			Assert.Equal("100/100/36", dw.GetItemInt32(r, "nd") + "/" + dw.GetItemInt32(r, "tick") + "/" + dw.GetItemString(r, "kd").Length);
			dw.SelectRow(r, true);
			dw.DataWindowMultiDeleteRow();
			Assert.Equal(0, dw.RowCount);
		}

		[Fact]
		public void H_drop_down()
		{
			var dw = Grid.Bill();
			// After the drop-down is attached, an add-item row is expected at child row 1. Once 苹果
			// is added, typing 苹 leaves a single child row.
			dw.Modify("code.dddw.name=d_dddw_code code.dddw.datacolumn=code code.dddw.displaycolumn=name code.dddw.autoretrieve=yes");
			dw.SetRedrawOn();
			dw.DataWindowChildAddItem();
			Assert.Equal(1, dw.DataWindowChildFindRow("code", "name='[+]新建项目'"));
			var child = dw.GetChild("code");
			child.SetItemString(child.InsertRow(0), "name", "苹果");
			dw.Typing(1, "code", "苹");
			Assert.Equal(1, child.RowCount);
		}

		[Fact]
		public void I_sort()
		{
			var dw = Grid.Bill();
			dw.Add("code", "A", "amount", 1);
			// The blank middle row sorts last under descending amount, giving B, A and an empty
			// code.
			dw.InsertRow(0);
			dw.Add("code", "B", "amount", 3);
			dw.is_CurrentColumn = "amount";
			dw.OnRightMenuClicked(new ToolStripMenuItem("降序"), EventArgs.Empty);
			Assert.Equal("B,A,", dw.GetItemString(1, "code") + "," + dw.GetItemString(2, "code") + "," + dw.GetItemString(3, "code"));
			// 850 and the later 250 both equal the sorted column's right edge less 50: 610+290-50
			// and 10+290-50.
			Assert.Equal("850", dw.Describe("p_sort_picture.x"));
			dw.SortArrow("code", "asc");
			Assert.Equal("code A", dw.Describe("DataWindow.Table.Sort"));
			// The described value after uf_sort begins with a quoted 250, a tab and Integer, so
			// only its start is checked.
			Assert.StartsWith("\"250\tInteger", dw.Describe("p_sort_picture.x"));
			// grouping a stored query that has a group by and no where
			dw.__is_sql = "select\r\ncode,\r\namount\r\nfrom bill_item group by code";
			// With empty arguments, the stored query is expected to keep exactly one group by
			// clause.
			string grouped = dw.DynamicSQLGroup("", "", "");
			Assert.Single(System.Text.RegularExpressions.Regex.Matches(grouped, "group by"));
			// the last item, unprefixed and without a comma, keeps its name and is grouped on
			Assert.EndsWith("group by code,\r\namount", grouped);
		}

		[Fact]
		public void J_keys()
		{
			var dw = Grid.Bill();
			dw.Add("code", "A");
			// Down on the last row appends a row; a second Down leaves the count at two.
			dw.Key(Keys.Down);
			Assert.Equal(2, dw.RowCount);
			dw.Key(Keys.Down);
			Assert.Equal(2, dw.RowCount);
		}

		[Fact]
		public void K_mouse()
		{
			var dw = Grid.Bill();
			dw.Add("code", "A");
			dw.Add("code", "B");
			dw.Mouse(100, 40);
			Assert.Equal("2 name", dw.il_CurrentRow + " " + dw.is_CurrentColumn);
		}

		[Fact]
		public void L_right_menu()
		{
			var host = new Host();
			var dw = Grid.Bill();
			host.Controls.Add(dw);
			// Listing 导出 as an out-of-menu item is expected to send its click to the parent form,
			// where Host records the tag.
			dw.OutOfRightMenu = "导出";
			dw.OnRightMenuClicked("导出", EventArgs.Empty);
			Assert.Equal("导出", host.Got);
			dw.Add("code", "A", "tick", 5);
			dw.ScrollToRow(1);
			// Inserting at the current row puts a blank row above A, with tick 4, one below A's 5.
			dw.OnRightMenuClicked("插入", EventArgs.Empty);
			Assert.True(dw.IsItemNull(1, "code"));
			Assert.Equal(2, dw.RowCount);
			Assert.Equal(4, dw.GetItemInt32(1, "tick"));
		}

		[Fact]
		public void M_window_messages()
		{
			var dw = Grid.Bill();
			dw.DataWindowObject = "d_bill";
			bool clicked = false;
			dw.ControlBoxClicked += (s, e) => clicked = true;
			// With a DataWindowObject set, this message is expected to raise ControlBoxClicked.
			dw.Msg(0xA3);
			Assert.True(clicked);
		}

		[Fact]
		public void O_base_wrappers()
		{
			var dw = Grid.Bill();
			dw.Modify("DataWindow.ReadOnly='yes'");
			// The read-only flag reads back in upper case, and SetRedrawOn is expected to leave
			// one row in the empty grid.
			Assert.Equal("YES", dw.ReadOnly);
			dw.SetRedrawOn();
			Assert.Equal(1, dw.RowCount);
			dw.Modify("nd.tabsequence=0");
			// A column with tab sequence 0 cannot become current, so is_CurrentColumn stays empty.
			dw.SetColumn("nd");
			Assert.Equal("", dw.is_CurrentColumn);
		}

		[Fact]
		public void Insert_and_update_without_key_columns_use_nd()
		{
			var dw = Grid.Of("dw_1", "stock", "code:char(10)", "qty:long", "nd:long");
			dw.Add("code", "A", "qty", 5, "nd", 100);
			// Without a key column, nd is left out of the insert and used as the update's where
			// key.
			Assert.Equal("insert into stock(code,qty) values('A',5);", dw.Sql());
			dw.ResetUpdate();
			dw.SetItemText(1, "qty", 6);
			Assert.Equal("update stock set code='A',qty=6 where  nd=100 ;", dw.Sql());
		}

		[Fact]
		public void Delete_of_a_null_key_tests_is_null()
		{
			var dw = Grid.Bill();
			dw.Add("code", "A", "kd", "k-00000001");
			dw.Add("code", "B");
			dw.ResetUpdate();
			// Deleting rows 1 to 2 emits B's delete first, with kd is null, then A's delete.
			dw.DataWindowDeleteRow(1, 2);
			Assert.Equal("delete from bill_item where 1=1  and kd is null ;\ndelete from bill_item where 1=1  and kd = 'k-00000001' ;", dw.Sql());
		}

		[Fact]
		public void Text_values_are_quoted_and_escaped()
		{
			var dw = Grid.Bill();
			// Quotes and backslashes are both doubled inside the quoted text. A non-date text for
			// a date type and a null long both become null.
			Assert.Equal(@"'O''Neil C:\\'", dw.TextGenerateSQL(@"O'Neil C:\", "char"));
			Assert.Equal("null", dw.TextGenerateSQL("x", "date"));
			Assert.Equal("null", dw.TextGenerateSQL(null, "long"));
		}

		[Fact]
		public void Sum_cost_is_corrected_on_dw_2()
		{
			var dw = Grid.Of("dw_2", "bill_item", "code:char(10)", "amount:decimal(2)", "costprice:decimal(4)", "sum_cost:decimal(2)", "kd:char(36):key");
			dw.Add("code", "A", "amount", 2, "costprice", 1.25, "sum_cost", 9, "kd", "k-00000001");
			// sum_cost is written as amount times costprice, 2 × 1.25 = 2.5, not the 9 that was
			// set.
			Assert.Contains("2.5,'k-00000001'", dw.Sql());
		}

		[Fact]
		public void Blank_rows_and_rows_without_kd_give_no_sql()
		{
			var dw = Grid.Bill();
			dw.Add("code", "A", "kd", "short");
			dw.InsertRow(0);
			// Neither the row with the short kd nor the blank row yields SQL, and generating SQL
			// does not remove the blank row.
			Assert.Equal("", dw.Sql());
			Assert.Equal(1, dw.RowCount);
		}
	}
}
