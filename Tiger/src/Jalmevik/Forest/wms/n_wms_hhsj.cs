/*
 * Exchanges data between this system and a warehouse management service over HTTP JSON.
 * PostToServer renames ERP master-data and bill fields to the service's field names, filters the
 * rows, and posts them in batches of 500. CheckSign checks an MD5 signature on incoming requests.
 * CreateResponse takes bills the service sends back and writes them into billdata_fath,
 * billdata_chi and bill_treasurer inside transactions. It then calls a per-bill-type stored
 * procedure. Both directions write a text log per batch or per bill under a dated wmslog folder.
 * Init must run before posting so that url holds the configured endpoint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using g;
using System.Web;
using Jalmevik;

namespace Jalmevik.Forest.wms
{
	public class n_wms_hhsj:n_wms
	{
		/// <summary>
		/// Shared by all instances: Init stores the configured endpoint here, and each
		/// later-constructed instance copies it into url.
		/// </summary>
		public static string _Url = string.Empty;
		public n_wms_hhsj()
		{
			// The value is copied once at construction, so an instance built before Init runs
			// keeps the old endpoint until its own Init sets url.
			url = _Url;
			ContentType = "application/json";
			// Comma-separated item names that this exchange handles; each matches a case label in
			// PostToServer.
			Items = "商品资料,库房资料,部门资料,供应商资料,商品订货单,商品配送单,商品退货单,商品退库单,商品报溢单,商品报损单,内部领用单,赠品入库单,赠品出库单";
			this.ActionList = "DataExchange";
		}

		public override void Init()
		{
			// Reads the endpoint base from the token's "parm" value and updates both this instance
			// and the static default; without a token, url stays as constructed.
			if (sys_token != null) url = _Url = sys_token.GetString("parm");
		}

		/// <summary>
		/// 利用md5计算签名.
		/// </summary>
		public override void CheckSign(g.xdic rq, string as_appsecret, string as_sign)
		{
			string requestKey = string.Empty;
			string ls_sign = string.Empty;
			// An empty or null sign argument falls back to the sign carried inside the request.
			if (as_sign == null || as_sign == string.Empty) as_sign = rq.GetString("sign");
			// The sign entry must be removed before building the string, or it would be signed
			// along with the other keys. This removes it from the caller's dictionary too.
			if (rq.ContainsKey("sign")) rq.Remove("sign");
			// Keys are joined in sorted order so both sides build the same string; for {b=2, a=1}
			// with secret S the hashed text is "a=1&b=2&appsecret=S".
			var s = rq.OrderBy(s1 => s1.Key);
			foreach (var item in s)
			{
				requestKey += (requestKey == string.Empty ? string.Empty : "&") + item.Key + "=";
				// Nested dictionaries and arrays or lists are written as JSON text, and all other
				// values use ToString.
				if ((item.Value is xdic) || (item.Value is object[]) || item.Value is List<object>)
				{
					requestKey += xjson.to_string(item.Value);
				}
				else
				{
					requestKey += item.Value.ToString();
				}
			}
			ls_sign = xapi.md5(requestKey + "&appsecret=" + as_appsecret);
			// The comparison is an exact string match, so the hash's letter case must match the
			// received sign.
			if (ls_sign != as_sign) throw new ServerWarningException("签名不正确!");
		}

		/// <summary>
		/// 向WMS上传数据
		/// </summary>
		public override void PostToServer(string ls_item, object obj1, string as_lastdate = "")
		{
			var obj2 = obj1 as IDataReader;
			var rows1 = obj1 as List<xdic>;
			// Batch size for posting; for example, 1200 rows go out as 500, 500 and 200.
			int ln_limit = 500;
			int i = 0;
			string ls_data = string.Empty,ls_errno = string.Empty;
			string ls_actionurl = string.Empty;
			string ls_path=string.Empty;
			string ls_file=string.Empty;
			switch (ls_item)
			{
				case "商品资料":
					foreach (var item in rows1)
					{
						item["chandmc"] = item["producer"];
						item["jianzdw"] = item["package"];
						item["jianzl"] = item["conversion"];
						item["pinpid"] = "";
						item["pinpmc"] = "";
						item["pym"] = item["spell"];
						item["shangpbh"] = item["code"];
						item["shangpdw"] = item["unit"] ?? "";
						item["shangpgg"] = item["spec"] ?? "";
						item["shangpid"] = item["code"];
						item["shangplb"] = item["sort"];
						item["shangpmc"] = item["name"];
						item["shangpwd"] = "";
						item["shengccj"] = "";
						// Only the state text 正常 maps to "Y"; any other value, including empty,
						// becomes "N".
						item["state"] = item.GetString("state") == "正常" ? "Y" : "N";
						item["tiaoma"] = item["upc"];
						item["xiaoqyf"] = 999;
						item["zhongbz"] = "";
						// The minimum order quantity falls back to the package conversion when
						// minsend is zero or negative.
						item["zuixqdl"] = item.GetDecimal("minsend") > 0 ? item["minsend"] : item["conversion"];
					}
					ls_actionurl = "infosp";
					break;
				case "库房资料":
					// Only warehouse rows belonging to this organ and flagged 是 in grade are sent.
					rows1 = rows1.FindAll((xdic row) => row.GetString("organ") == organ && row.GetString("grade") == "是");
					foreach (var item in rows1)
					{
						item["cangksxbh"] = item["code"];
						item["cangksxmc"] = item["name"];
						item["pym"] = CNSpell.GetSpellCode(item.GetString("name"));
						item["state"] = item.GetString("state") == "正常" ? "Y" : "N";
					}
					ls_actionurl = "infocksx";
					break;
				case "供应商资料":
					foreach (var item in rows1)
					{
						item["isgys"] = "Y";
						item["isks"] = "N";
						item["pym"] = CNSpell.GetSpellCode(item.GetString("name"));
						item["state"] = item.GetString("state") == "正常" ? "Y" : "N";
						item["wangldwbh"] = item["code"];
						// Suppliers and departments share the same partner list, told apart by the
						// CS and BM id prefixes; for example, supplier code 001 becomes CS001.
						item["wangldwid"] = "CS" + item.GetString("code");
						item["wangldwmc"] = item["name"];
					}
					ls_actionurl = "infowldw";
					break;
				case "部门资料":
					foreach (var item in rows1)
					{
						item["isgys"] = "N";
						item["isks"] = "Y";
						item["pym"] = CNSpell.GetSpellCode(item.GetString("name"));
						item["state"] = item.GetString("state") == "正常" ? "Y" : "N";
						item["wangldwbh"] = item["code"];
						item["wangldwid"] = "BM" + item.GetString("code");
						item["wangldwmc"] = item["name"];
					}
					ls_actionurl = "infowldw";
					break;
				case "商品订货单":
				case "商品退库单":
				case "商品报溢单":
				case "赠品入库单":
					foreach (var item in rows1)
					{
						// Bills whose manager is already wms came from the service and are not
						// sent back.
						if (item.GetString("manager")=="wms") continue;
						var dts = item["Detail"] as List<xdic>;
						// Bills with no detail lines are left unmapped here.
						if (dts == null || dts.Count <= 0) continue;
						foreach (var item1 in dts)
						{
							if (item1 == null) continue;
							item1["beiz"] = item1["remark"];
							item1["cangksxbh"] = item["import"];
							item1["danjbh"] = item1["id"];
							item1["danjxh"] = item1["nd"];
							item1["hansj"] = item1["costprice"];
							// Line value is quantity times cost price, for example 3 × 2.5 = 7.5;
							// the header total below sums these values.
							item1["hansje"] = item1.GetDecimal("amount") * item1.GetDecimal("costprice");
							item1["huozid"] = "1";
							item1["jianzl"] = item1["amount"];
							item1["pih"] = "";
							item1["shangpid"]=item1["code"];
							item1["shengcrq"]=item1["makedate"];
							item1["shul"]=item1["amount"];
							item1["tuihj"] = item1["client_price"];
							item1["youxqz"]="";
							item1["yuany"]=item1["acceptid"];
						}
						item["beiz"] = item["remark"];
						item["bummc"] = item["import"];
						item["caigy"] = item["operator"];
						item["caozy"] = item["operator"];
						item["danjbh"] = item["id"];
						item["danjlx"] = item["bill_type"];
						item["fukfs"] = "现金";
						item["hansje"] = dts.Sum(row => row.GetDecimal("amount") * row.GetDecimal("costprice"));
						item["huozid"] = item["export"] ?? "";
						item["number"] = dts.Count();
						item["ontime"] = "00:00:00";
						item["rq"] = item.GetDateTime("busdate").ToString("yyyy-MM-dd");
						item["songhfs"] = "送货";
						item["wangldwid"] = "CS" + item.GetString("provider");
						item["yewy"] = "SYSTEM";
						item["ywlxid"] = "11";
						item["zhaiy"] = item["bill_type"];
						// The defaults above fit 商品订货单. 商品退库单 takes its partner from export and
						// uses type 12, and 商品报溢单 uses import and type 13.
						if (item.GetString("bill_type") == "商品退库单")
						{
							item["wangldwid"] = "BM" + item.GetString("export");
							item["ywlxid"] = "12";
						}
						else if (item.GetString("bill_type") == "商品报溢单")
						{
							item["wangldwid"] = "BM" + item.GetString("import");
							item["ywlxid"] = "13";
							item["huozid"] = item["import"];
						}
						else if(item.GetString("bill_type") == "商品订货单")
						{
							item["huozid"] = item.GetString("import");
						}
						else if (item.GetString("bill_type") == "赠品入库单")
						{
							item["huozid"] = item.GetString("import");
						}
						// The detail list moves to the key the service expects for inbound bills.
						item["erpSjspmxs"] = item["Detail"];
						item.Remove("Detail");
					}
					// Only bills with a verifier, not owned by wms, and carrying a mapped detail
					// list are posted.
					rows1 = rows1.FindAll((xdic row) => row.GetString("verifier")!=string.Empty && row.GetString("manager") != "wms" && row["erpSjspmxs"] != null);
					ls_actionurl = "erpsjsp";
					break;
				case "商品配送单":
				case "商品退货单":
				case "商品报损单":
				case "内部领用单":
				case "赠品出库单":
					foreach (var item in rows1)
					{
						if (item.GetString("manager")=="wms") continue;
						var dts = item["Detail"] as List<xdic>;
						// Unlike the inbound branch, an empty detail list is still mapped and
						// posted, with number 0.
						if (dts == null) continue;
						foreach (var item1 in dts)
						{
							if (item1 == null) continue;
							item1["beiz"] = item1["remark"];
							item1["cangksxbh"] = item["export"];
							item1["danjbh"] = item1["id"];
							item1["danjxh"] = item1["nd"];
							item1["hansj"] = item1["costprice"];
							item1["hansje"] = item1.GetDecimal("amount") * item1.GetDecimal("costprice");
							item1["tuihj"] = item1["client_price"];
							item1["huozid"] = "1";
							item1["jianzl"] = "1";
							item1["pih"] = "";
							item1["shangpid"] = item1["code"];
							item1["shengcrq"] = "";
							item1["shul"] = item1["amount"];
							item1["youhdj"] = "";
							item1["youhje"] = "";
							item1["youxqz"]="";
							item1["yuany"]=item1["acceptid"];
						}
						item["beiz"] = item["remark"];
						item["bummc"] = "";
						item["caozy"] = item["operator"];
						item["danjbh"] = item["id"];
						item["danjlx"] = "";
						item["fukfs"] = "";
						item["hansje"] = dts.Sum(row => row.GetDecimal("amount") * row.GetDecimal("costprice"));
						item["huozid"] = item["export"];
						item["number"] = dts.Count();
						// The time uses dashes, so 14:05:09 is sent as "14-05-09".
						item["ontime"] = item.GetDateTime("busdate").ToString("HH-mm-ss");
						item["rq"] = item.GetDateTime("busdate").ToString("yyyy-MM-dd");
						item["shouhdh"] = "";
						item["shouhdz"] = "";
						item["shouhr"] = "";
						item["shouhsj"] = "";
						item["songhfs"] = "";
						item["songhrq"] = "";
						item["songhxlmc"] = "";
						// This default is kept only for 商品配送单; each other outbound type sets
						// wangldwid again below.
						item["wangldwid"] = (item.GetString("bill_type") == "商品退货单" || item.GetString("bill_type") == "商品报损单") ? "BM" + item.GetString("export") : "BM" + item.GetString("import");
						item["wulmc"] = "";
						item["yewy"] = "";
						item["youhje"] = "";
						item["ywlxid"] = "21";
						item["zhaiy"] = item["bill_type"];
						if (item.GetString("bill_type") == "商品退货单")
						{
							item["huozid"] = item["export"];
							item["wangldwid"] = "CS" + item.GetString("provider");
							item["ywlxid"] = "22";
						}
						else if (item.GetString("bill_type") == "商品报损单")
						{
							item["huozid"] = item["export"];
							item["wangldwid"] = "BM" + item.GetString("export");
							item["ywlxid"] = "23";
						}
						else if (item.GetString("bill_type") == "内部领用单")
						{
							item["huozid"] = item["export"];
							item["wangldwid"] = "BM" + item.GetString("import");
							item["ywlxid"] = "22";
						}
						else if (item.GetString("bill_type") == "赠品出库单")
						{
							item["huozid"] = item["export"];
							item["wangldwid"] = "BM" + item.GetString("export");
							item["ywlxid"] = "22";
						}
						// Outbound bills carry their lines under erpXjspmxs, and inbound bills
						// under erpSjspmxs.
						item["erpXjspmxs"] = item["Detail"];
						item.Remove("Detail");
					}
					rows1 = rows1.FindAll((xdic row) =>row.GetString("verifier")!=string.Empty && row.GetString("manager") != "wms" && row["erpXjspmxs"] != null);
					ls_actionurl = "erpxjsp";
					break;
				// An empty item posts rows1 unchanged to the base url with no action suffix.
				case "":
					break;
				// Unknown item names post nothing.
				default:
					return;
			}
			// The action name is appended directly to the configured base, so the base must end
			// with whatever separator the service expects.
			ls_actionurl = url + ls_actionurl;
			ls_path = NoName.ApplicationPath + "\\wmslog\\" + DateTime.Now.ToString("yyyy-MM-dd");
			// One log folder per day; it is created on first use.
			if (!File.Exists(ls_path)) Directory.CreateDirectory(ls_path);

			i = 0;
			// Each pass posts the next slice. Once Skip passes the end, the empty slice triggers
			// the return below, so the loop ends there.
			while (rows1 != null && rows1.Count > 0)
			{
				var jsonRes=string.Empty;
				var rows2 = rows1.Skip(i).Take(ln_limit);
				// An empty filtered list never enters the loop, so no request is sent.
				if (rows2 == null || rows2.Count() == 0) return;
				ls_data = xjson.to_string(rows2);
				try
				{
					ls_file = ls_path + "\\wms_hhsj_" + ls_item +"_"+ DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
					jsonRes = n_httpobject.GetWebMethodResult(ls_actionurl, method, null, ls_data, "", ContentType);
					Console.WriteLine(jsonRes);
					var xr = xjson.to_object(jsonRes) as xdic;
					// The service must answer with code "0"; any other code raises its message and
					// stops the remaining batches, while batches already posted stay posted.
					if (xr.GetString("code") != "0") throw new Exception(xr.GetString("message"));
				}
				catch (Exception ex1)
				{
					Console.WriteLine("url:" + ls_actionurl + ",\r\n\r\nmethod:" + method + ",\r\n\r\ndata:" + ls_data.Substring(1, 10) + "\r\n\r\n" + ex1.Message);
					jsonRes = ex1.Message;
					throw ex1;
				}
				finally
				{
					// Each batch writes url, request and response (or the error text) to its own
					// millisecond-stamped file; a failed write is ignored so logging cannot mask
					// the posting result.
					try
					{
						File.WriteAllText(ls_file, ls_actionurl + "\r\n\r\n" + ls_data+"\r\n\r\n"+jsonRes);
					}
					catch
					{
					}
				}
				i += ln_limit;
			}
		}

		/// <summary>
		/// 转义SQL字符串中的值
		/// </summary>
		private static string SqlValue(object value)
		{
			if (value == null) return string.Empty;
			// Doubles backslashes and single quotes for embedding in quoted SQL text, so O'Neil
			// becomes O''Neil; null yields an empty string.
			return value.ToString().Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// 将值转换为可用作文件名的一部分
		/// </summary>
		private static string FileNamePart(string value)
		{
			if (value == null) return string.Empty;
			// Replaces every character that the platform forbids in file names with an underscore,
			// so "PS/01" becomes "PS_01".
			foreach (var c in Path.GetInvalidFileNameChars()) value = value.Replace(c, '_');
			return value;
		}

		/// <summary>
		/// 处理WMS回传的单据
		/// </summary>
		public override object CreateResponse(object obj1,string as_type="",string as_ticks="")
		{
			var rows1 = obj1 as object[];
			var ls_sql = string.Empty;
			var ls_billid = string.Empty;
			var ls_servicename = string.Empty;
			var ls_billtype = string.Empty;
			string ls_export = string.Empty, ls_import = string.Empty;
			var ls_account_code = string.Empty;
			var ls_path = string.Empty;
			var ls_moveid = string.Empty;
			StringBuilder sb_sql = new StringBuilder();
			string ls_wms = string.Empty;
			int i=0;
			List<string> tables = new List<string>();
			// The ticks value groups all log files from one call under a shared name part.
			if (as_ticks == string.Empty) as_ticks = DateTime.Now.Ticks.ToString();
			ls_path = NoName.ApplicationPath + "\\wmslog\\" + DateTime.Now.ToString("yyyy-MM-dd");
			if (!File.Exists(ls_path)) Directory.CreateDirectory(ls_path);
			// Chooses, per returned type, the bill id series, the ERP bill type to create, and the
			// stored procedure that verifies it. 商品配送单 and 商品退货单 set only the procedure, because
			// they update existing bills.
			switch(as_type)
			{
				case "商品订货单":
				case "商品验收单":
					ls_account_code = "bill_007";
					ls_billtype = "商品验收单";
					ls_servicename = "up_accept_verify";
					break;
				case "商品配送单":
					ls_servicename = "up_move_verify";
					break;
				case "商品退货单":
					ls_servicename = "up_reced_verify";
					break;
				case "商品报损单":
					ls_account_code ="bill_013";
					ls_billtype = "商品报损单";
					ls_servicename = "up_lose_verify";
					break;
				case "商品报溢单":
					ls_account_code = "bill_028";
					ls_billtype = "商品报溢单";
					ls_servicename = "up_spill_verify";
					break;
				case "商品退库单":
					ls_account_code = "bill_111";
					ls_billtype = "商品配送单";
					ls_servicename = "up_move_verify";
					break;
				case "内部领用单":
					ls_account_code = "bill_162";
					ls_billtype = "内部领用单";
					ls_servicename = "up_draw_verify";
					break;
				case "库存修正":
				case "库存修正单":
					ls_account_code = "bill_159";
					ls_billtype = "库存修正单";
					ls_servicename = "up_stockmodi_verify";
					break;
				case "盘亏":
					ls_account_code = "bill_096";
					ls_billtype = "商品盘点确认单";
					ls_servicename = "up_check_down_verify";
					break;
				case "盘盈":
					ls_account_code = "bill_096";
					ls_billtype = "商品盘点确认单";
					ls_servicename = "up_check_up_verify";
					break;
				case "赠品入库单":
					ls_account_code = "bill_242";
					ls_billtype = "赠品入库单";
					ls_servicename = "up_presend_acc_verify";
					break;
				case "赠品出库单":
					ls_account_code = "bill_246";
					ls_billtype = "赠品出库单";
					ls_servicename = "up_presend_use_verify";
					break;
			}
			// Three paths follow. New bills are created for receipts, stock adjustments and count
			// results. Existing ERP bills are updated from the service's completed quantities. For
			// 商品退库单, any shortfall becomes a new return bill.
			switch (as_type)
			{
				case "商品订货单":
				case "商品验收单":
				case "库存修正单":
				case "盘盈":
				case "盘亏":
					foreach (xdic dto in rows1)
					{
						// The service's bill number becomes id for the duplicate check; a new ERP
						// id replaces it later.
						dto["id"]=dto["danjbh"];
						dto["provider"] = dto["wangldwid"];
						dto["corpid"] = corpid;
						dto["bill_type"] = ls_billtype;
						dto["organ_code"]=organ;
						dto["import"] = dto["bummc"];
						dto["export"] = dto["bumid"];
						// sourceid keeps the service's bill number even after id is replaced with
						// the new ERP bill id.
						dto["sourceid"] = dto["id"];
						dto["busdate"] = dto["rq"];
						dto["recdate"] = DateTime.Now;
						dto["organ"] = organ;
						dto["manager"] = "wms";
						dto["sort"] = "wms";
						dto["acc"] = 0;
						dto["remark"] = dto["beiz"];
						var u = dto.GetString("id");
						// A bill_treasurer row verified by wms under this number means the bill
						// was already processed, so it is skipped.
						ls_sql = string.Format("select 1 from bill_treasurer where id='{0}' and verifier='wms'", SqlValue(dto["id"]));
						ls_wms = sqlconn.GetString(ls_sql);
						if (ls_wms != string.Empty) continue;
						// The contract is looked up from the service's partner id; adjustment and
						// count types then override both provider and contractid below.
						ls_sql=string.Format("select contract.id from contract where provider='{0}'",SqlValue(dto["provider"]));
						dto["contractid"] = sqlconn.GetString(ls_sql);
						var rows3 = dto["wmsSjspmxs"] as object[];
						// Adjustments and counts take their lines from wmsPdmxs instead of
						// wmsSjspmxs.
						if (as_type == "库存修正单")
						{
							dto["provider"] = "主供应商";
							dto["contractid"] = "主供应商";
							dto["import"] = dto["bumid"];
							dto["remark"] = "wms" + as_type + "自动生成";
							rows3 = dto["wmsPdmxs"] as object[];
						}
						else if (as_type=="盘盈")
						{
							dto["provider"] = "主供应商";
							dto["contractid"] = "主供应商";
							dto["import"] = dto["bumid"];
							dto["export"] = dto["bumid"];
							dto["acc"] = 1;
							dto["remark"] = "wms" + as_type + "自动生成";
							rows3 = dto["wmsPdmxs"] as object[];
						}
						else if (as_type=="盘亏")
						{
							dto["import"] = dto["bumid"];
							dto["export"] = dto["bumid"];
							dto["provider"] = "主供应商";
							dto["contractid"] = "主供应商";
							dto["acc"] = -1;
							dto["remark"] = "wms" + as_type + "自动生成";
							rows3 = dto["wmsPdmxs"] as object[];
						}
						sb_sql = new StringBuilder();
						// The new id is taken before knowing whether any line survives; if none
						// survives, the id is discarded below.
						ls_billid = sqlconn.GetServerBillid(base.corpid, ls_account_code);
						dto["id"] = ls_billid;
						foreach (xdic dto1 in rows3)
						{
							if (dto1 == null) continue;
							dto1["corpid"] = base.corpid;
							dto1["id"] = ls_billid;
							dto1["depart"] = dto1["cangksxbh"];
							dto1["code"] = dto1["shangpid"];
							dto1["amount"] = dto1["shul"];
							dto1["costprice"] = dto1["hansj"];
							// Dates that do not parse are stored as null rather than as the raw
							// text.
							dto1["makedate"] = base_function.IsDateTime(dto1.GetString("shengcrq")) ? dto1["shengcrq"] : null;
							dto1["validate"] = base_function.IsDateTime(dto1.GetString("youxqz")) ? dto1["youxqz"] : null;
							dto1["remark"] = dto1["beiz"];
							dto1["tick"] = 100;
							dto1["kd"] = base_function.GenerateGUID().ToLower();
							// Counts store the absolute difference, since acc already gives the
							// direction: −4 under 盘亏 becomes 4 with acc −1. Stock adjustments keep
							// the sign, and receipts use the completed quantity yiwcsl.
							if(as_type=="盘盈" || as_type=="盘亏")
							{
								dto1["amount"] = Math.Abs(dto1.GetDecimal("chaysl"));
							}
							else if(as_type=="库存修正单")
							{
								dto1["amount"] = dto1.GetDecimal("chaysl");
							}
							else if(as_type=="商品订货单")
							{
								dto1["amount"]=dto1["yiwcsl"];
							}
						}
						// Zero lines are dropped, but negative adjustment lines are kept.
						var rows2 = rows3.Where((object row) => (row as xdic).GetDecimal("amount") != 0);
						if (rows2 != null && rows2.Count() > 0)
						{
							ls_sql = ForestJson.to_sql(dto, "billdata_fath", "", "corpid,id,busdate,sourceid,recdate,provider,contractid,export,import,sort,manager,acc,bill_type,organ_code,remark");
							sb_sql.AppendLine(ls_sql);
							ls_sql = ForestJson.to_sql(rows2, "billdata_chi", "", "corpid,id,code,amount,costprice,makedate,validate,tick,kd,remark");
							sb_sql.AppendLine(ls_sql);
							// Fills barcode and price from the commodity table, and replaces a
							// missing or non-positive cost price with the commodity cost.
							ls_sql = string.Format(@"update billdata_chi inner join commodity on commodity.code=billdata_chi.code
								set billdata_chi.barcode=ifnull(commodity.main_barcode,''),
									billdata_chi.price=commodity.price,
									billdata_chi.costprice=(case when ifnull(billdata_chi.costprice,0)<=0 then commodity.costprice else billdata_chi.costprice end)
								where billdata_chi.id='{0}';"
							, dto["id"]);
							sb_sql.AppendLine(ls_sql);
							// For count results, the bill's organ is taken from the department
							// that receives the stock.
							if (as_type == "盘盈" || as_type == "盘亏")
							{
								ls_sql = string.Format(@"update billdata_fath inner join sys_depart on sys_depart.code='{1}'
									set billdata_fath.organ=sys_depart.organ
									where billdata_fath.id='{0}';"
								, dto["id"], SqlValue(dto["import"]));
								sb_sql.AppendLine(ls_sql);
							}
						}
						else
						{
							// With no non-zero line, no bill is created; the empty id also skips
							// the procedure call below.
							ls_billid = string.Empty;
						}
						dto["verifier"] = "wms";
						dto["state"] = 1;
						dto["ver_date"] = DateTime.Now;
						// Restores the service's number so the bill_treasurer row matches the
						// duplicate check above.
						dto["id"]=u;
						ls_sql = ForestJson.to_sql(dto, "bill_treasurer", "", "bill_type,organ_code,organ,id,verifier,state,ver_date");
						sb_sql.AppendLine(ls_sql);
						
						try
						{
							// The inserts run as one transaction first; the verification procedure
							// runs separately afterwards.
							if (!sqlconn.ExecuteSQLTransaction(sb_sql.ToString())) throw sqlconn.ex;
							ls_sql = string.Format("call {0}('{1}','{2}','SYSTEM');", ls_servicename, corpid, ls_billid);
							if (ls_billid != string.Empty)
							{
								try
								{
									sb_sql.AppendLine(ls_sql);
									if (sqlconn.ExecuteSQL(ls_sql) < 0) throw sqlconn.ex;
								}
								catch (Exception ex3)
								{
									// If the procedure fails, the created bill and the treasurer
									// mark are deleted, with up to 10 attempts one second apart.
									// The original error is then rethrown, so the bill can be
									// processed again.
									while (i < 10)
									{
										ls_sql = string.Format("delete from billdata_fath where id='{0}';delete from bill_treasurer where id='{1}' and verifier='wms';", ls_billid,SqlValue(u));
										try
										{
											sb_sql.AppendLine(ls_sql);
											sqlconn.ExecuteSQLTransaction(ls_sql);
											break;
										}
										catch
										{
											System.Threading.Thread.Sleep(1000);
										}
										i++;
									}
									throw ex3;
								}
							}
							sb_sql.AppendLine(u + "处理成功!");
						}
						catch(Exception ex)
						{
							sb_sql.AppendLine(ex.Message + "\r\n\r\n" + ex.StackTrace);
							Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
							throw;
						}
						finally
						{
							// The log is written even on failure, named by the service's bill
							// number because id was restored above.
							File.WriteAllText(ls_path + "\\wms_proc_"+FileNamePart(as_ticks)+"_"+ FileNamePart(dto.GetString("id")) + ".txt", sb_sql.ToString());
						}
					}
					break;
				case "商品退货单":
				case "商品配送单":
				case "商品报损单":
				case "商品报溢单":
				case "内部领用单":
				case "赠品入库单":
				case "赠品出库单":
					foreach (xdic dto in rows1)
					{
						sb_sql = new StringBuilder();
						// These bills already exist in the ERP under the number that was sent out,
						// so danjbh is used directly.
						dto["id"] = dto["danjbh"];
						// Any account row for the bill means it was already posted, and the whole
						// call stops.
						ls_sql = string.Format("select 1 from account where billid='{0}'", SqlValue(dto["id"]));
						ls_wms = sqlconn.GetString(ls_sql);
						if (ls_wms != string.Empty) throw new ServerWarningException("单据已审核!");
						// Receipt-like types carry lines under wmsSjspmxs and issue types under
						// wmsXjspmxs; the gift types override this below.
						var rows3 = (as_type=="商品报溢单" ? dto["wmsSjspmxs"] : dto["wmsXjspmxs"]) as object[];
						if (as_type == "商品配送单")
						{
							dto["import"] = dto["wangldwid"];
							dto["export"] = dto["huozid"];
						}
						else if(as_type == "商品报溢单")
						{
							dto["import"] = dto["huozid"];
						}
						else if(as_type == "内部领用单")
						{
							dto["export"]=dto["huozid"];
							dto["import"]=dto["wangldwid"];
						}
						else if(as_type=="赠品入库单")
						{
							rows3 = dto["wmsSjspmxs"] as object[];
							dto["import"] = dto["huozid"];
							dto["export"] = "";
						}
						else if(as_type=="赠品出库单")
						{
							rows3 = dto["wmsXjspmxs"] as object[];
							dto["export"] = dto["huozid"];
							dto["import"] = "";
						}
						else if(as_type=="商品退货单")
						{
							dto["export"] = dto["huozid"];
						}
						else if (as_type == "商品报损单")
						{
							dto["export"] = dto["huozid"];
						}
						else
						{
							dto["import"] = dto["wangldwid"];
						}
						dto["busdate"] = dto["rq"];
						// Checks that the stored bill still has the same warehouses and date. The
						// result is only enforced later, when there are lines to write.
						ls_sql = string.Format("select 1 from billdata_fath where id='{0}' and ifnull(export,'')='{1}' and ifnull(import,'')='{2}' and busdate='{3}'", SqlValue(dto["id"]), SqlValue(dto["export"]), SqlValue(dto["import"]), SqlValue(dto["busdate"]));
						Console.WriteLine(ls_sql);
						ls_wms = sqlconn.GetString(ls_sql);
						foreach (xdic dto1 in rows3)
						{
							dto1["corpid"] = base.corpid;
							dto1["id"] = dto["id"];
							dto1["code"] = dto1["shangpid"];
							dto1["acceptid"] = dto1["yuany"] ?? "";
							// The ERP line quantity becomes the quantity the service actually
							// completed.
							dto1["amount"] = dto1["yiwcsl"];
							dto1["costprice"] = dto1["hansj"];
							dto1["makedate"] = base_function.IsDateTime(dto1.GetString("shengcrq")) ? dto1["shengcrq"] : null;
							dto1["client_price"] = dto1["tuihj"];
							dto1["remark"] = dto1["beiz"];
							dto1["tick"] = 100;
							dto1["kd"] = base_function.GenerateGUID().ToLower();
						}
						// Only lines with a positive completed quantity are kept.
						var rows2 = rows3.Where(row => (row as xdic).GetDecimal("amount") > 0);
						// The header is handed to wms and its verifier cleared before the
						// procedure verifies it again.
						ls_sql = string.Format("update billdata_fath set verifier=null,ver_date=now(),manager='wms',sort='wms',tre_date=now() where id='{0}';", SqlValue(dto["id"]));
						sb_sql.AppendLine(ls_sql);
						// If nothing was completed, the bill is deleted, the deletion is written
						// to operator_log, and no procedure is called.
						if (rows2.Count() <= 0)
						{
							ls_sql = string.Format("delete from billdata_fath where id='{0}';", SqlValue(dto["id"]));
							sb_sql.AppendLine(ls_sql);
							dto["oprtime"] = DateTime.Now;
							dto["oprcode"] = "WMS";
							dto["oprname"] = "WMS";
							dto["workstation"] = "Tiger";
							dto["oprinfo"] = dto.GetString("id") + "WMS回传无数据删除";
							ls_sql = ForestJson.to_sql(dto, "operator_log", "", "oprtime,oprcode,oprname,workstation,oprinfo");
							sb_sql.AppendLine(ls_sql);
							ls_sql = string.Empty;
						}
						else
						{
							// A changed header means the bill was edited after it was sent, so the
							// lines are not replaced.
							if (ls_wms == string.Empty) throw new ServerWarningException("单据被其它用户修改!");
							ls_sql = string.Format("delete from billdata_chi where id='{0}';", SqlValue(dto["id"]));
							sb_sql.AppendLine(ls_sql);
							ls_sql = ForestJson.to_sql(rows2, "billdata_chi", "", "corpid,id,code,acceptid,amount,costprice,client_price,makedate,tick,kd,remark");
							sb_sql.AppendLine(ls_sql);
							ls_sql = string.Format(@"update billdata_chi inner join commodity on commodity.code=billdata_chi.code
								set billdata_chi.barcode=ifnull(commodity.main_barcode,''),billdata_chi.price=commodity.price,
									billdata_chi.conversion=commodity.conversion
								where billdata_chi.id='{0}';"
							, SqlValue(dto["id"]));
							sb_sql.AppendLine(ls_sql);
							// The stored lines are replaced wholesale by the completed ones, and
							// the procedure verifies the bill under its existing id.
							ls_sql = string.Format("call {0}('{1}','{2}','SYSTEM');", ls_servicename, corpid, SqlValue(dto["id"]));
						}
						try
						{
							// The procedure call is added to the log only after the transaction
							// succeeds; an empty ls_sql marks the deleted-bill case.
							if (!sqlconn.ExecuteSQLTransaction(sb_sql.ToString())) throw sqlconn.ex;
							sb_sql.AppendLine(ls_sql);
							if (ls_sql != string.Empty)
							{
								if (sqlconn.ExecuteSQL(ls_sql) < 0)
								{
									var ex1 = sqlconn.ex;
									Console.WriteLine(ex1.Message + "\r\n" + ex1.StackTrace);
									throw ex1;
								}
							}
							sb_sql.AppendLine(dto.GetString("id") + "处理成功!");
						}
						catch (Exception ex)
						{
							sb_sql.AppendLine(dto.GetString("id") + "处理失败:" + ex.Message + "\r\n\r\n" + ex.StackTrace);
							throw;
						}
						finally
						{
							File.WriteAllText(ls_path + "\\wms_proc_" + FileNamePart(as_ticks) + "_" + FileNamePart(dto.GetString("id")) + ".txt", sb_sql.ToString());
						}
					}
					break;
				case "商品退库单":
					foreach(xdic dto in rows1)
					{
						// For a return to the warehouse, the department sends the stock and the
						// warehouse receives it.
						sb_sql = new StringBuilder();
						dto["corpid"] = corpid;
						dto["id"] = dto["danjbh"];
						dto["export"] = dto["wangldwid"];
						dto["import"] = dto["huozid"];
						dto["busdate"] = dto["rq"];
						ls_sql = string.Format("select 1 from account where billid='{0}'", SqlValue(dto["id"]));
						ls_wms = sqlconn.GetString(ls_sql);
						if (ls_wms != string.Empty) throw new ServerWarningException("单据已复核!");
						ls_sql = string.Format("select 1 from billdata_fath where id='{0}' and ifnull(export,'')='{1}' and ifnull(import,'')='{2}' and busdate='{3}'", SqlValue(dto["id"]), SqlValue(dto["export"]), SqlValue(dto["import"]), SqlValue(dto["busdate"]));
						ls_wms = sqlconn.GetString(ls_sql);
						if (ls_wms == string.Empty) throw new ServerWarningException("单据被其它用户修改!");
						var rows3 = dto["wmsSjspmxs"] as object[];
						foreach(xdic dto1 in rows3)
						{
							dto1["corpid"] = base.corpid;
							dto1["id"] = dto["id"];
							dto1["code"] = dto1["shangpid"];
							// The shortfall is shipped minus completed, so 10 sent with 7 received
							// leaves 3.
							dto1["amount"] = dto1.GetDecimal("shul") - dto1.GetDecimal("yiwcsl");
							dto1["costprice"] = dto1["hansj"];
							dto1["client_price"] = dto1["tuihj"];
							dto1["tick"] = 100;
							dto1["kd"] = base_function.GenerateGUID().ToLower();
						}
						// Only lines with a positive shortfall produce a difference bill.
						var rows2 = rows3.Where((row) => (row as xdic).GetDecimal("amount") > 0);
						if (rows2 == null || rows2.Count() == 0)
						{
							// With no shortfall, the original transfer is simply booked in by the
							// procedure, and nothing else is written.
							ls_sql = string.Format("call up_movein_treasurer('{0}','{1}','{2}','{3}','{4}')", base.corpid, SqlValue(dto["id"]), "wms", base.organ, "treasurer");
							if (sqlconn.ExecuteSQL(ls_sql) < 0)
							{
								var ex = sqlconn.ex;
								Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
								throw ex;
							}
							File.WriteAllText(ls_path + "\\wms_proc_" + FileNamePart(as_ticks) + "_" + FileNamePart(dto.GetString("id")) + ".txt", sb_sql.ToString());
						}
						else
						{
							var rows4 = new List<g.xdic>();
							// The difference bill gets its own id, prefixed with the last two
							// characters of the organ followed by PS.
							ls_billid = sqlconn.GetServerBillid(corpid, ls_account_code, xapi.right(organ, 2)+"PS");
							ls_export = dto.GetString("export");
							ls_import = dto.GetString("import");
							ls_moveid = dto.GetString("id");
							dto["remark"] = dto.GetString("id") + "差异";
							dto["moveid"] = dto["id"];
							dto["bill_type"] = ls_billtype;
							dto["organ_code"] = organ;
							dto["manager"] = "wms";
							dto["organ"] = organ;
							// Export and import are swapped so the difference goes back from the
							// warehouse to the department.
							dto["export"] = ls_import;
							dto["import"] = ls_export;
							dto["busdate"] = DateTime.Today;
							dto["client"] = "";
							dto["recdate"] = DateTime.Now;
							dto["id"] = ls_billid;
							ls_sql = ForestJson.to_sql(dto, "billdata_fath", "", "corpid,id,busdate,sourceid,recdate,provider,contractid,export,import,sort,manager,client,bill_type,organ_code,remark");
							sb_sql.AppendLine(ls_sql);
							// Lines are merged by code, so two shortfalls of 3 and 2 for one code
							// become a single line of 5; cost price starts at 0 and is filled from
							// commodity below.
							var rows5 = (from row in rows2
										 group row by (row as xdic).GetString("code") into e
										 select new CodeAmount<string, decimal>(e.Key, e.Sum(q => (q as xdic).GetDecimal("amount"))));
							foreach (var row in rows5)
							{
								xdic dto1 = new xdic(new object[] { "corpid", corpid, "id", ls_billid, "code", row.code, "amount", row.amount, "costprice", 0, "tick", 100, "kd", base_function.GenerateGUID().ToLower() });
								rows4.Add(dto1);
							}
							ls_sql = ForestJson.to_sql(rows4, "billdata_chi", "", "corpid,id,code,amount,costprice,tick,kd");
							sb_sql.AppendLine(ls_sql);
							ls_sql = string.Format(@"update billdata_chi inner join commodity on commodity.code=billdata_chi.code
								set billdata_chi.barcode=ifnull(commodity.main_barcode,''),billdata_chi.price=commodity.price,
									billdata_chi.costprice=commodity.costprice,
									billdata_chi.conversion=commodity.conversion
								where billdata_chi.id='{0}';"
							, dto["id"]);
							sb_sql.AppendLine(ls_sql);
							// The original transfer is booked in only if no 内部调入 account row
							// exists for it yet.
							ls_sql = string.Format("select 1 from account where billid='{0}' and resume='内部调入'", SqlValue(ls_moveid));
							ls_wms = sqlconn.GetString(ls_sql);
							if (ls_wms == string.Empty)
							{
								ls_sql = string.Format("call up_movein_treasurer('{0}','{1}','{2}','{3}','{4}')", base.corpid, SqlValue(ls_moveid), "wms", base.organ, "treasurer");
								if (sqlconn.ExecuteSQL(ls_sql) < 0)
								{
									var ex = sqlconn.ex;
									Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
									throw ex;
								}
							}
							// Here the log is written before the transaction, so it records the
							// statements even if they fail.
							File.WriteAllText(ls_path + "\\wms_proc_" + FileNamePart(as_ticks) + "_" + FileNamePart(ls_moveid) + ".txt", sb_sql.ToString());
							if (!sqlconn.ExecuteSQLTransaction(sb_sql.ToString())) throw sqlconn.ex;
							ls_sql = string.Format("call {0}('{1}','{2}','SYSTEM');", ls_servicename, corpid, dto["id"]);
							if (sqlconn.ExecuteSQL(ls_sql) < 0)
							{
								var ex = sqlconn.ex;
								// If verifying the difference bill fails, its header and the
								// original bill's wms mark are removed, cleanup errors are
								// ignored, and the verification error is rethrown.
								ls_sql = string.Format("delete from billdata_fath where id='{0}';delete from bill_treasurer where id='{1}' and verifier='wms';", dto["id"], SqlValue(dto["moveid"]));
								try
								{
									sqlconn.ExecuteSQLTransaction(ls_sql);
								}
								catch
								{
								}
								Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
								throw ex;
							}
						}
						ls_sql = string.Empty;
					}
					break;
				default:
					return null;
			}
			return null;
		}
	}
}
