/*
 * Sends one outbound HTTP request through HttpWebRequest and returns the reply as text. The short
 * overload forwards to the full one, which builds the URL, serializes the body, may redirect the
 * target from an environment variable, applies headers through the private headers enumerator,
 * writes the body and reads the reply, even when the status is an error. urlencode is the shared
 * encoder that URL builders elsewhere use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// 对外 HTTP 调用的唯一出口（支付网关、电商与合作平台、WMS、价签服务器等）。
	/// <para>
	/// 替身设置：环境变量 <c>TIGER_HTTP_STANDIN</c>（如 <c>http://127.0.0.1:18080</c>）。设置后，每个外发请求的
	/// scheme://host[:port] 都换成该地址，路径和查询串不变，原主机名放在请求头 <c>X-Original-Host</c> 中；
	/// 方法、其它请求头、编码和主体照原样发送。未设置时请求发往 URL 所写的主机。
	/// </para>
	/// </summary>
	public static class n_httpobject
	{
		/// <summary>替身地址所在的环境变量名</summary>
		public const string StandInSetting = "TIGER_HTTP_STANDIN";

		/// <summary>
		/// 发送请求并返回应答文本。
		/// </summary>
		/// <param name="url">地址</param>
		/// <param name="method">GET/POST/PUT/DELETE…</param>
		/// <param name="param">查询串，附加在 url 之后</param>
		/// <param name="body">主体：字符串原样发送，其它对象转为 JSON</param>
		/// <param name="header">请求头：xdic，或 "k=v&amp;k2=v2" 形式的字符串</param>
		/// <param name="contentType">主体类型，默认 application/x-www-form-urlencoded</param>
		/// <param name="protocol">SecurityProtocolType 值（如 3072 = TLS 1.2）；其它值不改变默认设置</param>
		/// <param name="encoding">主体与应答的编码，默认 UTF-8</param>
		/// <param name="cer">客户端证书</param>
		public static string GetWebMethodResult(string url, string method, string param = null, object body = null, object header = null, string contentType = null, int protocol = 0, Encoding encoding = null, X509Certificate cer = null)
		{
			string ls_value;
			return GetWebMethodResult(url, method, param, body, header, contentType, protocol, encoding, cer, null, out ls_value);
		}

		/// <summary>
		/// 同上，并通过 responseValue 返回名为 responseHeader 的应答头。
		/// </summary>
		public static string GetWebMethodResult(string url, string method, string param, object body, object header, string contentType, int protocol, Encoding encoding, X509Certificate cer, string responseHeader, out string responseValue)
		{
			string ls_url = url;
			string ls_body = null;
			string ls_host = string.Empty;
			string ls_standin = Environment.GetEnvironmentVariable(StandInSetting);
			HttpWebRequest req;
			HttpWebResponse rsp;

			responseValue = string.Empty;
			if (encoding == null) encoding = Encoding.UTF8;
			if (string.IsNullOrEmpty(method)) method = "GET";
			if (!string.IsNullOrEmpty(param)) ls_url += (ls_url.IndexOf('?') >= 0 ? "&" : "?") + param;
			if (body is string) ls_body = body as string;
			else if (body != null) ls_body = xjson.to_string(body);

			if (!string.IsNullOrEmpty(ls_standin))
			{
				Uri uri = new Uri(ls_url);
				ls_host = uri.Authority;
				ls_url = ls_standin.TrimEnd('/') + uri.PathAndQuery;
			}
			// The mask accepts only combinations of the Ssl3, Tls, Tls11, Tls12 and Tls13 flag
			// values, so 3072|768 = 3840 passes and any other value, including 0, leaves the
			// setting alone. The assignment is process-wide and stays in force for later requests.
			if (protocol != 0 && (protocol & ~(48 | 192 | 768 | 3072 | 12288)) == 0)
				ServicePointManager.SecurityProtocol = (SecurityProtocolType)protocol;

			req = (HttpWebRequest)WebRequest.Create(ls_url);
			req.Method = method.ToUpper();
			if (ls_host != string.Empty) req.Headers["X-Original-Host"] = ls_host;
			if (cer != null) req.ClientCertificates.Add(cer);
			foreach (KeyValuePair<string, string> kv in headers(header))
			{
				// Accept, User-Agent and Referer are restricted headers on HttpWebRequest and must
				// be set through properties. A Content-Type header only fills contentType when the
				// caller passed none, so the argument wins.
				switch (kv.Key.ToLower())
				{
					case "content-type":
						if (string.IsNullOrEmpty(contentType)) contentType = kv.Value;
						break;
					case "accept":
						req.Accept = kv.Value;
						break;
					case "user-agent":
						req.UserAgent = kv.Value;
						break;
					case "referer":
						req.Referer = kv.Value;
						break;
					default:
						req.Headers[kv.Key] = kv.Value;
						break;
				}
			}
			// A body given with GET is silently dropped. ContentLength must be set before
			// GetRequestStream opens the stream.
			if (ls_body != null && req.Method != "GET")
			{
				byte[] buf = encoding.GetBytes(ls_body);
				req.ContentType = string.IsNullOrEmpty(contentType) ? "application/x-www-form-urlencoded" : contentType;
				req.ContentLength = buf.Length;
				using (Stream rs = req.GetRequestStream())
				{
					rs.Write(buf, 0, buf.Length);
				}
			}
			else if (!string.IsNullOrEmpty(contentType))
			{
				req.ContentType = contentType;
			}

			try
			{
				rsp = (HttpWebResponse)req.GetResponse();
			}
			catch (WebException e)
			{
				//非2xx的应答也带有平台的错误说明，照样返回
				if (e.Response == null) throw;
				// Reaching here means the server sent a status response. Failures that arrive with
				// no response at all, such as a timeout or a refused connection, were rethrown
				// above.
				rsp = (HttpWebResponse)e.Response;
			}
			using (rsp)
			{
				if (!string.IsNullOrEmpty(responseHeader)) responseValue = rsp.Headers[responseHeader] ?? string.Empty;
				// The reply is decoded with the caller's encoding, not with the charset the server
				// declares.
				using (StreamReader sr = new StreamReader(rsp.GetResponseStream(), encoding))
				{
					return sr.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// URL 编码（UTF-8）
		/// </summary>
		public static string urlencode(string value)
		{
			return System.Web.HttpUtility.UrlEncode(value ?? string.Empty, Encoding.UTF8);
		}

		/// <summary>
		/// Turns header into pairs. An xdic yields each non-null value through ToString. The string
		/// "a=1&amp;b=x=y" yields a→1 and b→x=y; items without "=" or starting with "=" are
		/// skipped, and values are not URL-decoded. Any other type, including null, yields nothing.
		/// </summary>
		static IEnumerable<KeyValuePair<string, string>> headers(object header)
		{
			if (header is xdic)
			{
				foreach (KeyValuePair<string, object> kv in header as xdic)
				{
					if (kv.Value != null) yield return new KeyValuePair<string, string>(kv.Key, kv.Value.ToString());
				}
			}
			else if (header is string)
			{
				foreach (string item in (header as string).Split('&'))
				{
					int i = item.IndexOf('=');
					if (i > 0) yield return new KeyValuePair<string, string>(item.Substring(0, i), item.Substring(i + 1));
				}
			}
		}
	}
}
