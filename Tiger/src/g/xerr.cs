/*
 * Writes exception text or plain messages to a daily error log under the application's logs/err
 * folder, and never throws from the write. get_ex_text flattens an exception together with its
 * inner chain. save can also show the message in a box when the process runs interactively.
 */
using System;
using System.IO;
using System.Text;

namespace g
{
    /// <summary>
    /// 错误记录：追加到程序目录下 logs/err/yyyyMMdd.log，记录时不抛异常
    /// </summary>
    public static class xerr
    {
        static readonly object __lock = new object();

        public static void save_exception(this Exception ex)
        {
            write(get_ex_text(ex));
        }

        public static void save_exception(string message)
        {
            write(message);
        }

        /// <summary>
        /// 记录异常；show 为 true 且是交互运行时同时提示
        /// </summary>
        public static void save(Exception ex, bool show = false)
        {
            string text = get_ex_text(ex);
            write(text);
            // Environment.UserInteractive is false in services, so no box appears there, and any
            // failure of the box is swallowed.
            if (show && Environment.UserInteractive)
            {
                try
                {
                    System.MsgBox.ShowError("{0}", ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 异常（含内部异常）的类型、消息与堆栈
        /// </summary>
        public static string get_ex_text(Exception ex)
        {
            StringBuilder sb = new StringBuilder();
            // Walks the InnerException chain from the outermost exception inward and puts a
            // separator line before each inner one; a null exception gives empty text.
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e != ex) sb.AppendLine("---- inner exception ----");
                sb.AppendLine(e.GetType().FullName + ": " + e.Message);
                if (e.StackTrace != null) sb.AppendLine(e.StackTrace);
            }
            return sb.ToString();
        }

        static void write(string text)
        {
            try
            {
                string path = Path.Combine(Path.Combine(Jalmevik.NoName.ApplicationPath, "logs"), "err");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                string file = Path.Combine(path, DateTime.Now.ToString("yyyyMMdd") + ".log");
                // The lock serializes appends from threads in this process. Each entry is a
                // timestamp line followed by the text.
                lock (__lock)
                {
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + Environment.NewLine + text + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
