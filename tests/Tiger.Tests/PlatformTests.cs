/*
 * Checks Tiger's outgoing calls to price-tag, e-shop, WMS and parking platforms. The PlatformTiger
 * fixture stores platform accounts in unpointx.sys_token, some of them with keys the platforms
 * refuse. It seeds one commodity with stock and prices, queues an order on StandIn, and starts
 * Tiger with its outside calls sent to StandIn. Tests post to Tiger's /Server/Token routes, then
 * read what StandIn recorded through Sent and what Tiger wrote through Scalar and Mark. Mark reads
 * the ms_updown time that a platform's completed send leaves. The last test calls the factory
 * methods in-process rather than over HTTP.
 */
using System;
using System.Linq;
using Jalmevik.Forest.Plate_No;
using Jalmevik.Forest.PriceTag;
using Jalmevik.Forest.wms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Platforms;
using Xunit;
using n_eShop = Jalmevik.Forest.n_eShop.n_eShop;

namespace Tiger.Tests
{
    /// <summary>Tiger with the platform stand-in, the shop's platform accounts (unpointx.sys_token) and one commodity.</summary>
    public class PlatformTiger : TigerProcess, IDisposable
    {
        /// <summary>
        /// StandIn is built with the field initialisers, so the order can be queued on it and its
        /// Url passed to Start from inside the constructor.
        /// </summary>
        public readonly StandInProcess StandIn = new StandInProcess();

        public PlatformTiger()
        {
            // p, P followed by the corpid, is the commodity's code; every row below and every
            // test's code refers to it by that value.
            string c = Corpid, p = "P" + Corpid;
            // 思飞, 赢智通, 合汇世纪, 河南创菱 with the keys the platforms issued; 保资, 线上客, 京东erp (and company T<corpid>) with keys they refuse
            Run($@"insert into unpointx.sys_token(corpid,type,appid,partnerid,secretkey,private_key,logid,parm) values
('{c}','福建思飞','sf{c}','SFM01','{PriceTagAccount.AppSecret}','{PriceTagAccount.StoreKey}','','http://esl.sf.example/eslapi'),
('{c}','保资电子价签','2.0','','bad','','{PriceTagAccount.LogId}','http://esl.bz.example/erp'),
('{c}','赢智通','{EShopAccount.AppId}','{EShopAccount.MerchNo}','{EShopAccount.Secret}','','',''),
('{c}','线上客','{EShopAccount.AppId}','','bad','','',''),
('{c}','合汇世纪','','','','','','http://wms.hhsj.example/api/'),
('{c}','京东erp','{WmsAccount.AppKey}','OWN{c}','bad','','','http://wms.jd.example'),
('{c}','河南创菱','','{PlateAccount.ParkingId}','{PlateAccount.Secret}','','','http://parking.hncl.example'),
('T{c}','河南创菱','','{PlateAccount.ParkingId}','bad','','','http://parking.hncl.example');
use db{c};
insert into system_config(corpid,code,message) values('{c}','eShopType','思飞,保资,赢智通,线上客,合汇世纪,京东erp'),('{c}','MisType','正禾软件');
insert into sys_depart(code,name,nature,organ,organ_code,grade,state) values('01','卖场','M1','0001','0001','是','正常');
insert into comm_sort(code,name) values('01','食品');
insert into commodity(corpid,code,main_barcode,name,price,memprice,costprice,jjfs,sort,state,nature) values('{c}','{p}','6901234567892','苹果',12.5,11,8,'1','01','正常','单品');
insert into sell_data(corpid,code,organ,depart,price,state) values('{c}','{p}','0001','01',12.5,'正常');
insert into shop_comm(corpid,code,organ,depart,state) values('{c}','{p}','0001','01','正常');
insert into salefq_info(corpid,code,bill_type,organ,price,state,type) values('{c}','{p}','网上商城商品设置','0001',12.5,'正常','1');
insert into cur_stock(code,organ,depart,amount) values('{p}','0001','01',30);
insert into window_config(`window`,code,message) values('w_sh_plu','PriceTagSendFs','全场商品');");
            // an order 赢智通 took for the store a minute ago
            StandIn.Put("yzt.queryOrderList", $"{{'orderNo':'YZ{c}','storeCode':'0001','finishTime':'{DateTime.Now.AddMinutes(-1):yyyy-MM-dd HH:mm:ss}','cardNo':'',"
                + $"'goodsList':[{{'orderNo':'YZ{c}','prodCode':'{p}','quantity':1,'actualFee':1250}}]}}".Replace('\'', '"'));
            // Start comes after the rows and the queued order, so the token read and the first
            // order pull after startup find them.
            Start(standIn: StandIn.Url);
            // sys_token read (timer ReadServiceToken, 3 s after start): the open platform finds 思飞's appid, and no class for it
            Until(() => Post($"/Server/Token/PlatformAPI?appid=sf{c}&action=-").Item2.Contains("未正确配置开放开台方式3"), "sys_token read");
        }

        /// <summary>
        /// xUnit disposes the fixture through IDisposable and reaches this explicit implementation.
        /// It stops StandIn, deletes the T&lt;corpid&gt; token row, and then calls the base
        /// Dispose. That base cleanup deletes only rows whose corpid is Corpid, so the
        /// T&lt;corpid&gt; row must be deleted here.
        /// </summary>
        void IDisposable.Dispose()
        {
            StandIn.Dispose();
            Run($"delete from unpointx.sys_token where corpid='T{Corpid}'");
            Dispose();
        }

        /// <summary>The recorded requests to a path ending so whose body holds the text.</summary>
        public JObject[] Sent(string path, string text = "") { return JArray.Parse(StandIn.Requests()).Cast<JObject>().Where(r => ((string)r["Path"]).EndsWith(path) && ((string)r["Body"]).Contains(text)).ToArray(); }

        /// <summary>
        /// Each call opens its own connection straight to db&lt;corpid&gt;, using the same
        /// TIGER_DB_* variables as TigerProcess, where an empty variable counts as unset.
        /// Convert.ToString turns a missing row (null) or a NULL column (DBNull) into "", which the
        /// watermark checks compare against.
        /// </summary>
        public string Scalar(string sql)
        {
            Func<string, string, string> env = (n, d) => Environment.GetEnvironmentVariable(n) is string v && v != "" ? v : d;
            using (var c = new MySqlConnection($"Server={env("TIGER_DB_HOST", "127.0.0.1")};Port={env("TIGER_DB_PORT", "3306")};User ID={env("TIGER_DB_USER", "root")};Password={env("TIGER_DB_PASS", "")};Database=db{Corpid};CharSet=utf8mb4"))
            {
                c.Open();
                return Convert.ToString(new MySqlCommand(sql, c).ExecuteScalar());
            }
        }

        /// <summary>
        /// The result is "" when ms_updown has no row or no time for that type and platform, i.e.
        /// no send of that kind has completed.
        /// </summary>
        public string Mark(string type, string tbname) { return Scalar($"select moditime from ms_updown where type='{type}' and tbname='{tbname}'"); }
    }

    public class PlatformTests : IClassFixture<PlatformTiger>
    {
        readonly PlatformTiger tiger;
        readonly string code;

        /// <summary>
        /// code is the commodity code the fixture inserted, built the same way.
        /// </summary>
        public PlatformTests(PlatformTiger t) { tiger = t; code = "P" + t.Corpid; }

        [Fact]
        public void Label_route_sends_changed_goods_to_the_price_tag_platforms_and_stops_at_a_refusal()
        {
            // data is a JSON array of one entry with an empty detail list, URL-escaped into the
            // form.
            var r = tiger.Post("/Server/Token/UpdataToServer", "Item=" + Uri.EscapeDataString("生鲜折价码打印") + "&organ=0001&data="
                + Uri.EscapeDataString("[{\"organ\":\"0001\",\"corpid\":\"" + tiger.Corpid + "\",\"operator\":\"u\",\"detail\":[]}]"));
            Assert.Contains("电子价签传输失败:保资", r.Item2);	// 保资 refused the token (isSuccess n)
            // The account's request is found by its appid in the body. Its goods field is itself a
            // JSON string, so it is cast to string and searched for the sku.
            var sf = JObject.Parse((string)tiger.Sent("/eslapi", "\"appid\":\"sf" + tiger.Corpid).First()["Body"]);
            Assert.Contains("\"sku\":\"" + code + "\"", (string)sf["goods"]);
            // The refusing account was still sent the commodity; only its watermark stays empty
            // below.
            Assert.NotEmpty(tiger.Sent("/erp", code));
            // 思飞 took both signs, so its watermark moved on; 保资's did not
            Assert.NotEqual("", tiger.Mark("SendPriceTag", "思飞"));
            Assert.Equal("", tiger.Mark("SendPriceTag", "保资"));
        }

        [Fact]
        public void EShop_route_pushes_goods_takes_the_orders_back_and_stops_at_a_refusal()
        {
            Assert.Contains("签名错误", tiger.Post("/Server/Token/eShopSendDataInfo").Item2);	// 线上客 refused the sign
            // Both calls share one path, so the upload and the order pull are told apart by the
            // reqType header.
            var yzt = tiger.Sent("/dj-client/open/api");
            Assert.Contains(yzt, q => (string)q["Headers"]["reqType"] == "storeGoodsUpload" && ((string)q["Body"]).Contains("\"prodCode\":\"" + code + "\""));
            Assert.Contains(yzt, q => (string)q["Headers"]["reqType"] == "queryOrderList");
            // the order put in at the platform (taken by this pull or the timer's): a sale line and its payment line
            Assert.Equal("1.0000", tiger.Scalar($"select amount from sell_waste_day where posid='赢智通' and code='{code}' and type='单品销售'"));
            Assert.Equal("12.5000", tiger.Scalar($"select sum_sell from sell_waste_day where posid='赢智通' and type='付款' and receipt='YZ{tiger.Corpid}'"));
            Assert.NotEqual("", tiger.Mark("eShopSendData", "赢智通"));
            Assert.Equal("", tiger.Mark("eShopSendData", "线上客"));
        }

        [Fact]
        public void ExecuteProc_follow_up_sends_master_data_to_the_WMS_and_stops_at_a_refusal()
        {
            // Only the status is checked, because the WMS send follows the procedure in the
            // background. The test therefore polls StandIn for up to 30 s for an item sync
            // carrying OWN<corpid>, the owner named in that WMS row's partnerid.
            Assert.Equal(200, tiger.Post("/Server/Token/ExecuteProc", "sql=" + Uri.EscapeDataString($"execute up_order_verify '{tiger.Corpid}','B1','u'")).Item1);
            TigerProcess.Until(() => tiger.Sent("/api/open/singleItemSynchronize", "OWN" + tiger.Corpid).Length > 0, "items synchronized", 30);
            // The other WMS got the commodity as shangpid, and its watermark moved on.
            Assert.NotEmpty(tiger.Sent("/api/infosp", "\"shangpid\":\"" + code + "\""));
            Assert.NotEqual("", tiger.Mark("SendInfoToWms", "合汇世纪"));
            // 京东erp answered 签名错误 to the first item: no stock-check pull, no watermark
            Assert.Empty(tiger.Sent("/api/open/findCheckStockOrderByPage", "OWN" + tiger.Corpid));
            Assert.Equal("", tiger.Mark("SendInfoToWms", "京东erp"));
        }

        /// <summary>PushPlateAPI as the parking system posts it: data = corpid|organ|busdate|posid|receipt|card|sum|kd|md5 sign.</summary>
        string Plate(string kd, string type, string corp = null, string sign = null)
        {
            // The sign is the MD5 of "<corpid>_0001_01_12" followed by kd; the busdate, card and
            // sum fields aren't signed. For example, corpid 912345 and kd K912345 give the MD5 of
            // "912345_0001_01_12K912345". A sign argument replaces it, so "0000" is a bad sign.
            string data = $"{tiger.Corpid}|0001|{DateTime.Today:yyyy-MM-dd}|01|12|C1|88.50|{kd}|" + (sign ?? g.xapi.md5($"{tiger.Corpid}_0001_01_12{kd}"));
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create($"http://127.0.0.1:{tiger.Port}/Server/Token/PushPlateAPI");
            req.Method = "POST";
            req.ContentType = "application/json";
            // The corpid header picks which company's token row applies, which is how the
            // T<corpid> row with the wrong key gets used.
            req.Headers["corpid"] = corp ?? tiger.Corpid;
            byte[] b = System.Text.Encoding.UTF8.GetBytes(new JObject { ["data"] = data, ["carid"] = "豫A12345X", ["type"] = type, ["sync"] = "true" }.ToString());
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            // GetResponse throws WebException on an error status, and unlike Post this method
            // doesn't catch it, so each case below expects its message in a successful answer.
            using (var sr = new System.IO.StreamReader(req.GetResponse().GetResponseStream())) return sr.ReadToEnd();
        }

        [Fact]
        public void PushPlateAPI_gets_the_parking_discount_and_records_the_receipt_once()
        {
            // The card face C1 is the card named in the plate data, so the synced plate lands on
            // customer PCUST1.
            tiger.Run($"insert into db{tiger.Corpid}.vip_cards(card_id,card_face,book_id,customer_id,state) values('PC1','C1','PB1','PCUST1','正常'); insert into db{tiger.Corpid}.vip_customers(id,name) values('PCUST1','车主')");
            Assert.Contains("\"ReturnCode\":\"OK\"", Plate("K" + tiger.Corpid, "河南创菱"));
            // with sync the member of card C1 gets the plate
            TigerProcess.Until(() => tiger.Scalar("select plate_no from vip_customers where id='PCUST1'") == "豫A12345X", "plate synchronized", 10);
            // Last() takes the newest reduction request for this plate; it must name the parking
            // id from the fixture's parking account.
            Assert.Contains("\"parkingId\":\"" + PlateAccount.ParkingId + "\"", (string)tiger.Sent("/cxzn/interface/ChargeReduction", "豫A12345X").Last()["Body"]);
            Assert.Equal("豫A12345X", tiger.Scalar($"select plate_no from PushPlateInfo where kd='K{tiger.Corpid}'"));
            // The same kd is sent again; the receipt is already recorded in PushPlateInfo, so the
            // second push is refused.
            Assert.Contains("该张小票已经优惠过了!", Plate("K" + tiger.Corpid, "河南创菱"));
        }

        [Fact]
        public void PushPlateAPI_refuses_a_bad_sign_a_system_not_enabled_and_the_parking_systems_refusal()
        {
            // each request, refused or not, gives its database connection back
            string open = $"select count(*) from information_schema.processlist where db='db{tiger.Corpid}'";
            int before = int.Parse(tiger.Scalar(open));
            for (int i = 0; i < 10; i++) Plate("K2", "某停车场");
            // After ten pushes to an unconfigured system, the count may be at most two above where
            // it started.
            Assert.InRange(int.Parse(tiger.Scalar(open)), 0, before + 2);
            // The sign "0000" replaces the MD5, so the check fails before any platform is chosen.
            Assert.Contains("签名错误!", Plate("K2", "河南创菱", sign: "0000"));
            Assert.Contains("未正确配置的停车场系统!", Plate("K2", "某停车场"));
            Assert.Contains("未知错误", Plate("K2", "深圳零一"));	// that class signs but sends nothing
            Assert.Contains("\"errmsg\":\"签名错误\"", Plate("K2", "河南创菱", "T" + tiger.Corpid));	// the lot refused T<corpid>'s key
            // None of the refused pushes left a PushPlateInfo row for kd K2.
            Assert.Equal("", tiger.Scalar("select kd from PushPlateInfo where kd='K2'"));
        }

        [Fact]
        public void Factories_make_the_classes_the_tree_holds_and_nothing_for_the_rest()
        {
            // A token row for company F1 is put straight into the server's in-process token table;
            // only the type named in it resolves for F1.
            Server.Service.__sys_token["F1"] = new object[] { new g.xdic("corpid", "F1", "type", "福建思飞") };
            Assert.Equal("n_pricetag_sf", n_pricetag.GetInterFace("F1", "思飞").GetType().Name);
            Assert.Null(n_pricetag.GetInterFace("F1", "胖柚"));	// no token: not enabled
            Assert.Null(n_pricetag.GetInterFace("F1", "京东erp"));	// n_pricetag_jderp is not in the tree
            // Unknown names such as 京东 and 其它 give null rather than an exception, and the e-shop
            // factory also builds a WMS class.
            Assert.Equal("n_eShop_yzt", n_eShop.CreateInterFace("赢智通").GetType().Name);
            Assert.Equal("n_wms_hhsj", n_eShop.CreateInterFace("合汇世纪").GetType().Name);
            Assert.Null(n_eShop.CreateInterFace("京东"));
            Assert.Equal("n_wms_jderp", n_wms.CreateInterFace("京东ERP").GetType().Name);
            Assert.Null(n_wms.CreateInterFace("其它"));
            Assert.Equal("n_plate_hncl", n_plate.Create("河南创菱").GetType().Name);
            Assert.Null(n_plate.Create("其它"));
        }
    }
}
