// Stand-in for the warehouse systems (WMS) Tiger's n_wms providers talk to: 合汇世纪 (hhsj: infosp, infocksx, infowldw,
// erpsjsp, erpxjsp) and 京东ERP (jderp: /api/open/...). jderp requests carry auth {appKey, nonce, timestamp, version,
// sign = md5(key,appKey,nonce,timestamp,version,key)}; its stock-check orders (findCheckStockOrderByPage, paged until an
// empty page) are those a test or a run put in as kind jderp.checkStock.<ownerNo> whose checkStockTime lies in the window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Platforms
{
	/// <summary>The owner account the WMS holds for the shop (sys_token APPID / SecretKey / PartnerID).</summary>
	public static class WmsAccount
	{
		public const string AppKey = "wms-app";
		public const string Secret = "wms-secret";
	}

	/// <summary>合汇世纪: JSON arrays of up to 500 rows per action; each row must carry the action's key field → code 0.</summary>
	public class WmsHhsj : IHandler
	{
		static readonly Dictionary<string, string> __keys = new Dictionary<string, string>
		{
			{ "infosp", "shangpid" }, { "infocksx", "cangksxbh" }, { "infowldw", "wangldwid" }, { "erpsjsp", "danjbh" }, { "erpxjsp", "danjbh" }
		};

		public bool Match(Request r) { return r.Method == "POST" && __keys.Keys.Any(k => r.Path.EndsWith("/" + k)); }

		public Reply Answer(Request r)
		{
			string action = r.Path.Substring(r.Path.LastIndexOf('/') + 1);
			var rows = JToken.Parse(r.Body) as JArray;
			if (rows == null || rows.Count == 0)
				return Reply.Json(new { code = "1", message = "数据为空" });
			string lines = action == "erpsjsp" ? "erpSjspmxs" : action == "erpxjsp" ? "erpXjspmxs" : null;
			foreach (var row in rows)
			{
				if ((string)row[__keys[action]] == null || (string)row[__keys[action]] == string.Empty)
					return Reply.Json(new { code = "1", message = __keys[action] + "不能为空" });
				if (lines != null && !((row[lines] as JArray)?.Count > 0))
					return Reply.Json(new { code = "1", message = (string)row["danjbh"] + "无明细" });
			}
			return Reply.Json(new { code = "0", message = "成功", count = rows.Count });
		}
	}

	/// <summary>京东ERP open API.</summary>
	public class WmsJderp : IHandler
	{
		public bool Match(Request r) { return r.Method == "POST" && r.Path.StartsWith("/api/open/") && (r.Body ?? string.Empty).Contains("\"auth\""); }

		public Reply Answer(Request r)
		{
			var jo = JObject.Parse(r.Body);
			var auth = jo["auth"] as JObject;
			if (auth == null || (string)auth["appKey"] != WmsAccount.AppKey)
				return Reply.Json(new { code = "401", message = "appKey 无效" });
			string sign = PayKit.Md5(WmsAccount.Secret + "," + (string)auth["appKey"] + "," + (string)auth["nonce"] + "," + (string)auth["timestamp"] + "," + (string)auth["version"] + "," + WmsAccount.Secret);
			if ((string)auth["sign"] != sign)
				return Reply.Json(new { code = "402", message = "签名错误" });
			var data = jo["data"];
			switch (r.Path)
			{
				case "/api/open/singleItemSynchronize":
					var items = data?["items"] as JArray;
					if (items == null || items.Count == 0 || items.Any(i => ((string)i["itemCode"] ?? string.Empty) == string.Empty))
						return Reply.Json(new { code = "400", message = "商品编码不能为空" });
					return Reply.Json(new { code = "200", message = "成功" });
				case "/api/open/findCheckStockOrderByPage":
					var records = (int?)data?["page"] == 1 ? StandIn.Put("jderp.checkStock." + (string)data["ownerNo"], "checkStockTime", (string)data["startTime"], (string)data["endTime"]) : new List<JObject>();
					return Reply.Json(new { code = "200", message = "成功", data = new { records = records } });
				case "/api/open/entryOrderCreate":
				case "/api/open/returnOrderCreate":
				case "/api/open/deliveryOrderCreate":
				case "/api/open/stockOutCreate":
				case "/api/open/ordersCancel":
					var bills = data as JArray;
					if (bills == null || bills.Count == 0)
						return Reply.Json(new { code = "400", message = "单据为空" });
					return Reply.Json(new { code = "200", message = "成功", count = bills.Count });
			}
			return Reply.Json(new { code = "404", message = "接口不存在" });
		}
	}
}
