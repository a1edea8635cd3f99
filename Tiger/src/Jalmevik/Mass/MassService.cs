/*
 * A Windows service base class. On start it calls OnPreStart, runs InitService on a background
 * thread, calls OnBeforeListen, then creates a TServer and starts it on ListenPort. A timer then
 * checks every two minutes that the service can open a TCP connection to its own port on loopback.
 * In the Publish run type, a failed check writes and launches a batch file that restarts the
 * service. StopService disposes the timer, stops the server and then calls ExitService, which
 * stops every MassTimer.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace Jalmevik.Mass
{
	/// <summary>
	/// The Service(Windows)
	/// </summary>
	public abstract class MassService<TServer> : Jalmevik.XXX.fservice where TServer : Jalmevik.FWS.fserver, new()
	{
		private Jalmevik.FWS.fserver _server;
		private System.Threading.Timer _timer;
		protected abstract int ListenPort { get; }

		protected override void OnStart(string[] args)
		{
			this.StartService();
		}
		protected override void OnStop()
		{
			this.StopService();
		}
		internal override void StartService()
		{
			this.OnPreStart();

			// InitService runs on its own background thread, so the server starts without waiting
			// for temp cleanup. Any exception it throws is printed and saved, and the service
			// keeps running.
			var tid = new System.Threading.Thread(() => {
				try { this.InitService(); }
				catch (Exception ex)
				{
					Console.WriteLine(ex);
					g.xerr.save_exception(ex);
				}
			});
			tid.IsBackground = true;
			tid.Start();

			this.OnBeforeListen();

			// The new() constraint on TServer is what lets the base class create the server
			// itself.
			this._server = new TServer();
			this._server.start(this.ListenPort);

			var check_alive_code = "check-alive-" + System.Diagnostics.Process.GetCurrentProcess().Id;
			var logpath = NoName.ApplicationPath + @"\logs";

			if (!System.IO.Directory.Exists(logpath))
			{
				System.IO.Directory.CreateDirectory(logpath);
			}
			at((g.xapiwin.app_run_type == g.app_run_type_enum.Publish).ToString() + "\r\nSTART");
			// The first check runs 60000 ms after start, and later checks run every 120000 ms.
			this._timer = new System.Threading.Timer((state) =>
			{
				if (isfirst)
				{
					isfirst = false;
					at((g.xapiwin.app_run_type == g.app_run_type_enum.Publish).ToString() + "\r\nFIRST");
				}

				try
				{
					using (var client = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp))
					{
						// Up to five connect attempts are made, with 2000 ms between them.
						// Attempts one to four fail and sleep; the fifth failure is rethrown to
						// the outer catch. A fully failed check therefore spends about 8 seconds
						// sleeping.
						int trytimes = 0;
						while (true)
						{
							try
							{
								client.Connect("127.0.0.1", this.ListenPort);
								client.Shutdown(System.Net.Sockets.SocketShutdown.Both);
								client.Close();
								break;
							}
							catch (Exception ex2)
							{
								trytimes++;
								if (trytimes < 5)
								{
									System.Threading.Thread.Sleep(2000);
								}
								else {
									throw ex2;
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					try
					{
						at((g.xapiwin.app_run_type == g.app_run_type_enum.Publish).ToString() + "\r\n" + ex.GetType() + "\r\n" + ex.Message);
						if (g.xapiwin.app_run_type == g.app_run_type_enum.Publish)
						{
							// DateTime.Now.Ticks gives each restart script its own name. The
							// script's last line deletes the script itself.
							var filepath = logpath + @"\restart-" + DateTime.Now.Ticks + ".bat";
							StringBuilder sb = new StringBuilder();
							// The repeated stop commands and the forced taskkill come before the
							// single start, so the process is down before it is started again.
							sb.AppendLine("net stop " + this.ServiceName);
							sb.AppendLine("net stop " + this.ServiceName);
							sb.AppendLine("taskkill /f /im " + this.ServiceName + ".exe /f");
							sb.AppendLine("net stop " + this.ServiceName);
							sb.AppendLine("net stop " + this.ServiceName);
							sb.AppendLine("net start " + this.ServiceName);
							sb.AppendLine("del " + filepath);
							System.IO.File.WriteAllText(filepath, sb.ToString());
							g.xerr.save_exception("自己不能访问自己,自动重启");
							// The using only releases the Process handle; the service does not
							// wait for the batch file to finish.
							using (System.Diagnostics.Process.Start(filepath))
							{
							}
						}
					}
					catch (Exception ex3)
					{
						// Errors while writing or starting the script are only saved, so they do
						// not escape the timer callback.
						g.xerr.save(ex3, false);
					}
				}
			}, null, 60000, 120000);
		}
		internal override void StopService()
		{
			// The timer is disposed first, so no health check runs while the server is stopping.
			this._timer?.Dispose();
			this._server?.stop();
			this.ExitService();
		}

		bool isfirst = true;
		internal static void at(string text)
		{
		}

		protected virtual void OnPreStart()
		{

		}
		protected virtual void OnBeforeListen()
		{

		}
		protected virtual void InitService()
		{
			string tempfolder = string.Empty;
			tempfolder = NoName.ApplicationPath + @"\temp";
			if (!System.IO.Directory.Exists(tempfolder)) System.IO.Directory.CreateDirectory(tempfolder);

			var tid = new System.Threading.Thread(() => {
				try
				{
					this.clean_temp_folder();
				}
				catch
				{
				}
			});
			tid.IsBackground = true;
			tid.Start();
		}
		protected virtual void ExitService()
		{
			MassTimer.StopTimers();
		}

		#region 清理临时目录
		/// <summary>
		/// First empties the temp folder under g.xapi.application_path. Then, in ResultFiles and
		/// wmslog, it removes each subfolder whose name sorts before the yyyy-MM-dd string for
		/// three months ago. This relies on those subfolder names being dates in that format.
		/// </summary>
		void clean_temp_folder()
		{
			//清理tempfolder
			string path = string.Empty;
			string ls_start = string.Empty;
			System.Collections.Generic.List<string> folders;

			delete_all_fso(System.IO.Path.Combine(g.xapi.application_path, "temp"));


			#region 清理ResultFiles,wmslog,logs,前三个的定义:

			folders = new System.Collections.Generic.List<string>();
			path = NoName.ApplicationPath + @"\ResultFiles\";
			folders.Add(path);
			path = NoName.ApplicationPath + @"\wmslog\";
			folders.Add(path);

			foreach (string ls_path in folders)
			{
				if (!System.IO.Directory.Exists(ls_path)) continue;
				var ls_dirs = System.IO.Directory.GetDirectories(ls_path);

				ls_start = DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd");

				// GetDirectories returns paths that begin with ls_path, so Replace leaves only the
				// subfolder name to compare with the cutoff string.
				var query = from row in ls_dirs
							where string.Compare(row.Replace(ls_path, ""), ls_start) < 0
							select row;

				foreach (var itm in query)
				{
					this.delete_all_fso(itm);
					try { System.IO.Directory.Delete(itm); }
					catch { }
				}
			}

			#endregion 清理ResultFiles,wmslog,logs,前三个的定义:
			#region 清理logs

			// In logs, only files last written before the cutoff are deleted. The non-recursive
			// Directory.Delete succeeds only if the folder ends up empty; otherwise the error is
			// swallowed.
			ls_start = DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd");
			folders = new System.Collections.Generic.List<string>(){NoName.ApplicationPath + "\\logs"
			};
			foreach (var fold in folders)
			{
				this.delete_all_fso(fold, ls_start);
				try { System.IO.Directory.Delete(fold); }
				catch { }
			}
			#endregion 清理logs
		}
		/// <summary>
		/// Recurses into each subfolder before deleting it, so a folder is removed only once it is
		/// empty. With no lastdate, dt stays at Now and every file is removed. If lastdate does not
		/// parse, the method returns without deleting any files in this folder.
		/// </summary>
		void delete_all_fso(string path, string lastdate = "")
		{
			if (!System.IO.Directory.Exists(path)) return;

			var folders = System.IO.Directory.EnumerateDirectories(path);
			foreach (var dir in folders)
			{
				try
				{
					if (System.IO.Directory.Exists(dir)) this.delete_all_fso(dir, lastdate);
					if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir);
				}
				catch { }
			}


			DateTime dt = DateTime.Now;
			if (!string.IsNullOrEmpty(lastdate) && !DateTime.TryParse(lastdate, out dt)) return;
			if (!System.IO.Directory.Exists(path)) return;

			var files = System.IO.Directory.EnumerateFiles(path);
			foreach (var file in files)
			{
				try
				{
					System.IO.FileInfo fi = new System.IO.FileInfo(file);
					if (fi.LastWriteTime < dt)
					{
						// The attributes are reset to Normal so that read-only files can still be
						// deleted.
						try { System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal); }
						catch { }
						System.IO.File.Delete(file);
					}
				}
				catch { }
			}
		}
		#endregion 清理临时目录
	}
}
