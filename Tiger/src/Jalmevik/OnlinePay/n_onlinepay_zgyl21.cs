/*
 * Sends one request to a payment service for each call and maps its reply into the status fields
 * the caller reads. OnlinePay first fills the request: a nonce, an order number of at most 20
 * characters, the amount, the organ, a wallet label taken from the scanned code, and goods rows.
 * Func then picks an endpoint path and a comma-separated list of allowed field names. A parameter
 * dictionary is filtered against that list, signed with the merchant secret from sys_config,
 * posted as JSON and logged to a dated file. The reply's data.payStatus becomes retcode,
 * order_status and trade_status. GetOnlinePayResult and OnlinePayCancel only set Func and order_sn
 * from billid, then call OnlinePay.
 */
using g;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmevik.Forest;
using System.Net.Sockets;
using System.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Text;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_zgyl21 : n_onlinepay
    {
        /// <summary>
        /// Base address; the endpoint path chosen by Func is appended to it just before the request
        /// is sent.
        /// </summary>
        internal string url { get; set; } = "";
        internal string mer_no { get; set; }
        internal string mer_code { get; set; }
        internal string term_code { get; set; }
        internal string organiz_no { get; set; }
        internal string public_key { get; set; }
        internal string private_key { get; set; }
        internal string AppSecret { get; set; }
        internal string deviceKey { get; set; }
        internal string EncryptType { get; set; }
        public n_onlinepay_zgyl21()
        {
            url = "https://www.koudailingqian.com/MerchantPayTest";
        }
        //微支付
        public override object OnlinePay(xdic js)
        {
            string ls_parm = string.Empty;
            string ret = string.Empty, ls_func = string.Empty, ls_url = string.Empty, ret_message = string.Empty;
            string mdl_common_function_post = string.Empty;
            string method = "POST", str = string.Empty, subject = string.Empty, body = string.Empty, data = string.Empty, data_encode = string.Empty, out_trade_no = string.Empty, payment = string.Empty, ls_trade_status = string.Empty, sCode = string.Empty, sMsg = string.Empty;
            string mch_id = string.Empty, order_sn = string.Empty, ls_respXml = string.Empty, sha256_parm = string.Empty;
            string organ = string.Empty, key = string.Empty, scanid = string.Empty, cur_pay = string.Empty, ls_status = string.Empty, ex1 = string.Empty, timespan = string.Empty, ScanPayNo = string.Empty;
            double timestamp;
            string billid = string.Empty, saleid = string.Empty, openid = string.Empty, ls_error = string.Empty, SaleMoney = string.Empty;
            System.DateTime lt_start = System.DateTime.Now;
            string ls_url_log = string.Empty;
            xdic ls_convert_js = new xdic();
            if (subject == string.Empty) subject = "微信支付付款";
            js.SetItem("subject", subject);
            // A GUID with its hyphens removed is already 32 hex characters, so taking the first 32
            // characters keeps only the GUID and drops the tick count.
            js.SetItem("nonce_str", ((base_function.GenerateGUID().Replace("-", "") + System.DateTime.Now.Ticks.ToString()).Substring(0, 32)));
            SaleMoney = js.GetItem("SaleMoney");
            // SaleMoney falls back to sum_pay when it is empty or not numeric; it is echoed back
            // in the reply only on success.
            if (SaleMoney == string.Empty || !base_function.IsNumber(SaleMoney)) SaleMoney = js.GetItem("sum_pay");
            out_trade_no = js.GetItem("order_sn");
            // This length check runs before the billid fallback, so an order number taken from
            // billid is not limited here.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (out_trade_no == string.Empty)
            {
                out_trade_no = js.GetItem("billid");
                js["order_sn"] = out_trade_no;
            }
            key = js.GetString("nonce_str");
            ls_func = js.GetItem("Func");
            if (ls_func == string.Empty) ls_func = js.GetItem("PayType");
            // The amount comes from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total, checked in that order, and only when cur_pay is empty.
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
            // Order numbers shorter than 10 characters are replaced by a 20-character one. With an
            // 18-digit tick count, the first 2 characters of the yyyyMMddHHmmssfff timestamp are
            // put in front of it, giving 2 + 18 = 20 characters.
            if (out_trade_no.Length < 10)
            {
                out_trade_no = System.DateTime.Now.Ticks.ToString();
                ex1 = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = ex1 + out_trade_no;
                js.SetItem("order_sn", out_trade_no);
            }
            // The local organ keeps the request's original value, and both checks below test that
            // value.
            organ = js.GetItem("organ");
            if (organ == string.Empty && Options != null)
            {
                js.SetItem("organ", Options.GetString("Main", "Organ"));
            }
            if (organ == string.Empty) js.SetItem("organ", "0000");
            var LoParms = new xdic();
            ScanPayNo = js.GetItem("ScanPayNo");
            // The first two characters of the scanned code pick the wallet label returned as
            // payment. Unlisted prefixes leave it empty, and a one-character code makes Substring
            // throw.
            if (ScanPayNo != string.Empty)
            {
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        payment = "支付宝";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        payment = "微支付";
                        break;
                    case "62":
                        payment = "银联云闪付";
                        break;
                    case "01":
                        payment = "数币";
                        break;
                }
            }
            var items = js["salesitems"] as object[];
            if (items != null)
            {
                // Every element of salesitems must be an xdic, or the cast in this loop throws.
                // Each row gets goods_id, goods_name, quantity and price copied from its barcode,
                // name, amount and sum_sell.
                foreach (xdic row in items)
                {
                    row["goods_id"] = row["barcode"];
                    row["goods_name"] = row["name"];
                    row["quantity"] = row.GetDecimal("amount");
                    // Unit price is the line total divided by quantity, rounded to 2 places. For
                    // example, 10.00 over 3 gives 3.33. A zero amount takes the line total as the
                    // price.
                    row["price"] = row.GetDecimal("amount") == 0 ? System.Math.Round(row.GetDecimal("sum_sell"), 2) : System.Math.Round(row.GetDecimal("sum_sell") / row.GetDecimal("amount"), 2);
                }
            }
            // An unknown Func leaves both the path and the field list empty. The list then becomes
            // ",," and the filter removes every parameter, so only the sign is posted, to the base
            // address.
            switch (ls_func)
            {
                case "createandpay":
                    cur_pay = js.GetItem("cur_pay");
                    // A payment needs a numeric, positive amount. That amount is also copied into
                    // Total.
                    if (cur_pay == string.Empty || !Jalmevik.Forest.base_function.IsNumber(cur_pay)) throw new Exception("微支付不允许空刷！");
                    if (double.Parse(cur_pay) <= 0) throw new Exception("收银金额错误！");
                    cur_pay = js.GetItem("cur_pay");
                    if (base_function.IsNumber(cur_pay)) js["Total"] = cur_pay;
                    // The names here decide which parameters survive the filter and are therefore
                    // signed and sent. Matching is whole-name and case-insensitive once the list
                    // is lowercased and wrapped in commas.
                    sha256_parm = ",version,encoding,certId,signature,signMethod,txnType,txnSubType,bizType,channelType,backUrl,accessType,acclnsCode,merId,qrNo,subMerId,subMerName,subMerAbbr,orderId,txnTime,txnAmt,currencyCode,termId,reqReserved,reserved,riskRateInfo,termInfo,accSplitData,ctrlRule,acqAddnData,";
                    ls_url = "/epay/order/unifiedOrder";
                    LoParms["txnType"] = "01";
                    break;
                case "query":
                    sha256_parm = ",systemCode,version,reqtime,rancode,sign,payment,merchantNo,outTradeNo,outChannelNo";
                    ls_url = "/epay/order/orderQuery";
                    break;
                case "return":
                    sha256_parm = "ystemCode,version,reqtime,rancode,sign,payment,merchantNo,loginNo,outTradeNo,outChannelNo,refundNo,refundAmount,outRefundNo";
                    ls_url = "/epay/order/refund";
                    break;
                case "cancel":
                case "close":
                    sha256_parm = "organiz_no,mer_no,order_id,mer_order_id,trade_no,cancel_type,efund_amt,refund_notifyurl,r_mer_order_id";
                    ls_url = "/industrial/cancel/order";
                    break;
                case "return_query":
                    sha256_parm = "systemCode,version,reqtime,rancode,sign,payment,merchantNo,refundNo";
                    ls_url = "/epay/order/refundQuery";
                    break;
            }
            // Maps merchant settings into fixed names. AppSecret becomes the signing key and
            // merchantLoginNo becomes loginNo; when sys_config is null, all of these stay unset.
            if (sys_config != null)
            {
                ls_convert_js["systemCode"] = sys_config["OpenID"];
                ls_convert_js["payment"] = sys_config["agentID"];
                ls_convert_js["merchantLoginNo"] = sys_config["AppID"];
                ls_convert_js["merchantNo"] = sys_config["PartnerID"];
                ls_convert_js["AppSecret"] = sys_config["SecretKey"];

            }
            // Later assignments to a repeated key overwrite earlier ones. Empty values are removed
            // by the filter below, so only the non-empty entries can ever be sent.
            LoParms["organiz_no"] = "";
            LoParms["mer_no"] = "";
            LoParms["order_id"] = "";
            LoParms["mer_order_id"] = "";
            LoParms["trade_no"] = "";
            LoParms["refund_notifyurl"] = "";

            LoParms["systemCode"] = "";
            LoParms["version"] = "";
            LoParms["reqtime"] = "";
            LoParms["rancode"] = "";
            LoParms["sign"] = "";
            LoParms["payment"] = "";
            LoParms["merchantNo"] = "";
            LoParms["outTradeNo"] = "";
            LoParms["outChannelNo"] = "";

            LoParms["systemCode"] = "";
            LoParms["version"] = "";
            LoParms["reqtime"] = "";
            LoParms["rancode"] = "";
            LoParms["sign"] = "";
            LoParms["payment"] = "";
            LoParms["merchantNo"] = "";
            LoParms["loginNo"] = ls_convert_js["merchantLoginNo"];
            LoParms["outTradeNo"] = "";
            LoParms["outChannelNo"] = "";
            // The refund number is the scanned code and the refund amount is cur_pay. They survive
            // only if the current Func's list names them.
            LoParms["refundNo"] = js["ScanPayNo"];
            LoParms["refundAmount"] = js["cur_pay"];
            LoParms["outRefundNo"] = "";

            LoParms["systemCode"] = "";
            LoParms["version"] = "";
            LoParms["reqtime"] = "";
            LoParms["rancode"] = "";
            LoParms["sign"] = "";
            LoParms["payment"] = "";
            LoParms["merchantNo"] = "";
            LoParms["refundNo"] = "";
            LoParms["outRefundNo"] = "";

            LoParms["version"] = "";
            LoParms["encoding"] = "UTF-8";
            LoParms["certId"] = "";
            LoParms["signature"] = "";
            LoParms["signMethod"] = "01";
            // Keeps the txnType set for createandpay and uses "01" otherwise.
            LoParms["txnType"] = LoParms["txnType"] ?? "01";
            LoParms["txnSubType"] = "06";
            LoParms["bizType"] = "";
            LoParms["channelType"] = "";
            LoParms["backUrl"] = "";
            LoParms["accessType"] = "0";
            LoParms["acclnsCode"] = "";
            LoParms["merId"] = "";
            LoParms["qrNo"] = "";
            LoParms["subMerId"] = "";
            LoParms["subMerName"] = "";
            LoParms["subMerAbbr"] = "";
            LoParms["orderId"] = js["order_sn"];
            LoParms["txnTime"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The amount is sent in cents with the fraction cut off, not rounded: 12.345 becomes
            // 1234.
            LoParms["txnAmt"] = System.Math.Truncate(js.GetDecimal("cur_pay") * 100);
            LoParms["currencyCode"] = "156";
            LoParms["termId"] = "";
            LoParms["reqReserved"] = "";
            LoParms["reserved"] = "";
            LoParms["riskRateInfo"] = "";
            LoParms["termInfo"] = "";
            LoParms["accSplitData"] = "";
            LoParms["ctrlRule"] = "";
            LoParms["acqAddnData"] = "";
            // Wrapping the list in commas lets the lookup below find ",name," for the first and
            // last entries too.
            sha256_parm = "," + sha256_parm.ToLower() + ",";
            // The loop walks a copy of the keys so entries can be removed while iterating. A key
            // stays only if its name is in the list and its value is non-null and non-empty; for
            // createandpay, loginNo and refundNo are dropped.
            foreach (string row in LoParms.Keys.ToList())
            {
                if (!(sha256_parm.IndexOf("," + row.ToLower() + ",") >= 0 && LoParms[row] != null) || string.IsNullOrEmpty(LoParms.GetString(row)))
                    LoParms.Remove(row);
            }
            ls_url = url + ls_url;
            var js_request = new xdic();
            var js_return = new xdic();
            try
            {
                // The sign is computed over the filtered parameters and added after it, so it is
                // never part of its own input.
                string ls_Sign = GenerateSign(LoParms, ls_convert_js.GetString("AppSecret"));
                LoParms["sign"] = ls_Sign;
                // Log files go into a folder per day, which is created on first use.
                ls_url_log = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(ls_url_log)) System.IO.Directory.CreateDirectory(ls_url_log);
                lt_start = System.DateTime.Now;
                data = xjson.to_string(LoParms);
                ret = n_httpobject.GetWebMethodResult(ls_url, method, null, data, null, "application/json", 2, System.Text.Encoding.UTF8);
                js_request = xjson.to_object(ret) as xdic;
            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only a name-resolution failure during createandpay becomes a reply with code
                // "01". Every other exception is thrown again after the finally block writes the
                // log.
                if (ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    js_request = new xdic();
                    js_request["code"] = "01";
                    js_request["message"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                // The log is written whether the call succeeded or threw; a failure to write it is
                // swallowed so it cannot hide the payment result.
                ls_url_log = ls_url_log + out_trade_no + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    File.WriteAllText(ls_url_log, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nStart:\r\n" + lt_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\ndata:\r\n" + data + "\r\n\r\nparm:\r\n" + xjson.to_string(LoParms) + "\r\n\r\nresult:\r\n" + ret + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
                }
                catch { }
            }
            // For createandpay and return, any code other than "00" forces payStatus to F, so the
            // switch below reports FAIL even when the service sent no data.
            sCode = js_request.GetString("code");
            xdic js_data = js_request["data"] as xdic ?? new xdic();
            if (sCode != "00" && (ls_func == "createandpay" || ls_func == "return"))
            {
                js_data["payStatus"] = "F";
                js_request["data"] = js_data;
            }
            // A missing or unlisted payStatus, including for a failed query or cancel, falls to
            // the default branch and is reported as WAIT.
            var payStatus = xdic_ext.query(js_request, "data.payStatus") as string;
            switch (payStatus)
            {
                case "P":  //支付成功
                case "R":  //支付成功:交易已退款,交易提示成功,以实际退货结果为准
                    sCode = "OK";
                    js_request["Status"] = "00";
                    js_request["order_status"] = "SUCCESS";
                    js_request["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "F":  //支付失败
                case "T":  //支付超时关闭
                case "N":  //未知
                    sCode = "FAIL";
                    js_request["order_status"] = "ORDER_FAIL";
                    js_request["trade_status"] = "ORDER_FAIL";
                    js_request["sub_msg"] = js_request["transStatusDesc"];
                    break;
                case "E":  //撤销
                    sCode = "FAIL";
                    js_request["code"] = "FAIL";
                    js_request["order_status"] = "FAIL";
                    js_request["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    js_request["trade_status"] = "TRADE_CLOSED";
                    js_request["result_message"] = "订单已撤销";
                    break;
                case "O":
                case "I":
                default:
                    sCode = "WAIT";
                    js_request["order_status"] = "TRADE_SUCCESS";
                    js_request["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            // retcode carries the unified result (OK, FAIL or WAIT) that the caller branches on.
            js_request["retcode"] = sCode;
            sMsg = js_request.GetString("message");
            js_request["posid"] = js["posid"];
            js_request["receid"] = js["receid"];
            js_request["receipt"] = js["receipt"];
            js_request["Message"] = sMsg;
            js_request["payment"] = payment;
            // A successful cancel reports Status 09. A successful payment or query instead echoes
            // the SaleMoney worked out at the start.
            if (ls_func == "cancel")
            {
                if (sCode == "OK")
                {
                    js_request["Status"] = "09";
                    js_request["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (sCode == "OK")
                    js_request["SaleMoney"] = SaleMoney;
            }
            return js_request;
        }
        public override object GetOnlinePayResult(xdic js)
        {
            js.SetItem("PayType", "query");
            // Keeps a refund query as return_query and turns every other call into an order query
            // for billid.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object LoParms = OnlinePay(js);
            return LoParms;
        }
        public override object OnlinePayCancel(xdic js)
        {
            // The cancel Func sends the request to the cancel endpoint with that endpoint's field
            // list.
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object LoParms = OnlinePay(js);
            return LoParms;
        }
        /// <summary>
        /// Produces "FAIL", a newline, then "Status:01,Message:" followed by the exception text.
        /// </summary>
        public override string GetErrorReturnMessage(System.Exception ex)
        {
            string LsReturn = string.Empty;
            LsReturn = "FAIL" + "\n";
            LsReturn += string.Format("Status:01,Message:{0}", ex.Message);
            return LsReturn;
        }
        public override string ExecFunction(Object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
        /// <summary>
        /// Removes sign from the caller's dictionary, then joins the non-empty entries as
        /// key=value&amp;, sorted by key. It appends key=secret and returns the uppercase MD5. For
        /// example, {b:2, a:1} with secret S hashes "a=1&amp;b=2&amp;key=S". A biz_content value is
        /// serialized as JSON before joining.
        /// </summary>
        public override string GenerateSign(xdic p, string as_apb_nonce)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string ls_type = string.Empty;
            string strSource = string.Empty;
            p.Remove("sign");
            var infos = p.OrderBy(row => row.Key);
            foreach (var item in infos)
            {
                if (item.Value == null || item.Value.ToString() == string.Empty) continue;
                switch (item.Key)
                {
                    case "biz_content":
                        strSource = item.Key + "=" + xjson.to_string(item.Value) + "&";
                        break;
                    default:
                        strSource = item.Key + "=" + item.Value.ToString() + "&";
                        break;
                }
                sb.Append(strSource);
            }
            strSource = sb.ToString() + "key=" + as_apb_nonce;
            var sign = xapi.md5(strSource).ToUpper();
            return sign;
        }
    }
}
