using System;
using g;
using Jalmevik.Mass;

namespace Jalmevik.Forest
{
	/// <summary>
	/// Forest 服务的基类：服务范围的配置 sys_config、主数据库连接、授权状态与 ini 选项。
	/// 监听端口在 StartService 时就要读，所以 Options 在 OnPreStart 中按程序的 ini 建好。
	/// </summary>
	public abstract class UnimassService<TServer> : MassService<TServer> where TServer : Jalmevik.FWS.fserver, new()
	{
		/// <summary>
		/// 服务的系统配置（ini 与所服务企业的 system_config）
		/// </summary>
		public static xdicstring sys_config = new xdicstring();

		/// <summary>
		/// 主数据库连接（InitService 中建立）
		/// </summary>
		public static SQLDbConnection _sqlcnn = null;

		/// <summary>
		/// 主数据库连接；尚未建立时按程序的 ini 建一个（未打开）
		/// </summary>
		public static SQLDbConnection sqlcnn
		{
			get
			{
				if (_sqlcnn == null)
				{
					_sqlcnn = new SQLDbConnection();
					_sqlcnn.iniFile = sys_config.ContainsKey("iniFile") ? sys_config["iniFile"] : NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
				}
				return _sqlcnn;
			}
		}

		/// <summary>
		/// 为 false 时服务拒绝一切连接，Errmsg 为拒绝的原因
		/// </summary>
		public static bool IsAuthorizated = false;
		public static string Errmsg = "数据库服务器未连接！";

		/// <summary>
		/// 软件使用期（到期日）
		/// </summary>
		public static DateTime __OutOfDate;

		public static OptionCarry Options { get; set; }

		/// <summary>
		/// 数据交换类型：即 sys_config["MisType"]
		/// </summary>
		public static string MisType
		{
			get { return sys_config.ContainsKey("MisType") ? sys_config["MisType"] : string.Empty; }
			set { sys_config["MisType"] = value; }
		}

		protected override void OnPreStart()
		{
			base.OnPreStart();
			sys_config["iniFile"] = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
			if (Options == null) Options = new OptionCarry(sys_config["iniFile"]);
		}
	}
}
