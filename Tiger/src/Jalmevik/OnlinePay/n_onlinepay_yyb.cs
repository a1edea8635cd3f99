/*
 * Sends pay, cancel and query requests to a payment HTTP service and turns its JSON replies into
 * the status fields the base payment class expects. OnlinePay does all the work: it fills defaults
 * into the request js (subject, amount, order number, organ), picks a form template and URL by the
 * Func or PayType value, fills the template from js, signs it with AppSecret, posts it and logs
 * the exchange to a dated file. Each reply ends up as retcode OK, WAIT or FAIL plus matching code,
 * order_status and trade_status fields. GetOnlinePayResult and OnlinePayCancel only set the method
 * and copy billid to order_sn before calling OnlinePay, so all three share one path; AppID must be
 * set before any call, or OnlinePay throws.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Data.Common;
using System.IO.Compression;
using System.Xml.Serialization;
using System.Net.Mail;
using Jalmevik.Forest;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Dynamic;
using g;
using Sybase.DataWindow;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_yyb : n_onlinepay
    {
        /// <summary>
        /// Sent as app_id in every request; an empty or null value stops OnlinePay before anything
        /// is posted.
        /// </summary>
        internal string AppID { get; set; }
        /// <summary>
        /// Used only as the signing key passed to GenerateSign, never sent itself.
        /// </summary>
        internal string AppSecret { get; set; }
        internal string Merno { get; set; }
        /// <summary>
        /// When set, overrides the configured or default subject that is sent as remark.
        /// </summary>
        public string Subject { get; set; }

        public n_onlinepay_yyb()
        {
            // The base class reads InterFaceType to identify this provider.
            InterFaceType = "优友宝";
        }

        public override object OnlinePay(g.xdic js)
        {
            string s_input = string.Empty;
            string s_result = string.Empty;
            string ls_err = string.Empty;
            string ls_outtradeno = string.Empty;
            string ls_tradeno = string.Empty;
            string ls_tradestatus = string.Empty;
            string ls_Endcode = string.Empty;
            string ls_method = "POST";
            string httpURI = string.Empty;
            string ls_subject = string.Empty;
            string ls_total_fee = string.Empty;
            string ls_paymentCode = string.Empty;
            string ls_out_request_no = string.Empty;
            string ls_mothod = string.Empty;
            string ls_AppID = string.Empty;
            string ls_resume = string.Empty;
            string ls_busdate = string.Empty;
            string ls_SaleMoney = string.Empty;
            double li_SaleMoney = 0;
            string ls_Name = string.Empty;
            string ls_CardNo = string.Empty;
            string ls_OrderNo = string.Empty;
            string ls_total_amount = string.Empty;
            string ls_organ = string.Empty;
            string ls_ScanPayNo = string.Empty;
            string ls_PaymentCode = js.GetItem("payment");
            string ls_log = string.Empty;
            string ls_LogPath = string.Empty;
            string ls_billid = string.Empty;
            string ls_busno = string.Empty;
            string ls_date = string.Empty;
            g.xdic o_result = null;
            int li_i = 0;
            string ls_key = string.Empty;
            string ls_value = string.Empty;
            g.xdic js_this = null;
            bool lb_dnserror = false;
            bool lb_fail = false;

            // Subject falls back from this property to the WeiXin/subject option and then to a
            // fixed default text, and the chosen value is written back into js.
            ls_subject = (Subject == null ? string.Empty : Subject);
            if (ls_subject == string.Empty) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            js.SetItem("subject", ls_subject);

            ls_SaleMoney = js.GetItem("SaleMoney");
            // A missing or non-numeric SaleMoney falls back to sum_pay; the value is later parsed
            // with decimal.Parse, so it must end up numeric for every method.
            if (ls_SaleMoney == string.Empty || !ls_SaleMoney.IsNumber()) ls_SaleMoney = js.GetItem("sum_pay");

            ls_out_request_no = js.GetItem("order_sn");
            // The limit is checked before the billid fallback, so only an explicit order_sn is
            // held to 20 characters.
            if (ls_out_request_no.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_out_request_no == string.Empty)
            {
                ls_out_request_no = js.GetItem("billid");
                js["order_sn"] = ls_out_request_no;
            }
            ls_mothod = js.GetItem("Func");
            if (ls_mothod == string.Empty) ls_mothod = js.GetItem("PayType");

            // Short numbers are replaced by a 20-character one: with an 18-digit tick count, 20 -
            // 18 = 2 leading characters of the yyyyMMddHHmmssfff timestamp are prefixed, giving 2
            // + 18 = 20.
            if (ls_out_request_no.Length < 10)
            {
                ls_out_request_no = DateTime.Now.Ticks.ToString();
                ls_tradestatus = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_request_no.Length);
                ls_out_request_no = ls_tradestatus + ls_out_request_no;
                js.SetItem("order_sn", ls_out_request_no);
            }

            ls_organ = js.GetItem("organ");
            if (ls_organ == string.Empty)
            {
                ls_organ = Options.GetString("Main", "Organ");
                js.SetItem("organ", ls_organ);
            }
            // ls_organ itself stays empty here; only js gets the "0000" fallback, and store_id
            // below reads js.
            if (ls_organ == string.Empty) js.SetItem("organ", "0000");

            ls_ScanPayNo = js.GetItem("ScanPayNo");
            if (ls_ScanPayNo != string.Empty)
            {
                // Only the first two characters of the scan code are compared; a "20" prefix
                // replaces the payment code reported back in PayMent.
                switch (ls_ScanPayNo.Substring(0, 2))
                {
                    case "20":
                        ls_PaymentCode = "邮政支付";
                        break;
                }
            }

            if (AppID == null || AppID == string.Empty) throw new ServerWarningException("未能获取AppID，不能完成支付！");

            // The method selects both the form template and the endpoint; only createandpay checks
            // that the amount is numeric and greater than zero.
            switch (ls_mothod)
            {
                case "createandpay":
                    ls_ScanPayNo = ls_SaleMoney;
                    if (ls_ScanPayNo == string.Empty || !ls_ScanPayNo.IsNumber()) throw new Exception("微支付不允许空刷！");
                    li_SaleMoney = double.Parse(ls_ScanPayNo);
                    if (li_SaleMoney <= 0) throw new Exception("收银金额错误！");

                    s_input = "app_id={app_id}&merno={merno}&out_order_no={out_order_no}&auth_code={auth_code}&trandt={trandt}&txamt={txamt}&third_type={third_type}&discount_amt={discount_amt}&undiscount_amt={undiscount_amt}&remark={remark}&callback={callback}&operator_id={operator_id}&store_id={store_id}&terminal_id={terminal_id}&extend_params={extend_params}";
                    httpURI = "https://www.uutianfu.com/thirdpay/pay/order";
                    break;
                case "cancel":
                    s_input = "out_order_no={out_order_no}&prd_ord_no={prd_ord_no}&app_id={app_id}";
                    httpURI = "https://www.uutianfu.com/thirdpay/pay/cancelOrder";
                    break;
                case "query":
                    s_input = "out_order_no={out_order_no}&prd_ord_no={prd_ord_no}&app_id={app_id}";
                    httpURI = "https://www.uutianfu.com/thirdpay/pay/query";
                    break;
                case "return_query":
                    throw new Exception("暂不支持的操作!");
            }
            // These fields are set for every method, but only the keys named in the chosen
            // template are read during substitution.
            js["app_id"] = AppID;
            js["merno"] = Merno;
            js["out_order_no"] = js["order_sn"];
            js["auth_code"] = js["ScanPayNo"];
            js["trandt"] = DateTime.Now.ToString("yyyyMMdd");
            // Scaled by 100 with decimal arithmetic, so "12.34" becomes 1234.00.
            js["txamt"] = decimal.Parse(ls_SaleMoney) * 100;
            js["third_type"] = "09";
            js["remark"] = ls_subject;
            js["callback"] = "";
            js["operator_id"] = js["receid"];
            js["store_id"] = js["organ"];
            js["terminal_id"] = js.GetItem("posid").ToLower();
            js["extend_params"] = "";

            // Two copies of the template are filled: s_input with raw values for signing,
            // ls_urlcode with URL-encoded values for the request body.
            string ls_urlcode = s_input;
            string[] ls_array = s_input.Split('&');
            foreach (string ls_item in ls_array)
            {
                // Each template item must contain "=", since Substring uses its index directly;
                // for "app_id={app_id}" the placeholder key is app_id and its value comes from js.
                li_i = ls_item.IndexOf("=");
                ls_key = ls_item.Substring(0, li_i);
                ls_value = ls_item.Substring(li_i + 1);
                if (ls_value.StartsWith("{") && ls_value.EndsWith("}"))
                {
                    ls_key = ls_value.Replace("{", "").Replace("}", "");
                    ls_value = Jalmevik.Forest.ForestJson.GetItem(js, ls_key);
                    s_input = s_input.Replace("{" + ls_key + "}", ls_value);
                    ls_urlcode = ls_urlcode.Replace("{" + ls_key + "}", Jalmevik.Forest.n_httpobject.urlencode(ls_value));
                }
            }

            // The raw form is reordered by QueryStringSort with the WithOutNullItem option and
            // lowercased before signing, so the signature covers that form rather than the encoded
            // body.
            s_input = s_input.QueryStringSort("WithOutNullItem").ToLower();

            s_result = GenerateSign(s_input, AppSecret, "", "");
            ls_urlcode = ls_urlcode + "&sign=" + s_result;
            o_result = null;
            try
            {
                // The reply text is reused in ls_tradestatus until it is parsed further down.
                ls_tradestatus = n_httpobject.GetWebMethodResult(httpURI, ls_method, null, ls_urlcode);

                ls_busno = Jalmevik.NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                // The request and reply are written to ResultFiles\yyyy-MM-dd\<order>_<ticks>.txt;
                // any failure while logging is swallowed so it cannot affect the payment result.
                try
                {
                    if (!Directory.Exists(ls_busno)) Directory.CreateDirectory(ls_busno);
                    ls_busno += ls_out_request_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    File.WriteAllText(ls_busno, "优友宝\r\n\r\n" + js.to_string() + "\r\n\r\n" + ls_urlcode + "\r\n\r\n" + ls_tradestatus, Encoding.Default);
                }
                catch { }

            }
            catch (Exception ex)
            {
                // Only a name-resolution failure during createandpay is absorbed: a reply with
                // code "DNS Error!" is built, and because it is not "200" it is mapped to WAIT
                // below. Every other exception is rethrown.
                if (ls_mothod == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    lb_dnserror = true;
                    js_this = new g.xdic();
                    js_this["code"] = "DNS Error!";
                    js_this["err_msg"] = ex.Message.Replace("'", "");
                }
                else throw ex;
            }

            if (!lb_dnserror)
            {
                js.SetItem("SaleMoney", ls_SaleMoney);
                // A reply shorter than 10 characters is treated as missing and raised as a
                // ServerWarningException.
                if (ls_tradestatus == null || ls_tradestatus.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                ls_tradestatus = ls_tradestatus.Replace("\r\n", "");
                js_this = g.xjson.to_object(ls_tradestatus) as g.xdic;
            }

            ls_date = Jalmevik.Forest.ForestJson.GetItem(js_this, "code");
            // On code "200" the data object is the result; any other code keeps the whole reply
            // and forces ord_status "00", which the switch maps to WAIT.
            if (ls_date != "200")
            {
                o_result = js_this;
                if (o_result != null) o_result["ord_status"] = "00";
            }
            else
            {
                o_result = js_this["data"] as g.xdic;
            }
            // A "200" reply without data, or an unparsable reply, also becomes an empty result
            // with ord_status "00".
            if (o_result == null)
            {
                o_result = new g.xdic();
                o_result["ord_status"] = "00";
            }

            // Upper-casing lets "success" match the SUCCESS case; statuses not listed fall to
            // default and fail.
            ls_tradestatus = o_result.GetString("ord_status").ToUpper();
            switch (ls_tradestatus)
            {
                case "201":
                case "00":
                case "03":
                case "":
                    ls_tradestatus = "WAIT";
                    if (ls_mothod == "query")
                    {
                        s_input = js.GetItem("busdate");
                        if (s_input.IsDateTime())
                        {
                            // A query whose busdate is at least 3 minutes old fails instead of
                            // waiting: busdate 10:00:00 queried at 10:03:00 takes this branch, and
                            // break leaves the switch before the WAIT fields are set.
                            if (DateTime.Now >= DateTime.Parse(s_input).AddMinutes(3))
                            {
                                o_result["msg"] = "订单支付超时失败！";
                                lb_fail = true;
                                break;
                            }
                        }
                    }
                    o_result["code"] = "WAIT_BUYER_PAY";
                    o_result["order_status"] = "TRADE_SUCCESS";
                    o_result["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "200":
                case "01":
                case "SUCCESS":
                    ls_tradestatus = "OK";
                    o_result["code"] = "SUCCESS";
                    o_result["Status"] = "00";
                    o_result["order_status"] = "SUCCESS";
                    o_result["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:
                    lb_fail = true;
                    break;
            }
            // Failure overwrites the status fields set above; createandpay reports ORDER_FAIL as
            // order_status, other methods FAIL.
            if (lb_fail)
            {
                ls_tradestatus = "FAIL";
                o_result["code"] = "FAIL";
                o_result["order_status"] = "FAIL";
                o_result["order_status"] = ls_mothod == "createandpay" ? "ORDER_FAIL" : "FAIL";
                o_result["trade_status"] = "ORDER_FAIL";
                o_result["msg"] = "支付失败!";
            }
            // Message and sub_msg both copy msg, which is empty unless the reply or the failure
            // branch supplied one.
            ls_date = o_result.GetString("msg");
            o_result["retcode"] = ls_tradestatus;
            o_result["Message"] = ls_date;
            o_result["sub_msg"] = ls_date;
            o_result["PayMent"] = ls_PaymentCode;
            o_result["total_amount"] = ls_SaleMoney;
            if (ls_mothod == "cancel")
            {
                // A successful cancel is reported with Status "09" and a cancellation message
                // instead of the success fields.
                if (ls_tradestatus == "OK")
                {
                    o_result["Status"] = "09";
                    o_result["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_tradestatus == "OK") o_result["SaleMoney"] = ls_SaleMoney;
            }
            return o_result;
        }

        /// <summary>
        /// Reuses OnlinePay as a query; Func keeps "return_query" when asked for, which OnlinePay
        /// rejects with an exception.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";

            // billid replaces any order_sn so the query targets the stored order number.
            js.SetItem("order_sn", js.GetItem("billid"));
            object ls_JSON = this.OnlinePay(js);
            return ls_JSON;
        }

        /// <summary>
        /// Reuses OnlinePay as a cancel of the order given by billid.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");

            js.SetItem("order_sn", js.GetItem("billid"));
            object ls_JSON = this.OnlinePay(js);
            return ls_JSON;
        }

        /// <summary>
        /// For a message "timeout" this returns "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_Message = string.Empty;
            ls_Message = "FAIL\n";
            ls_Message += "Status:" + "01" + ",Message:" + ex.Message;
            return ls_Message;
        }

        /// <summary>
        /// Passes the raw input to the inherited DllExecuteOnlinePay and returns its string
        /// unchanged.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }

}
