/*
 * Implements an online-payment channel that talks to a device-pay HTTP gateway. OnlinePay fills in
 * defaults on the caller's xdic (amount, order number, payment label). It then builds a request
 * for the operation named by Func or PayType, signs it with MD5 and posts it as JSON. The reply is
 * written to a per-day text file, and its return_code or result_code is mapped onto a result xdic
 * with Status, retcode, order_status, trade_status and message entries. GetOnlinePayResult and
 * OnlinePayCancel only rewrite PayType, Func and order_sn on the caller's xdic and rerun
 * OnlinePay, so every call changes the dictionary passed in.
 */
namespace Jalmevik.OnlinePay
{
    #region Using Directives

    using global::Jalmevik.Forest;
    using g;
    using System;
    using System.IO;
    using System.Text;
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    #endregion

    public class n_onlinepay_jdf : n_onlinepay
    {
        /// <summary>
        /// Filled from sys_config at the start of each OnlinePay call when sys_config is set: AppID
        /// becomes store_id, openid becomes merchant_id and SecretKey becomes key.
        /// </summary>
        internal string store_id { get; set; }
        internal string merchant_id { get; set; }
        /// <summary>
        /// Nothing in this class assigns device_id, so the request carries whatever value the
        /// caller set.
        /// </summary>
        internal string device_id { get; set; }
        internal string key { get; set; }

        /// <summary>
        /// Goods name sent as both shop_name and shop_desc; when null or empty, the WeiXin subject
        /// option is used, then a fixed default text.
        /// </summary>
        public string Subject { get; set; }
        public n_onlinepay_jdf()
        {
        }
        /// <summary>
        /// Single entry point for every operation; ls_code decides the field list and API path,
        /// while the request, signing, logging and status mapping are shared.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_config = string.Empty, ls_subject = string.Empty, ls_order_sn = string.Empty;
            string ls_total_fee = string.Empty, ls_out_trade_no = string.Empty, ls_code, ls_method = "POST";
            string ls_api = string.Empty, ls_req, rs_data = string.Empty, ls_status, ls_fields = string.Empty;
            string is_sign = string.Empty, ls_cur_pay = string.Empty, ls_res_msg = string.Empty, ls_url = string.Empty;
            string ls_pay_money = string.Empty;
            string ls_transaction_id = string.Empty;
            string ls_payment = js.GetItem("payment");
            string ls_pay_time = string.Empty, ls_attach = string.Empty, ls_out_refund_no = string.Empty;
            xdic lds_req = new xdic() { }, lds_req_attach = new xdic() { };
            xdic lds_res = null;
            string ScanPayNo = string.Empty, ls_FileName = string.Empty;
            var ld_FileTime = DateTime.Now;
            ls_subject = this.Subject == null ? string.Empty : this.Subject;
            if (ls_subject == string.Empty     &&  this.Options != null)    ls_subject=this.Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            if (this.sys_config != null)
            {
                this.store_id = this.sys_config.GetItem("AppID");
                this.merchant_id = this.sys_config.GetItem("openid");
                this.key = this.sys_config.GetItem("SecretKey");
            }
            // ls_pay_money starts empty, so this always takes sum_pay; it is written back to
            // SaleMoney after a normal reply.
            if (ls_pay_money == string.Empty || !ls_pay_money.IsNumber()) ls_pay_money = js.GetItem("sum_pay");

            ls_order_sn = js.GetItem("order_sn");
            // The 20-character limit is checked on order_sn as given, before the billid fallback
            // below.
            if (ls_order_sn.Length > 20) throw new Exception("订单号长度超长!");

            if (ls_order_sn == string.Empty)
            {
                ls_order_sn = js.GetItem("billid");
                js["order_sn"] = ls_order_sn;
            }
            ls_code = js.GetItem("Func");
            if (ls_code == string.Empty) ls_code = js.GetItem("PayType");
            // cur_pay takes the first non-empty value of total_fee, SaleMoney, pay_total and
            // Total, in that order.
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
            // Order numbers shorter than 10 characters are replaced by a 20-character one: with an
            // 18-digit tick count, Substring takes the first 2 characters of the timestamp (the
            // century digits of the year) and puts them before the ticks.
            if (ls_order_sn.Length < 10)
            {
                ls_order_sn = DateTime.Now.Ticks.ToString();
                ls_out_refund_no = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_order_sn.Length);
                ls_order_sn = ls_out_refund_no + ls_order_sn;
                js.SetItem("order_sn", ls_order_sn);
            }
            string ls_organ = js.GetItem("organ");
            // organ falls back to the Main/Organ option, then to "0000".
            if (ls_organ == string.Empty && Options != null)
            {
                js.SetItem("organ", Options.GetString("Main", "Organ"));
            }
            if (js.GetItem("organ") == string.Empty) js.SetItem("organ", "0000");
            ScanPayNo = js.GetItem("ScanPayNo");
            // The first two characters of the scanned code choose the payment label returned as
            // PayMent; a code shorter than two characters makes Substring throw, and unmatched
            // prefixes keep the payment value from js.
            if (ScanPayNo != string.Empty)
            {
                switch (ScanPayNo.Substring(0, 2))
                {
                    case @"28":
                        ls_payment = @"支付宝";
                        break;
                    case @"10":
                    case @"11":
                    case @"12":
                    case @"13":
                    case @"14":
                    case @"15":
                        ls_payment = @"微信";
                        break;
                    case @"51":
                        ls_payment = @"翼支付";
                        break;
                    case @"62":
                        ls_payment = @"银联云闪付";
                        break;
                    case @"01":
                        ls_payment = @"数币";
                        break;
                    case @"xx":
                        ls_payment = @"百度";
                        break;
                    default:
                        break;
                }
            }

            // Each code sets the comma list of fields allowed into the signed request and the API
            // path; close and cancel share one endpoint, as do query and refresh. Any other code
            // leaves both empty, which strips every non-empty field below.
            switch (ls_code)
            {
                case "createandpay":
                    string ScanPay = js.GetItem("cur_pay");
                    // Payment requires a numeric, positive amount; the amount is then also copied
                    // into Total.
                    if (ScanPay == string.Empty || !(ScanPay).IsNumber())
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    double ld_pay = Double.Parse(ScanPay);
                    if (ld_pay <= 0) throw new Exception("收银金额错误！");
                    ls_cur_pay = js.GetItem("cur_pay");
                    if (ls_cur_pay.IsNumber()) js["Total"] = ls_cur_pay;
                    ls_fields = ",store_id,merchant_id,other_no,code,total_amount,shop_price,device_id,device_type,shop_name,shop_desc,remark,";
                    ls_api = "/api/devicepay/scan_pay";
                    break;
                case "close":
                    ls_fields = "store_id,config_id,out_trade_no,device_id,device_type,sign";
                    ls_api = "/api/devicepay/order_pay_cancel";
                    break;
                case "cancel":
                    ls_fields = "store_id,config_id,out_trade_no,device_id,device_type,sign";
                    ls_api = "/api/devicepay/order_pay_cancel";
                    break;
                case "return":
                    ls_fields = "store_id,merchant_id,out_trade_no,refund_no,refund_amount,device_id,device_type,sign";
                    ls_api = "/api/devicepay/refund";
                    break;
                case "query":
                case "refresh":
                    ls_fields = "store_id,merchant_id,other_no,out_trade_no,device_id,device_type,sign";
                    ls_api = "/api/devicepay/order_query";
                    break;
                default:
                    break;
            }
            // Every candidate field is set whatever the operation; the loop below removes the keys
            // not named in ls_fields, so one block serves all codes.
            lds_req["store_id"] = this.store_id;
            lds_req["merchant_id"] = this.merchant_id;
            lds_req["other_no"] = ls_order_sn;
            lds_req["code"] = js["ScanPayNo"];
            lds_req["total_amount"] = js["cur_pay"];
            lds_req["shop_price"] = js["cur_pay"];
            lds_req["device_id"] = this.device_id;
            lds_req["device_type"] = "face_f4";
            lds_req["shop_name"] = ls_subject;
            lds_req["shop_desc"] = ls_subject;
            lds_req["remark"] = "";
            lds_req["out_trade_no"] = ls_order_sn;
            //sign
            var ls_keys = lds_req.OrderBy(s => s.Key);
            ls_req = string.Empty; is_sign = string.Empty;
            foreach (var key in ls_keys)
            {
                // Null or empty values are skipped before the filter, so they are neither signed
                // nor removed; remark therefore stays in the JSON body unsigned.
                if (key.Value == null) continue;
                if ((key.Value).ToString() == string.Empty) continue;
                // Both the list and the key are wrapped in commas so only whole names match; for
                // example ",merchant_id," is not found in the cancel list and merchant_id is
                // dropped.
                if (("," + ls_fields + ",").IndexOf("," + key.Key.ToLower() + ",") < 0) lds_req.Remove(key.Key);
                else
                {
                    switch (key.Key)
                    {
                        case "biz_content":
                            // A biz_content entry would be signed as the JSON of lds_req_attach
                            // rather than its own value.
                            ls_req += key.Key + "=" + xjson.to_string(lds_req_attach) + "&"; break;
                        default:
                            ls_req += key.Key + "=" + key.Value.ToString() + "&"; break;
                    }
                }
            }
            if (ls_req.EndsWith("&")) ls_req = ls_req.Substring(0, ls_req.Length - 1);
            // For example, with device_id D1 the cancel string is
            // "device_id=D1&device_type=face_f4&out_trade_no=N&store_id=S", and GenerateSign
            // hashes it with "&key=" and the secret appended; sign is added only after hashing, so
            // it never signs itself.
            is_sign = GenerateSign(ls_req, this.key);
            lds_req["sign"] = is_sign;
            ls_req = xjson.to_string(lds_req);
            ls_api = "https://pay.gateway.example/" + ls_api;
            xdic lds_ret = null;

            try
            {
                // The request log goes to a per-day folder under the application path, named by
                // order number and current ticks so repeated calls on one order do not overwrite
                // each other.
                ls_FileName = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!Directory.Exists(ls_FileName)) Directory.CreateDirectory(ls_FileName);
                ls_FileName = ls_FileName + ls_order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                ls_res_msg = n_httpobject.GetWebMethodResult(ls_api, ls_method, null, ls_req, null, "application/json", 2);
                // A reply shorter than 10 characters counts as a failed fetch; that exception
                // reaches the catch below and is rethrown.
                if (ls_res_msg == null || ls_res_msg.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                lds_res =xjson.to_object(ls_res_msg) as g.xdic;
                // Re-serializing means the log stores the parsed reply rather than the raw text.
                ls_res_msg=xjson.to_string(lds_res);
            }
            catch (Exception ex)
            {
                ls_res_msg = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only for payment creation, a host-name resolution failure (message text in
                // either language) becomes a synthetic reply with result_code DNSERROR, so it is
                // reported as a failed order instead of an exception.
                if ((ls_code == "createandpay") && ((ex.Message.StartsWith("未能解析此远程名称")) || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    lds_ret = new xdic();
                    lds_ret["code"] = "DNS Error!";
                    lds_ret["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    lds_ret["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    lds_res = new xdic();
                    lds_res["result_code"] = "DNSERROR";
                    lds_res["result_message"] = lds_ret["sub_msg"];
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                try
                {
                    // The log holds the URL, the input dictionary, the request body and the reply
                    // or error text; any write failure is ignored so logging cannot change the
                    // payment result.
                    File.WriteAllText(ls_FileName, ls_api + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + ls_req + "\r\n\r\n" + ls_res_msg, Encoding.Default);
                }
                catch 
                {
                }
            }
            // lds_ret is still null only on the normal path; the DNS path built its own.
            if (lds_ret == null)
            {
                js.SetItem("SaleMoney", ls_pay_money);
                lds_ret = new xdic() { };
            }
            // Status defaults to "01" and becomes "00" only in the success branches (or "09" for a
            // successful cancel).
            lds_ret["Status"] = "01";
            // A return_code of FALL decides the outcome directly; any other value defers to
            // result_code, which is how the DNSERROR reply, lacking return_code, reaches its case.
            ls_status = lds_res.GetString("return_code").ToUpper();
            switch(ls_status)
            {
                case    "FALL":
                    break;
                default:
                    ls_status = lds_res.GetString("result_code");
                    break;
            }
            switch (ls_status)
            {
                case "REVOKED_ERROR":
                    // A revoke error counts as success when js already holds a pay_time longer
                    // than 6 characters; otherwise it is handled as still waiting.
                    if (js.GetString("pay_time").Length > 6)
                    {
                        ls_status = "OK";
                        lds_ret["code"] = "SUCCESS";
                        lds_ret["Status"] = "00";
                        lds_ret["order_status"] = "SUCCESS";
                        lds_ret["trade_status"] = "TRADE_SUCCESS";


                    }
                    else goto case "USERPAYING";
                    break;
                case "USERPAYING":
                case "REVOKING":
                    ls_status = "WAIT";
                    // Only query gives up on a waiting order: with busdate 10:00:00, a query at
                    // 10:03:00 or later returns FAIL with TRADE_CLOSED, while one at 10:02:59
                    // still returns WAIT. Status stays "01" in both.
                    if (ls_code == "query")
                    {
                        ls_out_trade_no = js.GetItem("busdate");
                        if (ls_out_trade_no.IsDateTime())
                        {
                            if (DateTime.Now >= DateTime.Parse(ls_out_trade_no).AddMinutes(3))
                            {
                                lds_res["result_message"] = "订单支付超时失败！";
                                ls_status = "FAIL";
                                lds_ret["code"] = "FAIL";

                                lds_ret["order_status"] = "FAIL";
                                lds_ret["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                    }
                    lds_res["result_message"] = "正在等待用户输入密码！";
                    lds_ret["code"] = "WAIT_BUYER_PAY";
                    lds_ret["order_status"] = "TRADE_SUCCESS";
                    lds_ret["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "SUCCESS":
                    ls_status = "OK";
                    lds_ret["code"] = "SUCCESS";
                    lds_ret["Status"] = "00";

                    
                    lds_ret["order_status"] = "SUCCESS";
                    lds_ret["trade_status"] = "TRADE_SUCCESS";
                    break;
                // All four codes end as FAIL with the fixed revoked message, DNSERROR included,
                // because result_message is overwritten before it is copied into Message and
                // sub_msg.
                case "FALL":
                case "CLOSED":
                case "REVOKED":
                case "DNSERROR":
                    ls_status = "FAIL";
                    lds_ret["code"] = "FAIL";
                    lds_ret["order_status"] = "FAIL";
                    // Payment creation reports ORDER_FAIL here, replacing the FAIL set just above;
                    // other operations keep FAIL.
                    lds_ret["order_status"] = ls_code == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    lds_ret["trade_status"] = "TRADE_CLOSED";
                    lds_res["result_message"] = "订单已撤销";
                    break;
                case "NOTFOUND":
                    ls_status = "ORDER_FAIL";
                    lds_ret["code"] = "ORDER_FAIL";
                    lds_ret["order_status"] = "ORDER_FAIL";
                    lds_ret["trade_status"] = "ORDER_FAIL";

                    break;
                default:
                    ls_status = "FAIL";
                    lds_ret["code"] = "FAIL";
                    lds_ret["order_status"] = "FAIL";
                    lds_ret["order_status"] = ls_code == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    lds_ret["trade_status"] = "ORDER_FAIL";
                    break;
            }
            lds_ret["retcode"] = ls_status;
            // Message and sub_msg both come from result_message after the branch above may have
            // replaced it.
            ls_res_msg = lds_res.GetString("result_message");
            lds_ret["Message"] = ls_res_msg;
            lds_ret["sub_msg"] = ls_res_msg;
            lds_ret["PayMent"] = ls_payment;
            // A successful cancel gets Status "09" and its own message instead of "00".
            if (ls_code == "cancel")
            {
                if (ls_status == "OK")
                {
                    lds_ret["Status"] = "09";
                    lds_ret["Message"] = "订单已取消!";
                }
            }
            return lds_ret;
        }

        /// <summary>
        /// 签名
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string ls_sign = string.Empty;
            ls_sign = g.xapi.md5(ls_str + "&key=" + as_apb_nonce);
            return ls_sign;
        }
       
        /// <summary>
        /// Forces a query on the caller's xdic, keeping Func as return_query only if it was already
        /// that, and uses billid as the order number, so the 20-character check applies to billid.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object lo_ret = OnlinePay(js);
            return lo_ret;
        }
        /// <summary>
        /// Same as the query path, but forces the cancel code, which also selects the cancel
        /// endpoint and the "09" status on success.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object lo_ret = OnlinePay(js);
            return lo_ret;
        }
        /// <summary>
        /// For example, an exception with message "timeout" yields
        /// "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_return = string.Empty;
            ls_return = "FAIL\n";
            ls_return += string.Format("Status:01,Message:{0}", ex.Message);
            return ls_return;
        }
        /// <summary>
        /// Passes the input unchanged to the inherited DllExecuteOnlinePay and returns its string.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return this.DllExecuteOnlinePay(ls_input);
        }
    }
}
