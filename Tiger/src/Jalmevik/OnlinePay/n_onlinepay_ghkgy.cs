/*
 * Wraps a card payment HTTP API behind the n_onlinepay interface. Init fetches a bearer token and
 * caches it with its expiry in shared fields. OnlinePay reads that token for every request, so
 * Init must succeed first for authorised calls. GetCardMoney, GetOnlinePayResult and
 * OnlinePayCancel each write an operation name into the input dictionary and pass it to OnlinePay.
 * OnlinePay picks an endpoint and a whitelist of body fields, posts JSON and logs the exchange to
 * a file. It then maps the reply's status onto the retcode, code, order_status and trade_status
 * keys of the dictionary it returns.
 */
using Jalmevik.Forest;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;
using g;
using Jalmevik.OnlinePay;
using System.Text;

namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_ghkgy : n_onlinepay
	{
        /// <summary>
        /// Base address that OnlinePay puts in front of each relative endpoint path.
        /// </summary>
        private string url { get; set; } = "https://api.open.cardpay.example";

        /// <summary>
        /// Bearer token that Init sets and OnlinePay sends; it is null until Init succeeds.
        /// </summary>
        private string access_token { get; set; }

        /// <summary>
        /// Init compares this with the clock to decide whether the cached token can still be
        /// reused.
        /// </summary>
        private DateTime ExpiresDate { get; set; }

        /// <summary>
        /// When not null or empty, this takes precedence over the configured subject in OnlinePay.
        /// </summary>
        public string Subject { get; set; }

        public n_onlinepay_ghkgy()
		{
            InterFaceType = "工会卡";
			sProvider = "示例公司";
            url = "https://api.open.cardpay.example";
        }

        /// <summary>
        /// Expects an xdic. OnlinePay's switch matches this Func case-insensitively to reach the
        /// member endpoint, and a code-0 reply for it is treated as SUCCESS.
        /// </summary>
        public override object GetCardMoney(object obj)
        {
            xdic ls_input = obj as xdic;
            ls_input["Func"] = "GetCardMoney";
            object ls_obj = OnlinePay(ls_input);
            return ls_obj;
        }

        /// <summary>
        /// Changes js in place (subject, nonce_str, order_sn, cur_pay, Total, SaleMoney and the
        /// salesitems entries) as well as building the returned dictionary, so callers see these
        /// changes after the call.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_withfields = string.Empty;
            string ls_url = string.Empty;
            string ls_ret = string.Empty;
            string HttpMethod = "POST";
            string Gettime = string.Empty;
            string Subject = string.Empty;
            string nonce_str = string.Empty;
            string ls_error = string.Empty;
            string ls_money = string.Empty;
            string PayMent = ForestJson.GetItem(js, "payment");
            string result = string.Empty;
            string ls_message = string.Empty;
            decimal ldc_total_fee = 0;
            xdic ls_data = new xdic();
            string strRetCode = "";
            List<xdic> Salesitems = null;
            bool lb_dnserror = false;

            // The local Subject hides the property. The order is the property, then the
            // WeiXin/subject option, then a fixed default.
            Subject = this.Subject == null ? string.Empty : this.Subject;
            if (Subject == string.Empty && this.Options != null)
                Subject = this.Options.GetString("WeiXin", "subject");
            if (Subject == string.Empty)
                Subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", Subject);

            // The nonce is a dash-free GUID followed by the tick count, cut to 32 characters.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // ls_pay is the amount reported back as SaleMoney and total_amount. A non-numeric
            // SaleMoney falls back to sum_pay without a check.
            string ls_pay = ForestJson.GetItem(js, "SaleMoney");
            if (ls_pay == string.Empty || !base_function.IsNumber(ls_pay))
                ls_pay = ForestJson.GetItem(js, "sum_pay");

            string order_sn = ForestJson.GetItem(js, "order_sn");
            // The length limit is checked before the billid fallback, so a billid is not held to
            // 20 characters here.
            if (order_sn.Length > 20)
                throw new Exception("订单号长度超长!");
            if (order_sn == string.Empty)
            {
                order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = order_sn;
            }

            string Func = ForestJson.GetItem(js, "Func");
            if (Func == string.Empty)
                Func = ForestJson.GetItem(js, "PayType");

            // cur_pay, the amount actually charged, comes from the first non-empty value among
            // total_fee, SaleMoney, pay_total and Total.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];
                }
            }

            // An order number under 10 characters, including an empty billid, is replaced by a
            // 20-character one. It is the tick count with enough leading timestamp characters in
            // front to reach 20. With an 18-digit tick count, the prefix is the first two
            // characters of the year.
            if (order_sn.Length < 10)
            {
                order_sn = DateTime.Now.Ticks.ToString();
                Gettime = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn.Length);
                order_sn = Gettime + order_sn;
                ForestJson.SetItem(js, "order_sn", order_sn);
            }

            // A ScanPayNo that starts with "xx" replaces the label returned as PayMent. Other
            // prefixes keep the payment value from js.
            string ScanPayType = ForestJson.GetItem(js, "ScanPayNo");
            if (ScanPayType != string.Empty)
            {
                switch (ScanPayType.Substring(0, 2))
                {
                    case "xx":
                        PayMent = "和信通";
                        break;
                }
            }

            // Chooses the relative endpoint and the comma list of body fields allowed for it. An
            // unmatched Func leaves both empty, so the request goes to the bare base address with
            // an empty object.
            switch (Func.ToLower())
            {
                case "createandpay":// 创建并支付
                    ls_money = ForestJson.GetItem(js, "cur_pay");
                    if (ls_money == string.Empty || !base_function.IsNumber(ls_money))
                        throw new Exception("微支付不允许空刷！");

                    // Zero or negative amounts are rejected before any request is sent.
                    ldc_total_fee = decimal.Parse(ls_money);
                    if ((ldc_total_fee <= 0))
                        throw new Exception("收银金额错误！");
                     
                    ls_money =  ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ls_money))
                        js["Total"] = ls_money;

                    ls_withfields = ",amount,auth_code,out_store_id,store_trade_no,store_goods,";
                    ls_url = "/v1/store/pay/scan";

                    break;
                // GetOnlinePayResult sends query or return_query, and all three share the order
                // lookup endpoint.
                case "query":
                case "refresh":
                case "return_query":
                    ls_withfields = "order_no,store_trade_no";
                    ls_url = "/v1/store/orders";
                    break;
                // These three all post a refund of sum_pay for the order held in ScanPayNo.
                case "close":
                case "cancel":
                case "return":
                    ls_withfields = "refund_amount,reason";
                    ls_url = "/v1/store/orders/{order_no}/refund";
                    break;
                case "getcardmoney":
                    ls_withfields = "auth_code";
                    ls_url = "/v1/store/member";
                    break;
            }

            // Any exception here is swallowed, such as a zero amount in the division or an element
            // that is not an xdic. A failed cast leaves Salesitems null. A failing item stops the
            // loop, so later items stay unconverted.
            try
            {
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    Salesitems = (js["salesitems"] as object[]).Cast<xdic>().ToList();
                    foreach (xdic item in Salesitems)
                    {
                        if (item == null)
                            continue;
                        item["goods_id"] = item.GetString("barcode");
                        item["goods_name"] = item.GetString("name");
                        // Unit price in cents, rounded down. For example, sum_sell 10 over amount
                        // 3 gives 333.33, which becomes 333.
                        item["price"] = Math.Floor(item.GetDecimal("sum_sell") / item.GetDecimal("amount") * 100);
                        item["quantity"] = item.GetDecimal("amount");
                        item.Remove("barcode");
                        item.Remove("code");
                        item.Remove("name");
                        item.Remove("amount");
                        item.Remove("sum_sell");
                    }
                }
            } catch { }

            // Store id and credentials come from sys_config, and only out_store_id is copied into
            // the body.
            xdic loData = new xdic();
            loData["out_store_id"] = sys_config["PartnerID"];
            loData["username"] = sys_config["LogID"];
            loData["password"] = sys_config["LogPass"];

            xdic loHeaders = new xdic();
            loHeaders["accept"] = "application/json";
            // Uses the token Init cached. Without one, the header carries "Bearer " with nothing
            // after it.
            loHeaders["Authorization"] = string.Format("Bearer {0}", access_token);

            // Every candidate field is filled first, and the whitelist below keeps only the ones
            // the chosen endpoint lists. ScanPayNo serves as both order_no and auth_code.
            // store_trade_no is assigned twice, and the order_sn value wins.
            ls_data["order_no"] = js["ScanPayNo"];
            ls_data["store_trade_no"] = loData["store_trade_no"];
            ls_data["refund_amount"] = js["sum_pay"];
            ls_data["reason"] = "退款";
            ls_data["amount"] = js["cur_pay"];
            ls_data["auth_code"] = js["ScanPayNo"];
            ls_data["out_store_id"] = loData["out_store_id"];
            ls_data["store_trade_no"] = js["order_sn"];
            ls_data["store_goods"] = Salesitems;
            // Any path carrying the {order_no} placeholder gets the order number put into it.
            if (ls_url.Contains("{order_no}"))
                ls_url = string.Format("/v1/store/orders/{0}/refund", js["ScanPayNo"]);

            // Wrapping the list in commas makes each key match as a whole name. For example,
            // ",order_no,store_trade_no," keeps order_no but drops amount. Empty values are
            // dropped in any case.
            ls_withfields = "," + ls_withfields.ToLower() + ",";
            // Keys are copied to a list so entries can be removed during the loop.
            List<string> loKeys = ls_data.Keys.ToList();
            foreach (string item in loKeys)
            {
                if (ls_data[item] == null || ls_data[item].ToString() == string.Empty)
                    ls_data.Remove(item);
                else if (!ls_withfields.Contains("," + item.ToLower() + ","))
                    ls_data.Remove(item);
            }
            xdic ls_obj = null;
            string ls_outfile = string.Empty;

            try
            {
                // Each call is logged to a per-day folder under ResultFiles, in a file named by
                // order number and tick count.
                ls_outfile = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_outfile))
                    Directory.CreateDirectory(ls_outfile);
                ls_outfile += order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                ls_url = url + ls_url;
                ls_ret = n_httpobject.GetWebMethodResult(ls_url, HttpMethod, null, xjson.to_string(ls_data), loHeaders, "application/json");

                ls_obj = xjson.to_object(ls_ret) as xdic;
            }
            catch (Exception x)
            {
                ls_ret = x.Message + "\r\n" + x.StackTrace;
                // Only a name-resolution failure during createandpay becomes a result, with code
                // "DNS Error!", which later maps to FAIL and ORDER_FAIL. This Func comparison is
                // case-sensitive, unlike the switch. Other errors are rethrown after the finally
                // block writes the log.
                if (Func == "createandpay" && (x.Message.StartsWith("未能解析此远程名称:") || x.Message.StartsWith("The remote name could not be resolve")))
                {
                    ls_obj = new xdic()
                    {
                        { "code", "DNS Error!" },
                        { "err_msg", x.Message.Replace("'", "") }
                    };
                    lb_dnserror = true;
                }
                else
                    throw x;
            }
            finally 
            {
                // Logging failures are ignored so they cannot replace the result or the rethrown
                // error. This includes an empty path left when the folder could not be created.
                try
                {
                    File.WriteAllText(ls_outfile, (ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\ndata:\r\n" + xjson.to_string(ls_data) + "\r\n\r\nResult:\r\n" + ls_ret + "\r\n\r\n"), Encoding.Default);
                }
                catch { }
            }

            // Restores SaleMoney in js to ls_pay and turns a reply shorter than 10 characters into
            // a retryable warning. The DNS case skips both steps.
            if (!lb_dnserror)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_pay);
                if (ls_ret == null || ls_ret.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            xdic dic = null;
            // Only code "0" gives a status, read from data.status. For getcardmoney, any code-0
            // reply counts as SUCCESS. Any other code leaves strRetCode empty, so the result falls
            // to FAIL.
            if (ls_obj.GetString("code") == "0")
            {
                var outdata = ls_obj.query("data.status");
                strRetCode = outdata as string ?? "";
                if (Func.ToLower() == "getcardmoney")
                    strRetCode = "SUCCESS";
            }
            // Extra fields come from a dic object in the reply if there is one, otherwise from a
            // new dictionary.
            dic = ls_obj["dic"] as xdic ?? new xdic();

            switch (strRetCode.ToUpper())
            {
                // A pending payment maps to WAIT. A query made three minutes or more after busdate
                // gives up with FAIL; for example, busdate 10:00:00 checked at 10:03:00 is closed.
                case "USERPAYING":
                    strRetCode = "WAIT";
                    dic["code"] = "WAIT_BUYER_PAY";
                    dic["order_status"] = "TRADE_SUCCESS";
                    dic["trade_status"] = "WAIT_BUYER_PAY";
                    if (Func == "query")
                    {
                        Gettime = ForestJson.GetItem(js, "busdate");
                        if (base_function.IsDateTime(Gettime))
                        {
                            if (DateTime.Now >= DateTime.Parse(Gettime).AddMinutes(3))
                            {

                                strRetCode = "FAIL";
                                dic["code"] = "FAIL";
                                dic["order_status"] = "FAIL";
                                dic["trade_status"] = "TRADE_CLOSED";
                            }
                        }
                    }
                    break;
                case "SUCCESS":
                    strRetCode = "OK";
                    dic["code"] = "SUCCESS";
                    dic["Status"] = "00";
                    dic["order_status"] = "SUCCESS";
                    dic["trade_status"] = "TRADE_SUCCESS";
                    dic["total_amount"] = ls_pay;
                    dic["SaleMoney"] = ls_pay;
                    // The card fields read id, balance and points from the same dic. Balance and
                    // points are scaled by 0.01, so a balance of 12345 becomes 123.45.
                    dic["card_id"] = dic.GetString("id");//卡号
                    dic["card_face"] = dic.GetString("id");//卡号
                    dic["card_all"] = dic.GetDecimal("balance") * 0.01M;//卡余额
                    dic["card_money"] = dic.GetDecimal("balance") * 0.01M;//卡余额
                    dic["card_face"] = dic.GetString("id");//卡号
                    dic["customer_id"] = dic.GetString("id");//用户ID
                    dic["integral_all"] = dic.GetDecimal("points") * 0.01M;//积分余额
                    break;
                default:
                    strRetCode = "FAIL";
                    dic["code"] = "FAIL";
                    dic["order_status"] = (Func == "createandpay" ? "ORDER_FAIL" : "FAIL");
                    dic["trade_status"] = "ORDER_FAIL";
                    break;
            }

            // These keys are set for every outcome. Message and sub_msg carry ls_message, which
            // nothing in this method assigns, so they stay empty.
            dic["retcode"] = strRetCode;
            dic["SaleMoney"] = ls_pay;
            dic["total_amount"] = ls_pay;
            dic["Message"] = ls_message;
            dic["sub_msg"] = ls_message;
            dic["PayMent"] = PayMent;

            // A successful cancel is reported with Status 09 instead of the 00 that SUCCESS set.
            if (Func == "cancel")
            {
                if (strRetCode == "OK")
                {
                    dic["Status"] = "09";
                    dic["Message"] = "订单已取消!";
                }

            }

            return dic;

        }

        /// <summary>
        /// Gets the bearer token using LogID and LogPass from ji and caches it until it expires.
        /// Returns at once for a null ji or while the cached token is still valid.
        /// </summary>
        public override void Init(xdic ji)
        {
            string ls_url = string.Empty;
            string ls_file = string.Empty;
            string ls_withfields = string.Empty;
            if ((ji == null)) return;

            #region AccessToken未过期，不需要重新获取
            if (!string.IsNullOrEmpty(this.access_token) && this.ExpiresDate > DateTime.Now) return;
            #endregion

            xdic loData = new xdic(); // 传送报文
            loData["username"] = ji["LogID"];
            loData["password"] = ji["LogPass"];

            xdic loHeaders = new xdic();
            loHeaders["accept"] = "application/json";
            try
            {
                // The exchange is logged under Temp, in a file named by the lower-cased type name
                // and a timestamp.
                ls_file = NoName.ApplicationPath + "\\Temp\\" + this.GetType().ToString().ToLower() + "_Init_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";

                ls_withfields = n_httpobject.GetWebMethodResult(ls_url, "POST", null, xjson.to_string(loData), loHeaders, "application/json");

                xdic ls_obj = xjson.to_object(ls_withfields) as xdic;
                // The token is stored only when success is true, code is 0 and expires_in is
                // numeric; for example, 7200 keeps it for two hours. Otherwise the previous token
                // and expiry stay in place, and errors from the request propagate after logging.
                if (ls_obj.GetString("success").ToLower() == "true" && ls_obj.GetString("code") == "0")
                {
                    string ls_expire = ls_obj.str("data.expires_in");
                    if (xapi.IsNumber(ls_expire))
                    {
                        this.ExpiresDate = System.DateTime.Now.AddSeconds(int.Parse(ls_expire));
                        this.access_token = ls_obj.str("data.access_token");
                    }
                }
            }
            finally
            {
                try
                {
                    // The token is replaced by *** in the logged response text.
                    File.WriteAllText(ls_file, ls_url + "\r\n\r\n" + (ls_withfields != null && !string.IsNullOrEmpty(this.access_token) ? ls_withfields.Replace(this.access_token, "***") : ls_withfields));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Keeps return_query when it is requested, otherwise uses query. billid becomes order_sn,
        /// which OnlinePay still regenerates if it is under 10 characters.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");

            js["Func"] = (js.GetString("Func") == "return_query" ? "return_query" : "query");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid")); ////订单号
            object ls_obj = OnlinePay(js);
            return ls_obj;
        }

        /// <summary>
        /// Goes to the refund endpoint, with sum_pay as the refunded amount and ScanPayNo as the
        /// order.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid")); //订单号
            object ls_obj = OnlinePay(js);
            return ls_obj;
        }

        /// <summary>
        /// For an exception whose message is timeout, this gives "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_data = string.Empty;
            ls_data = "FAIL\n";
            ls_data += "Status:01,Message:" + ex.Message;
            return ls_data;
        }

        /// <summary>
        /// Passes the input unchanged to the inherited DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
