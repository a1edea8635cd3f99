/*
 * Holds the server-side state of one connection: the socket, a reusable read buffer and parse
 * position, the request, response and session objects, and optional debug logs. The request reads
 * its body from SwapStream, and WriteFile reuses BufferStream for headers. reset() prepares the
 * object for the next request on the connection, and closelog must only follow openlog.
 */
using System;
using System.Net.Sockets;
using System.IO;
using g;

namespace Jalmevik.FWS
{
	public sealed class fcontext
	{
		/// <summary>
		/// 缓冲读流（连接时只初始化一次
		/// </summary>
		internal Socket Socket { get; set; }
		internal MemoryStream BufferStream { get; } = new System.IO.MemoryStream();
		//工作交换流（每次连接只初始化一次
		internal MemoryStream SwapStream { get; } = new System.IO.MemoryStream();
		//读取缓冲（每次连接只初始化一次
		internal byte[] Buffer { get; } = new byte[1024];
		//流缓冲状态
		internal RequestState BufferReadStatus { get; set; }
		//缓冲流读取位置? - 缓冲流结构[[已读取][待处理]]
		internal int BufferReadPosition { get; set; }
		//缓冲流读取偏移?
		internal int BufferReadOffset { get; set; }
		//客户端终结点
		internal string clientepstr { get; set; }

		/// <summary>
		/// 请求对象
		/// </summary>
		public frequest Request { get; private set; }
		/// <summary>
		/// 响应对象
		/// </summary>
		public fresponse Response { get; private set; }
		/// <summary>
		/// 会话对象
		/// </summary>
		public fsession Session { get; private set; }
		/// <summary>
		/// 是否已经直接输出
		/// </summary>
		internal bool directoutput { get; set; } = false;
		/// <summary>
		/// token
		/// </summary>
		internal ftoken Token { get; set; }

		/// <summary>
		/// Request and Response get this context so they can reach SwapStream, BufferStream and the
		/// socket.
		/// </summary>
		internal fcontext()
		{
			Request = new frequest(this);
			Response = new fresponse(this);
			Session = new fsession();
		}

		internal void reset()
		{
			BufferStream.SetLength(0);
			BufferReadStatus = RequestState.request_line;
			BufferReadPosition = 0;
			BufferReadOffset = 0;
			// Setting -1 makes Request.ContentLength read the next request's Content-Length header
			// again.
			Request.ContentLength = -1;
		}
		internal uint _uuid { get; } = (uint)Guid.NewGuid().GetHashCode();
		internal uint _uuid_conn = 0;
		internal StreamWriter _dbg_ws = null;
		static bool _wlog = false;
		static fcontext()
		{
			// Unlike the client, this checks for debug.cfg in the application base directory.
			_wlog = File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug.cfg"));
		}
		internal void openlog()
		{
			if (!_wlog) return;
			_uuid_conn = (uint)Guid.NewGuid().GetHashCode();
			// The log name joins the remote endpoint, with ':' replaced by '_', and the context
			// hash, which stays the same for every connection this context serves.
			string filename = $"fcontext.{Socket.RemoteEndPoint.ToString().Replace(':', '_')}.{_uuid.ToString()}";
			_dbg_ws = new StreamWriter(Path.Combine(xlog.basepath, filename + ".log"));
			_dbg_ws.AutoFlush = true;
			_dbg_ws.WriteLine("open");
			_dbg_ws.Flush();
			// The .raw file receives the bytes sent as responses; WriteFile writes its headers and
			// a <FILE> marker into it.
			_dbg_stream = File.Create(Path.Combine(xlog.basepath, filename + ".raw"));
		}
		internal void closelog()
		{
			if (!_wlog) return;
			_dbg_ws.WriteLine("close");
			_dbg_stream.Close();
			_dbg_ws.Close();
		}
		internal Stream _dbg_stream = null;
		internal bool _tero_socket = false;
	}
}
