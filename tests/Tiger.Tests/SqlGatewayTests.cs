/*
 * Tests Tiger's SQL, procedure and file routes, both through TeroConnection and as plain HTTP
 * posts. GatewayService seeds a department, supplier P01 with two items, stock, prices, barcodes,
 * sales, bills B1 and B2, and a bill-code rule, then starts Tiger. After Start it appends a
 * [ServerConfig] section to Tiger.ini and writes files under the folder with Put. Client hands
 * back a connection already pointed at this company. The collection fixture shares one such Tiger
 * with every class marked [Collection("Gateway")], so rows written by one test can be seen by
 * another.
 */
using System;
using System.IO;
using System.Linq;
using g;
using Jalmevik.Forest;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger with a department, two items of supplier P01 (stock, prices, barcodes, sales), two bills B1/B2,
    /// the bill code "commodity", MisType 正禾软件, its own [ServerConfig], and files under its folder.</summary>
    public class GatewayService : TigerProcess
    {
        public GatewayService()
        {
            // d is the company database, db<corpid>; every insert names it explicitly because the
            // connection opens with no database.
            string d = "db" + Corpid;
            // The commodity row of system_config sets automatism_len 6, which GetServerBillid
            // relies on below; MisType is set to 正禾软件.
            Run($@"insert into {d}.sys_depart(corpid,code,name,organ,organ_code,state,nature) values('{Corpid}','01','食品部','0001','0001','正常','M1');
update {d}.sys_organ set nature='1', branch_id='0001';
insert into {d}.provider(corpid,code,name,state) values('{Corpid}','P01','华联供应','正常');
insert into {d}.commodity(corpid,code,name,spell,main_barcode,provider,price,state) values
 ('{Corpid}','C001','奥利奥饼干','ALYBG','6901234567892','P01',9.5,'正常'),('{Corpid}','C002','奥利奥夹心','ALYJX','6901234567908','P01',12,'正常');
insert into {d}.comm_barcode(corpid,code,barcode) values('{Corpid}','C001','6901234567892'),('{Corpid}','C002','6901234567908');
insert into {d}.cur_stock(code,depart,organ,acceptid,amount,sum_cost) values('C001','01','0001','',20,100);
insert into {d}.sell_data(corpid,code,depart,organ,price,state) values('{Corpid}','C001','01','0001',8.8,'正常');
insert into {d}.provider_price(corpid,id,code,provider,organ,costprice,state) values('{Corpid}','HT01','C001','P01','',5.2,'正常');
insert into {d}.sendapply_data(organ,code,amount) values('0001','C001',5),('0001','C001',3),('0002','C001',2);
insert into {d}.commodity_chi(corpid,id,code,amount) values('{Corpid}','C005','C001',6);
insert into {d}.sell_waste_day(corpid,code,amount,depart,selldate,type) values('{Corpid}','C001',2,'01',now(),'单品销售'),('{Corpid}','C005',3,'01',now(),'单品销售');
insert into {d}.billdata_fath(corpid,id) values('{Corpid}','B1'),('{Corpid}','B2');
insert into {d}.system_config(corpid,code,status,message,automatism_len,table_name,table_column,type) values
 ('{Corpid}','commodity',1,'商品',6,'commodity','code','code'),('{Corpid}','MisType',1,'正禾软件',null,null,null,null);");
            // Start writes Tiger.ini afresh with File.WriteAllText, so the section below must be
            // appended after it or it would be lost.
            Start();
            File.AppendAllText(Path.Combine(Folder, "Tiger.ini"), $"[ServerConfig]\r\nServer=127.0.0.1\r\nPort={Port}\r\n");
            // These paths are written with backslashes; Put converts them.
            Put(@"sqlupdate\v1\update20260101.suf", "alter table x;");
            Put($@"bill_print\db{Corpid}\a.txt", "格式");
            Put(@"Package\POS\plugins\a.dll", "dll");
            Put(@"UpgradeFiles\POS.zip", "zip");
        }

        public void Put(string path, string text)
        {
            // Under mono on Linux a backslash is not a path separator, so each becomes /; e.g.
            // bill_print\db912345\a.txt becomes <Folder>/bill_print/db912345/a.txt.
            string f = Path.Combine(Folder, path.Replace('\\', '/'));
            // Any missing folders on the way are created first, so nested paths can be written in
            // one call.
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, text);
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose it.
        /// </summary>
        public TeroConnection Client()
        {
            var c = new TeroConnection();
            c.Open("127.0.0.1", Port);
            c.GetServiceStatus(); // sAuthen names a company this Tiger serves; the tests ask for their own
            c.corpid = Corpid;
            c.Database = "db" + Corpid;
            return c;
        }

        /// <summary>
        /// The file name is unique to this company, e.g. ".xml" with corpid 912345 gives
        /// &lt;temp&gt;/gw912345.xml.
        /// </summary>
        public string Local(string name) => Path.Combine(Path.GetTempPath(), "gw" + Corpid + name);
    }

    /// <summary>The SQL gateway, file and master data tests share one such Tiger.</summary>
    [CollectionDefinition("Gateway")]
    public class GatewayCollection : ICollectionFixture<GatewayService> { }

    /// <summary>
    /// Classes in the same xUnit collection share the fixture and don't run in parallel with each
    /// other.
    /// </summary>
    [Collection("Gateway")]
    public class SqlGatewayTests
    {
        readonly GatewayService tiger;

        public SqlGatewayTests(GatewayService t) { tiger = t; }

        [Fact]
        public void Client_sql_is_run_and_read_back()
        {
            // The HTTP route answers the text True on success. The row gets corpid x, and later
            // steps find it by code 01 alone.
            Assert.Equal("True", tiger.Post("/Server/Token/ExecuteSQL", CardService.Form("sql", "insert into comm_sort(corpid,code,name) values('x','01','食品')")).Item2);
            using (var c = tiger.Client())
            {
                Assert.True(c.ExecuteSQL("update comm_sort set name='饼干' where code='01'", c.Database, "", "YES"));
                // a format and its values, through the connection interface: the values are formatted in
                IForestConnection ic = c;
                // Execute formats the values into the SQL and reports 1 row changed. ExecuteSQL
                // answers 0 even though the name goes back from 糖果 to 饼干, so its result is not
                // that row count.
                Assert.Equal(1, ic.Execute("update comm_sort set name='{0}' where code='{1}'", "糖果", "01"));
                Assert.Equal(0, ic.ExecuteSQL("update comm_sort set name='{0}' where code='{1}'", "饼干", "01"));
                // After the transaction the row is found by its new corpid y.
                Assert.Equal(0, c.ExecuteTransaction("update comm_sort set corpid='y' where code='01'"));
                Assert.Equal("饼干", c.GetString("select name from comm_sort where corpid='y'"));
                // GetSQLResult returns the row as text with the columns separated by a tab.
                Assert.Equal("01\t饼干", c.GetSQLResult("select code,name from comm_sort").Trim());
                Assert.Equal("饼干", c.GetSQLJSon("select name from comm_sort").Single().GetString("name"));
                // The six characters come from automatism_len 6 in the seeded commodity rule: C0
                // followed by a padded number gives C00001.
                Assert.Equal("C00001", c.GetServerBillid(tiger.Corpid, "commodity", "C0"));
                Assert.StartsWith("create table comm_sort(", c.GetTableSyntax(c.Database, "comm_sort"));
                // UploadCardInfo runs the script it is given, so the single row is deleted and
                // GetString then answers "".
                Assert.True(c.UploadCardInfo("vip_cards", "delete from comm_sort where code='01';"));
                Assert.Equal("", c.GetString("select name from comm_sort"));
            }
        }

        [Fact]
        public void Procedures_run_and_answer()
        {
            using (var c = tiger.Client())
            {
                // 0 means the procedure ran, and its effect is the verifier written on B1.
                Assert.Equal(0, c.ExecuteProc($"execute up_order_verify '{tiger.Corpid}','B1','张三'"));
                Assert.Equal("张三", c.GetString("select verifier from billdata_fath where id='B1'"));
                // The same procedure is read back through the JSON form and the text form, and
                // both give 0.
                Assert.Equal(0, c.GetProcJson("up_get_alertnum", new xdic("window", "w", "op_code", "1")).Single().GetInt32("num"));
                Assert.Equal("0", c.GetProcResult("execute up_get_alertnum 'w','1'").Trim());
                // GetAlertNum returns an object, which the test casts to the List<xdic> it holds.
                var alert = (System.Collections.Generic.List<xdic>)c.GetAlertNum("1", new object[] { new xdic("window", "w_order") });
                Assert.Equal(0, alert.Single().GetInt32("num"));
            }
        }

        [Fact]
        public void Query_results_come_back_as_files()
        {
            using (var c = tiger.Client())
            {
                // Both file methods return the paths they wrote; the test reads those files and
                // then deletes them.
                string xml = c.SQLToXmlFile("select code,name from sys_depart", "code", tiger.Local(".xml"));
                Assert.Contains("<name>食品部</name>", File.ReadAllText(xml));
                string ins = c.SQLBuildMariaDBInsertFile("select code,name from sys_depart", "sys_depart", tiger.Local(".sql"), "", 100).Single();
                Assert.Contains("食品部", File.ReadAllText(ins));
                File.Delete(xml);
                File.Delete(ins);
            }
        }

        [Fact]
        public void Refused_sql_and_blocked_procedures()
        {
            // truncate is refused by Tiger itself with 非法操作语句, while the delete on a missing table
            // reaches MariaDB, whose "doesn't exist" error text comes back.
            Assert.Contains("非法操作语句", tiger.Post("/Server/Token/ExecuteSQL", CardService.Form("sql", "truncate table sys_depart")).Item2);
            Assert.Contains("doesn't exist", tiger.Post("/Server/Token/ExecuteSQL", CardService.Form("sql", "delete from nosuch")).Item2);
            // Post reads error bodies instead of throwing, so an empty procedure gives 500 and an
            // unknown route 404.
            Assert.Equal(500, tiger.Post("/Server/Token/ExecuteProc", CardService.Form("sql", "")).Item1);
            Assert.Equal(404, tiger.Post("/Server/Token/NoSuchRoute").Item1);
            using (var c = tiger.Client())
            {
                // the licence expiry check (__OutOfDate, never set) keeps the verify procedures it names from running
                var e = Assert.ThrowsAny<Exception>(() => c.ExecuteProc($"execute up_lose_verify '{tiger.Corpid}','B2','张三'"));
                Assert.Contains("软件使用期已过", e.Message);
                // The refused procedure never ran, so B2's verifier is still empty.
                Assert.Equal("", c.GetString("select verifier from billdata_fath where id='B2'"));
            }
        }
    }
}
