using System.Net;
using System.Net.Sockets;
using System.Dynamic;
using System.Linq.Expressions;
using g;

namespace Jalmevik.FWS
{
	/// <summary>
	/// http服务器抽象类
	/// </summary>
	public abstract class fserver
	{
		/// <summary>
		/// 在任意地址上启动服务器监听
		/// </summary>
		/// <param name="port"></param>
		public virtual void start(int port)
		{
			// Listens on every IPv4 address at the given port.
			start(new IPEndPoint(IPAddress.Any, port));
		}

		/// <summary>
		/// 使用指定本地终结点启动服务器监听
		/// </summary>
		/// <param name="localEP"></param>
		public virtual void start(IPEndPoint localEP)
		{
		}

		/// <summary>
		/// 停止一个http服务器监听
		/// </summary>
		public virtual void stop()
		{
		}
	}
}
