// Stand-in for the shelf-label (price tag) servers Tiger's n_pricetag providers post to: 海信 (Hisense), 福建思飞 (sf),
// 爱买特 (amt), 保资 (bz), 福建小飞/Pospal, 智控电子 (zk, esl-hz.zkong.com) and 胖柚 (py). Each answers in the shape the
// provider's own GetReturnCode/PostCommodityInfo reads, built from the request; a request signed, logged in or
// authorised with other than the merchant account below gets the platform's refusal in the same shape.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platforms
{
	/// <summary>The merchant account each price-tag platform holds for the shop (what the shop's sys_token must carry).</summary>
	public static class PriceTagAccount
	{
		public const string AppSecret = "pt-app-secret";	// sf AppSecrect (SecretKey)
		public const string StoreKey = "pt-store-key";		// sf store key (PRIVATE_KEY)
		public const string Token = "pt-token";				// bz token (SecretKey)
		public const string LogId = "pt-user";				// Pospal / zk login
		public const string Password = "pt-pass";			// Pospal / zk password (LogPass)

		internal static JToken Parse(string s)
		{
			using (var r = new JsonTextReader(new StringReader(s ?? string.Empty)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
				return JToken.ReadFrom(r);
		}

		internal static string Text(JToken t)
		{
			if (t == null || t.Type == JTokenType.Null) return string.Empty;
			return t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
		}

		internal static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }

		internal static string HmacMd5(string s, string key)
		{
			using (var h = new HMACMD5(Encoding.UTF8.GetBytes(key))) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s))).ToUpper();
		}

		internal static bool IsJson(Request r, string field)
		{
			var b = (r.Body ?? string.Empty).TrimStart();
			return r.Method == "POST" && b.StartsWith("{") && Parse(b)[field] != null;
		}
	}

	/// <summary>海信电子价签: {storeCode,customerStoreCode,batchSize,batchNo,items} → resultCode 1001 (accepted).</summary>
	public class PriceTagHisense : IHandler
	{
		public bool Match(Request r) { return PriceTagAccount.IsJson(r, "batchNo") && PriceTagAccount.IsJson(r, "customerStoreCode"); }

		public Reply Answer(Request r)
		{
			var jo = (JObject)PriceTagAccount.Parse(r.Body);
			var items = jo["items"] as JArray;
			if (PriceTagAccount.Text(jo["storeCode"]) == string.Empty || items == null || items.Count == 0)
				return Reply.Json(new { resultCode = 1002, message = "门店或商品为空" });
			if (items.Any(i => PriceTagAccount.Text(i["sku"]) == string.Empty))
				return Reply.Json(new { resultCode = 1003, message = "商品编码为空" });
			return Reply.Json(new { resultCode = 1001, message = "成功", batchNo = PriceTagAccount.Text(jo["batchNo"]), count = items.Count });
		}
	}

	/// <summary>福建思飞 eslapi.goods.direct: storesign = HMAC-MD5(store key, branch…merchant…timestamp…), sign = HMAC-MD5(app secret, key+value over the sorted keys).</summary>
	public class PriceTagSf : IHandler
	{
		public bool Match(Request r) { return PriceTagAccount.IsJson(r, "method") && (string)PriceTagAccount.Parse(r.Body)["method"] == "eslapi.goods.direct"; }

		public Reply Answer(Request r)
		{
			var jo = (JObject)PriceTagAccount.Parse(r.Body);
			string store = PriceTagAccount.HmacMd5("branch" + PriceTagAccount.Text(jo["branch"]) + "merchant" + PriceTagAccount.Text(jo["merchant"]) + "timestamp" + PriceTagAccount.Text(jo["timestamp"]), PriceTagAccount.StoreKey);
			string source = string.Concat(jo.Properties().Where(p => p.Name != "sign").OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => p.Name + PriceTagAccount.Text(p.Value)));
			if (PriceTagAccount.Text(jo["storesign"]) != store || PriceTagAccount.Text(jo["sign"]) != PriceTagAccount.HmacMd5(source, PriceTagAccount.AppSecret))
				return Reply.Json(new { status = 401, message = "签名错误" });
			var goods = PriceTagAccount.Parse(PriceTagAccount.Text(jo["goods"])) as JArray;
			return Reply.Json(new { status = 200, message = "成功", data = new { sum = goods == null ? 0 : goods.Count, pageNo = PriceTagAccount.Text(jo["pageNo"]) } });
		}
	}

	/// <summary>爱买特: a JSON array of daily sales orders (orgOrderNo, orderDetails) → code 200.</summary>
	public class PriceTagAmt : IHandler
	{
		public bool Match(Request r)
		{
			var b = (r.Body ?? string.Empty).TrimStart();
			return r.Method == "POST" && b.StartsWith("[") && b.Contains("\"orgOrderNo\"");
		}

		public Reply Answer(Request r)
		{
			var orders = (JArray)PriceTagAccount.Parse(r.Body);
			if (orders.Any(o => PriceTagAccount.Text(o["orgOrderNo"]) == string.Empty || PriceTagAccount.Text(o["storeCode"]) == string.Empty))
				return Reply.Json(new { code = "400", resultCode = "-1", Message = "订单号或门店为空" });
			return Reply.Json(new { code = "200", resultCode = "0", message = "成功", count = orders.Count });
		}
	}

	/// <summary>保资电子价签 updateGoodsInfoFormERPForJson: operator (older layout: loginId) and token must be the merchant's, goods under goodsInfos (older: data) → isSuccess y.</summary>
	public class PriceTagBz : IHandler
	{
		public bool Match(Request r) { return PriceTagAccount.IsJson(r, "action") && (string)PriceTagAccount.Parse(r.Body)["action"] == "updateGoodsInfoFormERPForJson"; }

		public Reply Answer(Request r)
		{
			var jo = PriceTagAccount.Parse(r.Body);
			if (PriceTagAccount.Text(jo["operator"] ?? jo["loginId"]) != PriceTagAccount.LogId || PriceTagAccount.Text(jo["token"]) != PriceTagAccount.Token)
				return Reply.Json(new { isSuccess = "n", msg = "token 无效" });
			var goods = (jo["goodsInfos"] ?? jo["data"]) as JArray;
			if (goods == null || goods.Count == 0)
				return Reply.Json(new { isSuccess = "n", msg = "商品为空" });
			return Reply.Json(new { isSuccess = "y", msg = "成功", count = goods.Count });
		}
	}

	/// <summary>福建小飞 (Pospal): /jdsp/user/login/{logid} {passwd} → session_id; /jdsp/history/update/{agentid},{openid} with X-SessionID.</summary>
	public class PriceTagPospal : IHandler
	{
		static readonly HashSet<string> __sessions = new HashSet<string>();

		public bool Match(Request r) { return r.Method == "POST" && (r.Path.StartsWith("/jdsp/user/login/") || r.Path.StartsWith("/jdsp/history/update/")); }

		public Reply Answer(Request r)
		{
			var jo = PriceTagAccount.Parse(r.Body);
			if (r.Path.StartsWith("/jdsp/user/login/"))
			{
				if (Uri.UnescapeDataString(r.Path.Substring("/jdsp/user/login/".Length)) != PriceTagAccount.LogId || PriceTagAccount.Text(jo["passwd"]) != PriceTagAccount.Password)
					return Reply.Json(new { code = "401", message = "用户名或密码错误" });
				string sid = Guid.NewGuid().ToString("N");
				lock (__sessions) __sessions.Add(sid);
				return Reply.Json(new { code = "200", data = new { session_id = sid } });
			}
			string session;
			r.Headers.TryGetValue("X-SessionID", out session);
			lock (__sessions)
				if (session == null || !__sessions.Contains(session))
					return Reply.Json(new { code = "401", success = false, message = "会话无效,请重新登录" });
			var data = jo["data"] as JArray;
			if (data == null || data.Any(e => !(e is JArray) || PriceTagAccount.Text(e[0]) != "CHG"))
				return Reply.Json(new { code = "400", success = false, message = "数据格式错误" });
			return Reply.Json(new { code = "200", success = true, message = "成功", count = data.Count });
		}
	}

	/// <summary>
	/// 智控电子 (esl-hz.zkong.com): getErpPublicKey hands out a 1024-bit RSA key (base64 DER SubjectPublicKeyInfo);
	/// login takes the password RSA-encrypted in 117-byte blocks (base64 per block) and gives a token;
	/// batchImportItem needs that token in Authorization.
	/// </summary>
	public class PriceTagZk : IHandler
	{
		static readonly RSACryptoServiceProvider __rsa = new RSACryptoServiceProvider(1024);
		static readonly HashSet<string> __tokens = new HashSet<string>();

		public bool Match(Request r) { return r.Host == "esl-hz.zkong.com" && (r.Path.StartsWith("/zk/user/") || r.Path == "/zk/item/batchImportItem"); }

		public Reply Answer(Request r)
		{
			switch (r.Path)
			{
				case "/zk/user/getErpPublicKey":
					var p = __rsa.ExportParameters(false);
					byte[] key = Der(0x30, Der(0x30, new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 }),
						Der(0x03, new byte[] { 0 }, Der(0x30, Integer(p.Modulus), Integer(p.Exponent))));
					return Reply.Json(new { success = true, code = "10000", message = "成功", data = Convert.ToBase64String(key) });
				case "/zk/user/login":
					var jo = PriceTagAccount.Parse(r.Body);
					string pass;
					try
					{
						string enc = PriceTagAccount.Text(jo["password"]);
						var plain = new List<byte>();
						for (int i = 0; i < enc.Length; i += 172)
							plain.AddRange(__rsa.Decrypt(Convert.FromBase64String(enc.Substring(i, Math.Min(172, enc.Length - i))), false));
						pass = Encoding.UTF8.GetString(plain.ToArray());
					}
					catch (Exception) { pass = null; }
					if (PriceTagAccount.Text(jo["account"]) != PriceTagAccount.LogId || pass != PriceTagAccount.Password)
						return Reply.Json(new { success = false, code = "20001", message = "账号或密码错误" });
					string token = Guid.NewGuid().ToString("N");
					lock (__tokens) __tokens.Add(token);
					return Reply.Json(new { success = true, code = "10000", message = "成功", data = new { token = token } });
				case "/zk/item/batchImportItem":
					string auth;
					r.Headers.TryGetValue("Authorization", out auth);
					lock (__tokens)
						if (auth == null || !__tokens.Contains(auth))
							return Reply.Json(new { success = false, code = "40001", message = "token 无效" });
					var items = PriceTagAccount.Parse(r.Body)["itemList"] as JArray;
					return Reply.Json(new { success = true, code = "10000", message = "成功", data = items?.Count ?? 0 });
			}
			return new Reply { Status = 404, Body = "{\"success\":false,\"message\":\"no such api\"}" };
		}

		static byte[] Integer(byte[] v) { return Der(0x02, (v[0] & 0x80) != 0 ? new byte[] { 0 } : new byte[0], v); }

		static byte[] Der(byte tag, params byte[][] parts)
		{
			byte[] body = parts.SelectMany(x => x).ToArray();
			var o = new List<byte> { tag };
			if (body.Length < 128) o.Add((byte)body.Length);
			else if (body.Length < 256) o.AddRange(new byte[] { 0x81, (byte)body.Length });
			else o.AddRange(new byte[] { 0x82, (byte)(body.Length >> 8), (byte)body.Length });
			o.AddRange(body);
			return o.ToArray();
		}
	}

	/// <summary>胖柚: {shopCode, erpGoodInfoList} → code 0.</summary>
	public class PriceTagPy : IHandler
	{
		public bool Match(Request r) { return PriceTagAccount.IsJson(r, "erpGoodInfoList"); }

		public Reply Answer(Request r)
		{
			var jo = PriceTagAccount.Parse(r.Body);
			var list = jo["erpGoodInfoList"] as JArray;
			if (PriceTagAccount.Text(jo["shopCode"]) == string.Empty || list == null || list.Count == 0)
				return Reply.Json(new { code = "1", msg = "门店编码或商品为空" });
			return Reply.Json(new { code = "0", msg = "成功", count = list.Count });
		}
	}
}
