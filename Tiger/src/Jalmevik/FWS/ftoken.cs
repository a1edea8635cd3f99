namespace Jalmevik.FWS
{
	/// <summary>
	/// 连接令牌：每个连接一个，其公开方法即命令
	/// </summary>
	public abstract class ftoken
	{
		/// <summary>
		/// 所属连接的上下文（由服务器设置）
		/// </summary>
		internal fcontext Context { get; set; }

		/// <summary>
		/// 当前请求
		/// </summary>
		public frequest Request => Context.Request;

		/// <summary>
		/// 当前响应
		/// </summary>
		public fresponse Response => Context.Response;

		/// <summary>
		/// 写入响应文本
		/// </summary>
		public void Write(string text)
		{
			Response.Write(text);
		}

		/// <summary>
		/// 连接建立后
		/// </summary>
		protected virtual void OnConnected()
		{
		}

		/// <summary>
		/// 连接关闭后
		/// </summary>
		protected virtual void OnClosed()
		{
		}

		/// <summary>
		/// 本次请求是否需要检查身份
		/// </summary>
		protected virtual bool NeedCheckAuthen()
		{
			return true;
		}
	}
}
