/*
 * Connects the store database to a remote shop service through a signed JSON HTTP API. ReplaceSQL
 * supplies the queries whose rows feed the outgoing uploads, and StartProcess turns those rows
 * into goods or store-stock payloads and posts them. StartReceive pages through order and refund
 * lists and hands each page to CreateResponse, which turns it into sale-ledger rows;
 * GetReceiveOtherResult then returns follow-up SQL that fills in departments on the received rows.
 * Both request paths sign the same way and write every exchange to a text file under the Temp
 * folder. The static ProtocolType is shared by all instances, and StartProcess can change it.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using g;

namespace Jalmevik.Forest.n_eShop
{
    /// <summary>
    /// Works with inherited state (sys_token, organ, corpid, sqlconn, eShopPriceMode) and overrides
    /// the base hooks for SQL text, upload, download and response shaping.
    /// </summary>
    public class n_eShop_wxxd : n_eShop
    {
        /// <summary>
        /// Passed as the last argument of every GetWebMethodResult call. It is static, so a value
        /// set from AgentID in StartProcess stays for later calls on any instance, including
        /// StartReceive.
        /// </summary>
        public static int ProtocolType = 2;
        /// <summary>
        /// Reads and writes pass straight through to the inherited sys_token, so appid, SecretKey,
        /// AgentID and Partnerid all come from that one dictionary.
        /// </summary>
        public g.xdic __config
        {
            get { return sys_token; }
            set { sys_token = value; }
        }
        public n_eShop_wxxd()
    {
    }

        #region 原SQL解析
        /// <summary>
        /// Returns the SQL for an item. {0} is filled with as_lastdate for the incremental filter
        /// and {1} with eShopPriceMode. The stock items also run an insert before returning, so
        /// calling this method has a database side effect.
        /// </summary>
        public override string ReplaceSQL(string as_item, string as_sql, string as_lastdate)
        {
            string ls_result = string.Empty;
            switch (as_item)
            {
                case "commodity_info":
                    // A commodity is selected when its salefq_info row, its commodity row or a
                    // promotion for it has changed since as_lastdate. When the price mode equals
                    // the offline-sync literal, commodity prices are used as they are; otherwise
                    // salefq_info prices win whenever they are not null. A promotion joins only
                    // when today falls inside its start and end dates and its organ matches;
                    // spec_price is forced to 0 when salefq_info.type is '0'.
                    ls_result = string.Format(@"select 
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
						salefq_info.enddate;", as_lastdate, eShopPriceMode);
                    break;
                case "stock_info":
                case "stock_info1":
                    // Copies into shop_comm every sell_data row whose kd is not already there. The
                    // select below joins shop_comm, so this has to run first, or newly added goods
                    // would never be reported.
                    ls_result = @"replace into shop_comm(CORPID, ORGAN, DEPART, CODE, ACCDATE, COSTPRICE, PRICE, MEMPRICE, BATCHPRICE, EMPHASES, MODIPRICE, ORDERSITE, ORDERTYPE, STYLE, SALE_START, SALE_END, SALE_AMOUNT, SUM_PRICE, AVE_SALE, SAFEDAY, PERIOD, LEADTIME, COEFFICIENT, MIN_STOCK, MAX_STOCK, MODITIME_FD, SALE_PROFIT, ENTERDATE, PROVIDER, STOCK_START, STOCK_END, NATURE, MAST_STOCK, SALEADD, STATE, OPERATOR, KD)
						select CORPID, ORGAN, DEPART, CODE, ACCDATE, COSTPRICE, PRICE, MEMPRICE, BATCHPRICE, EMPHASES, MODIPRICE, ORDERSITE, ORDERTYPE, STYLE, SALE_START, SALE_END, SALE_AMOUNT, SUM_PRICE, AVE_SALE, SAFEDAY, PERIOD, LEADTIME, COEFFICIENT, MIN_STOCK, MAX_STOCK, MODITIME_FD, SALE_PROFIT, ENTERDATE, PROVIDER, STOCK_START, STOCK_END, NATURE, MAST_STOCK, SALEADD, STATE, OPERATOR, KD from sell_data
							where not exists(select 1 from shop_comm where shop_comm.kd=sell_data.kd);";
                    // Runs at once as a transaction; the caller only receives the select that
                    // follows.
                    sqlconn.ExecuteTransaction(ls_result);
                    // stock_code prefers the child code from commodity_chi, and conversion falls
                    // back to 1 when there is no child or its amount is 0 or less. stock_amou sums
                    // cur_stock for the organ, and sell_amou sums sell_waste_day for the code and
                    // depart. spec_price is 0 when type is '0' or when window_config holds the
                    // switch row that turns off specials for the shop.
                    ls_result = string.Format(@"select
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
					", as_lastdate, eShopPriceMode);
                    break;
                default:
                    // Any other item keeps the caller's SQL unchanged.
                    ls_result = as_sql;
                    break;
            }
            return ls_result;
        }
        #endregion

        /// <summary>
        /// obj must be an enumerable of g.xdic rows shaped by the matching ReplaceSQL query. On
        /// success this returns null, and it throws when the reply code is not "200". An unknown
        /// item returns null before any request is sent.
        /// </summary>
        public override object StartProcess(string as_item, object obj)
        {
            //赢智通
            string ls_url = string.Empty;
            string ls_xml = string.Empty;
            string ls_response = string.Empty;
            string ls_sign = string.Empty;
            string ls_txtpath = string.Empty;
            //赢智通新参数
            string ls_appid = __config.GetString("appid");
            string ls_appsecret = __config.GetString("SecretKey");
            string ls_agentID = __config.GetString("AgentID");
            string ls_shopid = string.Empty;
            string ls_admuser = string.Empty;
            string ls_admpassword = string.Empty;
            g.xdic obj_response = null;
            // A numeric AgentID overrides the shared ProtocolType for this and all later calls.
            if (ls_agentID != string.Empty && ls_agentID.IsNumber()) ProtocolType = int.Parse(ls_agentID);
            System.Collections.IEnumerable lEnumerable = null;
            StringBuilder ls_fkey = new StringBuilder();
            g.xdic dic_parm = new g.xdic();
            ls_url = "http://api.sr.ystpay.cn/dj-client/open/api";

            g.xdic datas = new g.xdic();
            switch (as_item)
            {
                case "commodity_info":
                    lEnumerable = obj as System.Collections.IEnumerable;
                    List<g.xdic> CommodityList = new List<g.xdic>();
                    // If obj is not an IEnumerable, lEnumerable is null and this foreach throws a
                    // NullReferenceException.
                    foreach (g.xdic item in lEnumerable)
                    {
                        g.xdic add = new g.xdic();
                        add["prodCode"] = item["code"];
                        add["productName"] = item["name"];
                        // When main_barcode is empty, the id value is sent as the barcode instead.
                        add["barCode"] = item.GetString("main_barcode") == string.Empty ? item["id"] : item["main_barcode"];
                        // Only the state '正常' maps to "O"; every other state, empty included, maps
                        // to "F".
                        add["status"] = item.GetString("state") == "正常" ? "O" : "F";
                        // The weighing, stock-type, picture, source and presale flags below are
                        // constants that every goods entry gets.
                        add["weighted"] = "N";
                        add["weight"] = "0.05";
                        add["stockType"] = "S";
                        add["spec"] = item["spec"];
                        add["units"] = item["unit"];
                        add["autoMatchPic"] = "Y";
                        add["goodsSrc"] = "E";
                        add["isPresale"] = "N";

                        CommodityList.Add(add);

                    }
                    datas["goodsList"] = CommodityList;
                    dic_parm["reqType"] = "goodsBatchUpload";
                    break;
                case "stock_info":
                case "stock_info1":
                    lEnumerable = obj as System.Collections.IEnumerable;
                    List<g.xdic> StockList = new List<g.xdic>();
                    foreach (g.xdic item in lEnumerable)
                    {
                        // The id is copied into prodCode below, so this keeps only the first row
                        // for each id. The query can return several rows per commodity through the
                        // commodity_chi and pop_info joins. Exists scans the whole list, so the
                        // cost grows with the square of the row count.
                        if (StockList.Exists(row => row.GetString("prodCode") == item.GetString("id"))) continue;

                        // The query row itself is changed and sent, so every query column goes out
                        // along with the added keys.
                        item["prodCode"] = item["id"];
                        item["storeCode"] = item["organ"];
                        // Prices are sent in cents: a price of 12.50 becomes 1250.00.
                        item["price"] = item.GetDecimal("price") * 100.00m;
                        item["vipPrice"] = item.GetDecimal("memprice") * 100.00m;
                        // A positive spec_price whose dates cover today replaces both prices. For
                        // example, spec_price 9.90 sends 990.00 as both price and vipPrice.
                        if (item.GetDecimal("spec_price") > 0 && item.GetDateTime("startdate") <= DateTime.Today && item.GetDateTime("enddate") >= DateTime.Today)
                        {
                            item["price"] = item.GetDecimal("spec_price") * 100.00m;
                            item["vipPrice"] = item.GetDecimal("spec_price") * 100.00m;
                        }
                        // Stock depends on nature. Example: stock_amou 25, sell_amou 3, conversion
                        // 5 gives 4 for assembled goods (22 / 5 = 4.4, truncated), 4.4 for bundle
                        // and fresh goods, a fixed 5 for the two joint-operation natures, and 22
                        // for the rest, where conversion is ignored.
                        switch (item.GetString("nature"))
                        {
                            case "组装商品":
                                // The guard that turns 0 or less into 1 avoids a division by zero
                                // even if conversion arrives empty.
                                item["stock"] = Math.Truncate((item.GetDecimal("stock_amou") - item.GetDecimal("sell_amou")) / (item.GetDecimal("conversion") <= 0 ? 1 : item.GetDecimal("conversion")));
                                break;
                            case "捆绑商品":
                            case "生鲜成品":
                                item["stock"] = (item.GetDecimal("stock_amou") - item.GetDecimal("sell_amou")) / (item.GetDecimal("conversion") <= 0 ? 1 : item.GetDecimal("conversion"));
                                break;
                            case "联营号":
                            case "联营单品":
                                item["stock"] = 5;
                                break;
                            default:
                                item["stock"] = item.GetDecimal("stock_amou") - item.GetDecimal("sell_amou");
                                break;
                        }
                        // A normal, non-joint item with nonzero jjfs is open only when raw
                        // stock_amou is above 0; sales are not subtracted here. Any other item is
                        // open when its state is '正常' or empty.
                        if (item.GetString("state") == "正常" && item.GetString("nature") != "联营号" && item.GetString("nature") != "联营单品" && item.GetInt32("jjfs") != 0)
                        {
                            item["status"] = item.GetDecimal("stock_amou") > 0 ? "O" : "F";
                        }
                        else
                        {
                            item["status"] = item.GetString("state") == "正常" || item.GetString("state") == "" ? "O" : "F";
                        }
                        // For this one corpid, no status is sent.
                        if (corpid == "501970") item.Remove("status");
                        StockList.Add(item);
                    }


                    // The store code is the inherited organ, not each row's organ column.
                    datas["storeCode"] = organ;
                    // Rows with jjfs 999 are still deduplicated and computed but are left out of
                    // the upload.
                    datas["goodsList"] = StockList.FindAll(row => row.GetInt32("jjfs") != 999);
                    // This flag is the only difference in the payload between stock_info ("Y") and
                    // stock_info1 ("N").
                    datas["isAllot"] = as_item == "stock_info" ? "Y" : "N";
                    dic_parm["reqType"] = "storeGoodsUpload";
                    break;
                default:
                    return null;
            }
            if (ls_url == string.Empty) throw new ServerWarningException("未正确配置服务器地址,无法继续");

            // reqSeq is a fresh nonce and timestamp is Unix time; both are part of the signature
            // below.
            dic_parm["merchNo"] = __config.GetString("Partnerid");
            dic_parm["reqSeq"] = xapi.nonce();
            dic_parm["timestamp"] = xapi.unixtime(DateTime.Now).ToString();
            string hash = string.Empty;

            try
            {
                // The file name carries millisecond time. If the Temp folder is missing, the
                // WriteAllText in finally throws.
                ls_txtpath = Jalmevik.NoName.ApplicationPath + @"\Temp\yzt_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                ls_xml = xjson.to_string(datas);
                // The signature is MD5 over the exact serialized body followed by merchNo,
                // reqType, reqSeq, timestamp and the secret. Changing the order of these parts or
                // the serialization of datas changes the hash.
                string hashStr = ls_xml + dic_parm.GetString("merchNo") + dic_parm.GetString("reqType") + dic_parm.GetString("reqSeq") + dic_parm.GetString("timestamp") + __config.GetString("SecretKey");
                hash = xapi.md5(hashStr);
                dic_parm["sign"] = hash;

                // The body is ls_xml, and dic_parm, which now holds the sign, is passed with it.
                ls_response = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_xml, dic_parm, "application/json", ProtocolType);
                obj_response = xjson.to_object(ls_response) as g.xdic;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
                // The message is kept so the log written in finally records the failure before the
                // exception propagates.
                ls_response = e.Message + "\r\n\r\n";
                throw;
            }
            finally
            {
                // This runs on both success and failure. If it throws itself, C# replaces the
                // exception in flight with the new one.
                File.WriteAllText(ls_txtpath, ls_url + "\r\n\r\n" + xjson.to_string(datas) + "\r\n\r\nsign:" + hash + "\r\n\r\n" + ls_response + "\r\n\r\n" + ProtocolType); 
            }
            
            // objs is used only by the stock branch below.
            g.xdic objs = obj_response["data"] as g.xdic;
            object[] goods = null;
            switch (as_item)
            {
                case "commodity_info":
                    {
                        // For goods uploads, data is an array of per-item results. The first entry
                        // whose isSuccess is not "Y" supplies resMsg as prodCode followed by msg.
                        g.xdic row = (obj_response["data"] as object[])?.FirstOrDefault(r => (r as g.xdic).GetString("isSuccess") != "Y") as g.xdic;
                        if (row != null)
                        {
                            goods = new object[] { row };
                            obj_response["resMsg"] = row.GetString("prodCode") + row.GetString("msg");
                        }
                        break;
                    }
                case "stock_info":
                case "stock_info1":
                    {
                        // For stock uploads, the first entry of data.uploadErrors supplies resMsg
                        // as prodCode followed by errorMsg.
                        if (objs != null && (goods = objs["uploadErrors"] as object[])?.Length > 0)
                        {
                            g.xdic err = goods.FirstOrDefault() as g.xdic;
                            obj_response["resMsg"] = err.GetString("prodCode") + err.GetString("errorMsg");
                        }
                        break;
                    }
            }
            // When no item error was found, the top-level message is used as resMsg.
            if (obj_response?["resMsg"] == null) obj_response["resMsg"] = obj_response?["message"];
            // Only a top-level code other than "200" throws. An item error taken from a reply
            // whose code is "200" is recorded in resMsg but not raised, and the log file path is
            // added to the exception text.
            if (obj_response?.GetString("code") != "200") throw new WarningException(obj_response?.GetString("resMsg") + " " + ls_txtpath);

            return null;
        }
        /// <summary>
        /// Appends "&amp;key=" and the secret to the given string and returns its MD5. If rs is not
        /// a string, config is null and C# concatenation treats it as empty, so only "&amp;key="
        /// plus the secret is hashed.
        /// </summary>
        public override object CreateResponseSign(object rs, string as_appsecret = "", string as_parm = "")
        {
            string config = rs as string;
            config += "&key=" + as_appsecret;
            return xapi.md5(config);
        }

        #region ON a. 静态下载接口请求参数解析
        /// <summary>
        /// obj1 must be a g.xdic holding startdate and enddate. as_item selects reqType, and the
        /// method returns one CreateResponse result for each page that produced one.
        /// </summary>
        public override object StartReceive(string as_item, object obj1)
        {
            string ls_url = string.Empty;
            string ls_xml = string.Empty;
            string ls_response = string.Empty;
            string ls_sign = string.Empty;
            string ls_txtpath = string.Empty;
            string ls_appid = __config.GetString("appid");
            string ls_appsecret = __config.GetString("SecretKey");
            StringBuilder ErrExp = new StringBuilder();
            // Starts at 1 and grows by 500 per page (1, 501, 1001 …), matching the page size. It
            // appears only in the log file.
            int ll_ret = 1;
            string ls_reset = string.Empty;
            string ls_fk_value = string.Empty;
            string ls_bef_result = string.Empty;
            // Starts large so the first request always runs, then takes the pages count from each
            // reply. With 0 or 1 pages, the loop ends after page 1.
            int ll_pages = 9999;
            int ll_num = 0;
            g.xdic obj_response = null;
            ls_url = "http://api.sr.ystpay.cn/dj-client/open/api";

            g.xdic dic_parm = new g.xdic();
            // These values are set once, so every page reuses the same reqSeq and timestamp. Only
            // sign is recomputed, because the body changes with current.
            dic_parm["merchNo"] = __config.GetString("Partnerid");
            dic_parm["reqSeq"] = xapi.nonce();
            dic_parm["timestamp"] = xapi.unixtime(DateTime.Now).ToString();
            switch (as_item)
            {
                case "sell_waste_day":
                    dic_parm["reqType"] = "queryOrderList";
                    break;
                case "sell_waste_reced":
                    dic_parm["reqType"] = "queryRefundOrderList";
                    break;
                case "sell_waste_wmdd":
                    dic_parm["reqType"] = "queryWmOrderList";
                    break;
            }
            g.xdic datas = new g.xdic();

            g.xdic dic = obj1 as g.xdic;
            List<object> lsj_result = new List<object>();
            int num = 1;
            // Paging stops after the page numbered pages has been requested.
            while (num <= ll_pages)
            {
                // Each page asks for 500 records with queryDateType "2" over the same date range;
                // only current advances.
                datas["startDate"] = dic.GetDateTime("startdate").ToString("yyyy-MM-dd HH:mm:ss");
                datas["endDate"] = dic.GetDateTime("enddate").ToString("yyyy-MM-dd HH:mm:ss");
                datas["queryDateType"] = "2";
                datas["current"] = num;
                datas["size"] = 500;
                if (datas.GetDateTime("startdate") < DateTime.Today.AddMonths(-2)) datas["startDate"] = DateTime.Today.AddMonths(-2);
                string hash = string.Empty;

                try
                {
                    ls_txtpath = Jalmevik.NoName.ApplicationPath + @"\Temp\yzt_" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    ls_xml = xjson.to_string(datas);
                    string hashStr = ls_xml + dic_parm.GetString("merchNo") + dic_parm.GetString("reqType") + dic_parm.GetString("reqSeq") + dic_parm.GetString("timestamp") + __config.GetString("SecretKey");
                    hash = xapi.md5(hashStr);
                    dic_parm["sign"] = hash;
                    ls_response = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_xml, dic_parm, "application/json", ProtocolType);
                    obj_response = xjson.to_object(ls_response) as g.xdic;
                    // The page count from the latest reply controls the loop, so the server can
                    // shrink or grow it while paging.
                    ll_pages = obj_response.GetInt32("pages");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.StackTrace);
                    ls_response = e.Message + "\r\n\r\n";
                    throw;
                }
                finally
                {
                    // The log writes the headers, body, sign and reply for every page, including
                    // one that fails.
                    File.WriteAllText(ls_txtpath, ls_url + "\r\n\r\n" + ll_ret.ToString() + "\r\n\r\n" + "h:\r\n" + xjson.to_string(dic_parm) + "\r\n\r\nreq:\r\n" + xjson.to_string(datas) + "\r\n\r\nsign:\r\n" + hash + "\r\n\r\nresult:\r\n" + ls_response + "\r\n\r\n" + ProtocolType);
                }
                // The code check comes after the log is written, so a rejected page is still
                // recorded before the WarningException carrying msg.
                g.xdic datasd = obj_response["data"] as g.xdic;
                if (obj_response?.GetString("code") != "200") throw new WarningException(obj_response?.GetString("msg"));


                // A page that yields null, for example one with no records for this store, is not
                // added to the result.
                object rs = CreateResponse(datasd, as_item);
                if (rs != null) lsj_result.Add(rs);
                num++;
                ll_ret += 500;
            }
            return lsj_result;
        }
        #endregion
        /// <summary>
        /// Turns one reply page into ledger rows. Only records whose storeCode equals organ are
        /// used. Each goods line is changed in place into a sale or return row, and each order gets
        /// one extra payment row whose sum_sell is the total of its lines. kd values are the
        /// prefix, the receipt and a number: 1..n for lines and 9999 for the payment row.
        /// </summary>
        public override object CreateResponse(object obj1, string as_type = "", string as_ticks = "")
        {
            object result = new object();
            List<object> list = null;
            g.xdic item = null;
            int ll_num = 0;
            string ls_order = string.Empty;
            string ls_paymode = string.Empty;
            StringBuilder vchrimbalance = new StringBuilder();
            List<object> data = new List<object>();
            switch (as_type)
            {
                case "sell_waste_day":
                case "sell_waste_wmdd":
                    {
                        // If obj1 is not a g.xdic, this line throws a NullReferenceException.
                        object[] array = (obj1 as g.xdic)["records"] as object[];
                        list = (array == null) ? null : (from row in array
                                                         where (row as g.xdic).GetString("storeCode") == organ
                                                         select row).ToList();
                        if (list != null && list.Count > 0)
                        {
                            foreach (g.xdic item2 in list)
                            {
                                // Line numbering restarts for each order, so kd stays unique
                                // within a receipt.
                                ll_num = 1;
                                object[] array2 = item2["goodsList"] as object[];
                                List<object> ldsw_goods;
                                if (array2 == null)
                                {
                                    ldsw_goods = null;
                                }
                                else ldsw_goods = array2.ToList();
                                List<object> ldsw_goods_1 = ldsw_goods;
                                // Assigning list here does not disturb the outer foreach, whose
                                // enumerator already holds the filtered record list.
                                list = ldsw_goods_1;
                                if (list != null && list.Count > 0)
                                {
                                    foreach (g.xdic item3 in list)
                                    {
                                        item3["corpid"] = corpid;
                                        item3["selldate"] = item2["finishTime"];
                                        item3["posid"] = "赢智通";
                                        item3["receipt"] = item2["orderNo"];
                                        item3["receid"] = "网上商城";
                                        item3["class"] = "";
                                        item3["code"] = item3["prodCode"];
                                        item3["amount"] = item3["quantity"];
                                        // Amounts arrive in cents: actualFee 1999 becomes 19.99.
                                        // When a lastApprTotalFee key exists, it replaces that
                                        // value and is converted the same way.
                                        item3["sum_sell"] = item3.GetDecimal("actualFee") * 0.01m;
                                        item3["sum_sell"] = item3.ContainsKey("lastApprTotalFee") ? item3.GetDecimal("lastApprTotalFee") * 0.01m : item3["sum_sell"];
                                        item3["depart"] = "";
                                        item3["discount"] = 0;
                                        item3["price"] = 0;
                                        item3["agio"] = 100;
                                        // A positive quantity makes a sale line; zero or a
                                        // negative quantity makes a return line.
                                        item3["type"] = item3.GetDecimal("amount") > 0 ? "单品销售" : "退货";
                                        item3["region"] = "";
                                        item3["card_face"] = item2["cardNo"];
                                        item3["payment"] = "";
                                        item3["state"] = 0;
                                        item3["barcode"] = "";
                                        item3["selltype"] = 0;
                                        // billid comes from the line's own orderNo field, while
                                        // receipt comes from the order record.
                                        item3["billid"] = item3["orderNo"];
                                        item3["kd"] = "赢智通商城," + item3.GetString("receipt") + "," + ll_num;
                                        ll_num++;
                                    }
                                    data.AddRange(list);
                                    g.xdic d1 = new g.xdic();
                                    d1["corpid"] = corpid;
                                    d1["selldate"] = item2["finishTime"];
                                    d1["posid"] = "赢智通";
                                    d1["receipt"] = item2["orderNo"];
                                    d1["receid"] = "网上商城";
                                    d1["class"] = "";
                                    d1["code"] = "";
                                    d1["amount"] = 0;
                                    // Example: lines of 19.99 and 5.01 give a payment row of
                                    // 25.00, with amount 0 and an empty code.
                                    d1["sum_sell"] = list.Sum(row => (row as g.xdic).GetDecimal("sum_sell"));
                                    d1["depart"] = "";
                                    d1["discount"] = 0;
                                    d1["price"] = 0;
                                    d1["agio"] = 100;
                                    d1["type"] = "付款";
                                    d1["region"] = "";
                                    d1["card_face"] = item2["cardNo"];
                                    d1["payment"] = "网上商城";
                                    d1["state"] = 0;
                                    d1["barcode"] = "";
                                    d1["selltype"] = 0;
                                    d1["billid"] = "";
                                    // The 9999 suffix keeps the payment row's kd apart from line
                                    // numbers, as long as an order has fewer than 9999 lines.
                                    d1["kd"] = "赢智通商城," + d1.GetString("receipt") + ",9999";
                                    data.Add(d1);
                                }
                            }
                            // When records match but none has goods, the result is an empty list,
                            // not null.
                            result = data;
                        }
                        else
                        {
                            result = null;
                        }
                        break;
                    }
                case "sell_waste_reced":
                    {
                        // Refunds follow the same shape, but quantities and amounts are negated.
                        // refundQuantity 2 becomes -2 and actualFee 500 becomes -5.00, so a line
                        // is a return unless refundQuantity is negative. code comes from
                        // outGoodsId, and card_face is not set.
                        object[] array3 = (obj1 as g.xdic)["records"] as object[];
                        list = ((array3 == null) ? null : (from row in array3
                                                           where (row as g.xdic).GetString("storeCode") == organ
                                                           select row).ToList());
                        if (list != null && list.Count > 0)
                        {
                            foreach (g.xdic item4 in list)
                            {
                                ll_num = 1;
                                // list is reassigned for each refund record. As above, the outer
                                // foreach keeps enumerating the filtered records.
                                list = (item4["refundGoodsList"] as object[])?.ToList();
                                if (list != null)
                                {
                                    foreach (g.xdic item5 in list)
                                    {
                                        item5["corpid"] = corpid;
                                        item5["selldate"] = item4["finishTime"];
                                        item5["posid"] = "赢智通";
                                        item5["receipt"] = item4["refundOrderNo"];
                                        item5["receid"] = "网上商城";
                                        item5["class"] = "";
                                        item5["code"] = item5["outGoodsId"];
                                        item5["amount"] = 0m - item5.GetDecimal("refundQuantity");
                                        item5["sum_sell"] = 0m - (item5.GetDecimal("actualFee") * 0.01m);
                                        item5["depart"] = "";
                                        item5["discount"] = 0;
                                        item5["price"] = 0;
                                        item5["agio"] = 100;
                                        item5["type"] = item5.GetDecimal("amount") > 0 ? "单品销售" : "退货";
                                        item5["region"] = "";
                                        item5["payment"] = "";
                                        item5["state"] = 0;
                                        item5["barcode"] = "";
                                        item5["selltype"] = 0;
                                        item5["billid"] = item5["refundOrderNo"];
                                        item5["kd"] = "赢智通商城," + item5.GetString("receipt") + "," + ll_num;
                                        ll_num++;
                                    }
                                    data.AddRange(list);
                                    g.xdic d2 = new g.xdic();
                                    d2["corpid"] = corpid;
                                    d2["selldate"] = item4["finishTime"];
                                    d2["posid"] = "赢智通";
                                    d2["receipt"] = item4["refundOrderNo"];
                                    d2["receid"] = "网上商城";
                                    d2["class"] = "";
                                    d2["code"] = "";
                                    d2["amount"] = 0;
                                    // The payment row totals the negated line sums, so it is
                                    // negative for a normal refund.
                                    d2["sum_sell"] = list.Sum(row => (row as g.xdic).GetDecimal("sum_sell"));
                                    d2["depart"] = "";
                                    d2["discount"] = 0;
                                    d2["price"] = 0;
                                    d2["agio"] = 100;
                                    d2["type"] = "付款";
                                    d2["region"] = "";
                                    d2["payment"] = "网上商城";
                                    d2["state"] = 0;
                                    d2["barcode"] = "";
                                    d2["selltype"] = 0;
                                    d2["billid"] = "";
                                    d2["kd"] = "赢智通商城," + d2.GetString("receipt") + ",9999";
                                    data.Add(d2);
                                }
                            }
                            result = data;
                        }
                        else
                        {
                            result = null;
                        }
                        break;
                    }
                case "account_integral":
                    {
                        // Reads the resData array as point-history rows.
                        list = ((obj1 as g.xdic)["resData"] as object[]).ToList();
                        if (list == null || list.Count <= 0)
                        {
                            result = null;
                        }
                        else
                        {
                            // Only rows with a non-empty card_number are converted. id is padded
                            // to 8 digits, so id 123 becomes "00000123" in billid, receipt and kd.
                            IEnumerable<object> array5 = list.Where(row => (row as g.xdic).GetString("card_number") != string.Empty);
                            foreach (g.xdic dic5 in array5)
                            {
                                dic5["busdate"] = dic5["created_at"];
                                dic5["book_id"] = "";
                                dic5["card_id"] = "";
                                dic5["card_face"] = dic5["card_number"];
                                dic5["organ"] = organ;
                                dic5["depart"] = "";
                                dic5["orderid"] = "";
                                dic5["billid"] = "线上客信息 " + dic5.GetString("id").PadLeft(8, '0');
                                dic5["code"] = "";
                                dic5["resume"] = dic5["title"];
                                dic5["sum_price"] = 0;
                                dic5["integral"] = dic5["point"];
                                dic5["state"] = 1;
                                dic5["posid"] = "线上客信息";
                                dic5["receid"] = "线上客信息";
                                dic5["receipt"] = dic5.GetString("id").PadLeft(8, '0');
                                dic5["organ_code"] = organ;
                                dic5["kd"] = "线上客信息," + dic5.GetString("id").PadLeft(8, '0');
                            }
                            // array5 is a lazy Where query over the same dictionaries the foreach
                            // just changed, so enumerating it again yields those changed rows.
                            result = array5;
                        }
                        break;
                    }
                default:
                    // Any other type falls back to the base implementation.
                    result = base.CreateResponse(obj1, as_type, "");
                    break;
            }
            return result;
        }

        /// <summary>
        /// For the three sales items, returns SQL that runs after the download. The first update
        /// gives online sale, return and correction lines the depart of the matching sell_data row
        /// for the organ. The second gives payment and change rows the smallest depart code that is
        /// flagged '是' and is active.
        /// </summary>
        public override string GetReceiveOtherResult(string as_item)
        {
            string ls_result = string.Empty;
            switch (as_item)
            {
                case "sell_waste_day":
                case "sell_waste_reced":
                case "sell_waste_wmdd":
                    ls_result = string.Format(@"update sell_waste_day inner join sell_data on sell_data.code=sell_waste_day.code and sell_data.organ='{0}'
						set sell_waste_day.depart=sell_data.depart
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('单品销售','退货','更正');
					update sell_waste_day set depart=(select min(sys_depart.code) from sys_depart where sys_depart.organ='{0}' and sys_depart.grade='是' and sys_depart.state='正常')
						where sell_waste_day.receid='网上商城' and sell_waste_day.type in ('付款','找钱');",organ);
                    // For this one corpid, one points row is also inserted per online receipt from
                    // the last 3 days whose card exists in vip_cards, with points equal to the
                    // summed sales. A receipt is skipped when account_integral already holds its
                    // kd within the last 4 days.
                    if (corpid == "502306")
                        ls_result += @"replace into account_integral(busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd)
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
                    break;

                default:
                    // Any other item uses the base follow-up SQL.
                    ls_result = base.GetReceiveOtherResult(as_item);
                    break;
            }
            return ls_result;
        }
    }
}
