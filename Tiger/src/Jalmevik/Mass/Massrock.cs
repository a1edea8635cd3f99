/*
 * Decides whether a MassService runs under the service control manager or as a console process
 * that blocks until Ctrl+C.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace Jalmevik.Mass
{
	/// <summary>
	/// 服务启动器：由服务管理器启动时作为 Windows 服务运行；否则（控制台、Linux 下的 mono）
	/// 在控制台中启动服务，一直运行到进程被结束（Ctrl+C 时先停止服务）。
	/// </summary>
	public static class Massrock
	{
		/// <param name="service">服务对象</param>
		/// <param name="port">调用方给出的端口（树中没有它的用处；监听端口由服务的 ListenPort 决定）</param>
		public static void Start<TServer>(MassService<TServer> service, int port) where TServer : Jalmevik.FWS.fserver, new()
		{
			// Only a non-interactive Windows NT process is handed to ServiceBase.Run. Interactive
			// runs and all other platforms take the console path.
			if (Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.UserInteractive)
			{
				ServiceBase.Run(service);
				return;
			}

			var exit = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) =>
			{
				// Cancelling the key press keeps the process alive, so WaitOne returns and
				// StopService runs before exit.
				e.Cancel = true;
				exit.Set();
			};
			service.StartService();
			Console.WriteLine(service.ServiceName + " started.");
			exit.WaitOne();
			service.StopService();
		}
	}
}
