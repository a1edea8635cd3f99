/*
 * Builds, signs and posts payment and query requests to a remote payment servlet, then turns its
 * JSON reply into a result dictionary for the caller. OnlinePay fills defaults into the incoming
 * xdic (subject, amount, order number, organ) and picks the pay channel from the scanned code's
 * prefix. It then builds a Message holding a TrxRequest, signs that Message's JSON with
 * GenerateSign and wraps both in the posted envelope. The reply's return code and optional Base64
 * Order payload give a status, which a second switch maps to OK, WAIT or FAIL in retcode.
 * GetOnlinePayResult and OnlinePayCancel only rewrite Func, PayType and order_sn and then call
 * OnlinePay. The RSA key that GenerateSign loads is kept in a field and reused by later calls on
 * the same instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using g;
using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;
using Jalmevik.Forest;
using System.Diagnostics;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_abc : n_onlinepay
    {
        /// <summary>
        /// Passed as the second argument of GenerateSign, which does not read that argument;
        /// OnlinePay still refuses to run when it is null or empty.
        /// </summary>
        internal string AppSecret { get; set; }
        internal string MerchantID { get; set; }
        internal string TerminalNo { get; set; }
        /// <summary>
        /// Holds either PEM key text (more than 100 characters) or a file name under the
        /// Certificate folder; see GenerateSign.
        /// </summary>
        internal string pfxFile { get; set; }
        internal string MerchantCertPassword { get; set; }

        /// <summary>
        /// Set on the first GenerateSign call and reused afterwards, so later changes to pfxFile or
        /// the password have no effect on this instance.
        /// </summary>
        RSACryptoServiceProvider privateKey1 = null;

        public n_onlinepay_abc()
            : base()
        {
            InterFaceType = "农行支付";
        }

        /// <summary>
        /// 支付申请
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(xdic js)
        {
            string ls_fields = string.Empty;
            String ls_code = string.Empty;
            string ls_logfile = string.Empty;
            string ls_temp = string.Empty;
            string ls_order_sn = string.Empty;
            string ls_url = string.Empty, ls_method = "POST";
            string jsonSignData = string.Empty;

            string ls_body = string.Empty, ls_result = string.Empty, ls_service = string.Empty, ls_payment = js.GetItem("payment");
            string ls_status = string.Empty, ls_response = string.Empty;
            string ls_total = string.Empty;
            string ls_auth_code = string.Empty;
            xdic msg_data = new xdic(), msg_post_data = new xdic();

            double ld_total = 0;

            // The subject falls back from ShopName to organ to a fixed text.
            ls_body = js.GetString("ShopName");
            if (ls_body == string.Empty) ls_body = js.GetString("organ");
            if (ls_body == string.Empty) ls_body = "微信支付付款";
            js.SetItem("subject", ls_body);
            // The nonce is the dash-free GUID followed by the tick count, cut to its first 32
            // characters.
            js.SetItem("nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            //获取总金额
            ls_total = js.GetItem("SaleMoney");
            // An empty or non-numeric SaleMoney is replaced by sum_pay; this value is written back
            // to SaleMoney after the call and copied onto the result.
            if (ls_total == string.Empty||!Jalmevik.Forest.base_function.IsNumber(ls_total)) ls_total = js.GetItem("sum_pay");

            //获取支付单号bill_id
            ls_order_sn = js.GetItem("order_sn");
            // Only the caller's order_sn is checked for length here; a billid taken as the
            // fallback below is not checked.
            if (ls_order_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_order_sn == string.Empty)
            {
                ls_order_sn = js.GetItem("billid");
                js["order_sn"] = ls_order_sn;
            }

            ls_service = js.GetItem("Func");
            if (ls_service == string.Empty) ls_service = js.GetItem("PayType");
            // cur_pay, the amount actually sent, is taken from the first non-empty of total_fee,
            // SaleMoney, pay_total and Total.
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
            //支付单号长度不足最低时，自动生成，最低为10位
            if (ls_order_sn.Length < 10)
            {
                ls_order_sn = System.DateTime.Now.Ticks.ToString();
                ls_temp = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_order_sn.Length);
                ls_order_sn = ls_temp + ls_order_sn;
                js.SetItem("order_sn", ls_order_sn);
            }

            //商户代码,如存在，则覆盖系统设置
            ls_code = js.GetItem("organ");
            if (ls_code == string.Empty)
            {
                js.SetItem("organ", Options.GetString("Main", "Organ"));
            }
            if (js.GetItem("organ") == string.Empty) js.SetItem("organ", "0000");

            // Default payment type, replaced below when the scanned code names a channel.
            js["PaymentType"] = "8";

            ls_auth_code = js.GetItem("ScanPayNo");
            if (ls_auth_code != string.Empty)
            {
                // The first two characters of the scanned code choose the channel: 28 selects the
                // Alipay request and 10 to 15 select the WeChat micropay request. 01 only sets the
                // payment label and leaves PayTypeID and TrxType as the caller gave them.
                switch (ls_auth_code.Substring(0, 2))
                {
                    case "28":
                        ls_payment = "支付宝";
                        js["PayTypeID"] = "ALI_PAY"; js["TrxType"] = "AliPayOrderReq"; js["PaymentType"] = "9"; break;
                    case "10": case "11": case "12": case "13": case "14": case "15":
                        ls_payment = "微信";
                        js["PayTypeID"] = "MICROPAY"; js["TrxType"] = "UnifiedOrderReq"; js["PaymentType"] = "8"; break;
                    case "01":
                        ls_payment = "数币";
                        break;
                }
            }
            if (this.MerchantID == null || this.MerchantID == string.Empty) throw new ServerWarningException("未能获取AppID，不能完成支付！");
            if (this.AppSecret == null || this.AppSecret == string.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
            if (this.MerchantCertPassword == null || this.MerchantCertPassword == string.Empty) throw new ServerWarningException("未正确配置MerchantCertPassword，不能完成支付！");

            // The service comes from Func, or from PayType when Func is empty; anything other than
            // createandpay, query or refresh throws here.
            switch (ls_service)
            {
                case "createandpay":
                    ls_temp = js.GetItem("cur_pay");
                    // A payment needs a numeric cur_pay greater than zero; for example "0" or
                    // "abc" both stop the call before any request is built.
                    if (ls_temp == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_temp)) throw new Exception("微支付不允许空刷！");
                    ld_total = Double.Parse(ls_temp);
                    if (ld_total <= 0) throw new Exception("收银金额错误！");
                    ls_temp = js.GetItem("cur_pay");
                    if (Jalmevik.Forest.base_function.IsNumber(ls_temp)) js["Total"] = ls_temp;
                    ls_fields = "PayTypeID,OrderNo,ExpiredDate,OrderAmount,Fee,AccountNo,CurrencyCode,ReceiverAddress,InstallmentMark,InstallmentCode,InstallmentNum,BuyIP,OrderDesc,OrderDate,OrderTime,orderTimeoutDate,OpenID,LimitPay,OrderItems";
                    ls_url = "https://pay.abchina.com/ebus/trustpay/ReceiveMerchantTrxReqServlet";
                    break;
                case "query":
                case "refresh":
                    js["TrxType"] = "Query";
                    ls_fields = "PayTypeID,OrderNo,QueryDetail";
                    ls_url = "https://pay.abchina.com/ebus/trustpay/ReceiveMerchantTrxReqServlet";
                    break;
                default:
                    throw new Exception("暂不支持的操作!");
            }

            msg_post_data["PayTypeID"] = js["PayTypeID"];
            // Order date and time both come from the caller's busdate.
            msg_post_data["OrderDate"] = js.GetDateTime("busdate").ToString("yyyy-MM-dd");
            msg_post_data["OrderTime"] = js.GetDateTime("busdate").ToString("HH:mm:ss");
            msg_post_data["ExpiredDate"] = 120;
            msg_post_data["CurrencyCode"] = "156";
            // Example: an organ of "A1B2" adds the prefix "B2", so order "1234567890" becomes
            // "B21234567890"; organs shorter than 4 characters add nothing.
            msg_post_data["OrderNo"] =ls_code.Length>=4? ls_code.Substring(2, 2) + ls_order_sn: ls_order_sn;
            msg_post_data["OrderAmount"] = js["cur_pay"];
            msg_post_data["AccountNo"] = js["ScanPayNo"];
            msg_post_data["InstallmentMark"] = "0";
            msg_post_data["OrderDesc"] = ls_body;
            msg_post_data["TerminalNo"] = TerminalNo;

            if (ls_service == "query")
            {
                // A plain query overrides the channel with ImmediatePay, but a refresh keeps the
                // channel chosen above.
                msg_post_data["PayTypeID"] = "ImmediatePay";
                msg_post_data["QueryDetail"] = "0";
            }

            if (js.ContainsKey("salesitems"))
            {
                // Each element must be an xdic; the items are renamed in place, so the caller's
                // salesitems also end up with ProductID, ProductName, UnitPrice and Qty in place
                // of the original keys.
                object[] items = js["salesitems"] as object[];
                foreach (xdic item in items)
                {
                    if (item == null) continue;
                    item["ProductID"] = item.GetString("barcode");
                    item["ProductName"] = item.GetString("name");
                    item["UnitPrice"] = item.GetDecimal("sum_sell");
                    item["Qty"] = item.GetDecimal("amount");
                    item.Remove("barcode");
                    item.Remove("code");
                    item.Remove("name");
                    item.Remove("amount");
                    item.Remove("sum_sell");
                }
                msg_post_data["OrderItems"] = items;
            }
            msg_data["Version"] = "V3.0.0";
            msg_data["Format"] = "JSON";
            msg_data["Merchant"] = new xdic("ECMerchantType","EBUS","MerchantID",MerchantID);

            // Fixed request fields common to every service; for query and refresh these keys win
            // over same-named order fields copied in below.
            xdic TrxRequest = new xdic("TrxType", js["TrxType"], "PaymentType", js["PaymentType"], "PaymentLinkType", "1",
                    "ReceiveAccount", "", "ReceiveAccName", "", "NotifyType", "0", "ResultNotifyURL", "http://127.0.0.1/Merchant/MerchantResult.aspx", "MerchantRemarks", "",
                    "IsBreakAccount", "0", "SplitAccTemplate", "", "LimitPay", "","CommodityType","0201","MerModelFlag","0","SubMerchantID","");

            // A payment nests the order under Order, while a query or refresh spreads the order
            // fields into TrxRequest itself without overwriting its fixed keys.
            if (ls_service == "createandpay")
            {
                TrxRequest["Order"] = msg_post_data;
            }
            else if (ls_service == "query" || ls_service == "refresh")
            {
                foreach (var kv in msg_post_data)
                {
                    if (TrxRequest.ContainsKey(kv.Key)) continue;
                    TrxRequest[kv.Key] = kv.Value;
                }
            }

            msg_data["TrxRequest"] = TrxRequest;

            // The signature covers the JSON of the Message alone, and the same string is written
            // to the log file.
            jsonSignData = xjson.to_string(msg_data);
            // ls_code is reused here to hold the Base64 signature.
            ls_code = GenerateSign(jsonSignData, this.AppSecret,"",this.MerchantCertPassword);

            // The posted envelope carries the signed Message, the algorithm name and the signature
            // side by side.
            msg_post_data = new xdic("Message",msg_data,"Signature-Algorithm","SHA1withRSA","Signature",ls_code);

            string jsonData = xjson.to_string(msg_post_data);
            xdic mm = null;
            xdic mmchild = null;
            bool lb_order_closed = false;

            try
            {
                try
                {
                    // Log path failures are swallowed, which leaves ls_logfile empty, and the
                    // finally write is then skipped.
                    ls_logfile = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                    if (!System.IO.Directory.Exists(ls_logfile)) System.IO.Directory.CreateDirectory(ls_logfile);
                    ls_logfile = ls_logfile + ls_order_sn + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                }
                catch { ls_logfile = string.Empty; }

                // Posts the envelope as application/json using the system default encoding.
                ls_result = n_httpobject.GetWebMethodResult(ls_url, ls_method, null, jsonData, "", "application/json", 1, Encoding.Default);

                js.SetItem("SaleMoney", ls_total); //还原金额 单位 元
                // A missing reply or one shorter than 10 characters is reported as a retryable
                // warning.
                if (ls_result == null || ls_result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                mm = xjson.to_object(ls_result) as xdic;
                // The return code is read from MSG.Message; a reply without that path fails here
                // and goes to the catch block.
                mmchild = mm.query("MSG.Message") as xdic;
                ls_response = mmchild.GetString("ReturnCode");
                switch (ls_response)
                {
                    case "0000":
                        // For a payment, 0000 is treated as paid by setting Status 03; for other
                        // services Status becomes empty and the second switch's default gives
                        // WAIT.
                        mmchild["Status"] = (ls_service=="createandpay"? "03" : ""); break;
                    case "AP6705":
                        ls_response = "ORDER_FAIL";
                        mmchild["code"] = "ORDER_FAIL"; mmchild["order_status"] = "ORDER_FAIL"; mmchild["trade_status"] = "TRADE_CLOSED";
                        // AP6705 marks the order closed, which skips both the TrxResponse step and
                        // the second switch.
                        lb_order_closed = true; break;
                    case "2307":
                        mmchild["Status"] = "99"; break;
                    case "AP6419": //交易中
                    default:
                        ls_response = "WAIT";
                        mmchild["order_status"] = "TRADE_SUCCESS"; mmchild["trade_status"] = "WAIT_BUYER_PAY"; break;
                }

                // When TrxResponse is present, the Status set above on the Message is not carried
                // over: the second switch reads Status from TrxResponse or from the decoded Order
                // instead.
                xdic rr1 = mm.query("MSG.Message.TrxResponse") as xdic;
                if (rr1 != null && !lb_order_closed)
                {
                    mmchild  = rr1;
                    mmchild["status"] = mmchild["ReturnCode"];
                    mmchild["return_msg"] = mmchild["ErrorMessage"];
                    ls_status = rr1.GetString("Order");
                    // Order is Base64-encoded JSON; values of 10 characters or fewer are ignored,
                    // and a decoded order replaces TrxResponse as the result while keeping its
                    // ErrorMessage as return_msg.
                    ls_status = ls_status.Length > 10 ? Encoding.UTF8.GetString(Convert.FromBase64String(ls_status)) : string.Empty;
                    if (ls_status.Length > 10)
                    {
                        mmchild = xjson.to_object(ls_status) as xdic;
                        mmchild["return_msg"] = rr1["ErrorMessage"];
                        ls_result = ls_result + "\r\n\r\nOrder:\r\n" + ls_status;
                    }
                }

            }
            catch (Exception ex)
            {
                ls_result = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only a DNS failure during a payment becomes a result (Status 99, so FAIL below);
                // every other error is rethrown to the caller.
                if (ls_service == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    mmchild = new xdic();
                    mmchild["Status"] = "99";
                    mmchild["code"] = "DNS Error!";
                    mmchild["err_msg"] = ex.Message.Replace("'", "");
                }
                else
                    throw ex;
            }
            finally
            {
                // Logs the URL, the request dictionary, the signed JSON and the raw reply or the
                // error text.
                if (ls_logfile != string.Empty) System.IO.File.WriteAllText(ls_logfile, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n"
                    + jsonSignData + "\r\n\r\n" + ls_result, System.Text.Encoding.Default);
            }
            // Closed orders keep the fields set at AP6705 and skip this mapping.
            if (!lb_order_closed)
            {
                switch (mmchild.GetString("Status"))
                {
                    case "AP6403": case "01": case "02":  //交易中
                        // A pending payment whose busdate is more than two minutes old is treated
                        // as cancelled; for example, a busdate three minutes back jumps to case 05
                        // with a timeout message.
                        if(js.GetDateTime("busdate")< DateTime.Now.AddMinutes(-2))
                        {
                            mmchild["return_msg"] = "交易失败,支付超时!";
                            goto case "05";
                        }
                        ls_response = "WAIT"; 
                        mmchild["order_status"] = "TRADE_SUCCESS"; mmchild["trade_status"] = "WAIT_BUYER_PAY"; break;
                    case "99": case "2307": case "AP6404": case "AP6705":
                        ls_response = "FAIL";
                        mmchild["code"] = "FAIL"; mmchild["order_status"] = "FAIL"; mmchild["order_status"] = "ORDER_FAIL"; mmchild["trade_status"] = "ORDER_FAIL";
                        mmchild["result_message"] = "订单支付失败"; break;
                    case "03":
                        ls_response = "OK";
                        // Status 03 is rewritten to 00 on success.
                        mmchild["code"] = "SUCCESS"; mmchild["Status"] = "00";
                        mmchild["order_status"] = "SUCCESS"; mmchild["trade_status"] = "TRADE_SUCCESS"; break;
                    case "05":
                        ls_response = "FAIL";
                        mmchild["code"] = "FAIL"; mmchild["order_status"] = "FAIL"; 
                        mmchild["order_status"] = ls_service == "createandpay" ? "ORDER_FAIL" : "FAIL"; mmchild["trade_status"] = "TRADE_CLOSED";
                        // This message is placed on the outer reply, not on the returned
                        // dictionary.
                        mm["result_message"] = "订单已撤销"; break;
                    // Unknown or unclear statuses are reported as WAIT so the caller queries
                    // again.
                    case "04": case "07": case "00": default:  //支付不明,重试
                        ls_response = "WAIT";
                        mmchild["order_status"] = "TRADE_SUCCESS"; mmchild["trade_status"] = "WAIT_BUYER_PAY"; break;
                }
            }

            mmchild["SaleMoney"] = ls_total;
            mmchild["total_amount"] = ls_total;

            // retcode carries the final OK, WAIT or FAIL (or ORDER_FAIL for a closed order).
            mmchild["retcode"] = ls_response;
            // The bank's error text is copied into both Message and sub_msg.
            ls_temp = mmchild.GetString("return_msg");
            mmchild["Message"] = ls_temp;
            mmchild["sub_msg"] = ls_temp;
            mmchild["PayMent"] = ls_payment;

            if (ls_service == "cancel")
            {
                if (ls_response == "OK")
                {
                    mmchild["Status"] = "09";
                    mmchild["Message"] = "订单已取消!";
                }
            }
            return mmchild;
        }
        /// <summary>
        /// Signs the UTF-8 bytes of ls_data with SHA1 and returns the signature as Base64; only
        /// as_keepword is read, as the certificate password. The key is loaded once: pfxFile text
        /// longer than 100 characters goes to DecodePemPrivateKey, and anything shorter is a file
        /// under ApplicationPath\Certificate whose exportable private key parameters are copied
        /// into a new RSACryptoServiceProvider.
        /// </summary>
        public override string GenerateSign(string ls_data, string as_apb_nonce,string as_type="",string as_keepword="")
        {
            string file = string.Empty;
            
            if (privateKey1 == null)
            {
                if (pfxFile.Length > 100)
                {
                    privateKey1 = DecodePemPrivateKey(pfxFile);
                }
                else
                {
                    file = NoName.ApplicationPath + "\\Certificate\\" + pfxFile;
                    X509Certificate2 certificate = new X509Certificate2(file, as_keepword, X509KeyStorageFlags.Exportable);
                    RSACryptoServiceProvider key = (RSACryptoServiceProvider)certificate.PrivateKey;
                    this.privateKey1 = new RSACryptoServiceProvider(); this.privateKey1.ImportParameters(key.ExportParameters(true));
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(ls_data);
            byte[] sourceArray = privateKey1.SignData(bytes, "SHA1");
            string @string = Convert.ToBase64String(sourceArray);
            return @string;
        }

        /// <summary>
        /// Turns the call into a query by order: Func becomes query unless it was return_query, and
        /// billid becomes order_sn; since Func is read before PayType, Func decides the service.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object js_result = OnlinePay(js);
            return js_result;
        }

        /// <summary>
        /// Sends the request through OnlinePay with Func and PayType both set to cancel and billid
        /// as the order number.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            js.SetItem("PayType", "cancel"); 
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object js_result = OnlinePay(js);
            return js_result;
        }
        /// <summary>
        /// Example: an exception message "timeout" gives "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string retStr = string.Empty;
            retStr = "FAIL\n";
            retStr += "Status:01,Message:" + ex.Message;
            return retStr;
        }

        /// <summary>
        /// Hands raw input to the base class's DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

    }
}
