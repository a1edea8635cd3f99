// Stand-in for the outside platforms Tiger calls (payment gateways, e-shops, WMS, price-tag servers, parking
// systems, the vendor's cloud): one small HTTP server on loopback. Tiger reaches it through n_httpobject's
// TIGER_HTTP_STANDIN setting (the original host comes in the header X-Original-Host) or through a URL setting
// pointed at 127.0.0.1.
//
//   mono Platforms.exe [port]          default port 18080
//
// Every request is recorded (method, path, query, headers, body) and can be read back:
//   GET  /__standin/requests           all recorded requests as a JSON array, oldest first
//   POST /__standin/reset              forgets the requests, the paid orders and what was put in
//   POST /__standin/paid?order=<no>    marks an order paid: only a test's own call does this
//   POST /__standin/put?kind=<kind>    puts in rows (a JSON object or array) a platform holds: orders, sales, points,
//                                      stock checks, card balances (each handler names its kinds)
// Any other request is answered by the first handler (files Handlers.*.cs) whose Match takes it; the answer is built
// from the request, in the shape the caller's own parsing code reads. A payment or a query answers unpaid unless the
// order was marked paid; a cancel or refund answers done; a pull answers only rows put in, within the window it asks.
// A licence or sign-in server always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platforms
{
	/// <summary>One request as the stand-in received it.</summary>
	public class Request
	{
		public string Method;
		public string Host;		// X-Original-Host, else the Host header
		public string Path;
		public string Query;
		public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public string Body;
		[JsonIgnore] public byte[] RawBody;

		/// <summary>A field from the query string or from a form, JSON or XML body; null when absent.</summary>
		public string Field(string name) { return StandIn.Field(this, name); }
	}

	/// <summary>An answer: status, content type and body text.</summary>
	public class Reply
	{
		public int Status = 200;
		public string ContentType = "application/json; charset=utf-8";
		public string Body = string.Empty;
		public Dictionary<string, string> Headers = new Dictionary<string, string>();	// extra response headers

		public static Reply Json(object o) { return new Reply { Body = JsonConvert.SerializeObject(o) }; }
		public static Reply Text(string s, string contentType = "text/plain; charset=utf-8") { return new Reply { Body = s, ContentType = contentType }; }
	}

	/// <summary>A platform's answers: Match picks its requests, Answer builds the reply from one.</summary>
	public interface IHandler
	{
		bool Match(Request r);
		Reply Answer(Request r);
	}

	public static class StandIn
	{
		static readonly List<Request> __requests = new List<Request>();
		static readonly HashSet<string> __paid = new HashSet<string>();
		static readonly List<KeyValuePair<string, JObject>> __put = new List<KeyValuePair<string, JObject>>();

		/// <summary>The rows put in under kind; with a field, those whose time there lies in the window [start, end) (an empty end is open).</summary>
		public static List<JObject> Put(string kind, string field = null, string start = null, string end = null)
		{
			DateTime t, s, e;
			bool from = DateTime.TryParse(start, out s), to = DateTime.TryParse(end, out e);
			lock (__put)
				return __put.Where(p => p.Key == kind).Select(p => p.Value).Where(o => field == null
					|| DateTime.TryParse((string)o[field], out t) && (!from || t >= s) && (!to || t < e)).ToList();
		}

		/// <summary>Whether a test has marked this order paid.</summary>
		public static bool IsPaid(string order)
		{
			lock (__paid) return !string.IsNullOrEmpty(order) && __paid.Contains(order);
		}

		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 18080;
			var handlers = typeof(StandIn).Assembly.GetTypes()
				.Where(t => typeof(IHandler).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract)
				.OrderBy(t => t.Name, StringComparer.Ordinal)
				.Select(t => (IHandler)Activator.CreateInstance(t)).ToList();
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("platform stand-in on 127.0.0.1:" + port + ", " + handlers.Count + " handlers");
			while (true)
			{
				var ctx = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ => Serve(ctx, handlers));
			}
		}

		static void Serve(HttpListenerContext ctx, List<IHandler> handlers)
		{
			Reply reply;
			try
			{
				var r = Read(ctx.Request);
				if (r.Path.StartsWith("/__standin/"))
					reply = Control(r);
				else
				{
					lock (__requests) __requests.Add(r);
					var h = handlers.FirstOrDefault(x => x.Match(r));
					reply = h == null ? new Reply { Status = 404, Body = "{\"code\":\"404\",\"msg\":\"no such platform call\"}" } : h.Answer(r);
				}
			}
			catch (Exception ex)
			{
				reply = new Reply { Status = 500, Body = JsonConvert.SerializeObject(new { code = "500", msg = ex.Message }) };
			}
			try
			{
				var bytes = Encoding.UTF8.GetBytes(reply.Body ?? string.Empty);
				ctx.Response.StatusCode = reply.Status;
				ctx.Response.ContentType = reply.ContentType;
				foreach (var h in reply.Headers) ctx.Response.Headers[h.Key] = h.Value;
				ctx.Response.ContentLength64 = bytes.Length;
				ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
				ctx.Response.Close();
			}
			catch (Exception ex)
			{
				Console.WriteLine("reply not sent: " + ex.Message);	// the client went away, or the listener answered already
			}
		}

		static Request Read(HttpListenerRequest q)
		{
			var r = new Request { Method = q.HttpMethod, Path = q.Url.AbsolutePath, Query = q.Url.Query.TrimStart('?') };
			foreach (string k in q.Headers.AllKeys) r.Headers[k] = q.Headers[k];
			using (var ms = new MemoryStream())
			{
				q.InputStream.CopyTo(ms);
				r.RawBody = ms.ToArray();
			}
			var enc = q.ContentEncoding ?? Encoding.UTF8;
			r.Body = enc.GetString(r.RawBody);
			string host;
			r.Host = r.Headers.TryGetValue("X-Original-Host", out host) ? host : q.Url.Host;
			return r;
		}

		static Reply Control(Request r)
		{
			switch (r.Path)
			{
				case "/__standin/requests":
					lock (__requests) return Reply.Json(__requests);
				case "/__standin/reset":
					lock (__requests) __requests.Clear();
					lock (__paid) __paid.Clear();
					lock (__put) __put.Clear();
					return Reply.Json(new { ok = true });
				case "/__standin/paid":
					lock (__paid) __paid.Add(HttpUtility.ParseQueryString(r.Query)["order"]);
					return Reply.Json(new { ok = true });
				case "/__standin/put":
					var put = JToken.ReadFrom(new JsonTextReader(new StringReader(r.Body)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal });
					lock (__put) __put.AddRange((put as JArray ?? new JArray(put)).Select(o => new KeyValuePair<string, JObject>(HttpUtility.ParseQueryString(r.Query)["kind"], (JObject)o)));
					return Reply.Json(new { ok = true });
			}
			return new Reply { Status = 404 };
		}

		/// <summary>A field from the query string, a form body, a flat JSON body or a flat XML body.</summary>
		public static string Field(Request r, string name)
		{
			var v = HttpUtility.ParseQueryString(r.Query)[name];
			if (v != null) return v;
			var body = (r.Body ?? string.Empty).Trim();
			if (body.StartsWith("{"))
			{
				var jo = Newtonsoft.Json.Linq.JObject.Parse(body);
				var t = jo.Properties().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
				return t == null ? null : (t.Value.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)t.Value : t.Value.ToString(Formatting.None));
			}
			if (body.StartsWith("<"))
			{
				var m = System.Text.RegularExpressions.Regex.Match(body, "<" + name + @">(?:<!\[CDATA\[)?(.*?)(?:\]\]>)?</" + name + ">", System.Text.RegularExpressions.RegexOptions.Singleline);
				return m.Success ? m.Groups[1].Value : null;
			}
			return HttpUtility.ParseQueryString(body)[name];
		}
	}
}
