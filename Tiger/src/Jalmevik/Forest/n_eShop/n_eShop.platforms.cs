/*
 * Subclasses of n_eShop that each fit the shared shop-sync base to one external platform, by
 * setting the action list and the send and receive items and by overriding its signing, posting
 * and conversion hooks. For n_eShop_lrw, BeforDataPost runs a database routine first; then
 * StartProcess is called once for each send item in order, and each call posts a signed JSON body,
 * logs the exchange to a temp file and throws unless the reply status is OK. For n_eShop_lrw,
 * CreateResponse turns received sales orders into one SQL script of deletes, inserts and updates.
 * n_eShop_lorrevex checks incoming signatures with its own secret key name. n_eShop_fbd looks up
 * cards and maps the reply into customer and card records, using an uppercase MD5 signature that
 * skips empty values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalmevik.Forest.n_eShop
{
    /// <summary>
    /// Adds nothing to the base class, so every setting and hook is inherited unchanged.
    /// </summary>
    internal class n_eShop_mt : n_eShop {
        public n_eShop_mt()
        {
        }
    }

    /// <summary>
    /// Pushes commodity, stock and sales data to its platform and builds sales records from the
    /// orders it receives.
    /// </summary>
    internal class n_eShop_lrw : n_eShop
    {
        public n_eShop_lrw()
        {
            this.ActionList = "GetCommodityInfo,UpOrderInfo";
            // The comment marks order as vital: the items are handled in the order listed, so
            // commodity info is sent before stock and sales.
            this.SendItems = "commodity_info,stock_info,sale_info"; // 排序非常重要
        }

        public override void Init()
        {
            // Caches the secret once; StartProcess uses it to sign every request, so Init must run
            // before any post.
            appSecret = sys_token.GetString("SecretKey");
        }

        public override void BeforDataPost()
        {
            string sql = string.Empty;
            sql = "call ex_update_sellinfo();";
            (sqlconn as SQLDbConnection).Execute(sql);
        }

        public override object StartProcess(string as_item, object obj)
        {
            string url = string.Empty;
            string body = string.Empty;
            string rq = string.Empty;
            string rs = string.Empty;
            // Each call gets its own log file, named after the item plus a millisecond timestamp,
            // such as stock_info_20240101120000123.txt.
            string lfile = Jalmevik.NoName.ApplicationPath + @"\temp\" + as_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
            switch (as_item.ToLower())
            {
                case "commodity_info":
                    url = "https://www.mylanrenwo.com/api/TWL/ChangeCommodityPrice";
                    break;
                case "shop_comm":
                    url = "https://www.mylanrenwo.com/api/twl/changePrice";
                    break;
                case "stock_amou":
                case "stock_info":
                    url = "https://www.mylanrenwo.com/api/TWL/ChangeCommodityStock";
                    break;
                case "sale_info":
                    url = "https://www.mylanrenwo.com/api/TWL/ChangeCommoditySales";
                    break;
            }

            // Swaps the public host for the gateway host. An item name with no case keeps url
            // empty, and the check below then stops the call.
            url = url.Replace("https://www.mylanrenwo.com/", "https://lrw.partner-gateway.example:1443/");
            if (url == string.Empty) throw new Jalmevik.ServerWarningException("未正确配置服务器地址,无法继续");

            // The body is {item, data, sign}. CreateResponseSign writes "sign" into dic itself, so
            // it must run before dic is turned into JSON.
            g.xdic dic = new g.xdic();
            dic["item"] = as_item;
            dic["data"] = obj;
            CreateResponseSign(dic, appSecret, "");
            body = g.xjson.to_string(dic);
            try
            {
                rs = n_httpobject.GetWebMethodResult(url, "POST", null, body);
            }
            catch (Exception ex)
            {
                // Stores the error text so the finally block logs it along with the request, then
                // rethrows the original exception.
                rs = ex.Message + "\r\n\r\n" + ex.StackTrace;
                throw;
            }
            finally
            {
                // Logging is best effort: a write error is swallowed so it cannot hide the post's
                // result or exception.
                try { System.IO.File.WriteAllText(lfile, url + "\r\n\r\n" + body + "\r\n\r\n" + rs); }
                catch { }
            }
            dic = g.xjson.to_object(rs) as g.xdic;
            // On success the reply is used only for this check, and the method always returns
            // null.
            if (dic.GetString("status") != "OK") throw new Jalmevik.ServerWarningException(dic.GetString("errMsg"));

            return null;
        }

        public override string GetOtherCondition(string as_item)
        {
            string sql = string.Empty;

            return sql;
        }

        /// <summary>
        /// Rebuilds the signature over every field but "sign" and compares it with the one sent,
        /// throwing on a mismatch.
        /// </summary>
        public override void CheckSign(g.xdic rq, string as_appsecret, string as_sign)
        {
            string psign = string.Empty;
            string nsign = string.Empty;

            // 如果本身没有传值，再从rq中获取
            if (as_sign == null || as_sign == string.Empty) as_sign = rq.GetString("sign");
            // Removing the key changes the caller's dictionary, and it must happen first so the
            // sign is not part of its own input.
            if (rq.ContainsKey("sign")) rq.Remove("sign"); // 要先去掉 sign

            // 对参数名进行 ASCII 码从小到大排序（字母升序）      
            SortedDictionary<string, object> dic = new SortedDictionary<string, object>();
            foreach (KeyValuePair<string, object> row in rq)
            {
                dic[row.Key] = row.Value;
            }

            // 将排序后的参数与其对应值，组合成“参数=参数值”的格式，并且把这些参数用&字符连接起来，此时生成的字符串为待签名字符串
            foreach (KeyValuePair<string, object> row in dic)
            {
                psign = psign + (psign == string.Empty ? string.Empty : "&") + row.Key + "=";

                // Only these three types are written as JSON; any other value, a nested list type
                // among them, uses ToString.
                if (row.Value is g.xdic || row.Value is object[] || row.Value is List<object>)
                {
                    psign += g.xjson.to_string(row.Value);
                }
                else
                {
                    psign += row.Value.ToString();
                }
            }
            // 把拼接好的字符串采用MD5加密，生成签名sign
            nsign = g.xapi.md5(psign + "&appsecret=" + as_appsecret);
            if (nsign != as_sign) throw new Jalmevik.ServerWarningException("签名不正确!");
        }

        /// <summary>
        /// Signs the request dictionary in place and also returns the sign. Example: {item:"a",
        /// data:[1]} becomes "data=[1]&amp;item=a&amp;appsecret=S" before MD5.
        /// </summary>
        public override object CreateResponseSign(object obj, string as_appsecret = "", string as_parm = "")
        {
            string sParaTemp = string.Empty;
            string sign = string.Empty;

            g.xdic rq = obj as g.xdic;
            if (rq.ContainsKey("sign")) rq.Remove("sign"); // 要先去掉 sign

            // 对参数名进行 ASCII 码从小到大排序（字母升序）      
            SortedDictionary<string, object> dic = new SortedDictionary<string, object>();
            foreach (KeyValuePair<string, object> row in rq)
            {
                dic[row.Key] = row.Value;
            }

            // 将排序后的参数与其对应值，组合成“参数=参数值”的格式，并且把这些参数用&字符连接起来，此时生成的字符串为待签名字符串
            foreach (KeyValuePair<string, object> row in dic)
            {
                sParaTemp = sParaTemp + (sParaTemp == string.Empty ? string.Empty : "&") + row.Key + "=";

                // Unlike CheckSign, this treats any non-string collection as JSON, so a
                // List<g.xdic> is serialized and not ToString'ed.
                if (row.Value is System.Collections.IEnumerable && !(row.Value is string))
                {
                    sParaTemp += g.xjson.to_string(row.Value);
                }
                else
                {
                    sParaTemp += row.Value.ToString();
                }
            }

            // 把拼接好的字符串采用MD5加密，生成签名sign
            sign = g.xapi.md5(sParaTemp + "&appsecret=" + as_appsecret);

            rq["sign"] = sign;
            return sign;
        }

        /// <summary>
        /// For "sell_waste_day" it returns a StringBuilder holding SQL; any other type goes to the
        /// base class.
        /// </summary>
        public override object CreateResponse(object obj1, string as_type = "", string as_ticks = "")
        {
            object ret = new object();
            g.xdic item = null;
            int i = 0;
            string sql = string.Empty;
            string psign = string.Empty;
            string url = string.Empty;
            StringBuilder sb = new StringBuilder();
            switch (as_type)
            {
                case "sell_waste_day":
                    object[] rets = obj1 as object[];
                    foreach (object row in rets)
                    {
                        g.xdic p = row as g.xdic;
                        p["sum_sell"] = 0;
                        object[] p2 = p["salesitems"] as object[];
                        // The line counter restarts at 1 for each order, so kd values are unique
                        // only within one order.
                        i = 1;
                        foreach (object row2 in p2)
                        {
                            g.xdic dt = row2 as g.xdic;
                            if (dt.GetString("code") == string.Empty) throw new Jalmevik.ServerWarningException("商品编号无效!");
                            dt["corpid"] = corpid;
                            dt["selldate"] = p["selldate"];
                            dt["POSID"] = "网上商城";
                            dt["class"] = "";
                            dt["receipt"] = p["orderid"];
                            dt["receid"] = "网上商城";
                            dt["depart"] = "";
                            // A positive amount is a sale; zero or negative counts as a return,
                            // but zero-amount lines are filtered out of the insert below.
                            dt["type"] = dt.GetDecimal("amount") > 0 ? "单品销售" : "退货";
                            dt["selltype"] = 0;
                            dt["kd"] = p["orderid"] + "," + i.ToString().PadLeft(3, '0');

                            // Adds up the line totals into the order's sum_sell, which becomes the
                            // amount on the payment row.
                            p["sum_sell"] = p.GetDecimal("sum_sell") + dt.GetDecimal("sum_sell");

                            i++;
                        }

                        // Doubles single quotes so the order id can sit inside a SQL string
                        // literal.
                        string orderid = Convert.ToString(p["orderid"]).Replace("'", "''");

                        // 先删除数据
                        sql = string.Format("delete from sell_waste_day where receipt='{1}' and posid='网上商城' and not exists(select 1 from vip_orders where billid='{1}');"
                            , p.GetDateTime("selldate").ToString("yyyy-MM-dd")
                            , orderid
                            );
                        // The delete drops earlier rows of the same receipt under the fixed POS
                        // label unless vip_orders holds that bill id, so resending an order
                        // replaces its lines.
                        sb.AppendLine(sql);

                        // Inserts only dictionary lines with a non-zero amount, using the fixed
                        // column list.
                        sql = ForestJson.to_sql(
                            from r in p2
                            where r is g.xdic && (r as g.xdic).GetDecimal("amount") != 0
                            select r
                            , "sell_waste_day", "insertfs=replace"
                            , "CORPID,SELLDATE,POSID,RECEIPT,RECEID,CLASS,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,CARD_FACE,PAYMENT,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,CLIENT,BILLID,KD"
                            ); // 列名一定要有值
                        sb.AppendLine(sql);

                        // 添加付款
                        p["corpid"] = corpid;
                        // The order dictionary itself, with the fields below added, becomes one
                        // payment row for the order.
                        p["POSID"] = "网上商城";
                        p["class"] = "";
                        p["receipt"] = p["orderid"];
                        p["receid"] = "网上商城";
                        p["type"] = "付款";
                        p["payment"] = "网上商城";
                        // Suffix 099 keeps the payment row's kd apart from the item rows, for
                        // example "A1,099".
                        p["kd"] = p.GetString("orderid") + ",099";

                        sql = ForestJson.to_sql(p, "sell_waste_day", "insertfs=replace", "CORPID,SELLDATE,POSID,RECEIPT,RECEID,CLASS,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,CARD_FACE,PAYMENT,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,CLIENT,BILLID,KD");
                        sb.AppendLine(sql);

                        // Sets the department of every row of this receipt to the smallest flagged
                        // department code of the order's organ, or of this.organ when the order
                        // has none.
                        sql = string.Format("update sell_waste_day set depart=(select min(code) from sys_depart where organ='{0}' and grade='是') where posid='网上商城' and receipt='{1}';"
                            , ((p.GetString("organ") == string.Empty ? this.organ : p.GetString("organ")) ?? string.Empty).Replace("'", "''")
                            , orderid
                            );
                        sb.AppendLine(sql);


                    }
                    // All orders go into one script; nothing runs here, and the caller gets the
                    // builder back.
                    ret = sb;
                    break;

                default:
                    // as_ticks is not passed on to the base.
                    ret = base.CreateResponse(obj1, as_type);
                    break;
            }

            return ret;
        }
    }

    /// <summary>
    /// Takes receive items and a set of card and payment actions; it overrides only Init and
    /// CheckSign.
    /// </summary>
    internal class n_eShop_lorrevex : n_eShop {
        /// <summary>
        /// Static, so all instances share the token from the latest Init.
        /// </summary>
        public static g.xdic __config = null;
        public static int ProtocolType = 2;

        public n_eShop_lorrevex()
        {
            this.ActionList = "GetCommodityList,card_info,card_point_journal,card_listcoupon,WxRecharge,wxcard_create,wxcard_create1,GetVipCardsList,VipCardPay,GetOrderStatus,balance,";
            this.SendItems = "commodity_info,stock_info,vip_cards";
            // Lists only these two receive items, which leaves out vip_customers, as the comment
            // says.
            this.ReceiveItems = "sell_waste_day,account_integral"; // receive 排除掉 vip_customers
        }

        public override void Init()
        {
            __config = sys_token;
        }

        /// <summary>
        /// Same steps as n_eShop_lrw.CheckSign, but the secret is appended under the key name
        /// "appsecrect".
        /// </summary>
        public override void CheckSign(g.xdic rq, string as_appsecret, string as_sign)
        {
            string psign = string.Empty;
            string nsign = string.Empty;

            // 如果本身没有传值，再从rq中获取
            if (as_sign == null || as_sign == string.Empty) as_sign = rq.GetString("sign");
            if (rq.ContainsKey("sign")) rq.Remove("sign"); // 要先去掉 sign

            // 对参数名进行 ASCII 码从小到大排序（字母升序）      
            SortedDictionary<string, object> dic = new SortedDictionary<string, object>();
            foreach (KeyValuePair<string, object> row in rq)
            {
                dic[row.Key] = row.Value;
            }

            // 将排序后的参数与其对应值，组合成“参数=参数值”的格式，并且把这些参数用&字符连接起来，此时生成的字符串为待签名字符串
            foreach (KeyValuePair<string, object> row in dic)
            {
                psign = psign + (psign == string.Empty ? string.Empty : "&") + row.Key + "=";

                if (row.Value is g.xdic || row.Value is object[] || row.Value is List<object>)
                {
                    psign += g.xjson.to_string(row.Value);
                }
                else
                {
                    psign += row.Value.ToString();
                }
            }
            // 把拼接好的字符串采用MD5加密，生成签名sign
            nsign = g.xapi.md5(psign + "&appsecrect=" + as_appsecret);
            // A mismatch throws, so the caller goes on only when the signature matches.
            if (nsign != as_sign) throw new Jalmevik.ServerWarningException("签名不正确!");
        }
    }

    /// <summary>
    /// Like n_eShop_mt, it adds nothing to the base class.
    /// </summary>
    internal class n_eShop_dy : n_eShop {
        public n_eShop_dy()
        {
        }
    }

    /// <summary>
    /// Receives only integral accounts and looks up cards by phone number through GetCardMoney.
    /// </summary>
    internal class n_eShop_fbd : n_eShop {
        public static int ProtocolType = 2;
        /// <summary>
        /// An instance field, unlike the static config of n_eShop_lorrevex.
        /// </summary>
        public g.xdic __config = null;

        public n_eShop_fbd()
        {
            this.ReceiveItems = "account_integral"; // receive 排除掉 vip_customers
        }

        /// <summary>
        /// Returns ActionList as it is, which this class never sets.
        /// </summary>
        public override string GetActionList()
        {
            string actionlist = ActionList;
            return actionlist;
        }

        /// <summary>
        /// Queries the card service with the card_id also sent as mobile. When the reply code is
        /// "200", it adds vip_cards and vip_customers lists to the parsed reply.
        /// </summary>
        public override object GetCardMoney(object obj)
        {
            string url = string.Empty;
            g.xdic dicin = obj as g.xdic;
            g.xdic dic = new g.xdic();
            g.xdic rq = new g.xdic();
            string sign = string.Empty;
            string pusk = string.Empty;
            string lcommpath = string.Empty;

            url = sys_token.GetString("parm") + string.Format("/openapi/v4_3/card/by/{0}", dicin["card_id"]);
            rq["brandId"] = sys_token["PartnerID"];
            // Appends three zeros to the timestamp text.
            rq["timestamp"] = g.xapi.timestamp().ToString() + "000";
            rq["clientId"] = sys_token.GetString("OpenID").Trim();
            rq["mobile"] = dicin["card_id"];

            // The sign is worked out before it is added to rq, since GenerateSign removes any
            // "sign" key first.
            sign = GenerateSign(rq, sys_token.GetString("SecretKey"));
            rq["sign"] = sign;

            lcommpath = Jalmevik.NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
            if (!System.IO.Directory.Exists(lcommpath)) System.IO.Directory.CreateDirectory(lcommpath);

            pusk = n_httpobject.GetWebMethodResult(url, "GET", null, (object)null, rq);
            dic = g.xjson.to_object(pusk) as g.xdic;
            // On any other code, the parsed reply is returned without the two lists.
            if (dic.GetString("code") == "200")
            {
                object[] rets = dic["data"] as object[];
                List<g.xdic> ll_vip = new List<g.xdic>();
                List<g.xdic> ll_cust = new List<g.xdic>();
                foreach (g.xdic row in rets)
                {
                    g.xdic dic_cust = new g.xdic();
                    // Prefixing the card number with "F" makes the customer id, which
                    // dic_vip.customer_id below repeats to link the two records.
                    dic_cust["id"] = "F" + row.GetString("cardNO");
                    dic_cust["name"] = row["name"];
                    dic_cust["operator"] = "富必达";
                    dic_cust["state"] = "正常";
                    dic_cust["mobile"] = row["mobile"];
                    dic_cust["remark"] = "";
                    dic_cust["moditime"] = DateTime.Now;
                    ll_cust.Add(dic_cust);

                    g.xdic dic_vip = new g.xdic();
                    dic_vip["book_id"] = row["cardNo"];
                    dic_vip["card_id"] = row["cardNo"];
                    dic_vip["card_face"] = row["mobile"];
                    dic_vip["customer_id"] = "F" + row.GetString("cardNO");
                    dic_vip["card_type"] = "01";
                    dic_vip["agent_type"] = "STR";
                    dic_vip["vip_type"] = "01";
                    dic_vip["state"] = "正常";
                    dic_vip["organ"] = this.organ;
                    dic_vip["card_money"] = 0;
                    ll_vip.Add(dic_vip);
                }

                // The lists are added next to the original "data", so the caller gets both the raw
                // and the mapped records.
                dic["vip_cards"] = ll_vip;
                dic["vip_customers"] = ll_cust;
            }

            return dic;
        }

        /// <summary>
        /// Builds key=value pairs in key order, skips null or empty values, trims the rest, adds
        /// "&amp;key=" and the secret, and returns uppercase MD5. Example: {b:"2", a:" 1 ", c:""}
        /// gives "a=1&amp;b=2&amp;key=K".
        /// </summary>
        public override string GenerateSign(g.xdic p, string as_apb_nonce)
        {
            StringBuilder sb = new StringBuilder();
            string data = string.Empty;
            string sign = string.Empty;
            p.Remove("sign");
            var rows = from row in p
                       orderby row.Key
                       select row;

            foreach (KeyValuePair<string, object> row in rows)
            {
                // Empty values are left out entirely, so they never reach the signed string.
                if (row.Value == null || row.Value.ToString() == string.Empty) continue;
                data = row.Key + "=" + row.Value.ToString().Trim() + "&";
                sb.Append(data);
            }

            if (sb.Length > 0)
            {
                // Removes the trailing "&". If every value is empty, no hash is taken and an empty
                // sign is returned.
                sb.Length--;
                data = sb.ToString() + "&key=" + as_apb_nonce;
                sign = g.xapi.md5(data).ToUpper();
            }

            return sign;
        }
    }
}
