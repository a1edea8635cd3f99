/*
 * Integration tests that run Tiger through TigerProcess. ClientRouteFileService seeds items, a
 * receipt, member cards and the head company marker before Start, reads the head company back,
 * then adds its supply rule and writes the files into Tiger's folder. IClassFixture makes xUnit
 * share one service among the three tests and dispose it after them. The tests call Tiger through
 * CardService clients, over Tero for files, cards and supply rules and over HTTP for items and
 * receipts.
 */
using System;
using System.IO;
using System.Linq;
using g;
using Ionic.Zip;
using Jalmevik.Forest;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger (outside calls at the platform stand-in) with items found by barcode, a receipt, two member cards,
    /// a supply rule of the head company (unpointx.system_config corpid SYSTEM) for organ S&lt;corpid&gt;, and files beside Tiger.exe.</summary>
    public class ClientRouteFileService : TigerProcess, IDisposable
    {
        readonly string head;

        public ClientRouteFileService()
        {
            string d = "db" + Corpid;
            // C001 is found by its main barcode and C002 through comm_barcode, which gives
            // "C001,C002" below. Receipt 1001 sells C001 for 19 at income tax 9, and 1.71 matches
            // 19 × 9 / 100. The system_config row is added only when absent, so the head company
            // may be one set by another run.
            Run($@"insert into {d}.sys_depart(corpid,code,name,organ,organ_code,state) values('{Corpid}','01','食品部','0001','0001','正常');
insert into {d}.commodity(corpid,code,name,main_barcode,incometax,state) values('{Corpid}','C001','饼干','6901234567892',9,'正常'),('{Corpid}','C002','夹心','690',13,'正常'),('{Corpid}','C003','糖','691',13,'正常');
insert into {d}.comm_barcode(corpid,code,barcode) values('{Corpid}','C002','6901234567908');
insert into {d}.sell_waste_day(corpid,code,amount,sum_sell,depart,posid,receipt,selldate,type) values('{Corpid}','C001',2,19,'01','01','1001',now(),'单品销售'),('{Corpid}','C003',1,5,'01','01','1002',now(),'单品销售');
insert into {d}.vip_customers(id,name,mobile) values('C001','张三','13800000001'),('C009','李四','13900000009');
insert into {d}.vip_cards(card_id,card_face,book_id,customer_id,state,card_money) values('1001','88000001','B001','C001','正常',100),('1009','88000009','B009','C009','正常',80);
insert into unpointx.system_config(corpid,code,status,message) select 'SYSTEM','CORPID',1,'{Corpid}' from dual
 where not exists(select 1 from unpointx.system_config where corpid='SYSTEM' and code='CORPID');");
            Start();
            // The head company is read back after Start because the insert above may not have set
            // it to this Corpid.
            using (var c = CardService.Client(this)) head = c.GetString("select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'");
            // The rule lives in the head company's database with rate 5 for organ S<Corpid>, which
            // is the rate checked in the supply rule test.
            Run($"insert into db{head}.supply_info(organ,type,rate,startdate,enddate) values('S{Corpid}','赠送',5,'2020-01-01','2099-12-31')");
            Put("Package/POS/a.dll", "dll");
            Put("cfg.ini", "[Main]\r\nShop=总店\r\n");
            Put("data/x.txt", "abc");
        }

        void Put(string path, string text)
        {
            // Creates the subfolders (Package/POS, data) before writing the file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Folder, path)));
            File.WriteAllText(Path.Combine(Folder, path), text);
        }

        void IDisposable.Dispose()
        {
            // Removes the supply rule and the system_config row only when it names this Corpid,
            // then calls the class's other Dispose, not this explicit one.
            Run($"delete from db{head}.supply_info where organ='S{Corpid}'; delete from unpointx.system_config where corpid='SYSTEM' and message='{Corpid}'");
            Dispose();
        }
    }

    public class ClientRouteFileTests : IClassFixture<ClientRouteFileService>
    {
        readonly ClientRouteFileService tiger;

        public ClientRouteFileTests(ClientRouteFileService t) { tiger = t; }

        [Fact]
        public void Files_beside_Tiger_are_looked_up_read_and_packed_through_the_Tero_client()
        {
            string local = Path.Combine(Path.GetTempPath(), "setup" + tiger.Corpid + ".zip");
            using (var c = CardService.Client(tiger))
            {
                Assert.True(c.ServerFileExists("cfg.ini"));
                // x.txt holds "abc", three bytes, so its size reads "3"; a missing file gives an
                // empty string.
                Assert.Equal("3", c.GetServerFileInfo("data", "x.txt", "FileSize"));
                Assert.Equal("", c.GetServerFileInfo("data", "y.txt", "FileSize"));
                Assert.Equal("总店", c.ServerProFileString("cfg.ini", "Main", "Shop", "-"));
                // A key missing from the ini file gives back the default passed in.
                Assert.Equal("-", c.ServerProFileString("cfg.ini", "Main", "Name", "-"));
                // There is no NONE package, so false; the POS package is written to local as a zip
                // holding a.dll, which is checked below.
                Assert.False(c.GetSetupPackage("NONE", local));
                Assert.True(c.GetSetupPackage("POS", local));
                Assert.False(c.ServerFileExists("../" + Path.GetFileName(local)));   // there, but outside Tiger's folder
            }
            using (var zip = ZipFile.Read(local))
            using (var r = new StreamReader(zip.Entries.Single(e => e.FileName.EndsWith("a.dll")).OpenReader()))
                Assert.Equal("dll", r.ReadToEnd());
            File.Delete(local);
        }

        [Fact]
        public void Items_by_barcode_and_a_receipts_invoice_lines_come_through_the_HTTP_client()
        {
            using (var c = CardService.Client<HttpConnection>(tiger))
            {
                var items = (xjson.to_object(c.ReadCommodityInfo(tiger.Corpid, "6901234567908,6901234567892")) as object[]).Cast<xdic>();
                Assert.Equal("C001,C002", string.Join(",", items.Select(row => row.GetString("code")).OrderBy(s => s)));
                // The sell rows were inserted with now(), so today's date, pos 01, receipt 1001
                // and organ 0001 (the organ of depart 01) select receipt 1001.
                var bill = xjson.to_object(c.GetReceiptList(new xdic("selldate", DateTime.Today.ToString("yyyy-MM-dd"), "posid", "01", "receipt", "1001", "organ", "0001"))) as xdic;
                Assert.Equal(19m, bill.GetDecimal("sum_sell"));
                Assert.Equal(1.71m, bill.GetDecimal("taxnum"));
                // The count is 1 because receipt 1001 has a single line.
                Assert.Equal(1, bill.GetInt32("count"));
            }
        }

        [Fact]
        public void Member_cards_by_mobile_and_the_head_companys_supply_rules_come_through_the_Tero_client()
        {
            using (var c = CardService.Client(tiger))
            {
                // Mobile 13900000009 belongs to customer C009, whose card face is 88000009.
                var cards = (xjson.to_object(c.GetVipCardsList(new xdic("mobile", "13900000009"))) as xdic)["Result"] as object[];
                Assert.Equal("88000009", (cards.Single() as xdic).GetString("card_face"));
                Assert.Equal(5m, c.GetSupplyRule(new xdic("organ", "S" + tiger.Corpid)).Single().GetDecimal("rate"));
                // An empty organ is refused with ServerWarningException instead of giving an empty
                // list.
                Assert.StartsWith("门店无效!", Assert.Throws<Jalmevik.ServerWarningException>(() => c.GetSupplyRule(new xdic("organ", ""))).Message);
            }
        }
    }
}
