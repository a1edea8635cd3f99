/*
 * Windows runtime helpers: classifying how the process runs, checking administrator rights and
 * relaunching elevated. restart_as_admin starts a new process but does not end the current one, so
 * the caller must exit after it returns.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace g
{
    /// <summary>
    /// 与 Windows 运行环境相关的函数
    /// </summary>
    public static class xapiwin
    {
        /// <summary>
        /// 运行方式：调试器下为 Debug；非交互（服务）或不在 Windows 上为 service；其余为 Publish
        /// </summary>
        public static app_run_type_enum app_run_type
        {
            get
            {
                // The debugger check comes first, so a service being debugged still reports Debug.
                if (Debugger.IsAttached) return app_run_type_enum.Debug;
                if (!Environment.UserInteractive || Environment.OSVersion.Platform != PlatformID.Win32NT) return app_run_type_enum.service;
                return app_run_type_enum.Publish;
            }
        }

        /// <summary>
        /// 是否以管理员身份运行
        /// </summary>
        public static bool is_runas_admin()
        {
            using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            {
                // Under UAC a non-elevated administrator token is not in the Administrator role,
                // so this returns false until elevated.
                return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// 以管理员身份重新启动本程序（用户取消时不做任何事）
        /// </summary>
        public static void restart_as_admin()
        {
            string[] args = Environment.GetCommandLineArgs();
            ProcessStartInfo psi = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
            // Every original argument except the program path is wrapped in double quotes and
            // joined with spaces.
            psi.Arguments = args.Length > 1 ? "\"" + string.Join("\" \"", args, 1, args.Length - 1) + "\"" : string.Empty;
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            try
            {
                // Win32Exception is raised when the user declines the elevation prompt; it is
                // ignored.
                Process.Start(psi);
            }
            catch (Win32Exception)
            {
            }
        }
    }
}
