/*
 * Tests Tiger's member-card, coupon and card-server routes against a company database seeded by
 * CardService. CardService inserts customers, cards with their bags (balances by nature), a coupon
 * type and a coupon, and two bill-number settings, then starts Tiger and appends a CardServerInfo
 * section pointing at Tiger's own port. Tests reach the service by HTTP Post with a body built by
 * Form, or through a TeroConnection from Client, and read results back with Query. Some tests add
 * rows through Run mid-test, and because the fixture is shared, balance writes go to cards
 * 88000009 and 88000007.
 */
using System;
using System.IO;
using Jalmevik;
using Jalmevik.Forest;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger with member cards 88000001 (80 cash + 20 gift, 5 rebate; read only) and 88000009 (80 cash; written to),
    /// a lost card 88000002, a coupon, bill numbers, and itself as card server in Tiger.ini.</summary>
    public class CardService : TigerProcess
    {
        /// <summary>
        /// B001's bags split the card's 100 into 80 of nature 00 and 20 of nature 01, plus 5 of
        /// nature 05; these give the read test's 100.0000, 80.0000 and card_pre 5.0000. The stored
        /// password is md5 of the PIN wrapped in plus signs. bill_334 has length 10, which fits the
        /// id 0000000001 given to cardinput_fath.
        /// </summary>
        public CardService()
        {
            string d = "db" + Corpid;
            Run($@"insert into {d}.vip_type(type) values('普通会员');
insert into {d}.vip_customers(id,name,mobile) values('C001','张三','13800000001'),('C009','李四','13900000009');
insert into {d}.vip_cards(card_id,card_face,book_id,customer_id,state,password,card_money,vip_type) values
 ('1000000000000001','88000001','B001','C001','正常',md5('+123456+'),100,'普通会员'),('1000000000000002','88000002','B002','不记名','挂失','',0,'普通会员'),('1000000000000009','88000009','B009','C009','正常','',80,'普通会员');
insert into {d}.vip_bags(book_id,nature,state,card_money,acceptid) values('B001','00','正常',80,''),('B001','01','正常',20,''),('B001','05','正常',5,''),('B009','00','正常',80,'');
insert into {d}.wkq_type(id,name,nature,sum_sell,card_money,startdate,enddate,type,state) values('W01','满50减10','代金券',50,10,'2020-01-01','2099-12-31','系统卡券','正常');
insert into {d}.wkq_list(card_num,card_id,card_face,card_type,card_money,startdate,enddate,state) values('Q0001','1000000000000001','88000001','W01',10,'2020-01-01','2099-12-31','正常');
insert into {d}.system_config(corpid,code,automatism_len,message,type,table_name,table_column,status) values('{Corpid}','bill_334',10,'TK','code','cardinput_fath','id',1),('{Corpid}','bill_305',10,'KK','code','vip_issue_ifo','id',1);");
            // The rows are seeded before Start. The ini section added afterwards names this
            // Tiger's own port, so the service's card-server calls loop back to itself.
            Start();
            File.AppendAllText(Path.Combine(Folder, "Tiger.ini"), $"[CardServerInfo]\r\nServer=127.0.0.1\r\nPort={Port}\r\n");
        }

        /// <summary>The company's answer to a one-value query, through Tiger's own GetString route.</summary>
        public string Query(string sql)
        {
            // Opens and disposes a client for each query and returns the value as text; decimal
            // columns come back as, for example, 80.0000.
            using (var c = Client(this)) return c.GetString(sql);
        }

        /// <summary>The project's client (Tero, or HTTP) on the started Tiger, asking for the company of t.</summary>
        public static T Client<T>(TigerProcess t) where T : BaseConnection, new()
        {
            // The caller owns the returned connection and must dispose it.
            var c = new T();
            c.Open("127.0.0.1", t.Port);
            c.GetServiceStatus();   // the first call signs in (sAuthen) and picks a company; then ask for this one
            c.corpid = t.Corpid;
            c.Database = "db" + t.Corpid;
            return c;
        }

        public static TeroConnection Client(TigerProcess t) => Client<TeroConnection>(t);

        /// <summary>
        /// Pairs names with values into a url-encoded body, escaping only the values. Unlike
        /// BankService.Keys it has no guard for an odd count, so a trailing name without a value
        /// throws IndexOutOfRangeException. No arguments give an empty string.
        /// </summary>
        public static string Form(params string[] kv)
        {
            string s = string.Empty;
            for (int i = 0; i < kv.Length; i += 2) s += (i > 0 ? "&" : "") + kv[i] + "=" + Uri.EscapeDataString(kv[i + 1]);
            return s;
        }
    }

    public class CardTests : IClassFixture<CardService>
    {
        readonly CardService tiger;

        public CardTests(CardService t) { tiger = t; }

        /// <summary>
        /// Posts jsstr to GetCardMoney and keeps only the body (Item2), ignoring the status code.
        /// </summary>
        string Card(string jsstr) => tiger.Post("/Server/Token/GetCardMoney", CardService.Form("jsstr", jsstr)).Item2;

        [Fact]
        public void Balances_and_coupons_are_read_from_the_card_system()
        {
            // Face 88000001 resolves to card_id 1000000000000001. card_money is the card's total
            // of 80 + 20, and card_pre is the nature-05 bag.
            string r = Card("{\"PayType\":\"储值卡\",\"card_id\":\"88000001\"}");
            Assert.Contains("\"card_id\":\"1000000000000001\"", r);
            Assert.Contains("\"card_money\":100.0000", r);
            Assert.Contains("\"card_pre\":5.0000", r);
            Assert.Contains("\"name\":\"张三\"", Card("{\"PayType\":\"储值卡\",\"item\":\"cardlist\",\"mobile\":\"13800000001\"}"));
            Assert.Contains("\"title\":\"满50减10\"", Card("{\"PayType\":\"微卡券\",\"card_num\":\"Q0001\"}"));
            using (var c = CardService.Client(tiger))
            {
                // Limiting nature to '00', with the quotes inside the value, narrows the sum to
                // the cash bag, 80.
                Assert.Contains("\"card_money\":80.0000", c.GetCardMoney("{\"PayType\":\"储值卡\",\"card_id\":\"1000000000000001\",\"nature\":\"'00'\"}"));
                Assert.Contains("\"card_num\":\"Q0001\"", c.GetCouponList(new g.xdic { ["WkqNum"] = new object[] { "Q0001" } }));
                Assert.True(c.CardinfoSure(new g.xdic { ["card_id"] = "1000000000000001" }));
                // An empty dictionary is refused with a server warning rather than a false result.
                Assert.Throws<ServerWarningException>(() => c.CardinfoSure(new g.xdic()));
            }
            // In turn: an unknown face, the lost card 88000002, and a request that has no card
            // number.
            Assert.Contains("无效的会员卡号!", Card("{\"PayType\":\"储值卡\",\"card_id\":\"99\"}"));
            Assert.Contains("当前卡状态为(挂失)", Card("{\"PayType\":\"储值卡\",\"card_id\":\"88000002\"}"));
            Assert.Contains("参数卡号不允许为空!", Card("{\"PayType\":\"储值卡\"}"));
            // 500 exceeds the card's 100, so the payment is refused with the insufficient-balance
            // text.
            var pay = tiger.Post("/Server/Token/OnlinePay", CardService.Form("parm", "{\"PayType\":\"储值卡\",\"billid\":\"B900\",\"ReturnGoods\":1,\"state\":1,\"parm\":[{\"region\":\"00\",\"sum_pay\":500,\"card_id\":\"1000000000000001\",\"acceptid\":\"\"}]}"));
            Assert.Contains("不足完成本次交易", pay.Item2);
            // a wallet payment draws only on the balance still valid: card 88000007 has 10 cash and 50 gift that lapsed in 2020
            tiger.Run($@"insert into db{tiger.Corpid}.vip_cards(card_id,card_face,book_id,customer_id,state,card_money) values('1000000000000007','88000007','B007','C009','正常',60);
insert into db{tiger.Corpid}.vip_bags(book_id,nature,state,card_money,acceptid,losedate) values('B007','03','正常',50,'','2020-01-01'),('B007','00','正常',10,'',null)");
            // Calls the wallet class directly, on its own connection opened from Tiger.ini,
            // without going through the HTTP route.
            using (var hc = new SQLDbConnection { iniFile = Path.Combine(tiger.Folder, "Tiger.ini") })
            {
                hc.Database = "db" + tiger.Corpid;
                hc.Open();
                var wallet = new Jalmevik.OnlinePay.n_onlinepay_prinelix { corpid = tiger.Corpid, hc = hc };
                // region lists the natures to draw from, 03 and then 00. The 03 bag has lapsed, so
                // only 10 of the 30 requested is available and VipCardPay throws.
                var lapsed = new g.xdic { ["billid"] = "W007", ["parm"] = new g.xdic { ["card_id"] = "1000000000000007", ["sum_pay"] = 30, ["ReturnGoods"] = 1, ["region"] = "03,00" } };
                Assert.Contains("卡余额不足以完成支付", Assert.Throws<ServerWarningException>(() => wallet.VipCardPay(lapsed)).Message);
                // a page of the card's receipts holds the newest of the archive and today's sales together
                tiger.Run($@"insert into db{tiger.Corpid}.sell_waste_all(selldate,receipt,type,cardid) values('2026-01-01','A1','销售','1000000000000007');
insert into db{tiger.Corpid}.sell_waste_day(selldate,receipt,type,cardid) values('2026-12-17','D1','销售','1000000000000007')");
                // With pagesize 1 only the first row of the combined list comes back, and D1 from
                // sell_waste_day is returned ahead of A1 from sell_waste_all.
                var page = (g.xdic)wallet.BrowserVipReceiptList(hc, new g.xdic { ["card_face"] = "88000007", ["page"] = 1, ["pagesize"] = 1 });
                Assert.Equal("D1", Assert.Single((System.Collections.Generic.List<g.xdic>)page["Result"]).GetString("RECEIPT"));
            }
            // an order from the mini program names the card by its face; one card and kind twice in an order is refused
            string order = "{\"PayType\":\"储值卡\",\"billid\":\"W008\",\"posid\":\"wx01\",\"ReturnGoods\":1,\"state\":1,\"parm\":[{\"region\":\"00\",\"sum_pay\":4,\"card_id\":\"\",\"card_face\":\"88000007\",\"acceptid\":\"\"}]}";
            // The card is found by card_face because card_id is empty; paying 4 from the cash bag
            // of 10 leaves 6.0000.
            tiger.Post("/Server/Token/OnlinePay", CardService.Form("parm", order));
            Assert.Equal("6.0000", tiger.Query("select card_money from vip_bags where book_id='B007' and nature='00'"));
            string twice = "{\"region\":\"00\",\"sum_pay\":1,\"card_id\":\"1000000000000007\",\"acceptid\":\"\"}";
            // The same card and region twice in one parm list are refused before anything is paid.
            Assert.Contains("传入卡号存在重复!", tiger.Post("/Server/Token/OnlinePay", CardService.Form("parm", "{\"PayType\":\"储值卡\",\"billid\":\"W009\",\"ReturnGoods\":1,\"state\":1,\"parm\":[" + twice + "," + twice + "]}")).Item2);
            // a coupon is taken beside a discount coupon, which has no face value
            tiger.Run($@"insert into db{tiger.Corpid}.wkq_type(id,name,nature,sum_sell,card_money,type,state) values('W02','九折券','折扣券',0,0,'系统卡券','正常');
insert into db{tiger.Corpid}.wkq_list(card_num,card_type,card_money,startdate,enddate,state) values('Q0009','W01',10,'2020-01-01','2099-12-31','正常')");
            // The tender list puts the discount coupon type W02, which has no face value, beside
            // the cash coupon W01, and the payment still succeeds.
            Assert.Contains("\"code\":\"SUCCESS\"", tiger.Post("/Server/Token/OnlinePay", CardService.Form("parm", "{\"PayType\":\"储值卡\",\"payment\":\"微卡券\",\"billid\":\"W010\",\"coupon\":\"Q0009\",\"pay_total\":100,"
                + "\"salestender\":[{\"payment\":\"微卡券\",\"cardtype\":\"W02\",\"sum_sell\":10},{\"payment\":\"微卡券\",\"cardtype\":\"W01\",\"sum_sell\":10}]}")).Item2);
            tiger.Run($"update db{tiger.Corpid}.vip_cards set integral_all=100 where card_id='1000000000000009'");
            // Paying 30 points from the 100 set just before leaves 70.0000.
            tiger.Post("/Server/Token/OnlinePay", CardService.Form("parm", "{\"PayType\":\"积分\",\"billid\":\"BI1\",\"parm\":[{\"card_id\":\"1000000000000009\",\"integral_pay\":30,\"sum_pay\":3}]}"));
            Assert.Equal("70.0000", tiger.Query("select integral_all from vip_cards where card_id='1000000000000009'"));
        }

        [Fact]
        public void Card_password_changes_only_with_the_old_password()
        {
            using (var c = CardService.Client(tiger))
            {
                // Card 1000000000000002 has an empty password, so any old password fails the
                // check.
                var e = Assert.Throws<ServerWarningException>(() => c.ChangePassword("vip_cards", "1000000000000002", "111111", "222222"));
                Assert.StartsWith("旧密码校验失败!", e.Message);
                // An unknown card and an unknown item give different messages, so the item is
                // checked separately from the card lookup.
                Assert.StartsWith("未能读取会员卡信息", Assert.Throws<ServerWarningException>(() => c.ChangePassword("vip_cards", "99", "1", "2")).Message);
                Assert.StartsWith("无效的选项!", Assert.Throws<ServerWarningException>(() => c.ChangePassword("x", "99", "1", "2")).Message);
            }
            // The HTTP route with the correct old password returns 200, and the stored hash then
            // equals md5 of the new PIN wrapped in plus signs, so the comparison reads 1.
            Assert.Equal(200, tiger.Post("/Server/Token/ChangePassword", CardService.Form("item", "vip_cards", "code", "1000000000000001", "pwd", "123456", "newpwd", "654321")).Item1);
            Assert.Equal("1", tiger.Query("select password=md5('+654321+') from vip_cards where card_id='1000000000000001'"));
        }

        [Fact]
        public void Card_server_packages_customers_and_coupons_are_written()
        {
            // One package carries two Funcs. The account_card entries take 30 from B009's cash bag
            // (state -1) and add 10 and 20 to nature 01, so cash ends at 50.0000 and nature 01 at
            // 30.0000. The refundment writes a cardinput_fath bill numbered through bill_334, with
            // OPERATOR t stored as verifier.
            string r = tiger.Post("/Server/Token/UpdataToCardServer", CardService.Form("parm", "[{\"Func\":\"付款信息\",\"account_card\":[{\"busdate\":\"2026-01-02\",\"book_id\":\"B009\",\"card_id\":\"1000000000000009\",\"card_face\":\"88000009\",\"resume\":\"消费\",\"nature\":\"00\",\"acceptid\":\"\",\"money\":30,\"state\":-1,\"kd\":\"kc1\"},"
                + "{\"busdate\":\"2026-01-02\",\"book_id\":\"B009\",\"card_id\":\"1000000000000009\",\"card_face\":\"88000009\",\"resume\":\"充值\",\"nature\":\"01\",\"acceptid\":\"\",\"money\":10,\"state\":1,\"kd\":\"kc2\"},"
                + "{\"busdate\":\"2026-01-02\",\"book_id\":\"B009\",\"card_id\":\"1000000000000009\",\"card_face\":\"88000009\",\"resume\":\"充值\",\"nature\":\"01\",\"acceptid\":\"\",\"money\":20,\"state\":1,\"kd\":\"kc3\"}]},"
                + "{\"Func\":\"refundment\",\"ORGAN\":\"0001\",\"OPERATOR\":\"t\",\"BillInfo\":[{\"CARD_ID\":\"1000000000000009\",\"NATURE\":\"00\",\"OP_MONEY\":-10}]}]")).Item2;
            Assert.Contains("\"Func\":\"付款信息\",\"ReturnCode\":\"OK\"", r);
            Assert.Contains("\"ReturnCode\":\"true\",\"id\":\"0000000001\"", r);
            Assert.Equal("50.0000", tiger.Query("select card_money from vip_bags where book_id='B009' and nature='00'"));
            Assert.Equal("30.0000", tiger.Query("select card_money from vip_bags where book_id='B009' and nature='01'"));
            Assert.Equal("t", tiger.Query("select verifier from cardinput_fath"));
            using (var c = CardService.Client(tiger))
            {
                // The request dictionary is reused, and only parm changes between calls.
                var dic = c.NewRequestDic();
                dic["parm"] = "{\"list\":[{\"card_face\":\"88000009\",\"name\":\"李四丰\",\"vip_type\":\"普通会员\"}]}";
                // Renames the customer of 88000009; the final Query reads the new name from
                // vip_customers.
                Assert.Contains("\"ReturnCode\":\"OK\"", c.PostRequest("UpdateCustomerInfo", dic));
                dic["parm"] = "{\"list\":[{\"card_face\":\"99\"}]}";
                Assert.StartsWith("会员卡无效!", Assert.ThrowsAny<Exception>(() => c.PostRequest("UpdateCustomerInfo", dic)).Message);
                dic["parm"] = "{\"list\":[{\"card_face\":\"88000003\",\"card_id\":\"1000000000000003\",\"book_id\":\"B003\",\"name\":\"王五\"}]}";
                // A face not yet known, given with card_id and book_id, is added as a new card and
                // answered with bill_type 快速开卡单.
                Assert.Contains("\"bill_type\":\"快速开卡单\"", c.PostRequest("UpdateOrAddCustomerInfo", dic));
                // new card numbers come from ElvatixSchema, which stops at its hash check in this program
                dic["parm"] = "{\"Func\":\"AddtiveVipCardInfo\",\"list\":[{\"name\":\"赵六\"}]}";
                Assert.StartsWith("当前程序无权访问 ElvatixSchema", Assert.ThrowsAny<Exception>(() => c.PostRequest("UpdateOrAddCustomerInfo", dic)).Message);
                dic["parm"] = "{\"list\":[]}";
                Assert.StartsWith("无会员信息传入!", Assert.Throws<ServerWarningException>(() => c.PostRequest("UpdateOrAddCustomerInfo", dic)).Message);
                // The coupon routine called with only a provider value returns OK.
                Assert.Contains("\"ReturnCode\":\"OK\"", c.WkqProcess(new g.xdic { ["provider"] = "正禾" }));

                // A coupon-giving request for receipt R1 to card 1000000000000009 with one W01
                // line of send_money 20. Afterwards two W01 coupons are on 88000009, and sending
                // the same receipt again is refused.
                var fq = new g.xdic { ["selldate"] = DateTime.Now, ["posid"] = "P01", ["receipt"] = "R1", ["card_id"] = "1000000000000009", ["ReturnGoods"] = 1, ["Result"] = new object[] { new g.xdic { ["ttype"] = "W01", ["send_money"] = 20 } } };
                Assert.Equal("OK", (c.ExecuteFQ(fq) as g.xdic).GetString("ReturnCode"));
                Assert.Equal("2", tiger.Query("select count(*) from wkq_list where card_type='W01' and card_face='88000009'"));
                Assert.StartsWith("该张小票,已经进行过送券!", Assert.Throws<ServerWarningException>(() => c.ExecuteFQ(fq)).Message);
            }
            Assert.Equal("李四丰", tiger.Query("select name from vip_customers where id='C009'"));
        }
    }
}
