/*
 * Runs a Tiger service seeded with two coupon types and an AppSecrect row before it starts. The
 * coupon test sends one receipt through ExecuteFQ twice. The first time, a database trigger
 * refuses W02 bookings. The second time, the trigger is gone and the coupons are counted. The API
 * test signs an HS256 token with the company's secret but gives it a past expiry, then posts it to
 * PlatformAPI.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Jalmevik.Forest;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger with two system coupon types (W01 worth 10, W02 worth 5) and the company's AppSecrect.</summary>
    public class CouponService : TigerProcess
    {
        public CouponService()
        {
            // The valid dates from 2020 to 2099 keep both types usable on whatever day the tests
            // run.
            Run($@"insert into db{Corpid}.wkq_type(id,name,card_money,startdate,enddate,type,state) values('W01','十元券',10,'2020-01-01','2099-12-31','系统卡券','正常'),('W02','五元券',5,'2020-01-01','2099-12-31','系统卡券','正常');
insert into db{Corpid}.system_config(corpid,code,status,message) values('{Corpid}','AppSecrect',1,'app-secret');");
            Start();
        }
    }

    public class CouponAndOpenApiTests : IClassFixture<CouponService>
    {
        readonly CouponService tiger;

        public CouponAndOpenApiTests(CouponService t) { tiger = t; }

        [Fact]
        public void Coupons_of_a_receipt_are_numbered_on_and_written_all_or_nothing()
        {
            using (var c = new HttpConnection())
            {
                c.Open("127.0.0.1", tiger.Port);
                c.corpid = tiger.Corpid;
                c.Database = "db" + tiger.Corpid;
                // With W01 worth 10 and W02 worth 5, send_money 20 and 5 ask for 2 W01 coupons and
                // 1 W02 coupon, which gives the 3 numbers and 3 account rows counted below.
                var fq = new g.xdic { ["selldate"] = DateTime.Now, ["posid"] = "P01", ["receipt"] = "R1", ["card_id"] = "", ["ReturnGoods"] = 1,
                    ["Result"] = new object[] { new g.xdic { ["ttype"] = "W01", ["send_money"] = 20 }, new g.xdic { ["ttype"] = "W02", ["send_money"] = 5 } } };
                // the receipt's second coupon type fails to be booked: the first type's coupons stay unwritten too
                tiger.Run($"create trigger db{tiger.Corpid}.t_refuse before insert on db{tiger.Corpid}.account_wkq for each row if new.card_type='W02' then signal sqlstate '45000' set message_text='refused'; end if");
                // On failure, ExecuteFQ returns null and the trigger's message is kept in
                // ErrorMessage.
                Assert.Null(c.ExecuteFQ(fq));
                Assert.Contains("refused", c.ErrorMessage);
                // Zero rows here shows that the W01 coupons were discarded together with the
                // refused W02 booking.
                Assert.Equal("0", c.GetString("select count(*) from wkq_list"));
                // The trigger is dropped before resending; otherwise it would stay in the shared
                // service and refuse W02 again.
                tiger.Run($"drop trigger db{tiger.Corpid}.t_refuse");
                // sent again, each coupon of the receipt gets a number of its own
                Assert.Equal("OK", (c.ExecuteFQ(fq) as g.xdic).GetString("ReturnCode"));
                Assert.Equal("3", c.GetString("select count(distinct card_num) from wkq_list"));
                // Each account row's orderid ends with the till and receipt, ",P01,R1".
                Assert.Equal("3", c.GetString("select count(*) from account_wkq where orderid like '%,P01,R1'"));
            }
        }

        [Fact]
        public void Platform_api_answers_an_expired_token_with_its_message_and_code()
        {
            // Produces base64url: padding is dropped and '+' and '/' become '-' and '_', as token
            // segments are written.
            Func<string, string> b64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // exp is 60 seconds in the past, so only the expiry is wrong while the signature stays
            // valid.
            string head = b64("{\"alg\":\"HS256\"}") + "." + b64("{\"provider\":\"t\",\"exp\":" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60) + "}");
            // The signature is HMAC-SHA256 over the ASCII header.payload, keyed with the company's
            // AppSecrect, in the same base64url form.
            string jwt = head + "." + Convert.ToBase64String(new HMACSHA256(Encoding.UTF8.GetBytes("app-secret")).ComputeHash(Encoding.ASCII.GetBytes(head))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string r;
            using (var w = new WebClient())
            {
                w.Headers[HttpRequestHeader.ContentType] = "application/json";
                r = w.UploadString($"http://127.0.0.1:{tiger.Port}/Server/Token/PlatformAPI?action=GetVipCardsList&access_token=" + jwt, "{}");
            }
            Assert.Contains("\"errmsg\":\"token expired\"", r);
            // The expired token must be answered with error code 1003 next to its message.
            Assert.Contains("\"errcode\":1003", r);
        }
    }
}
