/*
 * Client side of a small HTTP/1.1 exchange over one raw TCP socket. Connect opens the socket;
 * PostString and PostFile build a request for path /Server/Token/<command>, url-encode the form,
 * ioniz1-encode it, and pass it to get_result. get_result hands the request to read_response,
 * which sends it, parses the status line and headers into fields, and calls a body reader that
 * leaves the result in _body. The asynchronous overloads run the same get_result on a task and
 * report through callbacks. Request and response state lives in instance fields, so calls on one
 * instance must not overlap, and Connect must come before any request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using g;

namespace Jalmevik.FWS
{
	public class fclient : IDisposable
	{
		/// <summary>
		/// Number of extra attempts after the first; at 0 the request loop in get_result runs once.
		/// </summary>
		private const int _retry_times = 0;
		static fclient()
		{
			// Debug logging is switched on for all instances when a debug.cfg file exists in the
			// log base path; the check runs once, when the type is first used.
			_wlog = File.Exists(Path.Combine(xlog.basepath, "debug.cfg"));
		}
		Socket _socket;         //连接
		NameValueCollection _headers = new NameValueCollection();

		progress_delegate _progress;
		xdicstring _dicform;
		/// <summary>
		/// Stays 0 when no status line was read or when the request failed; only 200 counts as
		/// success.
		/// </summary>
		int _status_code;       //返回结果
		int _content_length;
		string _content_encoding;
		string _zip_type;
		/// <summary>
		/// Result of the last request: the decoded response text, a downloaded file path, or error
		/// text set by set_error or the retry loop.
		/// </summary>
		string _body;

		int _uuid = 0;
		static bool _wlog;
		System.IO.StreamWriter _dbg_ws = null; //default null

		#region public
		public string Host { get; set; } = string.Empty;  //连接使用
		public int Port { get; set; } = 0;

		/// <summary>
		/// 是否在此对象上已经建立连接
		/// </summary>
		public virtual bool IsConnected
		{
			get
			{
				if (_socket == null) return false;
				try
				{
					// Socket.Connected reflects the state as of the last send or receive, so a
					// peer that dropped silently can still read as connected.
					return _socket.Connected;
				}
				catch (SocketException) //为防止内存泄漏，用try-catch捕获异常。
				{
					return false;
				}
			}
		}

		public int ConnectTimeout { get; set; } = 30; //sec

		public fclient()
		{
			if (_wlog)
			{
				// Each instance writes its own log, fclient.<hash of a new GUID>.log, flushed
				// after every line.
				_uuid = Guid.NewGuid().GetHashCode();
				_dbg_ws = new StreamWriter(System.IO.Path.Combine(xlog.basepath, "fclient." + _uuid.ToString() + ".log"));
				_dbg_ws.AutoFlush = true;
				_dbg_ws.WriteLine("open");
				_dbg_ws.Flush();
			}
		}

		public fclient(string host, int port)
		: this()
		{
			Host = host;
			Port = port;
		}

		public void Dispose()
		{
			Close();
			_dbg_ws?.WriteLine($"dispose {Host}:{Port}");
			_dbg_ws?.Close();
		}

		/// <summary>
		/// 连接服务端
		/// </summary>
		public virtual void Connect()
		{
			_dbg_ws?.WriteLine($"connecting {Host}:{Port}");
			if (_socket != null)
			{
				Close();
			}
			IPAddress addr;
			debug("connect", "+---> {0}:{1}", Host, Port);
			// The first resolved address is used only to pick IPv4 or IPv6 for the socket; the
			// connect call itself is given the host name.
			addr = Dns.GetHostAddresses(Host).FirstOrDefault();
			if (addr.AddressFamily == AddressFamily.InterNetworkV6)
			{
				_socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
			}
			else
			{
				_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			}
			// ConnectTimeout is passed in seconds. A failed connect is only logged here; the next
			// request then meets the IsConnected check in read_response.
			bool b = xapi.Connect(_socket, Host, Port, ConnectTimeout);
			if (b)
			{
				// Windows tcp_keepalive block of three 32-bit values: on (1), 30000 ms of idle
				// time before the first probe, and 30000 ms between probes.
				byte[] inValue = new byte[12];
				BitConverter.GetBytes(1).CopyTo(inValue, 0);
				BitConverter.GetBytes(30000).CopyTo(inValue, 4);
				BitConverter.GetBytes(30000).CopyTo(inValue, 8);
				_socket.IOControl(IOControlCode.KeepAliveValues, inValue, null);
			}
			debug("connect", "+{2}-> {0}:{1}", Host, Port, b ? "OK" : "EE");
			_dbg_ws?.Flush();
		}

		/// <summary>
		/// 连接服务端
		/// </summary>
		public void Connect(string host, int port)
		{
			Host = host;
			Port = port;
			Connect();
		}

		public virtual void Close()
		{
			if (_socket == null) return;
			_dbg_ws?.WriteLine($"close {Host}:{Port}");
			debug("close", "----> {0}:{1}", Host, Port);
			if (_socket != null)
			{
				try
				{
					// Shutdown and Close can throw on a broken socket; the errors are swallowed so
					// the socket is still disposed and the field cleared.
					_socket.Shutdown(SocketShutdown.Both);
				}
				catch { }
				try
				{
					_socket.Close();
				}
				catch { }
				_socket.Dispose();
				_socket = null;
			}
			debug("close", "-OK-> {0}:{1}", Host, Port);
		}
		#endregion

		#region func
		/// <summary>
		/// 执行一条命令1
		/// </summary>
		/// <param name="command">命令的名称</param>
		/// <param name="dicform"></param>
		/// <returns></returns>
		public Tuple<bool, string> PostString(string command, xdicstring dicform)
		{
			string jsonform = xjson.stringify(dicform);
			_dbg_ws?.WriteLine("start PostString " + command + ":" + jsonform);
			dbgchunk dc = new dbgchunk();
			dc.uuid = _uuid;
			dc.command = command;
			dc.qs = jsonform;
			// Only this synchronous path passes a dbgchunk, so only its large responses can be
			// dumped by read_stream.
			var r = get_result("POST", command, dicform, read_body_string, null, dc);
			_dbg_ws?.WriteLine($"complete PostString {r.Item1}:{xapi.left(r.Item2, 100)}");
			_dbg_ws?.Flush();
			return r;
		}

		/// <summary>
		/// 执行一条命令2
		/// </summary>
		/// <param name="command">命令的名称</param>
		/// <param name="dicform"></param>
		/// <param name="fnsuccess"></param>
		/// <param name="fnfail"></param>
		/// <param name="fnprogress"></param>
		public void PostString(string command, xdicstring dicform, Action<string> fnsuccess, Action<string> fnfail = null, progress_delegate fnprogress = null)
		{
			_dbg_ws?.WriteLine("do PostString " + command);
			// Returns at once; fnsuccess or fnfail runs later on a pool thread, not on the
			// caller's thread.
			get_result_async("POST", command, dicform, read_body_string, fnprogress, get_result, fnsuccess, fnfail);
		}

		/// <summary>
		/// 发送一个文件1
		/// </summary>
		/// <returns></returns>
		public Tuple<bool, string> PostFile(string filetype, string filename, string localfilename)
		{
			_dbg_ws?.WriteLine("start PostFile " + filetype + ":" + filename + ":" + localfilename);
			// On success the returned string is the local file path; on failure it is the server's
			// error text.
			var r = get_result("POST", "GetFile", get_file_form(filetype, filename, localfilename), read_body_file, null);
			_dbg_ws?.WriteLine($"complete PostFile {r.Item1}:{r.Item2.Length}");
			return r;
		}

		/// <summary>
		/// 发送一个文件2
		/// </summary>
		/// <returns></returns>
		public void PostFile(string filetype, string filename, string localfilename, Action<string> fnsuccess, Action<string> fnfail = null, progress_delegate fnprogress = null)
		{
			_dbg_ws?.WriteLine("do PostFile " + filetype + ":" + filename + ":" + localfilename);
			get_result_async("POST", "GetFile", get_file_form(filetype, filename, localfilename), read_body_file, fnprogress, get_result, fnsuccess, fnfail);
		}

		/// <summary>
		/// 发送一个文件，用于上传。
		/// </summary>
		/// <returns></returns>
		public void UploadFile(string filetype, string filename, string localfilename)
		{
			// Writes headers and then the raw file bytes, without the ioniz1 body encoding used by
			// get_result, then reads the response so the next request on the socket reads its own.
			_dbg_ws?.WriteLine("do UploadFile " + filetype + ":" + filename + ":" + localfilename);
			MemoryStream ms = new MemoryStream();
			ms.write_http("{0} /{1}/{2}/{3} HTTP/1.1\r\n", "POST", "Server", "Token", "UploadFile");
			ms.write_http("Host: {0}", Host);
			if (Port != 80) ms.write_http(":{0}", Port);
			ms.write_http("\r\n");
			ms.write_http("X-File-Type: {0}\r\n", filetype);
			ms.write_http("X-File-Name: {0}\r\n", filename);
			// Content-Length is the file size on disk, so the file must not change before the send
			// loop finishes.
			ms.write_http("Content-Length: {0}\r\n", new FileInfo(localfilename).Length);
			ms.write_http("\r\n");
			_socket.Send(ms.GetBuffer(), (int)ms.Length, SocketFlags.None);
			using (FileStream fs = File.OpenRead(localfilename))
			{
				byte[] buf = new byte[4096];
				while (true)
				{
					int ms_readed = fs.Read(buf, 0, 4096);
					if (ms_readed == 0) break;
					_socket.Send(buf, 0, ms_readed, SocketFlags.None);
				}
			}
			// An empty request buffer makes read_response send nothing and only read the reply;
			// the reply lands in _body but is not returned.
			read_response(new MemoryStream(), read_body_string);
		}
		#endregion

		#region inner
		delegate Tuple<bool, string> get_result_delegate(string method, string command, xdicstring dicform, read_body_delegate read_body, progress_delegate progress, dbgchunk chunk);

		/// <summary>
		/// 发送一个命令，获取执行结果
		/// </summary>
		/// <param name="method"></param>
		/// <param name="command"></param>
		/// <param name="dicform"></param>
		/// <param name="read_body"></param>
		/// <param name="progress"></param>
		/// <param name="chunk"></param>
		/// <returns></returns>
		private Tuple<bool, string> get_result(string method, string command, xdicstring dicform, read_body_delegate read_body, progress_delegate progress, dbgchunk chunk = null)
		{
			debug("get_result", "++>> {0} {1}", method, command);
			// Kept in fields because read_response, read_body_file and read_stream read them from
			// there.
			_progress = progress;
			_dicform = dicform;
			_progress?.Invoke(fclient_progress_stage.start);
			MemoryStream ms = new MemoryStream();
			//先传送请求头
			_progress?.Invoke(fclient_progress_stage.req_head);
			// With method POST and command Ping, the request line is POST /Server/Token/Ping
			// HTTP/1.1.
			ms.write_http("{0} /{1}/{2}/{3} HTTP/1.1\r\n", method, "Server", "Token", command);
			ms.write_http("Host: {0}", Host);
			// Port 80 stays implicit; host srv on port 8080 gives Host: srv:8080.
			if (Port != 80) ms.write_http(":{0}", Port);
			ms.write_http("\r\n");
			ms.write_http("Accept-Encoding: ioniz1\r\n");
			ms.write_http("Content-Encoding: ioniz1\r\n");
			ms.write_http("Content-Type: application/x-www-form-urlencoded\r\n");
			MemoryStream ms_body = null;
			_progress?.Invoke(fclient_progress_stage.req_body);
			//然后传送数据部分
			if (_dicform != null)
			{
				// Content-Length is the length after ioniz1 encoding, not the length of the
				// url-encoded text.
				string bodydata = fhelper.dic_to_urlencoded(_dicform);
				MemoryStream msraw = new MemoryStream();
				msraw.write(bodydata, Encoding.Default);
				ms_body = new MemoryStream();
				_progress?.Invoke(fclient_progress_stage.req_body_encode);
				msraw.Position = 0;
				fencodings.ioniz1(msraw, ms_body);
				ms.write_http("Content-Length: {0}\r\n", ms_body.Length);
			}
			else
			{
				ms.write_http("Content-Length: 0\r\n");
			}
			ms.write_http("\r\n");
			if (ms_body != null)
			{
				ms_body.Position = 0;
				ms_body.WriteTo(ms);
			}
			// Reset so the failure text below can tell whether a status line was parsed before the
			// error.
			_status_code = 0;
			for (int retry = 0; retry <= _retry_times; retry++)
			{
				if (retry == 0)
				{
					debug("get_result", "reading...");
				}
				try
				{
					read_response(ms, read_body, chunk);
					break;
				}
				catch (fc_inner_ex ex)
				{
					xlog.write(xloglevel.error, ex.Message);
					if (!ex.need_retry)
					{
						set_error(ex);
						break;
					}
				}
				catch (SocketException ex)
				{
					deal_socket_ex(ex);
				}
				catch (IOException ex)
				{
					if (ex.InnerException != null && ex.InnerException is SocketException)
					{
						var socketEx = ex.InnerException as SocketException;
						deal_socket_ex(socketEx);
					}
					else
					{
						deal_general_ex(ex);
						break;
					}
				}
				catch (Exception ex)
				{
					deal_general_ex(ex);
					break;
				}
				// After the last attempt the body reports a transfer or command failure if a
				// status line had arrived, otherwise that the server could not be reached; status
				// 0 marks the call as failed.
				if (retry + 1 > _retry_times)
				{
					if(_status_code>0)
					{
						_body = "ERROR\n数据传输或命令执行失败。\n";
					}
					else
					{
						_body = "ERROR\n无法连接服务器。\n";
					}
					_status_code = 0;
					break;
				}
				debug("get_result", "retry the {0}(th) time...", retry + 1);																		 
				Connect();									  
			}
			_progress?.Invoke(fclient_progress_stage.finish);
			// Any status other than 200 returns the server's body as the failure text.
			bool success = _status_code == 200;
			debug("get_result", "-->> {0}", success ? "OK" : "ERROR");
			return Tuple.Create(success, _body);
		}

		/// <summary>
		/// 发送一个命令，获取执行结果
		/// </summary>
		/// <param name="method"></param>
		/// <param name="command"></param>
		/// <param name="dicform"></param>
		/// <returns></returns>
		private void get_result_async(string method, string command, xdicstring dicform, read_body_delegate read_body, progress_delegate progress, get_result_delegate func, Action<string> fnsuccess, Action<string> fnfail)
		{
			Task.Factory.StartNew(cc);
			void cc()
			{
				try
				{
					// No dbgchunk is passed, so asynchronous responses are never dumped.
					var r = func(method, command, dicform, read_body, progress, null);
					if (r.Item1)
					{
						fnsuccess?.Invoke(r.Item2);
					}
					else
					{
						fnfail?.Invoke(r.Item2);
					}
				}
				catch (Exception ex)
				{
					// Exceptions from get_result or from fnsuccess itself are logged, saved and
					// passed to fnfail as text; a throwing fnfail is only saved, so nothing
					// escapes the task.
					string s = xerr.get_ex_text(ex);
					xlog.write(xloglevel.error, s);
					xerr.save(ex);
					try
					{
						fnfail?.Invoke(s);
					}
					catch (Exception ex2)
					{
						xerr.save(ex2);
					}
				}
			}
		}

		/// <summary>
		/// 读取返回内容
		/// </summary>
		/// <param name="ms"></param>
		/// <returns></returns>
		private void read_response(MemoryStream ms, read_body_delegate read_body, dbgchunk chunk = null)
		{
			// Without a connected socket the attempt fails with a retryable fc_inner_ex before
			// anything is sent.
			if (!IsConnected) throw new fc_inner_ex("1958G1160918");
			//发送请求
			_progress?.Invoke(fclient_progress_stage.req_send);
			_socket.Send(ms.GetBuffer(), (int)ms.Length, SocketFlags.None);
			_progress?.Invoke(fclient_progress_stage.res_recv);
			// The false argument leaves ownership of the socket here, so disposing the
			// NetworkStream keeps the connection open.
			using (NetworkStream socket1 = new NetworkStream(_socket, false))
			{
				//读取响应代码
				string line1 = socket1.read_http();
				if (line1 == null) throw new fc_inner_ex("1637G1160918");
				// Requires HTTP/1.1, a three-digit code and a reason of only letters and spaces:
				// HTTP/1.1 404 Not Found gives 404, while a status line with no reason text is
				// rejected.
				var m = Regex.Match(line1, @"^HTTP/1\.1 (\d{3}) [A-Za-z ]+$");
				if (!m.Success) throw new fc_inner_ex("1638G1160918:" + line1);
				_status_code = int.Parse(m.Groups[1].Value);
				//读取响应头
				_progress?.Invoke(fclient_progress_stage.res_head);
				_headers.Clear();
				// Headers are read up to the first empty line; the name is the text before the
				// first colon, and one space after the colon is skipped, so X-Zip-Type: deflate1
				// gives deflate1.
				while (!string.IsNullOrEmpty((line1 = socket1.read_http())))
				{
					int pos = line1.IndexOf(':');
					if (pos == -1) throw new fc_inner_ex("1639G1160918:" + line1);
					string headerKey = line1.Substring(0, pos);
					pos++;
					if (line1[pos] == ' ')
					{
						pos++;
					}
					string headerValue = line1.Substring(pos);
					_headers.Add(headerKey, headerValue);
				}
				_dbg_ws?.WriteLine("header uuid " + _headers["X-UUID"]);
				// A missing Content-Length counts as 0, so the body readers read nothing from the
				// stream.
				_content_length = int.Parse(_headers["Content-Length"] ?? "0");
				_content_encoding = _headers["Content-Encoding"] ?? string.Empty;
				_zip_type = _headers["X-Zip-Type"] ?? string.Empty;
				//读取响应数据
				_progress?.Invoke(fclient_progress_stage.res_body, _content_length);
				read_body(socket1, chunk);
			}
		}

		/// <summary>
		/// 读取字符串返回
		/// </summary>
		/// <param name="socket1"></param>
		private void read_body_string(NetworkStream socket1, dbgchunk chunk)
		{
			body_streams ps = new body_streams();
			if (_content_length > 0)
			{
				ps.ms1 = new MemoryStream();
				try
				{
					read_stream(socket1, ps.ms1, _content_length, chunk);
				}
				catch (IOException)
				{
					// A body cut short becomes a retryable fc_inner_ex, which get_result treats
					// like other transfer failures.
					throw new fc_inner_ex("1655G1160918");
				}
				_progress?.Invoke(fclient_progress_stage.res_body_decode);
				if (_content_encoding == "ioniz1")
				{
					decode_body(ref ps);
				}
				else
				{
					//压缩格式判断
					//如果是未经压缩的返回方式，那么也是没有压缩格式头和压缩格式的
					var buffer = ps.ms1.GetBuffer();
					var len = ps.ms1.Length;
					if (len > 1 && buffer[0] == 0x50 && buffer[1] == 0x4B)
					{
						decode_body(ref ps);
					}
					else
					{
						ps.msout = ps.ms1;
					}
				}
				_body = Encoding.UTF8.GetString(ps.msout.ToArray());
			}
			else
			{
				_body = string.Empty;
			}
		}

		/// <summary>
		/// 读取文件返回
		/// </summary>
		/// <param name="socket1"></param>
		private void read_body_file(NetworkStream socket1, dbgchunk chunk)
		{
			// The target path comes from the form built by get_file_form; the body is first saved
			// beside it under a temporary name.
			var filename_in = _dicform["_local_file_name_"];
			var filename_tmp = filename_in + ".106291852.tmp";
			using (FileStream fs_tmp = System.IO.File.Create(filename_tmp))
			{
				read_stream(socket1, fs_tmp, _content_length);
			}
			_progress?.Invoke(fclient_progress_stage.res_body_decode);
			// Any existing file at the target is deleted before the unpacked or moved result takes
			// its place.
			xapi.del(filename_in);
			//ionic1p已被加载，加载sharp1p会产生冲突
			if (_zip_type == "sharp1p")
			{
				xapi.del(filename_tmp);
				throw new NotImplementedException(_zip_type);
			}
			else if (_zip_type == "ionic1p" || _zip_type == "1")
			{
				// Both ionic1p and 1 are unpacked with unioniz1 from the temporary file into the
				// target.
				fencodings.unioniz1(filename_tmp, filename_in);
				xapi.del(filename_tmp);
			}
			else if (_zip_type == "deflate1")
			{
				fencodings.undeflate(filename_tmp, filename_in);
				xapi.del(filename_tmp);
			}
			else
			{
				// With no X-Zip-Type, or an unknown one, the received bytes are the file itself.
				File.Move(filename_tmp, filename_in);
			}
			// On 200 the result is the file path; otherwise the file holds the server's error
			// text, which becomes the result, and the file is deleted.
			if (_status_code == 200)
			{
				_body = filename_in;
			}
			else
			{
				_body = File.ReadAllText(filename_in);
				xapi.del(filename_in);
			}
		}

		/// <summary>
		/// 读取流
		/// </summary>
		/// <param name="sin"></param>
		/// <param name="sout"></param>
		/// <param name="length"></param>
		private void read_stream(Stream sin, Stream sout, int length, dbgchunk chunk = null)
		{
			Stream chunk_stream = null;
			// The dump happens only with debug logging on, a dbgchunk, and more than 4194304
			// bytes. The command and form go to a .txt file and the raw body to a .zip file.
			if (_dbg_ws != null && chunk != null && length > (4 * 1024 * 1024))
			{
				var strcommand = chunk.command + "\r\n" + chunk.qs;
				_dbg_ws?.WriteLine("**** COMMAND: " + strcommand);
				string tmp_name = System.IO.Path.Combine(xlog.basepath, "outofmem." + chunk.uuid.ToString() + "." + Guid.NewGuid().GetHashCode());
				System.IO.File.WriteAllText(tmp_name + ".txt", strcommand);
				chunk_stream = File.Create(tmp_name + ".zip");
			}
			byte[] buffer = new byte[4096];
			int pos = 0;
			int percent = 0;
			while (pos < length)
			{
				// Never reads past length, so bytes that follow the body stay in the socket.
				int conn_readed = sin.Read(buffer, 0, Math.Min(length - pos, buffer.Length));
				if (conn_readed == 0)
				{
					chunk_stream?.Close();
					throw new IOException("connection closed before the body was complete");
				}
				sout.Write(buffer, 0, conn_readed);
				chunk_stream?.Write(buffer, 0, conn_readed);
				pos += conn_readed;
				if (_progress != null)
				{
					// Progress is reported only when the whole percent changes: a 10000-byte body
					// reports 40 after 4096 bytes, 81 after 8192 and 100 at the end.
					int new_percent = (int)(pos * 100.0 / length);
					if (new_percent != percent)
					{
						_progress(fclient_progress_stage.res_body_read, new_percent);
						percent = new_percent;
					}
				}
			}
			chunk_stream?.Close();
		}
		#endregion

		#region helper
		xdicstring get_file_form(string filetype, string filename, string localfilename)
		{
			xdicstring dicform = new xdicstring();
			// Asks the server for a deflate1 body; _local_file_name_ rides in the same dictionary
			// so read_body_file knows where to write.
			dicform["zip"] = "deflate1";
			dicform["type"] = filetype;
			dicform["name"] = filename;
			dicform["_local_file_name_"] = localfilename;
			return dicform;
		}

		void deal_socket_ex(SocketException ex)
		{
			// Socket errors are only logged; get_result sets the failure body once the attempts
			// end.
			xlog.write(xloglevel.error, "{0}({1}) {2}", ex.SocketErrorCode, (int)ex.SocketErrorCode, ex.Message);
		}

		void deal_general_ex(Exception ex)
		{
			xlog.write(xloglevel.error, xerr.get_ex_text(ex));
			xerr.save(ex);
			// Replaces _body with the exception's type, message and stack trace.
			set_error(ex);
		}

		void set_error(Exception ex, int statusCode = 0)
		{
			// Status 0 makes the call report failure even after a 200 status line.
			set_error(ex.GetType().ToString(), ex.Message, ex.StackTrace, statusCode);
		}

		void set_error(string type, string message, string stackTrace = null, int statusCode = -1)
		{
			// The body holds type, message and stack trace on three lines; the default statusCode
			// of -1 leaves _status_code unchanged.
			_body = xapi.encode_single_line(type) + "\n" + xapi.encode_single_line(message) + "\n" + xapi.encode_single_line(stackTrace);
			if (statusCode != -1)
			{
				_status_code = statusCode;
			}
		}

		void debug(string cateogry, string format, params object[] args)
		{
			string local_ep = "0.0.0.0:0"; //not null 
			// Reading the endpoint of a disposed socket can throw; the catch keeps the placeholder
			// text.
			try { local_ep = _socket?.LocalEndPoint?.ToString(); } catch { }
			xlog.debug("<{3}> fclient.{0} {1} {2}", cateogry, local_ep, string.Format(format, args), Thread.CurrentThread.ManagedThreadId);
		}
		#endregion

		/// <summary>
		/// read body delegate
		/// </summary>
		delegate void read_body_delegate(NetworkStream s, dbgchunk chunk);

		/// <summary>
		/// 进度事件代理
		/// </summary>
		public delegate void progress_delegate(fclient_progress_stage stage, int value = -1);

		class dbgchunk
		{
			public int uuid;
			public string command;
			public string qs;
		}

		/// <summary>
		/// Rewinds ms1 and unpacks it with unioniz1 into a new msout; ref lets the caller's struct
		/// see the new stream.
		/// </summary>
		private static void decode_body(ref body_streams a)
		{
			a.msout = new System.IO.MemoryStream();
			a.ms1.Position = 0;
			fencodings.unioniz1(a.ms1, a.msout);
		}
		/// <summary>
		/// Holds the raw received body and the decoded output; when no decoding is needed, both
		/// fields point to the same stream.
		/// </summary>
		struct body_streams
		{
			public System.IO.MemoryStream msout; public System.IO.MemoryStream ms1;
		};
	}
}
