/*
 * Serves a group of request handlers on the Action broker. They cover a commodity search that
 * turns one free-text input into a SQL filter through a cascade of lookups, and hand-off of
 * exchange-format commodity requests and coupon lists to external components. They also list and
 * zip files under the application directory, poll online payment and recharge results, and pass
 * stored-procedure calls through to the connection. Each public handler reads its parameters from
 * Request.Json or the request action string, builds one result string and sends it with Write.
 * File handlers resolve paths and check them with IsPathUnder before listing or reading. Payment
 * queries pick an n_onlinepay interface and a sys_token configuration row by provider type.
 */
using Gob;
using g;

using System;
using System.Text;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.ServiceProcess;
using Jalmevik.Forest;
using Jalmevik;
using Jalmevik.OnlinePay;
using Ionic.Zip;
using Server;
using Jalmevik.Forest.Tools.ShopExchange;
using static Jalmevik.NoName;

partial class Action : Gob.Net.Broker {
	/// <summary>
	/// Parses the "data" JSON. If it holds "reqData", the overload handles it. Otherwise txtInput
	/// is resolved into a where fragment by lookups tried in a fixed order; the first hit jumps to
	/// InputParmerBarcode. The fragment is then merged into the client-supplied sql, ranked,
	/// executed, and returned inside the request object under "Result".
	/// </summary>
	public void GetCommodityList() {
		string s = string.Empty;
		string barcode = Request.Json.GetString("data");
		string code = string.Empty,
			barcode2 = string.Empty, provider = string.Empty, contractid = string.Empty, depart = string.Empty,
			organ = string.Empty, strsql = string.Empty,
			depart_ctrl = string.Empty, provider_ctrl = string.Empty,
			sqlwhere = string.Empty, organ_where = string.Empty;
		string hjtm_fs = string.Empty;
		int num = 0;
		IDataReader rd = null;
		string corpid2;
		// js is used without a null check, so "data" must parse to a JSON object.
		g.xdic js = g.xjson.to_object(barcode) as g.xdic;
		if(js.ContainsKey("reqData"))
			GetCommodityList(js);
		else {
			#region
			// Single quotes are doubled because these values are spliced into SQL literals below.
			// barcode must be non-null from here on, since its Length is read.
			barcode = (js["txtInput"] as string)?.Replace("'", "''");
			depart_ctrl = js["depart_ctrl"] as string;
			provider_ctrl = js["provider_ctrl"] as string;
			string ItemFilter = js["ItemFilter"] as string;
			string sql = js["sql"] as string;
			provider = js["provider"] as string;
			contractid = js["contractid"] as string;
			depart = (js["depart"] as string)?.Replace("'", "''");
			organ = (js["organ"] as string)?.Replace("'", "''");
			// ab_choose tells the caller whether the result may hold several items. It stays 0 for
			// a single hit, and branches that can match many set it to 1.
			js["ab_choose"] = 0;
			corpid2 = ForestJson.GetItem(js, "corpid");
			#region 计算where
			try {
				#region 
				// First step: an exact, non-deleted commodity code wins and filters on that code
				// alone.
				strsql = string.Format("select code from commodity where code='{0}' and state<>'删除'", barcode);
				code = this.cnn.GetString(strsql);
				if (code != string.Empty)
					sqlwhere = string.Format(" and commodity.code='{0}' ", barcode);
				else {
					#region
					#region 
					// Input of at most five digits is tried as a PLU in sh_tld, but only when the
					// same string also exists as a barcode. Both the PLU's commodity and every
					// owner of that barcode are then matched, so ab_choose becomes 1.
					if (barcode.Length <= 5 && barcode.IsNumber()) {
						strsql = string.Format("select code from sh_tld where plu={0} and exists(select 1 from comm_barcode where barcode='{0}')", barcode);
						code = cnn.GetString(strsql);
						if (code != string.Empty) {
							sqlwhere = string.Format(" and (commodity.code='{0}' or commodity.code in (select code from comm_barcode where barcode='{1}')) ", code, barcode);
							js["ab_choose"] = 1;
							goto InputParmerBarcode;
						}
					}
					#endregion
					#region 商品编号
					// The int.Parse round-trip rejects leading zeros. "00123" parses to 123 and
					// prints "123", so it is skipped here, while "123" is looked up as PLU 123.
					if (barcode.Length <= 5 && barcode.IsNumber() && int.Parse(barcode).ToString() == barcode) {
						strsql = string.Format("select code from sh_tld where plu={0}", barcode);
						code = cnn.GetString(strsql);
						if (code != string.Empty) {
							sqlwhere = string.Format(" and commodity.code='{0}' ", code);
							goto InputParmerBarcode;
						}
					}
					#endregion
					#region 输入的是主条码
					// Next, an exact barcode in comm_barcode maps to its commodity. js["barcode"]
					// echoes the matched barcode back to the client.
					strsql = string.Format("select code from comm_barcode where barcode='{0}'", barcode);
					code = cnn.GetString(strsql);
					if (code != string.Empty) {
						sqlwhere = string.Format(" and commodity.code='{0}' ", code);
						js["barcode"] = barcode;
						goto InputParmerBarcode;
					}
					#endregion
					#region 
					// Same PLU lookup without the leading-zero check. An input such as "00123"
					// reaches sh_tld here, and only after the exact-barcode lookup failed.
					if (barcode.Length <= 5 && barcode.IsNumber()) {
						strsql = string.Format("select code from sh_tld where plu={0}", barcode);
						code = cnn.GetString(strsql);
						if (code != string.Empty) {
							sqlwhere = string.Format(" and commodity.code='{0}' ", code);
							goto InputParmerBarcode;
						}
					}
					#endregion
					#region 
					// Numeric input of six or more characters that differs from the provider value
					// is matched as a barcode suffix. One row is read: min(code), max(barcode) and
					// the match count.
					if (barcode.Length >= 6 && barcode.IsNumber() && barcode != provider) {
						strsql = string.Format("select min(code),max(barcode),count(*) from comm_barcode where barcode like '%{0}' limit 1",
							barcode);
						using (rd = cnn.GetReader(strsql)) {
							if (rd.Read()) {
								code = rd.IsDBNull(0) ? string.Empty : rd.GetString(0);
								barcode2 = rd.IsDBNull(1) ? string.Empty : rd.GetString(1);
								num = rd.IsDBNull(2) ? 0 : rd.GetInt32(2);
								// A single suffix hit filters on its commodity and returns the
								// full barcode. Two to 100 hits filter by the same suffix LIKE and
								// set ab_choose. A count above 100 falls through to the later
								// steps.
								if (num == 1) {
									sqlwhere = string.Format(" and commodity.code='{0}' ",
										code);
									js["barcode"] = barcode2;
									goto InputParmerBarcode;
								}
								else if (num > 0 && num <= 100) {
									sqlwhere = string.Format(" and exists(select 1 from comm_barcode where comm_barcode.barcode like '%{0}' and comm_barcode.code=commodity.code) ",
										barcode);
									js["ab_choose"] = 1;
									goto InputParmerBarcode;
								}
							}
						}
					}
					#endregion 模糊匹配code
					#region 
					// 13- or 18-digit inputs without a dot and not starting with "69" are treated
					// as label codes. If the hjtm_fs system message equals the code mode,
					// characters 1..6 are matched against code with one wildcard on each side.
					// Otherwise characters 2..6 are used as the PLU. For "2012345012345",
					// Substring(2,5) is "12345" and Substring(1,6) is "012345".
					if ((barcode.Length == 13 || barcode.Length== 18)
							&& barcode.IsNumber() && barcode.IndexOf(".") < 0 && !barcode.StartsWith("69")) {
						hjtm_fs = GetSystemMessage("hjtm_fs", "message");
						strsql = string.Format("select min(code),count(*) from sh_tld"
							+ " where plu={0} or code like '_{1}_'"
							, hjtm_fs == "商品编号" ? "999999" : barcode.Substring(2, 5)
								, hjtm_fs == "商品编号" ? barcode.Substring(1,6) : "aaaaaaaaaa");
						using (DbDataReader rd3 = cnn.GetReader(strsql)) {
							if (rd3.Read()) {
								code = rd3.IsDBNull(0) ? string.Empty : rd3.GetString(0);
								num = rd3.IsDBNull(1) ? 0 : rd3.GetInt32(1);
								// Only a unique match is accepted here; otherwise the search
								// continues.
								if (num == 1) {
									sqlwhere = string.Format(" and commodity.code='{0}' ",
										code);
									js["barcode"] = barcode;
									goto InputParmerBarcode;
								}
							}
						}
					}
					#endregion
					#region 
					// Every remaining branch can return several items, so ab_choose is preset to
					// 1.
					js["ab_choose"] = 1;
					// An input equal to a provider code lists all of that provider's commodities
					// and records the provider in js.
					strsql = string.Format("select count(*) from provider where code='{0}'", barcode);
					num = cnn.GetInt32(strsql);
					if (num == 1) {
						sqlwhere = string.Format(" and commodity.provider='{0}' ", barcode);
						js["provider"] = barcode;
					}
					else {
						// Otherwise a substring match on name or spell is used; exactly one
						// matching row resets ab_choose to 0.
						strsql = string.Format("select count(*) from commodity where (name like '%{0}%' or spell like '%{0}%') and state<>'删除'",
							barcode);
						num = cnn.GetInt32(strsql);
						if (num > 0) {
							sqlwhere = string.Format(" and (commodity.name like '%{0}%' or spell like '%{0}%') ",
								barcode);
							js["ab_choose"] = (num == 1) ? 0 : 1;
						}
						else {
							strsql = string.Format("select count(*) from comm_sort where code='{0}' and 1<>1",
								barcode);
							num = cnn.GetInt32(strsql);
							if (num == 1) {
								sqlwhere = string.Format(" and commodity.sort like '{0}%' ", barcode);
							}
							else
								sqlwhere = string.Format(" and (commodity.code like '{0}%' or commodity.main_barcode like '%{0}%' or commodity.name like '%{0}%' or commodity.spell like '%{0}%') ",
									barcode);
						}
					}
					#endregion
				}
			// Every branch converges here. Deleted commodities are excluded whichever filter was
			// chosen.
			InputParmerBarcode:
				sqlwhere += " and commodity.state<>'删除' ";
				strsql = base_function.gf_add_where(sql, sqlwhere);
				// depart restricts cur_stock by department code prefix; organ restricts it to
				// departments of organs with that prefix.
				if(depart != string.Empty)
					organ_where += string.Format(" and cur_stock.depart like '{0}%' ",
						depart) ;
				if (organ != string.Empty)
					organ_where += string.Format(" and cur_stock.depart in (select code from sys_depart where organ like '{0}%') ",
						organ);
				// Stock conditions are added only where the query contains the text "where 1<>1
				// and" (case-insensitive). That text becomes "where 1=1" plus the conditions; a
				// query without it gets no stock filter.
				if (organ_where != string.Empty)
					strsql = Regex.Replace(strsql, "where 1<>1 and", " where 1=1 "+ organ_where +" and ", RegexOptions.IgnoreCase);
				// An existing "order by" found after position 0 is cut off together with
				// everything after it, so the ranking below replaces it. The search is
				// case-sensitive.
				int index_orderby = strsql.IndexOf("order by");
				if (index_orderby > 0) strsql = strsql.Substring(0, index_orderby);
				strsql += " order by ";
				// With a department, items that have sell_data in that department sort first.
				if (depart != string.Empty)
					strsql += string.Format(" (case when exists(select 1 from sell_data where sell_data.code=commodity.code and sell_data.depart='{0}') then 0 else 1 end), ",
						depart);
				// Then the ranking puts exact code, exact name, exact spell, name prefix and spell
				// prefix first, and ends with commodity code.
				strsql += string.Format(@" (case when commodity.code='{0}' then 0 else 1 end),
							(case when commodity.name='{0}' then 0 else 1 end),
							(case when commodity.spell='{0}' then 0 else 1 end),
							(case when commodity.name like '{0}%' then 0 else 1 end),
							(case when commodity.spell like '{0}%' then 0 else 1 end),
							commodity.code
							",
							barcode);

				// The query result string is stored under "Result" and the whole request object is
				// serialized back.
				s = cnn.GetSQLResult(strsql);
				js["Result"] = s;
				s = g.xjson.to_string(js);
			}
			catch { throw; }
			finally {
				// rd is assigned only in the suffix step, whose using block disposes it. This
				// check closes it if it is still open.
				if (rd != null && !rd.IsClosed)
					rd.Close();
			}
			#endregion
			#endregion
			#endregion
			#endregion
			Write(s);
		}
	}
	/// <summary>
	/// Creates the shared Service._shopExchange on first use. Every call then overwrites its
	/// sys_config with this request's, so the shared object carries whichever configuration was set
	/// last. The dictionary it returns is serialized and written.
	/// </summary>
	public void GetCommodityList(g.xdic dic) {
		string s = string.Empty;
		if (Service._shopExchange == null) {
			Service._shopExchange =  Jalmevik.Forest.Tools.ShopExchange.ShopExchange.GetShopExchange("正禾软件") as Jalmevik.Forest.Tools.ShopExchange.ShopExchange;
			Service._shopExchange.sys_config = UnimassService<ForestServer<Token>>.sys_config;
		}
		Service._shopExchange.sys_config = sys_config;
		dic = Service._shopExchange?.GetCommodityList(cnn, dic, sys_config);
		s = g.xjson.to_string(dic);
		Write(s);
	}
	/// <summary>
	/// Opens the corp database connection before querying coupons. For module "puma" this is an
	/// HttpConnection configured from the CardServerInfo ini section: it reads CORPID from
	/// db&lt;corpid&gt;, then switches to db&lt;that id&gt;. Other modules clone the shared SQL
	/// connection. The stored-value card interface runs the query, and the connection is disposed
	/// in finally.
	/// </summary>
	public void GetCouponList() {
		string parm = Request.Json.GetString("jsstr");
		string s = string.Empty;
		string shortcorpid = string.Empty;
		string corpid = string.Empty;
		string strsql = string.Empty;
		string corpid2 = string.Empty;
		g.xdic js = new g.xdic();
		IForestConnection hc = null;
		n_onlinepay coupon = null;
		if (ModuleFileName.ToLower() == "puma") {
			hc = new HttpConnection();
			hc.Open(UnimassService<ForestServer<Token>>.sys_config["iniFile"], "CardServerInfo");
			hc.Database = "db" + this.corpid;
			strsql = "select message from unpointx.system_config where code='CORPID'";
			corpid2 = hc.GetString(strsql);
			hc.Database = "db" + corpid2;
		}
		else {
			hc = UnimassService<ForestServer<Token>>.sqlcnn.Clone() as SQLDbConnection;
			hc.Database = "db" + this.corpid;
			hc.Open();
		}
		js = g.xjson.to_object(parm) as g.xdic;
		coupon = n_onlinepay.GetInterFace("储值卡", "jalmevik", null);
		coupon.sys_config = new g.xdic("corpid", this.corpid, "organ", this.organ);
		coupon.hc = hc;
		try {
			object rs = coupon.GetCouponList(hc, js, s);
			Write(g.xjson.to_string(rs));
		}
		finally {
			(hc as IDisposable)?.Dispose();
		}
	}
	/// <summary>
	/// 获取指定目录下的SQL升级脚本列表
	/// </summary>
	public void GetDBUpdateScript() {
		// Lists .suf files under sqlupdate, recursively, whose name starts with "update". The
		// remainder after "update" must sort above version and the modification time must sort
		// above apptime. Names are joined, each followed by ";".
		string lastdate = Request.Json.GetString("apptime");
		string version = Request.Json.GetString("version");
		string s = string.Empty;
		string d = ApplicationPath + @"\sqlupdate\";
		List<string> fns = base_function.GetDirectoryFileList(d, "*.suf", SearchOption.AllDirectories);
		foreach (string fn in fns) {
			zgFile file = base_function.GetFileInfo(fn);
			if (!file.Name.StartsWith("update"))
				continue;
			// The comparison is textual, not numeric, so a remainder "9" sorts above version "10".
			if (string.Compare(file.Name.Replace("update", ""), version) <= 0)
				continue;
			// Appending ":59" moves the file time to the end of its minute. A file modified at
			// 12:30:15 gives "12:30:59", so it is still listed for apptime 12:30:40 but not for
			// 12:30:59. apptime must use the same text format for this ordering to hold.
			if (string.Compare(file.moditime.ToString("yyyy-MM-dd HH:mm:") + "59", lastdate) <= 0)
				continue;
			s += file.Name + ";";
		}
		Write(s);
	}

	/// <summary>
	/// 获得文件夹下的文件列表
	/// </summary>
	public void GetDirectoryFileList() {
		// Only the last segment of path is used: "a\b\print\" loses its trailing slash and becomes
		// ApplicationPath\print. Entries found recursively with filter are listed, each followed
		// by a comma, when modified after lastdate. lastdate defaults to 1970-01-01 when it is not
		// a date.
		string parm = Request.Json.GetString("path");
		string filter = Request.Json.GetString("filter");
		string lastdate = Request.Json.GetString("lastdate");
		string s = string.Empty;
		if (!lastdate.IsDateTime()) lastdate = "1970-01-01";
		try {
			if(parm.EndsWith(@"\"))
				parm = parm.Substring(0, parm.Length - 1);
			string[] ls = parm.Split('\\');
			parm = ls[ls.Length - 1];
			parm = ApplicationPath + @"\" + parm;
			if (!IsPathUnder(parm, ApplicationPath) || !Directory.Exists(parm))
				throw new ServerWarningException("打印格式目录不存在!");
			// GetFileSystemEntries also returns subdirectories, so directories are listed too when
			// their modification time is newer.
			string[] entries = Directory.GetFileSystemEntries(parm, filter, SearchOption.AllDirectories);
			foreach( string name in entries) {
				zgFile fn = base_function.GetFileInfo(name);
				if (fn.moditime > DateTime.Parse(lastdate))
				{
					s += fn.FileName + ",";
				}
			}
			Write(s);
		}
		catch (Exception ex) {
			throw new ServerWarningException("文件压缩失败：" + ex.Message);
		}
		finally {
		}
	}
	/// <summary>
	/// 获取文件
	/// </summary>
	public void GetExcelTemplate() {
		// Works on ApplicationPath\item\db<corpid>\, where item defaults to bill_print, and
		// creates the folder if it is missing. If any .txt, .xls or .frx file below it is newer
		// than Lastdate (default 2000-01-01), the folder's top level is zipped. The zip's file
		// name is written, or an empty string when nothing changed.
		string lastdate = Request.Json.GetString("Lastdate");
		string database = corpid;
		string path = string.Empty;
		bool IsUpdate = false;
		string compressFile = string.Empty;
		string zipFile = string.Empty;
		string s = string.Empty;
		string item = Request.Json.GetString("item");
		// A tick-based name under temp gives each request its own archive path.
		zipFile = ApplicationPath + @"\temp\" + DateTime.Now.Ticks.ToString() + ".tmp";
		if (!lastdate.IsDateTime())
			lastdate = "2000-01-01";
		if (item == string.Empty)
			item = "bill_print";
		try {
			path = ApplicationPath + @"\" + item + @"\db" + database + @"\";
			if (!IsPathUnder(path, ApplicationPath))
				throw new ServerWarningException("目录不存在!");
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
			// The change check searches subfolders, while Compress below takes only the top
			// directory.
			string[] entries = Directory.GetFileSystemEntries(path, "*.*", SearchOption.AllDirectories).Where(n => n.ToLower().EndsWith(".txt") || n.ToLower().EndsWith(".xls") || n.ToLower().EndsWith(".frx")).ToArray();
			foreach (string name in entries) {
				zgFile fn = base_function.GetFileInfo(name);
				if (fn.moditime > DateTime.Parse(lastdate)) {
					IsUpdate = true;
					break;
				}
			}
			if (IsUpdate) {
				Zip.Compress(path, zipFile, "", "", SearchOption.TopDirectoryOnly);
				compressFile = base_function.GetFileInfo(zipFile).FileName;
			}
			Write(compressFile);
		}
		catch (Exception ex) {
			throw new ServerWarningException("文件压缩失败：" + ex.Message);
		}
		finally {
		}
	}
	[PublicCommand]
	public void GetiniFile() {
		string inifile = string.Empty;
		string parmname = string.Empty;
		string filter = string.Empty;
		string path = string.Empty;
		int index = 0;
		string parm = string.Empty;
		g.xdic ini = null;
		string json = string.Empty;
		if (parmname == null || parmname == string.Empty) {
			index = Request.Action.IndexOf("?");
			// Without "?", parmname stays empty and the path ends in "\\.ini".
			if (index > 0) {
				parm = Request.Action.Substring(index + 1);
				parmname = parm.ToLower().Replace("program=", "");
			}
		}
		switch (parmname.ToLower()) {
		case "maxpos":
			path = ApplicationPath + @"\..\MaxposSetup\" + parmname + @"\" + parmname + @".ini";
			break;
		default:
			path = ApplicationPath + @"\..\" + parmname + @"\" + parmname + @".ini";
			break;
		}
		// The resolved path must lie inside the parent of ApplicationPath.
		if (!IsPathUnder(path, ApplicationPath + @"\..\"))
			throw new ServerWarningException("配置文件不存在!");
		json = base_function.ReadAllFormatText(path);
		// SavePassword=YES is removed and every Password line is replaced with "#Password=" before
		// the text is returned together with sys_config.
		json = Regex.Replace(json, @"SavePassword=YES", "", RegexOptions.IgnoreCase);
		json = Regex.Replace(json, "Password=[^\r\n]*", "#Password=", RegexOptions.IgnoreCase);
		ini = new g.xdic();
		ini["ini"] = json;
		ini["sys_config"] = sys_config;
		json = g.xjson.to_string(ini);
		Write(json);
	}

	/// <summary>
	/// 查询在线支付(不等待买家付款)的交易是否完成
	/// </summary>
	[PublicCommand]
	public void GetOnlinePayResult() {
		// The order key is billid, or order_sn when billid is empty. An order still in
		// __online_orders, with busdate less than two minutes old and ExecQuery not "YES", gets
		// WAIT_BUYER_PAY without a provider query. Otherwise the provider is queried.
		string parm = Request.Json.GetString("parm");
		string s = string.Empty;
		string file = string.Empty;
		string filepath = string.Empty;
		string filename = string.Empty;
		g.xdic js = new g.xdic(); js = g.xjson.to_object(parm) as g.xdic;
		g.xdic ret = null;
		// isDel becomes false only on the short-circuit path, and only then are the request and
		// reply written to ResultFiles\<today>\<key>_<ticks>.txt. Logging errors are swallowed.
		bool isDel = true;
		try {
			file = js.GetString("billid");
			if (string.IsNullOrEmpty(file))
				file = js.GetString("order_sn");
			if (n_onlinepay.__online_orders.ContainsKey(file) && // 小于2分钟的订单执行第一次请求不执行下游的查询交易记录
				js.GetDateTime("busdate") >= DateTime.Now.AddMinutes(-2) && js.GetString("ExecQuery") != "YES") {
				ret = new g.xdic();
				ret["trade_status"] = "WAIT_BUYER_PAY";
				ret["trade_state"] = "WAIT_BUYER_PAY";
				s = g.xjson.to_string(ret);
				isDel = false;
			}
			else {
				s = ReadOnlinePayResult(js);
				// With busdate four minutes old, a provider reply of WAIT_BUYER_PAY, FAIL or
				// ORDER_FAIL is replaced by a TRADE_CLOSED timeout reply.
				if (js.GetDateTime("busdate") < DateTime.Now.AddMinutes(-3))   //3分钟后强制订单超时
				{
					try {
						// If the reply is not a JSON object, ret is null. The empty catch then
						// keeps the provider's original text.
						ret = g.xjson.to_object(s) as g.xdic;
						if (ret.GetString("trade_status") == "WAIT_BUYER_PAY" || ret.GetString("order_status") == "FAIL"
							|| ret.GetString("trade_status") == "ORDER_FAIL") {
							ret = new g.xdic();
							ret["order_status"] = "ORDER_FAIL";
							ret["trade_state"] = "TRADE_CLOSED";
							ret["trade_status"] = "TRADE_CLOSED";
							ret["sub_msg"] = "订单支付超时";
							s = g.xjson.to_string(ret);
						}
					}
					catch { }
				}
			}
		}
		finally {
			try {
				filepath = ApplicationPath + @"\ResultFiles\" + DateTime.Today.ToString("yyyy-MM-dd") + @"\";
				if (!Directory.Exists(filepath))
					Directory.CreateDirectory(filepath);
				filename = filepath + @"\" + file + "_" + DateTime.Now.Ticks.ToString() + ".txt";
				if (!isDel) {
					File.WriteAllText(filename, g.xjson.to_string(js)
						+ "\r\n\r\nReturn:\r\n" + s);
				}
			}
			catch { }
		}
		Write(s);
	}
	/// <summary>
	/// Return queries, marked by returngoods -1 or resume "退货", get Func=return_query. The provider
	/// is debittype, or the configured provider for PayType. Each payment type then builds and
	/// configures its own interface. An unknown type returns an empty string. An empty type,
	/// "未开通该功能", or a break from a missing interface or config produces the fixed FAIL reply at the
	/// end.
	/// </summary>
	private string ReadOnlinePayResult(g.xdic js) {
		string type = string.Empty, s = string.Empty, json = string.Empty, ls_provider = string.Empty;
		g.xdic m = new g.xdic();
		object rs = null;
		n_onlinepay n_bank = null;
		if (js.GetInt32("returngoods") == -1 || js.GetString("resume") == "退货")
			js["Func"] = "return_query";

		type = ForestJson.GetItem(js, "PayType");
		ls_provider = (js.GetString("debittype") == string.Empty) ? n_onlinepay.GetInterProvider(sys_config, type) : js.GetString("debittype");
		switch (type) {
			#region"积分", "储值卡", "分期到帐"
		case "储值卡":
		case "提货卡":
		case "分期到帐":
		case "积分": {
				n_bank = n_onlinepay.GetInterFace(type, ls_provider);
				#region 
				// Card and points types read their settings from the ini file and system_config
				// through Init. They are queried with GetIntegralPayPay, and a string result is
				// passed through unchanged.
				n_bank.iniFile = UnimassService<ForestServer<Token>>.sys_config["iniFile"];
				n_bank.corpid = this.corpid;
				n_bank.organ = this.organ;
				n_bank.Init(this.system_config);
				#endregion
				rs = n_bank.GetIntegralPayPay(js);
				s = rs is string ? rs as string : g.xjson.to_string(rs);
			}
			return s;
		#endregion
			#region "移动支付"
		case "抖音": {
				n_bank = new n_onlinepay_dy();
				if (n_bank == null)
					break;
				#region 
				n_bank.Options = UnimassService<ForestServer<Token>>.Options;
				n_bank.corpid = this.corpid;
				n_bank.organ = this.organ;
				// The config row is the sys_token entry whose type equals the interface's
				// sProvider, or ls_provider when sProvider is empty. A missing row falls to the
				// FAIL reply.
				n_bank.sys_config = sys_token.FirstOrDefault(row => (row as g.xdic).GetString("type") == (n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider)) as g.xdic;
				if (n_bank.sys_config == null) break;
				#endregion
				rs = n_bank.GetOnlinePayResult(js);
				s = g.xjson.to_string(rs);
			}
			return s;
		case "支付宝":
		case "微支付":
		case "微信":
		case "翼支付":
		case "邮政支付":
		case "QQ钱包":
		case "数币":
		case "数字货币":
		case "银联云闪付":
		case "正禾刷卡":
		case "一卡通":
		case "和信通": {
				n_bank = n_onlinepay.GetInterFace(type, ls_provider, sys_token);
				if (n_bank == null) break;
				#region 
				n_bank.Options = UnimassService<ForestServer<Token>>.Options;
				n_bank.corpid = this.corpid;
				n_bank.organ = this.organ;
				n_bank.sys_config = sys_token.FirstOrDefault(row => (row as g.xdic).GetString("type") == (n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider)) as g.xdic;
				// The store row is looked up the same way, using the provider type with the store
				// suffix appended.
				n_bank.store_config = sys_token.FirstOrDefault(row => (row as g.xdic).GetString("type") == (n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider) + "门店") as g.xdic;
				// For this provider prefix only, a missing exact row falls back to any row whose
				// type starts with ls_provider, with the exact name sorted first.
				if (n_bank.sys_config == null && ls_provider.StartsWith("四川农信")) {
					n_bank.sys_config = sys_token.Where(row => (row as g.xdic).GetString("type").StartsWith(ls_provider))
						.OrderBy(row => (row as g.xdic).GetString("type") == ls_provider ? 0 : 1).FirstOrDefault() as g.xdic;
				}
				if (n_bank.sys_config == null) break;
				#endregion
				rs = n_bank.GetOnlinePayResult(js);
				s = g.xjson.to_string(rs);
			}
			return s;
		case "微卡券": {
				n_bank = n_onlinepay.GetInterFace("微卡券", ls_provider);
				if (n_bank == null) break;
				js["payment"] = "微卡券";
				// This branch reads corpid, wxid and wkq_list from sys_config instead of a
				// sys_token row.
				n_bank.corpid = sys_config["corpid"];
				n_bank.organ = this.organ;
				n_bank.wxid = sys_config["wxid"];
				n_bank.wkq_list = sys_config["wkq_list"];
				n_bank.Options = UnimassService<ForestServer<Token>>.Options;
				n_bank.iniFile = UnimassService<ForestServer<Token>>.sys_config["iniFile"];
				n_bank.Init(this.system_config);
				rs = n_bank.GetOnlinePayResult(js);
				s = g.xjson.to_string(rs);
			}
			return s;
		case "三方会员": {
				ls_provider = js.GetString("debittype");
				// Picks a row marked with the member LogID or whose type equals debittype, exact
				// type first. dic is used without a null check.
				g.xdic dic = sys_token.Where(row => ((row as g.xdic).GetString("LogID") == "三方会员" || (row as g.xdic).GetString("type") == ls_provider))
					.OrderBy(row => (row as g.xdic).GetString("type") == ls_provider ? 0 : 1).FirstOrDefault() as g.xdic;
				n_bank = n_onlinepay.GetInterFace(type, dic.GetString("type"), sys_token);
				n_bank.corpid = corpid;
				n_bank.organ = organ;
				n_bank.sys_config = dic;
				rs = n_bank.GetOnlinePayResult(js);
				s = g.xjson.to_string(rs);
			}
			return s;
		#endregion
		case "":
		case "未开通该功能":
			break;
		default:
			return s;
		}
		// Reached only through a break, from the empty or disabled type labels or a missing
		// interface or configuration.
		m = new g.xdic();
		m["code"] = "FAIL";
		m["retcode"] = "FAIL";
		m["order_status"] = "FAIL";
		m["trade_status"] = "ORDER_FAIL";
		m["Message"] = "未开通该功能";
		m["sub_msg"] = "未开通该功能";
		s = g.xjson.to_string(m);
		return s;
	}
	/// <summary>
	/// POS机查询正常充值的结果
	/// </summary>
	public void GetOnlineSupplyResult() {
		// Parses "parm" and writes whatever ReadOnlineSupplyResult returns, which is empty for
		// unsupported types.
		string parm = Request.Json.GetString("parm");
		string s = string.Empty;
		g.xdic js = new g.xdic();
		js = g.xjson.to_object(parm) as g.xdic;
		s = ReadOnlineSupplyResult(js);
		Write(s);
	}

	/// <summary>
	/// Card and points types query GetOnlineSupplyResult with a sys_token config row and Init. The
	/// bracketed pickup-card variant reads wusoft.ini and uses GetOnlinePayResult. Any other type
	/// returns an empty string.
	/// </summary>
	private string ReadOnlineSupplyResult(g.xdic js) {
		string s = string.Empty, type = string.Empty, json = string.Empty;
		n_onlinepay n_bank = null;
		object rs = null;
		string ls_provider = string.Empty;
		type = ForestJson.GetItem(js, "PayType");
		ls_provider = js.GetString("debittype") == string.Empty ? n_onlinepay.GetInterProvider(sys_config, type) : js.GetString("debittype");
		switch (type) {
		case "积分":
		case "储值卡":
		case "分期到帐":
		case "提货卡":
			n_bank = n_onlinepay.GetInterFace(type, ls_provider);
			n_bank.iniFile = UnimassService<ForestServer<Token>>.sys_config["iniFile"];
			n_bank.corpid = corpid;
			n_bank.sys_config = sys_token.FirstOrDefault(row => (row as g.xdic).GetString("type") == (n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider)) as g.xdic;
			n_bank.Init(this.system_config);
			rs = n_bank.GetOnlineSupplyResult(js);
			s = rs is string ? rs as string : g.xjson.to_string(rs);
			break;
		case "提货卡(西联)":
			n_bank = n_onlinepay.GetInterFace(type, ls_provider);
			n_bank.iniFile = ApplicationPath + @"\wusoft.ini";
			n_bank.corpid = this.corpid;
			rs = n_bank.GetOnlinePayResult(js);
			s = rs is string ? rs as string : g.xjson.to_string(rs);
			break;
		}
		return s;
	}

	/// <summary>
	/// Zips ApplicationPath\Package\&lt;appname&gt;\&lt;path&gt; when any file in it, recursively,
	/// is newer than lastdate. The archive path is written, or "" when nothing changed. An
	/// out-of-tree or missing folder returns without writing anything. lastdate must parse as a
	/// date or DateTime.Parse throws.
	/// </summary>
	public void GetPackageFolder() {
		string appname = Request.Json.GetString("appname");
		string parm = Request.Json.GetString("path");
		string lastdate = Request.Json.GetString("lastdate");
		string s = string.Empty;
		ZipFile zip = null;
		bool IsUpdate = false;
		string zipFile = ApplicationPath + @"\temp\" + DateTime.Now.Ticks.ToString() + ".tmp";
		string filename = string.Empty;
		parm = ApplicationPath + @"\Package\" + appname + @"\" + parm;
		if (!IsPathUnder(parm, ApplicationPath + @"\Package\"))
			return;
		if (!Directory.Exists(parm))
			return;
		List<string> fns = base_function.GetDirectoryFileList(parm, "*.*", SearchOption.AllDirectories);
		foreach (string fn in fns) {
			if (DateTime.Parse(lastdate) < new FileInfo(fn).LastWriteTime) {
				IsUpdate = true;
				break;
			}
		}
		if (IsUpdate) {
			if (File.Exists(zipFile)) File.Delete(zipFile);
			filename = base_function.GetFileInfo(parm).FileName;
			// Entry names use the gbk encoding, and files sit under the folder's own name inside
			// the archive.
			zip = new ZipFile(zipFile, Encoding.GetEncoding("gbk"));
			zip.AddDirectory(parm, filename);
			zip.Save();
			zip.Dispose();
		}
		if (!File.Exists(zipFile)) zipFile = "";
		Write(zipFile);
	}

	/// <summary>
	/// Both paths are expanded with GetFullPath and compared case-insensitively. A separator is
	/// appended to the root so that C:\app does not accept C:\app2\x. The root itself without a
	/// trailing separator is rejected, while "C:\app\" is accepted.
	/// </summary>
	private static bool IsPathUnder(string path, string folder) {
		string root = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
		return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Three modes, all with "dbo." removed from sql. If sql starts with "{" and has at least 30
	/// characters, it is parsed and sent as JSON, or sent raw when parsing fails. With ParmType
	/// "none", the procedure name comes from Parm.proc or sql, with "execute" stripped, cut at the
	/// first space, and called with Parm.parm or the whole Parm. Any other request runs sql
	/// directly. An empty result writes "".
	/// </summary>
	public virtual void GetProcJson() {
		string db = Request.Json.GetString("db");
		string sql = Request.Json.GetString("sql").Replace("dbo.", "");
		string window = Request.Json.GetString("window");
		string ParmType = Request.Json.GetString("ParmType");
		g.xdic js = null;
		string s = string.Empty;
		string m = string.Empty;
		int index = 0;
		List<g.xdic> result = null;
		if (sql.StartsWith("{") && sql.Length >= 30) 
		{
			js = g.xjson.to_object(sql) as g.xdic;
			if (js != null) {
				result = cnn.GetProcJson(js);
			} else {
				result = cnn.GetProcJson(sql);
			}
		}
		else if (ParmType == "none") {
			js = g.xjson.to_object(Request.Json.GetString("Parm")) as g.xdic;
			m = js.GetString("proc");
			if (m == string.Empty) m = sql;
			m = Regex.Replace(m, "execute", "", RegexOptions.IgnoreCase).Trim();
			index = m.IndexOf(" ");
			if (index > 0) m = m.Substring(0, index);
			g.xdic parm = js["parm"] as g.xdic;
			result = cnn.GetProcJson(m, parm == null ? js : parm);
		}
		else {
			result = cnn.GetProcJson(sql);
		}
		if (result.Count > 0) Write(g.xjson.to_string(result));
		else Write("");
	}
	/// <summary>
	/// parm is parsed only when longer than five characters, and a parse failure nulls js. A named
	/// proc with parsed parameters is called directly. parmType "json" wraps sql and the raw parm.
	/// Any other request runs sql with db and window.
	/// </summary>
	public virtual void GetProcResult() {
		string sql = Request.Json.GetString("sql").Replace("dbo.", "");
		string db = Request.Json.GetString("db");
		string window = Request.Json.GetString("window");
		string s = string.Empty;
		string proc = Request.Json.GetString("proc");
		string parm = Request.Json.GetString("parm");
		g.xdic js = new g.xdic();
		if (parm != null && parm.Length > 5) {
			try {
				js = g.xjson.to_object(parm) as g.xdic;
			}
			catch { js = null; }
		}

		if (proc != null && proc != string.Empty && parm != string.Empty && js != null) {
			s = cnn.GetProcResult(proc, js);
		}
		else if (Request.Json.GetString("parmType") == "json") {
			js = new g.xdic();
			js["sql"] = sql;
			js["parm"] = Request.Json.GetString("parm");
			s = cnn.GetProcResult(js);
		}
		else {
			s = cnn.GetProcResult(sql, db, window);
		}

		Write(s);
	}
}
