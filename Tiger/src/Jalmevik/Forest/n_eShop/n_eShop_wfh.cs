/*
 * Links the store's back office to an online mall service. Product rows from a query built here
 * become goods records and are posted as JSON. Paged order and refund lists fetched from the
 * service are flattened into sales-ledger rows, and follow-up SQL then fills in their departments.
 * Connection values such as the base address and merchant number come from the config dictionary
 * held in sys_token. StartReceive calls CreateResponse once per page and stops when it returns
 * null. Both network paths write a text log under Temp for each request and raise a warning unless
 * the reply's code is "200".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using Jalmevik;
namespace Jalmevik.Forest.n_eShop
{
	class n_eShop_wfh : n_eShop 
	{
		/// <summary>
		/// Shared by every instance and passed to each HTTP call. StartProcess overwrites it
		/// whenever the config's AgentID is numeric, so the last such value stays in effect for
		/// later calls, including StartReceive.
		/// </summary>
		public static int ProtocolType = 2;
		/// <summary>
		/// Reads and writes the same sys_token dictionary, so every config lookup below depends on
		/// it being set before the processing methods run.
		/// </summary>
		public g.xdic __config
		{
			set
			{
				sys_token = value;
			}
			get
			{
				return sys_token;
			}

		}

		/// <summary>
		/// SendItems names the one item that StartProcess and ReplaceSQL handle; ReceiveItems lists
		/// the two kinds that StartReceive and CreateResponse handle.
		/// </summary>
		public n_eShop_wfh()
		{
			SendItems = "commodity_info";
			ReceiveItems = "sell_waste_day,sell_waste_reced";
			rows = 100;
		}

		/// <summary>
		/// Makes a value fit inside a single-quoted SQL literal by doubling backslashes and single
		/// quotes, so O'Neil becomes O''Neil. A null value yields an empty literal.
		/// </summary>
		private static string SqlText(object as_value)
		{
			string ls_value = Convert.ToString(as_value);
			return ls_value.Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Rebuilds the signature from the request and throws ServerWarningException when it
		/// differs. The sign entry is removed from rq itself, so the caller's dictionary changes.
		/// Keys are sorted, each pair is written as key=value, and the pairs are joined with &amp;;
		/// nested dictionaries, arrays and lists are written as JSON. For example, {b:2,a:1} with
		/// secret S hashes "a=1&amp;b=2&amp;appsecrect=S".
		/// </summary>
		public override void CheckSign(g.xdic rq, string as_appsecret, string as_sign)
		{
			string ls_sign=string.Empty;
			string ls_md5 = string.Empty;
			// An explicit signature wins; otherwise the one carried in the request is used.
			if (as_sign == null || as_sign == string.Empty) as_sign = rq.GetString("sign");
			if (rq.ContainsKey("sign")) rq.Remove("sign");
			// The sorted copy fixes the key order, so the hashed string does not depend on the
			// order in which entries were added.
			SortedDictionary<string, object> dct = new SortedDictionary<string, object>();
			foreach (KeyValuePair<string, object> item in rq) {
				dct[item.Key] = item.Value;
			}
			foreach (var item in dct){
				ls_sign += (ls_sign ==string.Empty ? string.Empty : "&")+ item.Key + "=";
				if ((item.Value is g.xdic || item.Value is object[])|| (item.Value is List<object>))
				{
					ls_sign += g.xjson.to_string(item.Value);
				}
				else
				{
					ls_sign += item.Value.ToString();
				}
			}
			ls_md5 = g.xapi.md5(ls_sign + "&appsecrect=" + as_appsecret);
			// The comparison is exact, so a digest that differs only in letter case from what md5
			// returns still fails.
			if (ls_md5 != as_sign) throw new ServerWarningException("签名不正确!");
			return;
		}

		/// <summary>
		/// Only commodity_info gets its own query; other items keep the given SQL. In the query,
		/// {0} is the last sync time and {1} the organ, both escaped. A product is selected when
		/// it, or any joined promotion, stock, shop, barcode or PLU row, changed since that time
		/// and its name is not empty. Promotions join only while running, meaning they end no
		/// earlier than yesterday and start no later than today. Stock is summed per code for the
		/// organ. Barcode, PLU and bound-code joins can yield several rows per product.
		/// </summary>
		public override string ReplaceSQL(string as_item, string as_sql, string as_lastdate)
		{
			string ls_result = string.Empty;
			switch (as_item)
			{
				case "commodity_info":
					ls_result = string.Format(@"select 
						'{1}' as organ,
						commodity.code,
						commodity.main_barcode,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.sort,
						commodity.costprice,
						commodity.price,
						commodity.memprice,
						commodity.nature,
						commodity.provider,
						commodity.producer,
						commodity.grade,
						commodity.state,
						commodity.jjfs,
						commodity.mark,
						sh_tld.plu as plu,
						pop_info.spec_price as spec_price,
						pop_info.agio,
						pop_info.startdate,
						pop_info.enddate,
						ifnull(t1.amount,0) as stock_amou,
						ifnull(t1.sum_cost,0) as stock_cost,
						comm_barcode.barcode,
						commodity.rate,
						(select name from provider where provider.code=commodity.provider limit 1) as provider_name,
						commodity_chi.code as bindcode,
						commodity_chi.amount as spec
					from commodity left join pop_info on pop_info.code=commodity.code and pop_info.organ='{1}' 
						and pop_info.enddate>=date_format(date_add(now(),interval -1 day),'%Y-%m-%d') 
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.bill_type in ('商品特价促销') 
						left join shop_comm on shop_comm.code=commodity.code and shop_comm.organ='{1}'
						left join (select code,sum(amount) as amount,sum(sum_cost) as sum_cost,max(moditime) as moditime from cur_stock where cur_stock.organ='{1}' group by code) as t1 on t1.code=commodity.code
						left join comm_barcode on comm_barcode.code=commodity.code
						left join sh_tld on sh_tld.code=commodity.code
						left join commodity_chi on commodity_chi.id=commodity.code
					where (commodity.moditime>='{0}' or pop_info.moditime>='{0}' or t1.moditime>='{0}' or shop_comm.moditime>='{0}' or comm_barcode.moditime>='{0}' or sh_tld.moditime>='{0}' )
						and commodity.name is not null
						and commodity.name<>''
						-- and commodity.state='正常'
					order by
						commodity.code,
						pop_info.enddate
					", SqlText(as_lastdate), SqlText(organ));
					break;
				default:
					ls_result = as_sql;
					break;
			}
			return ls_result;
		}

		/// <summary>
		/// Only commodity_info is sent; any other item returns null without a request. Each product
		/// row becomes one goods record, and the list is posted as goodsMarketFormList to the parm
		/// address. A log file is written whether or not the call fails. A reply without code
		/// "200", including a failed call where nothing was parsed, raises WarningException naming
		/// the log file; success returns null.
		/// </summary>
		public override object StartProcess(string as_item, object obj)
		{
			string ls_url = string.Empty;
			string ls_reqjson = string.Empty;
			string ls_rsp = string.Empty;
			string ls_sign = string.Empty;
			g.xdic rsp = null;
			string ls_filename = string.Empty;
			string appid = __config.GetString("appid");
			string Seckey = __config.GetString("SecretKey");
			string as_agentid = __config.GetString("AgentID");
			string organno = string.Empty;
			string appsecret = string.Empty;
			DateTime ldt_starttime = DateTime.Now;
			g.xdic header = new g.xdic();
			// Changes the static ProtocolType for this call and for every later one.
			if (as_agentid != string.Empty && base_function.IsNumber(as_agentid)) ProtocolType = int.Parse(as_agentid);
			System.Collections.IEnumerable dt2 = null;
			StringBuilder sb = new StringBuilder();
			g.xdic reqpar = new g.xdic();
			ls_url = __config.GetString("parm")+"/api/mall/Goods/market/opt";
			List<g.xdic> ls_goodslist;
		
			switch (as_item)
			{
				case "commodity_info":
					 dt2 = obj as System.Collections.IEnumerable;
					ls_goodslist = new List<g.xdic>();
					foreach (g.xdic item in dt2)
					{
						g.xdic ls_goods=new g.xdic();
						ls_goods["goodsno"] = item["code"];
						ls_goods["goodsname"] = item["name"];
						// A missing stock amount is sent as 0.
						ls_goods["stock"] = item["stock_amou"] ?? 0;
						// A promotion price applies only if a special price or discount is present
						// and the end date is today or later. The query also returns promotions
						// that ended yesterday, and this check drops them.
						if((item.GetDecimal("spec_price")>0 || item.GetDecimal("agio")>0) && item.GetDateTime("enddate")>=DateTime.Today){
							// A special price wins over a discount. Otherwise the discount is a
							// percentage of the list price: price 12.00 at agio 85 gives 10.20.
							ls_goods["goodsprice"] =  item.GetDecimal("spec_price")>0 ? item["spec_price"] : Math.Round(item.GetDecimal("price")*item.GetDecimal("agio")*0.01M, 2);
							ls_goods["isSpecial"] = 1;
						}else{
							ls_goods["goodsprice"] = item["price"];
							ls_goods["isSpecial"] = 0;
						}
						// The mall's item code is the PLU when one exists, otherwise the barcode.
						ls_goods["marketCode"] =item.GetString("plu")==string.Empty ? item["barcode"] : item["plu"];
						ls_goods["plu"] = item["plu"];
						ls_goods["marketprice"] = item["price"];
						ls_goods["unit"] = item["jjfs"];
						// state and isdelete are always opposites, both driven by whether the
						// status is 正常.
						ls_goods["state"] = item.GetString("state") =="正常" ? 1 : 0;
						ls_goods["isdelete"] = item.GetString("state") =="正常" ? 0 : 1;
						ls_goods["vendor"] ="["+ item["provider"]+"]"  +item.GetString("provider_name");//供应商编码同时也是供应商名称
						ls_goods["costprice"] = item["costprice"];//进价核算参考价
						ls_goods["associates"]= item["rate"];//关联商品
						ls_goods["provider_name"] = item["provider_name"];//供应商名称
						ls_goodslist.Add(ls_goods);
					}
					break;
				default:
					return null;
			}
			reqpar["goodsMarketFormList"] = ls_goodslist;
			if (ls_url == string.Empty) throw new ServerWarningException("未正确配置服务器地址,无法继续");
			try
			{
				ldt_starttime = DateTime.Now;
				// The file name carries the item and a millisecond timestamp. The file is written
				// in finally, so the request is recorded even when the call throws.
				ls_filename = NoName.ApplicationPath + "\\Temp\\wfh_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
				ls_reqjson = g.xjson.to_string(reqpar);
				ls_rsp = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_reqjson, header, "application/json", ProtocolType);
				rsp = g.xjson.to_object(ls_rsp) as g.xdic;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.StackTrace);
				// On failure the message replaces the reply in the log and rsp stays null, which
				// leads to the warning below.
				ls_rsp = ex.Message + "\r\n\r\n";
			}
			finally
			{
			File.WriteAllText(ls_filename, ls_url + "\r\n\r\n" + g.xjson.to_string(reqpar) + "\r\n\r\nsign:" + ls_sign + "\r\n\r\nstart:" + ldt_starttime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ls_rsp + "\r\n\r\nend:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")+"\r\n\r\n" +ProtocolType.ToString()+"\r\n\r\n"+ g.xjson.to_string(dt2));
			}
			if(rsp?.GetString("code") !="200") throw new WarningException(rsp?.GetString("msg")+" "+ ls_filename);
			return null;
		}

		/// <summary>
		/// Appends &amp;key= and the secret to rs and returns the md5 of the result. A non-string
		/// rs contributes nothing, so only "&amp;key=" and the secret are hashed.
		/// </summary>
		public override object CreateResponseSign(object rs, string as_appsecret = "",string as_parm="")
		{
			string json = rs as string;
			json = json + "&key=" + as_appsecret;
			return g.xapi.md5(json);
		}

		/// <summary>
		/// Fetches orders (sell_waste_day) or refunds (sell_waste_reced) for the window given by
		/// obj1's startdate and enddate, 500 orders per page. Each page is turned into rows by
		/// CreateResponse and added as one element, so the result is a list of per-page row lists.
		/// If startdate is not before enddate, no request is made and the list is empty.
		/// </summary>
		public override object StartReceive(string as_item, object obj1)
		{
			string ls_url = string.Empty;
			string ls_reqjson = string.Empty;
			string ls_rsp = string.Empty;
			string ls_sign = string.Empty;
			g.xdic rsp = null;
			string ls_filename = string.Empty;
			string appid = __config.GetString("appid");
			string Seckey = __config.GetString("SecretKey");
			StringBuilder sb = new StringBuilder();
			int pageindex = 1;
			string appsecret = string.Empty;
			g.xdic header = new g.xdic();
			string ls_request_url = string.Empty;
			int page = 0;
			DateTime startdate = DateTime.Now;
			DateTime enddate = DateTime.Now;
			ls_url = "https://api.shop-partner.example/api/v1/Cash/market/getOrderInfo";
			switch (as_item)
			{
				case "sell_waste_day"://销售
					ls_url = __config.GetString("parm")+"/api/v1/Cash/market/getOrderInfo";
					break;
				case "sell_waste_reced":
					ls_url = __config.GetString("parm")+"/api/v1/Cash/market/getRefundOrder";
					break;
			}
			g.xdic reqpar = new g.xdic();
			
			reqpar["merchNo"] = __config.GetString("Partnerid");
			reqpar["reqSeq"] = g.xapi.nonce();
			reqpar["timestamp"] = g.xapi.unixtime(DateTime.Now).ToString();
			switch(as_item){
				case "sell_waste_day"://销售
					reqpar["reqType"] = "queryOrderList";
					break;
			}
			g.xdic datapar = new g.xdic();
			g.xdic watchpar = obj1 as g.xdic;
			var ls_result =new List<object>();
			startdate = watchpar.GetDateTime("startdate");
			enddate = watchpar.GetDateTime("enddate");
			// The loop requests one page per pass, sending the current/size values with the
			// window, and ends after a page that holds fewer orders than the page size.
			while(startdate < watchpar.GetDateTime("enddate")){
				// pageindex starts at 1 and grows by 500, so the page number runs 1/500+1=1,
				// 501/500+1=2, 1001/500+1=3.
				page = pageindex / 500 + 1;
				datapar["startDate"] = watchpar.GetDateTime("startdate").ToString("yyyy-MM-dd HH:mm:ss.fff");
				datapar["endDate"] = watchpar.GetDateTime("enddate").ToString("yyyy-MM-dd HH:mm:ss.fff");
				datapar["current"] = page;
				datapar["size"] = 500;
				if(datapar.GetDateTime("startdate") < DateTime.Today.AddMonths(-2)) datapar["startDate"]=DateTime.Today.AddMonths(-2);
				// The query string, not datapar, carries the window and paging to the service,
				// using the local start and end dates.
				ls_request_url = string.Format("?startTime={0}&endTime={1}&current={2}&size={3}",startdate.ToString("yyyy-MM-dd HH:mm:ss"),enddate.ToString("yyyy-MM-dd HH:mm:ss"),page,500);
				ls_request_url = ls_url + ls_request_url;

				try
				{
					ls_filename = NoName.ApplicationPath + "\\Temp\\wfh_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
					ls_rsp = n_httpobject.GetWebMethodResult(ls_request_url,"GET",null,null,null,"application/json", ProtocolType);
					// datapar is replaced by the parsed reply, so the values set above are not
					// what is read after this point.
					datapar = g.xjson.to_object(ls_rsp) as g.xdic;
			
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.StackTrace);
					ls_rsp = ls_rsp + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace;
					datapar = null;
				}
				finally
				{
					File.WriteAllText(ls_filename, ls_request_url + "\r\n\r\n" + g.xjson.to_string(obj1) + "\r\n\r\nsign:" + ls_sign + "\r\n\r\n" + ls_rsp + "\r\n\r\n" + ProtocolType.ToString());
				}
				// A failed call, or any code other than "200", stops the whole fetch with the
				// service's message, and pages already collected are not returned.
				if(datapar?.GetString("code") != "200") throw new WarningException(datapar?.GetString("msg"));
				var rs = CreateResponse(datapar, as_item);
				// CreateResponse returns null for a page with no orders, which ends the loop.
				if(rs == null){
					break;
				}else{
					ls_result.Add(rs);
				}
				pageindex += 500;
				// A short page is the last one, so moving startdate to the end date ends the loop.
				// A full page of exactly 500 leads to one more request.
				if(((datapar["data"] as object[])?.Length ?? 0) < 500) startdate = watchpar.GetDateTime("enddate");
			}
			return ls_result;
			
		}

		/// <summary>
		/// Turns one reply page into sales-ledger rows. For each order with items, every item row
		/// is rewritten in place with ledger fields, and then a 付款 row follows that totals them.
		/// Orders without items are skipped. A null return means the page had no orders. Other
		/// types go to the base class.
		/// </summary>
		public override object  CreateResponse(object obj1,string as_type="",string  as_ticks="")
		{
			object ls_result = new object();
			object[] datalist=null;
			g.xdic data=null;
			int index = 0;
			string noncestr = string.Empty;
			StringBuilder sb = new StringBuilder();
			var rs = new List<object>();
			switch (as_type)
			{
				case "sell_waste_day":
				case "sell_waste_reced":
					datalist = (obj1 as g.xdic)["data"] as object[];
					if (datalist == null || datalist.Length == 0)
					{
						return null;
					} 
					foreach (g.xdic item in datalist)
					{
						// Item positions in kd restart at 1 for each order.
						index = 1;
						var list = item["orderItemVOList"] as object[] ;
						if(list== null || list.Count()==0) continue;
						foreach (g.xdic itemRow in list)
						{
							//销售明细#销售类型:销售／退货／收款／优惠折扣／抹零／免堂食餐盒费／退餐盒费#单品销售／付款／找钱
							itemRow["corpid"] = corpid;
							// The item's own creation time is preferred, falling back to the
							// order's pay time.
							itemRow["selldate"] = itemRow["createtime"] ?? item["paytime"];
							itemRow["posid"] = "星河";//收银机				
							itemRow["receipt"] = as_type == "sell_waste_day" ? item["ordersn"] : item["refundsn"];
							itemRow["receid"] = "网上商城";//收银员	
							itemRow["class"] = "";
							itemRow["code"] = itemRow["goodsno"];
							// Refunds flip the sign of quantity and value, so 2 units worth 9.00
							// become -2 and -9.00.
							itemRow["amount"] =itemRow.GetDecimal("number") * (as_type == "sell_waste_day" ? 1 : -1);
							itemRow["sum_sell"] = itemRow.GetDecimal("totalprice") * (as_type == "sell_waste_day" ? 1 : -1);
							itemRow["depart"] = "";//部门 代码
							itemRow["discount"] = 0;//折4扣
							itemRow["price"] = 0;//变价金额
							itemRow["agio"] = 100;//折扣
							// Zero and negative quantities are both recorded as 退货.
							itemRow["type"] = itemRow.GetDecimal("amount") > 0 ? "单品销售" : "退货";
							itemRow["region"] = "";//柜组号
							itemRow["payment"] = "";//付款方式
							itemRow["state"]=0;
							itemRow["barcode"]="";
							itemRow["selltype"]=0;
							itemRow["billid"] = itemRow["ordersn"];
							// kd joins a fixed prefix, the receipt and the item's position, so
							// receipt R1's second item gets 星河商城,R1,2.
							itemRow["kd"] = "星河商城," +itemRow.GetString("receipt") + "," +index.ToString() ;
							index ++;
						}
						rs.AddRange(list);
						var row = new g.xdic(); 
							row["corpid"] = corpid;
							// Without a pay time, the latest item sale time is used. The Max reads
							// rows already rewritten above, so their selldate is set.
							row["selldate"] = item["paytime"] ?? list.Max(r=>(r as g.xdic).GetDateTime("selldate"));
							row["posid"] = "星河";//收银机			
							row["receipt"] = as_type == "sell_waste_day" ? item["ordersn"] : item["refundsn"];
							row["receid"] = "网上商城";//收银员	
							row["class"] = "";
							row["code"] = "";
							row["amount"] = 0;
							// The total sums the signed item values, so a refund with items -5 and
							// -3 gives a row of -8.
							row["sum_sell"] = list.Sum(r=>(r as g.xdic).GetDecimal("sum_sell"));
							row["depart"] = "";//部门 代码
							row["discount"] = 0;//折扣
							row["price"] = 0;//变价金额
							row["agio"] = 100;//折扣
							row["type"] = "付款";
							row["region"] = "";//柜组号
							row["payment"] = "";//付款方式
							row["state"]=0;
							row["barcode"]="";
							row["selltype"]=0;
							row["billid"] = "";
							// The fixed 9999 position keeps the payment row's key apart from item
							// keys for any order with fewer than 9999 items.
							row["kd"] = "星河商城," +row.GetString("receipt") +",9999" ;
						rs.Add(row);
					}
					ls_result = rs;
					break;
				default:
					ls_result=base.CreateResponse(obj1, as_type);
					break;
			}
			return ls_result;
		}
		/// <summary>
		/// Returns follow-up SQL to run after receiving an item; items other than the two shown use
		/// the base class.
		/// </summary>
		public override string GetReceiveOtherResult(string as_item)
		{
			string ls_result = string.Empty;
			switch (as_item)
			{
				case "sell_waste_day"://销售按商品补充课组,部门
					// The three updates depend on their order. First, mall item rows get the
					// organ's lowest-coded active department marked 是. Next, rows whose code
					// matches sell_data for the organ take that department instead. Last, payment
					// and change rows get the same default. Rows with no sell_data match keep the
					// default.
					ls_result = string.Format(@"update sell_waste_day
						set sell_waste_day.depart=(select min(sys_depart.code) from sys_depart where sys_depart.organ='{0}' and sys_depart.grade='是' and sys_depart.state='正常')
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('单品销售','退货','更正');
					update sell_waste_day inner join sell_data on sell_data.code=sell_waste_day.code and sell_data.organ='{0}'
						set sell_waste_day.depart=sell_data.depart
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('单品销售','退货','更正');
					update sell_waste_day set depart=(select min(sys_depart.code) from sys_depart where sys_depart.organ='{0}' and sys_depart.grade='是' and sys_depart.state='正常')
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('付款','找钱');", SqlText(organ));
					break;
				case "account_integral":
					// Fills book and card ids from vip_cards by card face, only for rows changed
					// today whose book_id is still empty.
					ls_result = string.Format(@"update account_integral inner join vip_cards on vip_cards.card_face=account_integral.card_face
							set account_integral.book_id=vip_cards.book_id,account_integral.card_id=vip_cards.card_id
						where account_integral.moditime>=date_format(now(),'%Y-%m-%d') and account_integral.book_id=''; "); //员工折扣会员更新为账套号

					break;
				default:
					ls_result = base.GetReceiveOtherResult(as_item);
					break;
			}
			return ls_result;
		}
	}
}
