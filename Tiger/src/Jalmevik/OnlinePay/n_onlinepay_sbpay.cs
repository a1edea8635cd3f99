/*
 * Sends one barcode-pay request to a remote payment gateway and turns its JSON reply into the
 * status dictionary callers expect. OnlinePay does all the work: it fills in defaults on the
 * incoming dictionary, picks an endpoint and field list from "Func", builds and filters the
 * request, signs it with GenerateSign, posts it, logs the exchange to a file and maps the reply's
 * result code. GetOnlinePayResult and OnlinePayCancel only set "Func", "PayType" and "order_sn"
 * and then call OnlinePay. Credentials come from sys_config when it is set, otherwise from the
 * properties below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    public partial class n_onlinepay_sbpay : n_onlinepay
    {
        /// <summary>
        /// Base address only; the endpoint path chosen in OnlinePay is appended to it before
        /// posting.
        /// </summary>
        internal string url { get; set; } = "https://pay.lcsw.cn/lcsw";
        internal string merchant_no { get; set; }
        internal string terminal_id { get; set; }
        internal string AppSecret { get; set; }
        internal string terminal_location { get; set; }
        internal string sub_appid { get; set; }
        /// <summary>
        /// Static, so one subject text is shared by every instance and subclass; when null or empty
        /// OnlinePay falls back to Options and then to a built-in text.
        /// </summary>
        public static string Subject { get; set; }

        public n_onlinepay_sbpay()
        {
            InterFaceType = "扫呗支付";
        }

        public override object OnlinePay(xdic js)
        {
            string ls_result = string.Empty;
            string ls_sign = string.Empty;
            string ls_post = string.Empty;
            string ls_url = string.Empty;
            string ls_result1 = string.Empty;
            string ls_method = "POST";
            string ls_content_type = string.Empty;
            string spbill_create_ip = string.Empty;
            string ls_subject = string.Empty;
            string ls_return_code = string.Empty;
            string ls_result_code = string.Empty;
            string ls_Message = string.Empty;
            string ls_notify_url = string.Empty;
            string ls_sale_money = string.Empty;
            string ls_paymethod = string.Empty;
            string ls_organ = string.Empty;
            string ls_ScanPayNo = string.Empty;
            string ls_PayMent = js.GetItem("payment");
            string ls_payment = string.Empty;
            string ls_asynfunc = string.Empty;
            string ls_busdate = string.Empty;
            double li_cur_pay = 0;
            string ls_value = string.Empty;
            string ls_out_trade_no = string.Empty;
            string ls_transaction_id = string.Empty;
            string ls_filepath = string.Empty;
            string ls_money = string.Empty;
            string ls_prefix = string.Empty;
            xdic rq = new xdic();
            xdic return_head = null;
            DateTime ldt = DateTime.Now;

            string ls_bill_create_ip = string.Empty;
            string ls_query_url = string.Empty;


            // Subject resolution order: the static Subject, then the "WeiXin"/"subject" option,
            // then a fixed default; the result is written back to js.
            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty && Options != null)
                ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty)
                ls_subject = "微信支付付款";
            js.SetItem("subject", ls_subject);

            // Nonce is a dash-free GUID followed by the current tick count, cut to 32 characters.
            js.SetItem("nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            ls_sale_money = js.GetItem("SaleMoney");
            // SaleMoney falls back to sum_pay when empty or non-numeric; this value is written
            // back to js after the request and reported as the paid total on success.
            if (ls_sale_money == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_sale_money))
                ls_sale_money = js.GetItem("sum_pay");

            var ls_out_trade_noex = js.GetItem("order_sn");
            // The length limit is checked before the billid fallback, so only a caller-supplied
            // order_sn longer than 20 characters is rejected here.
            if (ls_out_trade_noex.Length > 20)
                throw new Exception("订单号长度超长!");
            if (ls_out_trade_noex == string.Empty)
            {
                ls_out_trade_noex = js.GetItem("billid");
                js["order_sn"] = ls_out_trade_noex;
            }
            ls_asynfunc = js.GetItem("Func");
            if (ls_asynfunc == string.Empty)
                ls_asynfunc = js.GetItem("PayType");

            // cur_pay is filled from the first of total_fee, SaleMoney, pay_total and Total that
            // is not empty; it drives both total_fee and refund_fee.
            if (js.GetItem("cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (js.GetItem("cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (js.GetItem("cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }
                if (js.GetItem("cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];
                }
            }

            // Short order numbers are replaced with a 20-character one: with an 18-digit tick
            // count the prefix is the first 2 characters of the timestamp, giving 2 + 18 = 20.
            if (ls_out_trade_noex.Length < 10)
            {
                ls_out_trade_noex = DateTime.Now.Ticks.ToString();
                ls_prefix = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_trade_noex.Length);
                ls_out_trade_noex = ls_prefix + ls_out_trade_noex;
                js.SetItem("order_sn", ls_out_trade_noex);
            }
            // Organ falls back to the "Main"/"Organ" option, then to "0000".
            ls_organ = js.GetItem("organ");
            if (ls_organ == string.Empty && Options != null)
            { ls_organ = Options.GetString("Main", "Organ"); js.SetItem("organ", ls_organ); }
            if (ls_organ == string.Empty)
                js.SetItem("organ", "0000");
            // The first two characters of the scanned code select the payment label returned in
            // PayMent; codes matching no case keep the "payment" value from js.
            ls_ScanPayNo = js.GetItem("ScanPayNo");
            if (ls_ScanPayNo != string.Empty)
            {
                switch (ls_ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        ls_PayMent = "支付宝";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_PayMent = "微信";
                        break;
                    case "51":
                        ls_PayMent = "翼支付";
                        break;
                    case "62":
                        ls_PayMent = "银联云闪付";
                        break;
                    case "01":
                        ls_PayMent = "数币";
                        break;
                    case "xx":
                        ls_PayMent = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }
            // Each Func selects a comma-separated list of fields to send, an endpoint path and a
            // service id. If Func matches no case, the list and path stay empty, so the filter
            // below drops every field.
            switch (ls_asynfunc)
            {
                case "createandpay":
                    ls_money = js.GetItem("cur_pay");
                    if (ls_money == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_money))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    // A pay request needs a numeric, positive cur_pay; zero or negative amounts
                    // throw before anything is sent.
                    li_cur_pay = double.Parse(ls_money);
                    if (li_cur_pay <= 0)
                        throw new Exception("收银金额错误！");
                    ls_money = js.GetItem("cur_pay");
                    if (Jalmevik.Forest.base_function.IsNumber(ls_money))
                        js["Total"] = ls_money;
                    ls_result = "pay_ver,pay_type,service_id,merchant_no,terminal_id,terminal_ip,terminal_location,device_no,terminal_trace,terminal_time,auth_no,total_fee,sub_appid,order_body,attach,goods_detail,goods_tag,custom_store_id,official_store_id,food_order_type,coupon_no,coupon_credential,sence_no,user_info,key_sign";
                    ls_url = "/pay/open/barcodepay";
                    rq["service_id"] = "010";
                    break;
                case "query":
                case "refresh":
                    ls_result = "pay_ver,pay_type,service_id,merchant_no,terminal_id,device_no,terminal_trace,terminal_time,pay_trace,pay_time,out_trade_no,key_sign";
                    ls_url = "/pay/open/query";
                    rq["service_id"] = "020";
                    break;
                case "close":
                case "cancel":
                    ls_result = "pay_ver,pay_type,service_id,merchant_no,terminal_id,device_no,terminal_trace,terminal_time,out_trade_no,pay_trace,pay_time,key_sign";
                    ls_url = "/pay/open/close";
                    rq["service_id"] = "041";
                    break;
                case "return":
                    ls_result = "pay_ver,pay_type,service_id,merchant_no,terminal_id,device_no,terminal_trace,terminal_time,refund_fee,out_trade_no,pay_trace,pay_time,attach,key_sign";
                    ls_url = "/pay/open/refund";
                    rq["service_id"] = "030";
                    break;
                case "return_query":
                    ls_result = "pay_ver,pay_type,service_id,merchant_no,terminal_id,device_no,terminal_trace,terminal_time,out_refund_no,pay_trace,pay_time,key_sign";
                    ls_url = "/pay/open/queryrefund";
                    rq["service_id"] = "031";
                    break;

            }
            // With sys_config set, its PartnerID, OpenID, LogPass, appid and SecretKey map to
            // merchant number, terminal id, terminal location, sub app id and the signing secret.
            xdic cfg = new xdic();
            if (sys_config == null)
            { cfg["merchant_no"] = merchant_no; cfg["terminal_id"] = terminal_id; cfg["terminal_location"] = terminal_location; cfg["sub_appid"] = sub_appid; ls_result1 = AppSecret; }
            else
            { cfg["merchant_no"] = sys_config["PartnerID"]; cfg["terminal_id"] = sys_config["OpenID"]; cfg["terminal_location"] = sys_config["LogPass"]; cfg["sub_appid"] = sys_config["appid"]; ls_result1 = sys_config.GetString("SecretKey"); }
            // Every possible field is filled for every call; fields not listed for the chosen
            // service, and all empty ones, are removed before signing.
            rq["pay_ver"] = "201";
            rq["pay_type"] = "000";
            rq["merchant_no"] = cfg["merchant_no"];
            rq["terminal_id"] = cfg["terminal_id"];
            rq["terminal_ip"] = "255.255.255.255";
            rq["terminal_location"] = cfg["terminal_location"];
            rq["device_no"] = "";
            rq["terminal_trace"] = ls_out_trade_noex;
            rq["terminal_time"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            rq["auth_no"] = js["ScanPayNo"];
            // Amounts are sent in cents, truncated by the int cast: a cur_pay of 12.345 becomes
            // 1234.
            rq["total_fee"] = (int)(js.GetDecimal("cur_pay") * 100);
            rq["sub_appid"] = cfg["sub_appid"];
            rq["order_body"] = "";
            rq["attach"] = "";
            rq["goods_detail"] = "";
            rq["goods_tag"] = "";
            rq["custom_store_id"] = "";
            rq["official_store_id"] = "";
            rq["food_order_type"] = "";
            rq["coupon_no"] = "";
            rq["coupon_credential"] = "";
            rq["sence_no"] = "";
            rq["user_info"] = "";
            rq["key_sign"] = "";
            // A refund refers to the gateway trade by the ScanPayNo value; every other call uses
            // the local order number.
            rq["out_trade_no"] = ls_asynfunc == "return" ? js["ScanPayNo"] : ls_out_trade_noex;
            rq["pay_trace"] = g.xapi.nonce();
            rq["pay_time"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            rq["refund_fee"] = (int)(js.GetDecimal("cur_pay") * 100);


            //=================构造商品详情
            try
            {
                // Each sale item is rewritten in place to the gateway's goods fields. Price is the
                // unit price in cents, truncated: sum_sell 10 and amount 3 give 333. Any exception
                // while building the list is swallowed, leaving goods_detail empty so the filter
                // drops it.
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    object[] items = js["salesitems"] as object[];
                    foreach (xdic item in items)
                    {
                        item["goods_id"] = item["barcode"];
                        item["goods_name"] = item.GetString("name") == string.Empty ? "无名" : item.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                        item["price"] = Math.Truncate(item.GetDecimal("sum_sell") / item.GetDecimal("amount") * 100).ToString();
                        item["quantity"] = item.GetInt32("amount") == 0 ? "1" : item.GetInt32("amount").ToString();
                        item.Remove("barcode");
                        item.Remove("name");
                        item.Remove("amount");
                        item.Remove("sum_sell");
                        item.Remove("code");
                    }
                    rq["goods_detail"] = xjson.to_string(items);
                }
            }
            catch { }
            // Field names are compared in lower case. Keys are copied first because entries are
            // removed inside the loop.
            string[] sbparam = ls_result.ToLower().Split(new char[] { ',' });
            string[] sserr = rq.Keys.ToArray();
            foreach (string item in sserr)
            {
                if (!sbparam.Contains(item.ToLower())) rq.Remove(item);
                if (rq[item] == null || rq[item].ToString() == string.Empty) rq.Remove(item);
            }
            //============获取签名
            ls_sign = GenerateSign(rq, ls_result1);
            rq["key_sign"] = ls_sign;
          

            ls_url = url + ls_url;
            xdic d = null;
            try
            {
                // Each call writes a log file under ResultFiles in a folder per day, named by
                // order number plus tick count so repeated calls for one order do not overwrite
                // each other.
                ls_filepath = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_filepath)) Directory.CreateDirectory(ls_filepath);
                ls_filepath = ls_filepath + ls_out_trade_noex + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                ldt = DateTime.Now;
                ls_post = xjson.to_string(rq);
                ls_result = n_httpobject.GetWebMethodResult(ls_url, ls_method, null, ls_post, "", "application/json");
            }
            catch (Exception ex)
            {
                ls_result = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only a name-resolution failure during a pay request is turned into a result: a
                // DNSERROR reply is built and control jumps to the result mapping, where it falls
                // to the default FAIL branch. Any other exception is rethrown.
                if (ls_asynfunc == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    d = new xdic();
                    d["code"] = "DNS Error!";
                    d["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    d["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    return_head = new xdic();
                    return_head["result_code"] = "DNSERROR";
                    return_head["result_message"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    goto continue1;
                }
                throw ex;
            }
            finally
            {
                try
                {
                    // Runs in finally, so the log records the URL, the input, the start time, the
                    // posted body and either the reply or the exception text; write failures are
                    // ignored.
                    File.WriteAllText(ls_filepath, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + "Start:" + ldt.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ls_post + "\r\n\r\n" + ls_result + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch { }
            }
            js.SetItem("SaleMoney", ls_sale_money);

            // Replies under 10 characters are treated as missing and raise a warning instead of a
            // result.
            if (ls_result == null || ls_result.Length < 10)
                throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

            return_head = xjson.to_object(ls_result) as xdic;
            d = new xdic();
            continue1:
            d["Status"] = "01";
            ls_Message = return_head.GetString("result_code").ToUpper();
            // For a query, return_code "02" overrides the result code and takes the failure
            // branch.
            if (ls_asynfunc == "query" && return_head.GetString("return_code") == "02")
                ls_Message = "02";
            switch (ls_Message)
            {
                // A revoke error counts as success only when js already carries a pay_time longer
                // than 6 characters; otherwise it is handled as a pending payment.
                case "REVOKED_ERROR":
                    if (js.GetString("pay_time").Length > 6)
                    {
                        ls_Message = "OK";
                        d["code"] = "SUCCESS";
                        d["Status"] = "00";
                        d["order_status"] = "SUCCESS";
                        d["trade_status"] = "TRADE_SUCCESS";
                        goto opexit;
                    }
                    else
                        goto case "03";
                case "03":
                    ls_Message = "WAIT";
                    if (ls_asynfunc =="query")
                    {
                        ls_busdate = js.GetItem("busdate");
                        if (base_function.IsDateTime(ls_busdate))
                        {
                            // A query still pending 3 minutes after busdate is reported as failed
                            // and closed; a missing or unparsable busdate keeps it pending.
                            if (DateTime.Now >=DateTime.Parse(ls_busdate).AddMinutes(3))
                            {
                                return_head["result_message"] = "订单支付超时失败！";
                                ls_Message = "FAIL";
                                d["code"] = "FAIL";
                                d["order_status"] = "FAIL";
                                d["trade_status"] = "TRADE_CLOSED";
                                goto opexit;
                            }
                        }
                    }
                    
                    return_head["result_message"] = "正在等待用户输入密码！";
                    d["code"] = "WAIT_BUYER_PAY";
                    d["order_status"] = "TRADE_SUCCESS";
                    d["trade_status"] = "WAIT_BUYER_PAY";
                    // A pending reply delays the return by 1.2 seconds.
                    Thread.Sleep(1200);
                    break;
                case "01":
                    //成功
                    ls_Message = "OK";
                    d["code"] = "SUCCESS";
                    d["Status"] = "00";
                    d["order_status"] = "SUCCESS";
                    d["trade_status"] = "TRADE_SUCCESS";
                    d["total_amount"] = ls_sale_money;
                    d["SaleMoney"] = ls_sale_money;
                    break;
                case "02":
                case "99":
                    //失败
                    ls_Message = "FAIL";
                    d["code"] = "FAIL";
                    // A failed pay request reports ORDER_FAIL as order status; failed queries,
                    // closes and refunds report FAIL.
                    d["order_status"] = ls_asynfunc == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    d["trade_status"] = "TRADE_CLOSED";
                    // The gateway's return_msg is shown with quotes, backslashes and apostrophes
                    // removed, or a fixed text when it is empty.
                    return_head["result_message"] = return_head.GetString("return_msg") == string.Empty ? "订单已撤销" : return_head.GetString("return_msg").Replace("\"", "").Replace("\\", "").Replace("'", "");
                    break;
                case "NOTFOUND":
                    ls_Message = "ORDER_FAIL";
                    d["code"] = "ORDER_FAIL";
                    d["order_status"] = "ORDER_FAIL";
                    d["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    ls_Message = "FAIL";
                    d["code"] = "FAIL";
                    d["order_status"] = ls_asynfunc == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    d["trade_status"] = "ORDER_FAIL";
                    break;
            }

            opexit:
            d["retcode"] = ls_Message;
            ls_value = return_head.GetString("result_message");
            d["Message"] = ls_value;
            d["sub_msg"] = ls_value;
            d["PayMent"] = ls_PayMent;
            if (ls_asynfunc == "cancel")
            {
                if (ls_Message == "OK")
                {
                    d["Status"] = "09";
                    d["Message"] = "订单已取消!";
                }
            }
            return d;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            // Keeps return_query when the caller asked for it; any other Func becomes a plain
            // payment query.
            js.SetItem("PayType", "query");
            js["Func"] = (js.GetString("Func") == "return_query" ? "return_query" : "query");
            // The order number is always taken from billid, so the query targets the same terminal
            // trace used when paying.
            js.SetItem("order_sn", js.GetItem("billid"));
            object ret = OnlinePay(js);
            return ret;
        }

        public override object OnlinePayCancel(xdic js)
        {
            // Cancel goes through the close endpoint and, on success, gets Status "09".
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object ret = OnlinePay(js);
            return ret;
        }

        /// <summary>
        /// Error text is "FAIL" on one line, then "Status:01,Message:" followed by the exception
        /// message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ret = string.Empty;
            ret = "FAIL\n";
            ret += "Status:01,Message:" + ex.Message;
            return ret;
        }

        public override string ExecFunction(object ls_input)
        {
            // Forwards to the inherited DllExecuteOnlinePay.
            return this.DllExecuteOnlinePay(ls_input);
        }

        

    }
}
