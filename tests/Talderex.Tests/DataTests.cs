/*
 * Integration tests for Talderex.Data: MariaDB against a live server configured by the TIGER_DB_*
 * environment variables, SQLite in memory, and the JsenTable text serializer. Every MariaDB test
 * opens through OpenMariaDB, which makes sure the talderex_test database exists and returns a
 * connection on it. Each test drops and recreates its own table first, so a run can repeat after a
 * failed one. The JsenTable tests need no database and build their input as an in-memory DataTable
 * read through CreateDataReader.
 */
using System;
using System.Data;
using System.IO;
using Talderex.Data;
using Xunit;

namespace Talderex.Tests
{
    public class DataTests
    {
        /// <summary>
        /// The fallback is used only when the variable is unset (null); a variable set to an empty
        /// string keeps the empty value.
        /// </summary>
        static string Env(string name, string def)
        {
            return Environment.GetEnvironmentVariable(name) ?? def;
        }

        // MariaDB from TIGER_DB_HOST/PORT/USER/PASS; the tests use only the database talderex_test.
        internal static MariaDB OpenMariaDB(string option = null)
        {
            // The first Open has no Database set, so the CREATE DATABASE below can run even when
            // talderex_test does not exist yet.
            var db = new MariaDB { Server = Env("TIGER_DB_HOST", "127.0.0.1"), Port = int.Parse(Env("TIGER_DB_PORT", "3306")), Username = Env("TIGER_DB_USER", "root"), Password = Env("TIGER_DB_PASS", "") };
            db.Open();
            db.Execute("CREATE DATABASE IF NOT EXISTS talderex_test CHARACTER SET utf8mb4");
            // Database and Option are set only after the database exists, and Open is called
            // again, so the returned connection uses talderex_test with the given option (null for
            // most tests).
            db.Database = "talderex_test";
            db.Option = option;
            db.Open();
            return db;
        }

        [Fact]
        public void MariaDB_sql_job()
        {
            var db = OpenMariaDB("Connection Timeout=7");
            // Reading the timeout back from BaseConnection shows that the Option string was added
            // to the connection settings.
            Assert.Equal(7, db.BaseConnection.ConnectionTimeout);   // Option reaches the connection
            db.Execute("DROP TABLE IF EXISTS t_sql");
            db.Execute("CREATE TABLE t_sql(id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50), price DECIMAL(10,2))");
            // The name holds a single quote; passing it through ET lets it sit inside the SQL
            // literal, and it is read back unchanged below.
            db.Execute("INSERT INTO t_sql(name,price) VALUES({0},{1})", db.ET("苹果'1"), 3.5m);
            // ExecuteParameter builds a command on table t_sql from the added parameters;
            // ExecuteInsert adds pear at price 2 as id 2.
            var cmd = db.ExecuteParameter("t_sql");
            cmd.AddParameter("name", "pear");
            cmd.AddParameter("price", 2m);
            Assert.Equal(1, cmd.ExecuteInsert());
            cmd = db.ExecuteParameter("t_sql");
            cmd.AddParameter("price", 9m);
            // Execute(2) updates row 2 only: the sum below is 3.5 + 9 = 12.5, while updating row 1
            // instead would give 9 + 2 = 11.
            Assert.Equal(1, cmd.Execute(2));

            Assert.Equal(2, db.GetInt32("SELECT COUNT(*) FROM t_sql"));
            Assert.Equal(12.5m, db.GetDecimal("SELECT SUM(price) FROM t_sql"));
            Assert.Equal("苹果'1", db.GetString("SELECT name FROM t_sql WHERE id={0}", 1));
            Assert.True(db.Exists("SELECT 1 FROM t_sql WHERE name={0}", db.ET("pear")));
            Assert.True(db.ExistsObject("t_sql", "table"));
            Assert.False(db.ExistsObject("t_sql", "view"));
            // A NULL result reads as 0 rather than raising an exception.
            Assert.Equal(0, db.GetInt32("SELECT NULL"));
            db.Close();
        }

        [Fact]
        public void MariaDB_transaction_rolls_back_on_error()
        {
            var db = OpenMariaDB();
            db.Execute("DROP TABLE IF EXISTS t_tran");
            // InnoDB is needed because MyISAM tables ignore transactions, so a rollback could not
            // undo the first insert.
            db.Execute("CREATE TABLE t_tran(id INT PRIMARY KEY) ENGINE=InnoDB");
            // The second insert repeats key 1 and fails; the count of 0 afterwards shows the first
            // insert was rolled back too.
            Assert.ThrowsAny<Exception>(() => db.ExecuteTransaction("INSERT INTO t_tran VALUES(1); INSERT INTO t_tran VALUES(1)"));
            Assert.Equal(0, db.GetInt32("SELECT COUNT(*) FROM t_tran"));
            db.Close();
        }

        [Fact]
        public void MariaDB_bulk_export_import()
        {
            var db = OpenMariaDB();
            db.Execute("DROP TABLE IF EXISTS t_bulk");
            db.Execute("CREATE TABLE t_bulk(id INT PRIMARY KEY, name VARCHAR(50), dt DATETIME(3), price DECIMAL(10,2), memo VARCHAR(20))");
            // In the verbatim string '' is one quote and \\ is one backslash to MariaDB, so the
            // stored name is 苹果 'a' \ b. Row 1 also has milliseconds (.123, kept by DATETIME(3))
            // and a NULL memo, which are the values the file round trip must keep.
            db.Execute(@"INSERT INTO t_bulk VALUES(1, '苹果 ''a'' \\ b', '2024-01-05 13:00:00.123', 3.50, NULL), (2, 'x', '2024-12-31 23:59:59', 0.25, 'y')");
            string file = Path.Combine(Path.GetTempPath(), "talderex_bulk_test.txt"), fields;
            // file is passed by ref, so the method may change the path, and fields returns the
            // column list that the load below needs.
            db.BulkSelectIntoOutFile("SELECT * FROM t_bulk", ref file, out fields);
            Assert.Contains("苹果", File.ReadAllText(file, System.Text.Encoding.GetEncoding("gbk")));   // the file is GBK, as LOAD DATA reads it
            db.Execute("DELETE FROM t_bulk");
            // Loading the exported file into the emptied table must give back the same quote,
            // backslash, milliseconds, decimal and NULL values checked below.
            db.BulkLoadDataInFile("t_bulk", fields, file);
            File.Delete(file);

            var dt = db.GetTable("SELECT * FROM t_bulk ORDER BY id");
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(@"苹果 'a' \ b", dt.Rows[0]["name"]);
            Assert.Equal(new DateTime(2024, 1, 5, 13, 0, 0, 123), dt.Rows[0]["dt"]);
            Assert.Equal(3.5m, dt.Rows[0]["price"]);
            Assert.Equal(DBNull.Value, dt.Rows[0]["memo"]);
            Assert.Equal("y", dt.Rows[1]["memo"]);
            db.Close();
        }

        [Fact]
        public void SQLite_sql_job()
        {
            var db = new SQLite();
            // A :memory: database lives only as long as this connection, so all steps run before
            // Close.
            db.Open("Data Source=:memory:");
            db.Execute("CREATE TABLE t(id INTEGER PRIMARY KEY, name TEXT)");
            db.Execute("CREATE VIEW v AS SELECT name FROM t");
            var cmd = db.ExecuteParameter("t");
            cmd.AddParameter("id", 1);
            cmd.AddParameter("name", "a");
            cmd.ExecuteInsert();
            cmd = db.ExecuteParameter("t");
            cmd.AddParameter("id", 1);
            cmd.AddParameter("name", "b");
            // The same id 1 is inserted again; with true the insert replaces the row, so the count
            // stays 1 and the view shows "b".
            cmd.ExecuteInsert(true);   // INSERT OR REPLACE
            Assert.Equal(1, db.GetInt32("SELECT COUNT(*) FROM t"));
            Assert.Equal("b", db.GetString("SELECT name FROM v"));
            // ExistsObject matches the type name whatever its case, and still tells a view from a
            // table.
            Assert.True(db.ExistsObject("t", "TABLE"));
            Assert.True(db.ExistsObject("v", "view"));
            Assert.False(db.ExistsObject("v", "table"));
            db.Close();
        }

        [Fact]
        public void JsenTable_round_trip()
        {
            var dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Price", typeof(decimal));
            dt.Columns.Add("Dt", typeof(DateTime));
            dt.Columns.Add("Data", typeof(byte[]));
            // Row 1 carries tab, newline and carriage return in the string and bytes 0x0A and
            // 0xFF; row 2 carries nulls and DateTime.MinValue.
            dt.Rows.Add(1, "a\tb\nc\rd", 3.25m, new DateTime(2024, 1, 5, 13, 0, 0), new byte[] { 0x0A, 0xFF });
            dt.Rows.Add(2, null, 0m, DateTime.MinValue, null);

            // Both options are set so that the column type names are written, which gives
            // ClrTypeName "Int32" after reading back.
            string text = JsenTable.Serialize(dt.CreateDataReader(), JsenTableSerializeOptionEnum.dbtype | JsenTableSerializeOptionEnum.clrtype);
            var table = JsenTable.Deserialize(new StringReader(text));
            Assert.Equal(2, table.Rows.Length);
            Assert.Equal("Int32", table.Columns[0].ClrTypeName);
            // The column is named "Name" but is read as "name", so lookups by column name must
            // ignore case.
            Assert.Equal("a\tb\nc\rd", table[0].GetString("name"));
            Assert.Equal(3.25m, table[0].GetDecimal("price"));
            Assert.Equal(new DateTime(2024, 1, 5, 13, 0, 0), table[0].GetDateTime("dt"));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, table[0].GetBytes("data"));
            Assert.True(table[1].IsDBNull("name"));
        }

        [Fact]
        public void JsenTable_rejects_unsupported_input()
        {
            var dt = new DataTable();
            dt.Columns.Add("n", typeof(long));
            // The table has no rows, so the exception comes from the long column type itself, not
            // from a value.
            Assert.Throws<NotSupportedException>(() => JsenTable.Serialize(dt.CreateDataReader(), JsenTableSerializeOptionEnum.none));
            dt = new DataTable();
            dt.Columns.Add("s", typeof(string));
            dt.Rows.Add("bell\u0007");
            // A value holding a control character such as BEL is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => JsenTable.Serialize(dt.CreateDataReader(), JsenTableSerializeOptionEnum.none));
            // Text whose first line is "V2" is refused on reading.
            Assert.Throws<NotSupportedException>(() => JsenTable.Deserialize(new StringReader("V2\n")));
        }
    }
}
