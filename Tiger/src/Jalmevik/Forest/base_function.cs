/*
 * Static helpers grouped by region. They cover wrappers over g.xapi, file and directory utilities
 * that swallow delete errors, SQL text helpers, bill number and EAN-13 generation, and local
 * machine queries. gf_add_where and gf_get_sqltable both depend on FindKeyword and the __tail
 * list. Changing either one moves where conditions are inserted and where table names stop being
 * read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using g;

namespace Jalmevik.Forest
{
    /// <summary>
    /// 公共函数：文件、SQL 文本、编号、本机信息等。
    /// IsNumber/IsDateTime 不是扩展方法（扩展方法由 g.xapi 提供）。
    /// </summary>
    public static class base_function
    {
        #region 判断

        public static bool IsNumber(string s)
        {
            return xapi.IsNumber(s);
        }

        public static bool IsDateTime(string s)
        {
            return xapi.IsDateTime(s);
        }

        #endregion

        #region 文件

        /// <summary>
        /// 文件信息；path 为所在目录，以 \ 分隔并以 \ 结尾
        /// </summary>
        public static zgFile GetFileInfo(this string path)
        {
            zgFile file = new zgFile();
            string dir = string.Empty;
            // Both slash kinds count as separators. The directory switches to backslashes, loses
            // trailing separators and has repeated backslashes collapsed except at the very start,
            // so a leading \\ survives. For example, "C:/a//b/x.txt" gives path "C:\a\b\",
            // ParentPath "C:\a\", Name "x" and extension ".txt".
            int pos = path.LastIndexOfAny(new char[] { '\\', '/' });
            file.Fullname = path;
            file.FileName = pos < 0 ? path : path.Substring(pos + 1);
            if (pos >= 0) dir = System.Text.RegularExpressions.Regex.Replace(path.Substring(0, pos).TrimEnd('\\', '/').Replace('/', '\\'), @"(?<!^)\\{2,}", "\\");
            // With no separator, dir stays empty, so path becomes "\" and ParentPath is empty.
            file.path = dir + "\\";
            pos = dir.LastIndexOf('\\');
            file.ParentPath = pos < 0 ? string.Empty : dir.Substring(0, pos + 1);
            // The extension is taken from the last dot and includes the dot. "archive.tar.gz"
            // gives ".gz" with Name "archive.tar", and ".ini" gives an empty Name.
            pos = file.FileName.LastIndexOf('.');
            file.extension = pos < 0 ? string.Empty : file.FileName.Substring(pos);
            file.Name = pos < 0 ? file.FileName : file.FileName.Substring(0, pos);
            file.WithoutExtension = file.Name;
            file.Type = file.extension.TrimStart('.');
            FileInfo info = new FileInfo(path);
            // Times and size are filled in only when the file exists; otherwise they keep their
            // defaults.
            if (info.Exists)
            {
                file.moditime = info.LastWriteTime;
                file.CreateTime = info.CreationTime;
                file.FileSize = info.Length;
            }
            return file;
        }

        /// <summary>
        /// 目录下符合条件的文件（完整路径）；目录不存在时为空
        /// </summary>
        public static List<string> GetDirectoryFileList(string dir, string pattern, SearchOption option)
        {
            if (!Directory.Exists(dir)) return new List<string>();
            return Directory.GetFiles(dir, pattern, option).ToList();
        }

        public static void DeleteFile(string dir, string pattern)
        {
            // Only the top directory is searched. A failed delete is ignored, and the remaining
            // files are still tried.
            foreach (string file in GetDirectoryFileList(dir, pattern, SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }
            }
        }

        public static void DeleteDirectory(string dir)
        {
            try
            {
                // The directory and everything under it are deleted recursively, and any failure
                // is ignored.
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 磁盘剩余空间(MB)
        /// </summary>
        public static long GetHardDiskFreeSpace(string drive)
        {
            // Integer division truncates, so 1,572,863 bytes reports as 1 MB. An invalid drive
            // name throws from DriveInfo.
            return new DriveInfo(drive).AvailableFreeSpace / 1024 / 1024;
        }

        /// <summary>
        /// 读取文本文件，自动识别编码：BOM，否则 UTF-8，再否则 GB18030
        /// </summary>
        public static string ReadAllFormatText(this string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // BOMs are checked in this order: UTF-8, UTF-16 little-endian, UTF-16 big-endian. The
            // BOM bytes are left out of the decoded text.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) return Encoding.UTF8.GetString(data, 3, data.Length - 3);
            if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) return Encoding.Unicode.GetString(data, 2, data.Length - 2);
            if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
            try
            {
                // This decoder throws on invalid bytes. DecoderFallbackException derives from
                // ArgumentException, so any non-UTF-8 data moves on to GB18030.
                return new UTF8Encoding(false, true).GetString(data);
            }
            catch (ArgumentException)
            {
            }
            try
            {
                // If GB18030 is not available, GetEncoding throws ArgumentException and
                // Encoding.Default decodes the data.
                return Encoding.GetEncoding("GB18030").GetString(data);
            }
            catch (ArgumentException)
            {
                return Encoding.Default.GetString(data);
            }
        }

        public static string readFile(string path)
        {
            return ReadAllFormatText(path);
        }

        public static void ue_writeFile(string path, string text)
        {
            string dir = Path.GetDirectoryName(path);
            // Missing parent directories are created first. A bare file name has no directory and
            // is written relative to the current directory.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// 启动升级程序。本机没有升级程序，不做任何事
        /// </summary>
        public static bool AutoUpdate(string file)
        {
            return true;
        }

        #endregion

        #region SQL 文本

        /// <summary>
        /// SQL 字符串值转义：' 变为 ''
        /// </summary>
        public static string EQ(string s)
        {
            // null passes through as null. For example, it's becomes it''s.
            return s == null ? s : s.Replace("'", "''");
        }

        // 在括号和引号之外，找 from 之后的各个关键字位置
        private static int FindKeyword(string sql, int start, params string[] keywords)
        {
            // Text inside ', " or ` quotes is skipped up to the same quote character, and
            // parentheses track depth, so only top-level keywords match. A keyword must start a
            // word and end at a non-word character, except ";". So "select a from (select b from
            // t) x where c=1" finds only the outer where, and from_date never matches "from".
            int depth = 0;
            char quote = '\0';
            for (int i = start; i < sql.Length; i++)
            {
                char c = sql[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                    continue;
                }
                switch (c)
                {
                    case '\'':
                    case '"':
                    case '`':
                        quote = c;
                        continue;
                    case '(':
                        depth++;
                        continue;
                    case ')':
                        depth--;
                        continue;
                }
                if (depth != 0) continue;
                if (i > 0 && (char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_' || sql[i - 1] == '.')) continue;
                foreach (string key in keywords)
                {
                    if (string.Compare(sql, i, key, 0, key.Length, StringComparison.OrdinalIgnoreCase) != 0) continue;
                    int end = i + key.Length;
                    if (key != ";" && end < sql.Length && (char.IsLetterOrDigit(sql[end]) || sql[end] == '_')) continue;
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// These keywords end a where clause. ";" matches without a word boundary.
        /// </summary>
        private static readonly string[] __tail = { "group", "order", "having", "limit", "union", ";" };

        /// <summary>
        /// 给查询语句增加条件（条件以 " and " 开头）：加在外层 where 的末尾，
        /// group by/order by/having/limit 之前；没有 where 时加 where 1=1
        /// </summary>
        public static string gf_add_where(this string sql, string condition)
        {
            int from = FindKeyword(sql, 0, "from");
            // With no top-level from, the search starts at the beginning.
            if (from < 0) from = 0;
            int where = FindKeyword(sql, from, "where");
            int pos = FindKeyword(sql, from, __tail);
            if (pos < 0) pos = sql.Length;
            // A where found after a tail keyword does not count. For example, "select * from t
            // order by a" with " and b=1" gives "select * from t  where 1=1 and b=1 order by a".
            // With "select * from t where a=1", the condition is appended at the end.
            if (where > pos) where = -1;
            string text = (where < 0 ? " where 1=1 " : " ") + condition.Trim() + " ";
            return sql.Substring(0, pos) + text + sql.Substring(pos);
        }

        /// <summary>
        /// from 后面第 index 个表名
        /// </summary>
        public static string gf_get_sqltable(string sql, int index = 0)
        {
            int from = FindKeyword(sql, 0, "from");
            if (from < 0) return string.Empty;
            // Skips the four letters of "from".
            from += 4;
            int end = FindKeyword(sql, from, new[] { "where" }.Concat(__tail).ToArray());
            string tables = end < 0 ? sql.Substring(from) : sql.Substring(from, end - from);
            // The table list is split on commas and the word join. Aliases and words like left
            // stay inside the pieces, and only each piece's first word is returned. For example,
            // "from a x left join b y on x.id=y.id" gives "a" for index 0 and "b" for index 1. An
            // out-of-range index gives an empty string.
            string[] list = System.Text.RegularExpressions.Regex.Split(tables, @",|\bjoin\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (index < 0 || index >= list.Length) return string.Empty;
            string[] words = list[index].Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length == 0 ? string.Empty : words[0];
        }

        /// <summary>
        /// sub 在 s 中出现的次数
        /// </summary>
        public static int gf_posdegree(string s, string sub)
        {
            int count = 0;
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(sub)) return 0;
            // Matches do not overlap, so "aaaa" with "aa" counts 2.
            for (int pos = s.IndexOf(sub); pos >= 0; pos = s.IndexOf(sub, pos + sub.Length)) count++;
            return count;
        }

        /// <summary>
        /// k=v&amp;k=v 按键名排序；WithOutNullItem 时去掉空值项
        /// </summary>
        public static string QueryStringSort(this string qs, string option)
        {
            List<KeyValuePair<string, string>> items = new List<KeyValuePair<string, string>>();
            foreach (string item in (qs ?? string.Empty).Split('&'))
            {
                if (item == string.Empty) continue;
                int pos = item.IndexOf('=');
                string key = pos < 0 ? item : item.Substring(0, pos);
                string value = pos < 0 ? string.Empty : item.Substring(pos + 1);
                // The option name ignores case, and any other option keeps empty values. Items
                // without "=" become "key=". Sorting is ordinal, so uppercase keys come first. For
                // example, "b=2&a=&c=3" gives "b=2&c=3" with WithOutNullItem and "a=&b=2&c=3"
                // without it.
                if (value == string.Empty && string.Equals(option, "WithOutNullItem", StringComparison.OrdinalIgnoreCase)) continue;
                items.Add(new KeyValuePair<string, string>(key, value));
            }
            return string.Join("&", items.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>
        /// ODBC 连接串
        /// </summary>
        public static string GenarateConnectionString(string driver, string dbms, string server, string database, string logid, string logpass, string dbparm, string serverIp, string port)
        {
            // serverIp is used when it is non-empty, otherwise server. A port is added as a
            // separate ";Port=" item, and dbparm is appended after the final semicolon.
            return "Driver={" + driver + "};Server=" + (string.IsNullOrEmpty(serverIp) ? server : serverIp) + (string.IsNullOrEmpty(port) ? string.Empty : ";Port=" + port)
                + ";Database=" + database + ";Uid=" + logid + ";Pwd=" + logpass + ";" + dbparm;
        }

        /// <summary>
        /// OLE DB 连接串
        /// </summary>
        public static string GenarateOleDbConnectionString(string driver, string dbms, string server, string database, string logid, string logpass, string dbparm, string serverIp, string port)
        {
            // In the OLE DB form the port joins the data source with a comma, so server "dbhost"
            // and port "1433" give "Data Source=dbhost,1433".
            return "Provider=" + driver + ";Data Source=" + (string.IsNullOrEmpty(serverIp) ? server : serverIp) + (string.IsNullOrEmpty(port) ? string.Empty : "," + port)
                + ";Initial Catalog=" + database + ";User ID=" + logid + ";Password=" + logpass + ";" + dbparm;
        }

        /// <summary>
        /// 数据库登录信息解密。加密算法不在本程序中，原样返回
        /// </summary>
        public static string SetCryption(string key, string text, int mode)
        {
            return text;
        }

        #endregion

        #region 编号

        public static string GenerateGUID()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// 末尾数字加 1，保持位数：PS000123 -> PS000124
        /// </summary>
        public static string GetNextBillid(string id)
        {
            // The loop walks back over the trailing digits. With none, "1" is appended, so "AB"
            // becomes "AB1". A carry through all nines adds a digit, so "PS999" becomes "PS1000".
            int pos = id.Length;
            while (pos > 0 && char.IsDigit(id[pos - 1])) pos--;
            string digits = id.Substring(pos);
            if (digits == string.Empty) return id + "1";
            char[] next = digits.ToCharArray();
            int i = next.Length - 1;
            for (; i >= 0; i--)
            {
                if (next[i] != '9')
                {
                    next[i]++;
                    break;
                }
                next[i] = '0';
            }
            return id.Substring(0, pos) + (i < 0 ? "1" : string.Empty) + new string(next);
        }

        /// <summary>
        /// EAN-13 条码：前 12 位加校验位
        /// </summary>
        public static string GetBarcode(string code)
        {
            string body = code.Length > 12 ? code.Substring(0, 12) : code;
            // Only the first 12 characters are used, so an input's existing check digit is
            // recomputed. Empty or non-digit input is returned unchanged. Weights alternate 3 and
            // 1 from the rightmost digit: "590123412345" sums to 83, which gives check digit 7.
            if (body.Length == 0 || !body.All(char.IsDigit)) return code;
            int sum = 0;
            for (int i = 0; i < body.Length; i++)
            {
                sum += (body[body.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
            }
            return body + ((10 - sum % 10) % 10).ToString();
        }

        public static string GetChineseWeekday(DateTime d)
        {
            // DayOfWeek runs from Sunday = 0, which matches the first character of the weekday
            // string.
            return "星期" + "日一二三四五六"[(int)d.DayOfWeek];
        }

        #endregion

        #region 本机

        public static string GetLocalComputerName()
        {
            return Dns.GetHostName();
        }

        /// <summary>
        /// 开发电脑名称列表。正式运行时为空
        /// </summary>
        public static string DevelopmentComputer
        {
            get { return string.Empty; }
        }

        public static string GetMac()
        {
            return xapi.mac_addr;
        }

        /// <summary>
        /// SendARP comes from the Windows IP Helper library and is called only on Win32NT.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(int dest, int host, byte[] mac, ref int length);

        /// <summary>
        /// 对方 IP 的 MAC 地址(ARP)，XX-XX-XX-XX-XX-XX
        /// </summary>
        public static string getRemoteMac(string ip)
        {
            IPAddress address;
            // An empty or unparsable ip gives an empty string.
            if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out address)) return string.Empty;
            byte[] mac = new byte[6];
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                int length = mac.Length;
                SendARP(BitConverter.ToInt32(address.GetAddressBytes(), 0), 0, mac, ref length);
                // BitConverter.ToString formats the six bytes as dash-separated uppercase hex.
                return BitConverter.ToString(mac);
            }
            // Linux: /proc/net/arp  IP address  HW type  Flags  HW address  Mask  Device
            if (File.Exists("/proc/net/arp"))
            {
                foreach (string line in File.ReadAllLines("/proc/net/arp"))
                {
                    string[] cols = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // The fourth column of /proc/net/arp is the hardware address. Its colons
                    // become dashes to match the Windows format.
                    if (cols.Length >= 4 && cols[0] == ip) return cols[3].Replace(':', '-').ToUpper();
                }
            }
            // When no line matches, the untouched six-byte buffer is formatted the same way.
            return BitConverter.ToString(mac);
        }

        public static bool ping(string host)
        {
            try
            {
                using (Ping p = new Ping())
                {
                    // The ping waits up to 1000 ms. Any exception, such as an unresolvable host,
                    // returns false.
                    return p.Send(host, 1000).Status == IPStatus.Success;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 模拟按键，如 "tab"
        /// </summary>
        public static void KeyPress(string key)
        {
            // The key name is upper-cased and wrapped in braces, so "tab" is sent as "{TAB}".
            System.Windows.Forms.SendKeys.Send("{" + key.ToUpper() + "}");
        }

        #endregion
    }
}
