/*
 * Runs each part of Talderex once in sequence: MariaDB and then SQLite statements, JsenTable
 * serialization, a bulk file export and import, stream and Deflate helpers, a Staps request
 * answered by SumToken, and SnowLock and Log. The database steps share db and cmd and must run in
 * order. The table goods is created, filled, exported, emptied and reloaded before db is closed.
 * The WinForms part, SplashBox, QtyDialog, TreaView and MsgBox, runs only when DISPLAY is set.
 * Each forms step that opens a modal window starts a timer beforehand, so the window closes itself
 * and Main can go on.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Talderex;
using Talderex.Data;
using Talderex.Forms;
using Talderex.IO;
using Talderex.Net;
using Talderex.Threading;

// Runs each job of Talderex once. MariaDB comes from TIGER_DB_HOST/PORT/USER/PASS (database talderex_example);
// the WinForms part needs a display (xvfb-run -a mono Talderex.Example.exe).
class SumToken : StapsToken
{
    // Answers with the sum of the Int32 numbers in the request body.
    protected override void OnLoad()
    {
        // Reads Int32 values until the body position reaches its length, so the client's body 3,
        // 4, 5 gives 12.
        int sum = 0;
        while (Request.Body.Position < Request.Body.Length) sum += Request.Body.ReadInt32();
        Response.Headers["sum"] = sum.ToString();
        // Echoes the request's table header back, so the client can see which request the sum
        // belongs to.
        Response.Headers["of"] = Request.Headers["table"];
    }
}

class QtyDialog : SmartDialog
{
    /// <summary>
    /// NumericUpDown stops at 100 by default; here the ceiling is raised to 1000.
    /// </summary>
    public NumericUpDown Qty = new NumericUpDown { Maximum = 1000 };
    public decimal Total;
    public QtyDialog() { ClientPanel.Controls.Add(Qty); }
    /// <summary>
    /// Exposes the protected OnOK so the timer in Main can press OK without a click.
    /// </summary>
    public void PressOK() { OnOK(); }
    /// <summary>
    /// Total is set before base.OnOK closes the dialog, so it can be read after ShowDialog returns;
    /// a quantity of 4 gives 10.0.
    /// </summary>
    protected override void OnOK() { Total = Qty.Value * 2.5m; base.OnOK(); }
}

static class Program
{
    /// <summary>
    /// Falls back to def only when the variable is unset; an empty value is kept.
    /// </summary>
    static string Env(string name, string def) { return Environment.GetEnvironmentVariable(name) ?? def; }

    [STAThread]
    static void Main()
    {
        // SQL on MariaDB
        var db = new MariaDB { Server = Env("TIGER_DB_HOST", "127.0.0.1"), Port = int.Parse(Env("TIGER_DB_PORT", "3306")), Username = Env("TIGER_DB_USER", "root"), Password = Env("TIGER_DB_PASS", "") };
        // This first Open has no Database set, so it connects before talderex_example exists,
        // which lets the next statement create it.
        db.Open();
        db.Execute("CREATE DATABASE IF NOT EXISTS talderex_example CHARACTER SET utf8mb4");
        db.Database = "talderex_example";
        // Opens again so the connection uses the database just assigned.
        db.Open();
        db.Execute("DROP TABLE IF EXISTS goods");
        db.Execute("CREATE TABLE goods(id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50), price DECIMAL(10,2), added DATETIME)");
        // Two rows result in all: this one with a fixed added time, and the parameter insert
        // below, which gives no id or added.
        db.Execute("INSERT INTO goods(name,price,added) VALUES({0},{1},'2024-01-05 13:00:00')", db.ET("苹果"), 3.5m);
        var cmd = db.ExecuteParameter("goods");
        cmd.AddParameter("name", "pear");
        cmd.AddParameter("price", 2.25m);
        // MariaDB fills the omitted columns: id becomes 2 and added stays NULL. That NULL is why
        // the JsenTable loop prints "-" for the pear. The count printed next is 2, and the sum is
        // 3.5 + 2.25 = 5.75.
        cmd.ExecuteInsert();
        Console.WriteLine("MariaDB: {0} goods, total {1}, goods exists: {2}", db.GetInt32("SELECT COUNT(*) FROM goods"), db.GetDecimal("SELECT SUM(price) FROM goods"), db.ExistsObject("goods", "table"));

        // JsenTable round trip
        string text;
        // The reader is disposed once serializing ends, and only the text is kept.
        using (var r = db.GetReader("SELECT id,name,price,added FROM goods")) text = JsenTable.Serialize(r, JsenTableSerializeOptionEnum.dbtype);
        Console.WriteLine("JsenTable text:\n" + text);
        foreach (JsenRow row in JsenTable.Deserialize(new StringReader(text)))
            Console.WriteLine("  row {0}: {1} {2} {3}", row.GetInt32("id"), row.GetString("name"), row.GetDecimal("price"), row.IsDBNull("added") ? "-" : row.GetDateTime("added").ToString("yyyy-MM-dd HH:mm"));

        // bulk export / import
        string file = Path.Combine(Path.GetTempPath(), "talderex_example_goods.txt"), fields;
        // file is passed by ref, so the call may return a different path. fields comes back as the
        // column list that the import below is given.
        db.BulkSelectIntoOutFile("SELECT * FROM goods", ref file, out fields);
        // The file is read as GBK, and its newlines are shown as " | " so it prints on one line.
        Console.WriteLine("Bulk export {0}: {1}", fields, File.ReadAllText(file, System.Text.Encoding.GetEncoding("gbk")).Replace("\n", " | "));
        db.Execute("DELETE FROM goods");
        // DELETE does not reset the auto-increment counter, so the id=1 queries below find a row
        // only if the loaded file carried the id values.
        db.BulkLoadDataInFile("goods", fields, file);
        File.Delete(file);
        Console.WriteLine("Bulk import: {0} goods, first {1} added {2}", db.GetInt32("SELECT COUNT(*) FROM goods"), db.GetString("SELECT name FROM goods WHERE id=1"), db.GetString("SELECT DATE_FORMAT(added,'%Y-%m-%d %H:%i') FROM goods WHERE id=1"));
        db.Close();

        // SQL on SQLite
        var lite = new SQLite();
        // The in-memory database exists only while this connection is open, and Close discards it.
        lite.Open("Data Source=:memory:");
        lite.Execute("CREATE TABLE stock(id INTEGER PRIMARY KEY, qty INTEGER)");
        // Inserts ids 1 to 3 with qty 10, 20 and 30, a sum of 60.
        for (int i = 1; i <= 3; i++) lite.Execute("INSERT INTO stock VALUES({0},{1})", i, i * 10);
        cmd = lite.ExecuteParameter("stock");
        cmd.AddParameter("id", 2);
        cmd.AddParameter("qty", 5);
        // id 2 already exists from the loop, so this insert meets the primary key. The sum printed
        // next shows how the true argument handled that.
        cmd.ExecuteInsert(true);
        Console.WriteLine("SQLite: qty sum {0}, stock table {1}, view {2}", lite.GetInt64("SELECT SUM(qty) FROM stock"), lite.ExistsObject("stock", "table"), lite.ExistsObject("stock", "view"));
        lite.Close();

        // stream and compression helpers
        var ms = new MemoryStream();
        ms.Write("货品");
        ms.Write(42);
        ms.WriteLine("end");
        // Rewinds the stream so the reads run from the start, in the same order as the writes:
        // string, Int32, line.
        ms.Position = 0;
        Console.WriteLine("Stream: {0} bytes -> {1} {2} {3}", ms.Length, ms.ReadString(), ms.ReadInt32(), ms.ReadLine());
        byte[] zipped;
        bool packed = SnowCompressStream.DeflateCompress(new string('x', 1000), out zipped);
        var wire = new MemoryStream();
        wire.WriteByte(packed ? 1 : 0);
        // The stream holds one flag byte followed by the data, and DeflateDecompress is handed
        // that whole stream from position 0.
        wire.Write(zipped);
        wire.Position = 0;
        Console.WriteLine("Deflate: 1000 chars -> {0} bytes (compressed {1}) -> {2} chars", zipped.Length, packed, SnowCompressStream.DeflateDecompress(wire).Length);

        // Staps client call answered by the Stap server
        var server = new SnowTcpServer<SumToken>();
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndPoint
        // after Start.
        server.Start("127.0.0.1", 0);
        var client = new StapsClient("127.0.0.1", server.LocalEndPoint.Port);
        // Starts the request first; the header and body written afterwards are sent by
        // GetResponse.
        client.Request(StapRequestMethodEnum.Select);
        client.Headers["table"] = "goods";
        foreach (int n in new[] { 3, 4, 5 }) client.Body.Write(n);
        var resp = client.GetResponse();
        Console.WriteLine("Staps: status {0}, sum of 3+4+5 for {1} = {2}", resp.Status, resp.Headers["of"], resp.Headers["sum"]);
        client.Close();
        server.Stop();

        // SnowLock and Log
        Console.WriteLine("SnowLock: write {0}, second write {1}, read while written {2}", SnowLock.LockWrite("stock"), SnowLock.LockWrite("stock"), SnowLock.LockRead("stock"));
        SnowLock.UnlockWrite("stock");
        // With the level at L1, the L0 message below is not written and the L2 message is.
        Log.WriteLevel = LogLevel.L1;
        Log.Write(LogLevel.L0, "not shown");
        Log.Write(LogLevel.L2, "Log: shown at L2, md5(abc)={0}, '2024-01-05' is a date: {1}", Snow.Hash("abc"), Gtool.IsDateTime("2024-01-05"));

        // Without an X display, WinForms cannot open windows, so Main returns here before the
        // forms steps.
        if (Environment.GetEnvironmentVariable("DISPLAY") == null)
        {
            Console.WriteLine("Forms: no DISPLAY, skipped (run under xvfb-run -a)");
            return;
        }

        // SplashBox: the worker reports status at once and finishes
        int steps = 0;
        // Work returns the exception the worker threw, or null. steps is counted inside the
        // closure and should read 3.
        var ex = SplashBox.Work(sb => { for (int i = 1; i <= 3; i++) { sb.SetStatus("step {0}", i); steps++; Thread.Sleep(100); } });
        Console.WriteLine("SplashBox: {0} steps, exception {1}", steps, ex == null ? "none" : ex.Message);

        // SmartDialog: a timer enters a quantity and presses OK
        var dlg = new QtyDialog();
        var t = new System.Windows.Forms.Timer { Interval = 300 };
        // The timer stops itself first so it acts only once, then sets the quantity and presses
        // OK.
        t.Tick += delegate { t.Stop(); dlg.Qty.Value = 4; dlg.PressOK(); };
        // The timer starts only once the dialog is shown, so it ticks inside ShowDialog's modal
        // loop.
        dlg.Shown += delegate { t.Start(); };
        Console.WriteLine("SmartDialog: {0}, 4 x 2.5 = {1}", dlg.ShowDialog(), dlg.Total);

        // TreaView: move C from A/B/C on the left into the right tree that has A/E
        TreeView left = new TreeView(), right = new TreeView();
        // The left tree is A(B(C),D) and the right tree is A(E).
        left.Nodes.Add("A").Nodes.Add("B").Nodes.Add("C");
        left.Nodes[0].Nodes.Add("D");
        right.Nodes.Add("A").Nodes.Add("E");
        var tv = new TreaView();
        tv.Bind(left, right);
        // Takes node C, the path A/B/C, from the left tree.
        tv.Move(left.Nodes[0].Nodes[0].Nodes[0]);
        Console.WriteLine("TreaView: left {0}, right {1}", Show(left.Nodes), Show(right.Nodes));
        tv.Move(right);
        Console.WriteLine("TreaView: all moved left {0}, right {1}", Show(left.Nodes), Show(right.Nodes));

        // MsgBox: a timer closes the question
        MsgBox.Title = "Talderex";
        var close = new System.Windows.Forms.Timer { Interval = 500 };
        // Copies OpenForms first, because closing a form removes it from the collection being
        // enumerated.
        close.Tick += delegate { close.Stop(); foreach (Form f in new System.Collections.ArrayList(Application.OpenForms)) f.Close(); };
        // The timer is started before ShowYesNo blocks, so it fires inside the message box's modal
        // loop.
        close.Start();
        Console.WriteLine("MsgBox: ShowYesNo closed by timer -> {0}", MsgBox.ShowYesNo("保存 {0} 件货品?", 2));
    }

    /// <summary>
    /// Renders a tree as text, with children in parentheses after their parent: the left tree
    /// starts as A(B(C),D).
    /// </summary>
    static string Show(TreeNodeCollection nodes)
    {
        var parts = new string[nodes.Count];
        // Recurses only into nodes that have children, so leaves print as their bare text.
        for (int i = 0; i < nodes.Count; i++) parts[i] = nodes[i].Text + (nodes[i].Nodes.Count > 0 ? "(" + Show(nodes[i].Nodes) + ")" : "");
        return string.Join(",", parts);
    }
}
