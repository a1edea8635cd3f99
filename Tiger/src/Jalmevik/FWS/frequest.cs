/*
 * Parsed HTTP request for handlers: the server fills in the method, URL, headers and raw body
 * fields, and the properties derive path, query, form and length from them on demand.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq.Expressions;
using g;

namespace Jalmevik.FWS
{
	/// <summary>
	/// http 请求对象
	/// </summary>
	public sealed class frequest
	{
		private string _rawUrl = null;
		internal byte[] _rawBody = null;
		private string _rawQueryString = null;
		private NameValueCollection _queryString = new NameValueCollection();
		internal string _rawForm = null;
		private NameValueCollection _Form = new NameValueCollection();
		private int _contentLength = -1;

		/// <summary>
		/// Http Method
		/// </summary>
		public string HttpMethod { get; internal set; }

		/// <summary>
		/// Http Url
		/// </summary>
		public string RawUrl
		{
			get
			{
				return _rawUrl;
			}
			internal set
			{
				_rawUrl = value;
				// The URL is split at the first '?': /a/b?x=1 gives path /a/b and query x=1, and a
				// URL that starts with '?' is rejected with 400.
				int pos = _rawUrl.IndexOf('?');
				if (pos == 0)
				{
					throw new HttpException(HttpStatusCode.BadRequest);
				}
				else if (pos > 0)
				{
					Path = _rawUrl.Substring(0, pos);
					_rawQueryString = _rawUrl.Substring(pos + 1);
				}
				else
				{
					Path = _rawUrl;
					_rawQueryString = string.Empty;
				}
			}
		}

		/// <summary>
		/// 请求路径
		/// </summary>
		public string Path { get; private set; }

		/// <summary>
		/// Url地址参数
		/// </summary>
		public NameValueCollection QueryString
		{
			get
			{
				// The collection is cleared and parsed again on every read, so edits to a returned
				// collection are lost on the next access.
				if (_rawQueryString != null)
				{
					_queryString.Clear();
					fhelper.parseQueryString(_queryString, _rawQueryString);
				}
				return _queryString;
			}
		}

		/// <summary>
		/// 表单提交参数
		/// </summary>
		public NameValueCollection Form
		{
			get
			{
				// Reparsed the same way as QueryString; stays empty until the raw form is set.
				if (_rawForm != null)
				{
					_Form.Clear();
					fhelper.parseQueryString(_Form, _rawForm);
				}
				return _Form;
			}
		}


		/// <summary>
		/// http raw 请求参数
		/// </summary>
		public string PostData
		{
			get
			{
				return _rawForm;
			}
		}
		public byte[] RawBody => _rawBody;

		/// <summary>
		/// 提交数据长度
		/// </summary>
		public int ContentLength
		{
			get
			{
				// Read once from the Content-Length header, 0 if absent, and the header is then
				// removed; reset sets -1 so the next request reads it again.
				if (_contentLength < 0)
				{
					_contentLength = Headers.getInt32("Content-Length", 0);
					Headers.Remove("Content-Length");
				}
				return _contentLength;
			}
			internal set
			{
				_contentLength = value;
			}
		}

		/// <summary>
		/// 客户端IP地址
		/// </summary>
		public string UserHostAddress { get; internal set; }
		/// <summary>
		/// http头集合
		/// </summary>
		public NameValueCollection Headers { get; } = new NameValueCollection();
		/// <summary>
		/// 一个流，包含正在读取的 HTTP 正文
		/// </summary>
		public Stream InputStream { get; internal set; }

		internal frequest(fcontext context)
		{
			// The body stream is the context's SwapStream, shared by every request on that context
			// and rewound here.
			InputStream = context.SwapStream;
			InputStream.Position = 0;
		}
	}
}
