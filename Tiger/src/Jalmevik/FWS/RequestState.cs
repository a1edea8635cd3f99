namespace Jalmevik.FWS
{
	/// <summary>
	/// http 请求的读取状态
	/// </summary>
	internal enum RequestState
	{
		/// <summary> 读取请求行 </summary>
		request_line,
		/// <summary> 读取请求头 </summary>
		header,
		/// <summary> 读取请求主体 </summary>
		body,
		/// <summary> 请求已读完 </summary>
		complete
	}
}
