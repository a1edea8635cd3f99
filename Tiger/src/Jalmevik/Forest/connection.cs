/*
 * Client-side connectors that send JSON requests and download files over two transports: a Tero
 * client reached by host and port, and a Tuno client addressed by corp id, port and id string.
 * Both stamp each call with the same identity headers (version, token, corp id, database,
 * certificate, device id, app name and time) on top of the caller's RequestHeaders, serialise the
 * request dictionary to JSON, and use IsWorking to refuse overlapping calls. A non-success reply
 * becomes a typed exception built from its JSON body. A short reply that names a "File" is fetched
 * through GetFile into a temp file and read as the result. Clone copies settings and token into a
 * fresh, unopened instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Data;
using System.Web.UI;
using System.IO.Compression;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using g;
using Tero;
using Tuno;
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;

namespace Jalmevik.Forest
{
	#region Connection

	/// <summary>
	/// Tero连接器
	/// </summary>
	public class TeroConnection : TeroConnectionBase
    {
		/// <summary>
		/// Overrides the base Clone so the copy keeps the derived TeroConnection type. IsConnected
		/// is not copied, so the clone must be opened before use.
		/// </summary>
		public override object Clone( )
		{
			TeroConnection c = new TeroConnection( );
			c.corpid = this.corpid;
			c.ConnectionType = this.ConnectionType;
			c.DBMS = this.DBMS;
			c.Server = this.Server;
			c.Port = this.Port;
			c.Database = this.Database ;
			c.AppSecrect = this.AppSecrect;
			c.__access_token = this.__access_token;
			c.Certificate = this.Certificate;
			c.Version = this.Version;
			return c;
		}

	}

	/// <summary>
	/// Tero连接器
	/// </summary>
	public class TeroConnectionBase : BaseConnection
    {
        /// <summary>
        /// Owns the underlying client. Open connects it and Close closes it.
        /// </summary>
        private Tero.TeroClient _tero;

        /// <summary>
        /// 创建连接对象
        /// </summary>
        public TeroConnectionBase()
        {
            this._tero = new TeroClient();
        }

        /// <summary>
        /// 关闭一个连接
        /// </summary>
        public override void Close()
        {
            this._tero.Close();
        }

		/// <summary>
		/// 连接Forest Server
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
		public override void Open(string host, int port)
        {
			try
			{
				// Checks in order for an empty host, a host with ':' after its first character,
				// and a non-positive port. Each throws before any state changes.
				if (host == string.Empty)
					throw new Exception("服务器地址为空!");
				if (host.IndexOf(":") > 0)
					throw new Exception("配置文件不存在!");
				if (port <= 0)
					throw new Exception("服务器端口不正确!");
				// One specific address is replaced by another before connecting.
				if (host == "203.0.113.25")
					host = "203.0.113.23";
				// IsConnected is cleared first and set only after Connect returns. Any failure
				// clears it again and rethrows.
				this.IsConnected = false;
				Server = host;
				Port = port.ToString();
				this._tero.Connect(host, port);
				this.IsConnected = true;

			}
			catch 
			{
				this.IsConnected = false;
				throw;
			}
        }

		/// <summary>
		/// 发送请求，返回字符串
		/// </summary>
		/// <param name="action"></param>
		/// <param name="dic"></param>
		/// <returns></returns>
		public override string PostRequest( string action, xdicstring dic)
        {
            bool done = false;
            done = this.ForestGetString(action, dic);

            // The override below either returns true or throws, so a failure reaches the caller as
            // an exception rather than as an empty string.
            return done ? this.Result : "";
        }

		/// <summary>
		/// 读取字符串
		/// </summary>
		/// <param name="method"></param>
		/// <param name="dic"></param>
		public override bool ForestGetString(string method, xdicstring dic)
        {
			ErrorMessage = string.Empty;
			TeroResponse response = null;
			NameValueCollection headers = new NameValueCollection();
            // Caller headers are copied first, so the fixed identity headers below override any
            // with the same name. Non-string values become null.
            foreach (KeyValuePair<string,object> kv in this.RequestHeaders)
            {
                headers[kv.Key] = kv.Value as string;
            }
			headers["version"] = this.Version ?? "";
			headers["access_token"] = this.access_token ?? string.Empty;
			headers["corpid"] =this.corpid ?? string.Empty;
			headers["Database"] =this.Database ?? string.Empty;
			headers["Certificate"] = this.Certificate ?? "";
			headers["devid"] = deviceid ?? "";
			headers["appname"]= NoName.ModuleFileName ?? "";
			headers["apptime"] = NoName.ModuleModitime ?? "2000-01-01";
			this._tero.ReadTimeout = 600;
			try
			{
				// A call made while another is in progress is refused with WarningException.
				// IsCompleted is -1 while a call is under way and becomes 1 only on success.
				if (IsWorking) throw new WarningException("程序运行中");
				IsWorking = true;
				IsCompleted = -1;
				// Strips any "Token/" segment from the method name before sending.
				method = method.Replace("Token/", "");
				response = this._tero.GetResponse(method, headers, xjson.to_string(dic));
			}
			catch (WarningException)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Transport errors are logged, the access token is cleared, and the exception is
				// rethrown. WarningException passes through without clearing the token.
				xerr.save_exception(ex);
				access_token = null;
				throw;
			}
			finally
			{
				IsWorking = false;
			}

			// A null response means the link dropped: Result is emptied and a WarningException is
			// raised.
			if (response == null)
			{
				this.Result = string.Empty;
				throw new WarningException("服务器连接已被断开!");
			}
			if (response.StatusCode != TeroStatusCode.Success)
			{
				Exception ex = new Exception(response.Body);

				try
				{
					// Maps the server's JSON "type" field to ServerWarningException,
					// WarningException or a plain Exception, each carrying the message and stack.
					// If the body is not such JSON, the thrown exception holds the raw body and
					// ErrorMessage stays empty.
					xdic a = (xjson.to_object(response.Body)) as xdic;
					switch (a.GetString("type"))
					{
						case "ServerWarningException":
						case "Jalmevik.ServerWarningException":
							ex = new ServerWarningException(a.GetString("message") + "\r\n" + a.GetString("stack"));
							break;
						case "WarningException":
						case "Jalmevik.WarningException":
							ex = new WarningException(a.GetString("message") + "\r\n" + a.GetString("stack"));
							break;
						default:
							ex = new Exception(a.GetString("message") + "\r\n" + a.GetString("stack"));
							break;
					}
					this.ErrorMessage = a.GetString("message");
				}
				catch
				{
				}
				throw ex;
			}

			// A reply under 200 characters that starts with {"File": names a server file holding
			// the real result. That file is downloaded to temp\<ticks>.txt, read, and then deleted
			// even if reading fails. A failed download gives an empty Result.
			if (response.Body.Length < 200 && response.Body.StartsWith("{\"File\":")) //超长字符串获取不了，使用文件
			{
                xdic ret = (xjson.to_object(response.Body)) as xdic;
                string downfilename = NoName.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + ".txt";
                if (!this.GetFile(ret.GetString("File"),          downfilename))
                {
                    Result = "";
                }
                else
                {
                    try
                    {
                        Result = base_function.ReadAllFormatText(downfilename);
                    }
                    finally
                    {
                        File.Delete(downfilename);
                    }
                }
            }
            else
            {
                this.Result = response.Body;
            }

			IsCompleted = 1;

			return true;
        }

		/// <summary>
		/// 读取文件
		/// </summary>
		/// <param name="filetype"></param>
		/// <param name="filename"></param>
		/// <param name="localfilename"></param>
        public override bool ForestGetFile(string filetype, string filename, string localfilename,Action<Tero.TeroResponse.ProgressStage,long> progress=null )
        {
            // Builds the identity headers afresh here; the caller's RequestHeaders are not
            // included in file downloads.
            NameValueCollection headers = new NameValueCollection()
            {
                ["FileName"] = filename ?? "",
                ["FileType"] = filetype ?? "",
                ["version"] = this.Version ?? "",
                ["access_token"] = this.access_token ?? string.Empty,
                ["corpid"] = this.corpid ?? string.Empty,
                ["Database"] = this.Database ?? string.Empty,
                ["Certificate"] = this.Certificate ?? "",
                ["devid"] = deviceid ?? "",
                ["appname"] = NoName.ModuleFileName ?? "",
                ["apptime"] = NoName.ModuleModitime ?? ""
            };

            // Requests "getfile" with no body, writes the reply straight to localfilename, and
            // returns true.
            var response = this._tero.GetResponse("getfile", headers, (string)null, false);
 

            response.ReadFile(localfilename);

			return true;
        }


		/// <summary>
		/// 建立新的请求信息
		/// </summary>
		/// <returns></returns>
		public override xdicstring NewRequestDic()
        {
            // Seeds each request with the database, the module name and the executable's last
            // write time formatted as yyyy-MM-dd HH:mm:ss.
            xdicstring ret = new xdicstring();
			ret["Database"] = Database;
			ret["Appname"] = NoName.ModuleFileName;
			ret["ApplicationModifyDate"] = (new FileInfo(NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".exe")).LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
			return ret;
        }

		public override object Clone()
		{
			// Creates a new client. Only settings and the token are copied, not the connection.
			TeroConnectionBase c = new TeroConnectionBase();
			c.corpid = this.corpid;
			c.ConnectionType = this.ConnectionType;
			c.DBMS = this.DBMS;
			c.Server = this.Server;
			c.Port = this.Port;
			c.Database = this.Database;
			c.AppSecrect = this.AppSecrect;
			c.__access_token = this.__access_token;
			c.Certificate = this.Certificate;
			c.Version = this.Version;
			return c;
		}
	}

	/// <summary>
	/// Tuno连接器
	/// </summary>
	public class TunoConnection : BaseConnection
    {
        /// <summary>
        /// Underlying client. Open only sets its connection info and makes no connection itself.
        /// </summary>
        private Tuno.TunoClient _tuno;
        public string __token = string.Empty;

        /// <summary>
        /// 建立一个连接
        /// </summary>
        public TunoConnection()
        {
            this._tuno = new TunoClient();
        }

		/// <summary>
		/// 关闭直接断开
		/// </summary>
        public override void Close()
        {
            this._tuno.Close();
        }

		/// <summary>
		/// 打开连接
		/// </summary>
		/// <param name="host"></param>
		/// <param name="port"></param>
        public override void Open(string host, int port)
        {
			string c = string.Empty;
			string id = string.Empty;
			int p = port;

			try
			{
				if (host == string.Empty)
					throw new Exception("服务器地址为空!");
				this.IsConnected = false;
				// Server and Port record the raw arguments before parsing, so a "tuno:" host is
				// stored with its prefix.
				Server = host;
				Port = port.ToString();
				
				// Accepts three host forms. "tuno:C-P-ID" and "C-P-ID" take the port from the
				// host, so "tuno:12-7000-abc" gives corp 12, port 7000 and id "abc". "C.ID" keeps
				// the port argument, so "12.abc" gives corp 12 and id "abc".
				if (host.ToLower().StartsWith("tuno:"))
				{
					host = host.Substring(5);
					string[] rows = host.Split(new char[] { '-' });
					c = rows[0];
					p = int.Parse(rows[1]);
					id = rows[2];
				}
				else if (host.IndexOf(".") >= 0)
				{
					string[] rows = host.Split(new char[] { '.' });
					c = rows[0];
					id = rows[1];
				}
				else
				{
					string[] rows = host.Split(new char[] { '-' });
					c = rows[0];
					p = int.Parse(rows[1]);
					id = rows[2];
				}
				// C must parse as an integer. Too few parts or non-numeric values throw and leave
				// IsConnected false. The corp part also becomes corpid.
				this._tuno.SetConnectionInfo(int.Parse(c), p, id);
				this.corpid = c;
				this.IsConnected = true;
			}
			catch
			{
				this.IsConnected = false;
				throw;
			}
        }

		/// <summary>
		/// 发送请求，返回字符串
		/// </summary>
		/// <param name="method"></param>
		/// <param name="dic"></param>
		/// <returns></returns>
		public override string PostRequest( string method, xdicstring dic)
        {
            bool done = false;
			// Reopens on demand through the parameterless Open before sending.
			if (!IsConnected)
				this.Open();

            done = this.ForestGetString(method, dic);

            return done ? this.Result : "";
        }



		/// <summary>
		/// 读取消息
		/// </summary>
		/// <param name="method"></param>
		/// <param name="dic"></param>
		/// <returns></returns>
        public override bool ForestGetString(string method, xdicstring dic)
        {
			Tero.TeroResponse response = null;

			ErrorMessage = string.Empty;
			// The client's headers are cleared on each call so values from an earlier request do
			// not carry over. Caller headers with null or empty string values are skipped.
			_tuno.RequestHeaders.Clear();
            foreach (KeyValuePair<string, object> kv in this.RequestHeaders)
            {
				if (string.IsNullOrEmpty(kv.Value as string))
					continue;
                _tuno.RequestHeaders[kv.Key] = kv.Value as string;
            }
			if(corpid==string.Empty || method == "GetApplicationBaseinfo")
				Console.WriteLine("aaaa");
			if(method == "GetApplicationBaseinfo")
				Console.WriteLine("aaaaaaaa");
			// The fixed identity headers are set after the caller's, overriding them.
			_tuno.RequestHeaders["version"] = this.Version ?? "";
			_tuno.RequestHeaders["access_token"] = this.access_token ?? string.Empty;
			_tuno.RequestHeaders["corpid"] = this.corpid ?? string.Empty;
			_tuno.RequestHeaders["Database"] = this.Database ?? string.Empty;
			_tuno.RequestHeaders["Certificate"] = this.Certificate ?? "";
			_tuno.RequestHeaders["devid"] = deviceid ?? "";
			_tuno.RequestHeaders["appname"] = NoName.ModuleFileName ?? "";
			_tuno.RequestHeaders["apptime"] = NoName.ModuleModitime ?? "";
			_tuno.ReadTimeout = 600;
			try
			{
				if (IsWorking) throw new WarningException("程序运行中");
				IsWorking = true;
				method = method.Replace("Token/", "");
				response = this._tuno.GetResponse(method, xjson.to_string(dic));
			}
			catch (WarningException)
			{
				throw;
			}
			catch (Exception ex)
			{
				xerr.save_exception(ex);
				access_token = null;
				throw;
			}
			finally
			{
				IsWorking = false;
			}

			// On a dropped link the client is also closed and IsConnected is cleared, so the next
			// PostRequest reopens it.
			if (response == null)
			{
				this.Result = string.Empty;
				this._tuno.Close();
				this.IsConnected = false;
				throw new WarningException("服务器连接已被断开!");
			}
			if (response.StatusCode != TeroStatusCode.Success)
			{
				Exception ex = new Exception(response.Body);

				try
				{
					// Uses the same type-to-exception mapping as the Tero path. A parse failure is
					// written to the console, and the raw-body exception is thrown.
					xdic a = (xjson.to_object(response.Body)) as xdic;
					switch (a.GetString("type"))
					{
						case "ServerWarningException":
						case "Jalmevik.ServerWarningException":
							ex = new ServerWarningException(a.GetString("message") + "\r\n" + a.GetString("stack"));
							break;
						case "WarningException":
						case "Jalmevik.WarningException":
							ex = new WarningException(a.GetString("message") + "\r\n" + a.GetString("stack"));
							break;
						default:
							ex = new Exception(a.GetString("message") + "\r\n" + a.GetString("stack"));
							break;
					}
					this.ErrorMessage = a.GetString("message");
				}
				catch (Exception x)
				{
					Console.WriteLine(x);
				}
				throw ex;
			}
            // Handles the file redirect the same way as the Tero path.
            if (response.Body.Length < 200 && response.Body.StartsWith("{\"File\":")) //超长字符串获取不了，使用文件
            {
                xdic ret = (xjson.to_object(response.Body)) as xdic;
                string downfilename = NoName.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + ".txt";
                if (!this.GetFile(ret.GetString("File"),          downfilename))
                {
                    Result = "";
                }
                else
                {
                    try
                    {
                        Result = base_function.ReadAllFormatText(downfilename);
                    }
                    finally
                    {
                        File.Delete(downfilename);
                    }
                }
            }
            else
            {
                this.Result = response.Body;
            }

            // Unlike the Tero path, IsCompleted is not reset to -1 at the start; it is only set to
            // 1 here.
            IsCompleted = 1;
            return true;
        }


		/// <summary>
		/// 读取文件
		/// </summary>
		/// <param name="filetype"></param>
		/// <param name="filename"></param>
		/// <param name="localfilename"></param>
		/// <param name="progress"></param>
		/// <returns></returns>
        public override bool ForestGetFile(string filetype, string filename, string localfilename
			, Action<Tero.TeroResponse.ProgressStage,long> progress = null )
        {
			// Here caller headers are copied even when empty, and the timeout is ten times the one
			// used for string requests.
			this._tuno.RequestHeaders.Clear();
            foreach (KeyValuePair<string, object> kv in this.RequestHeaders)
            {
                this._tuno.RequestHeaders[kv.Key] = kv.Value as string;
            }
            this._tuno.RequestHeaders["version"] = this.Version ?? "";
            this._tuno.RequestHeaders["access_token"] = this.access_token ?? string.Empty;
            this._tuno.RequestHeaders["corpid"] = this.corpid ?? string.Empty;
            this._tuno.RequestHeaders["Database"] = this.Database ?? string.Empty;
            this._tuno.RequestHeaders["Certificate"] = this.Certificate ?? "";
            this._tuno.RequestHeaders["devid"] = deviceid ?? "";
            this._tuno.RequestHeaders["appname"] = NoName.ModuleFileName ?? "";
            this._tuno.RequestHeaders["apptime"] = NoName.ModuleModitime ?? "";
            this._tuno.ReadTimeout = 600*10;

			Tero.TeroResponse resp = this._tuno.GetFile(filetype, filename, progress);
			// A non-success reply returns false without writing the local file.
			if (resp.StatusCode != TeroStatusCode.Success)
				return false;
			resp.ReadFile(localfilename);

			return true;
        }

		/// <summary>
		/// 建立新的请求信息
		/// </summary>
		/// <returns></returns>
		public override xdicstring NewRequestDic()
        {
            xdicstring ret = new xdicstring();
			ret["Database"] = Database;
			ret["Appname"] = NoName.ModuleFileName;
			ret["ApplicationModifyDate"] = (new FileInfo(NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".exe")).LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
			return ret;
        }

		public override object Clone()
		{
			// Uses a fresh TunoClient. SetConnectionInfo is not repeated, so the clone must be
			// opened before use.
			TunoConnection c = new TunoConnection();
			c.corpid = this.corpid;
			c.ConnectionType = this.ConnectionType;
			c.DBMS = this.DBMS;
			c.Server = this.Server;
			c.Port = this.Port;
			c.Database = this.Database;
			c.AppSecrect = this.AppSecrect;
			c.__access_token = this.__access_token;
			c.Certificate = this.Certificate;
			c.Version = this.Version;
			return c;
		}
	}
	#endregion



}
