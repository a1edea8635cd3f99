// Stand-in for the bank gateways Tiger's n_onlinepay providers call: the RSA /
// certificate banks 农行 (abc), 河南农信 (hnnx), 北京亚大 (bjyd), 陕西邮政 (sxyz), 建行 (ccb, ccbv2) in this file, and the
// banks signing with SM2/SM3/SM4 through the vendor's SMx*.dll (成都农商, 重庆银行, 四川农信, 赣州银行/信雅达, 云南农信, 天府支付)
// in Handlers.BankSm.cs. Each handler reads the request in the bank's format, checks its signature with the keys the test
// gave for that merchant, and answers in the shape the provider's own parsing code reads.
//
// Keys. A bank holds its merchants' keys; a test gives them before it pays (several names in one call, again to replace):
//   POST /__bank/keys    form: id=<merchant or app id>&public=...&private=...&md5=...&password=...&sm4=...&bank_private=...
//   RSA keys are base64 DER (public: X.509 SubjectPublicKeyInfo, private: PKCS#8), PEM lines allowed; SM2 keys are hex
//   (public "04"+X+Y, private d); the SM4 key is 32 hex (the key formats of the SMx stand-in, stubs/SMx/Gm.cs).
//   id and names per bank:
//     abc   MerchantID (sys_token PartnerID)  public: the merchant certificate's key (SHA1withRSA over Message)
//     hnnx  appCode (AgentID)                 public: the key of the merchant's PFX (SHA256withRSA, hex)
//     bjyd  MerId (PartnerID)                 public: the half of sys_token private_key (SHA256withRSA, base64)
//     sxyz  mchtNo (PartnerID)                private + password (LogPass): getMchKey hands out the public half, the
//                                             requests come RSA-encrypted with it
//     ccb   MERCHANTID (PartnerID)            public: the same text as sys_token PUBLIC_KEY (DES key), md5: SecretKey
//     cdns  appId (AppID)   public            scnx  appId (AppID)   public (of sys_token openid)
//     cqyh  appCode (appid) public, sm4 (sys_token private_key)
//     xyd   mchntCd (PartnerID) public        ynnx  merId (PartnerID)  public, bank_private (its public half is SecretKey)
//     tfzf  partner                           md5
//   A request whose signature does not verify with these keys (or with none given) gets the bank's signature refusal.
//   建行V2 (ccbv2) signs with the bank's native SDK, which cannot be had: its requests are always refused.
//
// Order state (PayKit, Handlers.Pay.cs): a payment or a query answers waiting unless the test marked the order paid
// (POST /__standin/paid?order=<the order number the provider sends>); a cancel or a refund answers done and closes the
// order, and a later query answers closed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Platforms
{
	/// <summary>The keys the banks hold for their merchants, as a test gives them (POST /__bank/keys).</summary>
	public class BankKeys : IHandler
	{
		static readonly Dictionary<string, Dictionary<string, string>> __keys = new Dictionary<string, Dictionary<string, string>>();

		public bool Match(Request r) { return r.Path == "/__bank/keys"; }

		public Reply Answer(Request r)
		{
			var f = HttpUtility.ParseQueryString(r.Body ?? string.Empty);
			string id = f["id"] ?? string.Empty;
			lock (__keys)
			{
				Dictionary<string, string> d;
				if (!__keys.TryGetValue(id, out d)) __keys[id] = d = new Dictionary<string, string>();
				foreach (string k in f.AllKeys.Where(k => k != null && k != "id")) d[k] = f[k];
			}
			return Reply.Json(new { ok = true });
		}

		/// <summary>A key of a merchant, null when the test gave none.</summary>
		public static string Get(string id, string name)
		{
			Dictionary<string, string> d;
			string v = null;
			lock (__keys) if (id != null && __keys.TryGetValue(id, out d)) d.TryGetValue(name, out v);
			return v;
		}

		public static string[] Ids() { lock (__keys) return __keys.Keys.ToArray(); }
	}

	/// <summary>RSA and SM helpers of the bank handlers (RSA on BouncyCastle, SM2/SM4 on the SMx stand-in's Gm).</summary>
	public static class Bank
	{
		static byte[] Der(string key) { return Convert.FromBase64String(Regex.Replace(key ?? string.Empty, "-----[^-]+-----|\\s", string.Empty)); }

		public static bool RsaVerify(string algorithm, string text, byte[] sign, string publicKey)
		{
			try
			{
				ISigner s = SignerUtilities.GetSigner(algorithm);
				s.Init(false, PublicKeyFactory.CreateKey(Der(publicKey)));
				byte[] data = Encoding.UTF8.GetBytes(text);
				s.BlockUpdate(data, 0, data.Length);
				return s.VerifySignature(sign);
			}
			catch (Exception) { return false; }
		}

		/// <summary>RSA PKCS#1 v1.5 decryption of base64 blocks (one per key size), as the providers encrypt; null when it fails.</summary>
		public static string RsaDecrypt(string blocks, string privateKey)
		{
			try
			{
				var key = (RsaKeyParameters)PrivateKeyFactory.CreateKey(Der(privateKey));
				var rsa = new Pkcs1Encoding(new RsaEngine());
				rsa.Init(false, key);
				int size = (key.Modulus.BitLength / 8 + 2) / 3 * 4;
				var data = new List<byte>();
				for (int i = 0; i < blocks.Length; i += size)
				{
					byte[] b = Convert.FromBase64String(blocks.Substring(i, size));
					data.AddRange(rsa.ProcessBlock(b, 0, b.Length));
				}
				return Encoding.UTF8.GetString(data.ToArray());
			}
			catch (Exception) { return null; }
		}

		/// <summary>The public half of a PKCS#8 RSA key, as PEM.</summary>
		public static string RsaPublicPem(string privateKey)
		{
			var k = (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(Der(privateKey));
			byte[] der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(new RsaKeyParameters(false, k.Modulus, k.PublicExponent)).GetDerEncoded();
			return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der) + "\n-----END PUBLIC KEY-----";
		}

		public static byte[] FromHex(string hex)
		{
			try { return Enumerable.Range(0, (hex ?? string.Empty).Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray(); }
			catch (FormatException) { return new byte[0]; }
		}

		public static bool Sm2Verify(string text, string publicKey, string sign, string userId = null)
		{
			try { return publicKey != null && SMx.Gm.Sm2Verify(text, publicKey, sign, userId); }
			catch (Exception) { return false; }
		}

		/// <summary>The JSON value of a member of a body {"a":{...},"b":<value>}, exactly as sent (the signed text).</summary>
		public static string Member(string body, string name)
		{
			int i = body.IndexOf(",\"" + name + "\":");
			return i < 0 ? "{}" : body.Substring(i + name.Length + 4, body.TrimEnd().Length - i - name.Length - 5);
		}
	}

	/// <summary>
	/// 农行 (pay.abchina.com/ebus/trustpay/ReceiveMerchantTrxReqServlet): {Message, Signature-Algorithm, Signature}, SHA1withRSA
	/// over the Message text. Answers MSG.Message with ReturnCode and TrxResponse.Order, the order as base64 JSON with its
	/// Status (01 waiting, 03 paid, 05 cancelled); a bad signature gets ReturnCode 2307.
	/// </summary>
	public class BankAbc : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("pay.abchina.com"); }

		public Reply Answer(Request r)
		{
			string body = r.Body.Trim();
			int end = body.LastIndexOf(",\"Signature-Algorithm\":");
			string text = end < 11 ? "{}" : body.Substring(11, end - 11);
			JObject m = PayKit.Obj(text), rq = m["TrxRequest"] as JObject ?? new JObject();
			string merchant = PayKit.Str(m.SelectToken("Merchant.MerchantID"));
			var msg = new JObject { ["Version"] = m["Version"], ["Format"] = m["Format"], ["Merchant"] = m["Merchant"] };
			byte[] sign;
			try { sign = Convert.FromBase64String(PayKit.Str(PayKit.Obj(body)["Signature"]) ?? string.Empty); } catch (FormatException) { sign = new byte[0]; }
			if (!Bank.RsaVerify("SHA1withRSA", text, sign, BankKeys.Get(merchant, "public")))
			{
				msg["ReturnCode"] = "2307";
				msg["ErrorMessage"] = "验证签名失败";
			}
			else
			{
				// a payment nests the order under Order, a query spreads its fields into TrxRequest
				JObject order = rq["Order"] as JObject ?? rq;
				string no = PayKit.Str(order["OrderNo"]), state = PayKit.State(no);
				var o = new JObject { ["OrderNo"] = no, ["OrderAmount"] = order["OrderAmount"], ["Status"] = state == "paid" ? "03" : state == "closed" ? "05" : "01" };
				msg["ReturnCode"] = "0000";
				msg["ErrorMessage"] = "交易成功";
				msg["TrxResponse"] = new JObject { ["ReturnCode"] = "0000", ["ErrorMessage"] = PayKit.Msg(state), ["Order"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ToString(Formatting.None))) };
			}
			return Reply.Json(new JObject { ["MSG"] = new JObject { ["Message"] = msg } });
		}
	}

	/// <summary>
	/// 河南农信 (open.hnnx.com:8019/SericeCenter): form payload=&lt;body JSON&gt;&amp;signature=&lt;hex&gt;, the head in HTTP headers
	/// (transCode names the call); SHA256withRSA over the ordinal-sorted "k=urlencode(v)" of head and body. Answers
	/// {code, respMsg, payload: JSON text with TransStatus (0 paid, 5 waiting, 2 cancelled)}.
	/// </summary>
	public class BankHnnx : IHandler
	{
		static readonly string[] Head = { "appCode", "version", "sequenceId", "timestamp", "charset", "algorithm", "deviceId", "channelId", "branchId" };

		public bool Match(Request r) { return r.Host.StartsWith("open.hnnx.com"); }

		public Reply Answer(Request r)
		{
			var form = HttpUtility.ParseQueryString(r.Body ?? string.Empty);
			JObject p = PayKit.Obj(form["payload"]);
			var items = new SortedDictionary<string, string>(StringComparer.Ordinal);
			foreach (string h in Head.Where(r.Headers.ContainsKey)) items[h] = r.Headers[h];
			foreach (var kv in p.Properties().Where(x => x.Value.Type != JTokenType.Null)) items[kv.Name] = PayKit.Str(kv.Value);
			string text = string.Join("&", items.Select(kv => kv.Key + "=" + Regex.Replace(HttpUtility.UrlEncode(kv.Value, Encoding.UTF8), "%[0-9a-f]{2}", m => m.Value.ToUpper())));
			string trans, app;
			r.Headers.TryGetValue("transCode", out trans);
			r.Headers.TryGetValue("appCode", out app);
			if (!Bank.RsaVerify("SHA256withRSA", text, Bank.FromHex(form["signature"]), BankKeys.Get(app, "public")))
				return Reply.Json(new { code = "PAY1001", message = "验签失败", respMsg = "验签失败" });
			string no = PayKit.Str(p["MerSeqNbr"]), state = PayKit.State(no);
			switch ((trans ?? string.Empty).Substring((trans ?? string.Empty).LastIndexOf('.') + 1))
			{
				case "coretoall":
				case "qryQrOrderStatus":
					break;
				case "returntrans":
					PayKit.Close(no);
					state = "paid";
					break;
				default:
					return Reply.Json(new { code = "PAY1002", message = "交易码不存在", respMsg = "交易码不存在" });
			}
			string payload = new JObject { ["MerSeqNbr"] = no, ["TransStatus"] = state == "paid" ? "0" : state == "closed" ? "2" : "5" }.ToString(Formatting.None);
			return Reply.Json(new { code = "000000", message = "成功", respMsg = PayKit.Msg(state), payload });
		}
	}

	/// <summary>
	/// 北京亚大 (www.yadapayment.com:10001/merfpay): JSON in GBK, Sign = SHA256withRSA over "MerId|TermId|PayLs|TraceNo",
	/// TranId 201006 query (OldPayLs), 201004 cancel (OldOrderNo), 201005 refund, others a payment (PayLs). Answers RespCode
	/// (a query OldRespCode): 000000 paid or done, USERPAYING waiting, SP0010 cancelled; 1000 for a bad signature.
	/// </summary>
	public class BankBjyd : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("www.yadapayment.com"); }

		public Reply Answer(Request r)
		{
			JObject p = PayKit.Obj(Encoding.GetEncoding("GBK").GetString(r.RawBody));
			string mer = PayKit.Str(p["MerId"]), tran = PayKit.Str(p["TranId"]), code;
			string text = string.Join("|", new[] { "MerId", "TermId", "PayLs", "TraceNo" }.Select(k => PayKit.Str(p[k]) ?? string.Empty));
			var a = new JObject { ["MerId"] = mer, ["TranId"] = tran, ["PayLs"] = p["PayLs"] };
			byte[] sign;
			try { sign = Convert.FromBase64String(PayKit.Str(p["sign"]) ?? string.Empty); } catch (FormatException) { sign = new byte[0]; }
			if (!Bank.RsaVerify("SHA256withRSA", text, sign, BankKeys.Get(mer, "public")))
			{
				a["RespCode"] = "1000";
				a["ErrorMsg"] = "签名验证失败";
			}
			else if (tran == "201004" || tran == "201005")
			{
				PayKit.Close(PayKit.Str(p[tran == "201004" ? "OldOrderNo" : "PayLs"]));
				a["RespCode"] = "000000";
				a["ErrorMsg"] = "交易成功";
			}
			else
			{
				string state = PayKit.State(PayKit.Str(p[tran == "201006" || tran == "201007" ? "OldPayLs" : "PayLs"]));
				code = state == "paid" ? "000000" : state == "closed" ? "SP0010" : "USERPAYING";
				a["RespCode"] = tran == "201006" ? "000000" : code;
				a["OldRespCode"] = code;
				a["ErrorMsg"] = PayKit.Msg(state);
			}
			// the provider reads the answer as GBK: non-ASCII goes escaped
			return new Reply { Body = JsonConvert.SerializeObject(a, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii }) };
		}
	}

	/// <summary>
	/// 陕西邮政 / 498科技 (payapi.498.net): getMchKey (form json={a,e,p,sn}) hands the merchant its RSA public key when the
	/// password is right; the other calls post "s=" + RSA-encrypted JSON + mchtNo, a = payScan (order oo), payChk, tuikuan
	/// (order o). Answers {f, m}: f 1 paid or done, 2 waiting, 0 failed or cancelled.
	/// </summary>
	public class BankSxyz : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("payapi.498.net"); }

		public Reply Answer(Request r)
		{
			string body = r.Body ?? string.Empty;
			if (body.StartsWith("json="))
			{
				JObject j = PayKit.Obj(HttpUtility.ParseQueryString(body)["json"]);
				string e = PayKit.Str(j["e"]), key = BankKeys.Get(e, "private");
				if (key == null || BankKeys.Get(e, "password") != PayKit.Str(j["p"]))
					return Reply.Json(new { f = "0", m = "商户号或密码错误" });
				return Reply.Json(new { f = "1", m = "成功", d = new { k = Bank.RsaPublicPem(key) } });
			}
			string s = body.StartsWith("s=") ? body.Substring(2) : body;
			string id = BankKeys.Ids().Where(k => k != string.Empty && s.EndsWith(k) && BankKeys.Get(k, "private") != null).OrderByDescending(k => k.Length).FirstOrDefault();
			string json = id == null ? null : Bank.RsaDecrypt(s.Substring(0, s.Length - id.Length), BankKeys.Get(id, "private"));
			if (json == null) return Reply.Json(new { f = "0", m = "报文解密失败" });
			JObject jb = PayKit.Obj(json);
			string a = PayKit.Str(jb["a"]), no = PayKit.Str(jb[a == "payScan" ? "oo" : "o"]), state = PayKit.State(no);
			if (a == "tuikuan")
			{
				PayKit.Close(no);
				return Reply.Json(new { f = "1", m = "退款成功", d = new { o = no } });
			}
			return Reply.Json(new { f = state == "paid" ? "1" : state == "closed" ? "0" : "2", m = PayKit.Msg(state), d = new { o = no } });
		}
	}

	/// <summary>
	/// 建行 (ibsbjstar.ccb.com.cn/CCBIS/B2CMainPlat_00_BEPAY): form with ccbParam = base64 (',' for '+') of DES-ECB (key: 8
	/// characters of the merchant public key's last 30) over UTF-16BE "k=v&amp;...&amp;SIGN=md5(k=v&amp;... + MD5 key)"; TXCODE
	/// PAY100 pay, PAY102 query, PAY103 cancel. Answers {RESULT: Y paid or done, U/Q waiting, N failed, ERRMSG}.
	/// </summary>
	public class BankCcb : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("ibsbjstar.ccb.com.cn"); }

		public Reply Answer(Request r)
		{
			var f = HttpUtility.ParseQueryString(r.Body ?? string.Empty);
			string mer = f["MERCHANTID"], pub = BankKeys.Get(mer, "public") ?? string.Empty, md5 = BankKeys.Get(mer, "md5"), text = null;
			try
			{
				byte[] c = Convert.FromBase64String(HttpUtility.UrlDecode(f["ccbParam"] ?? string.Empty).Replace(",", "+"));
				string k = pub.Length >= 30 ? pub.Substring(pub.Length - 30) : pub;
				byte[] key = Encoding.GetEncoding("ISO-8859-1").GetBytes(k.Length > 8 ? k.Substring(0, 8) : k);
				using (var des = new DESCryptoServiceProvider { Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
					text = Encoding.BigEndianUnicode.GetString(des.CreateDecryptor(key, key).TransformFinalBlock(c, 0, c.Length));
			}
			catch (Exception) { }
			int i = text == null ? -1 : text.LastIndexOf("&SIGN=");
			if (i < 0 || md5 == null || PayKit.Md5(text.Substring(0, i) + md5) != text.Substring(i + 6).ToLower())
				return Reply.Json(new { RESULT = "N", ERRMSG = "验签失败", TXCODE = f["TXCODE"] });
			string no = f["ORDERID"], state = PayKit.State(no);
			if (f["TXCODE"] == "PAY103")
			{
				PayKit.Close(no);
				return Reply.Json(new { RESULT = "Y", ERRMSG = "订单已撤销", ORDERID = no, TXCODE = f["TXCODE"] });
			}
			string result = state == "paid" ? "Y" : state == "closed" ? "N" : f["TXCODE"] == "PAY100" ? "U" : "Q";
			return Reply.Json(new { RESULT = result, ERRMSG = PayKit.Msg(state), ORDERID = no, AMOUNT = f["AMOUNT"], TXCODE = f["TXCODE"] });
		}
	}

	/// <summary>
	/// 建行 V2 (smartpos.ccb.com/mis/misapi): data and sign come from the bank's native SDK (CCBMisSdk), which cannot be had
	/// (its stand-in refuses every call, so they arrive empty): every request, key ceremony included, is refused, retCode 01.
	/// </summary>
	public class BankCcbV2 : IHandler
	{
		public bool Match(Request r) { return r.Host.StartsWith("smartpos.ccb.com"); }

		public Reply Answer(Request r)
		{
			JObject o = PayKit.Obj(r.Body);
			string sign = PayKit.Str(o["sign"]);
			return Reply.Json(new { retCode = "01", retErrMsg = string.IsNullOrEmpty(sign) ? "报文签名为空" : "报文签名验证失败", txnCode = o["txnCode"], mchtNo = o["mchtNo"], termNo = o["termNo"] });
		}
	}
}
