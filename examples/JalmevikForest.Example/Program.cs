/*
 * Drives one Grid, a subclass of n_dwobject, through most of its jobs in a fixed order, printing
 * each result under a heading from Title. CreateDataWindow must come first, because every later
 * call reads the columns, bands and drop-down that the Syntax text defines. The same dw carries
 * its rows and change flags from step to step. Each ResetUpdate therefore marks where the next
 * commit SQL and change log start. Grid only re-exposes protected event handlers, so key, click
 * and edit steps run without a real window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using g;
using Jalmevik.Forest;

// Runs the jobs of n_dwobject (JalmevikForest.dll) once on the DataWindow stand-in (stubs/Sybase.DataWindow).
// A WinForms control needs a display: xvfb-run -a mono JalmevikForest.Example.exe
class Grid : n_dwobject
{
	// The control has no window of its own here, so key and mouse events are handed in as the window would.
	public void Press(Keys k) => OnKeyDown(new KeyEventArgs(k));
	/// <summary>
	/// Builds a single left-button click (clicks 1, wheel delta 0) at control coordinates x and y.
	/// </summary>
	public void Click(int x, int y) => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
	/// <summary>
	/// Hands the row, column name and new text to OnItemChanged, as if the value had been typed
	/// into that cell.
	/// </summary>
	public void Edit(int row, string col, string data) => OnItemChanged(new Sybase.DataWindow.ItemChangedEventArgs(row, col, data));
}

static class Program
{
	// A grid (processing=1) over table bill_item, in PowerBuilder units; code has a drop-down (d_dddw_code).
	public const string Syntax = @"release 12.5;
datawindow(units=0 processing=1 )
header(height=72 )
detail(height=84 )
summary(height=68 )
footer(height=0 )
table(column=(type=char(36) key=yes update=yes name=kd dbname=""bill_item.kd"" )
 column=(type=char(20) update=yes name=code dbname=""bill_item.code"" )
 column=(type=char(40) update=yes name=name dbname=""bill_item.name"" )
 column=(type=decimal(2) update=yes name=amount dbname=""bill_item.amount"" initial=""0"" )
 column=(type=long update=yes name=nd dbname=""bill_item.nd"" )
 column=(type=long update=yes name=tick dbname=""bill_item.tick"" )
 retrieve=""select kd, code, name, amount, nd, tick from bill_item"" update=""bill_item"" updatewhere=0 )
text(band=header alignment='2' text='编码' x='9' y='4' height='64' width='300' name=code_t visible='1' )
text(band=header alignment='2' text='名称' x='320' y='4' height='64' width='500' name=name_t visible='1' )
text(band=header alignment='2' text='数量' x='830' y='4' height='64' width='200' name=amount_t visible='1' )
column(band=detail id=2 tabsequence=10 x='9' y='4' height='76' width='300' name=code visible='1' dddw.name=d_dddw_code dddw.datacolumn=code dddw.displaycolumn=name dddw.autoretrieve=yes )
column(band=detail id=3 tabsequence=20 x='320' y='4' height='76' width='500' name=name visible='1' )
column(band=detail id=4 tabsequence=30 x='830' y='4' height='76' width='200' format='0.00' name=amount visible='1' )
column(band=detail id=1 tabsequence=0 x='1040' y='4' height='76' width='10' name=kd visible='0' )
column(band=detail id=5 tabsequence=0 x='1050' y='4' height='76' width='10' name=nd visible='0' )
column(band=detail id=6 tabsequence=0 x='1060' y='4' height='76' width='10' name=tick visible='0' )
compute(band=summary alignment='1' expression='sum(amount for all)' x='830' y='4' height='64' width='200' name=amount_sum visible='1' )
";

	/// <summary>
	/// Lists the code column of every row in row order, so the printout shows what a sort or insert
	/// did to the order. An empty grid gives an empty string.
	/// </summary>
	static string Codes(n_dwobject dw)
	{
		var codes = new List<string>();
		// Rows are numbered from 1, so the loop runs up to and including RowCount.
		for (int r = 1; r <= dw.RowCount; r++) codes.Add(dw.GetItemString(r, "code"));
		return string.Join(",", codes);
	}

	/// <summary>
	/// Prints a blank line before each heading so the sections stand apart in the output.
	/// </summary>
	static void Title(string s) => Console.WriteLine(Environment.NewLine + "== " + s);

	/// <summary>
	/// WinForms controls expect a single-threaded apartment on the thread that creates them.
	/// </summary>
	[STAThread]
	static void Main()
	{
		var dw = new Grid { Name = "dw_bill" };

		Title("A. build from syntax");
		dw.CreateDataWindow(Syntax);
		Console.WriteLine("style {0}, sort {1}", dw.is_Style, dw.Describe("DataWindow.Table.Sort"));

		Title("B. layout");
		Console.WriteLine("update table {0}, key {1}, first/last column {2}/{3}, title of amount {4}, coltype {5}",
			dw.is_UpdateTable, dw.is_KeyColumn, dw.is_FirstColumn, dw.is_LastColumn, dw.GetTitleColumn("amount"), dw.GetColumnType("code"));

		Title("G. insert rows; an edit fills nd, kd and tick");
		// Subscribed before the inserts, so each of the four inserts below prints its row number.
		dw.DataWindowInsertRowAfter += (s, e) => Console.WriteLine("inserted row " + e.InsertRow);
		// MariaDB string literals treat the apostrophe and the backslash specially, so the commit
		// SQL printed below shows how these names are written out.
		string[] names = { "苹果", "O'Neil 梨", @"C:\香蕉" };
		for (int i = 0; i < names.Length; i++)
		{
			// The row number returned here is what the set and edit calls in this pass address.
			int row = dw.DataWindowInsertRow(0);
			// Gives codes C1, C2 and C3 for i = 0, 1, 2.
			dw.SetItemString(row, "code", "C" + (i + 1));
			dw.SetItemText(row, "name", names[i]);
			// Gives 1.5, 3 and 4.5. ToString uses the current culture, so the decimal separator
			// depends on the machine's settings.
			dw.SetDataWindowData(row, "amount", (1.5 * (i + 1)).ToString());
			dw.Edit(row, "code", "C" + (i + 1));
		}
		dw.DataWindowInsertRow(0); // left blank: dropped before the SQL is made
		// Row 2 is the second inserted row. A kd of length 36 matches the char(36) key column in
		// Syntax.
		Console.WriteLine("row 2: nd {0}, tick {1}, kd set {2}", dw.GetItemData(2, "nd", Sybase.DataWindow.DataBuffer.Primary), dw.GetItemInt32(2, "tick"), dw.GetItemString(2, "kd").Length == 36);

		Title("C. commit SQL (MariaDB)");
		Console.Write(dw.DataWindowGenerateCommitSQL("mariadb"));
		Title("D. change log");
		// The call returns a list of lines, and each line is printed on its own.
		dw.DataWindowOperationLog(0, 0, "code", "", "进货单").ForEach(Console.WriteLine);

		// The statements above were run; from here on the rows count as retrieved.
		dw.ResetUpdate();
		dw.SetItemString(2, "name", "雪梨");
		// After this delete, the row just renamed moves from row 2 to row 1. This is also the row
		// that comes first in the JSON export below.
		dw.DataWindowDeleteRow(1);
		Title("C. commit SQL after an edit and a delete");
		Console.Write(dw.DataWindowGenerateCommitSQL("mariadb"));
		Title("D. change log");
		dw.DataWindowOperationLog(0, 0, "code", "", "进货单").ForEach(Console.WriteLine);
		dw.ResetUpdate();

		Title("E. JSON");
		// The exported dictionaries are separate from the grid, so changing one has no effect
		// until it is fed back through UpdateFromJson.
		List<xdic> rows = dw.ExportJson(0, 0);
		Console.WriteLine(xjson.stringify(rows));
		rows[0]["amount"] = 9.5;
		// Rows are matched on the kd key, so the 9.5 lands on the grid row with the same kd, and
		// row 1's amount is printed below.
		dw.UpdateFromJson(rows, "kd");
		dw.ImportJson(new List<xdic> { new xdic { { "code", "C9" }, { "name", "新品" }, { "amount", 2 } } });
		dw.Edit(dw.RowCount, "code", "C9"); // gives the imported row its kd; without one it is not inserted
		Console.WriteLine("{0} rows; amount of row 1 now {1}; commit:", dw.RowCount, dw.GetItemDecimal(1, "amount"));
		Console.Write(dw.DataWindowGenerateCommitSQL("mariadb"));

		Title("F. cells and expressions");
		Console.WriteLine("max {0}, min {1}, rows with amount > 3: {2}, total {3}, values of code: {4}",
			dw.GetColumnMaxvalue("amount"), dw.GetColumnMinvalue("amount"), dw.GetRowcount("amount > 3"),
			dw.GetExpression("amount_sum"), string.Join(",", dw.GetUniqueColumnValue("code")));

		Title("H. drop-down");
		dw.DataWindowChildAddItem("code");
		var child = dw.GetChild("code");
		child.InsertRow(0);
		// Addresses row 2 of the child, so it relies on DataWindowChildAddItem having already put
		// the '+' row, searched for below, in front of the inserted one.
		child.SetItemString(2, "code", "C2");
		child.SetItemString(2, "name", "梨");
		// Searches rows 1 through RowCount, and the row it finds is then exported alone with
		// dddw=yes.
		int c2 = dw.FindRow("code='C2'", 1, dw.RowCount);
		Console.WriteLine("child rows {0}, '+' found at {1}; row {2} with display values: {3}", child.RowCount,
			dw.DataWindowChildFindRow("code", "code='+'"), c2, xjson.stringify(dw.ExportJson(c2, c2, "dddw=yes")));

		Title("I. sort from the right menu");
		// The menu sort works on the current column, so it is set before the click.
		dw.is_CurrentColumn = "amount";
		// The menu item is passed as the sender, and its text selects the action.
		dw.OnRightMenuClicked(new ToolStripMenuItem("降序"), EventArgs.Empty);
		Console.WriteLine("sort {0}; codes {1}; arrow at x {2}", dw.iSort, Codes(dw), dw.Describe("p_sort_picture.x"));

		Title("J/K. keys and mouse");
		dw.Click(100, 40); // header 72 + one detail row 84 PBU down: row 2, column name
		Console.WriteLine("clicked row {0}, column {1}", dw.il_CurrentRow, dw.is_CurrentColumn);
		// Moves to the last row, so the following Down key starts there; the row count printed
		// after it shows whether Down added a row.
		dw.ScrollToRow(dw.RowCount);
		dw.Press(Keys.Down);
		Console.WriteLine("Down on the last row: {0} rows", dw.RowCount);

		Title("L/O. menu insert, read-only");
		// Makes row 1 current so the menu insert that follows is placed relative to it.
		dw.ScrollToRow(1);
		// Here the sender is a plain string rather than a ToolStripMenuItem.
		dw.OnRightMenuClicked("插入", EventArgs.Empty);
		dw.ReadOnly = "yes";
		Console.WriteLine("codes {0}, read-only {1}", Codes(dw), dw.Describe("DataWindow.ReadOnly"));
	}
}
