/*
 * Checks that local server apps named on the command line are running and tries to start those
 * that are not. For each comma-separated name it looks for an executable in a fixed per-app folder
 * and starts the Windows service if the executable exists; if the service is still not running, it
 * probes a local HTTP port and queues apps that fail. If any app was queued, it starts the first
 * named service, asking the user or relaunching elevated as needed, and then retries the queued
 * services if an update host answers. It returns false only when an elevated restart was
 * requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.ServiceProcess;
using g;
using System.Security.Principal;
namespace Jalmevik.Forest
{
	/// <summary> 
	/// 安装APP ser
	/// </summary>
	public class setup
	{
		/// <summary>
		/// 通过命令行开始安装服务
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		public static bool StartSetup( string[] args )
		{
			string apps = string.Empty;
			string filename = string.Empty;
			string appfile = string.Empty;
			string appcnffile = string.Empty;
			string upfile = string.Empty;
			var files = new List<string>();
			int port=7295;
			HttpConnection dbc = null;
			string firstsvr = string.Empty;
			string updateapp = string.Empty;

			// Anything other than exactly two arguments does nothing and returns true. The second
			// argument is overwritten for each app below.
			if( args.Length==2 )
			{
				apps = args[0];
				filename = args[1];
                string[] sApps = apps.Split( new char[] { ',' } );
				foreach( string appname in sApps )
				{
					if( appname == string.Empty ) continue;
					// The first non-empty name is remembered even if its folder is missing.
					if( firstsvr == string.Empty ) firstsvr = appname;
					appfile = @"D:\Jalmevik\" + appname + @"\";
					filename = appfile + appname + ".exe";
					if( !Directory.Exists( appfile ) ) continue;
					// puma is probed on 7296 and every other app on 7295.
					switch( appname )
					{
						case "puma":
							port = 7296;
							break;
						default:
							port = 7295;
							break;
					}
					if( File.Exists( filename ) )
					{
						try
						{
							using( ServiceController sc=new ServiceController( appname ) )
							{
								// A service found running after the start attempt counts as
								// healthy. Start errors are ignored, and the app falls through to
								// the port probe.
								if( sc.Status!=ServiceControllerStatus.Running )
									sc.Start( );
								if( sc.Status==ServiceControllerStatus.Running )
								{
									continue;
								}
							}
						}
						catch { }
					}
					dbc=new HttpConnection( );
					if( dbc.Connect( "127.0.0.1" , port ) )
					{
						dbc.Close( );
					}
					else
						files.Add( filename );
				}
				if( files.Count>0 )
				{
					try
					{
						try
						{
							using ( ServiceController sc = new ServiceController( firstsvr ) )
							{
							    if( sc.Status!=ServiceControllerStatus.Running )
							    {
									// The user is asked first when not elevated or when the OS
									// major version is below 6. Answering No ends setup with true.
									if( !xapiwin.is_runas_admin() || Environment.OSVersion.Version.Major < 6 )
										if( MessageBox.Show( "服务器组件丢失，是否自动修复？" , "询问" ,
											MessageBoxButtons.YesNo , MessageBoxIcon.Question ,
												MessageBoxDefaultButton.Button1 ) != DialogResult.Yes ) return true;
									// On OS major version 6 or later without admin rights, the
									// process is relaunched elevated and false is returned.
									if( !xapiwin.is_runas_admin() && !(Environment.OSVersion.Version.Major < 6) )
									{
										//需要管理员权限重新启动
										xapiwin.restart_as_admin( );
										return false;
									}
									try{
									    sc.Start( );
									    // Records the first service as started so the loop below
									    // skips it.
									    if( sc.Status == ServiceControllerStatus.Running ) updateapp += firstsvr;
									}catch{ }
							    }
							}
							dbc = new HttpConnection();
							// If the update host cannot be reached, the queued services are left
							// alone.
							if (!dbc.Connect("update.vendor.example", 7299))
								return true;
							foreach( string s in files )
							{
								zgFile file=base_function.GetFileInfo( s );
								// Skips an entry whose name appears in updateapp, using a
								// case-insensitive substring match.
								if( updateapp.ToLower().IndexOf( file.Name.ToLower() ) > -1 ) continue;
								upfile = NoName.ApplicationPath + "\\temp\\" + file.Name + ".upfile";
								using( ServiceController sc = new ServiceController( file.Name ) )
								{
									if( sc.Status != ServiceControllerStatus.Running )
									{
										try
										{
											sc.Start();
										}catch{}
										if( sc.Status != ServiceControllerStatus.Running )
										{
											if( xapiwin.is_runas_admin() )
											{ 
												try{
                           		                   sc.Start( );
												}catch{}
											}
										}
									}
								}
							}

							return true;
						}
						catch
						{
							// Any failure in this block still returns true, and the finally closes
							// the last HttpConnection opened.
							return true; 
						}
					}
					finally
					{
						if( dbc != null )
							dbc.Close( );

					}
				}

			}
			return true;
		}



	}
}
