/*
 * xobj pairs a socket with a memory buffer, and fc_inner_ex is an exception whose need_retry flag,
 * true by default, tells get_result whether to retry.
 */
using System;
using System.Net.Sockets;
using System.IO;
using g;

namespace Jalmevik.FWS
{
	class xobj
	{
		public Socket Socket { get; set; }
		public MemoryStream BufferStream { get; } = new System.IO.MemoryStream();
	}

	class fc_inner_ex : Exception
	{
		public bool need_retry { get; private set; }
		public fc_inner_ex() : base() { }
		public fc_inner_ex(string message, bool needRetry = true) : base(message)
		{
			need_retry = needRetry;
		}
	}
}
