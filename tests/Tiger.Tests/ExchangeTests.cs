/*
 * Runs one Tiger process whose company is set up for a shop exchange type and an e-shop account,
 * then checks three things. Bills and item-creation requests sent through HttpConnection must land
 * in the company tables. Goods must reach the e-shop as requests recorded by the StandIn process.
 * The ShopExchange factory must map exchange names to classes. ExchangeTiger is a class fixture,
 * so its rows and process are built once and shared by every test in ExchangeTests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmevik.Forest;
using Jalmevik.Forest.Tools.ShopExchange;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger whose company exchanges data through ShopExchange 正禾软件 (system_config MisType) and pushes goods to the
    /// e-shop 懒人屋 (eShopType, its account in sys_token) at the platform stand-in; with bill numbering, a provider and an item.</summary>
    public class ExchangeTiger : TigerProcess, IDisposable
    {
        public readonly StandInProcess StandIn = new StandInProcess();

        public ExchangeTiger()
        {
            // Seeds the config rows the exchange reads (MisType, eShopType, and two bill numbering
            // entries of length 12 on their header tables), a provider, and item 100001 priced for
            // organ 0001. It also adds the e-shop account, whose secret comes from
            // Platforms.EShopAccount.
            Run($@"insert into db{Corpid}.system_config(corpid,code,status,message,type,table_name,table_column,automatism_len) values
('{Corpid}','MisType',1,'正禾软件',null,null,null,null),('{Corpid}','eShopType',1,'懒人屋',null,null,null,null),
('{Corpid}','bill_001',1,'建档申请单','bill','commodity_req_fath','id',12),('{Corpid}','bill_007',1,'商品验收单','bill','billdata_fath','id',12);
insert into db{Corpid}.provider(code,name,jyfs,state) values('P001','供应商','经销','正常');
insert into db{Corpid}.commodity(corpid,code,name,price) values('{Corpid}','100001','苹果',12.5);
insert into db{Corpid}.sell_data(corpid,code,organ,price) values('{Corpid}','100001','0001',12.5);
insert into unpointx.sys_token(corpid,organ,type,secretkey) values('{Corpid}','0001','懒人屋','{Platforms.EShopAccount.Secret}');");
            // The rows go in before Start, so they are already present when the started process
            // reads its configuration and sys_token.
            Start(standIn: StandIn.Url);
        }

        void IDisposable.Dispose()
        {
            StandIn.Dispose();
            Dispose();
        }
    }

    /// <summary>
    /// IClassFixture hands all three tests the same ExchangeTiger, and xUnit disposes it once after
    /// the class's last test.
    /// </summary>
    public class ExchangeTests : IClassFixture<ExchangeTiger>
    {
        readonly ExchangeTiger tiger;

        public ExchangeTests(ExchangeTiger t) { tiger = t; }

        /// <summary>
        /// Each call opens a fresh connection to this fixture's port, bound to its corpid and to
        /// the database db plus corpid; callers dispose it with using.
        /// </summary>
        HttpConnection Client()
        {
            var c = new HttpConnection();
            c.Open("127.0.0.1", tiger.Port);
            c.corpid = tiger.Corpid;
            c.Database = "db" + tiger.Corpid;
            return c;
        }

        [Fact]
        public void Bills_and_commodity_requests_reach_the_company_tables()
        {
            var r = tiger.Post("/Server/Token/UpdataToServer", "Database=db" + tiger.Corpid + "&Sec=json&Data=" + System.Uri.EscapeDataString(
                "[{\"id\":\"DX1\",\"billid\":\"B1\",\"command\":\"上传\",\"organ\":\"0001\",\"detail\":[{\"id\":\"DX1\",\"code\":\"100001\",\"amount\":2,\"costprice\":8,\"line_no\":1}]}]"));
            Assert.Contains("\"ReturnCode\":\"true\"", r.Item2);
            // bills to save go to the bill saving even when sent as json rows
            Assert.Contains("该单据不允许在手机上修改", tiger.Post("/Server/Token/UpdataToServer", "Database=db" + tiger.Corpid + "&Sec=json&Item=" + System.Uri.EscapeDataString("保存票据")
                + "&Data=" + System.Uri.EscapeDataString("[{\"bill_type\":\"商品调拨单\",\"organ\":\"0001\",\"a\":1,\"b\":2}]")).Item2);
            using (var c = Client())
            {
                Assert.Equal("DX1,0000,1", c.GetString("select kd from datachange_chi where id='DX1'"));

                // A receiving bill for provider P001 with one line of 3 at cost 8; after saving,
                // billdata_chi returns the amount as 3.0000.
                var bill = new g.xdic("bill_type", "商品验收单", "busdate", "2026-01-05", "organ", "0001", "provider", "P001",
                    "detail", new object[] { new g.xdic("code", "100001", "amount", 3, "costprice", 8) });
                // Two bills go in one call. The call still returns true with ReturnCode OK, while
                // the transfer bill's refusal text comes back in Result, so one refused bill does
                // not fail the batch.
                Assert.True(c.UpdataToServer(new object[] { bill, new g.xdic("bill_type", "商品调拨单", "organ", "0001", "a", 1, "b", 2) }, "保存票据"));
                Assert.Contains("\"ReturnCode\":\"OK\"", c.Result);
                Assert.Contains("该单据不允许在手机上修改", c.Result);
                Assert.Equal("3.0000", c.GetString("select amount from billdata_chi where id=(select id from billdata_fath where bill_type='商品验收单')"));

                // An item-creation request for code 100009, which the seed never inserted. The
                // header gets a remark built from the request id, and the line's nature is filled
                // with 单品 although the request gave none.
                var req = new g.xdic("corpid", tiger.Corpid, "data", new List<g.xdic> { new g.xdic("id", "REQ1", "provider", "P001", "organ", "0001",
                    "detail", new object[] { new g.xdic("code", "100009", "name", "梨", "price", 5) }) });
                Assert.True(c.UpCommodityToServer(req));
                Assert.Equal("REQ1自动生成!", c.GetString("select remark from commodity_req_fath"));
                Assert.Equal("单品", c.GetString("select nature from commodity_req_chi where code='100009'"));

                // 主表无供应商的建档申请被拒绝
                req["data"] = new List<g.xdic> { new g.xdic("id", "REQ2", "detail", new object[0]) };
                // The same dictionary is reused with only data replaced; a header without a
                // provider makes the call return false and sets ErrorMessage.
                Assert.False(c.UpCommodityToServer(req));
                Assert.Contains("主表供应商不能为空", c.ErrorMessage);
            }
        }

        [Fact]
        public void Goods_are_pushed_to_the_eshop_in_the_exchange_syntax()
        {
            // the route answers nothing and pushes once the timer ReadServiceToken has read the account, 3 s after start
            TigerProcess.Until(() => tiger.Post("/Server/Token/eShopSendDataInfo", "Database=db" + tiger.Corpid).Equals(System.Tuple.Create(200, ""))
                && Newtonsoft.Json.Linq.JArray.Parse(tiger.StandIn.Requests()).Any(r => ((string)r["Path"]).EndsWith("/ChangeCommodityPrice") && ((string)r["Body"]).Contains("\"CODE\":\"100001\"")), "goods pushed");
        }

        [Fact]
        public void The_factory_creates_only_the_exchange_classes_the_tree_holds()
        {
            // Two names give ShopExchange_prinelix, while an unknown name and the empty string
            // give null rather than an exception.
            Assert.IsType<ShopExchange_prinelix>(ShopExchange.GetShopExchange("正禾软件"));
            Assert.IsType<ShopExchange_prinelix>(ShopExchange.GetShopExchange("jalmevik"));
            Assert.Null(ShopExchange.GetShopExchange("思迅"));
            Assert.Null(ShopExchange.GetShopExchange(""));
        }
    }
}
