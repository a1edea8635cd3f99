/*
 * Seeds orders and till lines for card C1, then starts Tiger pointed at StandIn's Url. O1 is a
 * sale. O2 is a refund with status 1 and refund_sn RF1. O3 is a refund with status -1. Lines sit
 * in both the history table and today's table, and the e-shop is set up through eShopType and
 * sys_token. The read test filters orders and gathers a sale's lines. The status test retries
 * UpdateOrderStatus until StandIn records a write-off request, then checks that status 9 was
 * saved. Dispose stops StandIn before the Tiger process.
 */
using System;
using Jalmevik;
using Jalmevik.Forest;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger with a card's sale O1 (till P01 receipt R0100) and its refund O2, their till lines, and the e-shop 线上客
    /// (eShopType, sys_token) on the platform stand-in.</summary>
    public class OrderService : TigerProcess, IDisposable
    {
        public readonly StandInProcess StandIn = new StandInProcess();
        /// <summary>
        /// Today is used both in the seeded datetimes and in request filters, so the two always
        /// agree.
        /// </summary>
        public readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

        public OrderService()
        {
            string d = "db" + Corpid;
            // O2 and O3 carry O1 in parm as their sale; O3's status of -1 lets a status filter of
            // 1 drop it.
            Run($@"insert into {d}.vip_orders(billid,busdate,card_id,posid,receipt,resume,status,sum_pay,parm,refund_sn) values
 ('O1','{Today} 10:00:00','C1','P01','R0100','消费',1,30,'',null),('O2','{Today} 11:00:00','C1','P01','R0101','退货',1,-10,'O1','RF1'),('O3','{Today} 11:30:00','C1','P01','R0102','退货',-1,-5,'O1',null);
insert into {d}.sell_waste_all(code,amount,posid,receipt,selldate,type) values
 ('1001',2,'P01','R0100','{Today} 10:00:00','销售'),('1001',-1,'P01','R0101','{Today} 11:00:00','退货'),('1003',1,'P01','R0100','{Today} 10:00:00','作废');
insert into {d}.sell_waste_day(code,amount,posid,receipt,selldate,type) values('1009',1,'P01','R0100','{Today} 09:00:00','销售');
insert into {d}.system_config(corpid,code,status,message) values('{Corpid}','eShopType',1,'线上客');
insert into unpointx.sys_token(corpid,type,appid,secretkey) values('{Corpid}','线上客','es-app','es-secret');");
            Start(standIn: StandIn.Url);
        }

        /// <summary>
        /// The class re-implements IDisposable, so the interface's Dispose maps to this new method
        /// rather than the hidden base one, and StandIn is disposed too.
        /// </summary>
        public new void Dispose()
        {
            StandIn.Dispose();
            base.Dispose();
        }
    }

    public class OrderTests : IClassFixture<OrderService>
    {
        readonly OrderService tiger;

        public OrderTests(OrderService t) { tiger = t; }

        [Fact]
        public void Orders_of_a_card_are_read()
        {
            // The refund resume and status 1 leave only O2: O1 is a sale and O3 has status -1.
            string r = tiger.Post("/Server/Token/GetOrderList", CardService.Form("parm", "{\"card_id\":\"C1\",\"startdate\":\"" + tiger.Today + "\",\"resume\":\"退货\",\"status\":\"1\"}")).Item2;
            Assert.Contains("\"ReturnCode\":\"OK\"", r);
            Assert.Contains("\"billid\":\"O2\"", r);
            Assert.DoesNotContain("\"billid\":\"O1\"", r);
            Assert.DoesNotContain("\"billid\":\"O3\"", r);
            using (var c = CardService.Client(tiger))
            {
                // the sale's lines (today's and the history table's) and those of its refunds, cancelled lines left out
                r = c.GetOrderItems(new g.xdic { ["card_id"] = "C1", ["busdate"] = tiger.Today, ["billid"] = "O1", ["receipt"] = "R0100", ["posid"] = "P01" });
                // Code 1009 exists only in sell_waste_day, so its presence shows that today's
                // table is read alongside the history table.
                Assert.Contains("\"code\":\"1009\"", r);
                Assert.Contains("\"receipt\":\"R0101\"", r);
                Assert.Contains("\"state\":-1", r);
                // The line of type 作废 for code 1003 is left out.
                Assert.DoesNotContain("\"code\":\"1003\"", r);
                Assert.Contains("\"billid\":\"O2\"", c.GetVipOrderInfo(new g.xdic { ["refund_sn"] = "RF1" }));
                Assert.Contains("\"billid\":\"O1\"", c.GetVipOrderInfo(new g.xdic { ["selldate"] = tiger.Today, ["receipt"] = "R0100", ["posid"] = "P01" }));
                // An unknown refund_sn gives an empty Result rather than an error.
                Assert.Contains("\"Result\":[]", c.GetVipOrderInfo(new g.xdic { ["refund_sn"] = "none" }));
                // An empty card_id gives an answer without any ReturnCode.
                Assert.DoesNotContain("ReturnCode", c.GetOrderList(new g.xdic { ["card_id"] = "" }));
            }
        }

        [Fact]
        public void Order_status_is_written_off_at_the_eshop_and_saved()
        {
            // Clears StandIn's recorded requests, so the checks below see only this test's calls.
            tiger.StandIn.Reset();
            // a Token command, reached through the project's HTTP client (ServiceTests reaches it over Tero)
            using (var c = CardService.Client<HttpConnection>(tiger))
            {
                // the service reads its platform tokens (sys_token) a few seconds after it starts
                TigerProcess.Until(() => { c.UpdateOrderStatus(new g.xdic { ["billid"] = "W1", ["paytype"] = "线上客", ["busdate"] = DateTime.Now, ["posid"] = "WX", ["receipt"] = "W1", ["sum_pay"] = 12, ["resume"] = "消费", ["status"] = 0 });
                    // Retries the update until StandIn has recorded the write-off path, up to the
                    // limit of 10.
                    return tiger.StandIn.Requests().Contains("/api/retail/openApi/order/writeOff"); }, "order written off", 10);
            }
            // The order number shows up with escaped quotes, so it was sent inside a JSON string.
            Assert.Contains("{\\\"orderno\\\":\\\"W1\\\"}", tiger.StandIn.Requests());
            // A form post that names the Database and a vip_order for O1 is answered 200 with an
            // empty body.
            Assert.Equal(Tuple.Create(200, ""), tiger.Post("/Server/Token/UpdateOrderStatus", CardService.Form("Database", "db" + tiger.Corpid, "vip_order", "{\"billid\":\"O1\"}")));
            using (var c = CardService.Client(tiger))
            {
                // W1 was never seeded, so its row was written by the call above; W1 and O1 both
                // end with status 9.
                Assert.Equal("9", c.GetString("select status from vip_orders where billid='W1'"));
                Assert.Equal("9", c.GetString("select status from vip_orders where billid='O1'"));
            }
        }
    }
}
