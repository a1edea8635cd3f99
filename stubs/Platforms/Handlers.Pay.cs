// Stand-in for the payment gateways Tiger's n_onlinepay providers call with JSON, form or GET requests signed with
// MD5/HMAC/RSA against the gateway's own host: 扫呗 (sbpay), 金抖付 (jdf), 富友 (shfy),
// 优友宝聚合支付 (yybjh), 优友宝 (yyb), 电信翼支付 (yzf), 莱米 (lamic), 自贡银行 (zgyh), 银联商务 (ylsw) and 抖音 (dy).
// Handlers.PayRest.cs holds the gateways whose address comes from sys_token.parm, Handlers.PayXml.cs 赢商通.
//
// Keys. A gateway holds the merchant's secret; this stand-in holds one test secret for every merchant:
//   PayKit.Key (16 characters, so it also serves as an AES key) — a test puts it in the sys_token column from which the
//   provider takes its secret (SecretKey; PRIVATE_KEY for the AES key of ykt). A request signed with any other key is
//   answered the way that gateway answers a bad signature.
//   PayKit.RsaPrivateKey (PKCS#8, base64) — the merchant's RSA private key for 莱米 (sys_token PRIVATE_KEY); the
//   stand-in verifies with its public half. 自贡银行 fetches its apiKey and the gateway's RSA public key from the gateway
//   itself (apikey/get): the stand-in hands out PayKit.Key and the public half of the same key pair, and decrypts
//   authCode with the private half.
// The sign-in steps of these gateways (抖音 client_token, 富必达 employee/login) are part of the payment protocol and
// give a token for the test secret; they refuse any other secret.
//
// Order state: a payment or a query answers waiting (not paid) unless the test marked the order paid
// (StandIn.IsPaid, POST /__standin/paid?order=<the order number the provider sends>); a cancel or a refund answers done
// and marks the order closed (kept until the stand-in stops), so that a later query answers closed / failed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platforms
{
	/// <summary>The test secret and key pair, the closed orders, and the hashes and parsers the payment handlers share.</summary>
	public static class PayKit
	{
		public const string Key = "StandInPayKey016";
		public const string RsaPrivateKey = "MIICdgIBADANBgkqhkiG9w0BAQEFAASCAmAwggJcAgEAAoGBAJgPqAB5/zx1rw+tVkftOBXxQ7avb1ZByuuJSx0abTt7bJ+IYpgnRMknM/ZrZWLrXF8aiJXHdefZhCqF2BFIHPyur314amHIdDhgvu/7Ns6jBQvfH7sNqTir4OMz8MaV3ySwS9YkWrPYNs4Iv9mAbFwNHr9x6IbvBW0OdhJbqFudAgMBAAECgYA548v70nYfGFZ7S2xLmb3+bIlw5T0nw4hzPyN/gu4O9SAXZB7U+i4vvmMD70L788qI0lspWnRCvgaZAbeObLvLyJjx3CXJiRf/lB6q49bWu2b3+CZAv5fBjY0tyi4QCOTt9TybH9x/cBlhVQnXw9W89sN15wysS+mkUcif25LjKQJBAMnbJloGS+WSD9Sk6SWSIpXQ8WjXlsdWkXlpsfKp0lBhCINl2v+w/mo9hh2OuKaI0ySxp5d5xZX80xWu2SkJcS8CQQDA2T16CqM0pOArGJ7zqxbccte3VMtBiUn05Rwf+Rhbr73hJj/NRIbR9uLEJhmsDMYd9hB136XyOUumHBoludTzAkA5biaNOnlhiZsDbx/+VoOMiHQG1j/J2zFsj8vXNMXnpJPdfp8+XEcmRvbfdfnHN+qK6Bi8miLDN7l+085pRIx1AkAONPLOdtInIq5Q/nNXSBdbDirOGrUOkuqb2/UCdftRZdT7LTIuEQpNlX6HLLdfcWF2+5Wi2WMEQSxNhGx4swP5AkEAwrX8i91HoBEpM+Pp2lFkJShA2O4O5+dfn85GC/KfQA62oWxXt4pLXqkO4MyECuw6pTfDhshqrZXTRE3lhkFN2Q==";
		const string RsaXml = "<RSAKeyValue><Modulus>mA+oAHn/PHWvD61WR+04FfFDtq9vVkHK64lLHRptO3tsn4himCdEyScz9mtlYutcXxqIlcd159mEKoXYEUgc/K6vfXhqYch0OGC+7/s2zqMFC98fuw2pOKvg4zPwxpXfJLBL1iRas9g2zgi/2YBsXA0ev3Hohu8FbQ52EluoW50=</Modulus><Exponent>AQAB</Exponent><P>ydsmWgZL5ZIP1KTpJZIildDxaNeWx1aReWmx8qnSUGEIg2Xa/7D+aj2GHY64pojTJLGnl3nFlfzTFa7ZKQlxLw==</P><Q>wNk9egqjNKTgKxie86sW3HLXt1TLQYlJ9OUcH/kYW6+94SY/zUSG0fbixCYZrAzGHfYQdd+l8jlLphwaJbnU8w==</Q><DP>OW4mjTp5YYmbA28f/laDjIh0BtY/ydsxbI/L1zTF56ST3X6fPlxHJkb233X5xzfqiugYvJoiwze5ftPOaUSMdQ==</DP><DQ>DjTyznbSJyKuUP5zV0gXWw4qzhq1DpLqm9v1AnX7UWXU+y0yLhEKTZV+hyy3X3FhdvuVotljBEEsTYRseLMD+Q==</DQ><InverseQ>wrX8i91HoBEpM+Pp2lFkJShA2O4O5+dfn85GC/KfQA62oWxXt4pLXqkO4MyECuw6pTfDhshqrZXTRE3lhkFN2Q==</InverseQ><D>OePL+9J2HxhWe0tsS5m9/myJcOU9J8OIcz8jf4LuDvUgF2Qe1PouL75jA+9C+/PKiNJbKVp0Qr4GmQG3jmy7y8iY8dwlyYkX/5QequPW1rtm9/gmQL+XwY2NLcouEAjk7fU8mx/cf3AZYVUJ18PVvPbDdecMrEvppFHIn9uS4yk=</D></RSAKeyValue>";

		static readonly HashSet<string> __closed = new HashSet<string>();

		/// <summary>"paid" when the test marked the order paid, "closed" after a cancel or refund, else "wait".</summary>
		public static string State(string order)
		{
			lock (__closed) if (!string.IsNullOrEmpty(order) && __closed.Contains(order)) return "closed";
			return StandIn.IsPaid(order) ? "paid" : "wait";
		}

		/// <summary>The gateway's message for a state.</summary>
		public static string Msg(string state) { return state == "paid" ? "支付成功" : state == "closed" ? "订单已撤销" : "等待用户付款"; }

		public static void Close(string order)
		{
			if (string.IsNullOrEmpty(order)) return;
			lock (__closed) __closed.Add(order);
		}

		/// <summary>The RSA public key the gateway hands out, as XML.</summary>
		public static string RsaPublicXml()
		{
			using (var rsa = new RSACryptoServiceProvider()) { rsa.FromXmlString(RsaXml); return rsa.ToXmlString(false); }
		}

		public static bool RsaVerifySha1(byte[] data, string sign)
		{
			using (var rsa = new RSACryptoServiceProvider())
			{
				rsa.FromXmlString(RsaXml);
				try { return rsa.VerifyData(data, new SHA1CryptoServiceProvider(), Convert.FromBase64String(sign ?? string.Empty)); }
				catch (FormatException) { return false; }
			}
		}

		/// <summary>RSA (PKCS#1 v1.5) decryption of base64 blocks of 128 bytes each, as the provider encrypts in blocks.</summary>
		public static string RsaDecrypt(string text)
		{
			using (var rsa = new RSACryptoServiceProvider())
			{
				rsa.FromXmlString(RsaXml);
				var sb = new StringBuilder();
				int size = (rsa.KeySize / 8 + 2) / 3 * 4;
				for (int i = 0; i + size <= (text ?? string.Empty).Length; i += size)
					sb.Append(Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(text.Substring(i, size)), false)));
				return sb.ToString();
			}
		}

		public static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }
		public static string Md5(string s) { using (var h = MD5.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty))); }
		public static string Sha1(string s) { using (var h = SHA1.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty))); }
		public static string Sha256(string s) { using (var h = SHA256.Create()) return Hex(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty))); }
		public static string HmacSha256(string key, string s) { using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(key))) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(s))); }

		/// <summary>AES with the given key, mode and padding (IV = the key for CBC).</summary>
		public static byte[] Aes(bool encrypt, byte[] data, string key, CipherMode mode, PaddingMode padding)
		{
			using (var a = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(key), IV = Encoding.UTF8.GetBytes(key.PadRight(16).Substring(0, 16)), Mode = mode, Padding = padding })
			using (var t = encrypt ? a.CreateEncryptor() : a.CreateDecryptor())
				return t.TransformFinalBlock(data, 0, data.Length);
		}

		/// <summary>A JSON object, numbers kept as written (10.00 stays 10.00), dates kept as text.</summary>
		public static JObject Obj(string json)
		{
			using (var rd = new JsonTextReader(new StringReader(json ?? "{}")) { FloatParseHandling = FloatParseHandling.Decimal, DateParseHandling = DateParseHandling.None })
				return JObject.Load(rd);
		}

		/// <summary>A value as the provider wrote it: text as is, numbers invariant, objects and arrays as compact JSON.</summary>
		public static string Str(JToken t)
		{
			if (t == null || t.Type == JTokenType.Null) return null;
			if (t is JValue v) return v.Value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : Convert.ToString(v.Value);
			return t.ToString(Formatting.None);
		}

		/// <summary>"k=v&amp;k=v" over the non-empty fields but the sign field, keys in ASCII order.</summary>
		public static string Sorted(IEnumerable<KeyValuePair<string, string>> fields, string signField)
		{
			return string.Join("&", fields.Where(kv => kv.Key != signField && !string.IsNullOrEmpty(kv.Value))
				.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
		}

		public static IEnumerable<KeyValuePair<string, string>> Fields(JObject jo)
		{
			return jo.Properties().Select(p => new KeyValuePair<string, string>(p.Name, Str(p.Value)));
		}

		public static IEnumerable<KeyValuePair<string, string>> Fields(string query)
		{
			var q = HttpUtility.ParseQueryString(query ?? string.Empty);
			return q.AllKeys.Where(k => k != null).Select(k => new KeyValuePair<string, string>(k, q[k]));
		}

		/// <summary>The last segment of the request path ("/lcsw/pay/open/query" gives "query").</summary>
		public static string Api(Request r) { return r.Path.TrimEnd('/').Substring(r.Path.TrimEnd('/').LastIndexOf('/') + 1); }
	}

	/// <summary>
	/// 扫呗 (pay.lcsw.cn/lcsw/pay/open/barcodepay|query|close|refund|queryrefund): JSON signed key_sign = MD5(sorted
	/// k=v&amp;...&amp;access_token=secret); reply return_code/result_code: 01 done, 03 waiting, 02 failed.
	/// </summary>
	public class PaySbpay : IHandler
	{
		public bool Match(Request r) { return r.Path.StartsWith("/lcsw/pay/open/"); }

		public Reply Answer(Request r)
		{
			var jo = PayKit.Obj(r.Body);
			if (Str(jo, "key_sign") != PayKit.Md5(PayKit.Sorted(PayKit.Fields(jo), "key_sign") + "&access_token=" + PayKit.Key))
				return Reply.Json(new { return_code = "02", return_msg = "签名错误", result_code = "02" });
			string api = PayKit.Api(r), order = api == "barcodepay" ? Str(jo, "terminal_trace") : Str(jo, "out_trade_no");
			if (api == "close" || api == "refund" || api == "queryrefund")
			{
				PayKit.Close(order);
				return Reply.Json(new { return_code = "01", return_msg = "", result_code = "01", result_message = "处理成功", out_trade_no = order });
			}
			string state = PayKit.State(order);
			return Reply.Json(new
			{
				return_code = "01", return_msg = state == "closed" ? "订单已撤销" : "",
				result_code = state == "paid" ? "01" : state == "closed" ? "02" : "03",
				result_message = PayKit.Msg(state),
				out_trade_no = order, total_fee = Str(jo, "total_fee")
			});
		}

		static string Str(JObject jo, string name) { return PayKit.Str(jo[name]); }
	}

	/// <summary>
	/// 金抖付 (pay.gateway.example/api/devicepay/scan_pay|order_query|order_pay_cancel|refund): JSON with sign =
	/// MD5(sorted k=v&amp;...&amp;key=secret); reply return_code/result_code SUCCESS, USERPAYING, CLOSED.
	/// </summary>
	public class PayJdf : IHandler
	{
		public bool Match(Request r) { return r.Path.Contains("/api/devicepay/"); }

		public Reply Answer(Request r)
		{
			var jo = PayKit.Obj(r.Body);
			if (PayKit.Str(jo["sign"]) != PayKit.Md5(PayKit.Sorted(PayKit.Fields(jo), "sign") + "&key=" + PayKit.Key))
				return Reply.Json(new { return_code = "FALL", return_msg = "签名错误", result_message = "签名错误" });
			string api = PayKit.Api(r), order = PayKit.Str(jo["out_trade_no"]) ?? PayKit.Str(jo["other_no"]);
			if (api == "order_pay_cancel" || api == "refund")
			{
				PayKit.Close(order);
				return Reply.Json(new { return_code = "SUCCESS", result_code = "SUCCESS", result_message = "撤销成功", out_trade_no = order });
			}
			string state = PayKit.State(order);
			return Reply.Json(new { return_code = "SUCCESS", result_code = state == "paid" ? "SUCCESS" : state == "closed" ? "CLOSED" : "USERPAYING", result_message = PayKit.Msg(state), out_trade_no = order });
		}
	}

	/// <summary>
	/// 富友 (aipay.fuioupay.com/aggregatePay/micropay|commonQuery|commonRefund|closeorder): JSON with sign = MD5 of the
	/// listed fields' values joined by "|" and the secret; reply result_code 000000 (query: trans_stat SUCCESS, USERPAYING,
	/// CLOSED), USERPAYING while the payer pays.
	/// </summary>
	public class PayShfy : IHandler
	{
		const string SignList = "mchnt_cd,order_type,order_amt,mchnt_order_no,txn_begin_ts,goods_des,term_id,term_ip,auth_code,random_str,version,mchnt_key";

		public bool Match(Request r) { return r.Path.StartsWith("/aggregatePay/"); }

		public Reply Answer(Request r)
		{
			var jo = PayKit.Obj(r.Body);
			var sb = new StringBuilder();
			foreach (string f in SignList.Split(','))
				if (!string.IsNullOrEmpty(PayKit.Str(jo[f]))) sb.Append(PayKit.Str(jo[f])).Append('|');
			if (PayKit.Str(jo["sign"]) != PayKit.Md5(sb + PayKit.Key))
				return Reply.Json(new { result_code = "9999", result_msg = "签名错误" });
			string api = PayKit.Api(r), order = PayKit.Str(jo["mchnt_order_no"]);
			if (api == "closeorder" || api == "commonRefund")
			{
				PayKit.Close(order);
				return Reply.Json(new { result_code = "000000", result_msg = "SUCCESS", mchnt_order_no = order });
			}
			string state = PayKit.State(order);
			if (api == "commonQuery")
				return Reply.Json(new { result_code = "000000", result_msg = "SUCCESS", mchnt_order_no = order, trans_stat = state == "paid" ? "SUCCESS" : state == "closed" ? "CLOSED" : "USERPAYING" });
			return Reply.Json(new { result_code = state == "paid" ? "000000" : "USERPAYING", result_msg = PayKit.Msg(state), mchnt_order_no = order, order_amt = PayKit.Str(jo["order_amt"]) });
		}
	}

	/// <summary>
	/// 优友宝聚合支付 (GET /proxy/third/merPay|query|cancel): sign = MD5(lower-cased sorted non-empty query + secret);
	/// reply code 00 waiting, 01 paid, 02 cancelled (query: data.status), 500 refused.
	/// </summary>
	public class PayYybjh : IHandler
	{
		public bool Match(Request r) { return r.Path.StartsWith("/proxy/third/"); }

		public Reply Answer(Request r)
		{
			var q = PayKit.Fields(r.Query).ToList();
			string sign = q.FirstOrDefault(kv => kv.Key == "sign").Value;
			if (sign != PayKit.Md5(PayKit.Sorted(q, "sign").ToLower() + PayKit.Key))
				return Reply.Json(new { code = "500", msg = "签名错误", subCode = "SIGN_ERROR" });
			string api = PayKit.Api(r), order = q.FirstOrDefault(kv => kv.Key == "orderNo").Value;
			if (api == "cancel")
			{
				PayKit.Close(order);
				return Reply.Json(new { code = "01", msg = "撤销成功" });
			}
			string state = PayKit.State(order), code = state == "paid" ? "01" : state == "closed" ? "02" : "00";
			if (api == "query") return Reply.Json(new { code = "200", msg = "", data = new { status = code, msg = PayKit.Msg(state), orderNo = order } });
			return Reply.Json(new { code, msg = PayKit.Msg(state), orderNo = order });
		}
	}

	/// <summary>
	/// 优友宝 (form POST /thirdpay/pay/order|query|cancelOrder): sign = MD5(lower-cased sorted non-empty fields + secret);
	/// reply code 200 with data.ord_status 00 waiting, 01 paid, 02 cancelled; any other code is a refusal.
	/// </summary>
	public class PayYyb : IHandler
	{
		public bool Match(Request r) { return r.Path.StartsWith("/thirdpay/pay/"); }

		public Reply Answer(Request r)
		{
			var f = PayKit.Fields(r.Body).ToList();
			string sign = f.FirstOrDefault(kv => kv.Key == "sign").Value;
			if (sign != PayKit.Md5(PayKit.Sorted(f, "sign").ToLower() + PayKit.Key))
				return Reply.Json(new { code = "500", msg = "签名错误" });
			string api = PayKit.Api(r), order = f.FirstOrDefault(kv => kv.Key == "out_order_no").Value;
			if (api == "cancelOrder") PayKit.Close(order);
			string state = api == "cancelOrder" ? "paid" : PayKit.State(order);
			return Reply.Json(new { code = "200", msg = "", data = new { ord_status = state == "paid" ? "01" : state == "closed" ? "02" : "00", msg = api == "cancelOrder" ? "撤销成功" : PayKit.Msg(state), out_order_no = order } });
		}
	}

	/// <summary>
	/// 电信翼支付 (form POST barcode/placeOrder, query/queryOrder, reverse/reverse, refund/commonRefund): mac = MD5 upper of
	/// the upper-case template MERCHANTID=...&amp;KEY=secret; reply success with result.transStatus A waiting, B done,
	/// C closed.
	/// </summary>
	public class PayYzf : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("webpaywg.bestpay.com.cn") || r.Path == "/barcode/placeOrder" || r.Path == "/query/queryOrder" || r.Path == "/reverse/reverse" || r.Path == "/refund/commonRefund"; }

		public Reply Answer(Request r)
		{
			var f = HttpUtility.ParseQueryString(r.Body ?? string.Empty);
			string tpl;
			switch (r.Path)
			{
				case "/barcode/placeOrder": tpl = "MERCHANTID={merchantId}&ORDERNO={orderNo}&ORDERREQNO={orderReqNo}&ORDERDATE={orderDate}&BARCODE={barcode}&ORDERAMT={orderAmt}"; break;
				case "/query/queryOrder": tpl = "MERCHANTID={merchantId}&ORDERNO={orderNo}&ORDERREQNO={orderReqNo}&ORDERDATE={orderDate}"; break;
				case "/reverse/reverse": tpl = "MERCHANTID={merchantId}&MERCHANTPWD={merchantPwd}&OLDORDERNO={oldOrderNo}&OLDORDERREQNO={oldOrderReqNo}&REFUNDREQNO={refundReqNo}&REFUNDREQDATE={refundReqDate}&TRANSAMT={transAmt}"; break;
				default: tpl = "MERCHANTID={merchantId}&MERCHANTPWD={merchantPwd}&OLDORDERNO={oldOrderNo}&OLDORDERREQNO={oldOrderReqNo}&REFUNDREQNO={refundReqNo}&REFUNDREQDATE={refundReqDate}&TRANSAMT={transAmt}&LEDGERDETAIL="; break;
			}
			foreach (string k in f.AllKeys.Where(k => k != null)) tpl = tpl.Replace("{" + k + "}", f[k]);
			if (f["mac"] != PayKit.Md5(tpl + "&KEY=" + PayKit.Key).ToUpper())
				return Reply.Json(new { success = false, errorCode = "MAC_ERROR", errorMsg = "签名错误" });
			string order = f["orderNo"] ?? f["oldOrderNo"];
			if (f["orderNo"] == null) PayKit.Close(order);
			string state = f["orderNo"] == null ? "paid" : PayKit.State(order);
			return Reply.Json(new { success = true, errorMsg = "", result = new { transStatus = state == "paid" ? "B" : state == "closed" ? "C" : "A", orderNo = order, transAmt = f["orderAmt"] ?? f["transAmt"] } });
		}
	}

	/// <summary>
	/// 莱米 (form POST /port/pay/sdkPay|sdkQueryPay|sdkCloseOrder): sign = RSA-SHA1 (merchant key) over the hex MD5 of the
	/// sorted non-empty fields; reply isResultTrue with resultMsg = JSON {trade_status 1 waiting, 2 paid, 3 closed}.
	/// </summary>
	public class PayLamic : IHandler
	{
		public bool Match(Request r) { return r.Path.StartsWith("/port/pay/"); }

		public Reply Answer(Request r)
		{
			var f = PayKit.Fields(r.Body).ToList();
			string data = PayKit.Sorted(f, "sign");
			if (!PayKit.RsaVerifySha1(Encoding.UTF8.GetBytes(PayKit.Md5(data)), f.FirstOrDefault(kv => kv.Key == "sign").Value))
				return Reply.Json(new { isResultTrue = "false", resultMsg = "验签失败" });
			string api = PayKit.Api(r), order = f.FirstOrDefault(kv => kv.Key == "out_trade_no").Value;
			if (api == "sdkCloseOrder") PayKit.Close(order);
			string state = api == "sdkCloseOrder" ? "paid" : PayKit.State(order);
			string inner = JsonConvert.SerializeObject(new { trade_status = state == "paid" ? "2" : state == "closed" ? "3" : "1", out_trade_no = order, resultMsg = api == "sdkCloseOrder" ? "订单已关闭" : PayKit.Msg(state) });
			return Reply.Json(new { isResultTrue = "true", resultMsg = inner });
		}
	}

	/// <summary>
	/// 自贡银行 (form params=JSON to /zpayapsp/api/...): apikey/get hands out the test apiKey, a key index and the RSA public
	/// key; the others are signed sign = base64 HMAC-SHA256(apiKey, sorted k=v&amp;key=apiKey) and authCode is RSA-encrypted;
	/// reply code 0 with data.status 1 waiting, 2 paid, 4 closed.
	/// </summary>
	public class PayZgyh : IHandler
	{
		public bool Match(Request r) { return r.Path.StartsWith("/zpayapsp/api/"); }

		public Reply Answer(Request r)
		{
			var jo = PayKit.Obj(HttpUtility.ParseQueryString(r.Body ?? string.Empty)["params"]);
			if (r.Path.EndsWith("/apikey/get"))
				return Reply.Json(new { code = 0, msg = "", data = new { apiKey = PayKit.Key, keyIdx = "1", publicKey = PayKit.RsaPublicXml() } });
			string text = PayKit.Sorted(PayKit.Fields(jo), "sign");
			if (PayKit.Str(jo["sign"]) != PayKit.HmacSha256(PayKit.Key, text + "&key=" + PayKit.Key))
				return Reply.Json(new { code = "1001", err_msg = "签名错误" });
			string order = PayKit.Str(jo["outOrderNo"]);
			if (r.Path.EndsWith("/trans/refund"))
			{
				PayKit.Close(order);
				return Reply.Json(new { code = "0", err_msg = "", data = new { status = "2", refundAmt = PayKit.Str(jo["refundAmt"]) } });
			}
			if (r.Path.EndsWith("/trans/unified") && PayKit.RsaDecrypt(PayKit.Str(jo["authCode"])).Length < 10)
				return Reply.Json(new { code = "1002", err_msg = "付款码无效" });
			string state = PayKit.State(order);
			return Reply.Json(new { code = "0", err_msg = "", data = new { status = state == "paid" ? "2" : state == "closed" ? "4" : "1", outOrderNo = order, transAmt = PayKit.Str(jo["transAmt"]) } });
		}
	}

	/// <summary>
	/// 银联商务 (api-mop.chinaums.com/v2/poslink/transaction/pay|query|voidpayment|refund): JSON with header Authorization
	/// OPEN-BODY-SIG AppId, Timestamp, Nonce, Signature = base64 HMAC-SHA256(secret, AppId+Timestamp+Nonce+hex SHA256(body));
	/// reply errCode 00 (query: orderStatus TRADE_SUCCESS, WAIT_BUYER_PAY, TRADE_CLOSED), USERPAYING while the payer pays.
	/// </summary>
	public class PayYlsw : IHandler
	{
		public bool Match(Request r) { return r.Path.StartsWith("/v2/poslink/transaction/"); }

		public Reply Answer(Request r)
		{
			string auth;
			r.Headers.TryGetValue("Authorization", out auth);
			var m = System.Text.RegularExpressions.Regex.Matches(auth ?? string.Empty, "(\\w+)=\"([^\"]*)\"").Cast<System.Text.RegularExpressions.Match>()
				.ToDictionary(x => x.Groups[1].Value, x => x.Groups[2].Value);
			string v;
			string text = (m.TryGetValue("AppId", out v) ? v : "") + (m.TryGetValue("Timestamp", out v) ? v : "") + (m.TryGetValue("Nonce", out v) ? v : "") + PayKit.Sha256(r.Body);
			if (!m.TryGetValue("Signature", out v) || v != PayKit.HmacSha256(PayKit.Key, text))
				return Reply.Json(new { errCode = "INVALID_SIGNATURE", errInfo = "签名错误", subMsg = "签名错误" });
			var jo = PayKit.Obj(r.Body);
			string api = PayKit.Api(r), order = PayKit.Str(jo["merchantOrderId"]);
			if (api == "voidpayment" || api == "refund")
			{
				PayKit.Close(order);
				return Reply.Json(new { errCode = "00", errInfo = "成功", subMsg = "撤销成功", merchantOrderId = order });
			}
			string state = PayKit.State(order);
			if (api == "query")
				return Reply.Json(new { errCode = "00", errInfo = "成功", merchantOrderId = order, orderStatus = state == "paid" ? "TRADE_SUCCESS" : state == "closed" ? "TRADE_CLOSED" : "WAIT_BUYER_PAY" });
			return Reply.Json(new { errCode = state == "paid" ? "00" : "USERPAYING", errInfo = PayKit.Msg(state), subMsg = PayKit.Msg(state), merchantOrderId = order });
		}
	}

	/// <summary>
	/// 抖音 (open.douyin.com): oauth/client_token gives an access-token for the test secret; goodlife certificate verify (POST),
	/// get (GET) and cancel (POST) need that token. A coupon code counts as verified once the test marked its code or the
	/// order paid: verify_results[].result 0, certificate.status 2; else result 1 and status 0; after cancel status 1.
	/// </summary>
	public class PayDy : IHandler
	{
		const string Token = "standin-douyin-token";

		public bool Match(Request r) { return r.Path.StartsWith("/oauth/client_token/") || r.Path.StartsWith("/goodlife/v1/fulfilment/certificate/"); }

		public Reply Answer(Request r)
		{
			if (r.Path.StartsWith("/oauth/client_token/"))
			{
				var t = PayKit.Obj(r.Body);
				if (PayKit.Str(t["client_secret"]) != PayKit.Key)
					return Reply.Json(new { data = new { error_code = 10013, description = "client_secret 错误" }, message = "error" });
				return Reply.Json(new { data = new { access_token = Token, expires_in = 7200, error_code = 0, description = "" }, message = "success" });
			}
			string tok;
			if (!r.Headers.TryGetValue("access-token", out tok) || tok != Token)
				return Reply.Json(new { data = new { error_code = 2190008, description = "access_token 无效" }, extra = new { error_code = 2190008 } });
			string api = PayKit.Api(r);
			if (api == "get")
			{
				string code = HttpUtility.ParseQueryString(r.Query)["encrypted_code"];
				string s = PayKit.State(code);
				return Reply.Json(new { data = new { error_code = 0, description = "success", certificate = new { status = s == "paid" ? "2" : s == "closed" ? "1" : "0", certificate_id = "C" + code, encrypted_code = code }, verify = new { verify_id = "V" + code } } });
			}
			var jo = PayKit.Obj(r.Body);
			if (api == "cancel")
			{
				PayKit.Close((PayKit.Str(jo["certificate_id"]) ?? "C").Substring(1));
				return Reply.Json(new { data = new { error_code = 0, description = "success" } });
			}
			string order = PayKit.Str(jo["out_order_id"]);
			var results = (jo["encrypted_codes"] as JArray ?? new JArray()).Select(c => (string)c).Select(c =>
			{
				bool paid = PayKit.State(c) == "paid" || PayKit.State(order) == "paid";
				return new { result = paid ? 0 : 1, msg = paid ? "success" : "券码未核销", encrypted_code = c, certificate_id = "C" + c, verify_id = "V" + c, origin_code = c };
			}).ToList();
			return Reply.Json(new { data = new { error_code = 0, description = "success", verify_results = results }, extra = new { error_code = 0 } });
		}
	}
}
