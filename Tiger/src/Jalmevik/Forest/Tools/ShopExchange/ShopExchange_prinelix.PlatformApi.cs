/*
 * Answers platform API requests by choosing a data source from the requested window name, or from
 * an explicit function name when one is passed. Commodity lookups build a filtered SQL query from
 * the request fields and may add a client-specific price. Bill windows and a few named functions
 * go to dedicated methods. Every other request is resolved to a procedure name, either from the
 * request or from the sys_module table, and then dispatched. GetTodayInfo builds a dashboard of
 * today's and month-to-date sales and membership figures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Jalmevik.Forest.Tools.ShopExchange
{
    public partial class ShopExchange_prinelix : ShopExchange
    {
        /// <summary>
        /// Returns result rows for the request in rs; rs is also the working store, holding the
        /// generated SQL, reqData and a rewritten code field that later steps read back. A
        /// non-empty func1 overrides the window name as the switch key.
        /// </summary>
        public override List<g.xdic> GetPlatformAPIJson(IForestConnection hc, g.xdic rs, string func1 = "")
        {
            string window = string.Empty;
            string proc = string.Empty;
            string sql = string.Empty;
            List<g.xdic> jsonlist = null;
            string codelist = string.Empty;
            string appname = string.Empty;
            string ls_wheresql = string.Empty;

            // Both values are lowercased here, so appname comparisons and the sys_module lookup
            // below use lowercase text.
            window = rs.GetString("window").ToLower();
            appname = rs.GetString("appname").ToLower();

            if (window == string.Empty)
                throw new Jalmevik.ServerWarningException("请求参数不完整");

            // A proc supplied in the request is kept and skips the sys_module lookup after the
            // switch, unless a case below returns first or sets proc itself.
            proc = rs.GetString("proc");
            //填写要调用的函数名 空值情况下 以窗口名优先
            string func = window;
            if (!string.IsNullOrEmpty(func1)) func = func1;
            switch (func.ToLower())
            {
                case "commodityinfo": //商品档案(大列表)
                case "w_commodity_grid": //商品档案(大列表)
                case "w_commodity_card": //商品查询(商品窗口快捷键F7)
                case "GetCommodityList":
                case "getcommoditylist":
                case "w_label_print": //商品打印标签(快捷键CTR+F10)
                    // The organ setting fills both {0} placeholders in the special cost price and
                    // promotion price subqueries. The query is stored in rs["sql"] so the filter
                    // branch below can read it back and add its WHERE conditions.
                    rs["sql"] = string.Format(@"  SELECT 
		COMMODITY.CODE,   
		COMMODITY.NAME,   
		COMMODITY.SPEC,   
		COMMODITY.SORT as SORT,   
		COMMODITY.PACKAGE,   
		COMMODITY.UNIT,   
		COMMODITY.CONVERSION,   
		(case when COMMODITY.NATURE LIKE '联营%' THEN 0 ELSE COMMODITY.COSTPRICE END)as COSTPRICE,   
		COMMODITY.PRICE,
		COMMODITY.MINPRICE,
		COMMODITY.BATCHPRICE,
		COMMODITY.MAIN_BARCODE AS BARCODE,
		(CASE WHEN COMMODITY.NATURE like '联营%' THEN COMMODITY.RATE/100.0 
				when COMMODITY.PRICE>0  then (COMMODITY.PRICE - COMMODITY.COSTPRICE) / COMMODITY.PRICE 
				else 0 end ) AS mlv,   
		CASE WHEN COMMODITY.COSTPRICE > 0 THEN ( COMMODITY.PRICE / COMMODITY.COSTPRICE - 1 ) ELSE 0 END AS RASH_SJ,
		COMMODITY.MEMPRICE,   
		COMMODITY.INVOICE,   
		COMMODITY.TRADEPRICE,   
		COMMODITY.INCOMETAX,   
		COMMODITY.RATE,  
		COMMODITY.PROVIDER,
		COMMODITY.PRODUCER,   
		COMMODITY.KEEPDAY,   
		COMMODITY.GRADE,   
		COMMODITY.NATURE,   
		COMMODITY.COSTCHECK,   
		COMMODITY.OPERATOR,   
		COMMODITY.RECDATE,
		iFnull(COMMODITY.STYLE,0) as STYLE,
		COMMODITY.PRICE - COMMODITY.COSTPRICE as jxc_sj, 
		COMMODITY.MEMPRICE - COMMODITY.COSTPRICE as jxc_vip, 
		COMMODITY.PRICE - COMMODITY.MEMPRICE as sj_vip,
		COMMODITY.OTHERRATE, 
		COMMODITY.STATE,
		COMMODITY.CXFS,
		commodity.comm_type,
		commodity.mark,
		NULL AS sale_start,
		NULL AS sale_end,
		commodity.saletax,
		(select sum(cur_stock.amount) from cur_stock where 1<>1 and cur_stock.code=commodity.code) as stock_amou,
		(select concat(round(spec_costprice,3),',[',provider,'],',left(startdate,10),'--',left(enddate,10)) from specicost_info where enddate>=curdate() and code=commodity.code and organ='{0}' order by startdate limit 1) as spec_costprice,
		(select concat(spec_price,',',left(startdate,10),'--',left(enddate,10)) from pop_info where enddate>=curdate() and code=commodity.code and organ='{0}' order by startdate limit 1) as spec_price,
		0 as last_costprice,
		0 as sell_amou,
		0 as IsPLU,
		0 as stock_cost,
		'' as depart,
		commodity.jjfs,
		commodity.incometax as tax,
		ifnull((select sum(sell_waste_day.amount) from sell_waste_day where sell_waste_day.code=commodity.code and sell_waste_day.type in ('单品销售','退货')),0)
			+ ifnull((select sum(s2.amount*c1.amount) from sell_waste_day s2,commodity_chi c1 where c1.code=commodity.code and s2.code=c1.id and s2.type in ('单品销售','退货')),0)  as sell_amou
    FROM COMMODITY 
    WHERE COMMODITY.state<>'删除'
order by commodity.code asc", sys_config["organ"]);

                    // With a scanned or typed input, the lookup goes through GetCommodityList with
                    // the input as reqBarCode, and the field filters below are not applied.
                    if (rs.ContainsKey("txtInput") && rs.GetString("txtInput") != string.Empty)
                    {
                        rs["reqData"] = new g.xdic(new object[] { "reqBarCode", rs.GetString("txtInput") });
                        rs = this.GetCommodityList(hc, rs);
                        jsonlist = rs.query("reqData.CommodityInfo") as List<g.xdic>;
                    }
                    else
                    {
                        // The sort only decides the order in which conditions are appended to the
                        // WHERE text. Filled card_face, card_id, long receipt and long code values
                        // come first, then dates and named keys, then keys ending in "1", then the
                        // rest alphabetically.
                        var array = rs.OrderBy(s => s.Key.ToLower() == "card_face" && s.Value != null && s.Value.ToString() != string.Empty ? 0 : 1)
                                    .ThenBy(s => s.Key.ToLower() == "card_id" && s.Value != null && s.Value.ToString() != string.Empty ? 0 : 1)
                                    .ThenBy(s => s.Key.ToLower() == "receipt" && s.Value != null && s.Value.ToString().Length >= 8 ? 0 : 1)
                                    .ThenBy(s => s.Key.ToLower() == "code" && s.Value != null && s.Value.ToString().Length >= 8 ? 0 : 1)
                                    .ThenBy(s => s.Value is DateTime ? 0 : 1)
                                    .ThenBy(s => s.Key.ToLower() == "startdate" ? 0 : 1)
                                    .ThenBy(s => s.Key.ToLower() == "enddate" ? 0 : 1)
                                    .ThenBy(s => s.Key.ToLower() == "code" ? 0 : 1)
                                    .ThenBy(s => s.Key.ToLower() == "card_face" ? 0 : 1)
                                    .ThenBy(s => s.Key.ToLower() == "provider" ? 0 : 1)
                                    .ThenBy(s => s.Key.EndsWith("1") ? 0 : 1)
                                    .ThenBy(s => s.Key)
                                        ;
                        foreach (var item in array)
                        {
                            // The generated query is itself stored in rs, so it must not be turned
                            // into a filter.
                            if (item.Key.ToLower() == "sql") continue;
                            if (item.Value == null || item.Value.ToString() == string.Empty)
                            {
                                continue;
                            }
                            // The case labels are compared exactly, so only lowercase keys add a
                            // condition; other keys are ignored.
                            switch (item.Key)
                            {
                                case "code":
                                case "provider":
                                    // A comma after the first character makes an IN list:
                                    // "1001,1002" becomes " and commodity.code in ('1001','1002')
                                    // ". A single value becomes a prefix LIKE instead, so "1001"
                                    // also matches "10015".
                                    if (item.Value.ToString().IndexOf(",") > 0)
                                    {
                                        codelist = "'" + string.Join("','", EscapeSqlLiteral(item.Value.ToString().Replace("'", "")).Split(',')) + "'";
                                        ls_wheresql += string.Format(" and commodity.{0} in ({1}) ", item.Key, codelist);
                                    }
                                    else
                                    {
                                        ls_wheresql += string.Format(" and commodity.{0} like '{1}%' ", item.Key, EscapeSqlLiteral(item.Value));
                                    }
                                    break;
                                case "name":
                                case "sort":
                                case "spec":
                                case "producer":
                                    // These text fields match anywhere in the column.
                                    ls_wheresql += string.Format(" and commodity.{0} like '%{1}%' ", item.Key, EscapeSqlLiteral(item.Value));
                                    break;
                                case "startdate":
                                case "recdate1":
                                    // Both keys bound the record date from below; the value goes
                                    // into the date literal and the key itself is not used.
                                    ls_wheresql += string.Format(" and commodity.recdate>='{1}' ", item.Key, EscapeSqlLiteral(item.Value));
                                    break;
                                case "enddate":
                                case "recdate2":
                                    // The end bound is exclusive of the next day, so the whole end
                                    // date is included: an end value of 2 covers records up to,
                                    // but not including, day 3.
                                    ls_wheresql += string.Format(" and commodity.recdate<date_add('{1}',interval 1 day) ", item.Key, EscapeSqlLiteral(item.Value));
                                    break;
                                default:
                                    break;
                            }
                        }

                        // gf_add_where merges the accumulated " and ..." conditions into the
                        // stored query. The result is capped at 500 rows.
                        sql = base_function.gf_add_where(rs.GetString("sql"), ls_wheresql);

                        jsonlist = hc.GetSQLJSon(sql + " limit 500");
                        // A client price is looked up only when a code and a client are given and
                        // exactly one commodity matched, because the price is written onto
                        // jsonlist[0].
                        if (rs.GetString("code") != string.Empty && rs.GetString("client") != string.Empty && jsonlist.Count == 1)
                        {
                            // The last two characters of the client are dropped before matching,
                            // so a client "12345678" is searched as "123456%". Among client_comm
                            // rows for the MS organ, the longest matching client code wins.
                            var client = rs.GetString("client");

                            //1、获取客户商品执行价
                            // 明细表里的客户传参 长度只有6位
                            // 执行价中的记录量较少， 100+， 故拆为两个查询来执行
                            sql = string.Format("select price from client_comm where code='{0}' and client like '{1}%' and organ=(select message from system_config where code='MS') order by length(client) desc limit 1", EscapeSqlLiteral(rs["code"]), EscapeSqlLiteral(client.Substring(0, client.Length - 2)));
                            var price = hc.GetString(sql);
                            // A price is accepted only if it is non-empty and numeric; otherwise
                            // the grade fallback is tried.
                            if (price != string.Empty && g.xapi.IsNumber(price))
                            {
                                jsonlist[0]["client_price"] = price;
                            }
                            else
                            {
                                //2、获取客户定价 
                                sql = string.Format("select grade from batch_client where code like '{0}%' order by grade desc", EscapeSqlLiteral(client.Substring(0, client.Length - 2)));
                                // The highest grade among matching batch_client rows is taken, and
                                // that grade is then used as the client key in client_comm.
                                string grade = hc.GetString(sql);
                                if (grade != string.Empty)
                                {
                                    sql = string.Format("select price from client_comm where code='{0}' and client='{1}' and organ=(select message from system_config where code='MS')", EscapeSqlLiteral(rs["code"]), EscapeSqlLiteral(grade));
                                    price = hc.GetString(sql);
                                    if (price != string.Empty && g.xapi.IsNumber(price))
                                    {
                                        jsonlist[0]["client_price"] = price;
                                    }
                                }
                            }
                        }
                    }
                    return jsonlist;
                case "w_bill_order":      //订货补货单
                case "w_bill_accept":     //验收收货单
                case "w_bill_reced":      //验收进货单
                case "w_bill_move":       //移库单
                case "w_bill_costadjust":   //价格调整单
                case "w_bill_balance":       //盘点单
                    // Bill windows go to GetBillFromServer only for these app names. For other
                    // apps the break falls through to the procedure lookup below.
                    if (appname == "fox" || appname == "pangolin" || appname == "cuckoo" || appname == "ant")
                    {
                        jsonlist = this.GetBillFromServer(hc, rs);
                        return jsonlist;
                    }
                    break;
                case "w_bill_detail":     //单据明细
                case "getbillcommoditylist":
                case "GetBillCommodityList":
                    if (appname == "fox" || appname == "pangolin" || appname == "cuckoo" || appname == "ant" || appname == "fox.desktop")
                    {
                        // w_bill_detail also accepts fox.desktop, unlike the bill windows above.
                        jsonlist = this.GetBillDetailFromServer(hc, rs);  //补货表商品明细
                        return jsonlist;
                    }
                    break;
                case "gettodayinfo":
                case "GetTodayInfo":
                    // GetTodayInfo returns one dictionary, so it is wrapped in a one-row list to
                    // match the return type.
                    var tt = GetTodayInfo(hc, rs);
                    jsonlist = new List<g.xdic> { tt };
                    return jsonlist;
                case "getstockapplyinfo":
                case "GetStockapplyInfo":
                    jsonlist = GetStockapplyInfo(hc, rs);
                    return jsonlist;
                case "GetMauiBillInfo":
                case "getmauibillinfo":
                    // This case only fixes the procedure name; the barcode handling and dispatch
                    // below still run.
                    proc = "GetMauiBillInfo";
                    break;
                default:
                    break;
            }


            // When no procedure is known yet, the window's options value from sys_module is used.
            // Ant rows are preferred over Fox rows, then the lowest app_code, subapp_id and
            // module.
            if (proc == string.Empty)
            {
                //自定义参数函数，tools目录下shopExchange文件夹里的类添加方法名和计算逻辑
                sql = string.Format("select options from sys_module where appname in ('Ant','Fox') and application='{0}' order by (case when appname='Ant' then 0 else 1 end),app_code,subapp_id,module limit 1", EscapeSqlLiteral(window));

                proc = hc.GetString(sql);
                // A window with no configured procedure is reported as a warning rather than
                // returning an empty list.
                if (proc == string.Empty) throw new Jalmevik.ServerWarningException("功能暂未定义!");
            }

            // Barcode input is turned into a code filter for the procedure. For example, matches
            // 1001 and 1002 replace rs["code"] with "1001,1002", and txtInput is removed. A null
            // result or an empty list returns at once without calling any procedure.
            if (rs.ContainsKey("txtInput") && rs.GetString("txtInput").Length > 0)
            {
                rs["reqData"] = new g.xdic(new object[] { "reqBarCode", rs.GetString("txtInput") });
                rs = this.GetCommodityList(hc, rs);
                jsonlist = rs.query("reqData.CommodityInfo") as List<g.xdic>;
                if (jsonlist == null) return jsonlist;
                codelist = string.Join(",", jsonlist.Select(row => row.GetString("code")));
                rs.Remove("code");
                rs.Remove("txtInput");
                rs["code"] = codelist;
                if (jsonlist.Count <= 0) return jsonlist;
            }
            //有需要 改为自定义函数名，在当前类中实现这个方法即可，无需再单独创建类
            if (proc == "GetMauiReport" || proc == "getmauireport")
            {
                // The names known here, in either spelling, run a method of this class. Any other
                // name is passed with the whole request dictionary to hc.GetProcJson.
                jsonlist = this.GetMauiReport(hc, rs);
            }
            else if (proc == "GetMauiStockInfo" || proc == "getmauistockinfo")
            {
                jsonlist = this.GetMauiStockInfo(hc, rs);
            }
            else if (proc == "GetMauiBillInfo" || proc == "getmauibillinfo")
            {
                jsonlist = this.GetMauiBillInfo(hc, rs);
            }
            else if (proc == "GetSendapplyInfo" || proc == "getsendapplyinfo")
            {
                jsonlist = this.GetSendapplyInfo(hc, rs);
            }
            else if (proc == "GetStockapplyInfo" || proc == "getstockapplyinfo")
            {
                jsonlist = this.GetStockapplyInfo(hc, rs);
            }
            else
                jsonlist = hc.GetProcJson(proc, rs);




            return jsonlist;
        }

        /// <summary>
        /// Builds the sales and membership summary. sum_sell, wallet, thk, cash, other and the
        /// per-organ totals cover today. sum_zrxs covers yesterday and sum_total covers the month
        /// to date. The membership figures come in pairs: _jr for today and _by for the month range
        /// queried.
        /// </summary>
        public g.xdic GetTodayInfo(IForestConnection hc, g.xdic rs)
        {
            string sql = string.Empty;
            DateTime ld_startdate = DateTime.Today;
            DateTime ld_enddate = DateTime.Today;

            List<g.xdic> old_sellwaste = new List<g.xdic>();
            List<g.xdic> new_sellwaste = null;
            g.xdic result = new g.xdic();

            string ls_sdate = string.Empty;
            string ls_edate = string.Empty;

            // The first range is today alone; the second runs from the 1st of the month to
            // yesterday.
            var ll_dates = new List<object> { new object[] { ld_startdate.ToString("yyyy-MM-dd"), ld_enddate.ToString("yyyy-MM-dd") } };
            ll_dates.Add(new object[] { ld_startdate.ToString("yyyy-MM-01"), ld_enddate.AddDays(-1).ToString("yyyy-MM-dd") });
            var ll_date = ll_dates;
            // On the 1st the month range ends the day before it starts and matches nothing, so
            // yesterday is queried separately to keep sum_zrxs filled.
            if (ld_startdate.Day == 1)
            {
                ll_date.Add(new object[] { ld_startdate.AddDays(-1).ToString("yyyy-MM-dd"), ld_startdate.AddDays(-1).ToString("yyyy-MM-dd") });
            }
            // Each range adds rows from two sources to old_sellwaste: sell_waste_day payment and
            // change lines, and receive_repo totals excluding the listed non-payment types. Both
            // are grouped by day, organ and payment.
            foreach (object[] ldates in ll_date)
            {
                ls_sdate = ldates[0] as string;
                ls_edate = ldates[1] as string;
                sql = string.Format(@"select 
						date_format(sell_waste_day.selldate,'%Y-%m-%d') as busdate,
						sys_depart.organ,
						sell_waste_day.payment,
						sum(sell_waste_day.sum_sell) as sum_sell 
					from sell_waste_day inner join sys_depart on sys_depart.code=sell_waste_day.depart
					where sell_waste_day.selldate>='{0}' and sell_waste_day.selldate<date_add('{1}',interval 1 day) 
						and sell_waste_day.type in ('付款','找钱') 
					group by 
						date_format(sell_waste_day.selldate,'%Y-%m-%d'),
						sys_depart.organ,
						sell_waste_day.payment", ls_sdate, ls_edate);

                new_sellwaste = hc.GetSQLJSon(sql);
                old_sellwaste.AddRange(new_sellwaste);

                sql = string.Format(@"select date_format(busdate,'%Y-%m-%d') as busdate,organ,payment,sum(sum_sell) as sum_sell from receive_repo
					where busdate>='{0}' and busdate<='{1}'
						and payment not in ('单品销售','退货','清除','更正','作废','费用收入','费用支出','会员充值','赠送')
						group by date_format(busdate,'%Y-%m-%d'),organ,payment", ls_sdate, ls_edate);

                new_sellwaste = hc.GetSQLJSon(sql);
                old_sellwaste.AddRange(new_sellwaste);
            }

            // Only rows dated today are kept for the today figures; old_sellwaste still holds
            // every range.
            new_sellwaste = old_sellwaste.FindAll(row => row.GetDateTime("busdate") >= ld_startdate && row.GetDateTime("busdate") <= ld_enddate);

            result["sum_sell"] = new_sellwaste.Sum(row => row.GetDecimal("sum_sell"));
            // The test is string.Contains on a comma-joined list, so a payment counts when its
            // name appears anywhere in that text.
            result["wallet"] = new_sellwaste.Sum(row => "微支付,支付宝,银联云闪付,数币".Contains(row.GetString("payment")) ? row.GetDecimal("sum_sell") : 0);
            result["thk"] = new_sellwaste.Sum(row => "提货卡,储值卡".Contains(row.GetString("payment")) ? row.GetDecimal("sum_sell") : 0);
            result["cash"] = new_sellwaste.Sum(row => "现金".Contains(row.GetString("payment")) ? row.GetDecimal("sum_sell") : 0);
            // other takes the rows that none of the wallet, card or cash lists match.
            result["other"] = new_sellwaste.Sum(row => "微支付,支付宝,银联云闪付,数币,现金,提货卡,储值卡".Contains(row.GetString("payment")) ? 0 : row.GetDecimal("sum_sell"));
            // Yesterday's rows always exist: from the month range on later days, or from the extra
            // range on the 1st.
            result["sum_zrxs"] = old_sellwaste.Sum(row => row.GetDateTime("busdate") == ld_startdate.AddDays(-1) ? row.GetDecimal("sum_sell") : 0);
            // On the 1st, rows for yesterday fall before the month start and are left out, so this
            // equals today's total.
            result["sum_total"] = old_sellwaste.Sum(row => row.GetDateTime("busdate") >= new DateTime(ld_startdate.Year, ld_startdate.Month, 1) ? row.GetDecimal("sum_sell") : 0);

            // 各门店排名
            ll_dates = new List<object> { new object[] { ld_startdate.ToString("yyyy-MM-dd"), ld_enddate.ToString("yyyy-MM-dd") } };
            // The ranges are rebuilt without the extra yesterday range, so on the 1st the
            // membership month figures below cover only today.
            ll_dates.Add(new object[] { ld_startdate.ToString("yyyy-MM-01"), ld_enddate.AddDays(-1).ToString("yyyy-MM-dd") });
            ll_date = ll_dates;
            sql = "select code,name from sys_organ where state='正常' order by code";
            var sys_organ = hc.GetSQLJSon(sql);
            foreach (var row in sys_organ)
            {
                // Each active organ gets today's total for rows whose organ equals its code; an
                // organ with no sales gets 0.
                row["sum_sell"] = new_sellwaste.Sum(row2 => row2.GetString("organ") == row.GetString("code") ? row2.GetDecimal("sum_sell") : 0);
            }
            result["sys_organ"] = sys_organ;


            // The list is reused for membership rows, so it is cleared first to keep sales rows
            // out of the sums below.
            old_sellwaste = new List<g.xdic>();
            foreach (object[] ldates in ll_date)
            {
                ls_sdate = ldates[0] as string;
                ls_edate = ldates[1] as string;
                // Card journal rows are counted as distinct cards per day and resume. A card
                // active on two days is counted twice when days are summed for the _by figures.
                sql = string.Format(@"
select
	date_format(busdate,'%Y-%m-%d') as busdate,
	resume,
	count(distinct card_face) as nums,
	sum(money) as money
from vip_card_jns
where
	vip_card_jns.busdate>='{0}'
	and vip_card_jns.busdate<date_add('{1}', interval 1 day)
group by
	date_format(busdate,'%Y-%m-%d'),
	resume", ls_sdate, ls_edate);

                new_sellwaste = hc.GetSQLJSon(sql);
                old_sellwaste.AddRange(new_sellwaste);

                //新办会员
                sql = string.Format(@"
select
	date_format(recdate,'%Y-%m-%d') as busdate,
	'新办会员' as resume,
	count(card_face) as nums,
	0 as money
from vip_cards
where
	vip_cards.recdate>='{0}'
	and vip_cards.recdate<date_add('{1}', interval 1 day)
group by
	date_format(recdate,'%Y-%m-%d'),
	resume", ls_sdate, ls_edate);

                // New cards are counted per registration day under the fixed resume value, with
                // zero money, so they sum alongside the journal rows.
                new_sellwaste = hc.GetSQLJSon(sql);
                old_sellwaste.AddRange(new_sellwaste);
            }
            // The _jr figures keep only today's rows; the _by figures sum every row fetched for
            // both ranges.
            result["xbhy_jr"] = old_sellwaste.Sum(row => row.GetString("resume") == "新办会员" && row.GetDateTime("busdate") >= ld_startdate && row.GetDateTime("busdate") <= ld_enddate ? row.GetDecimal("nums") : 0);
            result["xbhy_by"] = old_sellwaste.Sum(row => row.GetString("resume") == "新办会员" ? row.GetDecimal("nums") : 0);
            // Recharge and spending figures sum card counts (nums), not money.
            result["hycz_jr"] = old_sellwaste.Sum(row => "发放,续款".Contains(row.GetString("resume")) && row.GetDateTime("busdate") >= ld_startdate && row.GetDateTime("busdate") <= ld_enddate ? row.GetDecimal("nums") : 0);
            result["hycz_by"] = old_sellwaste.Sum(row => "发放,续款".Contains(row.GetString("resume")) ? row.GetDecimal("nums") : 0);
            result["hyxf_jr"] = old_sellwaste.Sum(row => "消费".Contains(row.GetString("resume")) && row.GetDateTime("busdate") >= ld_startdate && row.GetDateTime("busdate") <= ld_enddate ? row.GetDecimal("nums") : 0);
            result["hyxf_by"] = old_sellwaste.Sum(row => "消费".Contains(row.GetString("resume")) ? row.GetDecimal("nums") : 0);

            // These four keys are always returned as zero.
            result["xgys_jr"] = 0;
            result["xgys_by"] = 0;
            result["xsp_jr"] = 0;
            result["xsp_by"] = 0;

            return result;
        }
    }
}
