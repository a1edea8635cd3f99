using System.ServiceProcess;

namespace Jalmevik.XXX
{
	/// <summary>
	/// Windows 服务基类。服务管理器经 OnStart/OnStop 调用 StartService/StopService；
	/// 不经服务管理器运行时（控制台、Linux 下的 mono），宿主直接调用这两个方法。
	/// </summary>
	public abstract class fservice : ServiceBase
	{
		internal abstract void StartService();

		internal abstract void StopService();
	}
}
