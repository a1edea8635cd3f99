/*
 * Runs the background service: Main starts a Service through Massrock, and InitService loads
 * configuration and retries the shared database connection until it opens. It then registers the
 * periodic jobs with MassTimer. SetSystemPrintStyle is one of those jobs: it scans each company's
 * print-template folders on disk and mirrors them into the system_dws_all and system_dws tables of
 * that company's database. The static fields hold state shared by all the jobs, and the Installer
 * gives the installed service the same name the constructor sets.
 */
using System;
using System.Linq;
using System.Data;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Web;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using g;
using System.IO;
using Jalmevik.Mass;
using Jalmevik.XXX;
using Jalmevik.Forest;

namespace Server
{
	partial class Service : UnimassService<ForestServer<Token>>
	{
		/// <summary>
		/// FlagsAttribute lets these values be OR-ed together, as MemoryClean does; Continus sits
		/// in the top bit, which is why the enum is uint.
		/// </summary>
		[FlagsAttribute]
		private enum ExecutionFlag : uint
		{
			System = 0x00000001,
			Display = 0x00000002,
			Continus = 0x80000000,
		}

		#region 生成系统打印风格
		/// <summary>
		/// Rebuilds the system print styles for one company from files on disk. It gathers one row
		/// per template file, then runs one transaction per folder. That transaction deletes the
		/// stale rows, upserts system_dws_all, and copies any rows not yet in system_dws.
		/// </summary>
		protected  void SetSystemPrintStyle(xdic si)
		{
			string ls_dbname = string.Empty;
			string ls_path = string.Empty;
			string ls_id = string.Empty;
			string ls_code = string.Empty;
			StringBuilder ls_sql = new StringBuilder();
			string ls_id2 = string.Empty;
			string file_suf = string.Empty;
			string ls_operator = string.Empty;

			// Each folder name is scanned in turn. bill_print rows get operator SYSTEM and
			// bill_excel rows get operator EXCEL.
			List<string> ls_items = new List<string>(new string[] { "bill_print", "bill_excel" });

			List<string> file_ids = null;
			// One timestamp is taken up front, so every row written in this run carries the same
			// moditime.
			string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			using (var sql = new SQLDbConnection())
			{
				sql.Open();

				var corpid = si.GetString("corpid");
				// Only a six-digit numeric corpid is processed; anything else silently ends the
				// run.
				if(corpid==string.Empty || corpid.Length!=6 || !base_function.IsNumber(corpid)) return;

				ls_dbname = string.Format("select schema_name from information_schema.SCHEMATA where schema_name='{0}'", "db"+corpid);
				// Returns early if the company's schema, named "db" plus corpid, does not exist.
				// The following line then switches the connection into that schema.
				if(!sql.exists(ls_dbname)) return;

				sql.Database = "db" + corpid;
				if( !sql.ExistsTable("system_dws")) return;
				foreach (var item in ls_items)
				{
					var dws = new List<xdic>();
					ls_dbname = string.Empty;
					ls_sql = new StringBuilder();
					switch (item)
					{
						case "bill_print":
							ls_operator = "SYSTEM";
							break;
						case "bill_excel":
							ls_operator = "EXCEL";
							break;
					}
					file_ids = new List<string>();
					// For example, corpid 123456 and item bill_print give
					// ApplicationPath\bill_print\db123456.
					ls_path = Jalmevik.NoName.ApplicationPath + "\\" + item + "\\" + sql.Database;
					if (!Directory.Exists(ls_path)) continue;
					var fss = Directory.GetFileSystemEntries(ls_path,"*.*", SearchOption.TopDirectoryOnly);
					foreach (var fs in fss)
					{
						// Strips the folder path and separators to leave the bare entry name. For
						// example, ...\db123456\100 gives the id "100".
						ls_id = fs.Replace(ls_path, "").Replace(@"\", "").Replace("/", "");
						file_ids.Add(ls_id);

						// Every top-level entry's name joins file_ids, but only subdirectories are
						// opened for files. A plain file at this level therefore widens the delete
						// below without adding any rows.
						if (!Directory.Exists(fs)) continue;

						var fss2 = Directory.GetFileSystemEntries(fs, "*.*", SearchOption.TopDirectoryOnly);
						foreach (var fs2 in fss2)
						{
							var file = base_function.GetFileInfo(fs2);
							ls_code = file.Name;

							var row = new xdic();
							row["corpid"] = corpid;
							row["operator"] = ls_operator;
							row["id"] = ls_id;
							row["code"] = ls_code;
							row["type"] = 0;
							row["name"] = ls_code;
							row["keycol"] = "ID";
							row["allprint"] = 1;
							row["fs"] = "S";
							row["bill_type"] = "XLS";
							row["moditime"] = now;

							// Inside a switch, continue advances the inner foreach. A file whose
							// extension is not xls, xlsx, frx or txt is therefore dropped and
							// never reaches dws.
							switch (file.extension.ToUpper())
							{
								case ".XLS":
								case ".XLSX":
									row["bill_type"] = "XLS";
									break;
								case ".FRX":
									row["bill_type"] = "FastReport";
									break;
								case ".TXT":
									row["bill_type"] = "TXT";
									break;
								default: continue;
							}

							dws.Add(row);
						}

					}
					if (ls_operator != string.Empty)
					{
						// Builds a quoted SQL list with single quotes doubled. For example, ids A
						// and O'B become 'A','O''B'. With no ids, the list is a single empty
						// string ''.
						ls_id2 = "'"+string.Join("','", file_ids.Select(id => id.Replace("'", "''")))+"'";
						// Only rows with a null syntax and an empty cxfs are removed, so
						// customised rows in system_dws survive. The insert below then skips them,
						// because their key already exists.
						ls_dbname = string.Format("delete from system_dws where operator='{0}' and corpid='{1}' and id in ({2}) and bill_type in ('FastReport','XLS') and syntax is null and ifnull(cxfs,'')=''; ", ls_operator, corpid, ls_id2);
						ls_sql.AppendLine(ls_dbname);

						ls_dbname = "delete from system_dws_all where operator='"+ls_operator+"' and id in ("+ls_id2+") and bill_type in ('XLS','TXT','FastReport');";
						ls_sql.AppendLine(ls_dbname);

						// Writes this scan's rows into system_dws_all before the insert-select,
						// which reads that table and must see the new rows.
						ls_dbname = ForestJson.to_sql(dws, "system_dws_all", "replace", "corpid,operator,id,code,type,name,keycol,allprint,fs,bill_type,moditime", "", ";");
						ls_sql.AppendLine(ls_dbname);

						// Copies into system_dws each system_dws_all row whose corpid, operator,
						// id, code and type combination is not already present, whichever operator
						// it belongs to.
						ls_dbname = @"insert into system_dws(corpid,operator,id,code,type,name,keycol,allprint,fs,bill_type)
							select corpid,operator,id,code,type,name,keycol,allprint,fs,bill_type from system_dws_all
								where not exists(select 1 from system_dws where system_dws.corpid=system_dws_all.corpid
									and system_dws.operator=system_dws_all.operator
									and system_dws.id=system_dws_all.id
									and system_dws.code=system_dws_all.code
									and system_dws.type=system_dws_all.type);";
						ls_sql.AppendLine(ls_dbname);

					}
					else
					{
						if (dws != null && dws.Count > 0)
						{
							ls_id2 = "'"+string.Join("','", dws.Select(row => row.GetString("code").Replace("'", "''")))+"'";
							ls_dbname = "delete from system_dws_all where operator='"+ls_operator+"' and id in ("+ls_id2+") and bill_type in ('XLS','TXT','FastReport');";
							ls_sql.AppendLine(ls_dbname);

							ls_dbname = ls_dbname.Replace("system_dws_all", "system_dws").Replace("('XLS','TXT','FastReport');", "('XLS','TXT','FastReport') and state='正常' and ifnull(Syntax,'')='' and ifnull(cxfs,'')='';");
							ls_sql.AppendLine(ls_dbname);

							ls_dbname = ForestJson.to_sql(dws, "system_dws_all", "replace", "corpid,operator,id,code,type,name,keycol,allprint,fs,bill_type", "", ";");
							ls_sql.AppendLine(ls_dbname);

							ls_dbname = @"insert into system_dws(corpid,operator,id,code,type,name,keycol,allprint,fs,bill_type)
							select corpid,operator,id,code,type,name,keycol,allprint,fs,bill_type from system_dws_all
								where not exists(select 1 from system_dws where system_dws.corpid=system_dws_all.corpid
									and system_dws.operator=system_dws_all.operator
									and system_dws.id=system_dws_all.id
									and system_dws.code=system_dws_all.code
									and system_dws.type=system_dws_all.type);";
							ls_sql.AppendLine(ls_dbname);
						}

					}
					// A batch of 10 characters or fewer is not executed. Each folder's statements
					// otherwise commit or fail together.
					if (ls_sql.Length > 10) sql.ExecuteTransaction(ls_sql.ToString());
				}
			}
		}
		#endregion

		private static void Main()
        {
            Massrock.Start(new Service(), 7395);
        }

        public Service()
        {
            this.ServiceName = "Tiger";
        }

        protected override int ListenPort
        {
            // Reads the Main/ListenPort option and falls back to 7295 when it is not set.
            get { return Options.GetInt32("Main", "ListenPort", 7295); }
        }

        internal static Jalmevik.Forest.Tools.ShopExchange.ShopExchange _shopExchange = null;

        static PerformanceCounter __pc_mem = null;

		public static ConcurrentDictionary<string, Object> sLocker = new ConcurrentDictionary<string, Object> ();
		public static List<Object> apps = new List<Object> ();
		public static string TempPath = Jalmevik.NoName.ApplicationPath + @"\Temp\";
		public static ConcurrentDictionary<string, Object> __sys_token = new ConcurrentDictionary<string, Object>();
		public static IEnumerable<Object> jwt = null;

		/// <summary>
		/// 窗体定制设置信息
		/// </summary>
		public static List<xdic> window_config = new List<xdic>();

        public static DateTime LastReadTime = new DateTime(2000, 1, 1);

        public static ConcurrentDictionary<string, List<xdic>> UpgradeInfo = new ConcurrentDictionary<string, List<xdic>>();

        public static bool IsSendDataToProviderWapperRunning = false;

        protected override void InitService()
		{
			int li = 0;
			string ls;
			string dbms;
			string host;
			string ls_corpid = string.Empty;
			string ls_servicecode = string.Empty;
			string ls_version = string.Empty;

            BaseConnection.ApplicationKey = "YOUR_APPLICATION_KEY";

			global::Elvatix.VipDevice.Value = "YOUR_VIP_DEVICE_KEY";

			base.InitService();
			this.InitSystemConfig();
			
			// The DBMS detection timer starts unless the debug.disableservicecheck setting is
			// true.
			if( !xcfg.Default.GetBoolean("debug.disableservicecheck", false))
			{
				MassTimer.StartTimer(DBMSProcessTimerWrapper, 87, 20);		//自动判断当前的数据库类型
			}

			// While the connection is being attempted, the service is marked unauthorised and
			// carries a not-connected error message.
			UnimassService<ForestServer<Token>>.IsAuthorizated = false;
			UnimassService<ForestServer<Token>>.Errmsg = "数据库服务器未连接！";
			// Retries until Open succeeds or 40000 failures have been counted. With a 2-second
			// pause per failure, that is about 80000 seconds, roughly 22 hours.
			while (li < 40000)
			{
				// A fresh connection is built, with the configured ini file, whenever none exists
				// or its DBMS has not been set yet.
				if( UnimassService<ForestServer<Token>>._sqlcnn == null || UnimassService<ForestServer<Token>>._sqlcnn.DBMS ==null || UnimassService<ForestServer<Token>>._sqlcnn.DBMS == string.Empty)
				{
					UnimassService<ForestServer<Token>>._sqlcnn = new SQLDbConnection();
					UnimassService<ForestServer<Token>>._sqlcnn.iniFile = UnimassService<ForestServer<Token>>.sys_config["iniFile"];
				}

				try
				{
					UnimassService<ForestServer<Token>>._sqlcnn.Open();
				}
				catch (Exception sqle2)
				{
					li++;

					Console.WriteLine("第" + li.ToString() + "次连接数据库失败......");
					Console.WriteLine(sqle2.Message);
					Thread.Sleep(2000);
					continue;
				}
				break;
			}

			UnimassService<ForestServer<Token>>.IsAuthorizated = true;
			// A failure while reading the service list is only printed to the console, so the
			// timers below are still registered.
			try
			{
				ReadServiceList();
			}
			catch(Exception ex)
			{
				Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
			}
			MassTimer.StartTimer(ReadServiceConfigTimerWrapper, 600);

			MassTimer.StartTimer(ReadSystemMessageTimerWrapper, 1200, 3);		//读取系统消息
			MassTimer.StartTimer(ReadServiceToken, 1200, 3);		//读取 token

			MassTimer.StartTimer(SetSystemPrintStyle, 1800);	//自修复打印风格
			MassTimer.StartTimer(ReadUnpointConfig, 3600, 37);		//读取abe云配置
			MassTimer.StartTimer(GetDBUpdateScript, 600, 5);		//读取升级包
			MassTimer.StartTimer(GetUpdatePackage, 1200, 5);		//读取升级包
			MassTimer.StartTimer(UpdateDynamicDNSTimerWrapper, 300, 10);			//更新动态域名
			MassTimer.StartTimer(RegisterServiceInfo, 3600);			//更新域名DNS
			MassTimer.StartTimer(UploadProviderInfoTimerWapper, 1800, 70);				//检测网关服务状态

			MassTimer.StartTimer(VipInfoTrafficWrapper, 180, 20);				//会员流量
			MassTimer.StartTimer(SetCommoditySpellWrapper, 1800, 13);			//设置商品拼音
			MassTimer.StartTimer(CardInfoCalculateTimerWrapper, 600);			//会员卡数计算

			MassTimer.StartTimer(SystemAutoProcessTimerWrapper, 420, 20);		//处理系统消息
			MassTimer.StartTimer(SuspProcessTimerWrapper, 300, 30);			//锁定处理
			MassTimer.StartTimer(MaxsyncTimerWrapper, 300, 20);			//云维护异常单
			MassTimer.StartTimer(SendCommodityPriceTag, 300, 20);			//电子价签
			MassTimer.StartTimer(eShopSendData, 420, 5);			//处理电商订单
			MassTimer.StartTimer(ReadWxRechargeTimerWrapper, 420, 40);

			MassTimer.StartTimer(SendInfoToWms, 420, 20);			//向仓储发送订单信息
			MassTimer.StartTimer(SetInternetTimeWrapper, 1800, 5);       //设置互联网时间

			MassTimer.StartTimer(SendapplyPlanTimeWrapper, 3600, 30);       //发送 app 扫描计划到达时间
			MassTimer.StartTimer(SendVipIntegralTimerWrapper, 420, 20);       //自动发放会员积分
			MassTimer.StartTimer(this.GenerateSmartDataTimerWrapper, 420, 8);       //智能数据生成
			MassTimer.StartTimer(UpdateTableInfo, 3600, 8);       //更新表信息
			// BackupTimer is called directly rather than registered through MassTimer.StartTimer
			// like the jobs above.
			BackupTimer();
			MassTimer.StartTimer(MemoryClean, 120, 3);
        }

		protected override void ExitService()
		{
			base.ExitService();
        }

        [MassTimer(TraverseCorp = false)]
        static void MemoryClean(xdic cfg)
        {
            // Passes all three ExecutionFlag values together before forcing a full garbage
            // collection.
            SetThreadExecutionState(ExecutionFlag.System | ExecutionFlag.Display | ExecutionFlag.Continus);
            GC.Collect();
        }
	}

	[RunInstaller(true)]
	public class Installer : MassInstaller
	{
		protected override void SetServiceProperty(ServiceInstaller si)
		{
			base.SetServiceProperty(si);

			// Uses the same name that the Service constructor assigns to ServiceName.
			si.ServiceName = "Tiger";
			si.DisplayName = "百川进销存服务程序";
			si.Description = "百川进销存服务程序";
		}
	}
}
