// Stand-in for the payment and card platforms whose address Tiger's n_onlinepay providers take from sys_token.parm:
// 富必达 (fbd), 千帆科技 (qfkj), 信汇 (xh), 三江汇海/海狸宜卡通 (ykt), 和信通 (hxt),
// 北京嘉利 (torrero) and 正禾刷卡 (zhsk, another Tiger's PlatformAPI). Keys and order state as in Handlers.Pay.cs:
// the test secret is PayKit.Key; payments and queries answer unpaid unless the test marked the order paid; a cancel or
// refund answers done; a card's balance is the one put in as kind balance ({card, balance}), else 0. 和信通's SM3
// signature (made by the SMx.dll stand-in) is not checked here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platforms
{
	/// <summary>
	/// 富必达 ({parm}/posapi/v4_1/...): employee/login gives an accessToken for the test password; card_pay, card_pay_record,
	/// card_pay_cancel, recharge/create, recharge/mult_payment and recharge/orders need that header. Reply code 200 with
	/// data.status 1 paid, 0 not paid, 2 cancelled; a card payment not marked paid is refused (code 10001).
	/// </summary>
	public class PayRestFbd : IHandler
	{
		const string Token = "standin-fbd-token";

		/// <summary>The balance put in for a card (kind balance), else 0.</summary>
		public static decimal Balance(string card) { return StandIn.Put("balance").Where(b => PayKit.Str(b["card"]) == card).Select(b => (decimal)b["balance"]).LastOrDefault(); }

		public bool Match(Request r) { return r.Path.Contains("/posapi/v4_1/"); }

		public Reply Answer(Request r)
		{
			if (r.Path.EndsWith("/employee/login"))
				return PayKit.Str(PayKit.Obj(r.Body)["password"]) == PayKit.Key
					? Reply.Json(new { code = "200", message = "登录成功", accessToken = new { accessToken = Token } })
					: Reply.Json(new { code = "401", message = "账号或密码错误" });
			string tok;
			if (!r.Headers.TryGetValue("accessToken", out tok) || tok != Token)
				return Reply.Json(new { code = "401", message = "accessToken 无效" });
			var jo = r.Method == "GET" ? new JObject() : PayKit.Obj(r.Body);
			string api = r.Path.Substring(r.Path.IndexOf("/posapi/v4_1/") + 13);
			if (api == "trans/card_pay_cancel")
			{
				PayKit.Close(PayKit.Str(jo["posSeq"]));
				return Reply.Json(new { code = "200", message = "撤销成功", data = new { status = "2", posSeq = PayKit.Str(jo["posSeq"]) } });
			}
			string order = api.StartsWith("trans/card_pay_record/") || api.StartsWith("recharge/orders/") ? PayKit.Api(r)
				: PayKit.Str(jo["posSeq"]) ?? PayKit.Str(jo["rechargeOrderId"]) ?? PayKit.Str(jo["cardNo"]);
			string state = PayKit.State(order);
			if (api == "trans/card_pay" && state != "paid")
				return Reply.Json(new { code = "10001", message = "订单未支付" });
			if (api == "recharge/create")
				return Reply.Json(new { code = "200", message = "", data = new { rechargeOrderId = order, cardNo = PayKit.Str(jo["cardNo"]), amount = PayKit.Str(jo["amount"]) } });
			return Reply.Json(new { code = "200", message = PayKit.Msg(state), data = new { status = state == "paid" ? "1" : state == "closed" ? "2" : "0", cardNo = PayKit.Str(jo["cardNo"]) ?? "", balance = Balance(PayKit.Str(jo["cardNo"])) } });
		}
	}

	/// <summary>
	/// 千帆科技 ({parm}/app/pospay|refund?appid&amp;sign, getorder?appid&amp;orderid): JSON signed sign = MD5 upper(sorted
	/// k=v&amp;key=secret); reply result 1 with data.success 1 paid / 0 not paid; result 0 refused.
	/// </summary>
	public class PayRestQfkj : IHandler
	{
		public bool Match(Request r) { return r.Path.StartsWith("/app/pospay") || r.Path.StartsWith("/app/refund") || r.Path.StartsWith("/app/getorder"); }

		public Reply Answer(Request r)
		{
			var q = HttpUtility.ParseQueryString(r.Query);
			if (r.Path.StartsWith("/app/getorder"))
			{
				string s = PayKit.State(q["orderid"]);
				return Reply.Json(new { result = 1, message = PayKit.Msg(s), data = new { success = s == "paid" ? "1" : "0", orderid = q["orderid"] } });
			}
			var jo = PayKit.Obj(r.Body);
			if (q["sign"] != PayKit.Md5(PayKit.Sorted(PayKit.Fields(jo), "sign") + "&key=" + PayKit.Key).ToUpper())
				return Reply.Json(new { result = 0, message = "签名错误" });
			string order = PayKit.Str(jo["orderid"]);
			if (r.Path.StartsWith("/app/refund"))
			{
				PayKit.Close(order);
				return Reply.Json(new { result = 1, message = "退款成功", data = new { orderid = order } });
			}
			string state = PayKit.State(order);
			return Reply.Json(new { result = 1, message = PayKit.Msg(state), data = new { success = state == "paid" ? "1" : "0", orderid = order, balance = PayRestFbd.Balance(PayKit.Str(jo["id"])) } });
		}
	}

	/// <summary>
	/// 信汇 ({parm}/mct1/payorder|paystatus|paycancel|payrefund): form data = hex AES-ECB(JSON, open_key), open_id,
	/// timestamp, sign = MD5(SHA1("data=..&amp;open_id=..&amp;open_key=..&amp;timestamp=..")); reply errcode 0 with data =
	/// hex AES of {status 1 paid, 9 waiting, 4 closed}.
	/// </summary>
	public class PayRestXh : IHandler
	{
		public bool Match(Request r) { return r.Path.StartsWith("/mct1/pay"); }

		public Reply Answer(Request r)
		{
			var f = HttpUtility.ParseQueryString(r.Body ?? string.Empty);
			if (f["sign"] != PayKit.Md5(PayKit.Sha1("data=" + f["data"] + "&open_id=" + f["open_id"] + "&open_key=" + PayKit.Key + "&timestamp=" + f["timestamp"])))
				return Reply.Json(new { errcode = "1001", errmsg = "签名错误", err_msg = "签名错误" });
			var jo = PayKit.Obj(Encoding.UTF8.GetString(PayKit.Aes(false, Unhex(f["data"]), PayKit.Key, CipherMode.ECB, PaddingMode.PKCS7)));
			string api = PayKit.Api(r), order = PayKit.Str(jo["out_no"]);
			if (api == "paycancel" || api == "payrefund") PayKit.Close(order);
			string state = api == "paycancel" || api == "payrefund" ? "paid" : PayKit.State(order);
			string data = JsonConvert.SerializeObject(new { out_no = order, status = state == "paid" ? "1" : state == "closed" ? "4" : "9", trade_result = JsonConvert.SerializeObject(new { respDesc = PayKit.Msg(state) }) });
			return Reply.Json(new { errcode = "0", errmsg = "", data = PayKit.Hex(PayKit.Aes(true, Encoding.UTF8.GetBytes(data), PayKit.Key, CipherMode.ECB, PaddingMode.PKCS7)).ToUpper() });
		}

		static byte[] Unhex(string s)
		{
			s = s ?? string.Empty;
			return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
		}
	}

	/// <summary>
	/// 三江汇海 / 海狸宜卡通 ({parm}/extapi/pay/scanPay|queryOrder|refundOrder|queryRefundOrder): JSON {shop_channel,
	/// ciphertext = base64 AES-ECB(JSON, aes secret)}, inner sign = MD5 upper(sorted k=v&amp;key=md5 secret), both the test
	/// secret; reply code 200 paid (scanPay), else code 0 with data.status 12 paid, 2 waiting, 6 closed.
	/// </summary>
	public class PayRestYkt : IHandler
	{
		public bool Match(Request r) { return r.Path.StartsWith("/extapi/pay/"); }

		public Reply Answer(Request r)
		{
			JObject jo;
			try { jo = PayKit.Obj(Encoding.UTF8.GetString(PayKit.Aes(false, Convert.FromBase64String(PayKit.Str(PayKit.Obj(r.Body)["ciphertext"])), PayKit.Key, CipherMode.ECB, PaddingMode.PKCS7))); }
			catch (Exception) { return Reply.Json(new { code = "7002", msg = "解密失败" }); }
			var fields = PayKit.Fields(jo).Where(kv => kv.Key != "sign").ToList();
			if (PayKit.Str(jo["sign"]) != PayKit.Md5(string.Join("", fields.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value + "&")) + "key=" + PayKit.Key).ToUpper())
				return Reply.Json(new { code = "7002", msg = "签名错误" });
			string api = PayKit.Api(r), order = PayKit.Str(jo["order_id"]) ?? PayKit.Str(jo["out_order_id"]);
			if (api == "refundOrder" || api == "queryRefundOrder")
			{
				PayKit.Close(order);
				return Reply.Json(new { code = "0", msg = "退款成功", data = new { status = "SUCCESS", out_order_id = order } });
			}
			string state = PayKit.State(order);
			if (api == "scanPay")
				return Reply.Json(new { code = state == "paid" ? "200" : "201", msg = state == "paid" ? "支付成功" : "等待支付", data = new { order_id = order } });
			return Reply.Json(new { code = "0", msg = "", data = new { status = state == "paid" ? "12" : state == "closed" ? "6" : "2", out_order_id = order } });
		}
	}

	/// <summary>
	/// 和信通 / 商通支付 ({parm} or cashierapi.hexinpass.com/api + /pay/qrcode|query|reverse): JSON with an SM3 sign (not
	/// checked); reply code 0 with data.tradeStatus USERPAYING, SUCCESS, CLOSED.
	/// </summary>
	public class PayRestHxt : IHandler
	{
		public bool Match(Request r) { return System.Text.RegularExpressions.Regex.IsMatch(r.Path, "^(/api)?/pay/(qrcode|query|reverse)$"); }

		public Reply Answer(Request r)
		{
			var jo = PayKit.Obj(r.Body);
			if (string.IsNullOrEmpty(PayKit.Str(jo["sign"])))
				return Reply.Json(new { code = "905120", msg = "缺少签名" });
			string api = PayKit.Api(r), order = PayKit.Str(jo["serial"]);
			if (api == "reverse") PayKit.Close(order);
			string state = api == "reverse" ? "paid" : PayKit.State(order);
			return Reply.Json(new { code = "0", msg = PayKit.Msg(state), data = new { tradeStatus = state == "paid" ? "SUCCESS" : state == "closed" ? "CLOSED" : "USERPAYING", serial = order } });
		}
	}

	/// <summary>
	/// 北京嘉利 ({parm}/comlink-interface-boc/comlink/pay): JSON with tranType C pay, G query, D cancel, R refund and a
	/// header sign = MD5(body + "&amp;" + secret); reply respCode 00 done, 01 not paid yet, A0 refused.
	/// </summary>
	public class PayRestTorrero : IHandler
	{
		public bool Match(Request r) { return r.Path.EndsWith("/comlink-interface-boc/comlink/pay"); }

		public Reply Answer(Request r)
		{
			string sign;
			if (!r.Headers.TryGetValue("sign", out sign) || sign != PayKit.Md5(r.Body + "&" + PayKit.Key))
				return Reply.Json(new { respCode = "A0", respMsg = "签名错误" });
			var jo = PayKit.Obj(r.Body);
			string type = PayKit.Str(jo["tranType"]), order = PayKit.Str(jo["merTradeNo"]);
			if (type == "D" || type == "R") PayKit.Close(order);
			string state = type == "D" || type == "R" ? "paid" : PayKit.State(order);
			return Reply.Json(new { respCode = state == "paid" ? "00" : "01", respMsg = state == "paid" ? "交易成功" : state == "closed" ? "交易已撤销" : "交易处理中", merTradeNo = order, txnAmt = PayKit.Str(jo["txnAmt"]) });
		}
	}

	/// <summary>
	/// 正禾刷卡 ({parm}/Server/Token/PlatformAPI?appid&amp;action=VipCardPay|GetOrderStatus): the card payment of another
	/// Tiger; reply ReturnCode OK when the order is paid, else FAIL with errmsg (as PlatformAPI answers).
	/// </summary>
	public class PayRestZhsk : IHandler
	{
		public bool Match(Request r) { return r.Path.EndsWith("/Server/Token/PlatformAPI"); }

		public Reply Answer(Request r)
		{
			var jo = PayKit.Obj(r.Body);
			if (string.IsNullOrEmpty(PayKit.Str(jo["sign"])))
				return Reply.Json(new { status = "FAIL", ReturnCode = "FAIL", errmsg = "签名错误" });
			string order = PayKit.Str(jo["billid"]) ?? PayKit.Str(jo["order_sn"]);
			string state = PayKit.State(order);
			return Reply.Json(state == "paid"
				? (object)new { status = "OK", ReturnCode = "OK", errmsg = "", billid = order, sum_pay = PayKit.Str(jo["sum_pay"]) }
				: new { status = "OK", ReturnCode = "FAIL", errmsg = state == "closed" ? "订单已撤销" : "订单未支付", billid = order });
		}
	}
}
