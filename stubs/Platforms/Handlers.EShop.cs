// Stand-in for the e-shop and partner platforms Tiger's n_eShop providers push to and pull from: 懒人屋 (lrw),
// 线上客 (xsk, www.xcooteam.cn), 赢智通 (yzt, api.sr.ystpay.cn), 万福汇 (wfh), 正禾fox (iotw.jalmevik.com.cn), 正禾点餐
// (zgcode, /lion/), 富必达 (fbd) and the vendor's own cloud (ReceiveShopData, SaveTransLog, /wxvip/ PushReceiptInfo).
// Each checks the request's sign with its own copy of the platform's formula against the merchant account below and
// answers in the shape the provider reads. Its order, sales and point pulls answer only the rows a test or a run put in
// (POST /__standin/put?kind=<platform>.<call>, see each handler) within the pull's own date window, on the first page.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platforms
{
	/// <summary>The merchant account each e-shop platform holds for the shop (sys_token appid / SecretKey / Partnerid ...).</summary>
	public static class EShopAccount
	{
		public const string AppId = "es-app";
		public const string Secret = "es-secret";
		public const string MerchNo = "M1001";
		public const string ReceiptSecret = "<receipt-secret>";	// the secret n_eShop_prinelix signs pushed receipts with

		internal static JObject Parse(string s)
		{
			using (var r = new JsonTextReader(new StringReader(s ?? string.Empty)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
				return JObject.Load(r);
		}


		internal static string Text(JToken t)
		{
			if (t == null || t.Type == JTokenType.Null) return string.Empty;
			return t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
		}

		/// <summary>The raw text of a top-level field's value in a JSON object body, as the client wrote it.</summary>
		internal static string Raw(string body, string name)
		{
			int depth = 0;
			for (int i = 0; i < body.Length; i++)
			{
				char c = body[i];
				if (c == '"')
				{
					int end = StringEnd(body, i);
					if (depth == 1 && body.Substring(i + 1, end - i - 1) == name)
					{
						int v = body.IndexOf(':', end) + 1;
						while (char.IsWhiteSpace(body[v])) v++;
						return body.Substring(v, ValueEnd(body, v) - v);
					}
					i = end;
				}
				else if (c == '{' || c == '[') depth++;
				else if (c == '}' || c == ']') depth--;
			}
			return null;
		}

		static int StringEnd(string s, int i)
		{
			for (i++; s[i] != '"'; i++) if (s[i] == '\\') i++;
			return i;
		}

		static int ValueEnd(string s, int i)
		{
			int depth = 0;
			for (; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '"') { i = StringEnd(s, i); if (depth == 0) return i + 1; }
				else if (c == '{' || c == '[') depth++;
				else if (c == '}' || c == ']') { if (depth == 0) return i; if (--depth == 0) return i + 1; }
				else if (c == ',' && depth == 0) return i;
			}
			return i;
		}

		internal static string Query(Request r, string name) { return HttpUtility.ParseQueryString(r.Query)[name]; }
	}

	/// <summary>懒人屋 ChangeCommodityPrice/Stock/Sales: {item, data, sign = md5(data=…&amp;item=…&amp;appsecret=key)} → status OK.</summary>
	public class EShopLrw : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("lrw.partner-gateway.example") && r.Method == "POST" && (r.Path.StartsWith("/api/TWL/") || r.Path == "/api/twl/changePrice"); }

		public Reply Answer(Request r)
		{
			var jo = EShopAccount.Parse(r.Body);
			string sign = PayKit.Md5("data=" + EShopAccount.Raw(r.Body, "data") + "&item=" + EShopAccount.Text(jo["item"]) + "&appsecret=" + EShopAccount.Secret);
			if (EShopAccount.Text(jo["sign"]) != sign)
				return Reply.Json(new { status = "FAIL", errMsg = "签名错误" });
			return Reply.Json(new { status = "OK", errMsg = string.Empty, count = (jo["data"] as JArray)?.Count ?? 0 });
		}
	}

	/// <summary>
	/// 线上客 openApi (?appid=): POST goods/store, goods/stock, member/info, order/store, order/writeOff with header
	/// sign = md5(body + key) → resCode 200; GET goods/salesRecords and member/pointRecords (&amp;startdate&amp;enddate&amp;startrow
	/// &amp;rowcount) → resData, the first page holding the rows put in as kind xsk.salesRecords (sales_time in the window)
	/// and xsk.pointRecords (created_at in the window).
	/// </summary>
	public class EShopXsk : IHandler
	{
		const string Base = "/api/retail/openApi/";

		public bool Match(Request r) { return r.Host == "www.xcooteam.cn" && r.Path.StartsWith(Base); }

		public Reply Answer(Request r)
		{
			if (EShopAccount.Query(r, "appid") != EShopAccount.AppId)
				return Reply.Json(new { resCode = "403", resMsg = "appid 无效" });
			string api = r.Path.Substring(Base.Length);
			if (r.Method == "GET")
			{
				var data = new List<JObject>();
				if (EShopAccount.Query(r, "startrow") == "1" && (api == "goods/salesRecords" || api == "member/pointRecords"))
					data = StandIn.Put("xsk." + api.Substring(api.IndexOf('/') + 1), api == "goods/salesRecords" ? "sales_time" : "created_at", EShopAccount.Query(r, "startdate"), EShopAccount.Query(r, "enddate"));
				return Reply.Json(new { resCode = "200", resMsg = "成功", resData = data });
			}
			string sign;
			r.Headers.TryGetValue("sign", out sign);
			if (sign != PayKit.Md5(r.Body + EShopAccount.Secret))
				return Reply.Json(new { resCode = "401", resMsg = "签名错误" });
			var jo = EShopAccount.Parse(r.Body);
			if (api == "order/writeOff" && EShopAccount.Text(jo["orderno"]) == string.Empty)
				return Reply.Json(new { resCode = "400", resMsg = "订单号为空" });
			return Reply.Json(new { resCode = "200", resMsg = "成功" });
		}
	}

	/// <summary>
	/// 赢智通 open api: headers merchNo, reqSeq, timestamp, reqType, sign = md5(body + merchNo + reqType + reqSeq + timestamp + key).
	/// Uploads answer code 200 (goodsBatchUpload with data[] isSuccess Y, storeGoodsUpload with data.uploadErrors);
	/// queryOrderList / queryWmOrderList / queryRefundOrderList answer one page (pages 1) of the orders put in as kind
	/// yzt.&lt;reqType&gt; whose finishTime lies in the window startDate..endDate.
	/// </summary>
	public class EShopYzt : IHandler
	{
		public bool Match(Request r) { return r.Host == "api.sr.ystpay.cn" && r.Method == "POST" && r.Path == "/dj-client/open/api"; }

		public Reply Answer(Request r)
		{
			Func<string, string> h = name => { string v; return r.Headers.TryGetValue(name, out v) ? v : string.Empty; };
			if (h("merchNo") != EShopAccount.MerchNo)
				return Reply.Json(new { code = "403", msg = "商户不存在", message = "商户不存在", data = (object)null });
			if (h("sign") != PayKit.Md5(r.Body + h("merchNo") + h("reqType") + h("reqSeq") + h("timestamp") + EShopAccount.Secret))
				return Reply.Json(new { code = "401", msg = "签名错误", message = "签名错误", data = (object)null });
			var jo = EShopAccount.Parse(r.Body);
			switch (h("reqType"))
			{
				case "goodsBatchUpload":
					var goods = jo["goodsList"] as JArray ?? new JArray();
					return Reply.Json(new { code = "200", message = "成功", data = goods.Select(g => new { prodCode = EShopAccount.Text(g["prodCode"]), isSuccess = EShopAccount.Text(g["prodCode"]) == string.Empty ? "N" : "Y", msg = EShopAccount.Text(g["prodCode"]) == string.Empty ? "商品编码为空" : "" }) });
				case "goodsUpload":
					return Reply.Json(new { code = "200", message = "成功", data = new { prodCode = EShopAccount.Text(jo["prodCode"]) } });
				case "storeGoodsUpload":
					return Reply.Json(new { code = "200", message = "成功", data = new { uploadErrors = new object[0] } });
				case "queryOrderList":
				case "queryWmOrderList":
				case "queryRefundOrderList":
					var records = EShopAccount.Text(jo["current"]) == "1" ? StandIn.Put("yzt." + h("reqType"), "finishTime", EShopAccount.Text(jo["startDate"]), EShopAccount.Text(jo["endDate"])) : new List<JObject>();
					return Reply.Json(new { code = "200", message = "成功", pages = 1, data = new { current = EShopAccount.Text(jo["current"]), records = records } });
			}
			return Reply.Json(new { code = "404", msg = "reqType 无效", message = "reqType 无效", data = (object)null });
		}
	}

	/// <summary>万福汇: POST …/api/mall/Goods/market/opt {goodsMarketFormList} → code 200; GET …/api/v1/Cash/market/getOrderInfo|getRefundOrder?startTime&amp;endTime
	/// → data[] (one page): the orders put in as kind wfh.getOrderInfo / wfh.getRefundOrder whose paytime lies in the window.</summary>
	public class EShopWfh : IHandler
	{
		public bool Match(Request r) { return r.Path.EndsWith("/api/mall/Goods/market/opt") || r.Path.Contains("/api/v1/Cash/market/"); }

		public Reply Answer(Request r)
		{
			if (r.Method == "POST")
			{
				var list = EShopAccount.Parse(r.Body)["goodsMarketFormList"] as JArray;
				if (list == null || list.Count == 0 || list.Any(g => EShopAccount.Text(g["goodsno"]) == string.Empty))
					return Reply.Json(new { code = "400", msg = "商品编码不能为空" });
				return Reply.Json(new { code = "200", msg = "成功" });
			}
			var orders = StandIn.Put("wfh." + r.Path.Substring(r.Path.LastIndexOf('/') + 1), "paytime", EShopAccount.Query(r, "startTime"), EShopAccount.Query(r, "endTime"));
			return Reply.Json(new { code = "200", msg = "成功", data = orders });
		}
	}

	/// <summary>正禾fox: GET /api/token?corpid&amp;nonce&amp;organ&amp;timestamp&amp;sign (md5 of the sorted k=v joined by &amp; + secret) → access_token; POST /api/update_stat?access_token → errmsg ok.</summary>
	public class EShopFox : IHandler
	{
		static readonly HashSet<string> __tokens = new HashSet<string>();

		public bool Match(Request r) { return r.Host == "iotw.jalmevik.com.cn" && (r.Path == "/api/token" || r.Path == "/api/update_stat"); }

		public Reply Answer(Request r)
		{
			if (r.Path == "/api/token")
			{
				var q = HttpUtility.ParseQueryString(r.Query);
				string source = string.Join("&", new[] { "corpid", "nonce", "organ", "timestamp" }.Select(k => k + "=" + q[k]));
				if (q["sign"] != PayKit.Md5(source + EShopAccount.Secret))
					return Reply.Json(new { errcode = 40001, errmsg = "invalid sign" });
				string token = Guid.NewGuid().ToString("N");
				lock (__tokens) __tokens.Add(token);
				return Reply.Json(new { errcode = 0, errmsg = "ok", access_token = token, expires_in = 7200 });
			}
			lock (__tokens)
				if (!__tokens.Contains(EShopAccount.Query(r, "access_token") ?? string.Empty))
					return Reply.Json(new { errcode = 40014, errmsg = "invalid access_token" });
			var jo = EShopAccount.Parse(r.Body);
			return Reply.Json(new { errcode = 0, errmsg = "ok", amount = jo["amount"], number = jo["number"] });
		}
	}

	/// <summary>正禾点餐 /lion/?Action=UpdateGoodsInfo {App, ApplicationKey, corpid, organ, table, data, sign} signed as ForestJson.GenerateSign (sorted k=v&amp;… + &amp;appsecret=key) → ReturnCode OK.</summary>
	public class EShopZgcode : IHandler
	{
		public bool Match(Request r) { return r.Method == "POST" && r.Path == "/lion/" && EShopAccount.Query(r, "Action") == "UpdateGoodsInfo"; }

		public Reply Answer(Request r)
		{
			var jo = EShopAccount.Parse(r.Body);
			var pairs = new SortedDictionary<string, string>();
			foreach (var p in jo.Properties())
				if (p.Name != "sign") pairs[p.Name] = p.Value.Type == JTokenType.Array || p.Value.Type == JTokenType.Object ? EShopAccount.Raw(r.Body, p.Name) : EShopAccount.Text(p.Value);
			if (EShopAccount.Text(jo["sign"]) != PayKit.Md5(string.Join("&", pairs.Select(kv => kv.Key + "=" + kv.Value)) + "&appsecret=" + EShopAccount.Secret))
				return Reply.Json(new { ReturnCode = "FAIL", errmsg = "签名错误" });
			return Reply.Json(new { ReturnCode = "OK", errmsg = string.Empty, table = EShopAccount.Text(jo["table"]), count = (jo["data"] as JArray)?.Count ?? 0 });
		}
	}

	/// <summary>富必达 GET …/openapi/v4_3/card/by/{mobile} with headers brandId, timestamp, clientId, mobile, sign = MD5(sorted non-empty k=v&amp;… + &amp;key=key) upper.</summary>
	public class EShopFbd : IHandler
	{
		public bool Match(Request r) { return r.Method == "GET" && r.Path.Contains("/openapi/v4_3/card/by/"); }

		public Reply Answer(Request r)
		{
			var keys = new[] { "brandId", "clientId", "mobile", "timestamp" };
			Func<string, string> h = name => { string v; return r.Headers.TryGetValue(name, out v) ? v : string.Empty; };
			string sign = PayKit.Md5(string.Join("&", keys.Where(k => h(k).Trim() != string.Empty).Select(k => k + "=" + h(k).Trim())) + "&key=" + EShopAccount.Secret).ToUpper();
			if (h("brandId") != EShopAccount.MerchNo || h("sign") != sign)
				return Reply.Json(new { code = "401", msg = "签名错误" });
			string mobile = Uri.UnescapeDataString(r.Path.Substring(r.Path.LastIndexOf('/') + 1));
			return Reply.Json(new { code = "200", msg = "成功", data = new[] { new { cardNo = "F" + mobile, name = "会员" + mobile.Substring(Math.Max(0, mobile.Length - 4)), mobile = mobile } } });
		}
	}

	/// <summary>
	/// The vendor's cloud for shop data: /Server/Token/ReceiveShopData and /Server/Token/SaveTransLog take {App, ApplicationKey,
	/// corpid, item?, data} → ReturnCode OK; /wxvip/?Action=PushReceiptInfo needs X-ZG-Auth "wxid md5(body + receipt secret)".
	/// </summary>
	public class EShopPrinelix : IHandler
	{
		public bool Match(Request r)
		{
			return r.Method == "POST" && (r.Path == "/Server/Token/ReceiveShopData" || r.Path == "/Server/Token/SaveTransLog"
				|| r.Path == "/wxvip/" && EShopAccount.Query(r, "Action") == "PushReceiptInfo");
		}

		public Reply Answer(Request r)
		{
			var jo = EShopAccount.Parse(r.Body);
			if (r.Path == "/wxvip/")
			{
				string auth;
				r.Headers.TryGetValue("X-ZG-Auth", out auth);
				string[] a = (auth ?? string.Empty).Split(' ');
				if (a.Length != 2 || a[0] == string.Empty || a[1] != PayKit.Md5(r.Body + EShopAccount.ReceiptSecret))
					return Reply.Json(new { ReturnCode = "FAIL", ErrorMessage = "认证失败" });
				return Reply.Json(new { ReturnCode = "OK", billid = EShopAccount.Text(jo["billid"]) });
			}
			if (EShopAccount.Text(jo["corpid"]) == string.Empty)
				return Reply.Json(new { ReturnCode = "FAIL", ErrorMessage = "corpid 为空" });
			return Reply.Json(new { ReturnCode = "OK", item = EShopAccount.Text(jo["item"]), count = (jo["data"] as JArray)?.Count ?? 0 });
		}
	}
}
