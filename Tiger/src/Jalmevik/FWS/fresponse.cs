/*
 * Response object for handlers. Write appends UTF-8 text to OutputStream, to be sent later, while
 * WriteFile sends the status, headers and a file straight to the socket and marks the context as
 * already answered.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Collections.Specialized;
using System.IO;
using g;

namespace Jalmevik.FWS
{   
	/// <summary>
	/// http响应对象
	/// </summary>
	public sealed class fresponse
	{
		private fcontext _context = null;
		/// <summary>
		/// 响应状态码
		/// </summary>
		public int StatusCode { get; set; }
		/// <summary>
		/// 响应头集合
		/// </summary>
		public NameValueCollection Headers { get; } = new NameValueCollection();
		/// <summary>
		/// 会话结束后发送到客户端的 HTTP 输出正文
		/// </summary>
		public Stream OutputStream { get; } = new System.IO.MemoryStream();
		System.Text.Encoding contentEncoding = Encoding.UTF8;

		internal fresponse(fcontext context)
		{
			_context = context;
		}

		/// <summary>
		/// http响应的快捷方式
		/// </summary>
		/// <param name="text"></param>
		public void Write(string text)
		{
			OutputStream.write(text, contentEncoding);
		}
		/// <summary>
		/// http响应的快捷方式
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public void Write(string format, params object[] args)
		{
			Write(string.Format(format, args));
		}

		/// <summary>
		/// 输出一个文件
		/// </summary>
		/// <param name="filename"></param>
		public void WriteFile(string filename)
		{
			WriteFile(filename, null, null);
		}

		/// <summary>
		/// 输出一个文件
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="encoding"></param>
		public void WriteFile(string filename, string encoding)
		{
			WriteFile(filename, encoding, null);
		}

		/// <summary>
		/// 输出一个文件，会话结束后
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="encoding"></param>
		/// <param name="contenttype"></param>
		public void WriteFile(string filename, string encoding, string contenttype)
		{
			// Headers are built in the context's shared BufferStream, which is cleared first; the
			// status is always 200, whatever StatusCode holds.
			MemoryStream ms = _context.BufferStream;
			ms.SetLength(0);
			ms.httpWriteStatus(200);
			NameValueCollection headers = new NameValueCollection();
			// Handler headers are copied so the fixed entries below can override them without
			// changing Headers.
			foreach (string key in Headers)
			{
				headers[key] = Headers[key];
			}
			if (contenttype == null)
			{
				headers["Content-Type"] = "application/octet-stream";
			}
			else
			{
				headers["Content-Type"] = contenttype;
			}
			headers["Content-Length"] = new FileInfo(filename).Length.ToString();
			if (encoding != null)
			{
				headers["Content-Encoding"] = encoding;
			}
			// The file is offered as a download, under its url-encoded file name, only when no
			// content type is given.
			if (contenttype == null)
			{
				headers["Content-Disposition"] = "attachment; filename=" + fhelper.urlEncode(Path.GetFileName(filename));
			}
			headers["Connection"] = "close";
			ms.httpWriteHeaders(headers);
			var headerbuffer = ms.ToArray();
			// The debug raw log receives the headers and a <FILE> marker instead of the file
			// bytes.
			_context._dbg_stream?.Write(headerbuffer, 0, headerbuffer.Length);
			_context._dbg_stream?.Write(xfilex, 0, xfilex.Length);
			Socket socket = _context.Socket;
			// SendFile sends the header bytes, then the file; the encoding argument only sets the
			// Content-Encoding header and leaves the bytes unchanged.
			socket.SendFile(filename, headerbuffer, null, TransmitFileOptions.WriteBehind);
			// Records that the response went straight to the socket instead of through
			// OutputStream.
			_context.directoutput = true;
		}

		static readonly byte[] xfilex = Encoding.UTF8.GetBytes("<FILE>");
	}
}
