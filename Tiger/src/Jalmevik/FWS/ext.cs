/*
 * Extension helpers that read NameValueCollection values with defaults and write an HTTP/1.1
 * response head to a stream. Callers write the status with httpWriteStatus first and then call
 * httpWriteHeaders, which ends the head with a blank line.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Text;
namespace Jalmevik.FWS
{
    static class ext
    {
        public static string getString(this NameValueCollection col, string name, string defval = "")
        {
            var x = col[name];
            if (x==null)
                return defval;
            return x;
        }

        /// <summary>
        /// A missing key gives defval, but a present value goes through int.Parse. So "abc" throws
        /// FormatException, and a value beyond int range throws OverflowException.
        /// </summary>
        public static int getInt32(this NameValueCollection col, string name, int defval = 0)
        {
            var x = col[name];
            if (x == null)
                return defval;
            return int.Parse(x);
        }

        /// <summary>
        /// Writes the status line, then fixed Server and Date headers. Date uses UTC in RFC
        /// 1123 form.
        /// </summary>
        public static void httpWriteStatus(this Stream s, int statusCode)
        {
            httpWriteHeaderLine(s, string.Format("HTTP/1.1 {0} {1}\r\n", statusCode, fhelper.getStatusDescription(statusCode)));
            httpWriteHeader(s, "Server", "FWS/4.1");
            httpWriteHeader(s, "Date", DateTime.UtcNow.ToString("R"));
        }

        public static void httpWriteHeaders(this Stream s, NameValueCollection headers)
        {
            // Server and Date are already written by httpWriteStatus, so they are dropped here to
            // avoid duplicates. The caller's collection is modified in place.
            headers.Remove("Server");
            headers.Remove("Date");
            // Content-Type is always emitted first and defaults to plain UTF-8 text.
            var ct = headers["Content-Type"] ?? "text/plain; charset=utf-8";
            headers.Remove("Content-Type");
            httpWriteHeader(s, "Content-Type", ct);
            foreach (string name in headers)
            {
                httpWriteHeader(s, name, headers[name]);
            }
            httpWriteHeaderLine(s, "\r\n");
        }

        static void httpWriteHeaderLine(this Stream s, string str)
        {
            g.xapi_io_ext.write(s, str, Encoding.Default);
        }

        static void httpWriteHeader(this Stream s, string name, object value)
        {
            httpWriteHeaderLine(s, string.Format("{0}: {1}\r\n", name, value));
        }


    }
}
