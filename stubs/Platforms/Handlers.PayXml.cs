// Stand-in for 赢商通 (api.ystpay.cn:8880/service/unitive.api), the XML payment gateway of Tiger's n_onlinepay_yst.
// Keys and order state as in Handlers.Pay.cs: the merchant's AppSecret is PayKit.Key.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Platforms
{
	/// <summary>
	/// Request &lt;request&gt;&lt;request_type/&gt;&lt;account/&gt;&lt;dsn/&gt;&lt;data/&gt;&lt;signature/&gt;&lt;/request&gt;: data =
	/// base64 AES-CBC (key = IV = AppSecret, zero padding) of &lt;data&gt;...&lt;/data&gt;, signature = MD5 upper(AppSecret + dsn +
	/// data). Reply &lt;response&gt;&lt;data&gt; base64 AES-CBC with the first 16 characters of dsn of
	/// &lt;data&gt;&lt;result&gt;Y|N&lt;/result&gt;&lt;status&gt;W|S|F&lt;/status&gt;...&lt;/data&gt;.
	/// </summary>
	public class PayXmlYst : IHandler
	{
		public bool Match(Request r) { return r.Path == "/service/unitive.api"; }

		public Reply Answer(Request r)
		{
			string dsn = Tag(r.Body, "dsn"), data = Tag(r.Body, "data"), type = Tag(r.Body, "request_type");
			string result = "Y", status, msg, order = null, fee = null;
			if (Tag(r.Body, "signature") != PayKit.Md5(PayKit.Key + dsn + data).ToUpper())
			{
				result = "N"; status = "F"; msg = "签名错误";
			}
			else
			{
				string plain = Encoding.UTF8.GetString(PayKit.Aes(false, Convert.FromBase64String(data), PayKit.Key, CipherMode.CBC, PaddingMode.Zeros)).TrimEnd('\0');
				order = type == "unitive_pay_request" || type == "unitive_refund_request" ? Tag(plain, "req_seq") : Tag(plain, "ori_seq");
				fee = Tag(plain, "total_fee") ?? Tag(plain, "refund_fee");
				if (type == "unitive_revoke_request" || type == "unitive_refund_request") PayKit.Close(order);
				string state = type == "unitive_revoke_request" || type == "unitive_refund_request" ? "paid" : PayKit.State(order);
				status = state == "paid" ? "S" : state == "closed" ? "F" : "W";
				msg = state == "paid" ? "交易成功" : state == "closed" ? "交易已撤销" : "等待用户付款";
			}
			string inner = "<?xml version=\"1.0\" encoding=\"utf-8\"?><data><result>" + result + "</result><status>" + status + "</status><req_seq>" + order
				+ "</req_seq><total_fee>" + fee + "</total_fee><msg>" + msg + "</msg><retmsg>" + msg + "</retmsg></data>";
			string enc = Convert.ToBase64String(PayKit.Aes(true, Encoding.UTF8.GetBytes(inner), (dsn ?? string.Empty).PadRight(16).Substring(0, 16), CipherMode.CBC, PaddingMode.Zeros));
			return Reply.Text("<response><request_type>" + type + "</request_type><data>" + enc + "</data></response>", "text/xml; charset=utf-8");
		}

		static string Tag(string xml, string name)
		{
			var m = Regex.Match(xml ?? string.Empty, "<" + name + ">(.*?)</" + name + ">", RegexOptions.Singleline);
			return m.Success ? m.Groups[1].Value : null;
		}
	}
}
