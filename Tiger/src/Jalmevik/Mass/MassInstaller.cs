/*
 * Describes how the service is registered by pairing a process installer with a service installer.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace Jalmevik.Mass
{
	/// <summary>
	/// 服务安装器（installutil 使用）：以 LocalSystem 自动启动安装服务，名称由子类在 SetServiceProperty 中设定。
	/// </summary>
	public class MassInstaller : Installer
	{
		public MassInstaller()
		{
			ServiceProcessInstaller spi = new ServiceProcessInstaller();
			spi.Account = ServiceAccount.LocalSystem;
			ServiceInstaller si = new ServiceInstaller();
			si.StartType = ServiceStartMode.Automatic;
			// This virtual call comes from the base constructor. The override runs before the
			// derived constructor body, so it cannot rely on fields that body sets.
			SetServiceProperty(si);
			Installers.Add(spi);
			Installers.Add(si);
		}

		protected virtual void SetServiceProperty(ServiceInstaller si)
		{
		}
	}
}
