/*
 * Runs a TCP listener whose accept loop starts one background thread per connection, and gives
 * each connection a fresh fcontext and a new TToken that point at each other. The first byte of a
 * connection chooses the path. A space hands the socket to TeroSocket. Any other byte is kept as
 * the start of an HTTP request line, and the connection then loops through read_request, dispatch
 * and send_response until keep-alive ends. The token's connected hook runs once before any request
 * is served. If it throws, that exception answers the first request and the connection closes.
 * token_command finds token methods by reflection and is shared by HTTP dispatch and the Tero
 * fallback tero_command. Both run needcheckauthen first unless the method carries
 * PublicCommandAttribute. The context's request, response and streams are reused for every request
 * on a connection, so each request path resets them before use.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using g;
using Gob;
using Gob.Net;
using Jalmevik.FWS;
using Tero;

namespace Jalmevik.Forest
{
	/// <summary>
	/// Forest 服务器：在一个端口上同时接受 http 与 Tero 请求，每个连接一个线程、一个令牌。
	/// 连接的第一个字节为空格(0x20)时按 Tero 协议交给 TeroSocket；否则按 http/1.1 解析（可保持连接），
	/// 请求体按 Content-Encoding(ioniz1/deflate) 解开；/Server/Token/&lt;命令&gt; 先找令牌的公开命令，再交给 Broker 路由。
	/// 出错时以 500 和 json {type,message,stack} 作答；没有路由时 404。
	/// </summary>
	public class ForestServer<TToken> : fserver where TToken : ForestToken, new()
	{
		/// <summary>
		/// This field also acts as the run flag. An accept loop keeps going only while the field
		/// still refers to the socket that loop was started with, so stop() or a later start() ends
		/// the loop.
		/// </summary>
		private Socket _listener = null;

		public override void start(IPEndPoint localEP)
		{
			Socket listener = new Socket(localEP.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			listener.Bind(localEP);
			// Up to 512 pending connections can wait in the backlog until Accept takes them.
			listener.Listen(512);
			_listener = listener;
			// Accepting runs on its own background thread so start returns at once, and the thread
			// does not keep the process alive.
			Thread thread = new Thread(() => accept(listener));
			thread.IsBackground = true;
			thread.Start();
		}

		public override void stop()
		{
			// The field is cleared before Close, so the accept loop treats the exception from its
			// blocked Accept as shutdown rather than as an error.
			Socket listener = _listener;
			_listener = null;
			try { listener?.Close(); }
			catch { }
		}

		void accept(Socket listener)
		{
			while (_listener == listener)
			{
				Socket socket = null;
				try
				{
					socket = listener.Accept();
				}
				catch (Exception ex)
				{
					// Once stop() has cleared or replaced _listener, a failing Accept ends the
					// loop. Any other failure is logged and accepting continues.
					if (_listener != listener) break;
					xlog.write(xloglevel.error, "accept: " + ex.Message);
					continue;
				}
				// socket is declared inside the loop body, so each thread's lambda captures its
				// own connection.
				Thread thread = new Thread(() => handle(socket));
				thread.IsBackground = true;
				thread.Start();
			}
		}

		/// <summary>
		/// 处理一个连接：令牌的 OnConnected 拒绝时（如数据库未连接），以它的异常回答第一个请求并断开。
		/// </summary>
		void handle(Socket socket)
		{
			fcontext context = new fcontext();
			TToken token = new TToken();
			bool connected = false;
			context.Socket = socket;
			context.Token = token;
			// The token reaches the request and response through Context, which token commands
			// rely on.
			token.Context = context;
			try
			{
				context.clientepstr = socket.RemoteEndPoint.ToString();
				context.openlog();
				// One byte is read first to choose the protocol. Zero bytes means the peer closed
				// without sending anything. The finally block still closes the socket, and
				// closed() is skipped because connected is still false.
				if (socket.Receive(context.Buffer, 0, 1, SocketFlags.None) <= 0) return;
				Exception refused = null;
				try
				{
					// connected is set only when the hook returns normally, so closed() runs in
					// finally only for tokens that accepted the connection.
					token.connected();
					connected = true;
				}
				catch (Exception ex)
				{
					refused = ex;
				}

				if (context.Buffer[0] == (byte)' ')
				{
					context._tero_socket = true;
					if (refused != null)
						tero_refuse(socket, refused);
					else
						new TeroSocket { _redirect_from_http = true, _unrouted = (path, req) => tero_command(context, token, path, req) }.Handle(socket, RequestFrom.TERO);
					return;
				}

				// The stream does not own the socket, so disposing it leaves the socket for the
				// finally block to shut down and close.
				using (NetworkStream ns = new NetworkStream(socket, false))
				{
					// The byte already consumed is put in front of the first request line only.
					// first is emptied after the first request is read.
					string first = Encoding.Default.GetString(context.Buffer, 0, 1);
					while (true)
					{
						bool keep;
						try
						{
							if (!read_request(context, ns, first, out keep)) break;
							first = string.Empty;
							if (refused == null)
								dispatch(context, token);
							else
							{
								// A refused connection answers one request with the refusal error
								// and then closes.
								keep = false;
								write_error(context, refused);
							}
						}
						catch (Exception ex)
						{
							// A failure while reading or dispatching still gets an error reply,
							// but the connection closes after it.
							keep = false;
							write_error(context, ex);
						}
						// When a handler sets directoutput, no response is sent here and the
						// connection loop ends.
						if (context.directoutput) break;
						send_response(context, keep);
						if (!keep) break;
					}
				}
			}
			catch (Exception ex)
			{
				// Failures outside the per-request try, such as reading RemoteEndPoint or sending
				// a response, are only logged.
				fhelper.logWrite(context, xloglevel.error, "{0} {1}", ex.GetType(), ex.Message);
			}
			finally
			{
				if (connected)
				{
					try { token.closed(); }
					catch { }
				}
				// Shutdown failures are ignored so that Close and closelog still run.
				try { socket.Shutdown(SocketShutdown.Both); }
				catch { }
				socket.Close();
				try { context.closelog(); }
				catch { }
			}
		}

		/// <summary>
		/// 读一个 http 请求（请求行、请求头、请求体）到 context.Request；连接已结束时返回 false。
		/// </summary>
		bool read_request(fcontext context, NetworkStream ns, string first, out bool keep)
		{
			frequest request = context.Request;
			fresponse response = context.Response;
			keep = false;
			// Every per-request field of the shared request, response and swap stream is cleared
			// here before parsing begins.
			context.reset();
			context.directoutput = false;
			context.SwapStream.SetLength(0);
			request.Headers.Clear();
			request._rawBody = new byte[0];
			request._rawForm = null;
			response.Headers.Clear();
			response.OutputStream.SetLength(0);
			response.StatusCode = 200;

			string line = ns.read_http();
			// A null line means the stream has ended. handle then leaves its loop without sending
			// a response.
			if (line == null) return false;
			line = first + line;
			// 保持连接时，上一个请求后可能多出空行
			while (line == string.Empty)
			{
				line = ns.read_http();
				if (line == null) return false;
			}
			context._dbg_stream?.write(line + "\r\n", Encoding.Default);
			string[] parts = line.Split(' ');
			// The request line must split into exactly three space-separated parts. Otherwise an
			// HttpException is thrown, and write_error turns it into a 400 reply.
			if (parts.Length != 3) throw new HttpException(HttpStatusCode.BadRequest);
			request.HttpMethod = parts[0].ToUpper();
			request.RawUrl = parts[1];
			request.UserHostAddress = (context.Socket.RemoteEndPoint as IPEndPoint)?.Address.ToString();

			context.BufferReadStatus = RequestState.header;
			// Headers are read up to the blank line. A null line ends the loop as well and is
			// checked just after it. A header with no colon, or one that starts with a colon, is a
			// 400.
			while (!string.IsNullOrEmpty(line = ns.read_http()))
			{
				context._dbg_stream?.write(line + "\r\n", Encoding.Default);
				int pos = line.IndexOf(':');
				if (pos <= 0) throw new HttpException(HttpStatusCode.BadRequest);
				request.Headers.Add(line.Substring(0, pos).Trim(), line.Substring(pos + 1).Trim());
			}
			if (line == null) return false;

			string connection = (request.Headers["Connection"] ?? string.Empty).ToLower();
			// HTTP/1.1 stays open unless Connection is close. Any other version stays open only
			// with Connection: keep-alive. For example, "GET / HTTP/1.0" with no Connection header
			// gives keep = false.
			keep = parts[2].ToUpper() == "HTTP/1.1" ? connection != "close" : connection == "keep-alive";

			context.BufferReadStatus = RequestState.body;
			// 客户端（如 HttpWebRequest）等 100 Continue 后才发请求体
			if ((request.Headers["Expect"] ?? string.Empty).ToLower() == "100-continue")
				context.Socket.Send(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
			// The body is read in full, sized by request.ContentLength, before any decoding.
			byte[] body = new byte[request.ContentLength];
			ns.read(body);
			context._dbg_stream?.Write(body, 0, body.Length);
			// Only ioniz1 and deflate are decoded; any other Content-Encoding leaves the body as
			// received. ContentLength is then replaced by the decoded size.
			switch ((request.Headers["Content-Encoding"] ?? string.Empty).ToLower())
			{
				case "ioniz1":
					using (MemoryStream msin = new MemoryStream(body))
					using (MemoryStream msout = new MemoryStream())
					{
						fencodings.unioniz1_ms(msin, msout);
						body = msout.ToArray();
					}
					break;
				case "deflate":
					body = fencodings.undeflate(body, 0, body.Length);
					break;
			}
			request._rawBody = body;
			request.ContentLength = body.Length;
			// SwapStream holds the same decoded bytes and is rewound to 0, so handlers reading
			// InputStream start at the beginning.
			context.SwapStream.Write(body, 0, body.Length);
			context.SwapStream.Position = 0;
			request.InputStream = context.SwapStream;
			if ((request.Headers["Content-Type"] ?? string.Empty).StartsWith("application/x-www-form-urlencoded"))
				request._rawForm = Encoding.Default.GetString(body);
			context.BufferReadStatus = RequestState.complete;
			return true;
		}

		/// <summary>
		/// 令牌的公开命令（/Server/Token/&lt;命令&gt;，令牌类自己声明的无参 void 方法）或 Broker 路由；
		/// 不带 [PublicCommand] 的令牌命令先经令牌的 NeedCheckAuthen。
		/// </summary>
		void dispatch(fcontext context, TToken token)
		{
			string path = context.Request.Path;
			MethodInfo command = token_command(path);
			if (command != null)
			{
				// Only an exception from needcheckauthen stops the command, because its return
				// value is not used.
				if (xapi.attr<PublicCommandAttribute>(command, false) == null) token.needcheckauthen();
				// Reflection wraps a command's exception in TargetInvocationException. write_error
				// unwraps it with GetBaseException.
				command.Invoke(token, null);
			}
			else if (!Broker.Invoke(path, new HttpBrokerRequest(context.Request), new HttpBrokerResponse(context.Response)))
			{
				// When the Broker has no route, the body stays empty as reset and only the status
				// changes to 404.
				context.Response.StatusCode = 404;
			}
		}

		/// <summary>
		/// 路径 /Server/Token/&lt;命令&gt; 所指的令牌命令（令牌类自己声明的公开无参 void 方法），没有时为 null
		/// </summary>
		MethodInfo token_command(string path)
		{
			// The prefix match ignores case, and the rest of the path is the method name. For
			// example, "/server/token/Logout" looks up a parameterless "Logout" method, also
			// ignoring case.
			if (!path.StartsWith("/Server/Token/", StringComparison.OrdinalIgnoreCase)) return null;
			// DeclaredOnly limits the lookup to methods declared on TToken itself, not inherited
			// ones. Type.EmptyTypes requires a parameterless overload.
			MethodInfo command = typeof(TToken).GetMethod(path.Substring("/Server/Token/".Length),
				BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase, null, Type.EmptyTypes, null);
			// Methods that return a value, and special-name methods such as property or event
			// accessors, are rejected. Only plain void commands can be called.
			return command != null && (command.ReturnType != typeof(void) || command.IsSpecialName) ? null : command;
		}

		/// <summary>
		/// Broker 没有路由的 Tero 请求（TeroSocket 已读完）：令牌有该命令时如 dispatch 执行它，请求体 json 的字段作表单，
		/// 命令的输出作应答主体；出错时以 ServerError 与 json {type,message,stack} 作答。没有该命令时返回 false
		/// </summary>
		bool tero_command(fcontext context, TToken token, string path, TeroRequest req)
		{
			MethodInfo command = token_command(path);
			if (command == null) return false;
			frequest request = context.Request;
			fresponse response = context.Response;
			// This is the same reset as read_request, but filled from the Tero request. Headers
			// are copied over, and the body goes into SwapStream as UTF-8 bytes.
			context.reset();
			request.Headers.Clear();
			request.Headers.Add(req.Headers);
			request._rawBody = Encoding.UTF8.GetBytes(req.Body);
			request.ContentLength = request._rawBody.Length;
			context.SwapStream.SetLength(0);
			context.SwapStream.Write(request._rawBody, 0, request._rawBody.Length);
			context.SwapStream.Position = 0;
			request._rawForm = null;
			request.Form.Clear();
			xdic json = new TeroBrokerRequest(req).Json;
			// Each top-level JSON field becomes a form value through json.GetString. For example,
			// a body {"id":5} sets Form["id"], so a command written for HTTP forms reads Tero
			// requests the same way.
			foreach (string key in json.Keys) request.Form[key] = json.GetString(key);
			response.Headers.Clear();
			response.OutputStream.SetLength(0);
			try
			{
				if (xapi.attr<PublicCommandAttribute>(command, false) == null) token.needcheckauthen();
				command.Invoke(token, null);
			}
			catch (Exception ex)
			{
				tero_error(req.BaseSocket, ex);
				// Returning true after sending the error tells TeroSocket the request has been
				// handled.
				return true;
			}
			// Only the output bytes go back over Tero. Any status or headers the command set on
			// response are not sent.
			byte[] buf = (response.OutputStream as MemoryStream).ToArray();
			TeroResponse rsp = new TeroResponse { BaseSocket = req.BaseSocket, StatusCode = TeroStatusCode.Success, BodyLength = buf.Length };
			rsp.sendhead(false);
			req.BaseSocket.Send(buf);
			return true;
		}

		/// <summary>
		/// 出错的应答：json {type,message,stack}（客户端 connection.cs 按 type 还原异常）
		/// </summary>
		void write_error(fcontext context, Exception ex)
		{
			// GetBaseException reaches the innermost exception, which removes the
			// TargetInvocationException wrapper that reflected commands add.
			Exception bex = ex.GetBaseException();
			fresponse response = context.Response;
			// An HttpException carries its own status, such as the 400 from read_request. Every
			// other exception becomes 500.
			response.StatusCode = bex is HttpException ? (bex as HttpException).StatusCode : 500;
			response.Headers.Clear();
			response.Headers["Content-Type"] = "application/json; charset=utf-8";
			// Output is cleared, so anything the failing handler had already written is dropped
			// before the JSON goes in.
			response.OutputStream.SetLength(0);
			response.Write(xjson.stringify(new xdic
			{
				["type"] = bex.GetType().FullName,
				["message"] = bex.Message,
				["stack"] = bex.StackTrace,
			}));
			fhelper.logWrite(context, xloglevel.error, "{0} {1} {2}", context.Request.RawUrl, bex.GetType(), bex.Message);
		}

		/// <summary>
		/// 写出应答：状态行、头、主体；请求声明 Accept-Encoding: ioniz1 时主体以 ioniz1 压缩
		/// </summary>
		void send_response(fcontext context, bool keep)
		{
			frequest request = context.Request;
			fresponse response = context.Response;
			MemoryStream output = response.OutputStream as MemoryStream;
			// ToArray copies the whole body no matter where the stream's position is.
			byte[] data = output.ToArray();
			// The headers are copied, so adding Content-Encoding and Content-Length leaves
			// response.Headers unchanged.
			NameValueCollection headers = new NameValueCollection(response.Headers);
			// Compression applies only to a non-empty body, and only when Accept-Encoding contains
			// "ioniz1" as a case-sensitive substring.
			if (data.Length > 0 && (request.Headers["Accept-Encoding"] ?? string.Empty).IndexOf("ioniz1") >= 0)
			{
				using (MemoryStream msout = new MemoryStream())
				{
					fencodings.ioniz1_ms(output, msout);
					data = msout.ToArray();
				}
				headers["Content-Encoding"] = "ioniz1";
			}
			// Content-Length is always set to the final, possibly compressed size, which lets
			// keep-alive clients find where the next response starts.
			headers["Content-Length"] = data.Length.ToString();
			if (!keep) headers["Connection"] = "close";

			int status = response.StatusCode;
			// If getStatusDescription rejects the code with an ArgumentException, 500 is sent
			// instead.
			try { fhelper.getStatusDescription(status); }
			catch (ArgumentException) { status = 500; }

			// The whole response is built in context.BufferStream and sent with one Send.
			// GetBuffer can be longer than the data, so the length comes from ms.Length.
			MemoryStream ms = context.BufferStream;
			ms.SetLength(0);
			ms.httpWriteStatus(status);
			ms.httpWriteHeaders(headers);
			ms.Write(data, 0, data.Length);
			context._dbg_stream?.Write(ms.GetBuffer(), 0, (int)ms.Length);
			context.Socket.Send(ms.GetBuffer(), 0, (int)ms.Length, SocketFlags.None);
		}

		/// <summary>
		/// 令牌拒绝连接时回答 Tero 请求：读完请求，以 ServerError 与 json {type,message,stack} 作答
		/// </summary>
		void tero_refuse(Socket socket, Exception ex)
		{
			TeroRequest req = new TeroRequest { BaseSocket = socket, From = RequestFrom.TERO, _redirect = true };
			// The request is read in full before the answer goes out. If readhead returns false,
			// there is nothing to answer and no reply is sent.
			if (!req.readhead(false)) return;
			req.readbody();
			tero_error(socket, ex);
		}

		/// <summary>
		/// 以 ServerError 与 json {type,message,stack} 回答 Tero 请求
		/// </summary>
		void tero_error(Socket socket, Exception ex)
		{
			Exception bex = ex.GetBaseException();
			byte[] buf = Encoding.UTF8.GetBytes(xjson.stringify(new xdic
			{
				["type"] = bex.GetType().FullName,
				["message"] = bex.Message,
				["stack"] = bex.StackTrace,
			}));
			// The error body has the same {type,message,stack} shape as write_error, so both
			// transports can be decoded the same way.
			TeroResponse rsp = new TeroResponse { BaseSocket = socket, StatusCode = TeroStatusCode.ServerError };
			rsp.BodyLength = buf.Length;
			rsp.sendhead(false);
			socket.Send(buf);
		}
	}
}
