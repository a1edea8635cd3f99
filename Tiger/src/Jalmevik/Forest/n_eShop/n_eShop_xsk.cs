/*
 * Synchronises local retail data with a remote online-shop HTTP API. Commodity, stock and member
 * rows are selected by ReplaceSQL, renamed by StartProcess into the fields the remote side
 * expects, and posted in one signed batch. PushReceiptInfo posts receipts one at a time and writes
 * a result file for each. StartReceive pulls sales and point records in pages of 500, and
 * CreateResponse turns each page into local rows. UpdateOrderStatus posts order write-offs, and
 * CheckSign verifies the signature on inbound requests. Init must fill __config before
 * StartProcess, StartReceive or UpdateOrderStatus run. The static ProtocolType is shared by every
 * instance and is overwritten from AgentID.
 */
using g;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Jalmevik.Forest.n_eShop;

namespace Jalmevik.Forest.n_eShop
{
    /// <summary>
    /// Each public member overrides a virtual of n_eShop and is dispatched on item or action name
    /// strings. The names listed in SendItems and ReceiveItems are the same ones its switch
    /// statements handle.
    /// </summary>
    class n_eShop_xsk: n_eShop
    {
        /// <summary>
        /// Static, so one value is shared by all instances. PushReceiptInfo and StartProcess
        /// overwrite it whenever AgentID is numeric. UpdateOrderStatus passes whatever value is
        /// current, and StartReceive passes a literal instead.
        /// </summary>
        public static int ProtocolType = 2;
        /// <summary>
        /// Stays null until Init or PushReceiptInfo sets it. StartProcess, StartReceive and
        /// UpdateOrderStatus read it with no null check, so calling them first throws
        /// NullReferenceException.
        /// </summary>
        public xdic __config = null;


        public n_eShop_xsk()
        {
            // Comma-separated, ending in a comma; GetActionList appends extra entries to this
            // string.
            ActionList = "GetCommodityList,card_info,card_point_journal,card_listcoupon,WxRecharge,wxcard_create,wxcard_create1,GetVipCardsList,VipCardPay,GetOrderStatus,balance,";
            // These names match the cases in ReplaceSQL and StartProcess.
            SendItems = "commodity_info,stock_info,vip_cards";
            // These names match the cases in StartReceive, CreateResponse and
            // GetReceiveOtherResult.
            ReceiveItems = "sell_waste_day,account_integral";
        }


        public override void Init()
        {
            // Keeps the same xdic reference as sys_token, so later reads see any change made to
            // that object.
            this.__config = this.sys_token;
        }
        public override string GetActionList()
        {
            var as_action = this.ActionList;
            // Only the listed corpid gets extra actions; every other corpid gets ActionList
            // unchanged.
            switch (this.corpid)
            {
                case "502160":
                    as_action += ",vipdetail,";
                    break;
                default:
                    break;
            }
            return as_action;
        }

        /// <summary>
        /// Rebuilds the canonical string from the request and compares its MD5 with the supplied
        /// sign. For example, {b=2, a=1} with secret S hashes "a=1&amp;b=2&amp;appsecrect=S". A
        /// mismatch throws ServerWarningException; a match returns with no result.
        /// </summary>
        public override void CheckSign(xdic rq, string as_appsecret, string as_sign)
        {
            var ls_str = string.Empty;
            var ls_sign = string.Empty;

            // When the caller passes no sign, the one inside the request is used. It is then
            // removed from rq, which is the caller's own dictionary, so the signature is never
            // part of the string it signs.
            if (as_sign == null || as_sign == string.Empty) as_sign = rq.GetString("sign");
            if (rq.ContainsKey("sign")) rq.Remove("sign");

            // Copying into a SortedDictionary puts keys in the default string comparer's order,
            // which fixes the field order that the signer and this check must agree on.
            var rqt = new SortedDictionary<string, object>();
            foreach (var kvp in rq)
            {
                rqt[kvp.Key] = kvp.Value;
            }

            foreach (var kvp in rqt)
            {
                ls_str += (ls_str == string.Empty ? string.Empty : "&") + kvp.Key + "=";
                // Nested dictionaries and arrays are serialised as JSON text. Scalars use
                // ToString, and null becomes an empty value, giving "key=" with nothing after it.
                if (kvp.Value is xdic || kvp.Value is Object[] || kvp.Value is List<Object>)
                {
                    ls_str += xjson.to_string(kvp.Value);
                }
                else
                {
                    ls_str += kvp.Value == null ? "" : kvp.Value.ToString();
                }
            }
            ls_sign = xapi.md5(ls_str + "&appsecrect=" + as_appsecret);

            // The comparison is exact, so a hash that differs only in letter case still fails.
            if (ls_sign != as_sign) throw new Jalmevik.ServerWarningException("签名不正确!");
        }

        /// <summary>
        /// Expects obj1 to be an object[] of receipt xdic rows. Each row is posted alone, and the
        /// same array is returned with each row changed in place, including error fields on rows
        /// that failed.
        /// </summary>
        public override object PushReceiptInfo(object obj1)
        {
            object[] as_rawdata = obj1 as object[];
            var ls_json = String.Empty;
            var ls_rs = string.Empty;
            var ls_url = string.Empty;
            var ls_sign = string.Empty;
            var printPath = string.Empty;
            var dir = string.Empty;

            String appid = String.Empty;
            String secretkey = string.Empty;
            String AgentID = string.Empty;

            // This fallback lets the method work even when Init has not run.
            if(this.__config == null) this.__config = this.config;
            appid = this.__config.GetString("appid");
            secretkey = this.__config.GetString("SecretKey");
            AgentID = this.__config.GetString("AgentID");

            // int.Parse runs only after IsNumber accepts AgentID, so a non-numeric value leaves
            // ProtocolType as it was.
            if (AgentID != string.Empty && Forest.base_function.IsNumber(AgentID))
                ProtocolType = int.Parse(AgentID);

            ls_url = "https://www.xcooteam.cn/api/retail/openApi/order/store?appid=" + appid;

            // Rows are independent: a failure is recorded on its row and the loop moves on, except
            // for FatalException.
            foreach (xdic row in as_rawdata)
            {
                try
                {
                    // The bill id is built from the business date, POS id and receipt number, e.g.
                    // busdate formatted yyyyMMdd, posid P1 and receipt 000123 give
                    // "yyyyMMdd_P1_000123". It also names the result file.
                    row["billid"] = row.GetDateTime("busdate").ToString("yyyyMMdd") + "_" + row.GetString("posid") + "_" + row.GetString("receipt");

                    // Result files are grouped into one folder per business day under
                    // ReceiptFiles.
                    dir = Jalmevik.NoName.ApplicationPath + "\\ReceiptFiles\\" + row.GetDateTime("busdate").ToString("yyyy-MM-dd");
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    printPath = dir + "\\" + row.GetString("billid") + ".txt";

                    // These copy local fields under the names the remote side expects. The
                    // originals stay on the row, so both sets of keys are serialised.
                    row["order_sn"] = row["kd"];
                    row["card_number"] = row["card_face"];
                    row["price"] = row["sum_price"];
                    row["remark"] = row["resume"];
                    row["time"] = row["busdate"];
                    // After row.ren, the line items are read from the goods key as an object[].
                    row.ren("salesitems", "goods");
                    var @goods = row["goods"] as object[];
                    foreach(xdic goods_row in @goods)
                    {
                        // The unit price is derived from the line total. For example, sum_sell
                        // 7.50 with amount 3 gives 2.5. An amount of zero throws
                        // DivideByZeroException, which marks the whole receipt as failed.
                        goods_row["price"] = goods_row.GetDecimal("sum_sell") / goods_row.GetDecimal("amount");
                        goods_row["num"] = goods_row["amount"];
                        goods_row["sum_price"] = goods_row["sum_sell"];
                    }
                    // Tender lines are dropped, so only the header and goods are sent.
                    row.Remove("salestender");

                    var rs = new xdic();
                    // The body has the shape {"order":[row]}, so each request carries exactly one
                    // receipt.
                    rs["order"] = new List<xdic> { row };

                    ls_json = xjson.to_string(rs);
                    // The signature is the MD5 of the JSON text with the secret appended directly,
                    // with no separator, unlike the format CheckSign uses.
                    ls_sign = xapi.md5(ls_json + secretkey);
                    
                    ls_rs = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_json, "sign=" + ls_sign, "application/json", ProtocolType);
                    var _return = xjson.to_object(ls_rs) as xdic;
                    // Any resCode other than "200" becomes an exception and goes to the generic
                    // catch. A reply that is not a JSON object leaves _return null and fails the
                    // same way.
                    if (_return.GetString("resCode") != "200") throw new Exception(_return.GetString("msg"));
                    // On success, an earlier failure file is removed and ls_rs becomes request
                    // plus reply. The finally block then rewrites the file with that content.
                    if (File.Exists(printPath)) File.Delete(printPath);
                    ls_rs = ls_json + "\r\n\r\n" + ls_rs;
                }
                catch(Jalmevik.FatalException)
                {
                    // Fatal errors abort the whole batch; the rows after this one are not sent.
                    throw;
                }
                catch (Exception ex)
                {
                    // Each failed attempt increments ErrTime and stores the time, message and
                    // stack trace on the row. The row's JSON becomes the content of its result
                    // file.
                    row["ErrTime"] = row.GetInt32("ErrTime") + 1;
                    row["ExceptionTime"] = DateTime.Now;
                    row["ErrorMessage"] = ex.Message + "\r\n\r\n" + ex.StackTrace;
                    ls_rs = xjson.to_string(row);
                }
                finally
                {
                    try
                    {
                        // Errors while writing the file are swallowed, so logging cannot stop the
                        // batch.
                        File.WriteAllText(printPath, ls_url + "\r\n\r\n" + ls_rs, Encoding.Default);
                    }
                    catch { }
                }
            }
            return as_rawdata;

        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling backslashes and single
        /// quotes, e.g. O'Neil\x becomes O''Neil\\x.
        /// </summary>
        private static string SqlText(object value)
        {
            var text = Convert.ToString(value);
            return text == null ? null : text.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// For the three send items, as_sql is ignored and a fixed query is built. Each query is
        /// filtered on moditime values at or after as_lastdate. Any other item returns as_sql
        /// unchanged.
        /// </summary>
        public override string ReplaceSQL(string as_item, string as_sql, string as_lastdate)
        {
            string ls_sql = string.Empty;
            switch (as_item)
            {

                #region commodity_info

                case "commodity_info":
                    // Argument {0} is the last sync time and {1} is eShopPriceMode. When the mode
                    // equals the quoted literal, the commodity's own price and memprice are used
                    // instead of the per-shop salefq_info prices. spec_price comes from a
                    // promotion current today, unless salefq_info.type is '0'. Rows are ordered by
                    // code and then enddate.
                    ls_sql = String.Format(@"select 
						salefq_info.organ,
						commodity.code,
						commodity.main_barcode,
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
						pop_info.enddate
					from commodity,salefq_info left join pop_info on pop_info.code=salefq_info.code and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.startdate<=date_format(now(),'%Y-%m-%d') and pop_info.bill_type in ('商品特价促销') and pop_info.organ=salefq_info.organ
					where (salefq_info.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from pop_info p1 where p1.moditime>='{0}' and p1.code=commodity.code and p1.organ=salefq_info.organ) ) 
						and salefq_info.bill_type='网上商城商品设置'
						and commodity.code=salefq_info.code
						and commodity.sort in (select code from comm_sort)
						and ifnull(commodity.name,'')<>''
					order by salefq_info.code,
						salefq_info.enddate;", SqlText(as_lastdate), SqlText(this.eShopPriceMode));
                    break;
                #endregion

                #region stock_info
                case "stock_info":
                    // Three union branches share one column list. The first covers plain
                    // commodities. The second and third cover the listed composite natures, joined
                    // through commodity_chi, with conversion set to the component amount.
                    // stock_amou is current stock; sell_amou adds direct sales and returns to
                    // parent sales multiplied by commodity_chi.amount. StartProcess turns these
                    // into stock.
                    ls_sql = String.Format(@"select
						shop_comm.organ,
						shop_comm.depart,
						commodity.code as id,
						shop_comm.code,
						commodity.nature,
						1 as conversion,
						ifnull((select sum(cur_stock.amount) from cur_stock where cur_stock.code=shop_comm.code and cur_stock.depart=shop_comm.depart),0) as stock_amou,
						ifnull((select sum(sell_waste_day.amount) from sell_waste_day where sell_waste_day.code=shop_comm.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								+ ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi where commodity_chi.code=shop_comm.code and commodity_chi.id=sell_waste_day.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								as sell_amou
					from shop_comm,commodity
					where
						commodity.code=shop_comm.code
						and commodity.nature not in ('组装商品','联营号','联营单品','生鲜成品','捆绑商品')
						and (shop_comm.moditime>='{0}'  or commodity.moditime>='{0}' or exists(select 1 from sell_waste_day where sell_waste_day.moditime>='{0}' and sell_waste_day.code=shop_comm.code and sell_waste_day.depart=shop_comm.depart))
						and exists(select 1 from salefq_info where salefq_info.code=shop_comm.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ)
					union all
					select
						shop_comm.organ,
						shop_comm.depart,
						commodity_chi.id as id,
						commodity_chi.code,
						commodity.nature as nature,
						commodity_chi.amount as conversion,
						ifnull((select sum(cur_stock.amount) from cur_stock where cur_stock.code=commodity_chi.code and cur_stock.depart=shop_comm.depart),0) as stock_amou,
						ifnull((select sum(sell_waste_day.amount) from sell_waste_day where sell_waste_day.code=commodity_chi.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								+ ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi where sell_waste_day.code=shop_comm.code and commodity_chi.id=sell_waste_day.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								as sell_amou
					from shop_comm,commodity,commodity_chi
					where
						commodity_chi.code=shop_comm.code
						and commodity.code=commodity_chi.id
						and commodity.nature in ('组装商品','捆绑商品','生鲜成品')
						and (shop_comm.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from sell_waste_day where sell_waste_day.moditime>='{0}' and (sell_waste_day.code=commodity_chi.id or sell_waste_day.code=commodity_chi.code) and sell_waste_day.depart=shop_comm.depart))
						and exists(select 1 from salefq_info where salefq_info.code=commodity.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ)
					union all
					select
						shop_comm.organ,
						shop_comm.depart,
						commodity_chi.id,
						commodity_chi.code,
						commodity.nature,
						commodity_chi.amount as conversion,
						ifnull((select sum(cur_stock.amount) from cur_stock where cur_stock.code=commodity_chi.code and cur_stock.depart=shop_comm.depart),0) as stock_amou,
						ifnull((select sum(sell_waste_day.amount) from sell_waste_day where sell_waste_day.code=commodity_chi.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								+ ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi where sell_waste_day.code=shop_comm.code and commodity_chi.id=sell_waste_day.code and sell_waste_day.depart=shop_comm.depart and sell_waste_day.type in ('单品销售','退货')),0)
								as sell_amou
					from shop_comm,commodity,commodity_chi
					where
						commodity.code=shop_comm.code
						and commodity.code=commodity_chi.id
						and commodity.nature in ('组装商品','捆绑商品','生鲜成品')
						and (shop_comm.moditime>='{0}' or commodity.moditime>='{0}' or exists(select 1 from sell_waste_day where sell_waste_day.moditime>='{0}' and (sell_waste_day.code=commodity_chi.id or sell_waste_day.code=commodity_chi.code) and sell_waste_day.depart=shop_comm.depart))
						and exists(select 1 from salefq_info where salefq_info.code=commodity.code and salefq_info.bill_type='网上商城商品设置' and salefq_info.organ=shop_comm.organ)
					", SqlText(as_lastdate));
                    break;
                #endregion

                #region vip_cards
                case "vip_cards":
                    // One row per card, joined to its customer when one exists. card_pre sums
                    // vip_bags.card_money for nature '05'. validType is '-1' unless the state
                    // equals the quoted literal. A card is selected when the card, its customer or
                    // any of its bags changed since the last sync.
                    ls_sql = String.Format(@"select
VIP_CARDS.BOOK_ID,
VIP_CARDS.CARD_ID,
VIP_CARDS.CARD_FACE,
VIP_CARDS.customer_id,
VIP_CARDS.card_type,
VIP_CARDS.AGENT_TYPE,
VIP_CARDS.vip_type,
VIP_CARDS.PASSWORD,
IFNULL(VIP_CARDS.STARTDATE,'2000-01-01') AS STARTDATE,
VIP_CARDS.ENDDATE,
IFNULL(VIP_CARDS.STOPDATE,'2099-12-31') AS STOPDATE,
VIP_CARDS.OPERATOR,
VIP_CARDS.STATE,
VIP_CARDS.RECDATE,
VIP_CARDS.INTEGRAL_STATE,
VIP_CARDS.INTEGRAL,
VIP_CARDS.INTEGRAL_ALL,
VIP_CARDS.CARD_MONEY,
VIP_CARDS.ORGAN,
VIP_CARDS.REMARK,
VIP_CARDS.VALITIME,
VIP_CARDS.LRC,
(case when vip_cards.state!='正常' then '-1' else '1' end) as validType,
VIP_CUSTOMERS.NAME,
VIP_CUSTOMERS.MOBILE,
VIP_CUSTOMERS.ADDRESS,
VIP_CARDS.MODITIME AS MODITIME,
ifnull((select sum(card_money) from vip_bags where vip_bags.book_id=vip_cards.book_id and vip_bags.nature='05'),0) as card_pre
FROM VIP_CARDS LEFT JOIN VIP_CUSTOMERS ON VIP_CARDS.CUSTOMER_ID=VIP_CUSTOMERS.ID
WHERE (VIP_CARDS.MODITIME>='{0}' 
	OR VIP_CUSTOMERS.MODITIME>='{0}'
	OR EXISTS(SELECT 1 FROM VIP_BAGS WHERE VIP_BAGS.BOOK_ID=VIP_CARDS.BOOK_ID AND VIP_BAGS.MODITIME>='{0}')
	)", SqlText(as_lastdate));
                    break;
                #endregion
                default:
                    // Items with no special case fall back to the caller's SQL.
                    ls_sql = as_sql;
                    break;
            }

            return ls_sql;
        }

        /// <summary>
        /// Renames the fields of the rows from ReplaceSQL in place, posts the whole collection in
        /// one signed request, and returns null on success. An unknown item leaves as_url empty and
        /// raises a warning before any request is sent.
        /// </summary>
        public override object StartProcess(string as_item, object obj)
        {
            string as_url = string.Empty;
            string ls_json = string.Empty;
            string as_rs = string.Empty;
            string as_sign = string.Empty;
            string log = string.Empty;

            string appid = this.__config.GetString("appid");
            string secretkey = this.__config.GetString("SecretKey");
            string AgentID = this.__config.GetString("AgentID");

            if (AgentID != string.Empty && Forest.base_function.IsNumber(AgentID))
                ProtocolType = int.Parse(AgentID);

            IEnumerable lenm = null;
            StringBuilder sb = new StringBuilder();

            xdic rs = new xdic();
            switch (as_item)
            {
                case "commodity_info":
                    lenm = obj as IEnumerable;

                    foreach (xdic xd in lenm)
                    {
                        xd["number"] = xd["code"];
                        xd["cost_price"] = xd["costprice"];
                        // The promotional price wins when it is positive. For example, price 10
                        // with spec_price 8 gives selling_price 8, line_price 10 and is_bargain 1.
                        // With spec_price 0, selling_price is 10, line_price is null and
                        // is_bargain is 0.
                        xd["selling_price"] = xd.GetDecimal("spec_price") > 0 ? xd["spec_price"] : xd["price"]; ;
                        xd["barcode"] = xd["main_barcode"];
                        // The two quoted state values mark an item as not for sale online ("0");
                        // every other state gives "1".
                        xd["online_sale"] = xd.GetString("state") == "禁用" || xd.GetString("state") == "下架" ? "0" : "1";
                        xd["store_number"] = xd["organ"];
                        xd["vip_price"] = xd["memprice"];
                        xd["line_price"] = xd.GetDecimal("spec_price") > 0 ? xd["price"] : null;
                        xd["is_bargain"] = xd.GetDecimal("spec_price") > 0 ? 1 : 0;
                        // Uses the promotion end date with the time fixed at the end of that day.
                        xd["due_time"] = xd.GetDateTime("enddate").ToString("yyyy-MM-dd 23:59:59");
                    }
                    // The same enumerable is stored, so each row is serialised with both its
                    // original keys and the added ones.
                    rs["goods"] = lenm;
                    as_url = "https://www.xcooteam.cn/api/retail/openApi/goods/store?appid=" + appid;
                    break;
                case "stock_info":
                    lenm = obj as IEnumerable;
                    foreach (xdic xd in lenm)
                    {
                        xd["goods_number"] = xd["id"];
                        xd["store_number"] = xd["organ"];
                        // Available stock is stock_amou minus sell_amou, divided by conversion for
                        // composites, with a conversion at or below zero treated as 1. Example: 10
                        // minus 3 with conversion 2 gives 3 for the first nature, which is
                        // truncated toward zero, and 3.5 for the next two. Other natures get 7.
                        switch (xd.GetString("nature"))
                        {
                            case "组装商品":
                                xd["stock"] = Math.Truncate((xd.GetDecimal("stock_amou") - xd.GetDecimal("sell_amou")) / (xd.GetDecimal("conversion") <= 0 ? 1 : xd.GetDecimal("conversion")));
                                break;
                            case "捆绑商品":
                            case "生鲜成品":
                                xd["stock"] = (xd.GetDecimal("stock_amou") - xd.GetDecimal("sell_amou")) / (xd.GetDecimal("conversion") <= 0 ? 1 : xd.GetDecimal("conversion"));
                                break;
                            default:
                                xd["stock"] = xd.GetDecimal("stock_amou") - xd.GetDecimal("sell_amou");
                                break;
                        }
                    }
                    rs["goods"] = lenm;
                    as_url = "https://www.xcooteam.cn/api/retail/openApi/goods/stock?appid=" + appid;
                    break;
                case "vip_cards":
                    lenm = obj as IEnumerable;
                    foreach (xdic xd in lenm)
                    {
                        xd["card_number"] = xd["card_face"];
                        // The ?? operator substitutes 0 only when the stored value is null.
                        xd["point"] = xd["integral_all"] ?? 0;
                        xd["balance"] = xd["card_money"] ?? 0;
                        xd["balance_vip"] = xd["card_pre"] ?? 0;
                    }
                    rs["member"] = lenm;
                    as_url = "https://www.xcooteam.cn/api/retail/openApi/member/info?appid=" + appid;
                    break;

            }

            // Only the three items handled above set a URL.
            if (as_url == string.Empty) throw new Jalmevik.ServerWarningException("未正确配置服务器地址,无法继续");

            try
            {
                // A log file name with millisecond time is created for each call under Temp.
                log = Jalmevik.NoName.ApplicationPath + "\\Temp\\xsk_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";

                ls_json = xjson.to_string(rs);
                as_sign = xapi.md5(ls_json + secretkey);

                as_rs = n_httpobject.GetWebMethodResult(as_url, "POST", null, ls_json, "sign=" + as_sign, "application/json", ProtocolType);
                // On success rs becomes the parsed reply. After an exception rs still holds the
                // request, which has no resCode, so the check below raises a warning carrying the
                // request's resMsg value.
                rs = xjson.to_object(as_rs) as xdic;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.StackTrace);
                // The exception message replaces the reply text, so the log always records what
                // happened. The log file is written even when the request fails.
                as_rs = ex.Message + "\r\n\r\n";
            }
            finally { File.WriteAllText(log, as_url + "\r\n\r\ndata:\r\n" + ls_json + "\r\n\r\nsign:" + as_sign + "\r\n\r\n" + as_rs + "\r\n\r\n" + ProtocolType.ToString()); }


            // Only the status code matters; nothing from the reply is returned.
            if (rs?.GetString("resCode") != "200") throw new Jalmevik.WarningException(rs?.GetString("resMsg"));
            return null;
        }

        /// <summary>
        /// Signs a response string as the MD5 of the text followed by "&amp;key=" and the secret.
        /// For example, "a=1" with secret S hashes "a=1&amp;key=S". A non-string rs becomes null
        /// and only the key part is hashed.
        /// </summary>
        public override object CreateResponseSign(object rs, string as_appsecret = "", string as_parm = "")
        {
            var result = rs as string;
            result = result + "&key=" + as_appsecret;
            return xapi.md5(result);
        }

        /// <summary>
        /// Reads pages of 500 rows between rawobj1's startdate and enddate, with startrow 1, 501,
        /// 1001 and so on, until CreateResponse returns null for an empty page. It returns one
        /// entry per page, each holding that page's rows, rather than a single flat list.
        /// </summary>
        public override object StartReceive(string as_item, object obj1)
        {
            string as_url = string.Empty;
            string ls_json = string.Empty;
            string as_rs = string.Empty;
            string as_sign = string.Empty;
            string log = string.Empty;

            string appid = this.__config.GetString("appid");
            string secretKey = this.__config.GetString("SecretKey");


            StringBuilder sbSql = new StringBuilder();

            int startrow = 1;
            string sync = string.Empty;
            xdic sendobj = new xdic();
            string sendobjStr = string.Empty;

            switch (as_item)
            {
                case "sell_waste_day":
                    as_url = "https://www.xcooteam.cn/api/retail/openApi/goods/salesRecords?appid=" + appid;
                    break;

                case "account_integral":
                    as_url = "https://www.xcooteam.cn/api/retail/openApi/member/pointRecords?appid=" + appid;
                    break;
            }

            var matchList = new List<object> { };
            xdic rawobj1 = obj1 as xdic;
            while (true)
            {
                // Paging and the date range travel as query parameters; the dates are formatted
                // with milliseconds.
                sendobjStr = as_url + "&startdate=" + rawobj1.GetDateTime("startdate").ToString("yyyy-MM-dd HH:mm:ss.fff") + "&enddate=" + rawobj1.GetDateTime("enddate").ToString("yyyy-MM-dd HH:mm:ss.fff")
                    + "&startrow=" + startrow.ToString() + "&rowcount=500";
                try
                {
                    log = Jalmevik.NoName.ApplicationPath + "\\Temp\\xsk_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    ls_json = xjson.to_string(sendobj);
                    as_sign = xapi.md5(ls_json + secretKey);

                    // The request is a GET with no body or sign.
                    as_rs = n_httpobject.GetWebMethodResult(sendobjStr, "GET", null, null, null, null, 13);
                    sendobj = xjson.to_object(as_rs) as xdic;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.StackTrace);
                    as_rs = ex.Message + "\r\n\r\n";
                    // A failed request or unparsable reply leaves sendobj null. The check below
                    // then throws, and the pages already collected are discarded.
                    sendobj = null;
                }
                finally { File.WriteAllText(log, sendobjStr + "\r\n\r\n" + as_rs); }
                if (sendobj?.GetString("resCode") != "200") throw new Jalmevik.WarningException(sendobj?.GetString("resMsg"));

                
                // A null result only comes from an empty or missing resData, which ends the loop.
                // A page where every row is filtered out still counts as non-null.
                var itemr = CreateResponse(sendobj, as_item);
                if (itemr == null)
                {
                    break;
                }
                else
                {
                    matchList.Add(itemr);
                }

                startrow += 500;
            }

            return matchList;
        }

        /// <summary>
        /// Converts one page of remote records into local rows for as_type. It returns null when
        /// resData is empty, which is how StartReceive knows to stop paging. Unknown types go to
        /// the base class.
        /// </summary>
        public override object CreateResponse(object obj1, string as_type = "", string as_ticks = "")
        {
            object rs = new object();

            switch (as_type)
            {
                case "sell_waste_day":
                    // For sales, records are grouped by order id. Each group yields its line rows
                    // plus one payment row, all sharing a receipt number built from the id.
                    var rows = (obj1 as xdic)["resData"] as object[];
                    if (rows == null || rows.Length == 0)
                    {
                        return null;
                    }


                    //列出分组后的ID
                    var groups = rows.GroupBy(row => new Tuple<String>((row as xdic).GetString("id")));

                    //  1. 先循环获取ID唯一的记录
                    List<object> result = new List<object>();
                    foreach (IGrouping<Tuple<String>, object> group in groups)
                    {
                        int index = 1;
                        // Selects the rows with this id in their original order, which fixes the
                        // line numbers used in kd.
                        var matchResult = rows.Where(row => (row as xdic).GetString("id") == group.Key.Item1).ToList();
                        foreach (xdic row in matchResult)
                        {
                            row["corpid"] = this.corpid;
                            row["selldate"] = row["sales_time"];
                            row["posid"] = "线上客";
                            // Pads the id to eight digits, e.g. "57" becomes "00000057"; longer
                            // ids are kept as they are.
                            row["receipt"] = group.Key.Item1.PadLeft(8, '0');
                            row["receid"] = "网上商城";
                            row["class"] = "";
                            row["code"] = row["goods_number"];
                            row["amount"] = row["sales_num"];
                            row["sum_sell"] = row["sales_amount"];
                            row["depart"] = "";
                            row["discount"] = 0;
                            row["price"] = 0;
                            row["agio"] = 100;
                            // A positive quantity is a sale; zero or negative is recorded as a
                            // return.
                            row["type"] = row.GetDecimal("amount") > 0 ? "单品销售" : "退货";
                            row["region"] = "";
                            row["payment"] = "";
                            row["state"] = 0;
                            row["barcode"] = "";
                            row["selltype"] = 0;
                            row["billid"] = row["order_sn"];
                            // kd numbers lines from 1 within each receipt, e.g. the second line of
                            // order 57 ends in "00000057,2".
                            row["kd"] = "线上客商城," + row.GetString("receipt") + "," + index.ToString();
                            index = index + 1;
                        }
                        result.AddRange(matchResult);
                        var paymentRt = new xdic();
                        paymentRt["corpid"] = this.corpid;
                        // Takes the greatest selldate of the lines, compared as strings.
                        paymentRt["selldate"] = matchResult.Max(row => (row as xdic).GetString("selldate"));
                        paymentRt["posid"] = "线上客";
                        paymentRt["receipt"] = group.Key.Item1.PadLeft(8, '0');
                        paymentRt["receid"] = "网上商城";
                        paymentRt["class"] = "";
                        paymentRt["code"] = "";
                        paymentRt["amount"] = 0;
                        // The payment total is the signed sum of the lines. For example, a 5.00
                        // sale and a -2.00 return give 3.00.
                        paymentRt["sum_sell"] = matchResult.Sum(row => (row as xdic).GetDecimal("sum_sell"));
                        paymentRt["depart"] = "";
                        paymentRt["discount"] = 0;
                        paymentRt["price"] = 0;
                        paymentRt["agio"] = 100;
                        paymentRt["type"] = "付款";
                        paymentRt["region"] = "";
                        paymentRt["payment"] = "网上商城";
                        paymentRt["state"] = 0;
                        paymentRt["barcode"] = "";
                        paymentRt["selltype"] = 0;
                        paymentRt["billid"] = "";
                        // Payment rows use the fixed suffix 9999 instead of a line number.
                        paymentRt["kd"] = "线上客商城," + paymentRt.GetString("receipt") + ",9999";
                        result.Add(paymentRt);

                    }
                    rs = result;
                    break;
                case "account_integral":
                    var memberRows = (obj1 as xdic)["resData"] as object[];
                    if (memberRows == null || memberRows.Length == 0)
                    {
                        return null;
                    }
                    // Records without a card number are skipped. Where is lazy, so the foreach
                    // below applies the changes now, and rs is the same deferred query over the
                    // changed rows.
                    var memberMatchResult = memberRows.Where(row => (row as xdic).GetString("card_number") != string.Empty);
                    foreach (xdic row in memberMatchResult)
                    {
                        row["busdate"] = row["created_at"];
                        // book_id and card_id are left empty here; the account_integral SQL in
                        // GetReceiveOtherResult fills them by matching card_face.
                        row["book_id"] = "";
                        row["card_id"] = "";
                        row["card_face"] = row["card_number"];
                        row["organ"] = this.organ;
                        row["depart"] = "";
                        row["orderid"] = "";
                        // billid separates the prefix with a space, while kd uses a comma; both
                        // use the id padded to eight digits.
                        row["billid"] = "线上客信息 " + row.GetString("id").PadLeft(8, '0');
                        row["code"] = "";
                        row["resume"] = row["title"];
                        row["sum_price"] = 0;
                        row["integral"] = row["point"];
                        row["state"] = 1;
                        row["posid"] = "线上客信息";
                        row["receid"] = "线上客信息";
                        row["receipt"] = row.GetString("id").PadLeft(8, '0');
                        row["organ_code"] = this.organ;
                        row["kd"] = "线上客信息," + row.GetString("id").PadLeft(8, '0');
                    }
                    rs = memberMatchResult;
                    break;
                default:
                    rs = base.CreateResponse(obj1, as_type);
                    break;
            }
            return rs;
        }

        /// <summary>
        /// Returns follow-up SQL for a received item. For sales, the first statement sets the
        /// department of online-shop line rows from sell_data for this organ. The second gives
        /// payment and change rows the smallest active department code with the quoted grade. Both
        /// statements come in one string.
        /// </summary>
        public override string GetReceiveOtherResult(string as_item)
        {
            string sql = string.Empty;
            switch (as_item)
            {
                case "sell_waste_day":
                    //1.更新销售小票部门
                    sql = string.Format(@"update sell_waste_day inner join sell_data on sell_data.code=sell_waste_day.code and sell_data.organ='{0}'
						set sell_waste_day.depart=sell_data.depart
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('单品销售','退货','更正');
					update sell_waste_day set depart=(select min(sys_depart.code) from sys_depart where sys_depart.organ='{0}' and sys_depart.grade='是' and sys_depart.state='正常')
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('付款','找钱');", SqlText(this.organ));
                    break;
                case "account_integral":
                    //1.更新VIP实时积分
                    sql = @"update account_integral inner join vip_cards on vip_cards.card_face=account_integral.card_face
							set account_integral.book_id=vip_cards.book_id,account_integral.card_id=vip_cards.card_id
						where account_integral.moditime>=date_format(now(),'%Y-%m-%d') and account_integral.book_id=''; ";
                    break;

                default:
                    sql = base.GetReceiveOtherResult(as_item);
                    break;
            }

            return sql;
        }

        /// <summary>
        /// Posts one write-off request per row, keyed by billid. On resCode "200" the row's status
        /// becomes 9; any other code copies resMsg into errmsg. Exceptions leave the row unchanged
        /// and appear only in the log. The same list is returned.
        /// </summary>
        public override List<xdic> UpdateOrderStatus(List<xdic> list)
        {
            string url = string.Empty;
            string appid = this.__config.GetString("appid");
            string secretKey = this.__config.GetString("SecretKey");

            string json = string.Empty;
            string rs = string.Empty;
            string signature = string.Empty;
            string path = string.Empty;
            string file = string.Empty;
            url = "https://www.xcooteam.cn/api/retail/openApi/order/writeOff?appid=" + appid;


            // Per-request logs go under Logs\Push, and the folder is created on demand.
            path = Jalmevik.NoName.ApplicationPath + "\\Logs\\Push\\";
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);


            var pd = new xdic();
            foreach (var row in list)
            {
                // A new body is built for each row from the orderno key and the row's billid; it
                // is signed as MD5 of the JSON plus the secret.
                pd = new xdic("orderno", row.GetString("billid"));
                json = xjson.to_string(pd);
                signature = xapi.md5(json + secretKey);
                
                try
                {
                    
                    // The path is set before the request, so the finally block always has a file
                    // to write. Ticks keep repeated write-offs of the same bill in separate files.
                    file = System.IO.Path.Combine(path, row.GetString("billid") + "_" + System.DateTime.Now.Ticks.ToString() + ".txt");

                    rs = n_httpobject.GetWebMethodResult(url, "POST", null, json, "sign=" + signature, "application/json", ProtocolType);
                    // A reply that is not a JSON object leaves pd null. The resulting
                    // NullReferenceException is caught and only logged.
                    pd = xjson.to_object(rs) as xdic;
                    if (pd.GetString("resCode") == "200")
                    {
                        row["status"] = 9;
                    }
                    else
                    {
                        row["errmsg"] = pd["resMsg"];
                    }
                }
                catch (Exception ex)
                {
                    rs = ex.Message + "\r\n\r\n" + ex.StackTrace;
                }
                finally
                {
                    File.WriteAllText(file, "URL:\r\n" + url + "\r\n\r\nRequest:\r\n" + json + "\r\n\r\nResult:\r\n" + rs + "\r\n");
                }
            }
            return list;
        }


    }
}
