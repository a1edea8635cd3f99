/*
 * Builds a throwaway MariaDB database with a few tables, two views, one seeded config row and one
 * procedure, then writes an ini whose [Db] section points at it. Run sends each script through a
 * fresh connection on the admin connection string. Open hands the ini to SQLDbConnection. Dispose
 * drops the database and deletes the ini.
 */
using System;
using System.IO;
using Jalmevik.Forest;
using MySql.Data.MySqlClient;

namespace Tiger.Tests
{
    /// <summary>
    /// A database of its own on the MariaDB named by TIGER_DB_HOST/PORT/USER/PASS, and an ini whose [Db] section
    /// points at it. SQLDbConnection takes an empty LogPass as "use the default password", so with an empty
    /// TIGER_DB_PASS the fixture logs in through a user of its own that has a password.
    /// </summary>
    public class TestDb : IDisposable
    {
        /// <summary>
        /// Current ticks modulo 1000000000 give a suffix of up to nine digits, so the name is
        /// "tiger_t" plus those digits.
        /// </summary>
        public readonly string Name = "tiger_t" + DateTime.Now.Ticks % 1000000000;
        public readonly string Ini = Path.Combine(Path.GetTempPath(), "tiger_t" + Guid.NewGuid().ToString("N") + ".ini");
        readonly string root;

        static string env(string name, string def) => Environment.GetEnvironmentVariable(name) is string s && s != "" ? s : def;

        public TestDb()
        {
            string host = env("TIGER_DB_HOST", "127.0.0.1"), port = env("TIGER_DB_PORT", "3306");
            string user = env("TIGER_DB_USER", "root"), pass = env("TIGER_DB_PASS", "");
            root = $"Server={host};Port={port};User ID={user};Password={pass};Allow User Variables=True";
            Run($"create database {Name}");
            if (pass == "")
            {
                foreach (string h in new[] { "%", "localhost", "127.0.0.1" })
                    Run($"create user if not exists 'tiger_t'@'{h}' identified by 'tiger_t'; grant all privileges on *.* to 'tiger_t'@'{h}'");
                // root was built above with the environment's login, so Run keeps using it; only
                // the ini gets the tiger_t login.
                user = pass = "tiger_t";
            }
            // The sysobjects and syscolumns views expose this schema's tables and columns from
            // information_schema under those catalog names. The seeded row gives company c1 a code
            // PO on t_bill.billid.
            Run($@"use {Name};
create table t_item(code varchar(20) primary key, name varchar(40), qty int, price decimal(10,2));
create table t_bill(corpid varchar(10), billid varchar(20));
create table system_config(corpid varchar(10), code varchar(20), automatism_len int, message varchar(40), type varchar(20), table_name varchar(40), table_column varchar(40), status int);
create table system_config_all like system_config;
create table code_message(corpid varchar(10), class varchar(20), code varchar(20), status int);
create table bill_lock(bill_code varchar(20), bill_title varchar(20), bill_len int, recdate datetime default now());
create view sysobjects as select table_name as id, table_name as name, 'U' as type from information_schema.tables where table_schema='{Name}';
create view syscolumns as select table_name as id, column_name as name from information_schema.columns where table_schema='{Name}';
insert into system_config values('c1','PO',10,'PO','code','t_bill','billid',0);
create procedure p_items(in as_code varchar(20)) select code, qty from t_item where code like as_code;");
            // The ini holds the same host and port as root but the possibly swapped login.
            File.WriteAllText(Ini, $"[Db]\r\nDBMS=MariaDB\r\nServerName={host}\r\nPort={port}\r\nLogid={user}\r\nLogPass={pass}\r\nDatabase={Name}\r\n");
        }

        public void Run(string sql)
        {
            using (var c = new MySqlConnection(root))
            {
                c.Open();
                // A whole multi-statement script, such as the schema above, goes through this one
                // call.
                new MySqlCommand(sql, c).ExecuteNonQuery();
            }
        }

        public SQLDbConnection Open()
        {
            var cnn = new SQLDbConnection();
            cnn.Open(Ini, "Db");
            return cnn;
        }

        /// <summary>
        /// Dropping the database also removes every table, view and procedure the constructor made.
        /// </summary>
        public void Dispose()
        {
            Run($"drop database {Name}");
            File.Delete(Ini);
        }
    }
}
