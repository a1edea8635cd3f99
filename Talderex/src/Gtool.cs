/*
 * Static helpers for process and network queries. They cover cached paths of the running
 * executable, a parent-process lookup through Windows performance counters, an ARP-based MAC
 * lookup via Win32 imports, DNS-based local name and address lookups, and a date-string check. The
 * three module-name fields are filled together by InitModuleNames the first time any of their
 * properties finds its field null.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;


namespace Talderex
{
    public static class Gtool
    {
        #region 获取模块名称

        private static string __ModuleDirectoryName = null;
        private static string __ModuleFileName = null;
        private static string __ModuleFileNameWithExtension = null;

        /// <summary>
        /// Derives all three cached values from the main module's full path. For C:\App\tool.exe
        /// this gives directory C:\App, name tool, and tool.exe with the extension.
        /// </summary>
        private static void InitModuleNames()
        {
            string path = Process.GetCurrentProcess().MainModule.FileName;

            __ModuleDirectoryName = Path.GetDirectoryName(path);
            __ModuleFileName = Path.GetFileNameWithoutExtension(path);
            __ModuleFileNameWithExtension = Path.GetFileName(path);
        }

        public static string ModuleDirectoryName
        {
            get
            {
                if (__ModuleDirectoryName == null)
                {
                    InitModuleNames();
                }

                return __ModuleDirectoryName;
            }
        }

        public static string ModuleFileName
        {
            get
            {
                if (__ModuleFileName == null)
                {
                    InitModuleNames();
                }

                return __ModuleFileName;
            }
        }

        public static string ModuleFileNameWithExtension
        {
            get
            {
                if (__ModuleFileNameWithExtension == null)
                {
                    InitModuleNames();
                }

                return __ModuleFileNameWithExtension;
            }
        }

        #endregion

        #region 获取父进程信息

        public static Process GetParentProcess()
        {
            return GetParentProcess(Process.GetCurrentProcess());
        }

        /// <summary>
        /// Returns null when the given process is not among the processes sharing its name.
        /// </summary>
        public static Process GetParentProcess(Process process)
        {
            string pn = Process.GetProcessById(process.Id).ProcessName;
            Process[] ps = Process.GetProcessesByName(pn);
            int i = 0;

            while (i < ps.Length)
            {
                if (ps[i].Id != process.Id)
                {
                    i++;
                    continue;
                }

                string name = pn;
                // Performance counter instances for same-named processes are called pn, pn#1, pn#2
                // and so on. This loop reads each instance's ID Process counter until one equals
                // process.Id. If none matches, name is left on the last instance tried.
                for (int k = 0; k < ps.Length; k++)
                {
                    name = (k == 0 ? pn : (pn + "#" + k));
                    PerformanceCounter idc = new PerformanceCounter("Process", "ID Process", name);
                    if ((int)idc.NextValue() == process.Id)
                        break;
                }
                // Reads the parent's ID from the matched instance's Creating Process ID counter
                // and resolves it to a Process.
                PerformanceCounter pc = new PerformanceCounter("Process", "Creating Process ID", name);
                return Process.GetProcessById((int)pc.NextValue());
            }

            return null;
        }

        #endregion

        /// <summary>
        /// inet_addr turns a dotted IPv4 string into an int, and SendARP with a source of 0 fills
        /// up to six bytes of hardware address. A nonzero return or any exception yields an empty
        /// string. Success yields hyphen-separated hex pairs from BitConverter.
        /// </summary>
        public static string GetMacAddress(string ip)
        {
            if (ip == string.Empty)
                return string.Empty;

            try
            {
                int LenMac, dest, host;

                LenMac = 6;
                dest = inet_addr(ip);
                host = 0;

                byte[] mac_addr = new byte[LenMac];
                if (SendARP(dest, host, mac_addr, ref LenMac) != 0)
                    return string.Empty;

                string mac = BitConverter.ToString(mac_addr, 0, mac_addr.Length);
                return mac;
            }
            catch
            {
                return string.Empty;
            }
        }

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        public static extern int SendARP(int dest, int host, byte[] mac, ref int length);

        [DllImport("ws2_32.dll")]
        public static extern int inet_addr(string ip);

        public static string GetLocalComputerName()
        {
            string hostName = Dns.GetHostName();
            return hostName;
        }

        /// <summary>
        /// Takes the first resolved address, which can be IPv6 or loopback depending on resolver
        /// order. Resolution failures and an empty list both return an empty string.
        /// </summary>
        public static string GetIPAddressByName(string ComputerName)
        {
            IPAddress ip;

            try { ip = Dns.GetHostEntry(ComputerName).AddressList[0]; }
            catch { return string.Empty; }

            return ip.ToString();
        }

        public static string GetLocalIPAddress()
        {
            String strName = GetLocalComputerName();
            return GetIPAddressByName(strName);
        }

        /// <summary>
        /// Parsing follows the current culture, so the same text can pass on one machine and fail
        /// on another.
        /// </summary>
        public static bool IsDateTime(string str)
        {
            DateTime dt;

            return DateTime.TryParse(str, out dt);
        }
    }
}
