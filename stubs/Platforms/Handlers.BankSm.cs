// Stand-in for the bank gateways of the payment providers that sign with SM2/SM3/SM4 through the vendor's SMx*.dll:
// 成都农商 (cdns), 重庆银行 (cqyh), 四川农信 (scnx), 赣州银行/信雅达 (xyd), 云南农信 (ynnx) and
// 天府支付 (tfzf). Keys and order state as in Handlers.Bank.cs; SM2 signatures are SM3withSM2, DER, base64, user id
// 1234567812345678 unless said otherwise (stubs/SMx/Gm.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SMx;

namespace Platforms
{
	/// <summary>
	/// 成都农商 (open.cdrcbank.com/baseapi/java/openapi/&lt;method&gt;, posted by SMx.cdns): {Head: {appId, method, sign}, Data},
	/// sign over the Data text. Answers {Head: {RspCd}, Data: {RspCd, TxnSte, RspDesc}}: a payment RspCd 000000 paid or
	/// USERPAYING, a query TxnSte SUCCESS, USERPAYING or REVOKED, a cancel or refund 000000; Head 999999 for a bad signature.
	/// </summary>
	public class BankSmCdns : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("open.cdrcbank.com") || r.Host.StartsWith("sandboxopentest.cdrcb.com"); }

		public Reply Answer(Request r)
		{
			string text = Bank.Member(r.Body, "Data");
			JObject head = PayKit.Obj(r.Body)["Head"] as JObject ?? new JObject(), d = PayKit.Obj(text);
			string method = PayKit.Str(head["method"]);
			if (!Bank.Sm2Verify(text, BankKeys.Get(PayKit.Str(head["appId"]), "public"), PayKit.Str(head["sign"])))
				return Reply.Json(new { Head = new { RspCd = "999999", RspDesc = "验签失败" }, Data = new { RspCd = "999999", RspDesc = "验签失败" } });
			string no = PayKit.Str(d["MrchOrdNo"]), state = PayKit.State(no);
			var data = new JObject { ["MrchOrdNo"] = no, ["RspCd"] = "000000", ["RspDesc"] = PayKit.Msg(state) };
			switch (method)
			{
				case "iabpQRCdPymtCdPay":
					data["RspCd"] = state == "paid" ? "000000" : state == "closed" ? "CLOSED" : "USERPAYING";
					break;
				case "iabpQRCdOrdQry":
					data["TxnSte"] = state == "paid" ? "SUCCESS" : state == "closed" ? "REVOKED" : "USERPAYING";
					break;
				default:	// iabpQRCdCancleOdr, iabpQRCdRefundApply (the order in MrchReFundNo), iabpQRCdRefundQry
					PayKit.Close(method == "iabpQRCdCancleOdr" ? no : PayKit.Str(d["MrchReFundNo"]));
					data["RspDesc"] = "交易成功";
					break;
			}
			return Reply.Json(new JObject { ["Head"] = new JObject { ["RspCd"] = "000000", ["RspDesc"] = "成功" }, ["Data"] = data });
		}
	}

	/// <summary>
	/// 重庆银行 (api.cqcbank.com/openapi/&lt;transaction id&gt;): body {channelSerialNo, appCode, signSn, timestamp, ..., signature,
	/// payload}, payload = SM4 of the business JSON; signature (SMx.cqbank) over the ordinal-sorted "k=urlencode(v)" of the HTTP
	/// Content-Type and charset, the body but signature and payload, and the business fields. Answers {code, payload: SM4 of
	/// {ResultCode, PayResult, TranStatus, ErrMsg}}: PayResult 0 paid, TranStatus USERPAYING, SUCCESS or REVOKED.
	/// </summary>
	public class BankSmCqyh : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("api.cqcbank.com"); }

		public Reply Answer(Request r)
		{
			JObject sh = PayKit.Obj(r.Body), n;
			string app = PayKit.Str(sh["appCode"]), sm4 = BankKeys.Get(app, "sm4");
			try { n = PayKit.Obj(Gm.Sm4Decrypt(PayKit.Str(sh["payload"]), sm4)); }
			catch (Exception) { return Reply.Json(new { code = "EOP0001", message = "报文解密失败", ErrMsg = "报文解密失败" }); }
			var xc = new SortedDictionary<string, string>(StringComparer.Ordinal);
			foreach (string h in new[] { "Content-Type", "charset" }.Where(r.Headers.ContainsKey)) xc[h] = r.Headers[h];
			foreach (var p in sh.Properties().Concat(n.Properties()).Where(p => p.Name != "signature" && p.Name != "payload")) xc[p.Name] = PayKit.Str(p.Value) ?? string.Empty;
			string text = string.Join("&", xc.Select(kv => kv.Key + "=" + Regex.Replace(HttpUtility.UrlEncode(kv.Value, System.Text.Encoding.UTF8), "%[0-9a-f]{2}", m => m.Value.ToUpper())));
			if (!Bank.Sm2Verify(text, BankKeys.Get(app, "public"), PayKit.Str(sh["signature"])))
				return Reply.Json(new { code = "EOP0002", message = "签名验证失败", ErrMsg = "签名验证失败" });
			string no = PayKit.Str(n["TradeNo"]), tran = PayKit.Str(n["_TransactionId"]) ?? string.Empty, state = PayKit.State(no);
			var o = new JObject { ["TradeNo"] = no, ["ResultCode"] = "0", ["ErrMsg"] = PayKit.Msg(state) };
			switch (tran.Substring(Math.Max(0, tran.Length - 5)))
			{
				case "11500":	// pay
					o["PayResult"] = state == "paid" ? "0" : "1";
					o["TranStatus"] = state == "paid" ? "SUCCESS" : state == "closed" ? "CLOSED" : "USERPAYING";
					break;
				case "11700":	// query
					o["TranStatus"] = state == "paid" ? "SUCCESS" : state == "closed" ? "REVOKED" : "USERPAYING";
					break;
				case "11800":	// refund
					PayKit.Close(no);
					o["TranStatus"] = "REFUND_SUCCESS";
					break;
				default:		// 11600 cancel, 11900 refund query
					if (tran.EndsWith("11600")) PayKit.Close(no);
					o["ErrMsg"] = "交易成功";
					break;
			}
			return Reply.Json(new { code = "000000", message = "成功", payload = Gm.Sm4Encrypt(o.ToString(Formatting.None), sm4) });
		}
	}

	/// <summary>
	/// 四川农信 (open.scrcu.com/open-gate/qrcodepay/OPC3215602020001000000{00 pay, 300 query, 1000 cancel}, posted by
	/// SMx.scrcu in SMx2.0.dll): {head: {appId, ..., signData}, body}, signData over the body text. Answers {errorCode, body:
	/// {respCode, respMsg, orderState}}: orderState 00 paid or done, 10 waiting, 09 cancelled, 13 failed (bad signature).
	/// </summary>
	public class BankSmScnx : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("open.scrcu.com"); }

		public Reply Answer(Request r)
		{
			string text = Bank.Member(r.Body, "body");
			JObject head = PayKit.Obj(r.Body)["head"] as JObject ?? new JObject(), b = PayKit.Obj(text);
			if (!Bank.Sm2Verify(text, BankKeys.Get(PayKit.Str(head["appId"]), "public"), PayKit.Str(head["signData"])))
				return Reply.Json(new { errorCode = "999999", errorMsg = "验签失败", body = new { respCode = "999999", respMsg = "验签失败", orderState = "13" } });
			string api = PayKit.Api(r);
			string no = PayKit.Str(b[api.EndsWith("00000000") ? "reqSsn" : "origReqSsn"]), state = PayKit.State(no);
			if (api.EndsWith("00001000"))
			{
				PayKit.Close(no);
				return Reply.Json(new { errorCode = "", body = new { respCode = "000000", respMsg = "撤销成功", orderState = "00", origReqSsn = no } });
			}
			return Reply.Json(new { errorCode = "", body = new { respCode = "000000", respMsg = PayKit.Msg(state), orderState = state == "paid" ? "00" : state == "closed" ? "09" : "10", reqSsn = no } });
		}
	}

	/// <summary>
	/// 赣州银行 / 杭州信雅达 (the gateway address configured in sys_token AgentID, /trade/qrcodePay): {sysId, mchntCd, deviceId,
	/// data, sign}, sign (SMx.xydrcu) over the sorted "k=v" of data with user id mchntCd; transType 1101 pay, 1104 query, 1105
	/// cancel (origTraceNo). Answers {respCode, err_msg, transInfo: {transStatus: 02 paid or done, 01 waiting, 04 cancelled}};
	/// respCode 01 for a bad signature.
	/// </summary>
	public class BankSmXyd : IHandler
	{
		public bool Match(Request r) { return r.Path == "/trade/qrcodePay"; }

		public Reply Answer(Request r)
		{
			JObject o = PayKit.Obj(r.Body), data = o["data"] as JObject ?? new JObject();
			string mchnt = PayKit.Str(o["mchntCd"]), type = PayKit.Str(data["transType"]);
			var fields = data.Properties().ToDictionary(p => p.Name, p => (object)PayKit.Str(p.Value));
			if (!Bank.Sm2Verify(Gm.SortedQuery(fields), BankKeys.Get(mchnt, "public"), PayKit.Str(o["sign"]), mchnt))
				return Reply.Json(new { respCode = "01", respMsg = "验签失败", err_msg = "验签失败" });
			string no = PayKit.Str(data[type == "1105" ? "origTraceNo" : "traceNo"]), state = PayKit.State(no);
			if (type == "1105") PayKit.Close(no);
			string status = type == "1105" || state == "paid" ? "02" : state == "closed" ? "04" : "01";
			return Reply.Json(new { respCode = "00", respMsg = "成功", err_msg = type == "1105" ? "撤销成功" : PayKit.Msg(state), transInfo = new { transStatus = status, traceNo = PayKit.Str(data["traceNo"]) } });
		}
	}

	/// <summary>
	/// 云南农信 (ebank.ynrcc.com/acqu/): {request: {service, merId, tradeNo, ...}}, header ynrcc-sign (SMxynrcc) over the body;
	/// the answer {response: {code, subCode, state: 1 paid or done, 0 waiting, 3 cancelled}} carries its own ynrcc-sign, made
	/// with the bank key the test gave (bank_private), which the provider checks with sys_token SecretKey.
	/// </summary>
	public class BankSmYnnx : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("ebank.ynrcc.com"); }

		public Reply Answer(Request r)
		{
			JObject rq = PayKit.Obj(r.Body)["request"] as JObject ?? new JObject();
			string mer = PayKit.Str(rq["merId"]), service = PayKit.Str(rq["service"]), sign;
			r.Headers.TryGetValue("ynrcc-sign", out sign);
			var rs = new JObject { ["code"] = "000000", ["msg"] = "成功", ["subCode"] = "000000", ["tradeNo"] = rq["tradeNo"] };
			if (!Bank.Sm2Verify(r.Body, BankKeys.Get(mer, "public"), sign))
			{
				rs["code"] = rs["subCode"] = "999999";
				rs["msg"] = rs["subMsg"] = "验签失败";
			}
			else if (service == "CloseOrder" || service == "RevokeOrder" || service == "RefundApply")
			{
				PayKit.Close(PayKit.Str(rq[service == "RefundApply" ? "tradeNo" : "originTradeNo"]));
				rs["state"] = "1";
				rs["subMsg"] = "交易成功";
			}
			else
			{
				string state = PayKit.State(PayKit.Str(rq["tradeNo"]));
				rs["state"] = state == "paid" ? "1" : state == "closed" ? "3" : "0";
				rs["subMsg"] = PayKit.Msg(state);
			}
			var reply = Reply.Json(new JObject { ["response"] = rs });
			string key = BankKeys.Get(mer, "bank_private");
			if (key != null) reply.Headers["ynrcc-sign"] = Gm.Sm2Sign(reply.Body, key);
			return reply;
		}
	}

	/// <summary>
	/// 天府支付 (tfpay.etest.tf.cn/tianfupay/...): JSON with partner and sign = md5(ordinal-sorted non-empty "k=v&amp;..." +
	/// key). Answers {code, ErrMsg, payload: {ResultCode, PayResult, TranStatus}}; a request without partner is refused.
	/// </summary>
	public class BankSmTfzf : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("tfpay.etest.tf.cn"); }

		public Reply Answer(Request r)
		{
			JObject o = PayKit.Obj(r.Body);
			string partner = PayKit.Str(o["partner"]), key = BankKeys.Get(partner, "md5");
			if (string.IsNullOrEmpty(partner)) return Reply.Json(new { code = "100001", message = "partner不能为空", ErrMsg = "partner不能为空" });
			if (key == null || PayKit.Md5(PayKit.Sorted(PayKit.Fields(o), "sign") + key) != PayKit.Str(o["sign"]))
				return Reply.Json(new { code = "100002", message = "签名错误", ErrMsg = "签名错误" });
			string no = PayKit.Str(o["out_trade_no"]), service = PayKit.Str(o["service"]), state = PayKit.State(no);
			if (service == "close_order" || service == "refund_service") PayKit.Close(no);
			var p = new JObject { ["ResultCode"] = "0", ["ErrMsg"] = PayKit.Msg(state) };
			if (service == "pay_service") p["PayResult"] = state == "paid" ? "0" : "1";
			if (service == "pay_service" || service == "query_order_service") p["TranStatus"] = state == "paid" ? "SUCCESS" : state == "closed" ? "REVOKED" : "USERPAYING";
			if (service == "refund_service") p["TranStatus"] = "REFUND_SUCCESS";
			return Reply.Json(new { code = "000000", payload = p });
		}
	}
}
