using g;
using Elvatix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.OnlinePay;
using xerr = g.xerr;
using xJson = g.xjson;
using xlog = g.xlog;

internal partial class Action : Gob.Net.Broker
{
	public void GetSellWasteDay()
	{
		string sSql = string.Empty;
		string organ = string.Empty;
		string code = string.Empty;
		string parm = Request.Json.GetString("parm");
		string db = "db" + corpid;
		HttpConnection cnn = null;
		string sRe = string.Empty;
		string path = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
		xdic dic = xJson.to_object(parm) as xdic;
		organ = dic.GetString("organ");
		code = dic.GetString("code");
		using (cnn = new HttpConnection())
		{
			cnn.Open(path, "ServerConfig");
			sSql = string.Format("select \r\n\t\t\t\tsell_waste_day.code,\r\n\t\t\t\tsum(sell_waste_day.amount)\r\n\t\t\t\t\t+ ifnull((select sum(s1.amount*commodity_chi.amount) from {0}.sell_waste_day s1,{0}.commodity_chi commodity_chi where commodity_chi.code in ({2}) and commodity_chi.code=sell_waste_day.code and s1.depart=sys_depart.code and commodity_chi.id=s1.code and s1.type in ('单品销售','退货','更正') ),0) as sell_amou \r\n\t\t\t\tfrom {0}.sell_waste_day sell_waste_day,{0}.sys_depart sys_depart \r\n\t\t\t\twhere sell_waste_day.code in ({2})\r\n\t\t\t\t\tand sell_waste_day.type in ('单品销售','退货','更正')\r\n\t\t\t\t\tand sys_depart.code=sell_waste_day.depart\r\n\t\t\t\t\tand sys_depart.organ='{1}'\r\n\t\t\t\tgroup by sell_waste_day.code", db, EscapeSqlText(organ), string.Join(",", code.Split(',').Select(c => "'" + EscapeSqlText(c.Trim().Trim('\'')) + "'")));
			List<xdic> ls_ds = cnn.GetSQLJSon(sSql);
			sRe = xJson.to_string(ls_ds);
			Write(sRe);
		}
	}

	private static string EscapeSqlText(string value)
	{
		return value?.Replace("\\", "\\\\").Replace("'", "''");
	}

	[PublicCommand]
	public void RegisterDeviceInfo()
	{
		string result = string.Empty;
		string cpid_table = string.Empty;
		string cpid_name = string.Empty;
		string cpid_parm = string.Empty;
		string cpid_group = string.Empty;
		string cpid_order = "unpointx";
		string selfname = string.Empty;
		string selforgan = string.Empty;
		string sSql = string.Empty;
		string key = string.Empty;
		string id = string.Empty;
		string remoteaddr = Request.RemoteUserAddress;
		string localipstr = string.Empty;
		string MachineGuid = string.Empty;
		string mname = Jalmevik.Forest.base_function.GetLocalComputerName().ToLower();
		xdic dr = null;
		dr = new xdic();
		dr["ReturnCode"] = "OK";
		dr["CorpID"] = cpid_group;
		dr["Organ"] = UnimassService<ForestServer<global::Server.Token>>.sys_config["organ"];
		result = xJson.to_string((object)dr);
		Write(result);
	}

	[ActionConfig(NeedInit = false)]
	public void TestHome()
	{
		string re = string.Empty;
		string item = Request.QueryString["item"];
		re = $"<p>corpid:{(UnimassService<ForestServer<global::Server.Token>>.sys_config["corpid"])}</p>\r\n<p>organ:{(UnimassService<ForestServer<global::Server.Token>>.sys_config["organ"])}</p>\r\n<p>nowdate:{DateTime.Now:yyy-MM-dd HH:mm:ss}</p>";
		if (item == "NetStatus")
		{
			if (Jalmevik.Forest.base_function.ping("223.5.5.5") || Jalmevik.Forest.base_function.ping("114.114.114.114") || Jalmevik.Forest.base_function.ping("www.baidu.com") || Jalmevik.Forest.base_function.ping("www.vendor.example"))
			{
				re = "<p>联网</p>\r\n" + re;
			}
			else if (IsConnectedByTcp())
			{
				re = "<p>联网</p>\r\n" + re;
			}
			else
			{
				re = "<p>断网</p>\r\n" + re;
			}
		}
		base.Response.Write(re);
	}

	public static bool IsConnectedByTcp(string host = "8.8.8.8", int port = 53, int timeout = 1000)
	{
		try
		{
			using TcpClient client = new TcpClient();
			IAsyncResult ar = client.BeginConnect(host, port, null, null);
			bool success = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(timeout));
			return success && client.Connected;
		}
		catch
		{
			return false;
		}
	}

	public void GetFile()
	{
		string filename = base.Request.Headers["FileName"];
		string filetype = base.Request.Headers["FileType"];
		if (filetype == null)
		{
			filename = base.Request.Json.GetString("name");
			filetype = base.Request.Json.GetString("type");
		}
		string path = filename;
		if (filetype?.ToUpper() == "DATA")
		{
			string file = NoName.ApplicationPath + "\\" + filetype + "\\" + filename;
			if (!IsPathUnder(file, NoName.ApplicationPath + "\\" + filetype))
			{
				throw new Exception("未被授权的文件！(" + file + ")");
			}
			path = NoName.ApplicationPath + "\\temp\\" + filename + "." + DateTime.Now.Ticks;
			File.Copy(file, path, overwrite: true);
			filetype = "TEMP";
		}
		else if (!Path.IsPathRooted(path))
		{
			path = NoName.ApplicationPath + "\\" + (filetype?.ToUpper() == "TEMP" ? "temp" : filetype) + "\\" + filename;
		}
		if (!Path.GetFullPath(path).ToLower().StartsWith(NoName.ApplicationPath.ToLower()))
		{
			throw new Exception("未被授权的文件！(" + path + ")");
		}
		base.Response.WriteFile(path);
		try
		{
			if (filetype?.ToUpper() == "TEMP")
			{
				bool keepCardFile = DateTime.Now < new DateTime(2025, 3, 2) && path.IndexOf("vip_cards") >= 0;
				bool keepBackup = (Jalmevik.Forest.base_function.GetMac() == "00-00-5E-00-53-01" || Jalmevik.Forest.base_function.GetMac() == "00-00-5E-00-53-02")
					&& path.EndsWith(".zip") && (path.IndexOf("_20") > 0 || path.IndexOf("_19") > 0);
				if (!keepCardFile && !keepBackup && IsPathUnder(path, NoName.ApplicationPath + "\\temp"))
				{
					File.Delete(path);
				}
			}
		}
		catch
		{
		}
	}

	public void Bankmis(xdic dic)
	{
		string otype = dic.GetString("OperationType");
		n_onlinepay ibank = n_onlinepay.GetInterFace("储值卡", UnimassService<ForestServer<global::Server.Token>>.sys_config["Bankmis"], null, null);
		ibank.corpid = corpid;
		object re = null;
		switch (otype)
		{
		case "签到":
			re = ibank.Authen(null, dic);
			break;
		case "查询":
			re = ibank.GetCardMoney(dic);
			break;
		case "消费":
			re = ibank.OnlinePay(dic);
			break;
		case "明细浏览":
			re = ibank.BrowserData(null, dic);
			break;
		default:
			throw new WarningException("不被支持用操作类型");
		}
		if (re != null)
		{
			xdic jobj = re as xdic;
			if (jobj != null)
			{
				jobj["ShopName"] = sys_config["超市名称"];
			}
			Write(xJson.to_string(jobj ?? re));
		}
	}

	public void CardinfoSure()
	{
		string member_id = string.Empty;
		string sUrl = base.Request.Json.GetString("jsstr");
		xdic jsstr = new xdic();
		n_onlinepay n_bank = null;
		object re = null;
		jsstr = xJson.to_object(sUrl) as xdic;
		member_id = jsstr.GetString("card_id");
		if (member_id == string.Empty)
		{
			throw new ServerWarningException("未能获取对应卡号参数!");
		}
		Thread th1 = new Thread((ParameterizedThreadStart)delegate(object objs)
		{
			string s = string.Empty;
			try
			{
				IForestConnection cnn = null;
				n_bank = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, system_config);
				n_bank.iniFile = UnimassService<ForestServer<global::Server.Token>>.sys_config["iniFile"];
				n_bank.corpid = corpid;
				n_bank.wxid = system_config.FirstOrDefault((xdic row) => row.GetString("code") == "wxid")?.GetString("message");
				n_bank.Init(system_config);
				re = n_bank.CardinfoSure(jsstr);
				cnn?.Close();
			}
			catch
			{
			}
		});
		th1.IsBackground = true;
		th1.Start(jsstr);
		Write("");
	}

	public void ChangePassword()
	{
		string photo = base.Request.Json.GetString("item");
		string card_id = base.Request.Json.GetString("code");
		string password = base.Request.Json.GetString("pwd");
		string pwd = base.Request.Json.GetString("newpwd");
		string sSql = string.Empty;
		string oldpwd = string.Empty;
		string oldpwd1 = string.Empty;
		string pid = string.Empty;
		string file_path = string.Empty;
		List<xdic> ls_dic = null;
		xdic dr = null;
		string sPath = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
		string sNode = "ServerConfig";
		switch (photo)
		{
		case "vip_cards":
			sNode = "CardServerInfo";
			break;
		case "receiver":
			sNode = "ServerConfig";
			break;
		default:
			throw new ServerWarningException("无效的选项!");
		}
		HttpConnection cnn = new HttpConnection();
		cnn.Database = "db" + corpid;
		cnn.Open(sPath, sNode);
		try
		{
			switch (photo)
			{
			case "receiver":
				sSql = $"select \r\n\t\t\t\t\t\t\t\treceiver.corpid,\r\n\t\t\t\t\t\t\t\t(select message from system_config where code='MS') as organ,\r\n\t\t\t\t\t\t\t\treceiver.code,\r\n\t\t\t\t\t\t\t\treceiver.password as password,\r\n\t\t\t\t\t\t\t\treceiver.password as oldpwd,\r\n\t\t\t\t\t\t\t\t'收银员' as nature\r\n\t\t\t\t\t\tfrom receiver left join operator_pass on operator_pass.code='{EscapeSqlText(card_id)}' and operator_pass.organ=(select message from system_config where code='MS') and operator_pass.nature='收银员'\r\n\t\t\t\t\t\twhere receiver.code='{EscapeSqlText(card_id)}'";
				ls_dic = cnn.GetSQLJSon(sSql);
				if (ls_dic == null || ls_dic.Count <= 0)
				{
					throw new ServerWarningException("收银员编号无效!");
				}
				dr = ls_dic.FirstOrDefault();
				oldpwd = dr.GetString("password");
				if (password.Trim() != oldpwd.Trim())
				{
					throw new ServerWarningException("旧密码校验失败s!");
				}
				dr["password"] = pwd;
				sSql = ForestJson.to_sql(dr, "operator_pass", "replace", "corpid,organ,code,password");
				sSql += $"update personnel set moditime=now(),password='{EscapeSqlText(pwd)}' where code='{EscapeSqlText(card_id)}';";
				if (!cnn.ExecuteSQLTransaction(sSql))
				{
					throw cnn.ex ?? new Exception(cnn.ErrorMessage);
				}
				sSql = $"update puma.receiver set password='{EscapeSqlText(pwd)}',moditime=now() where code='{EscapeSqlText(card_id)}';";
				try
				{
					this.cnn.ExecuteTransaction(sSql);
				}
				catch (Exception ex2)
				{
					xerr.save_exception(ex2);
				}
				break;
			case "vip_cards":
			{
				sSql = $"select card_face,ifnull(password,'') as password from vip_cards where card_id='{EscapeSqlText(card_id)}'";
				ls_dic = cnn.GetSQLJSon(sSql);
				if (ls_dic == null || ls_dic.Count <= 0)
				{
					throw new ServerWarningException("未能读取会员卡信息");
				}
				dr = ls_dic.FirstOrDefault();
				oldpwd = dr.GetString("password");
				oldpwd1 = oldpwd;
				if (password != string.Empty)
				{
					password = VipCard.EncodePassword(password);
				}
				if (password != oldpwd && password != oldpwd1)
				{
					throw new ServerWarningException("旧密码校验失败!");
				}
				if (pwd != string.Empty)
				{
					pwd = VipCard.EncodePassword(pwd);
				}
				sSql = $"update vip_cards set password='{EscapeSqlText(pwd)}' where card_id='{EscapeSqlText(card_id)}'";
				if (!cnn.ExecuteSQLTransaction(sSql))
				{
					throw cnn.ex;
				}
				break;
			}
			}
		}
		finally
		{
		}
	}

	[PublicCommand]
	public void DataExchangeProcess()
	{
	}

	public void DeleteTempFile()
	{
		string parm = Request.Json.GetString("data");
		string tmpFile = string.Empty;
		xdic dic = xJson.to_object(parm) as xdic;
		tmpFile = NoName.ApplicationPath + "\\temp\\" + dic.GetString("ServerFile");
		try
		{
			if (IsPathUnder(tmpFile, NoName.ApplicationPath + "\\temp"))
			{
				File.Delete(tmpFile);
			}
		}
		catch
		{
		}
		Write("");
	}

	[PublicCommand]
	public void eShopSendDataInfo()
	{
		string Type = Request.Json.GetString("eShopType");
		Server.Service.eShopSendData(cfg);
	}

	public void ExecuteFQ()
	{
		string data = base.Request.Json.GetString("data");
		string osmserver_type = "jalmevik";
		xdic jsstr = g.xjson.to_object(data) as xdic;
		if (jsstr == null)
		{
			throw new ServerWarningException("传入参数有误!");
		}
		n_onlinepay ibank = n_onlinepay.GetInterFace("储值卡", osmserver_type, null, null);
		ibank.iniFile = sys_config["iniFile"];
		ibank.corpid = corpid;
		object re = ibank.ExecuteFQ(jsstr);
		string sRe = ((re is string) ? (re as string) : xJson.to_string(re));
		Write(sRe);
	}

	public void ExecuteProc()
	{
		string db = base.Request.Json.GetString("db");
		string osqlStr = base.Request.Json.GetString("sql");
		string owindow_Name = base.Request.Json.GetString("window_name");
		bool bRe = false;
		string ls_proc = string.Empty;
		string ls_billid = string.Empty;
		Thread th1 = null;
		string item = string.Empty;
		if (osqlStr.Contains("truncate"))
		{
			throw new ServerWarningException("非法操作语句!");
		}
		try
		{
			if (osqlStr.IndexOf("ModifyVipMobile") >= 0)
			{
				th1 = new Thread((ThreadStart)delegate
				{
					try
					{
						using (SQLDbConnection dbatemp = cnn.Clone() as SQLDbConnection)
						{
							dbatemp.Open();
							Server.Service.SuspProcess(dbatemp, null, 1);
						}
					}
					catch
					{
					}
				});
				th1.IsBackground = true;
				th1.Start();
			}
			string[] parm = osqlStr.Split(' ');
			item = "up_lose_verify,up_accept_verify,up_reced_verify,up_sell_reced,up_sell_acc,up_sell_reced,up_check_commit,up_costadjust_verify";
			if (parm.Length >= 3 && parm[0] == "execute" && UnimassService<ForestServer<global::Server.Token>>.__OutOfDate < DateTime.Today && item.IndexOf(parm[1]) >= 0)
			{
				throw new WarningException("软件使用期已过,请联系业务经理!");
			}
			if (osqlStr != string.Empty)
			{
				bRe = cnn.ExecuteProc(osqlStr) >= 0;
			}
			if (!bRe)
			{
				throw cnn.ex;
			}
			if (parm.Length < 3 || !(parm[0] == "execute"))
			{
				return;
			}
			ls_proc = parm[1];
			switch (ls_proc)
			{
			case "up_zgset_verify":
			case "up_eshopcomm_verify":
				th1 = new Thread((ThreadStart)delegate
				{
					try
					{
						Server.Service.eShopSendData(cfg);
					}
					catch
					{
					}
				});
				th1.IsBackground = true;
				th1.Start();
				break;
			case "up_order_verify":
			case "up_move_verify":
			case "up_reced_verify":
			case "up_lose_verify":
			case "up_spill_verify":
			case "up_presend_acc_verify":
			case "up_presend_use_verify":
			case "up_draw_verify":
			case "up_stockmodi_verify":
				th1 = new Thread((ThreadStart)delegate
				{
					try
					{
						Server.Service.SendInfoToWms(cfg);
					}
					catch
					{
					}
				});
				th1.IsBackground = true;
				th1.Start();
				break;
			case "up_agio_verify":
			case "up_accept_verify":
			case "up_wkqff_verify":
			case "up_balance_verify":
			case "up_supply_verify":
			case "up_refundment_verify":
			{
				string[] array2 = parm[2].Split(',');
				ls_billid = array2[1].Replace("'", "");
				th1 = new Thread((ThreadStart)delegate
				{
					try
					{
						Server.Service.ServiceProcess(cfg, ls_proc, ls_billid);
					}
					catch
					{
					}
				});
				th1.IsBackground = true;
				th1.Start();
				break;
			}
			case "up_accept_rollback":
			case "up_reced_rollback":
			case "up_moveout_rollback":
			case "up_draw_rollback":
			case "up_stockmodi_rollback":
			case "up_lose_rollback":
			case "up_spill_rollback":
				th1 = new Thread((ThreadStart)delegate
				{
					try
					{
						string[] array = parm[2].Split(',');
						ls_billid = array[1].Replace("'", "");
						Server.Service.SendInfoToWms(cfg);
					}
					catch
					{
					}
				});
				th1.IsBackground = true;
				th1.Start();
				break;
			}
		}
		catch (Exception e)
		{
			xlog.write(osqlStr);
			xlog.write(e.StackTrace);
			xerr.save_exception(new Exception(osqlStr + "\r\n" + e.Message + "\r\n" + e.StackTrace));
			throw e;
		}
	}

	public void ExecuteTransaction()
	{
		string oSql = base.Request.Json.GetString("sql");
		string db = base.Request.Json.GetString("db");
		string owindow_Name = base.Request.Json.GetString("window");
		string transaction = base.Request.Json.GetString("transaction");
		string otxt = string.Empty;
		int oFirCode = 0;
		StringBuilder sb = new StringBuilder();
		if (oSql.Contains("truncate ") || oSql.Contains("truncate\t") || oSql.Contains("truncate\n") || oSql.Contains("truncate\r"))
		{
			throw new Exception("非法操作语句!");
		}
		string backupFile = NoName.ApplicationPath + "\\temp\\tmp" + DateTime.Now.Ticks + ".sql";
		if (oSql != string.Empty)
		{
			xlog.write("ExecuteCommand Start ......");
			if (transaction == "YES" || transaction.ToUpper() == "EXECUTE")
			{
				if (oSql.Length > 51200000 && transaction.ToUpper() != "EXECUTE")
				{
					File.WriteAllText(backupFile, oSql);
					cnn.ExecuteSQLFile(backupFile);
				}
				else
				{
					oFirCode = cnn.ExecuteTransaction(oSql);
				}
			}
			else
			{
				cnn.Execute(oSql);
			}
			xlog.write("ExecuteCommand Finished!");
		}
		if (File.Exists(backupFile))
		{
			try
			{
				File.Delete(backupFile);
			}
			catch
			{
			}
		}
		Write(oFirCode.ToString());
	}

	public void ExecuteSQL()
	{
		string oSql = base.Request.Json.GetString("sql");
		string db = base.Request.Json.GetString("db");
		string owindow_Name = base.Request.Json.GetString("window");
		string transaction = base.Request.Json.GetString("transaction");
		string otxt = string.Empty;
		StringBuilder sb = new StringBuilder();
		if (oSql.Contains("truncate ") || oSql.Contains("truncate\t") || oSql.Contains("truncate\n") || oSql.Contains("truncate\r"))
		{
			throw new Exception("非法操作语句!");
		}
		string backupFile = NoName.ApplicationPath + "\\temp\\tmp" + DateTime.Now.Ticks + ".sql";
		if (oSql != string.Empty)
		{
			xlog.write("ExecuteCommand Start ......");
			if (transaction == "YES" || transaction.ToUpper() == "EXECUTE")
			{
				if (oSql.Length > 51200000 && transaction.ToUpper() != "EXECUTE")
				{
					File.WriteAllText(backupFile, oSql);
					cnn.ExecuteSQLFile(backupFile);
				}
				else if (oSql.Length > 0)
				{
					try
					{
						cnn.ExecuteTransaction(oSql);
					}
					catch (Exception ex)
					{
						File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\logs\\err\\errsql_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + xapi.nonce() + ".sql", oSql + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace);
						throw;
					}
				}
			}
			else if (oSql.Length > 0)
			{
				try
				{
					cnn.Execute(oSql);
				}
				catch (Exception ex2)
				{
					File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\logs\\err\\errsql_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + xapi.nonce() + ".sql", oSql + "\r\n\r\n" + ex2.Message + "\r\n\r\n" + ex2.StackTrace);
					throw;
				}
			}
			xlog.write("ExecuteCommand Finished!");
		}
		if (File.Exists(backupFile))
		{
			try
			{
				File.Delete(backupFile);
			}
			catch
			{
			}
		}
		Write("True");
	}

	public void GetAlertNum()
	{
		string ocode = base.Request.Json.GetString("op_code");
		string owhere = base.Request.Json.GetString("parm");
		object parm = null;
		try
		{
			parm = xJson.to_object(owhere);
		}
		catch (Exception ex)
		{
			xerr.save_exception(new Exception("to_xdiclist error:\r\n" + owhere + "\r\n" + ex.Message));
			throw;
		}
		object oRe = cnn.GetAlertNum(ocode, parm);
		if (oRe != null)
		{
			Write(xJson.to_string(oRe));
		}
		else
		{
			Write("");
		}
	}
}
