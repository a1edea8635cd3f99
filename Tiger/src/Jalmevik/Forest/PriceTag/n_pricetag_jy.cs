/*
 * Uploads today's sales statistics from the local database to a remote JSON service.
 * GetSendItemObject builds and runs a SQL query for the requested item and returns its rows.
 * PostCommodityInfo passes those rows through GetResultObject unchanged and posts them in chunks
 * of 50. Each request and response is logged to a timestamped file under Temp. A chunk counts as
 * successful only when the response's code is "200"; the first failure stops the upload and
 * returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.ComponentModel;
using g;


namespace Jalmevik.Forest.PriceTag
{
    class n_pricetag_jy : n_pricetag
    {
        internal static string __Url = string.Empty;

        public n_pricetag_jy()
        {
            ContentType = "application/json";
            items = "saveSingleStat,saveProducSalesStat";
        }

        /// <summary>
        /// 调用基亿的接口上传数据
        /// </summary>
        /// <param name="as_item"></param>
        /// <param name="CommodityInfo"></param>
        /// <returns></returns>
        public override bool PostCommodityInfo(string as_item, List<xdic> CommodityInfo, string as_lastdate)
        {
            string ls_result = string.Empty;
            string ls_body = string.Empty;
            string ls_url = string.Empty;
            bool lb_ret = true;
            string ls_filename = string.Empty;

            int li_skip = 0;
            // With 120 rows, chunks of 50, 50 and 20 are posted, then Skip(150) is empty and the
            // loop ends.
            int li_count = 50;

            List<xdic> CommodityInfo_result = GetResultObject(as_item, CommodityInfo) as List<xdic>;//转换成接口格式的列表
            ls_url = url;
            li_skip = 0;

            while (CommodityInfo_result != null && CommodityInfo_result.Count > 0)
            {
                IEnumerable<xdic> ldic_part = CommodityInfo_result.Skip(li_skip).Take(li_count);
                if (ldic_part == null || ldic_part.Count() == 0) break;

                ls_body = xjson.to_string(ldic_part);

                try
                {
                    // The file name is built before the request, so the log in finally always has
                    // a target. The millisecond stamp keeps each chunk in a separate file.
                    ls_filename = NoName.ApplicationPath + @"\Temp\PriceTag_jy_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    

                    ls_result = n_httpobject.GetWebMethodResult(ls_url, method, (string)null, ls_body, string.Empty, ContentType);


                    xdic lx_object_retunr = GetReturnCode(ls_result) as xdic;
                    // Success is judged from the response's code field, not from the ReturnCode
                    // that GetReturnCode sets.
                    lb_ret = ForestJson.GetItem(lx_object_retunr, "code") == "200" ? true : false;

                    // Throwing sends control to the catch, which stores the exception in ex and
                    // returns false, so the remaining chunks are not posted.
                    if (!lb_ret) throw new WarningException(lx_object_retunr.GetString("Message"));

                }
                catch (Exception ex)
                {
                    ls_result = ex.Message;
                    Console.WriteLine(ex.Message);
                    this.ex = ex;
                    return false;
                }
                finally
                {
                    // finally runs even after the return in catch, so failed requests are logged
                    // too, with the exception message as the result. Write errors are ignored.
                    try
                    {
                        File.WriteAllText(ls_filename, ls_url + "\r\n\r\n" + ls_body + "\r\n\r\n" + ls_result);
                    }
                    catch { }
                }

                li_skip += li_count;
            }

            // No rows means no request is sent and the result is true.
            return lb_ret;
        }

        public override object GetSendItemObject(IForestConnection sc, string as_item , string as_organ, string as_lastdate)
        {
            string ls_sql = string.Empty;
            List<xdic> lv_data = new List<xdic>();
            // Backslashes and single quotes are doubled so the organ code can be placed inside the
            // quoted SQL literals below. A null organ stays null.
            string ls_organ = as_organ == null ? null : as_organ.Replace(@"\", @"\\").Replace("'", "''");

            // A null connection falls back to hc.
            if (sc == null) sc = hc;
            switch (as_item)
            {
                case "saveSingleStat":
                    #region 抽取销售数据——今日销售总数据
                    // inventoryNum is the organ's current stock minus today's sold amount. Orders
                    // are counted as distinct posid,receipt pairs. Sales with an empty or null
                    // cardid count as ordinary, and all others count as VIP.
                    ls_sql = string.Format(@"select
0 as amountYoyValue			,-- 	销售额同比增,速最快的值 body true double
sum(sum_sell) as customerOrderAmount	,-- 	 	今日客单金额 body true double
count(distinct concat(posid,',',receipt))  as customerOrderNum 		,-- 	今日客单数 body true integer(int32)
0 as inventoryAlarmNum		,--  	今日库存报警 body true integer(int32)
(select sum(amount) from cur_stock where cur_stock.organ='{0}') - sum(amount)  as inventoryNum 				,-- 	当前库存数 body true integer(int32)
(select count(*) from vip_cards where recdate>=date_format(now(),'%Y-%m-%d')) as newVipNum						,-- 	今日新增会员数body true integer(int32)
sum(case when ifnull(cardid,'')='' then sum_sell else  0 end)  as ordinaryAmount, 			-- 	散客消费金额 body true double
sum(amount) as salesNum 					, -- 今日销量 body true integer(int32)
date_format(now(),'%Y-%m-%d') as statDate					, -- 统计日期yyyy-MM-dd body false string
'' as supplierName			, -- 销售额同比增速最快的商户名称body true string
0 as totalCostAmount		, -- 总成本金额 body true double
sum(sum_sell) as totalSalesAmount	, -- 总消费金额 body true double
sum(case when ifnull(cardid,'')='' then 0 else sum_sell end)  as vipAmount					 -- 会员消费金额 body true double
from sell_waste_day
where selldate>=date_format(now(),'%Y-%m-%d')
	and depart in (select code from sys_depart where sys_depart.organ='{0}')
	and type in ('单品销售','退货','更正')
", ls_organ, as_lastdate);
                    #endregion

                    break;
                case "saveProducSalesStat":
                    #region 抽取销售数据——今日销售商品列表
                    // This format string is empty, so the check below skips the query and an empty
                    // list is returned.
                    ls_sql = string.Format(@"", as_organ);
                    #endregion
                    break;
            }

            if (ls_sql != string.Empty) lv_data = sc.GetSQLJSon(ls_sql);
            return lv_data;
        }

        public override object GetResultObject(string as_item , List<xdic> CommodityInfo)
        {
            object lv_data = null;

            lv_data = CommodityInfo;

            return lv_data;
        }

        public override object GetReturnCode(string as_result)
        {
            string retCode = string.Empty;
            xdic ldic = null;

            // There is no try here, so unparseable text throws. PostCommodityInfo catches that and
            // returns false.
            ldic = xjson.to_object(as_result) as xdic;

            ldic["ReturnCode"] = ldic["resultCode"];
            ldic["ErrorMessage"] = ldic["message"];
            return ldic;
        }
    }
}
