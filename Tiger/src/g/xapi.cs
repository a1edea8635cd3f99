/*
 * Static helpers used across the program: hex digests and HMAC, hex and base64url conversion,
 * single-line escaping, unix time, string tests, quiet file delete, socket connect with a timeout,
 * attribute lookup and host information. Text inputs are hashed as UTF-8, and null strings are
 * treated as empty by the hashing helpers. Every digest helper returns lowercase hex through hex.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace g
{
    /// <summary>
    /// 常用函数：摘要、时间戳、字符串、文件、网络
    /// </summary>
    public static class xapi
    {
        #region 摘要

        /// <summary>
        /// 字符串（UTF-8）的 MD5，32 位小写十六进制
        /// </summary>
        public static string md5(this string s)
        {
            using (MD5 h = MD5.Create())
            {
                return hex(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty)));
            }
        }

        /// <summary>
        /// 文件内容的 MD5，32 位小写十六进制
        /// </summary>
        public static string md5_file(string path)
        {
            using (MD5 h = MD5.Create())
            using (FileStream fs = File.OpenRead(path))
            {
                return hex(h.ComputeHash(fs));
            }
        }

        public static string sha1(string s)
        {
            using (SHA1 h = SHA1.Create())
            {
                return hex(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty)));
            }
        }

        public static string sha256(string s)
        {
            using (SHA256 h = SHA256.Create())
            {
                return hex(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty)));
            }
        }

        public static string hmacmd5(string s, string key)
        {
            using (HMACMD5 h = new HMACMD5(Encoding.UTF8.GetBytes(key ?? string.Empty)))
            {
                return hex(h.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty)));
            }
        }

        #endregion

        #region 编码

        /// <summary>
        /// 字节转小写十六进制（无分隔符）
        /// </summary>
        public static string hex(byte[] b)
        {
            // Two characters per byte, so the capacity is exact; e.g. a 16-byte MD5 gives 32
            // characters.
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// 十六进制（大小写均可）转字节
        /// </summary>
        public static byte[] unhex(string s)
        {
            // An odd-length string drops its last character: "abc" yields one byte parsed from
            // "ab". Non-hex characters throw FormatException.
            byte[] result = new byte[s.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return result;
        }

        /// <summary>
        /// base64url 编码（RFC 4648 §5，不带 = 填充）
        /// </summary>
        public static string base64url_encode(byte[] data)
        {
            // Standard Base64 with '+' and '/' swapped for '-' and '_' and the '=' padding
            // removed; e.g. one input byte gives four characters, and two remain after trimming.
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// base64url 解码（补回 = 填充）
        /// </summary>
        public static byte[] base64url_decode(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            // Restores the padding from the length: a remainder of 2 needs "==" and 3 needs "=". A
            // remainder of 1 is not valid Base64 and makes FromBase64String throw.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// 转义 \ 与回车换行，使文本成为一行；null 得到 ""
        /// </summary>
        public static string encode_single_line(string s)
        {
            if (s == null) return string.Empty;
            // Backslash is escaped first; otherwise the backslashes added for \r and \n would be
            // doubled. Example: "a\nb" becomes "a\\nb".
            return s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        #endregion

        #region 时间

        /// <summary>
        /// 随机串：32 位小写十六进制
        /// </summary>
        public static string nonce()
        {
            // Format "N" is 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 当前 Unix 时间（秒）
        /// </summary>
        public static long timestamp()
        {
            return unixtime(DateTime.Now);
        }

        /// <summary>
        /// 时间的 Unix 秒数（本地时间按本地时区换算）
        /// </summary>
        public static long unixtime(DateTime t)
        {
            // Local and Unspecified times are both converted as local time; the cast then
            // truncates fractional seconds.
            if (t.Kind != DateTimeKind.Utc) t = t.ToUniversalTime();
            return (long)(t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        #endregion

        #region 字符串

        /// <summary>
        /// 是否为数字（可带符号、小数点）；null 或 "" 为 false
        /// </summary>
        public static bool IsNumber(this string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            decimal d;
            // Only a leading sign and a decimal point are allowed, with '.' as the separator:
            // "-1.5" is true, while "1,000", "1e3" and " 1" are false.
            return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d);
        }

        /// <summary>
        /// 是否为日期时间；null 或 "" 为 false
        /// </summary>
        public static bool IsDateTime(this string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            DateTime t;
            // Parses with the current culture, so the result can differ between machines.
            return DateTime.TryParse(s, out t);
        }

        /// <summary>
        /// 右边 n 个字符（不足时为全部）
        /// </summary>
        public static string right(this string s, int n)
        {
            if (s == null) return string.Empty;
            // n must not be negative, because Substring would throw; "abcdef".right(2) gives "ef".
            return s.Length <= n ? s : s.Substring(s.Length - n);
        }

        /// <summary>
        /// 左边 n 个字符（不足时为全部）
        /// </summary>
        public static string left(string s, int n)
        {
            if (s == null) return string.Empty;
            return s.Length <= n ? s : s.Substring(0, n);
        }

        public static bool empty(string s)
        {
            return string.IsNullOrEmpty(s);
        }

        public static bool valid(string s)
        {
            return !string.IsNullOrEmpty(s);
        }

        #endregion

        #region 文件、网络、反射

        /// <summary>
        /// 删除文件（不存在或失败时忽略）
        /// </summary>
        public static void del(string path)
        {
            try
            {
                // Exceptions such as a locked file or missing rights are swallowed, so callers
                // cannot tell whether the file was removed.
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 带超时（秒）的连接
        /// </summary>
        public static bool Connect(Socket s, string host, int port, int timeoutSeconds)
        {
            try
            {
                IAsyncResult ar = s.BeginConnect(host, port, null, null);
                // On timeout the socket is closed, so it cannot be reused after a false result.
                if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    s.Close();
                    return false;
                }
                // EndConnect raises the connection error, if any, as SocketException, which
                // becomes false; other exception types propagate.
                s.EndConnect(ar);
                return s.Connected;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// 取成员上的特性，没有时为 null
        /// </summary>
        public static T attr<T>(MemberInfo m, bool inherit) where T : Attribute
        {
            // GetCustomAttribute throws AmbiguousMatchException if the member carries more than
            // one T.
            return (T)Attribute.GetCustomAttribute(m, typeof(T), inherit);
        }

        /// <summary>
        /// 程序所在目录
        /// </summary>
        public static string application_path
        {
            get { return Jalmevik.NoName.ApplicationPath; }
        }

        public static string host_name
        {
            get { return Dns.GetHostName(); }
        }

        /// <summary>
        /// 第一块在用网卡的 MAC 地址，XX-XX-XX-XX-XX-XX
        /// </summary>
        public static string mac_addr
        {
            get
            {
                // Takes the first match in enumeration order among interfaces that are up, not
                // loopback and have a six-byte address; returns an empty string when none match.
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                    n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
                if (nic == null) return string.Empty;
                return string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }
        }

        #endregion
    }
}
