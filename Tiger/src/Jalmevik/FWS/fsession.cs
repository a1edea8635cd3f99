namespace Jalmevik.FWS
{
	/// <summary>
	/// 会话对象
	/// </summary>
	public class fsession
	{
	}
}
