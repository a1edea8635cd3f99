/*
 * Static message-box and error-report helpers declared in the System namespace, sharing the Title
 * caption and the LogFilePath setting. Show(Exception, string) is the central reporter, and
 * HandleUnhandledExceptions wires it to AppDomain and Windows Forms thread exceptions. The Print
 * overloads are conditional, so their calls are dropped from builds without DEBUG defined.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace System
{
	public static class MsgBox
	{
        #region Misc

        private static string title;
		public static string Title
		{
			get
			{
                return title;
			}
            set
            {
                title = value;
            }
		}

        private static string logFilePath;
		public static string LogFilePath
        {
            get
            {
                return logFilePath;
            }
            set
            {
                logFilePath = value;
            }
        }

        #endregion

        #region 显示信息

        public static void Show(string text)
        {
            MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        public static void Show(System.Exception ex)
        {
            Show(ex, "系统运行出现异常。");
        }

        public static void Show(object obj)
        {
            Show(GetObjectText(obj));
        }

        public static void Show(System.Exception ex, string title)
        {
            // Only the innermost exception is reported, so the outer exceptions' messages and
            // stacks are not in the text.
            ex = Snow.GetMostInnerException(ex);

            string msg = GetExceptionMessage(ex);

            // Directory.Exists is false for null, so until LogFilePath is set the interactive
            // branch below runs.
            if (Directory.Exists(LogFilePath))
            {
                try
                {
                    string file = Path.Combine(LogFilePath, "err.log");
                    File.AppendAllText(file, msg);
                }
                catch (Exception eex)
                {
                    // When appending to err.log fails, the full report is shown in this dialog,
                    // and the generic message after it still follows.
                    ShowError("呵呵, 软件运行出现问题。请记录下列错误信息并联系软件公司。(01001E01)\r\n" + GetExceptionMessage(eex) + msg);
                }

                ShowError("软件运行发生异常。");
            }
            else if (MessageBox.Show(string.Format("{1}\r\n\r\n错误信息: {0}\r\n\r\n是否查看调用堆栈信息?", ex.Message, title), Title, MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
            {
                try
                {
                    // GetTempFileName creates an empty file, which receives the report and is then
                    // opened in Notepad.
                    string temp = Path.GetTempFileName();
                    File.WriteAllText(temp, msg);
                    Process.Start("notepad.exe", temp);
                }
                catch (Exception eex)
                {
                    ShowError("呵呵, 软件运行出现问题。请记录下列错误信息并联系软件公司。(01001E02)\r\n" + GetExceptionMessage(eex) + msg);
                }
            }
        }

        public static void Show(string format, params object[] args)
        {
            Show(string.Format(format, args));
        }

        #endregion

        #region 显示异常或警告信息

        public static void ShowWarning(string text)
        {
            MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void ShowWarning(string format, params object[] args)
        {
            ShowWarning(string.Format(format, args));
        }

        public static void ShowError(string text)
        {
            MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowError(string format, params object[] args)
        {
            ShowError(string.Format(format, args));
        }

        #endregion

        #region 显示确认信息

        public static DialogResult ShowYesNo(string text)
        {
            return MessageBox.Show(text, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        public static DialogResult ShowYesNo(string format, params object[] args)
        {
            return ShowYesNo(string.Format(format, args));
        }

        public static DialogResult ShowYesNoCancel(string text)
        {
            return MessageBox.Show(text, Title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        }

        public static DialogResult ShowYesNoCancel(string format, params object[] args)
        {
            return ShowYesNoCancel(string.Format(format, args));
        }

        #endregion

        #region 异常处理

        /// <summary>
        /// Each call adds another pair of handlers, so calling it twice shows each error twice.
        /// </summary>
        public static void HandleUnhandledExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Show(e.ExceptionObject as System.Exception, "呵呵, 系统运行出现未处理异常。");
            };

            Application.ThreadException += (sender, e) =>
            {
                Show(e.Exception, "呵呵, 系统运行出现线程异常。");
            };
        }

        /// <summary>
        /// A null, empty or whitespace path falls back to Snow.ApplicationDirectoryPath, which
        /// switches Show to logging to err.log.
        /// </summary>
        public static void HandleUnhandledExceptions(string logfilepath)
        {
            if (string.IsNullOrWhiteSpace(logfilepath))
            {
                LogFilePath = Snow.ApplicationDirectoryPath;
            }
            else
            {
                LogFilePath = logfilepath;
            }

            HandleUnhandledExceptions();
        }

        #endregion

        #region Debug 时打印

        /// <summary>
        /// Debug 时打印
        /// </summary>
        [Conditional("DEBUG")]
        public static void Print(string text)
        {
            Debug.Print(text);
        }

        /// <summary>
        /// Debug 时打印
        /// </summary>
        [Conditional("DEBUG")]
        public static void Print(Exception ex)
        {
            Debug.Print(GetExceptionMessage(ex));
        }

        /// <summary>
        /// Debug 时打印
        /// </summary>
        [Conditional("DEBUG")]
        public static void Print(object obj)
        {
            Debug.Print(GetObjectText(obj));
        }

        /// <summary>
        /// Debug 时打印
        /// </summary>
        [Conditional("DEBUG")]
        public static void Print(string format, params object[] args)
        {
            // Debug.Print(format, args) does the formatting itself.
            Debug.Print(format, args);
        }

        #endregion

        #region 获取文本表示

        internal static string GetObjectText(object obj)
        {
            // Prefixes the runtime type name, so the int 5 becomes "[System.Int32] 5". A null
            // argument throws.
            return string.Format("[{0}] {1}", obj.GetType(), obj);
        }

        internal static string GetExceptionMessage(Exception ex)
        {
            StringBuilder buf = new StringBuilder(1024);
            // Each report opens with a timestamped separator line, which keeps entries appended to
            // err.log apart.
            buf.AppendFormat("\r\n<><><><> {0} <><><><>\r\n", DateTime.Now);
            buf.AppendFormat("Message: {0}\r\n", ex.Message);
            buf.AppendFormat("Type: {0}\r\n", ex.GetType());
            buf.AppendFormat("Stack:\r\n{0}\r\n", ex.StackTrace);
            return buf.ToString();
        }

        #endregion
	}
}
