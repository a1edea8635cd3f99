/*
 * Drives Tiger's online-pay routes end to end. The PayService fixture inserts one sys_token row
 * per payment provider and starts Tiger with its outside calls sent to Gateway. It then polls
 * until the tokens have been read, and resets Gateway afterwards. Each test sends a route through
 * Pay, which opens a TeroConnection, builds the POS request JSON and parses the answer into an
 * xdic. Tests mark a bill as paid with Gateway.MarkPaid and check both Tiger's answers and the
 * paths Gateway recorded. Every test shares the one fixture, so each builds its bill id from the
 * clock.
 */
using System;
using g;
using Jalmevik.Forest;
using Platforms;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger sending its payment gateways' calls to the platform stand-in, with sys_token rows for 扫呗支付
    /// (and 扫呗支付1 signing with a wrong key), 北京嘉利 (address from parm), 富必达, 赢商通, 优友宝, 自贡银行, 银联商务 and n_onlinepay_xh.</summary>
    public class PayService : TigerProcess, IDisposable
    {
        /// <summary>
        /// Gateway is built with the field initialisers, before the constructor body runs, so its
        /// Url can go into the parm column of the rows and into Start.
        /// </summary>
        public readonly StandInProcess Gateway = new StandInProcess();

        public PayService()
        {
            // Every row that signs uses PayKit.Key except the second, whose fixed different key is
            // what makes the refusal test get a signature failure.
            string k = PayKit.Key;
            // The rows go in before Start, so the service finds them when it reads sys_token after
            // startup; three rows carry Gateway.Url in parm as their gateway address.
            Run($@"insert into unpointx.sys_token(corpid,organ,type,appid,secretkey,openid,agentid,partnerid,logid,logpass,parm) values
('{Corpid}','0001','扫呗支付','wx1','{k}','T001','','M001','','loc',''),('{Corpid}','0001','扫呗支付1','wx1','WrongPayKey00016','T001','','M001','','loc',''),
('{Corpid}','0001','北京嘉利','','{k}','','tid1','mid1','','','{Gateway.Url}'),('{Corpid}','0001','富必达','C1','{k}','emp1','','P1','','','{Gateway.Url}'),
('{Corpid}','0001','赢商通','','{k}','','','cus1','','pw',''),('{Corpid}','0001','优友宝','yyb1','{k}','','','M001','','',''),('{Corpid}','0001','自贡银行','','','','','','','',''),
('{Corpid}','0001','银联商务','yl1','{k}','','','M001','T001','',''),('{Corpid}','0001','n_onlinepay_xh','xh1','{k}','','','','','','{Gateway.Url}')");
            // When Start or the wait throws, no fixture object ever reaches xUnit, so the catch
            // disposes it itself to drop the company and stop the processes before rethrowing.
            try
            {
                Start(standIn: Gateway.Url);
                // the service reads sys_token 3 s after it starts
                Until(() => Pay("GetOnlinePayResult", "微信", "北京嘉利", "X0000000001").GetString("Message") != "未开通该功能", "sys_token read", 10);
            }
            catch { Dispose(); throw; }
            // Reset comes only after the wait, once the startup queries have already gone through
            // Gateway.
            Gateway.Reset();
        }

        /// <summary>A route called through the project's own client, parm = the POS request.</summary>
        public xdic Pay(string route, string payType, string provider, string billid, string extra = "")
        {
            // Each call opens its own connection and closes it when the using block ends, so no
            // client state carries over from one call to the next.
            using (var c = new TeroConnection())
            {
                c.Open("127.0.0.1", Port);
                c.GetServiceStatus();	// the client's first call signs in and picks a company: then name ours
                c.corpid = Corpid;
                c.Database = "db" + Corpid;
                // Doubled braces are literal braces. sum_pay, ScanPayNo and posid are fixed for
                // every call, and busdate is now. extra is spliced in just before the closing
                // brace, so it must start with a comma, e.g. ,"card_id":"12345678".
                string parm = $"{{\"PayType\":\"{payType}\",\"debittype\":\"{provider}\",\"billid\":\"{billid}\",\"sum_pay\":10,\"ScanPayNo\":\"134567890123456789\",\"posid\":\"01\",\"busdate\":\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"{extra}}}";
                // Any route other than the four it names falls through to GetOnlinePayResult.
                string s = route == "OnlinePay" ? c.OnlinePay(parm) : route == "OnlinePayCancel" ? c.OnlinePayCancel(parm)
                    : route == "OnlineSupply" ? c.OnlineSupply(parm) : route == "GetOnlineSupplyResult" ? c.GetOnlineSupplyResult(parm) : c.GetOnlinePayResult(parm);
                // An answer that doesn't parse to an object is wrapped as {Message: s}, so
                // GetString("Message") works for JSON and plain-text answers alike.
                return xjson.to_object(s) as xdic ?? new xdic("Message", s);
            }
        }

        /// <summary>
        /// This hides the base Dispose. Because PayService lists IDisposable again, the interface
        /// call xUnit makes maps here, which stops Tiger and drops the company first, then disposes
        /// Gateway.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();
            Gateway.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds one PayService before the first test in this class and disposes it after the
    /// last one.
    /// </summary>
    public class PaymentTests : IClassFixture<PayService>
    {
        readonly PayService t;
        public PaymentTests(PayService t) { this.t = t; }

        [Fact]
        public void Json_gateway_waits_until_paid_closes_on_cancel_and_refuses_a_bad_signature()
        {
            // The id is a letter plus the clock ticks without their first four digits, e.g. ticks
            // 638412345678901234 give S12345678901234.
            string b = "S" + DateTime.Now.Ticks.ToString().Substring(4);
            // A new scan pay waits; the query stays at WAIT_BUYER_PAY until MarkPaid, and then
            // reports TRADE_SUCCESS.
            Assert.Equal("WAIT", t.Pay("OnlinePay", "微信", "扫呗支付", b).GetString("retcode"));
            Assert.Equal("WAIT_BUYER_PAY", t.Pay("GetOnlinePayResult", "微信", "扫呗支付", b).GetString("trade_status"));
            Assert.Contains("/lcsw/pay/open/barcodepay", t.Gateway.Requests());
            t.Gateway.MarkPaid(b);
            Assert.Equal("TRADE_SUCCESS", t.Pay("GetOnlinePayResult", "微信", "扫呗支付", b).GetString("trade_status"));
            // Cancelling a paid bill answers Status 09, and a later query reports the trade closed
            // with retcode FAIL.
            Assert.Equal("09", t.Pay("OnlinePayCancel", "微信", "扫呗支付", b).GetString("Status"));
            var closed = t.Pay("GetOnlinePayResult", "微信", "扫呗支付", b);
            Assert.Equal("FAIL", closed.GetString("retcode"));
            Assert.Equal("TRADE_CLOSED", closed.GetString("trade_status"));
            // The wrong-key row gets its own bill id, b plus 1, so it doesn't meet the bill closed
            // above.
            var refused = t.Pay("OnlinePay", "微信", "扫呗支付1", b + "1");
            Assert.Equal("ORDER_FAIL", refused.GetString("order_status"));
            Assert.Equal("签名错误", refused.GetString("Message"));
        }

        [Fact]
        public void Gateway_at_the_parm_address_answers_pay_query_and_cancel()
        {
            string b = "J" + DateTime.Now.Ticks.ToString().Substring(4);
            // This provider takes its address from parm (Gateway.Url), so finding the pay path
            // among Gateway's requests shows the call went there.
            Assert.Equal("交易处理中", t.Pay("OnlinePay", "微信", "北京嘉利", b).GetString("Message"));
            Assert.Contains("/comlink-interface-boc/comlink/pay", t.Gateway.Requests());
            t.Gateway.MarkPaid(b);
            Assert.Equal("OK", t.Pay("GetOnlinePayResult", "微信", "北京嘉利", b).GetString("retcode"));
            Assert.Equal("09", t.Pay("OnlinePayCancel", "微信", "北京嘉利", b).GetString("Status"));
            // After the cancel this provider's query gives retcode ORDER_FAIL, where the JSON
            // gateway gave FAIL.
            Assert.Equal("ORDER_FAIL", t.Pay("GetOnlinePayResult", "微信", "北京嘉利", b).GetString("retcode"));
        }

        [Fact]
        public void Card_platform_signs_in_and_tops_up_once_paid()
        {
            // card adds the card number to every request; before MarkPaid, both the top-up and its
            // query answer FAIL.
            string b = "F" + DateTime.Now.Ticks.ToString().Substring(4), card = ",\"card_id\":\"12345678\"";
            Assert.Equal("FAIL", t.Pay("OnlineSupply", "储值卡", "富必达", b, card).GetString("retcode"));
            Assert.Equal("FAIL", t.Pay("GetOnlineSupplyResult", "储值卡", "富必达", b, card).GetString("retcode"));
            t.Gateway.MarkPaid(b);
            Assert.Equal("OK", t.Pay("GetOnlineSupplyResult", "储值卡", "富必达", b, card).GetString("retcode"));
            // A return goes through as a 一卡通 pay with returngoods -1, its own id b+R, and parm
            // naming the topped-up bill b.
            Assert.Equal("OK", t.Pay("OnlinePay", "一卡通", "富必达", b + "R", card + ",\"returngoods\":-1,\"parm\":\"" + b + "\"").GetString("retcode"));
        }

        [Fact]
        public void Xml_gateway_waits_until_paid_and_revokes()
        {
            string b = "Y" + DateTime.Now.Ticks.ToString().Substring(4);
            // This follows the same wait-then-paid sequence as the JSON test; only the cancel's
            // Message is checked.
            Assert.Equal("WAIT", t.Pay("OnlinePay", "微信", "赢商通", b).GetString("retcode"));
            t.Gateway.MarkPaid(b);
            Assert.Equal("TRADE_SUCCESS", t.Pay("GetOnlinePayResult", "微信", "赢商通", b).GetString("trade_status"));
            Assert.Equal("订单已取消!", t.Pay("OnlinePayCancel", "微信", "赢商通", b).GetString("Message"));
        }

        [Fact]
        public void Refund_queries_are_refused_by_gateways_without_them()
        {
            // Each entry is "payType provider", split on its single space; Func return_query asks
            // for a refund query.
            foreach (string provider in new[] { "邮政支付 优友宝", "微信 自贡银行", "微信 银联商务", "微信 n_onlinepay_xh" })
            {
                string r;
                // The refusal may come back either as an answer or as an exception from the
                // client, so the text is taken from whichever happens.
                try { r = t.Pay("GetOnlinePayResult", provider.Split(' ')[0], provider.Split(' ')[1], "R" + DateTime.Now.Ticks.ToString().Substring(4), ",\"Func\":\"return_query\"").to_string(); }
                catch (Exception e) { r = e.Message; }
                Assert.Contains("暂不支持的操作!", r);
            }
        }

        [Fact]
        public void Amounts_go_to_the_bank_in_whole_cents_for_pay_and_cancel()
        {
            // Dropping six leading digits makes this id two characters shorter than the other
            // tests' ids.
            string b = "Z" + DateTime.Now.Ticks.ToString().Substring(6);
            // cur_pay 0.29 × 100 = 29 whole cents; the amount is read back from the answer's data
            // object, as transAmt for the pay and refundAmt for the cancel.
            Assert.Equal("29", (t.Pay("OnlinePay", "微信", "自贡银行", b, ",\"cur_pay\":0.29")["data"] as xdic).GetString("transAmt"));
            Assert.Equal("29", (t.Pay("OnlinePayCancel", "微信", "自贡银行", b, ",\"cur_pay\":0.29")["data"] as xdic).GetString("refundAmt"));
        }
    }
}
