/*
 * Console logging. The Print overloads always write, while Write only writes when the level is at
 * least WriteLevel. Exceptions and objects are rendered through MsgBox's text helpers. StackTrace
 * describes the caller's source position.
 */
using System;

namespace Talderex
{
    public static class Log
    {
        #region 一般信息输出

        public static void Print(string text)
        {
            Console.WriteLine(text);
        }

        public static void Print(System.Exception ex)
        {
            Print(System.MsgBox.GetExceptionMessage(ex));
        }

        /// <summary>
        /// GetObjectText calls obj.GetType(), so a null argument throws NullReferenceException.
        /// </summary>
        public static void Print(object obj)
        {
            Print(System.MsgBox.GetObjectText(obj));
        }

        public static void Print(string format, params object[] args)
        {
            Print(string.Format(format, args));
        }

        #endregion

        #region 级别输出控制

        private static LogLevel writeLevel;
        public static LogLevel WriteLevel
        {
            get { return writeLevel; }
            set { writeLevel = value; }
        }

        /// <summary>
        /// Unleveled Write uses L0, so it is silenced whenever WriteLevel is set above L0.
        /// WriteLevel starts at the enum value 0.
        /// </summary>
        public static void Write(string text)
        {
            Write(LogLevel.L0, text);
        }

        public static void Write(LogLevel level, string text)
        {
            if(level >= WriteLevel)
            {
                Console.WriteLine(text);
            }
        }

        public static void Write(string format, params object[] args)
        {
            Write(LogLevel.L0, string.Format(format, args));
        }

        public static void Write(LogLevel level, string format, params object[] args)
        {
            Write(level, string.Format(format, args));
        }
        #endregion

        #region 获取方法行号

        public static string StackTrace
        {
            get
            {
                // Frame 1 skips this getter, so the position reported is that of the code reading
                // the property. Without debug symbols the file is null, the line is 0, and the
                // full method signature is shown with "?" as the file.
                System.Diagnostics.StackFrame oSf = new System.Diagnostics.StackFrame(1, true);
                string sFile = oSf.GetFileName();
                int iLine = oSf.GetFileLineNumber();
                string sMethod;

                if (sFile == null)
                {
                    sMethod = oSf.GetMethod().ToString();
                    sFile = "?";
                }
                else
                {
                    sMethod = oSf.GetMethod().Name;
                }

                return string.Format("{0}:{1} {2}", sFile, iLine, sMethod);
            }
        }

        #endregion
    }
}
