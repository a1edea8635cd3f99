/*
 * Derives the program's full path, directory, base name and file write time from one assembly's
 * Location. Each property recomputes from ApplicationFullPath on every read.
 */
using System;
using System.IO;
using System.Reflection;

namespace Jalmevik
{
    /// <summary>
    /// 程序本身的信息：所在目录、模块名、修改时间。
    /// 以入口程序集（Tiger.exe）为准，而不是宿主进程（mono）。
    /// </summary>
    public static class NoName
    {
        private static Assembly __module
        {
            // GetEntryAssembly can return null, for example when a native host loaded the code; in
            // that case the assembly holding this class is used.
            get { return Assembly.GetEntryAssembly() ?? typeof(NoName).Assembly; }
        }

        /// <summary>
        /// 程序文件的完整路径
        /// </summary>
        public static string ApplicationFullPath
        {
            get { return Path.GetFullPath(__module.Location); }
        }

        /// <summary>
        /// 程序所在目录，末尾不带分隔符
        /// </summary>
        public static string ApplicationPath
        {
            // C:\App\Tiger.exe gives C:\App.
            get { return Path.GetDirectoryName(ApplicationFullPath); }
        }

        /// <summary>
        /// 程序文件名，不带扩展名
        /// </summary>
        public static string ModuleFileName
        {
            get { return Path.GetFileNameWithoutExtension(ApplicationFullPath); }
        }

        /// <summary>
        /// 程序文件的修改时间 yyyy-MM-dd HH:mm:ss，文件不存在时为 null
        /// </summary>
        public static string ModuleModitime
        {
            get
            {
                string file = ApplicationFullPath;
                if (!File.Exists(file)) return null;
                // Uses the local last-write time on a 24-hour clock.
                return File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss");
            }
        }
    }
}
