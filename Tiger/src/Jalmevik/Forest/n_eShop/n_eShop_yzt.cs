/*
 * Synchronizes a local retail database with a remote online-shop HTTP API in both directions.
 * Outbound, ReplaceSQL supplies the query for each send item (commodities or store stock), and
 * StartProcess maps the returned rows to the API's goods JSON. StartProcess then signs the body
 * and header fields with MD5 over the configured secret, posts the request and writes a trace file
 * under the application's Temp folder. Inbound, StartReceive pages through order, refund or
 * takeaway order queries and hands each page to CreateResponse. CreateResponse flattens each order
 * into detail lines plus one payment line per receipt, and GetReceiveOtherResult returns follow-up
 * SQL that assigns departments and may book loyalty points. Merchant number, secret key and
 * protocol setting all come from the sys_token dictionary, exposed as __config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jalmevik;

using System.Text;
using System.IO;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

using g;

namespace Jalmevik.Forest.n_eShop
{
	/// <summary>
	/// Overrides the n_eShop hooks for this API; corpid, organ, sqlconn, sys_token and
	/// eShopPriceMode are inherited members, not declared here.
	/// </summary>
	class n_eShop_yzt : n_eShop
	{
		#region 接收配置接口增加
		//token to config
		public g.xdic __config { get { return sys_token; } set { sys_token = value; } }
		#endregion

		/// <summary>
		/// Passed as the last argument of every HTTP call and written at the end of each trace
		/// file; being static, a numeric AgentID read in StartProcess changes it for every instance
		/// and for later StartReceive calls.
		/// </summary>
		public static int ProtocolType = 2;
		public n_eShop_yzt()
		{
			ActionList = "GetCommodityList,card_info,card_point_journal,card_listcoupon,WxRecharge,wxcard_create,wxcard_create1,GetVipCardsList,VipCardPay,GetOrderStatus,balance,ModifyVipInfo,card_listcoupon," ;

			// Each name here is an as_item value switched on in ReplaceSQL and StartProcess; Init
			// may replace commodity_info with commodity_addtive.
			SendItems = "commodity_info,stock_info,stock_info1"; //要发送的内容
			ReceiveItems = "sell_waste_day,sell_waste_reced,";//要同步的账单
		}

		/// <summary>
		/// Escapes a value for use inside a single-quoted SQL literal by doubling backslashes and
		/// then single quotes, so a\b'c becomes a\\b''c; null returns null, which string.Format
		/// later renders as an empty string.
		/// </summary>
		private static string SqlText(string as_value)
		{
			if (as_value == null) return null;
			return as_value.Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Verifies a signature on an incoming request by hashing its other parameters in key order
		/// with the secret appended; the only result is an exception on mismatch.
		/// </summary>
		public override void CheckSign(xdic rq, string as_appsecret, string as_sign)
		{
			string ls_sum = string.Empty;
			string as_signback = string.Empty;

			// An empty or null as_sign falls back to the signature carried in the request itself.
			if (as_sign == null || as_sign == string.Empty) as_sign = rq.GetString("sign");

			// The signature must not be part of its own hashed input; note this removes the entry
			// from the caller's dictionary as well.
			if (rq.ContainsKey("sign")) rq.Remove("sign");

			// Copying into a SortedDictionary puts keys in ascending order with the default string
			// comparer, so the hashed text does not depend on the order in which the request
			// arrived.
			SortedDictionary<string, object> li_sa = new SortedDictionary<string, object>();

			foreach (KeyValuePair<string, object> li_item in rq)
			{
				li_sa[li_item.Key] = li_item.Value;
			}
			
			foreach (KeyValuePair<string ,object> li_item in li_sa)
			{
				ls_sum = ls_sum + (ls_sum == string.Empty ? string.Empty : "&") + li_item.Key + "=";

				// Nested dictionaries and arrays are serialized as JSON text; any other value uses
				// ToString, so a null value here throws NullReferenceException.
				if (li_item.Value is xdic || li_item.Value is object[] || li_item.Value is List<object>)
				{
					ls_sum += xjson.to_string(li_item.Value);
				}
				else
				{
					ls_sum += li_item.Value.ToString();
				}
			}
			
			// Example: rq {b:2, a:1} with secret s hashes "a=1&b=2&appsecrect=s".
			as_signback = xapi.md5(ls_sum + "&appsecrect=" + as_appsecret);
			// The comparison ignores case, so upper- and lower-case hex digests both match.
			if (as_signback.ToLower() != as_sign.ToLower()) throw new Jalmevik.ServerWarningException("签名不正确!");
			
		}

		/// <summary>
		/// Returns the SQL used to collect rows for a send item, with as_lastdate escaped into {0}
		/// as the lower bound on modification times and eShopPriceMode in {1}. When {1} equals the
		/// fixed mode text in the query, the commodity's own price and memprice are used; otherwise
		/// the shop setting's prices are used, falling back to the commodity's prices when they are
		/// null.
		/// </summary>
		public override string ReplaceSQL(string as_item, string as_sql, string as_lastdate)
		{
			string ls_sql = string.Empty;
			
			switch (as_item)
			{
				case "commodity_info":
				case "commodity_addtive":
					// Picks active, named commodities that have an active shop setting row of the
					// given bill_type and whose commodity, setting or promotion changed since the
					// last date. Today's special-price promotion for the same organ is
					// left-joined, and spec_price is forced to 0 when the setting type is '0'. The
					// main barcode falls back to the code, and bigsort takes the first category,
					// in ascending code order, whose code prefixes the commodity sort (sort 0102
					// matches 01 before 0102).
					ls_sql = string.Format(@"select 
						salefq_info.organ,
						commodity.code,
						(case when ifnull(commodity.main_barcode,'')='' then commodity.code else commodity.main_barcode end) as main_barcode,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.sort,
						commodity.costprice,
						(case when '{1}'='同步线下价格模式' then commodity.price else ifnull(salefq_info.price,commodity.price) end) as price,
						(case when '{1}'='同步线下价格模式' then commodity.memprice else ifnull(salefq_info.memprice,commodity.memprice) end) as memprice,
						commodity.nature,
						commodity.provider,
						commodity.producer,
						commodity.grade,
						salefq_info.state,
						commodity.mark,
						(case when salefq_info.type='0' then 0 else pop_info.spec_price end) as spec_price,
						pop_info.startdate,
						pop_info.enddate,
						(select comm_sort.name from comm_sort where commodity.sort like concat(comm_sort.code,'%') order by comm_sort.code asc limit 1)  as bigsort,
						(select comm_sort.name from comm_sort where comm_sort.code=commodity.sort limit 1) as smallsort
					from commodity,salefq_info left join pop_info on pop_info.code=salefq_info.code and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.bill_type in ('商品特价促销') and pop_info.organ=salefq_info.organ
					where (salefq_info.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from pop_info p1 where p1.moditime>='{0}' and p1.code=commodity.code and p1.organ=salefq_info.organ) ) 
						and salefq_info.bill_type='网上商城商品设置'
						and commodity.code=salefq_info.code
						and commodity.sort in (select code from comm_sort)
						and commodity.state='正常'
						and ifnull(commodity.name,'')<>''
						and salefq_info.state='正常'
					order by salefq_info.code,
						salefq_info.enddate;", SqlText(as_lastdate),eShopPriceMode);
					break;

				case "stock_info":
				case "stock_info1":
					//增加商品
					ls_sql = @"replace into shop_comm(CORPID, ORGAN, DEPART, CODE, ACCDATE, COSTPRICE, PRICE, MEMPRICE, BATCHPRICE, EMPHASES, MODIPRICE, ORDERSITE, ORDERTYPE, STYLE, SALE_START, SALE_END, SALE_AMOUNT, SUM_PRICE, AVE_SALE, SAFEDAY, PERIOD, LEADTIME, COEFFICIENT, MIN_STOCK, MAX_STOCK, MODITIME_FD, SALE_PROFIT, ENTERDATE, PROVIDER, STOCK_START, STOCK_END, NATURE, MAST_STOCK, SALEADD, STATE, OPERATOR, KD)
						select CORPID, ORGAN, DEPART, CODE, ACCDATE, COSTPRICE, PRICE, MEMPRICE, BATCHPRICE, EMPHASES, MODIPRICE, ORDERSITE, ORDERTYPE, STYLE, SALE_START, SALE_END, SALE_AMOUNT, SUM_PRICE, AVE_SALE, SAFEDAY, PERIOD, LEADTIME, COEFFICIENT, MIN_STOCK, MAX_STOCK, MODITIME_FD, SALE_PROFIT, ENTERDATE, PROVIDER, STOCK_START, STOCK_END, NATURE, MAST_STOCK, SALEADD, STATE, OPERATOR, KD from sell_data
							where not exists(select 1 from shop_comm where shop_comm.kd=sell_data.kd);";
					// This insert runs immediately, in its own transaction, rather than being
					// returned. It copies sell_data rows whose kd is not yet in shop_comm, so the
					// select returned below already sees those rows.
					sqlconn.ExecuteTransaction(ls_sql);

					// Produces one row per shop_comm entry and, through the left join on
					// commodity_chi, one row per child item, which StartProcess reduces to the
					// first row per id. stock_code is the child code when there is one, and
					// conversion is the child amount with null or non-positive values read as 1.
					// stock_amou sums cur_stock for that code and organ, and sell_amou sums
					// sell_waste_day amounts for the code and department. spec_price is 0 when the
					// setting type is '0' or when the window_config switch row exists.
					ls_sql = string.Format(@"select
						shop_comm.organ,
						shop_comm.depart,
						IFNULL(commodity_chi.code,commodity.code) AS stock_code,
						commodity.code as id,
						shop_comm.code,
						commodity.nature,
						(case when IFNULL(commodity_chi.amount,1)<=0 then 1 ELSE IFNULL(commodity_chi.amount,1) END)  AS conversion,
						ifnull((select sum(amount) from cur_stock where cur_stock.code=IFNULL(commodity_chi.code,commodity.code) and cur_stock.organ=shop_comm.organ),0) as stock_amou,
						IfNULL((SELECT SUM(sell_waste_day.amount) FROM sell_waste_day WHERE sell_waste_day.code=shop_comm.code AND sell_waste_day.depart=shop_comm.depart ),0) as sell_amou,
						(case when '{1}'='同步线下价格模式' then commodity.price else ifnull(salefq_info.price,commodity.price) end) as price,
						(case when '{1}'='同步线下价格模式' then commodity.memprice else ifnull(salefq_info.memprice,commodity.memprice) end) as memprice,
						(select salefq_info.state from salefq_info where salefq_info.code=shop_comm.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ limit 1) as state,
						commodity.jjfs,
						(case when commodity.nature='捆绑商品' then (select c1.nature from commodity c1 where c1.code=commodity_chi.code limit 1) else commodity.nature end) as nature,
						(case when salefq_info.type='0' or exists(select 1 from window_config where `window`='w_bill_eshopcomm' and code='eshopspecmode' and message='网上商城不执行特价') then 0 else pop_info.spec_price end) as spec_price,
						pop_info.startdate,
						pop_info.enddate
					from shop_comm,commodity LEFT JOIN commodity_chi ON commodity_chi.ID=commodity.code
						,salefq_info left join pop_info on pop_info.code=salefq_info.code and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.bill_type in ('商品特价促销') and pop_info.organ=salefq_info.organ
					where
						commodity.code=shop_comm.code
						-- and commodity.nature not in ('组装商品','联x营号','联营x单品','生鲜成品','捆绑商品')
						and (shop_comm.moditime>='{0}' or salefq_info.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from sell_waste_day where sell_waste_day.moditime>='{0}' and sell_waste_day.code=shop_comm.code and sell_waste_day.depart=shop_comm.depart) or exists(select 1 from pop_info p1 where p1.moditime>='{0}' and p1.code=commodity.code and p1.organ=salefq_info.organ))
						and salefq_info.code=shop_comm.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ
						and commodity.sort in (select code from comm_sort)
						and commodity.state='正常'
						-- and salefq_info.state='正常'
						-- and commodity.jjfs<>0
					", SqlText(as_lastdate),eShopPriceMode);
					break;
					
				default:
					// Any other item keeps the SQL it was called with.
					ls_sql = as_sql;
					break;
			}

			return ls_sql;
		}

		public override void Init()
		{
			// The base initialization runs before the corpid checks below.
			base.Init();

			// Every corpid except the one listed also receives takeaway orders.
			if (corpid != "501468") ReceiveItems += ",sell_waste_wmdd";

			// For this corpid, commodities are sent through the one-product-per-request branch of
			// StartProcess instead of the batch upload.
			if (corpid == "502276") SendItems = SendItems.Replace("commodity_info", "commodity_addtive");
		}

		/// <summary>
		/// Builds, signs and posts one upload for a send item from the rows in obj, and returns
		/// null. A reply whose code is not "200" raises a WarningException. Each request leaves a
		/// trace file in Temp, written even when the request fails.
		/// </summary>
		public override object StartProcess(string as_item, object obj)
		{
			string ls_url = string.Empty;
			string ls_http = string.Empty;
			string ls_timestamp = string.Empty;
			string ls_sign = string.Empty;
			string ls_ret = string.Empty;
			string ls_name = string.Empty;

			string ls_appid = __config.GetString("appid");
			string ls_secretkey = __config.GetString("SecretKey");

			string ls_agentid = __config.GetString("AgentID");

			string ls_partnerid = string.Empty, ls_appsecret = string.Empty, ls_signback = string.Empty;

			string ls_parm = string.Empty;

			xdic ldo_body = null;

			List<xdic> ll_rows = new List<xdic>();

			StringBuilder sb_result = new StringBuilder();

			// A numeric AgentID overrides the static ProtocolType used for every later HTTP call.
			if (ls_agentid != string.Empty && base_function.IsNumber(ls_agentid))
				ProtocolType = int.Parse(ls_agentid);

			IEnumerable la_obj = null;

			xdic ldo_item = new xdic();

			ls_url = "http://api.sr.ystpay.cn/dj-client/open/api";

			xdic ldi_head = new xdic();

			// The parm filter is wrapped in commas so that only whole names match. If the wrapped
			// text is 10 characters or fewer (an empty parm gives ",," of length 2), every item
			// passes. With parm "stock_info" the wrapped text is 12 characters long and
			// commodity_info is skipped, returning null without any request.
			ls_parm = "," + sys_token.GetString("parm") + ",";
			if (ls_parm.Length <= 10 || ls_parm.IndexOf("," + as_item + ",") >=0)
			{
				List<xdic> ll_goodsList = new List<xdic>();

				ldi_head["merchNo"] = __config.GetString("Partnerid");
				// reqSeq and timestamp are set once per call; the reqType and sign entries are
				// added later, because the signature covers reqType.
				ldi_head["reqSeq"] = xapi.nonce();
				ldi_head["timestamp"] =xapi.unixtime(DateTime.Now).ToString();

				switch(as_item)
				{
					case "commodity_info":
						la_obj = obj as System.Collections.IEnumerable;
						xdic ldo_row;
						xdic ldo_one;
						foreach (xdic row in la_obj)
						{
							ldo_row = row;
							ldo_one = new xdic();
							ldo_one["prodCode"] = ldo_row["code"];
							ldo_one["productName"] = ldo_row["name"];
							// barCode falls back to the row's id when main_barcode is empty;
							// status is "O" when the state equals the normal-state text and "F"
							// otherwise.
							ldo_one["barCode"] = ldo_row.GetString("main_barcode") == string.Empty ? ldo_row["id"] : ldo_row["main_barcode"];
							ldo_one["status"] = (ldo_row.GetString("state") == "正常"?"O":"F");
							ldo_one["weighted"] = "N";
							ldo_one["weight"] = "0.05";
							ldo_one["stockType"] = "S";
							ldo_one["spec"] = ldo_row["spec"];
							ldo_one["units"] = ldo_row["unit"];
							ldo_one["autoMatchPic"] = "Y";
							ldo_one["goodsSrc"] = "E";
							ldo_one["isPresale"] = "N";
							ll_goodsList.Add(ldo_one);

						}

						ldo_item["goodsList"] = ll_goodsList;
						ldi_head["reqType"] = "goodsBatchUpload";
						break;
					// Uploads one product per request with the same header, whose reqSeq and
					// timestamp stay fixed across the loop while the sign is recomputed for each
					// body. This branch returns on its own and never reaches the shared post
					// below.
					case "commodity_addtive":
						la_obj = obj as System.Collections.IEnumerable;
						try
						{
							foreach (xdic row in la_obj)
							{
								Console.WriteLine("正在偿试新增商品:" + row.GetString("code"));
								xdic ldo_row2 = new xdic();
								ldo_row2["prodCode"] = row["code"];
								ldo_row2["productName"] = row["name"];
								ldo_row2["barCode"] = row.GetString("main_barcode") == string.Empty ? row["id"] : row["main_barcode"];
								ldo_row2["status"] = (row.GetString("state") == "正常"?"O":"F");
								ldo_row2["weighted"] = "N";
								ldo_row2["weight"] = "0.05";
								ldo_row2["stockType"] = "S";
								ldo_row2["spec"] = row["spec"];
								ldo_row2["units"] = row["unit"];
								ldo_row2["autoMatchPic"] = "Y";
								ldo_row2["goodsSrc"] = "E";
								ldo_row2["isPresale"] = "N";

								ldi_head["reqType"] = "goodsUpload";
								ls_http = xjson.to_string(ldo_row2);
								// The signed text is the JSON body followed by merchNo, reqType,
								// reqSeq, timestamp and SecretKey, with nothing between them; the
								// MD5 of this text goes into the header.
								string ls_sourceToBeSigned = ls_http + ldi_head.GetString("merchNo") + ldi_head.GetString("reqType") + ldi_head.GetString("reqSeq") + ldi_head.GetString("timestamp") + __config.GetString("SecretKey");

								ls_sign = xapi.md5(ls_sourceToBeSigned);

								ldi_head["sign"] = ls_sign;

								ls_ret = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_http, ldi_head, "application/json", ProtocolType);

								sb_result.AppendLine(ls_ret);
		
								try
								{
									// A reply that does not parse becomes null, so the check below
									// treats it as a refusal and reports the raw reply text.
									ldo_body = xjson.to_object(ls_ret) as xdic;
								}
								catch
								{
									ldo_body = null;
								}
								// As for a batch, only code "200" is success; a refusal stops the upload.
								if (ldo_body?.GetString("code") != "200") throw new Jalmevik.WarningException(row.GetString("code") + (ldo_body?.GetString("message") ?? ls_ret));
							}
						}
						catch (Exception ex)
						{
							// The error is recorded for the trace file and then rethrown
							// unchanged.
							ls_ret = ex.Message + "\r\n" + ex.StackTrace;
							throw;
						}
						finally
						{
							// The millisecond timestamp in the file name keeps successive trace
							// files apart.
							ls_name = Jalmevik.NoName.ApplicationPath + @"\Temp\yzt_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
							File.WriteAllText(ls_name, ls_url + "\r\n\r\n" + xjson.to_string(la_obj) + "\r\n\r\nsign:\r\n\r\nResult:\r\n" + ls_ret + "\r\n\r\n" + sb_result.ToString() + "\r\n\r\n" + ProtocolType);
						}
						return null;
					case "stock_info":
					case "stock_info1":
						la_obj = obj as System.Collections.IEnumerable;
						foreach (xdic row in la_obj)
						{
							// Only the first row per id is kept; extra rows come from the
							// child-item join in ReplaceSQL.
							if (ll_rows.Exists(i => i.GetString("prodCode") == row.GetString("id"))) continue;

							row["prodCode"] = row["id"];
							row["storeCode"] = row["organ"];
							// Prices are sent in cents, so 12.50 becomes 1250.00.
							row["price"] = row.GetDecimal("price") * 100.00m;
							row["vipPrice"] = row.GetDecimal("memprice") * 100.00m;

							// A positive special price that is valid today replaces both price and
							// vipPrice.
							if(row.GetDecimal("spec_price")>decimal.Zero && row.GetDateTime("startdate") <= DateTime.Today && row.GetDateTime("enddate") >= DateTime.Today)
							{
								row["price"] = row.GetDecimal("spec_price") * 100.00m;
								row["vipPrice"] = row.GetDecimal("spec_price") * 100.00m;
							}
							// Stock is current stock minus downloaded sales. For assembled goods
							// the result is divided by the conversion and truncated: stock 10,
							// sold 3 and conversion 2 give 3.5, which truncates to 3. Bundled and
							// fresh finished goods keep the 3.5, the two joint-operation natures
							// always send 5, and all other natures send 7.
							switch (row.GetString("nature"))
							{
								case "组装商品": row["stock"] = Math.Truncate((row.GetDecimal("stock_amou") - row.GetDecimal("sell_amou")) / (row.GetDecimal("conversion")<=decimal.Zero ? decimal.One : row.GetDecimal("conversion"))); break;
								case "捆绑商品":
								case "生鲜成品": row["stock"] = (row.GetDecimal("stock_amou") - row.GetDecimal("sell_amou")) / (row.GetDecimal("conversion") <= decimal.Zero ? decimal.One : row.GetDecimal("conversion")); break;
								case "联营号":
								case "联营单品": row["stock"] = 5; break;
								default: row["stock"] = row.GetDecimal("stock_amou") - row.GetDecimal("sell_amou"); break;
							}

							// Rows that are off sale, have jjfs 0 or have a joint-operation nature
							// take their status from state alone, where an empty state also counts
							// as open. All other rows are open only while stock_amou, before sales
							// are deducted, is above zero.
							if (row.GetString("state") != "正常" || row.GetInt32("jjfs") == 0 || row.GetString("nature") == "联营号" || row.GetString("nature") == "联营单品")
							{
								row["status"] = (row.GetString("state") == "正常" || row.GetString("state") == "" ? "O" : "F");

							}
							else
							{
								row["status"] = (row.GetDecimal("stock_amou") > decimal.Zero ? "O" : "F");
							}
							// For this corpid no status field is sent.
							if (corpid == "501970") row.Remove("status");
							ll_rows.Add(row);
						}
						ldo_item["storeCode"] = organ;
						// Rows with jjfs 999 stay in ll_rows for de-duplication but are left out
						// of the upload.
						ldo_item["goodsList"] = ll_rows.FindAll(i => i.GetInt32("jjfs") != 999);
						// isAllot is "Y" only for stock_info; stock_info1 sends the same data with
						// "N".
						ldo_item["isAllot"] = as_item == "stock_info" ? "Y" : "N";
						ldi_head["reqType"] = "storeGoodsUpload";
						break;
					default:
						return null;
				}

				if(ls_url == string.Empty) throw new Jalmevik.ServerWarningException("未正确配置服务器地址,无法继续");

				// Shared post for the batch items; the catch rethrows after recording the message,
				// and the finally writes the trace file in every case.
				try
				{
					ls_name = Jalmevik.NoName.ApplicationPath + @"\Temp\yzt_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";

					ls_http = xjson.to_string(ldo_item);
					string ls_sourceToBeSigned = ls_http + ldi_head.GetString("merchNo") + ldi_head.GetString("reqType") + ldi_head.GetString("reqSeq") + ldi_head.GetString("timestamp") + __config.GetString("SecretKey");

					ls_sign = xapi.md5(ls_sourceToBeSigned);
					ldi_head["sign"] = ls_sign;

					ls_ret = n_httpobject.GetWebMethodResult(ls_url, "POST",null, ls_http,ldi_head, "application/json", ProtocolType);
					ldo_body = xjson.to_object(ls_ret) as xdic;
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.StackTrace);
					ls_ret = ex.Message + "\r\n\r\n";
					throw;
				}
				finally
				{
					File.WriteAllText(ls_name, ls_url + "\r\n\r\n" + xjson.to_string(ldo_item) + "\r\n\r\nsign:" + ls_sign + "\r\n\r\n" + ls_ret + "\r\n\r\n" + ProtocolType);
				}

				object[] la_error = null;
				// Stock replies carry a data object, while commodity replies carry a data array
				// and leave ldo_result null.
				xdic ldo_result = ldo_body["data"] as xdic;
				switch (as_item)
				{
					case "commodity_info":
						// The first product whose isSuccess is not "Y" supplies resMsg; such a row
						// does not throw by itself, because only the code check below raises an
						// exception.
						xdic ldo_row = (ldo_body["data"] as object[])?.FirstOrDefault(i => (i as xdic).GetString("isSuccess") != "Y") as xdic;
						if (ldo_row != null)
						{
							la_error = new object[] { ldo_row };
							ldo_body["resMsg"] = ldo_row.GetString("prodCode") + ldo_row.GetString("msg");
						}
						break;
					case "stock_info":
					case "stock_info1":
						// The first entry of uploadErrors supplies resMsg as product code followed
						// by the error text.
						if (ldo_result != null && (la_error = ldo_result["uploadErrors"] as object[]) != null && la_error.Length > 0)
						{
							xdic ldo_error = la_error.FirstOrDefault() as xdic;
							ldo_body["resMsg"] = ldo_error.GetString("prodCode") + ldo_error.GetString("errorMsg");
						}
						break;
				}

				if (ldo_body["resMsg"] == null) ldo_body["resMsg"] = ldo_body["message"];

				// The exception text ends with the trace file path so that the request can be
				// looked up.
				if (ldo_body?.GetString("code") != "200") throw new Jalmevik.WarningException(ldo_body?.GetString("resMsg") + " " + ls_name);

			}

			return null;
		}

		/// <summary>
		/// Signs an outgoing response by appending "&amp;key=" and the secret to the string in rs
		/// and returning its MD5; with rs "a=1" and secret s the hashed text is "a=1&amp;key=s",
		/// and a non-string rs hashes just "&amp;key=s".
		/// </summary>
		public override object CreateResponseSign(object rs, string as_appsecret = "", string as_parm = "")
		{
			string ls_sum = rs as string;

			ls_sum = ls_sum + "&key=" + as_appsecret;
			return xapi.md5(ls_sum);
		}

		/// <summary>
		/// Queries orders, refunds or takeaway orders for the date range in obj1 page by page and
		/// returns one CreateResponse result per page. Each page of 500 records is signed like the
		/// uploads and leaves its own trace file.
		/// </summary>
		public override object StartReceive(string as_item, object obj1)
		{
			string ls_url = string.Empty, ls_http = string.Empty, ls_reqid = string.Empty;
			string ls_ret = string.Empty, ls_sign = string.Empty, ls_name = string.Empty;
			string ls_appid = __config.GetString("appid");
			string ls_secretkey = __config.GetString("SecretKey");

			StringBuilder sb_result = new StringBuilder();
			int li_body = 1, li_for = 0, li_totalpages = 9999;
			xdic ldo_body = null;
			ls_url = "http://api.sr.ystpay.cn/dj-client/open/api";

			xdic ldi_head = new xdic();
			ldi_head["merchNo"] = __config.GetString("Partnerid");
			ldi_head["reqSeq"] = xapi.nonce();
			ldi_head["timestamp"] = xapi.unixtime(DateTime.Now).ToString();
			// Any other item leaves reqType unset.
			switch (as_item)
			{
				case "sell_waste_day":
					ldi_head["reqType"] = "queryOrderList";
					break;
				case "sell_waste_reced":
					ldi_head["reqType"] = "queryRefundOrderList";
					break;
				case "sell_waste_wmdd":
					ldi_head["reqType"] = "queryWmOrderList";
					break;
			}
			xdic ldi_body = new xdic();

			xdic ldi_row = obj1 as xdic;

			List<object> ll_result = new List<object>();

			// The page count starts at 9999 and is replaced by the "pages" value from each reply.
			// The loop also ends early when CreateResponse returns null for a page.
			for (li_for = 1; li_for <= li_totalpages; li_for++)
			{
				// The window comes from obj1's startdate and enddate in every iteration; only
				// "current" changes between pages.
				ldi_body["startDate"] = ldi_row.GetDateTime("startdate").ToString("yyyy-MM-dd HH:mm:ss");
				ldi_body["endDate"] = ldi_row.GetDateTime("enddate").ToString("yyyy-MM-dd HH:mm:ss");
				ldi_body["queryDateType"] = "2";
				ldi_body["current"] = li_for;
				ldi_body["size"] = 500;
				ldo_body = null;

				if (ldi_body.GetDateTime("startdate") < System.DateTime.Today.AddMonths(-2)) 
					ldi_body["startDate"] = System.DateTime.Today.AddMonths(-2);

				// A failed request is logged and swallowed, leaving ldo_body null, so the code
				// check below still throws a WarningException.
				try
				{
					ls_name = Jalmevik.NoName.ApplicationPath + @"\Temp\yzt_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
					ls_http = xjson.to_string(ldi_body);
					string ls_sourceToBeSigned = ls_http + ldi_head.GetString("merchNo") + ldi_head.GetString("reqType") + ldi_head.GetString("reqSeq") + ldi_head.GetString("timestamp") + __config.GetString("SecretKey");
					ls_sign = xapi.md5(ls_sourceToBeSigned);

					ldi_head["sign"] = ls_sign;
					ls_ret = n_httpobject.GetWebMethodResult(ls_url, "POST",null, ls_http, ldi_head, "application/json", ProtocolType);
					ldo_body = xjson.to_object(ls_ret) as xdic;
					// The page count is refreshed from each reply; a missing value yields whatever
					// GetInt32 returns, which then bounds the loop.
					li_totalpages = ldo_body.GetInt32("pages");

				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.StackTrace);
					ls_ret = ex.Message + "\r\n\r\n";
				}
				finally
				{
					File.WriteAllText(ls_name, ls_url + "\r\n\r\n" + li_body.ToString() + "\r\n\r\nh:\r\n" + xjson.to_string(ldi_head) + "\r\n\r\nreq:\r\n" + xjson.to_string(ldi_body) + "\r\n\r\nsign:\r\n" + ls_sign + "\r\n\r\nresult:\r\n" + ls_ret + "\r\n\r\n" + ProtocolType);
				}

				xdic ldo_data = ldo_body?["data"] as xdic;
				if (ldo_body?.GetString("code") != "200") throw new Jalmevik.WarningException(ldo_body?.GetString("msg"));

				object log = CreateResponse(ldo_data, as_item);
				if (log == null)
					break;

				ll_result.Add(log);

				// li_body only appears in the trace file, advancing by the page size: 1, 501,
				// 1001.
				li_body += 500;
			}

			return ll_result;
		}

		/// <summary>
		/// Turns one page of API records into flat sales-journal rows for the store in organ,
		/// mutating and returning the API's own dictionaries for detail lines and adding one
		/// payment row per order. Unknown types go to the base class.
		/// </summary>
		public override object CreateResponse(object obj1, string as_type = "", string as_ticks = "")
		{
			object log = new object();

			List<object> ll_rows = null;

			xdic ldo_head = null;

			int li_i = 0;

			string ls_table = string.Empty, ls_key = string.Empty;

			StringBuilder lb_result = new StringBuilder();

			List<object> ll_log = new List<object>();

			List<object> ll_detail = null;


			switch (as_type)
			{
				case "sell_waste_day":
				case "sell_waste_wmdd":
					object[] arr_rows = (obj1 as xdic)["records"] as object[];

					// Only orders from this organ's store are kept. A page without records
					// returns null, which ends paging in StartReceive.
					ll_rows = arr_rows?.Where(i => (i as xdic).GetString("storeCode") == organ).ToList();

					if (ll_rows == null) return null;

					foreach (xdic row in ll_rows)
					{
						li_i = 1;
						// Orders without goods are skipped entirely, so they produce no payment
						// row.
						ll_detail = (row["goodsList"] as object[])?.ToList();

						if (ll_detail == null || ll_detail.Count <= 0) continue;

						foreach (xdic refund in ll_detail)
						{
							refund["corpid"] = corpid;
							refund["selldate"] = row["finishTime"];
							refund["posid"] = "赢智通";
							refund["receipt"] = row["orderNo"];
							refund["receid"] = "网上商城";
							refund["class"] = "";
							refund["code"] = refund["prodCode"];
							refund["amount"] = refund["quantity"];
							// Fees arrive in cents, so actualFee 1999 gives 19.99; when
							// lastApprTotalFee is present it replaces that value.
							refund["sum_sell"] = refund.GetDecimal("actualFee") * 0.01m;
							refund["sum_sell"] = refund.ContainsKey("lastApprTotalFee") ? refund.GetDecimal("lastApprTotalFee") * 0.01m : refund["sum_sell"];
							refund["depart"] = "";
							refund["discount"] = 0;
							refund["price"] = 0;
							refund["agio"] = 100;
							// A positive quantity is recorded as a single-item sale and anything
							// else as a return.
							refund["type"] = refund.GetDecimal("amount") > decimal.Zero ? "单品销售" : "退货";
							refund["region"] = "";
							refund["card_face"] = row["cardNo"];
							refund["payment"] = "";
							refund["state"] = 0;
							refund["barcode"] = "";
							refund["selltype"] = 0;
							refund["billid"] = refund["orderNo"];
							// Detail keys are numbered 1, 2, 3 within each order, while the
							// payment row uses 9999, which keeps them distinct for the same
							// receipt.
							refund["kd"] = "赢智通商城," + refund.GetString("receipt") + "," + li_i;
							li_i++;
						}

						ll_log.AddRange(ll_detail);

						ldo_head = new xdic();
						ldo_head["corpid"] = corpid;
						ldo_head["selldate"] = row["finishTime"];
						ldo_head["posid"] = "赢智通";
						ldo_head["receipt"] = row["orderNo"];
						ldo_head["receid"] = "网上商城";
						ldo_head["class"] = "";
						ldo_head["code"] = "";
						ldo_head["amount"] = 0;
						// The payment row totals its details, so lines of 19.99 and 5.00 give
						// 24.99.
						ldo_head["sum_sell"] = ll_detail.Sum(i => (i as xdic).GetDecimal("sum_sell"));
						ldo_head["depart"] = "";
						ldo_head["discount"] = 0;
						ldo_head["price"] = 0;
						ldo_head["agio"] = 100;
						ldo_head["type"] = "付款";
						ldo_head["region"] = "";
						ldo_head["card_face"] = row["cardNo"];
						ldo_head["payment"] = "网上商城";
						ldo_head["state"] = 0;
						ldo_head["barcode"] = "";
						ldo_head["selltype"] = 0;
						ldo_head["billid"] = "";
						ldo_head["kd"] = "赢智通商城," + ldo_head.GetString("receipt") + ",9999";

						ll_log.Add(ldo_head);
					}
					log = ll_log;
					break;
				case "sell_waste_reced":
					object[] arr_rows2 = (obj1 as xdic)["records"] as object[];

					ll_rows = arr_rows2?.Where(i => (i as xdic).GetString("storeCode") == organ).ToList();

					if (ll_rows == null) return null;

					foreach (xdic row in ll_rows)
					{
						li_i = 1;
						// Refund lines are keyed by the refund order number and carry no card
						// number.
						ll_detail = (row["refundGoodsList"] as object[]).ToList();

						foreach (xdic refund in ll_detail)
						{
							refund["corpid"] = corpid;
							refund["selldate"] = row["finishTime"];
							refund["posid"] = "赢智通";
							refund["receipt"] = row["refundOrderNo"];
							refund["receid"] = "网上商城";
							refund["class"] = "";
							refund["code"] = refund["outGoodsId"];
							// Quantity and fee are negated, so refundQuantity 2 and actualFee 500
							// give -2 and -5.00; the line is therefore typed as a return, and the
							// payment row total is negative.
							refund["amount"] = decimal.Zero - refund.GetDecimal("refundQuantity");
							refund["sum_sell"] = decimal.Zero - refund.GetDecimal("actualFee") * 0.01m;
							refund["depart"] = "";
							refund["discount"] = 0;
							refund["price"] = 0;
							refund["agio"] = 100;
							refund["type"] = refund.GetDecimal("amount") > decimal.Zero ? "单品销售" : "退货";
							refund["region"] = "";
							refund["payment"] = "";
							refund["state"] = 0;
							refund["barcode"] = "";
							refund["selltype"] = 0;
							refund["billid"] = refund["refundOrderNo"];
							refund["kd"] = "赢智通商城," + refund.GetString("receipt") + "," + li_i;
							li_i++;
						}

						ll_log.AddRange(ll_detail);

						ldo_head = new xdic();
						ldo_head["corpid"] = corpid;
						ldo_head["selldate"] = row["finishTime"];
						ldo_head["posid"] = "赢智通";
						ldo_head["receipt"] = row["refundOrderNo"];
						ldo_head["receid"] = "网上商城";
						ldo_head["class"] = "";
						ldo_head["code"] = "";
						ldo_head["amount"] = 0;
						ldo_head["sum_sell"] = ll_detail.Sum(i => (i as xdic).GetDecimal("sum_sell"));
						ldo_head["depart"] = "";
						ldo_head["discount"] = 0;
						ldo_head["price"] = 0;
						ldo_head["agio"] = 100;
						ldo_head["type"] = "付款";
						ldo_head["region"] = "";
						ldo_head["payment"] = "网上商城";
						ldo_head["state"] = 0;
						ldo_head["barcode"] = "";
						ldo_head["selltype"] = 0;
						ldo_head["billid"] = "";
						ldo_head["kd"] = "赢智通商城," + ldo_head.GetString("receipt") + ",9999";

						ll_log.Add(ldo_head);
					}
					log = ll_log;
					break;
				case "account_integral":
					// Point records come from resData; an empty list returns null.
					ll_rows = ((obj1 as xdic)["resData"] as object[]).ToList();

					if (ll_rows == null || ll_rows.Count <= 0) return null;

					IEnumerable<object> la_card = ll_rows.Where(i => (i as xdic).GetString("card_number") != string.Empty);

					foreach (xdic row in la_card)
					{
						row["busdate"] = row["created_at"];
						row["book_id"] = "";
						row["card_id"] = "";
						row["card_face"] = row["card_number"];
						row["organ"] = organ;
						row["depart"] = "";
						row["orderid"] = "";
						// The id is left-padded to eight digits, so 123 becomes 00000123 in
						// billid, receipt and kd.
						row["billid"] = "线上客信息 " + row.GetString("id").PadLeft(8, '0');
						row["code"] = "";
						row["resume"] = row["title"];
						row["sum_price"] = 0;
						row["integral"] = row["point"];
						row["state"] = 1;
						row["posid"] = "线上客信息";
						row["receid"] = "线上客信息";
						row["receipt"] = row.GetString("id").PadLeft(8, '0');
						row["organ_code"] = organ;
						row["kd"] = "线上客信息," + row.GetString("id").PadLeft(8, '0');
					}

					// la_card is a deferred filter over the same row objects already filled in by
					// the loop, so enumerating it again yields those updated rows.
					log = la_card;
					break;
				default:
					log = base.CreateResponse(obj1, as_type);
					break;
			}
			return log;
		}

		/// <summary>
		/// Returns SQL to run after orders, refunds or takeaway orders are received; other items
		/// defer to the base class.
		/// </summary>
		public override string GetReceiveOtherResult(string as_item)
		{
			string ls_sql = string.Empty;
			StringBuilder sb_sql = new StringBuilder();
			string ls_integral = string.Empty;
			switch (as_item)
			{
				case "sell_waste_day":
				case "sell_waste_reced":
				case "sell_waste_wmdd":

					// Sale, return and correction lines take their department from sell_data for
					// the same code in this organ. Payment and change lines get the lowest-coded
					// active department of the organ that is marked with the flag value.
					ls_sql = string.Format(@"update sell_waste_day inner join sell_data on sell_data.code=sell_waste_day.code and sell_data.organ='{0}'
						set sell_waste_day.depart=sell_data.depart
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('单品销售','退货','更正');
					update sell_waste_day set depart=(select min(sys_depart.code) from sys_depart where sys_depart.organ='{0}' and sys_depart.grade='是' and sys_depart.state='正常')
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('付款','找钱');", SqlText(organ));
					sb_sql.AppendLine(ls_sql);
					ls_sql = @"select 1 from system_config where code='eShopIntegral' and message='YES'";
					try
					{
						// A failing lookup is ignored, leaving ls_integral empty, so points are
						// then booked only for the two corpids listed.
						ls_integral = sqlconn.GetString(ls_sql);
					}
					catch
					{

					}
					if (ls_integral == "1" || corpid== "502306" || corpid== "502322")
					{
						// For the last three days of receipts whose card exists in vip_cards, this
						// books one points row per receipt, using the summed sale amount as both
						// sum_price and integral (24.99 gives 24.99 points). Receipts already
						// keyed in account_integral within four days are skipped, and replace into
						// overwrites any row with the same key.
						ls_sql = @"replace into account_integral(busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd)
select
	min(sell_waste_day.selldate) as busdate,
	vip_cards.book_id,
	vip_cards.card_id,
	sell_waste_day.card_face,
	(select message from system_config where code='MS') as organ,
	'' as depart,
	sell_waste_day.receipt as orderid,
	sell_waste_day.receipt as billid,
	'' as code,
	'自动积分' as resume,
	sum(sell_waste_day.sum_sell) as sum_price,
	sum(sell_waste_day.sum_sell) as integral,
	1 as state,
	sell_waste_day.posid,
	sell_waste_day.receid,
	sell_waste_day.receipt,
	(select message from system_config where code='MS') as organ_code,
	sell_waste_day.receipt as kd
from sell_waste_day inner join vip_cards on vip_cards.card_face=sell_waste_day.card_face
where 
	sell_waste_day.selldate>=date_add(now(),interval -3 day)
	and sell_waste_day.receid='网上商城'
	and sell_waste_day.type IN ('单品销售','退货')
	and not exists(select 1 from account_integral where account_integral.busdate>=date_add(now(),interval -4 day) and account_integral.kd=sell_waste_day.receipt)
group by
	vip_cards.book_id,
	vip_cards.card_id,
	sell_waste_day.card_face,
	sell_waste_day.receipt,
	sell_waste_day.posid,
	sell_waste_day.receid,
	sell_waste_day.receipt;
";
						sb_sql.AppendLine(ls_sql);
					}
					ls_sql = sb_sql.ToString();
					break;

				default:
					ls_sql = base.GetReceiveOtherResult(as_item);
					break;
			}
			return ls_sql;
		}
	}
}
