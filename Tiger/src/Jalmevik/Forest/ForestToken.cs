/*
 * Internal wrappers forward to the token's OnConnected, OnClosed and NeedCheckAuthen, so that
 * ForestServer can drive each connection's lifecycle.
 */
namespace Jalmevik.Forest
{
	/// <summary>
	/// Forest 服务器的连接令牌：每个连接一个，带该连接的数据库连接。
	/// ForestServer 经下面的内部方法调用令牌的生命周期方法。
	/// </summary>
	public abstract class ForestToken : Jalmevik.FWS.ftoken
	{
		protected IForestConnection __cnn = null;

		internal void connected()
		{
			this.OnConnected();
		}

		internal void closed()
		{
			this.OnClosed();
		}

		internal bool needcheckauthen()
		{
			return this.NeedCheckAuthen();
		}
	}
}
