using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger with open-platform accounts in unpointx.sys_token (正禾开放平台 unsigned, 懒人屋 and 合汇世纪 signed), the company's AppSecrect, goods and a card;
    /// and a second company it serves, with an account and a card of its own.</summary>
    public class OpenApiTiger : TigerProcess, IDisposable
    {
        public readonly TigerProcess Other = new TigerProcess();

        public OpenApiTiger()
        {
            Run($@"insert into unpointx.sys_token(corpid,organ,type,name,appid,appsecret) values('{Other.Corpid}','0001','正禾开放平台','jalmevik','zh{Other.Corpid}','zh-secret');
insert into db{Other.Corpid}.vip_customers(id,name,mobile) values('C2','李四','13800000002');
insert into db{Other.Corpid}.vip_cards(card_id,card_face,customer_id,card_money,state) values('V2','80000002','C2',50,'正常');");
            string d = "db" + Corpid;
            Run($@"insert into unpointx.sys_token(corpid,organ,type,name,appid,appsecret) values('{Corpid}','0001','正禾开放平台','jalmevik','zh{Corpid}','zh-secret'),
('{Corpid}','0001','懒人屋','懒人屋','lrw{Corpid}','lrw-secret'),('{Corpid}','0001','线上客','线上客','xsk{Corpid}','xsk-secret'),('{Corpid}','0001','合汇世纪','合汇世纪','hh{Corpid}','hh-secret');
insert into {d}.system_config(corpid,code,status,message,type,table_name,table_column,automatism_len) values('{Corpid}','AppSecrect',1,'app-secret',null,null,null,null),
('{Corpid}','bill_007',1,'商品验收单','code','billdata_fath','id',10);
insert into {d}.commodity(corpid,code,name,price,costprice,nature,main_barcode) values('{Corpid}','100001','苹果',12.5,8,'单品','6900000000011');
insert into {d}.comm_barcode(code,barcode) values('100001','6900000000011');
insert into {d}.sys_depart(code,organ,grade,state) values('0101','0001','是','正常');
insert into {d}.sell_data(code,organ,depart,price) values('100001','0001','0101',12.5);
insert into {d}.cur_stock(code,organ,depart,amount) values('100001','0001','0101',40);
insert into {d}.vip_customers(id,name,mobile) values('C1','张三','13800000001');
insert into {d}.vip_cards(card_id,card_face,customer_id,card_money,integral_all,state) values('V1','80000001','C1',100,500,'正常');
insert into {d}.vip_openid(mobile,openid) values('13800000001','oid1');
create or replace procedure {d}.up_repo_bmjxc(as_corpid varchar(50), as_startdate datetime, as_enddate datetime) select 100 as sum_zyxs, 60 as sum_gj1;");
            Start();
            Until(() => Post($"/Server/Token/PlatformAPI?appid=zh{Corpid}&action=-").Item2.Contains("invalid action."), "sys_token read");	// timer ReadServiceToken, 3 s after start
        }

        void IDisposable.Dispose()
        {
            Dispose();
            Other.Dispose();
        }

        /// <summary>A JSON request to a route, as a platform posts it.</summary>
        public string Api(string route, string body)
        {
            using (var w = new WebClient { Encoding = Encoding.UTF8 })
            {
                w.Headers[HttpRequestHeader.ContentType] = "application/json";
                return w.UploadString($"http://127.0.0.1:{Port}/Server/Token/{route}", body.Replace('\'', '"'));
            }
        }
    }

    public class OpenApiTests : IClassFixture<OpenApiTiger>
    {
        readonly OpenApiTiger tiger;

        public OpenApiTests(OpenApiTiger t) { tiger = t; }

        string Plat(string query, string body) { return tiger.Api("PlatformAPI?" + query, body); }

        /// <summary>The platforms' sign: md5 of the sorted fields, then &amp;appsecret=.</summary>
        static string Sign(string fields, string secret) { return g.xapi.md5(fields.Replace('\'', '"') + "&appsecret=" + secret); }

        [Fact]
        public void Platform_api_answers_catalogue_cards_and_report()
        {
            string zh = "appid=zh" + tiger.Corpid + "&action=";
            Assert.Contains("'name':'苹果'".Replace('\'', '"'), Plat(zh + "GetCommodityInfo", "{'reqData':[{'barcode':'6900000000011'}]}"));
            Assert.Contains("\"code\":\"100001\"", Plat(zh + "GetCommodityList", "{'startrow':0,'rownum':10}"));
            // another company's account reads that company's cards
            Assert.Contains("80000002", Plat("appid=zh" + tiger.Other.Corpid + "&action=card_list", "{'mobile':'13800000002'}"));
            Assert.Contains("80000001", Plat(zh + "card_list", "{'mobile':'13800000001'}"));
            Assert.Contains("\"cardnum\":\"80000001\"", Plat(zh + "card_resume", "{'openid':'oid1'}"));
            // 综合毛利额 = 销售金额 - 综合成本, 毛利率 = 毛利额 / 销售金额
            string repo = Plat(zh + "w_repo_bmjxc", "{'startdate':'2026-01-01','enddate':'2026-01-31'}");
            Assert.Contains("\"sum_zhml\":40", repo);
            Assert.Contains("\"zhmlv\":0.4", repo);
        }

        [Fact]
        public void Signed_platforms_pass_with_their_secret_and_are_refused_otherwise()
        {
            string order = "[{'orderid':'W1','selldate':'2026-01-05 10:00:00','salesitems':[{'code':'100001','amount':2,'sum_sell':25,'price':12.5}]}]";
            string ok = Plat($"appid=lrw{tiger.Corpid}&action=UpOrderInfo&sign=" + Sign("reqData=" + order, "lrw-secret"), "{'reqData':" + order + "}");
            Assert.StartsWith("{\"status\":\"OK\"", ok);
            Assert.Contains("\"sign\":", ok);
            Assert.Contains("签名不正确", Plat($"appid=lrw{tiger.Corpid}&action=UpOrderInfo&sign=" + Sign("reqData=" + order, "other"), "{'reqData':" + order + "}"));
            Assert.Contains("该开放平台无此接口访问权限", Plat($"appid=lrw{tiger.Corpid}&action=card_list&sign=x", "{}"));
            // card_list is only a part of the granted card_listcoupon
            Assert.Contains("该开放平台无此接口访问权限", Plat($"appid=xsk{tiger.Corpid}&action=card_list&sign=x", "{}"));

            string bills = "[{'danjbh':'WMS1','wangldwid':'P001','bumid':'0101','rq':'2026-01-05','wmsSjspmxs':[{'shangpid':'100001','shul':5,'hansj':8}]}]";
            Assert.Contains("\"ReturnCode\":\"OK\"", Plat($"appid=hh{tiger.Corpid}&action=DataExchange&sign=" + Sign("datatype=商品验收单&reqData=" + bills, "hh-secret"),
                "{'datatype':'商品验收单','reqData':" + bills + "}"));
            using (var c = new Jalmevik.Forest.HttpConnection())
            {
                c.Open("127.0.0.1", tiger.Port);
                c.corpid = tiger.Corpid;
                c.Database = "db" + tiger.Corpid;
                Assert.Equal("25.0000", c.GetString("select sum_sell from sell_waste_day where receipt='W1' and type='单品销售'"));
                Assert.Equal("5.0000", c.GetString("select amount from billdata_chi where id=(select id from billdata_fath where sourceid='WMS1')"));
            }
        }

        [Fact]
        public void Unknown_callers_methods_tokens_and_empty_fields_are_refused()
        {
            Assert.Contains("未正确配置开放开台方式1", Plat("appid=nobody&action=card_list", "{}"));
            Assert.Contains("invalid action.", Plat($"appid=zh{tiger.Corpid}&action=NoSuchMethod", "{}"));
            Assert.Contains("请求参数不完整", Plat($"appid=zh{tiger.Corpid}&action=GetPlatformAPIJson", "{'window':''}"));

            Func<string, string> b64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string head = b64("{\"alg\":\"HS256\"}") + "." + b64("{\"provider\":\"t\",\"exp\":" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600) + "}");
            string jwt = head + "." + Convert.ToBase64String(new HMACSHA256(Encoding.UTF8.GetBytes("app-secret")).ComputeHash(Encoding.ASCII.GetBytes(head))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Contains("13800000001", Plat("action=GetVipCardsList&access_token=" + jwt, "{}"));
            Assert.Contains("\"status\":\"FAIL\"", Plat("action=GetVipCardsList&access_token=" + head + ".bad", "{}"));

            Assert.Contains("appid is not match appkey.", tiger.Api("OpenAPIToken?appid=APP_ID_1&appkey=wrong", "{}"));
            string token = tiger.Api("OpenAPIToken?appid=APP_ID_1&appkey=APP_TOKEN_1", "{}").Split('"')[3];
            Assert.Equal(32, token.Length);
            Assert.Contains("invalid token.", tiger.Api("OpenAPI?action=card_list&token=" + token + "x", "{}"));
            // the configured keys' names (CONTOSO ...) name no platform class
            Assert.Contains("未正确配置开放开台方式", tiger.Api("OpenAPI?action=card_list&token=" + token, "{}"));
        }
    }
}
