/*
 * Sends scan-to-pay requests to a bank's open API and maps the bank's reply to the status fields
 * the caller reads; the request can be a payment, query, reversal, refund or refund query.
 * OnlinePay first normalises the input dictionary: order number, amount, organ and a
 * payment-source label taken from the scanned code. It then picks a service type, a field
 * whitelist and a transaction id for the requested method, and fills a flat request body that is
 * filtered down to that whitelist. Headers and body are merged, signed and encrypted through
 * methods loaded by reflection from an external library, and the result is posted. On a success
 * code the reply is decrypted, and every attempt is logged to a dated file. GetOnlinePayResult and
 * OnlinePayCancel only set Func and order_sn and then reuse OnlinePay, so all request building
 * lives in one method.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Text;

using Jalmevik.Forest;



namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_cqyh : n_onlinepay
    {
        internal string appCode { get; set; }
        internal string branchId { get; set; }

        internal string PfxFile { get; set; }

        internal string AppSecret { get; set; }

        internal string Password { get; set; }

        internal string MchtNo { get; set; }

        internal string SubMerchantId { get; set; }

        internal string AreaInfo { get; set; }

        /// <summary>
        /// Used as the request subject and as ProductDesc; when null or empty, OnlinePay falls back
        /// to the WeiXin/subject option and then to a fixed default text.
        /// </summary>
        public string Subject { get; set; }



        //静态变量
        private static object sobj;
        /// <summary>
        /// The four reflection fields are static, so the library is loaded once per process and
        /// shared by every instance; each loader method also overwrites sobj, and since the methods
        /// are looked up as static, the instance passed to Invoke is ignored.
        /// </summary>
        private static System.Reflection.MethodInfo __make;
        private static System.Reflection.MethodInfo __post;
        private static System.Reflection.MethodInfo __Encrypt;
        private static System.Reflection.MethodInfo __Decrypt;

        private System.Security.Cryptography.RSACryptoServiceProvider privateKey1 = null;


        public n_onlinepay_cqyh()
        {
            InterFaceType = "河南农信";
        }


        #region 第三方统一接口定义处

        /// <summary>
        /// Returns a g.xdic whose retcode is OK, WAIT, FAIL or ORDER_FAIL, along with code,
        /// order_status and trade_status. It throws when order_sn is longer than 20 characters,
        /// when a payment has no positive amount, and when the HTTP result is missing or shorter
        /// than 10 characters (unless the failure was a DNS error during payment). It also writes
        /// several keys back into js.
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string s1 = string.Empty;
            string ret_code = string.Empty;
            string post_data = string.Empty;
            string ls_url = string.Empty;
            string result = string.Empty;
            string http_method = "POST";

            string subject = string.Empty;
            string method = string.Empty;
            string service_type = string.Empty;
            string AuthCode = string.Empty;
            string out_trade_no = string.Empty;
            string post_key = string.Empty;

            string str_cur_pay = string.Empty;
            string cur_pay = string.Empty;
            string str = string.Empty;
            double n_money = 0;

            string total_money = string.Empty;
            string puerto_name = string.Empty;
            string busdate = string.Empty;

            string sale = string.Empty;
            string PayType = string.Empty;
            g.xdic sql = new g.xdic();
            // Starting value for the PayMent field of the reply; a recognised prefix on the
            // scanned code overrides it below.
            string ls_paySrcFlag = Jalmevik.Forest.ForestJson.GetItem(js, "payment");
            subject = Subject ?? String.Empty;
            if (subject == string.Empty && Options != null) subject = Options.GetString("WeiXin", "subject");
            if (subject == String.Empty) subject = "微信支付付款";
            js.SetItem("subject", subject);

            // Keeps the first 32 characters of the GUID text with hyphens removed followed by the
            // current ticks; Substring throws if that combined text is shorter than 32 characters.
            js.SetItem("nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));


            //总金额统一处理

            total_money = js.GetItem("SaleMoney");
            // SaleMoney wins only when it is numeric; otherwise sum_pay is used. The value is
            // written back into js and into every reply as SaleMoney and total_amount.
            if (total_money == string.Empty || !Jalmevik.Forest.base_function.IsNumber(total_money)) total_money = js.GetItem("sum_pay");


            out_trade_no = js.GetItem("order_sn");
            // Only the value taken from order_sn is length-checked; a billid used as the fallback
            // below is not checked.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");

            // The fallback is written back into js because the request body later reads TradeNo
            // from js["order_sn"].
            if (out_trade_no == string.Empty)
            {
                out_trade_no = js.GetItem("billid");
                js["order_sn"] = out_trade_no;
            }

            // A method matching no case in the switch below leaves s1 and service_type empty, so
            // the field filter keeps nothing and the transaction id in the URL is empty.
            method = js.GetItem("Func");
            if (method == string.Empty) method = js.GetItem("PayType");




            // Fills cur_pay from the first non-empty of total_fee, SaleMoney, pay_total and Total;
            // an existing cur_pay is never replaced.
            if (js.GetItem("cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (js.GetItem("cur_pay") == string.Empty) js["cur_pay"] = js["SaleMoney"];
                if (js.GetItem("cur_pay") == string.Empty) js["cur_pay"] = js["pay_total"];
                if (js.GetItem("cur_pay") == string.Empty) js["cur_pay"] = js["Total"];
            }


            // Order numbers shorter than 10 characters are replaced with a 20-character one. With
            // an 18-digit ticks value, the first 2 characters of the 17-character timestamp are
            // kept and the ticks are appended. puerto_name is only scratch space here.
            if (out_trade_no.Length < 10)
            {
                var ticks = DateTime.Now.Ticks.ToString();
                puerto_name = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ticks.Length);
                out_trade_no = puerto_name + ticks;
                js.SetItem("order_sn", out_trade_no);
            }


            if (js.GetItem("organ") == string.Empty)
            {

                js.SetItem("organ", Options.GetString("Main", "Organ"));
            }

            // The literal 0000 is the last fallback, after the organ from js and the Main/Organ
            // option.
            if (js.GetItem("organ") == string.Empty) js.SetItem("organ", "0000");

            puerto_name = js.GetItem("ScanPayNo");
            // The first two characters of the scanned code choose the payment-source label; three
            // of the cases also set pay_type, and prefixes matching no case keep the value read
            // from payment.
            if (puerto_name != string.Empty)
            {
                switch (puerto_name.Substring(0, 2))
                {
                    case "28":
                        ls_paySrcFlag = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "13":
                        ls_paySrcFlag = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        ls_paySrcFlag = "翼支付";
                        break;
                    case "01":
                        ls_paySrcFlag = "数币";
                        break;
                    case "xx":
                        ls_paySrcFlag = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }


            // hxdic holds the underscore-prefixed transaction header fields; they are merged with
            // the body before signing and encryption, and _TransactionId also selects the URL
            // path.
            g.xdic hxdic = new g.xdic();
            switch (method)
            {
                // Payment: cur_pay must be numeric and greater than zero, so an empty cur_pay, or
                // a value such as 0 or -1, throws before any request is built. A valid amount is
                // copied into js["Total"].
                case "createandpay":
                    #region
                    str_cur_pay = js.GetItem("cur_pay");
                    if (str_cur_pay == string.Empty || !Jalmevik.Forest.base_function.IsNumber(str_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    n_money = double.Parse(str_cur_pay);
                    if (n_money <= 0) throw new Exception("收银金额错误！");

                    str_cur_pay = js.GetItem("cur_pay");

                    if (Jalmevik.Forest.base_function.IsNumber(str_cur_pay))
                        js["Total"] = str_cur_pay;
                    // Whitelist of body keys for this method. It is compared case-insensitively
                    // with commas around each name, so a key is kept only on an exact name match.
                    s1 = "ServiceType,Version,Charset,MerchantNo,MerchantName,TradeNo,DeviceInfo,ProductDesc,TerminalInfo,"+
                        "location,network_license,terminal_type,terminal_id,serial_num,encrypt_rand_num,"+
                        "secret_text,app_version,terminal_ip,mobile_country_cd,mobile_net_num,icc_id,"+
                        "location_cd1,lbs_num1,lbs_signal1,location_cd2,lbs_num2,lbs_signal2,"+
                        "location_cd3,lbs_num3,lbs_signal3,telecom_sys_id,telecom_net_id,telecom_lbs,"+
                        "telecom_lbs_signal,CommodityMsg,HbFqNum,HbFqSellerPercent,SubAppId,"+
                        "AddtionInfo,NeedReceipt,TotalAmt,TerminalIp,DeviceLocation,"+
                        "AuthCode,OrderCreateTime,Expiretime,OperNo,ShopNo,DeviceId,"+
                        "Tag,Str";

                    service_type = "unified.trade.micropay";
                    hxdic["_TransactionId"] = "OP3136530102000100011500";
                    #endregion
                    break;

                case "query":
                // query and refresh send the same request.
                case "refresh":
                    #region
                    s1 = "ServiceType,Version,Charset,MerchantNo,TradeNo,IndentId,Str";

                    service_type = "unified.trade.query";

                    hxdic["_TransactionId"] = "OP3136530102000100011700";

                    #endregion
                    break;

                case "close":
                // close and cancel both send the reversal service.
                case "cancel":
                    #region
                    s1 = "ServiceType,Version,Charset,MerchantNo,TradeNo,Str";

                    service_type = "unified.micropay.reverse";

                    hxdic["_TransactionId"] = "OP3136530102000100011600";
                    #endregion
                    break;

                case "return":
                    #region
                    // The trailing comma is harmless, because the list is wrapped in commas again
                    // before matching.
                    s1 = "ServiceType,Version,Charset,MerchantNo,TradeNo,IndentId,"+
                        "OutRefundNo,TotalAmt,RefundAmt,OperNo,Channel,"+
                        "Str,DeviceLocation,AddtionInfo,";
                    
                    service_type = "unified.trade.refund";
                    hxdic["_TransactionId"] = "OP3136530102000100011800";


                    #endregion
                    break;

                case "return_query":
                    #region

                    s1 = "ServiceType,Version,Charset,MerchantNo,TradeNo,OrderId,"+
                        "OutRefundNo,RefundSourceId,Str,";

                    service_type = "unified.trade.refundquery";

                    hxdic["_TransactionId"] = "OP3136530102000100011900";

                    #endregion
                    break;

            }


            try
            {
                // Rewrites each sales item in place into goods fields. The unit price is sum_sell
                // divided by amount, rounded to 2 places: 10 / 3 gives 3.33. Any exception, such
                // as a zero amount or an item that is not a g.xdic, is swallowed, leaving the
                // items converted only up to that point.
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    var ls_salesitems = js["salesitems"] as object[];
                    foreach (object xd in ls_salesitems)
                    {
                        var d = xd as g.xdic;

                        d["goodsNo"] = d["barcode"];
                        // Quotes become '#' and '&' and '=' are stripped, presumably so the name
                        // cannot break a key=value or JSON string; an empty name becomes a fixed
                        // placeholder text.
                        d["goodsName"] = d.GetString("name") == string.Empty ? "无名" : d.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                        d["goodsNum"] = d["amount"];
                        d["goodsPrice"] = Math.Round(d.GetDecimal("sum_sell")/d.GetDecimal("amount"),2);
                        d.Remove("barcode");
                        d.Remove("name");
                        d.Remove("amount");
                        d.Remove("sum_sell");
                        d.Remove("code");
                    }
                }
            }
            catch { } 
 


            // header_dic gathers merchant, terminal, app code, signing serial, certificate path
            // and SM4 key from sys_config. It is passed as cfg to GenerateSign, EncryptData and
            // DecryptData, and two of its values are also copied into the request headers.
            g.xdic header_dic = new g.xdic();


            //证书配置
            header_dic["MerchantNo"] = sys_config["PartnerID"]; ;
            header_dic["TerminalId"] = sys_config["AgentID"];
            header_dic["appCode"] = sys_config["appid"];
            header_dic["signSn"] = sys_config["LogID"]; 
            header_dic["PfxFile"] = NoName.ApplicationPath + "\\" + (sys_config["SecretKey"] ?? "").ToString(); ;
            header_dic["sm4PrivateKey"] = sys_config["private_key"];


            // Turns a null transaction id (the unmatched-method case) into an empty string before
            // it is logged, merged and put into the URL.
            hxdic["_TransactionId"] = hxdic["_TransactionId"] ?? "";

            // _MCHJnlNo and the timestamp change on every call, so no two signed requests carry
            // the same journal number.
            hxdic["_MCHTimestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            hxdic["_MCHJnlNo"] = global::g.xapi.nonce();
            hxdic["_ChannelId"] = "OOBP";
            hxdic["_CifSeq"] = "-1";
            hxdic["_locale"] = "zh_CN";
            hxdic["_TerminalId"] = header_dic["TerminalId"];
            hxdic["_TerminalName"] = "xxx";//终端名称
            hxdic["_UserSeq"] = "-1";
            hxdic["_PreCheck"] = "false";

            // Per-method placeholder keys. Most are overwritten by the assignments starting at
            // ServiceType below, and any key still empty when the filter runs is removed.
            g.xdic postdata = new g.xdic();
            postdata["ServiceType"] ="";
            postdata["Version"] = "";
            postdata["Charset"] ="";
            postdata["MerchantNo"] ="";
            postdata["TradeNo"] = "";
            postdata["IndentId"] ="";
            postdata["Str"] = "";

            postdata["ServiceType"] ="";
            postdata["Version"] ="";
            postdata["Charset"] = "";
            postdata["MerchantNo"] = "";
            postdata["TradeNo"] = "";
            postdata["Str"] ="";

            postdata["ServiceType"] = "";
            postdata["Version"] ="";
            postdata["Charset"] ="";
            postdata["MerchantNo"] = "";
            postdata["TradeNo"] = "";
            postdata["IndentId"] = "";
            // Only the return method keeps OutRefundNo set to the scanned code; for the other
            // methods it is cleared again below.
            postdata["OutRefundNo"] = js["ScanPayNo"];
            postdata["TotalAmt"] = "???";
            // Amount in cents, truncated rather than rounded: a sum_pay of 12.349 gives 1234.
            postdata["RefundAmt"] = Math.Truncate(js.GetDecimal("sum_pay") * 100);
            postdata["OperNo"] = "";
            postdata["Channel"] = "";
            postdata["Str"] = "";
            postdata["DeviceLocation"] = "";
            postdata["AddtionInfo"] = "";

        

            postdata["ServiceType"] = "";
            postdata["Version"] = "";
            postdata["Charset"] = "";
            postdata["MerchantNo"] = "";
            postdata["TradeNo"] = "";
            postdata["OrderId"] = "";
            if (method != "return") postdata["OutRefundNo"] = "";
            postdata["RefundSourceId"] = "";
            postdata["Str"] ="";


           


            // These values are the ones actually sent; the whitelist filter then drops the keys
            // that do not belong to the chosen method.
            postdata["ServiceType"] = service_type;
            postdata["Version"] =  "2.0";
            postdata["Charset"] = "UTF-8"; ;
            postdata["MerchantNo"] = header_dic["MerchantNo"];
            postdata["MerchantName"] ="加盟门店";
            postdata["TradeNo"] = js["order_sn"];
            postdata["DeviceInfo"] = "";
            postdata["ProductDesc"] = subject;
            postdata["TerminalInfo"] = "";
            postdata["location"] = "";
            postdata["network_license"] = "";
            postdata["terminal_type"] = "02";
            postdata["terminal_id"] = "";
            postdata["serial_num"] = "";
            postdata["encrypt_rand_num"] = "";
            postdata["secret_text"] = "";
            postdata["app_version"] = "1.0";
            postdata["terminal_ip"] = "";
            postdata["mobile_country_cd"] = "";
            postdata["mobile_net_num"] = "";
            postdata["icc_id"] = "";
            postdata["location_cd1"] = "";
            postdata["lbs_num1"] = "";
            postdata["lbs_signal1"] = "";
            postdata["location_cd2"] = "";
            postdata["lbs_num2"] = "";
            postdata["lbs_signal2"] = "";
            postdata["location_cd3"] = "";
            postdata["lbs_num3"] = "";
            postdata["lbs_signal3"] = "";
            postdata["telecom_sys_id"] = "";
            postdata["telecom_net_id"] = "";
            postdata["telecom_lbs"] = "";
            postdata["telecom_lbs_signal"] = "";
            postdata["CommodityMsg"] = "";
            postdata["HbFqNum"] = "";
            postdata["HbFqSellerPercent"] = "";
            postdata["SubAppId"] = "";
            postdata["AddtionInfo"] = "";
            postdata["NeedReceipt"] = "";
            // Replaces the earlier placeholder TotalAmt with the sum_pay in cents, truncated.
            postdata["TotalAmt"] = Math.Truncate(js.GetDecimal("sum_pay") * 100);
            postdata["TerminalIp"] = "255.255.255.0";
            postdata["DeviceLocation"] = "";
            postdata["AuthCode"] = js["ScanPayNo"];//付款条码
            postdata["OrderCreateTime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The order expires two minutes after OrderCreateTime.
            postdata["Expiretime"] = DateTime.Now.AddMinutes(2).ToString("yyyyMMddHHmmss");
            postdata["OperNo"] = "";
            postdata["ShopNo"] = "";
            postdata["DeviceId"] = "";
            postdata["Tag"] = "";
            postdata["Str"] = global::g.xapi.nonce();



            // Walks a snapshot of the keys, so removing entries does not change the sequence being
            // enumerated. Empty values are dropped first, then keys missing from the whitelist.
            // For example, TotalAmt survives for createandpay and return but is dropped for query.
            s1 = "," + s1.ToLower() + ",";
            var ib_list = postdata.Keys.ToList();

            foreach (string k in ib_list)
            {
                if (postdata[k] == null || postdata[k].ToString() == String.Empty)
                    postdata.Remove(k);
                else if (!s1.Contains("," + k.ToLower() + ","))
                {
                     postdata.Remove(k);
                }
                else
                {
                    
                }
            }

            // These headers also take part in the signing string below. Content-Type is removed
            // before the post because the content type is passed separately.
            g.xdic header = new g.xdic();
            header["Content-Type"] = "application/json";
            header["charset"] = "UTF-8";


            // Envelope that is actually posted; signature and payload are added only after the
            // signing string has been built, so neither is part of what gets signed.
            g.xdic sheader = new g.xdic();
            sheader["channelSerialNo"] = DateTime.Now.Ticks.ToString();
            sheader["appCode"] = header_dic["appCode"];
            sheader["version"] = "1.0";
            sheader["signSn"] = header_dic["signSn"];
            sheader["deviceId"] = "123457";//终端设备编号
            sheader["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            sheader["algorithm"] = "SM3withSM2";



            // Body fields are copied after the header fields, so a body key with the same name
            // overrides the header value.
            g.xdic next = new g.xdic() ;
            foreach (var s in new g.xdic[] { hxdic, postdata })
                foreach (var kv in s)
                    next[kv.Key] = kv.Value;
            


            Jalmevik.External.cqbank.util.xdiccqbank xc = new Jalmevik.External.cqbank.util.xdiccqbank();
            // Later dictionaries override earlier ones on duplicate keys; the combined set is
            // sorted into the string that is signed.
            foreach (var s in new g.xdic[] { header, sheader,next })
                foreach (var kv in s)
                    xc[kv.Key] = kv.Value;



            string str1 = string.Empty;
            string json1 = string.Empty;
            g.xdic retjs = null;
            bool dns_error = false;

            try
            {
                str1 = Jalmevik.External.cqbank.util.Permutation.Sort(xc);
                var ret = GenerateSign(str1,header_dic);
                sheader["signature"] = ret;
                // The encrypted payload covers the merged header and body (next), not the envelope
                // headers.
                result = EncryptData(next, header_dic);
                sheader["payload"] = result;





                ls_url = string.Format("https://api.cqcbank.com/openapi/{0}", hxdic["_TransactionId"]); ;

                // str is assigned only here; if an exception occurs earlier, it is still empty and
                // the log write in finally fails inside its own catch.
                str = NoName.ApplicationPath + "\\ResultFiles\\";
                busdate = str + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(busdate)) System.IO.Directory.CreateDirectory(busdate);


                str = busdate + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";



                // The posted body is the envelope serialised to JSON, carrying signature and
                // payload.
                post_data = global::g.xjson.to_string(sheader);
                header.Remove("Content-Type");
                result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(ls_url, http_method, null, post_data, header, "application/json");
                retjs = global::g.xjson.to_object(result) as g.xdic;
                // Only code 000000 has its payload decrypted; for other codes the raw reply is
                // kept and is mapped to FAIL below.
                if (retjs.GetString("code") == "000000")
                {
                    json1 = DecryptData(retjs, header_dic);
                    retjs["payload"] = global::g.xjson.to_object(json1) as g.xdic;

                }
                else {

                }


            }
            catch (Exception ex)
            {
                // result is replaced with the error text so that the log file records it.
                result = ex.Message + "\r\n" + ex.StackTrace;

                // Only a failed name lookup during payment is turned into a reply object; every
                // other exception, and a DNS failure on any other method, propagates to the
                // caller.
                if (method == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") ||
                    ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    retjs = new g.xdic();
                    retjs["code"] = "DNS Error!";
                    retjs["err_msg"] = ex.Message.Replace("'", "");
                    dns_error = true;
                }
                else 
                    throw ex;


            }
            finally
            {
                // The log is written on success and on failure, and any error while writing it is
                // ignored. It holds the URL, the input, the transaction header, the filtered body,
                // the posted envelope, the raw result and the reply object.
                try
                {
                    System.IO.File.WriteAllText(str, ls_url + "\r\n\r\n" +
                    global::g.xjson.to_string(js) + "\r\n\r\nheader:\r\n" +
                    global::g.xjson.to_string(hxdic) + 
                    "\r\n\r\ndata:\r\n" +
                    global::g.xjson.to_string(postdata) +
                    "\r\n\r\npost:\r\n" +
                        post_data + "\r\n\r\nResult:\r\n" + result + "\r\n\r\npayload:\r\n" + global::g.xjson.to_string(retjs)
                        + "\r\n\r\n", Encoding.Default);
                }
                catch { }
            }
            if (!dns_error)
            {
                // Restores the chosen total into js, overwriting whatever the cur_pay fallback
                // read from it.
                js.SetItem("SaleMoney", total_money);

                if (result == null || result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            //再处理返回
            ret_code = retjs.GetString("code");

            // Set on the outer reply; on success retjs is replaced by the decrypted payload, so
            // this default survives only on the non-success paths.
            retjs["Status"] = "01";

            switch (ret_code)
            {
                case "000000":
                    ret_code = "OK";
                    // From here on, retjs is the decrypted payload rather than the envelope.
                    retjs = retjs["payload"] as g.xdic;
                    break;

                case "DNSERROR":
                    ret_code = "FAIL";
                    retjs["code"] = "FAIL";
                    retjs["order_status"] = "FAIL";
                    retjs["order_status"] = "ORDER_FAIL";
                    retjs["trade_status"] = "ORDER_FAIL";
                    retjs["result_code"] = "ORDER_FAIL";
                    retjs["result_message"] = "支付服务器无法访问!";
                    retjs["subMsg"] = "支付服务器无法访问!";
                    break;
                default:
                    ret_code = "FAIL";
                    retjs["order_status"] = method == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    retjs["trade_status"] = "ORDER_FAIL";
                    break;

            }


            if (ret_code == "OK")
            {
                // The payload is null when the decrypted JSON is not an object; an empty
                // dictionary lets the status mapping continue.
                retjs = retjs == null ? new g.xdic() : retjs;

                // NeedQuery=Y takes priority and means the payer has not finished yet.
                if (retjs.GetString("NeedQuery") == "Y")
                {
                    ret_code = "USERPAYING";
                }
                else if (method == "createandpay" && retjs.GetString("PayResult") == "0" && retjs.GetString("ResultCode") == "0")
                {
                    // A payment counts as complete only when PayResult and ResultCode are both 0.
                    ret_code = "SUCCESS";
                }
                else if (retjs.GetString("TranStatus") == String.Empty
                    && retjs.GetString("ResultCode") == "0"
                    && ",close,cancel,return_query,".Contains("," + method + ","))
                {
                    ret_code = "SUCCESS";
                }
                else
                    ret_code = retjs.GetString("TranStatus");


                // Checked only when no status was derived, so an explicit TranStatus is never
                // reinterpreted.
                if (ret_code == string.Empty && retjs.GetString("ErrMsg").StartsWith("订单不存在")) ret_code = "NOTFOUND";


                switch (ret_code)
                {
                    case "REVOKED_ERROR":
                        // If js already carries a pay_time longer than 6 characters, a failed
                        // revoke is treated as an already paid order; otherwise it falls through
                        // to the waiting case.
                        if (js.GetString("pay_time").Length > 6)
                        {
                            ret_code = "OK";
                            retjs["code"] = "SUCCESS";
                            retjs["Status"] = "00";
                            retjs["order_status"] = "SUCCESS";
                            retjs["trade_status"] = "TRADE_SUCCESS";
                            break;
                        }
                        else
                            goto case "";
                    case "":
                    case "USERPAYING":
                        ret_code = "WAIT";

                        // A query still waiting 3 minutes after busdate is given up: with busdate
                        // 10:00:00, a query at 10:03:00 returns FAIL and one at 10:02:59 returns
                        // WAIT. The break leaves the whole switch.
                        if (method == "query")
                        {
                            post_data = Jalmevik.Forest.ForestJson.GetItem(js, "busdate");
                            if (Jalmevik.Forest.base_function.IsDateTime(post_data))
                                if (DateTime.Now >= DateTime.Parse(post_data).AddMinutes(3))
                                {
                                    ret_code = "FAIL";
                                    retjs["code"] = "FAIL";
                                    retjs["order_status"] = "FAIL";
                                    retjs["trade_status"] = "TRADE_CLOSED";
                                    break;
                                }
                        }

                        retjs["code"] = "WAIT_BUYER_PAY";
                        retjs["order_status"] = "TRADE_SUCCESS";
                        retjs["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    // Success statuses also carry the request total back as total_amount and
                    // SaleMoney.
                    case "SUCCESS":
                    case "REFUND_SUCCESS":
                    case "REFUND":
                        ret_code = "OK";
                        retjs["code"] = "SUCCESS";
                        retjs["Status"] = "00";
                        retjs["order_status"] = "SUCCESS";
                        retjs["trade_status"] = "TRADE_SUCCESS";
                        retjs["total_amount"] = total_money;
                        retjs["SaleMoney"] = total_money;  
                        break;
                    case "CLOSED":
                    case "REVOKED":
                        ret_code = "FAIL";
                        retjs["code"] = "FAIL";
                        retjs["order_status"] = "FAIL";
                        retjs["order_status"] = "ORDER_FAIL";
                        retjs["trade_status"] = "TRADE_CLOSED";
                        break;
                    // These statuses report ORDER_FAIL instead of FAIL.
                    case "NOTFOUND":
                    case "REFUND_FAIL":
                    case "NOTPAY":
                    case "PAYERROR":
                    case "REVERSE":
                        ret_code = "ORDER_FAIL";
                        retjs["code"] = "ORDER_FAIL";
                        retjs["order_status"] = "ORDER_FAIL";
                        retjs["trade_status"] = "ORDER_FAIL";
                        break;
                    default:
                        ret_code = "FAIL";
                        retjs["code"] = "FAIL";
                        retjs["order_status"] = "FAIL";
                        retjs["order_status"] = method =="createandpay" ? "ORDER_FAIL": "FAIL";
                        retjs["trade_status"] = "ORDER_FAIL";
                        break;
                }
            }


            // Applied to whichever object retjs is by now, the envelope or the payload, so the
            // caller always finds retcode, amounts, message and payment source.
            retjs["retcode"] = ret_code;
            retjs["SaleMoney"] = total_money;
            retjs["total_amount"] = total_money;
            // ErrMsg is copied into both Message and sub_msg; a reply without ErrMsg leaves them
            // empty.
            PayType = retjs.GetString("ErrMsg");
            retjs["Message"] = PayType;
            retjs["sub_msg"] = PayType;
            retjs["PayMent"] = ls_paySrcFlag;
            // A successful cancel overrides Status with 09 and a cancelled-order message.
            if (method == "cancel")
            {
                if (ret_code == "OK")
                {
                    retjs["Status"] = "09";
                    retjs["Message"] = "订单已取消!";
                }
            }



            return retjs;
        }


        // 加载外部dll
        public String GenerateSign(String str1, g.xdic cfg)
        {

            string path = string.Empty;
            path = NoName.ApplicationPath + "\\SMx.dll";
            if (!System.IO.File.Exists(path)) throw new Exception("系统运行库文件不存在!");

            if (__make == null)
            {
                var DLL = System.Reflection.Assembly.LoadFile(path);
                var tp = DLL.GetType("SMx.cqbank");
                sobj = System.Activator.CreateInstance(tp);
                __make = tp.GetMethod("GenerateSign",
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.InvokeMethod |
                    System.Reflection.BindingFlags.Public);
            }
            if (__make == null) throw new Exception("系统运行库加载失败!");

            return __make.Invoke(sobj, new object[] { str1, cfg }) as String;

        }


        // 加载外部dll
        public String EncryptData(g.xdic request, g.xdic cfg)
        {

            string path = string.Empty;
            path =  NoName.ApplicationPath + "\\SMx.dll";
            if (!System.IO.File.Exists(path)) throw new Exception("系统运行库文件不存在!");

            if (__Encrypt == null)
            {
                var DLL = System.Reflection.Assembly.LoadFile(path);
                var tp = DLL.GetType("SMx.cqbank");
                sobj = System.Activator.CreateInstance(tp);
                __Encrypt = tp.GetMethod("Encrypt",
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.InvokeMethod |
                    System.Reflection.BindingFlags.Public);
            }
            if (__Encrypt == null) throw new Exception("系统运行库加载失败!");

            return __Encrypt.Invoke(sobj, new object[] { request, cfg }) as String;

        }

        /// <summary>
        /// Same loading scheme again, caching the Decrypt method. It receives the whole reply
        /// object, and its string result is parsed as JSON by OnlinePay.
        /// </summary>
        public String DecryptData(g.xdic request, g.xdic cfg)
        {

            string path = string.Empty;
            path = NoName.ApplicationPath + "\\SMx.dll";
            if (!System.IO.File.Exists(path)) throw new Exception("系统运行库文件不存在!");

            if (__Decrypt == null)
            {
                var DLL = System.Reflection.Assembly.LoadFile(path);
                var tp = DLL.GetType("SMx.cqbank");
                sobj = System.Activator.CreateInstance(tp);
                __Decrypt = tp.GetMethod("Decrypt",
                    System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.InvokeMethod |
                    System.Reflection.BindingFlags.Public);
            }
            if (__Decrypt == null) throw new Exception("系统运行库加载失败!");

            return __Decrypt.Invoke(sobj, new object[] { request, cfg }) as String;

        }



        /// <summary>
        /// Any Func other than return_query becomes query. order_sn is always replaced with billid,
        /// so the trade number sent is the bill id, and a billid under 10 characters is replaced by
        /// a generated number.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            var ret = OnlinePay(js);
            return ret;
        }


        /// <summary>
        /// Forces the cancel method, which sends the reversal service with billid as the trade
        /// number.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            var ret = OnlinePay(js);
            return ret;
        }

        /// <summary>
        /// For an exception with the message timeout, the text is
        /// "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            var ret = string.Empty;


            ret = "FAIL\n";
            ret += "Status:01,Message:" + ex.Message;
            return ret;
        }
        #endregion


        /// <summary>
        /// Hands the raw input to DllExecuteOnlinePay and returns its string unchanged.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
