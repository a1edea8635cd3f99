/*
 * An exception that carries only a message, passed unchanged to the base Exception constructor.
 */
using System;

namespace Jalmevik.Forest
{
	/// <summary>
	/// Forest 数据交换的错误（如上传到服务器失败），消息为交换接口给出的原因
	/// </summary>
	public class ForestException : Exception
	{
		public ForestException(string message) : base(message)
		{
		}
	}
}
