/*
 * Builds, signs and sends one JSON payment request per call for scan-code payments, covering the
 * createandpay, cancel/close, return and query/refresh functions. OnlinePay first normalizes the
 * input dictionary in place (subject, nonce, order number, amount, organ). It then picks a payType
 * from the scan code's first two digits, drops empty fields, signs what remains with GenerateSign
 * and POSTs it. Each attempt is logged to a per-day file whether or not it succeeds, and the
 * response's respCode becomes the Status, code and trade_status fields. GetOnlinePayResult and
 * OnlinePayCancel only preset the function and order number, then delegate to OnlinePay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Text;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_torrero : n_onlinepay
    {
        /// <summary>
        /// Merchant id, terminal id, signing key and base URL, read only when sys_config is null;
        /// otherwise the same values come from sys_config.
        /// </summary>
        internal string mid { get; set; }
        internal string tid { get; set; }
        internal string AppSecret { get; set; }
        internal string url { get; set; }

        public n_onlinepay_torrero()
        {
            InterFaceType = "北京嘉利";
        }
        /// <summary>
        /// Mutates js as it goes (subject, nonce_str, order_sn, cur_pay, organ, SaleMoney), so
        /// callers see the normalized values afterwards. The return value is the parsed response
        /// with status fields added, or a synthetic dictionary after a DNS failure during
        /// createandpay.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            xdic result = null;
            string ls_key = string.Empty;
            string ls_message;
            string ls_api_url;
            string order_sn;
            string ls_prefix;
            string ls_cur_pay;
            string ls_sign;
            string ls_request = string.Empty;
            string ls_response = string.Empty;
            string ls_retcode;
            double ld_cur_pay;
            string cash_payment;
            var ls_logfile = string.Empty;
            // Starting payment label; a recognized scan-code prefix below replaces it, and it ends
            // up in the result's PayMent.
            string ls_payment = ForestJson.GetItem(js, "payment");
            string ls_subject = string.Empty;
            xdic rqs = new xdic();
            xdic param = new xdic();
            xdic data = new xdic();
            DateTime st = DateTime.Now;
            // ls_subject is always empty at this point, so the subject comes from the
            // WeiXin/subject option and, failing that, a fixed default.
            if (ls_subject == string.Empty && Options != null)
                ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty)
                ls_subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", ls_subject);
            ForestJson.SetItem(js, "nonce_str",
            (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            // SaleMoney is saved here and written back to js once a response is parsed; a missing
            // or non-numeric SaleMoney falls back to sum_pay.
            cash_payment = ForestJson.GetItem(js, "SaleMoney");
            if (cash_payment == string.Empty || !base_function.IsNumber(cash_payment))
                cash_payment = ForestJson.GetItem(js, "sum_pay");
            order_sn = ForestJson.GetItem(js, "order_sn");
            // Order numbers over 20 characters are rejected. An empty one is replaced by billid,
            // and one shorter than 10 characters is replaced further down by a generated
            // 20-character number.
            if (order_sn.Length > 20)
                throw new Exception("订单号长度超长!");
            if (order_sn == string.Empty)
            {
                order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = order_sn;
            }
            string ls_func = ForestJson.GetItem(js, "Func");
            if (ls_func == string.Empty)
                ls_func = ForestJson.GetItem(js, "PayType");
            // When cur_pay is absent, it takes the first non-empty value among total_fee,
            // SaleMoney, pay_total and Total.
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
            // The generated number is the current ticks prefixed with enough leading characters of
            // a yyyyMMddHHmmssfff timestamp to reach 20; with an 18-digit tick count, Substring(0,
            // 2) takes the first two digits of the year.
            if (order_sn.Length < 10)
            {
                order_sn = DateTime.Now.Ticks.ToString();
                ls_prefix = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn.Length);
                order_sn = ls_prefix + order_sn;
                ForestJson.SetItem(js, "order_sn", order_sn);
            }
            var ls_organ = ForestJson.GetItem(js, "organ");
            if (ls_organ == string.Empty && Options != null)
            {

                ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ"));
            }
            if (ls_organ == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");
            // The first two characters of ScanPayNo choose the wallet: 28 maps to ZFBA, 10 to 15
            // to WEIX, 62 to UPAY and 01 to DCEP. Any other prefix leaves payType unset, so the
            // request carries none.
            var ls_payno = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_payno != string.Empty)
            {
                switch (ls_payno.Substring(0, 2))
                {
                    case "28":
                        ls_payment = "支付宝";
                        rqs["payType"] = "ZFBA";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_payment = "微信";
                        rqs["payType"] = "WEIX";
                        break;
                    case "62":
                        ls_payment = "银联云闪付";
                        rqs["payType"] = "UPAY";
                        break;
                    case "01":
                        ls_payment = "数币";
                        rqs["payType"] = "DCEP";
                        break;
                    case "xx":
                        ls_payment = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }
            // Maps the function to tranType: createandpay is C and needs a numeric cur_pay above
            // zero, cancel and close are D, return is R, and query and refresh are G. Any other
            // value sends no tranType.
            switch (ls_func)
            {
                case "createandpay":
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (ls_cur_pay == string.Empty ||
                        !base_function.IsNumber(ls_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    else
                    {
                        ld_cur_pay = double.Parse(ls_cur_pay);
                        if (ld_cur_pay <= 0)
                            throw new Exception("收银金额错误！");
                        rqs["tranType"] = "C";
                    }
                    break;
                case "cancel":
                case "close":
                    rqs["tranType"] = "D";
                    break;
                case "return":
                    rqs["tranType"] = "R";
                    break;
                case "query":
                case "refresh":
                    rqs["tranType"] = "G";
                    break;
                default:
                    break;
            }
            // Credentials and endpoint come from the instance properties when no sys_config is
            // set, otherwise from its PartnerID, agentID, SecretKey and Parm entries; both paths
            // append the same pay path.
            if (sys_config == null)
            {
                data["mid"] = mid;
                data["tid"] = tid;
                ls_key = AppSecret;
                ls_api_url = url + "/comlink-interface-boc/comlink/pay";
            }
            else
            {
                data["mid"] = sys_config.GetString("PartnerID");
                data["tid"] = sys_config.GetString("agentID");
                ls_key = sys_config.GetString("SecretKey");
                ls_api_url = sys_config.GetString("Parm") + "/comlink-interface-boc/comlink/pay";
            }
            ls_cur_pay = js.GetString("cur_pay");
            data["posNo"] = js["posid"];
            rqs["posNo"] = data["posNo"];
            // Amount in cents, truncated toward zero by the int cast: a cur_pay of 12.345 becomes
            // 1234.
            rqs["txnAmt"] = ((int)(js.GetDecimal("cur_pay") * 100)).ToString();
            rqs["sysTrace"] = "";
            rqs["orgSysTrace"] = "";
            rqs["orgTxnTime"] = "";
            rqs["scanCode"] = js["ScanPayNo"];
            rqs["tradeNo"] = "";
            rqs["retUrl"] = "";
            rqs["mid"] = data["mid"];
            rqs["merName"] = "";
            rqs["tid"] = data["tid"];
            rqs["merTradeNo"] = order_sn;
            rqs["discountAmt"] = "0";
            // 去掉空参数
            List<string> arr = rqs.Keys.ToList();
            foreach (var str in arr)
            {
                if (rqs[str] == null || rqs.GetString(str) == string.Empty)
                    rqs.Remove(str);
            }
            // The signature covers the same rqs dictionary that is serialized as the body below,
            // so rqs must not change between signing and sending. The sign travels in param, not
            // in the body.
            ls_sign = GenerateSign(rqs, ls_key);
            param["sign"] = ls_sign;
            try
            {
                try
                {
                    // The log path is a ResultFiles folder per day under the application folder,
                    // with one file per call named after order_sn and the current ticks.
                    ls_logfile = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                    if (!Directory.Exists(ls_logfile))
                        Directory.CreateDirectory(ls_logfile);
                    ls_logfile = ls_logfile + order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    st = DateTime.Now;
                    ls_request = xjson.to_string(rqs);
                    ls_response = n_httpobject.GetWebMethodResult(ls_api_url, "POST", null, ls_request, param, "application/json");
                    // Tabs and line breaks are stripped from the response before it is parsed and
                    // logged.
                    ls_response = ls_response.Replace("\t", "").Replace("\r\n", "").Replace("\n", "");
                }
                catch (Exception ex)
                {
                    // Only a name-resolution failure during createandpay becomes a result. It has
                    // no respCode, so it ends as ORDER_FAIL below, while the FFFFFF marker goes
                    // into rqs for the log. Every other exception is rethrown after the finally
                    // block logs it.
                    ls_response = ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.InnerException;
                    if (ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                    {
                        result = new xdic();
                        result["code"] = "DNS Error!";
                        result["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                        result["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                        rqs["respCode"] = "FFFFFF";
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
            finally
            {
                // Writes the URL, input, request, timings and raw response. Any write failure is
                // ignored, including an empty path when the exception came before the path was
                // built.
                try
                {
                    File.WriteAllText(ls_logfile, ls_api_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n请求数据:\r\n" + xjson.to_string(rqs) + "\r\n\r\nStart:" + st.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ls_request + "\r\n\r\n" + ls_response + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {
                }
            }
            if (result == null)
            {
                ForestJson.SetItem(js, "SaleMoney", cash_payment);
                // A null response, or one under 10 characters, is treated as no answer and raised
                // as a warning asking the user to retry.
                if (ls_response == null || ls_response.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                result = xjson.to_object(ls_response) as xdic;
            }
            // Status is 01 by default, 00 when respCode is 00, and 09 when a cancel or close
            // succeeded.
            result["Status"] = "01";
            ls_retcode = result.GetString("respCode");
            if (ls_retcode == "00")
            {
                ls_retcode = "OK";
                result["code"] = "SUCCESS";
                result["Status"] = "00";
                result["order_status"] = "SUCCESS";
                result["trade_status"] = "TRADE_SUCCESS";
            }
            else
            {
                ls_retcode = "ORDER_FAIL";
                result["code"] = "ORDER_FAIL";
                result["order_status"] = "ORDER_FAIL";
                result["trade_status"] = "ORDER_FAIL";
            }
            result["retcode"] = ls_retcode;
            ls_message = result.GetString("respMsg");
            result["Message"] = ls_message;
            result["sub_msg"] = ls_message;
            result["PayMent"] = ls_payment;
            // The result's SaleMoney is the cur_pay string read before sending, not the original
            // SaleMoney.
            result["SaleMoney"] = ls_cur_pay;
            if (ls_func == "cancel" || ls_func == "close")
            {
                if (ls_retcode == "OK")
                {
                    result["Status"] = "09";
                    result["Message"] = "订单已取消!";
                }
            }
            return result;
        }

        /// <summary>
        /// Removes any sign entry from rq, serializes the rest to JSON, appends '&amp;' and the key
        /// passed as pfxFile, and returns the MD5 of that string. Because rq is changed in place, a
        /// sign entry already in it is dropped.
        /// </summary>
        public string GenerateSign(xdic rq, string pfxFile, string as_pwd = "", string as_type = "")
        {
            var result = string.Empty;
            StringBuilder sb = new StringBuilder();
            var ls_orgsign = string.Empty;
            rq.Remove("sign");
            result = xjson.to_string(rq) + "&" + pfxFile;
            string sign256 = xapi.md5(result);
            return sign256;
        }

        /// <summary>
        /// Forces a query: Func stays return_query only if it already was, otherwise it becomes
        /// query. return_query matches no case in OnlinePay's switch, so no tranType is sent for
        /// it. order_sn is replaced with billid.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = OnlinePay(js);
            return result;
        }

        /// <summary>
        /// Presets cancel as both PayType and Func and uses billid as order_sn, so OnlinePay sends
        /// tranType D and reports Status 09 on success.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = OnlinePay(js);
            return result;
        }

        /// <summary>
        /// Hands the raw input to the inherited DllExecuteOnlinePay and returns its string.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return this.DllExecuteOnlinePay(ls_input);
        }
    }
}
