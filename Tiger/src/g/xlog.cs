/*
 * Appends timestamped, level-tagged lines to a daily log file under the application's logs folder
 * and swallows any write error. Every write overload funnels into append, going through
 * format_text when args are given. d and debug check for debug.cfg on each call, so debug output
 * can be switched on or off while the process runs.
 */
using System;
using System.IO;
using System.Text;

namespace g
{
    /// <summary>
    /// 文本日志：追加到 basepath 下按日期命名的文件（yyyyMMdd.log），写日志不抛异常。
    /// basepath 下有 debug.cfg 时才写调试日志（d、debug）。
    /// </summary>
    public static class xlog
    {
        static readonly object __lock = new object();

        /// <summary>
        /// 日志目录：程序目录下的 logs（不存在时创建）
        /// </summary>
        public static string basepath
        {
            get
            {
                string path = Path.Combine(Jalmevik.NoName.ApplicationPath, "logs");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                return path;
            }
        }

        public static void write(string text)
        {
            append(xloglevel.info, text);
        }

        public static void write(string format, params object[] args)
        {
            append(xloglevel.info, format_text(format, args));
        }

        public static void write(xloglevel level, string text)
        {
            append(level, text);
        }

        public static void write(xloglevel level, string format, params object[] args)
        {
            append(level, format_text(format, args));
        }

        /// <summary>
        /// 调试日志，text 前加分类
        /// </summary>
        public static void d(string text, string category)
        {
            if (debug_enabled()) append(xloglevel.debug, "[" + category + "] " + text);
        }

        public static void debug(string format, params object[] args)
        {
            if (debug_enabled()) append(xloglevel.debug, format_text(format, args));
        }

        static bool debug_enabled()
        {
            try
            {
                // A failure while checking counts as disabled rather than throwing.
                return File.Exists(Path.Combine(basepath, "debug.cfg"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 按格式串生成文本；格式串不含 {0} 等占位符时，把参数接在后面
        /// </summary>
        static string format_text(string format, object[] args)
        {
            // Without args the text is used as it is, even if it contains braces.
            if (args == null || args.Length == 0) return format;
            try
            {
                // Text with braces goes through string.Format; when that throws, as it does for
                // n={x}, the args are appended instead.
                if (format != null && format.IndexOf('{') >= 0) return string.Format(format, args);
            }
            catch (FormatException)
            {
            }
            StringBuilder sb = new StringBuilder(format);
            // Args are joined with spaces, so write("count", 3) logs count 3, whereas
            // write("n={0}", 3) was already formatted as n=3 above.
            foreach (object arg in args) sb.Append(' ').Append(arg);
            return sb.ToString();
        }

        static void append(xloglevel level, string text)
        {
            try
            {
                // A line reads like yyyy-MM-dd HH:mm:ss.fff [info] text, with the level written by
                // its enum name.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + text + Environment.NewLine;
                string file = Path.Combine(basepath, DateTime.Now.ToString("yyyyMMdd") + ".log");
                lock (__lock)
                {
                    File.AppendAllText(file, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
