/*
 * Sends changed commodity prices for one organ to a price-tag service that needs a session login.
 * Authen logs in and keeps the session id and its fresh-until time in static properties, which
 * every instance shares. GetSendItemObject reads the changed commodity and promotion rows from the
 * database. GetResultObject cuts those rows into batches of at most 500 change records.
 * PostCommodityInfo posts each batch with the session id as a header, judges each reply through
 * GetReturnCode and stops at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;

namespace Jalmevik.Forest.PriceTag
{
	internal class n_pricetag_Pospal : n_pricetag
    {
        /// <summary>
        /// Static, so one login serves every instance; before the first successful login it holds
        /// null, not string.Empty.
        /// </summary>
        internal static string session_id { get; set; }
        /// <summary>
        /// Set to fourteen minutes after each successful login; it is DateTime.MinValue before any
        /// login.
        /// </summary>
        internal static DateTime valitime { get; set; }

        public n_pricetag_Pospal()
        {
            ContentType = "application/json";
            items = "CommodityInfo";
            url = "http://www.jalmevik.example";
        }

        public override void Authen()
        {
			string ls_url = string.Empty;
			xdic ldic = new xdic();
			string ls_RequestContent = string.Empty;
			string result = string.Empty;

			#region constructor Http-URL
			#region constructor ls_url
			ls_url = string.Format("{0}/jdsp/user/login/{1}", sys_token.GetString("parm"), sys_token.GetString("logid"));
			#endregion
			#region constructor ls_RequestContent
			ldic["passwd"] = sys_token.GetString("LogPass");
			ls_RequestContent = xjson.to_string(ldic);
			#endregion
			#endregion

			// A login runs when session_id is empty or valitime is two or more minutes in the
			// past. For example, after a login at 10:00 valitime is 10:14, so the next login
			// happens from 10:16 on. A null session_id does not equal string.Empty, but the
			// MinValue valitime still forces the first login.
			if(session_id == string.Empty || valitime <= DateTime.Now.AddMinutes(-2))
            {
                result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_RequestContent, null, "application/json");

                ldic = xjson.to_object(result) as xdic;
                // Any code other than 200 leaves the stored id and time unchanged.
                if (ldic.GetString("code") == "200")
                {
                    xdic data = ldic["data"] as xdic;
                    session_id = data.GetString("session_id");
                    valitime = DateTime.Now.AddMinutes(14);
                }
            }
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the value can sit inside a single-quoted SQL
        /// literal; for example, a'b becomes a''b.
        /// </summary>
        private static string EscapeSql(object value)
        {
            return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Uses hc when sc is null, then reads the send mode from window_config before building the
        /// item query.
        /// </summary>
        public override object GetSendItemObject(IForestConnection sc, string as_item, string as_organ, string as_lastdate)
        {
            string ls_sql = string.Empty;
            List<xdic> result = null;
            string ls_jjfs = string.Empty;
            string ls_bill_type = string.Empty;

            if (sc == null) sc = hc;
            ls_sql = @"select message from window_config where `window`='w_sh_plu' and code='PriceTagSendFs'";
            ls_jjfs = sc.GetString(ls_sql);
            switch (ls_jjfs)
            {
                // Any setting other than the second label, including an empty one, adds the sh_tld
                // existence filter; the second label sends every commodity.
                case "生鲜商品":
                default:
                    ls_bill_type = " and exists(select 1 from sh_tld where sh_tld.code=commodity.code)";
                    break;
                case "全场商品":
                    break;
            }

            // The CommodityInfo query is incremental: a row is picked when its commodity or
            // sell_data moditime is after as_lastdate, or its joined promotion moditime is at or
            // after it.
            switch (as_item)
            {
                case "CommodityInfo":
                    // Keeps sell_data rows of this corpid and organ whose department has nature
                    // M1, M2 or M4, whose sort code has only digits, and whose states are active;
                    // a null or non-positive store price falls back to the commodity price. A
                    // promotion joins only when today is in its date range, its bill type is
                    // listed, it has no minimum buy or VIP type, and spec_price > 0 or 20 < agio <
                    // 100. Its spec_price and agio come back only while the current HH:mm is after
                    // starttime and not after endtime. In the ordering, a null counts as 99999, so
                    // for each code a row without an active promotion sorts first.
                    ls_sql = string.Format(@"select
						sell_data.organ,
						commodity.code,
						commodity.main_barcode,
						commodity.main_barcode as barcode,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.conversion,
						(case when ifnull(sell_data.price,0)<=0 then commodity.price else sell_data.price end) as price,
						(case when ifnull(sell_data.memprice,0)<=0 then commodity.memprice else sell_data.memprice end) as memprice,
						(case when pop_info.starttime<date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i') then pop_info.spec_price else null end) as spec_price,
						pop_info.startdate,
						pop_info.enddate,
						pop_info.starttime,
						pop_info.endtime,
						commodity.producer,
						commodity.provider,
						commodity.state,
						commodity.mark,
						commodity.jjfs,
						commodity.sort,
						(select max(name) from comm_sort where comm_sort.code=commodity.sort) as sortname,
						(select max(plu) from sh_tld where sh_tld.code=commodity.code) as plu,
						commodity.keepday,
						(case when pop_info.starttime<date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i') then pop_info.agio else null end) as agio
					from commodity,sell_data left join pop_info 
							on pop_info.code=sell_data.code 
								and pop_info.depart=sell_data.depart
								and pop_info.enddate>=date_format(now(),'%Y-%m-%d') 
								and pop_info.startdate<=date_format(now(),'%Y-%m-%d') 
								-- and (case when pop_info.bill_type in ('商品限时特价','生鲜限时促销') then pop_info.endtime else '23:59' end)>=date_format(now(),'%H:%i')
								-- and (case when pop_info.bill_type in ('商品限时特价','生鲜限时促销') then pop_info.starttime else '00:00' end)<=date_format(now(),'%H:%i') 
								and pop_info.bill_type in ('商品特价促销','生鲜限时促销','商品限时特价') 
								and pop_info.minamou_buy=0
								and (pop_info.spec_price>0 or (pop_info.agio>20 and pop_info.agio<100))
								and ifnull(pop_info.vip_type,'')=''
					where (commodity.moditime>'{2}' or sell_data.moditime>'{2}' or pop_info.moditime>='{2}')
						{3}
						-- and exists(select 1 from sh_tld where sh_tld.code=commodity.code)
						and sell_data.organ='{1}'
						and sell_data.depart in (select code from sys_depart where organ='{1}' and nature in ('M1','M2','M4'))
						and (commodity.sort not REGEXP '[^0-9]')
						and commodity.corpid='{0}' 
						and sell_data.corpid='{0}'
						and commodity.state='正常'
						and sell_data.state not in ('禁用','撤柜')
						and commodity.code=sell_data.code
					order by sell_data.organ asc,commodity.code asc,
							ifnull(case when pop_info.starttime<date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i') then pop_info.spec_price else null end,99999) desc,
							ifnull(case when pop_info.starttime<date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i') then pop_info.agio else null end, 99999) desc", EscapeSql(corpid), EscapeSql(as_organ), EscapeSql(as_lastdate), ls_bill_type);
                    break;
            }

            if (ls_sql != string.Empty)
                result = sc.GetSQLJSon(ls_sql);

            return result;
        }

        /// <summary>
        /// Posts each batch from GetResultObject to the history update URL built from parm, agentid
        /// and openid. The session id from the last successful Authen goes in the X-SessionID
        /// header. The method returns true only when every reply maps to ReturnCode 0; with no
        /// batches the loop never runs and the result stays false.
        /// </summary>
        public override bool PostCommodityInfo(string as_item, List<xdic> CommodityInfo, string as_lastdate)
        {
			string result = string.Empty;
			string requestContent = string.Empty;
			string ls_url = string.Empty;
			bool lb_return = false;
			string ls_file = string.Empty;
			string ls_datetime = string.Empty;
            string ls_method = string.Empty;

			xdic headers = new xdic();
			xdic ldic = null;
			List<xdic> ldic_CommodityInfo = GetResultObject(as_item, CommodityInfo) as List<xdic>;

            headers["X-SessionID"] = session_id;

			ls_url = string.Format("{0}/jdsp/history/update/{1},{2}", sys_token["parm"], sys_token.GetString("agentid"),sys_token.GetString("openid"));

            foreach (xdic rs in ldic_CommodityInfo)
            {
                requestContent = xjson.to_string(rs);
                try
                {
                    ls_datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
                    // Millisecond precision in the name gives batches posted in different
                    // milliseconds their own log file under Temp.
                    ls_file = Jalmevik.NoName.ApplicationPath + "\\Temp\\PriceTag_" + GetType().ToString().ToLower() + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";

                    result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, requestContent, headers, "application/json");

                    ldic = GetReturnCode(result) as xdic;
                    lb_return = ldic.GetString("ReturnCode") == "0" ? true : false;
                    // Later batches are not sent once one reply fails.
                    if (!lb_return)
                        return false;
                }
                catch (Exception err)
                {
                    Console.WriteLine(err.Message);
                    result = err.Message + "\r\n" + err.StackTrace;
                    // The exception is assigned to ex, and returning here still runs the finally
                    // block, so the error text gets logged.
                    ex = err;
                    return false;
                }
                finally
                {
                    try
                    {
                        // Logs the URL, the body, a header with the session id masked, and the
                        // reply or error text. A failed write is ignored, so logging cannot change
                        // the result.
                        System.IO.File.WriteAllText(ls_file, ls_url + @"

" + requestContent + @"

header:
" + xjson.to_string(new xdic() { ["X-SessionID"] = "***" }) + @"

" + result);
                    }
                    catch { }
                }
            }

			return lb_return;
        }

		/// <summary>
		/// Maps query rows to change records in batches of 500. For example, 1,200 rows give
		/// batches of 500, 500 and 200, then Skip at offset 1,500 yields nothing and ends the loop.
		/// Null or empty input gives an empty list.
		/// </summary>
		public override object GetResultObject(string as_item, List<xdic> CommodityInfo)
		{
            xdic ldic_Row = null;
            List<xdic> list = new List<xdic>();
            List<xdic> CommodityList = new List<xdic>();
            int li_retc = 0;

			#region 20211229: at most 500 mesages per request
			ldic_Row = null;
            list = new List<xdic>();
            li_retc = (CommodityInfo == null || CommodityInfo.Count == 0 ? 0 : 0);
            while (CommodityInfo != null && CommodityInfo.Count > 0)
            {
                IEnumerable<xdic> CommodityRows = CommodityInfo.Skip(li_retc).Take(500);

                if (CommodityRows == null || CommodityRows.Count() == 0)
                {
                    break;
                }

                List<object> data = new List<object>();
                if (CommodityRows != null && CommodityRows.Count() > 0)
                {
                    foreach (xdic rs in CommodityRows)
                    {
                        xdic o = new xdic();
                        o["branch_no"] = sys_token.GetString("appid");
                        o["item_id"] = rs["code"];
                        o["item_no"] = rs["main_barcode"];
                        o["item_name"] = rs["name"];
                        o["intro"] = "";
                        o["item_size"] = rs["spec"];
                        o["unit"] = rs["unit"];
                        o["product_area"] = rs["producer"];
                        o["sale_price"] = rs["price"];
                        o["vip_price"] = rs["memprice"];
                        o["spe_price"] = rs["spec_price"];
                        o["vip_spe_price"] = null;
                        o["vip_start_date"] = null;
                        o["vip_end_date"] = null;
                        o["vip_begin_time"] = null;
                        o["vip_end_time"] = null;
                        o["user_price"] = "";
                        o["discount_price"] = "";
                        o["start_date"] = rs["startdate"];
                        o["end_date"] = rs["enddate"];
                        o["begin_time"] = rs["starttime"];
                        o["end_time"] = rs["endtime"];
                        o["flowid"] = rs["billid"];
                        o["pro_type"] = rs["bill_type"];
                        // The record is tagged as a promotion only when the query returned a
                        // time-active special price above zero.
                        o["labels"] = (rs.GetDecimal("spec_price") > 0 ? "promote" : "");
                        o["style_no"] = "";
                        o["tracking_code"] = "";
                        o["manufacturer"] = "";
                        o["manufacturerAddress"] = "";
                        o["storageLife"] = rs["keepday"];
                        o["sup_id"] = rs["provider"];
                        o["sup_name"] = "";
                        o["sup_tel"] = "";
                        o["grade"] = rs["grade"];
                        o["inspector"] = "";
                        o["store_way"] = "";
                        o["store_time"] = "";
                        o["brix"] = "";
                        o["stock"] = "";
                        o["mixture"] = "";
                        o["practice1"] = "";
                        o["practice2"] = "";
                        o["practice3"] = "";
                        o["practice4"] = "";
                        o["nutrition"] = "";
                        o["note"] = "";
                        o["note1"] = "";
                        o["note2"] = "";
                        o["note3"] = "";
                        o["note4"] = "";
                        o["note5"] = "";
                        o["note6"] = "";
                        o["note7"] = "";
                        o["note8"] = "";
                        o["note9"] = "";
                        o["note10"] = "";

                        // 时间格式为HH:mm时补齐秒（秒为00）
                        if (o["begin_time"] != null && o.GetString("begin_time").Length == 5) o["begin_time"] = o.GetString("begin_time") + ":00";
                        if (o["end_time"] != null && o.GetString("end_time").Length == 5) o["end_time"] = o.GetString("end_time") + ":00";

                        // Each record is a three-element array: the literal CHG, a null and the
                        // field dictionary.
                        data.Add(new object[] { "CHG", null, o });
                    }

                    ldic_Row = new xdic();

                    // The batch envelope repeats the agentid and openid values used in the post
                    // URL.
                    ldic_Row["sid"] = sys_token.GetString("agentid");
                    ldic_Row["version"] = sys_token.GetString("openid");
                    ldic_Row["data"] = data;
                    list.Add(ldic_Row);
                }
                li_retc += 500;
            }

			return list;
			#endregion
		}

        /// <summary>
        /// ReturnCode is the string 0 only when code is 200 and success is true at the same time;
        /// otherwise it is set to -1. ErrorMessage copies message.
        /// </summary>
        public override object GetReturnCode(string as_result)
        {
            string ls_message = string.Empty;
            xdic ldic = null;

            ldic = xjson.to_object(as_result) as xdic;
            ldic["ReturnCode"] = "0";
            if(ldic.GetString("code") != "200" || ldic.GetString("success") != "true")
                ldic["ReturnCode"] = -1;

            ldic["ErrorMessage"] = ldic["message"];
            return ldic;
        }
	}
}
