/*
 * Adapter that sends per-receipt sales orders, not commodity prices. It queries a store's receipts
 * changed since a given time, attaches each receipt's item lines, and posts them as JSON in
 * batches of 50. GetSendItemObject builds header rows and then runs one detail query per header.
 * GetResultObject passes the rows through unchanged, and PostCommodityInfo serializes and posts
 * each batch, judging the reply by its code field. The base Init sets only url for this vendor.
 */
using Jalmevik.Forest.PriceTag;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
namespace  Jalmevik.Forest.PriceTag
{
	internal class n_pricetag_amt : n_pricetag
	{
		public n_pricetag_amt() : base()
        {
            ContentType = "application/json";
            items = "sell_waste_day";
        }

        /// <summary>
        /// Unlike the base version, a null or empty list returns true because lb_ret starts true; a
        /// failed batch returns false at once and leaves later batches unsent.
        /// </summary>
        public override bool PostCommodityInfo(string as_item ,List<g.xdic> CommodityInfo,string as_lastdate)
        {
            string sendstr = string.Empty;
            string as_soap = string.Empty;
            string url = string.Empty;
            bool lb_ret = true;
            string ls_fileName = string.Empty;
            
            List<g.xdic> list = GetResultObject(as_item,CommodityInfo) as List<g.xdic>;
            url = this.url;

            // i advances by 50 and the loop ends when Skip yields nothing; e.g. 120 rows post as
            // 50, 50 and 20.
            for(int i = 0;(list != null && list.Count > 0) ;i+= 50)
            {
                var rows = list.Skip(i).Take(50);
                if(rows == null || rows.Count() == 0)
                {
                    break;
                }
                sendstr = g.xjson.to_string(rows);
                try
                {
                    //保存文件名
                    ls_fileName = Jalmevik.NoName.ApplicationPath + "\\Temp\\PriceTag_amt_"+System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    sendstr = n_httpobject.GetWebMethodResult(url, method, null, sendstr,"",this.ContentType);
                                    
                    //调用返回解析
                    g.xdic ret = this.GetReturnCode(sendstr) as g.xdic;
                    // Success is read from the reply's code field equalling "200", not from the
                    // ReturnCode that GetReturnCode adds.
                    lb_ret = (ForestJson.GetItem(ret,"code") == "200");
                    if(!lb_ret )
                        throw new WarningException(ret.GetString("Message"));
                  }
                  catch (Exception ex)
                  {
                      // The error message replaces the reply in sendstr, so the log holds the
                      // message instead of the response body.
                      sendstr = ex.Message;
                      Console.WriteLine(ex.Message);
                      this.ex = ex;
                      
                      return false;
                  }
                  finally
                  {
                      try
                      {
                        // Serializes the batch again for the log; any write error is ignored.
                        System.IO.File.WriteAllText(ls_fileName,url + "\r\n\r\n" + g.xjson.to_string(rows) + "\r\n\r\n" + sendstr);
                      }
                      catch{}
                  }
            }//end foreach dic
            return lb_ret;
        }
        
        /// <summary>
        /// Only the four-argument overload is replaced, so calls with a page number still run the
        /// base commodity query. Any as_item other than "sell_waste_day" returns an empty list.
        /// </summary>
        public override object GetSendItemObject(IForestConnection sc, string as_item, string as_organ, string as_lastdate)
        {
            
            string sql = string.Empty;
            List<g.xdic> CommodityInfo = new List<g.xdic>();
    
            if(sc == null) sc = this.hc;
            switch (as_item)
            {
                case "sell_waste_day":
                    
                    // Builds one header row per receipt per POS per day, for the organ's
                    // departments. payTime falls back to 2099-12-31 when the receipt has no
                    // payment row. orderAmount and orderCount count only sale, return and
                    // correction rows.
                    sql = string.Format(@"select 
						min(sell_waste_day.selldate) as orderTime,
						date_format(sell_waste_day.selldate,'%Y-%m-%d') as busdate,
						sys_depart.organ as storeCode,
						sell_waste_day.posid as machineId,
						sell_waste_day.receipt as orgOrderNo,
						group_concat(distinct case when sell_waste_day.type='付款' then sell_waste_day.payment else null end) as payTypeCode,
						min(case when sell_waste_day.type in ('付款') then sell_waste_day.selldate else '2099-12-31' end) as payTime,
						sum(case when sell_waste_day.type in ('单品销售','退货','更正') then sell_waste_day.sum_sell else 0 end) as orderAmount,
						sum(case when sell_waste_day.type in ('单品销售','退货','更正') then sell_waste_day.amount else 0 end) as orderCount
					from sell_waste_day,sys_depart
					where 
						sell_waste_day.moditime>='{1}'
						and sell_waste_day.depart=sys_depart.code
						and sys_depart.organ='{0}'
						and sell_waste_day.type in ('单品销售','退货','更正','付款','找钱')
					group by 
						date_format(sell_waste_day.selldate,'%Y-%m-%d'),
						sys_depart.organ,
						sell_waste_day.posid,
						sell_waste_day.receipt
",SqlLiteral(as_organ),SqlLiteral(as_lastdate));
// Saves the header SQL to a timestamped .sql file under Temp before running it.
System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\sell_waste_day_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".sql", sql);
                    CommodityInfo = sc.GetSQLJSon(sql);
                    
                    #region 获取订单明细
                    // One detail query runs per header row, so n receipts cost n+1 queries; the
                    // lines are stored under orderDetails.
                    foreach (var dic in CommodityInfo)
                    {
                        // Lines cover the header's busdate from midnight to the next midnight for
                        // the same POS and receipt, grouped per item. salePrice is the average
                        // sum_sell per unit, and the having clause drops items whose quantity nets
                        // to zero. For a nature starting with 联营, purchaseAmount is sum_sell times
                        // (100 - rate) percent, e.g. 50 at rate 20 gives 40. Otherwise it is
                        // quantity times costprice, e.g. 3 at 4 gives 12.
                        sql = string.Format(@"select
							sell_waste_day.code as skuNo,
							sell_waste_day.barcode as wareCode,
							commodity.name as skuName,
							sum(sell_waste_day.amount) as count,
							sum(sell_waste_day.sum_sell) / sum(sell_waste_day.amount) as salePrice,
							sum(sell_waste_day.sum_sell) as saleAmount,
							sum(case when commodity.nature like '联营%' then sell_waste_day.sum_sell * (100 - ifnull(commodity.rate,0)) * 0.01 else  sell_waste_day.amount * ifnull(commodity.costprice,0) end) as purchaseAmount
						from sell_waste_day,commodity
						where sell_waste_day.selldate>='{0}'
							and sell_waste_day.selldate<date_add('{0}',interval 1 day)
							and sell_waste_day.posid='{1}'
							and sell_waste_day.receipt='{2}'
							and sell_waste_day.type in ('单品销售','退货','更正')
							and commodity.code=sell_waste_day.code
						group by sell_waste_day.code,
							sell_waste_day.barcode,
							commodity.name
						having sum(sell_waste_day.amount)<>0",
						SqlLiteral(dic.GetString("busdate")),SqlLiteral(dic.GetString("machineId")),
						SqlLiteral(dic.GetString("orgOrderNo")));

						List<g.xdic> list = sc.GetSQLJSon(sql);
						dic["orderDetails"] = list;
                    }
                    #endregion
                    // Cleared so the generic query step below does not run the last detail query a
                    // second time.
                    sql = string.Empty;
                    break;
            }

            if(sql != string.Empty)
                CommodityInfo = sc.GetSQLJSon(sql);
            return CommodityInfo;
        }
        /// <summary>
        /// Returns the rows unchanged; batching happens in PostCommodityInfo.
        /// </summary>
        public override object GetResultObject(string as_item ,List<g.xdic> CommodityInfo)
        {
            return CommodityInfo;
        }
        
        /// <summary>
        /// Copies resultCode to ReturnCode and message to ErrorMessage on the parsed reply.
        /// </summary>
        public override object GetReturnCode(string as_result)
        {
            string ls_sql = string.Empty;
            g.xdic lo_dic = null;
            lo_dic = g.xjson.to_object(as_result) as g.xdic;
            lo_dic["ReturnCode"] = lo_dic["resultCode"];
            lo_dic["ErrorMessage"] = lo_dic["message"];
            
            return lo_dic;
        }

        internal static string __Url = string.Empty;

        /// <summary>
        /// Same escaping as the base helper, which is private and so not reachable from this
        /// subclass.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "''");
        }
		
	}
}
