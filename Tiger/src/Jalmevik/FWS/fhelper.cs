/*
 * HTTP helpers: status phrases for a fixed set of codes, query-string parsing into a
 * NameValueCollection, URL encoding and form-body building, and log lines prefixed with the client
 * endpoint.
 */
using System;
using System.Net;
using System.Collections.Specialized;
using System.Text;
using System.Web;
namespace Jalmevik.FWS
{
    static class fhelper
    {
        /// <summary>
        /// Only 200, 400, 403, 404, 405 and 500 are known; any other code throws ArgumentException.
        /// </summary>
        public static string getStatusDescription(int code)
        {
            switch (code)
            {
                case 200:
                    return "OK";
                case 400:
                    return "Bad Request";
                case 403:
                    return "Forbidden";
                case 404:
                    return "Not Found";
                case 405:
                    return "Method Not Allowed";
                case 500:
                    return "Internal Server Error";
                default:
                    throw new ArgumentException();
            }
        }

        public static void parseQueryString(NameValueCollection nvc, string query)
        {
            parseQueryString(nvc, query, Encoding.UTF8);
        }

        public static void parseQueryString(
            NameValueCollection nvc,
            string query,
            Encoding encoding)
        {
            if (nvc == null) throw new ArgumentNullException("nvc");
            if (query == null) throw new ArgumentNullException("query");
            if (encoding == null) throw new ArgumentNullException("encoding");
            // Inputs over 512*1024*100 = 52,428,800 characters are rejected with a plain Exception
            // before any parsing.
            if (query.Length > 512 * 1024 * 100) throw new Exception("请求数据超长,请联系技术支持!");
            if (query.Length > 0 && query[0] == '?')
            {
                query = query.Substring(1);
            }
            // Empty segments are dropped, so "a=1&&b=2" gives two pairs.
            string[] pairs = query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string pair in pairs)
            {
                string[] p = pair.Split('=');
                // Each pair needs exactly one "=". Both "a" and "a=b=c" abort with a 400
                // HttpException, and pairs added before it stay in nvc. "a=" is accepted with an
                // empty value.
                if (p.Length != 2) throw new HttpException(HttpStatusCode.BadRequest);
                string name = urlDecode(p[0], encoding);
                string value = urlDecode(p[1], encoding);
                // Add keeps repeated names, so "x=1&x=2" stores both values under x.
                nvc.Add(name, value);
            }
        }

        public static string urlEncode(string str)
        {
            return urlEncode(str, Encoding.UTF8);
        }

        public static string urlEncode(string str, Encoding encoding)
        {
            if (str == null) return null;
            return HttpUtility.UrlEncode(str, encoding);
        }

        public static string urlDecode(string str)
        {
            return urlDecode(str, Encoding.UTF8);
        }

        public static string urlDecode(string str, Encoding encoding)
        {
            if (str == null) return null;
            return HttpUtility.UrlDecode(str, encoding);
        }


        /// <summary>
        /// Entries are joined in the dictionary's enumeration order. For example, {a: "1", b: "x
        /// y"} becomes "a=1&amp;b=x+y", since HttpUtility encodes spaces as "+". A null value
        /// appends nothing and gives "k=". The trailing "&amp;" is trimmed, and an empty dictionary
        /// yields an empty string.
        /// </summary>
        public static string dic_to_urlencoded(g.xdicstring dic)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var kvp in dic)
            {
                sb.Append(urlEncode(kvp.Key)).Append('=').Append(urlEncode(kvp.Value)).Append('&');
            }
            if (sb.Length > 0) sb.Length--;
            return sb.ToString();
        }
        public static void logWrite(fcontext context, g.xloglevel level, string text)
        {
            // The line is written at g.xloglevel.All, prefixed with the context's clientepstr and
            // a space.
            g.xlog.write(g.xloglevel.All, "{0} {1}", context.clientepstr, text);
        }
        public static void logWrite(fcontext context, g.xloglevel level, string format, params object[] args)
        {
            fhelper.logWrite(context, level, string.Format(format, args));
        }
    }
}
