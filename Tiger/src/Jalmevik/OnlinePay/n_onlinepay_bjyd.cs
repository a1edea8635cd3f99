/*
 * Turns a payment request dictionary into a signed JSON message for a scan-to-pay gateway, sends
 * it, and maps the gateway's reply to a common result dictionary. OnlinePay does all of the work.
 * GetOnlinePayResult and OnlinePayCancel only set the function code in the input and call it
 * again. OnlinePay first fills in missing input values, such as the order number, amount and
 * organ, then works out the pay type from the scanned code. Next it builds one dictionary holding
 * the fields for every function and keeps only the ones listed for the chosen function. It signs
 * the remaining fields with GenerateSign, posts them, writes a log file, and translates the
 * response code into status fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Jalmevik.Forest;
using System.IO;
using g;
using System.Data;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_bjyd : n_onlinepay
    {
        /// <summary>
        /// Merchant settings read only when sys_config is null. In that case the request fields
        /// BussId, MerId, TermId and private_key are not filled, so they come out empty and are
        /// dropped from the request.
        /// </summary>
        internal string merchant_no { get; set; }
        internal string terminal_id { get; set; }
        internal String AppSecret { get; set; }
        internal string terminal_location { get; set; }
        internal string sub_appid { get; set; }
        internal string url
        {
            get;
            set;
        } =
            "https://pay.lcsw.cn/lcsw";
        public n_onlinepay_bjyd()
        {
            this.InterFaceType = "扫呗支付";
        }
        /// <summary>
        /// Static, so every instance shares it. When non-null it takes priority over the subject
        /// from Options and over the fixed default text.
        /// </summary>
        public static string Subject { get; set; }
        /// <summary>
        /// Input js is changed in place: subject, nonce_str, order_sn, cur_pay, organ and SaleMoney
        /// may be written back to it. Returns a new dictionary with Status ("00" on success, "09"
        /// on a successful cancel, otherwise "01") plus code, order_status, trade_status, retcode,
        /// Message and PayMent.
        /// </summary>
        public override Object OnlinePay(xdic js)
        {
            String req = String.Empty; String retstr = String.Empty; String sign = String.Empty;

            String response = String.Empty; String sJson = String.Empty;
            String method = "POST"; String json = String.Empty; String ls_spbz = String.Empty,
            ls_subject = String.Empty, ls_structured = String.Empty, ls_authcode = String.Empty, lb = String.Empty, ls_agent = String.Empty,
           ls_partner = String.Empty, ls_notifyurl = String.Empty, ls_notifyurl_jump = String.Empty;
            String ls_total = String.Empty, ls_traceno = String.Empty, error_code = String.Empty, ls_receid = String.Empty,
                ls_devtype = String.Empty, ls_sign = String.Empty, ls_payls = String.Empty, ls_oldpayls = String.Empty, ls_curpay = String.Empty;
            String ls_type = string.Empty, ls_busdate = String.Empty;
            Double ld_total = 0;
            String ls_pfunccode = string.Empty, error_message = string.Empty, error_message1 = string.Empty, error_desc = string.Empty;
            String custom_order = string.Empty;
            String ls_organ = string.Empty, ls_automent = string.Empty;
            String retfile = String.Empty;
            xdic rq = new xdic(), p = new xdic();
            xdic pg = null;
            String result = string.Empty;
            String stream = string.Empty;
            DateTime api_start_time = DateTime.Now;
            bool lb_dnserror = false;

            // Subject comes from the static Subject, then the WeiXin/subject option, then a fixed
            // default text.
            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty && Options != null) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            String TranId = js.GetItem("payment");
            js.SetItem("subject", ls_subject);
            // The nonce is the first 32 characters of the generated GUID with its dashes removed,
            // followed by the current tick count.
            js.SetItem("nonce_str", (base_function.GenerateGUID().Replace("-", "") + System.DateTime.Now.Ticks.ToString()).Substring(0, 32));
            ls_total = js.GetItem("SaleMoney");
            if (ls_total == string.Empty || !base_function.IsNumber(ls_total))  ls_total = js.GetItem("sum_pay");
            ls_traceno = js.GetItem("order_sn");
            // The 20-character limit is checked on the supplied order_sn before the billid
            // fallback below is applied.
            if (ls_traceno.Length > 20) throw new Exception("订单号长度超长!");
            if(ls_traceno== string.Empty)
            {
                ls_traceno = js.GetItem("billid");
                js["order_sn"] = ls_traceno;
            }
            // Func takes priority over PayType. Callers such as GetOnlinePayResult set both, so
            // either key selects the function.
            ls_pfunccode = js.GetItem("Func");
            if (ls_pfunccode == string.Empty) ls_pfunccode = js.GetItem("PayType");
           
            // cur_pay is taken from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total. An existing cur_pay is never replaced.
            if(js.GetItem("cur_pay") == string.Empty)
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
            // Order numbers shorter than 10 characters are replaced by a 20-character one. For
            // example, an 18-digit tick count gets the first 2 characters of the yyyyMMddHHmmssfff
            // timestamp in front of it, giving 20 characters.
            if (ls_traceno.Length < 10)
            {
                ls_traceno = System.DateTime.Now.Ticks.ToString();
                custom_order = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_traceno.Length);
                ls_traceno = custom_order + ls_traceno;
                js.SetItem("order_sn", ls_traceno);
            }
            // ls_organ keeps the value read here from js. The two checks below test this value,
            // not what SetItem writes.
            ls_organ = js.GetItem("organ");
            if (ls_organ == string.Empty && Options != null)
            {
                js.SetItem("organ", Options.GetString("Main", "Organ"));
            }
            if (ls_organ == string.Empty) js.SetItem("organ", "0000");
            string scanno=js.GetItem("ScanPayNo");
            // The first two digits of the scanned code choose the pay type: "28" gives
            // ZFBA/201001, "10" to "15" give WEIX/201002 and "62" gives UPAY/201012. Any other
            // prefix leaves TranId as it came from "payment".
            if(scanno!=string.Empty)
            {
                switch(scanno.Substring(0,2))
                {
                    case "28":TranId = "支付宝";
                        p["payType"] = "ZFBA";p["TranId"] = "201001"; break;
                    case "10":case "11":case "12":case "13":case "14":case "15":
                        TranId = "微支付"; p["payType"] = "WEIX";p["TranId"] = "201002";
                        break;
                    case "62": TranId = "银联云闪付";
                        p["payType"] = "UPAY";p["TranId"] = "201012"; 
                        break;
                }
            }
            // OldTranId starts as the scan-derived TranId. The switch below overrides it when
            // TranId names one of the three known channels.
            p["OldTranId"] = p["TranId"];
            switch (TranId)
            {
                case "支付宝":
                    p["OldTranId"] = "201001";
                    p["payType"] = "ZFBA";
                    p["OldPayType"] = "ZFBA";
                    break;
                case "微信":
                case "微支付":
                    p["OldTranId"] = "201002";
                    p["OldPayType"] = "WEIX";
                    p["payType"] = "WEIX";
                    break;
                case "银联云闪付":
                    p["OldTranId"] = "201012";
                    p["OldPayType"] = "UPAY";
                    p["payType"] = "UPAY";
                    break;
            }

            switch (ls_pfunccode)
            {
                case "createandpay":
                    ls_curpay = js.GetItem("cur_pay");
                    if (ls_curpay == string.Empty || !base_function.IsNumber(ls_curpay))throw new Exception("微支付不允许空刷！");
                    ld_total = double.Parse(ls_curpay);
                    if (ld_total <= 0) throw new Exception("收银金额错误！");
                    ls_curpay = js.GetItem("cur_pay");
                    if (base_function.IsNumber(ls_curpay)) js["Total"]= ls_curpay;
                    req = "MagVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StarNo,PayLs,TraceNo,BatchNo,PayType,"+
                        "AuthCode,TranAmt,CcyCode,Body,MerOrderNo,PayValidTime,DeviceType,EncryptRandom,SecretText,NetworkLicense,"+
                        "Attach,Sign";
                    break;
                case "query":
                case "refresh":
                    req = "MsgVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StorNo,PayLs,TraceNo,BatchNo,OldPayType,"+
                        "OldTranId,OldPayLs,OldTranAmt,OldCcyCode,RespCode,OperNo,Sign,";
                    p["TranId"] = "201006";
                    break;
                case "close":
                case "cancel":
                    req = "MsgVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StorNo,PayLs,TraceNo,BatchNo,MerOrderNo,"+
                        "OldPayType,OldTranId,OldOrderNo,OldPayVounum,OperNo,Attach,Sign";
                    p["TranId"] = "201004";
                    break;
                case "return":
                    req = "MsgVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StorNo,PayLs,TraceNo,BatchNo,MerOrderNo,OldPayType,"+
                            "OldBankDate,OldOrderNo,OldPayVounum,RefundOrderNo,RefundAmt,OperNo,Attach,Sign";
                    p["TranId"] = "201005";
                    break;
                case "return_query":
                    req = "MsgVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StorNo,PayLs,TraceNo,BatchNo,OldPayType,OldTranId,"+
                            "OldPayLs,OldTranAmt,OldCcyCode,RespCode,RespMsg,OperNo,Sign,";
                    p["TranId"] = "201007";
                    break;
            }

            xdic si = new xdic();
            // Settings come either from the instance properties or from sys_config. Only the
            // sys_config branch supplies the keys used for the request and the signing key.
            if (sys_config == null)
            {
                si["merchant_no"] = merchant_no;
                si["terminal_id"] = terminal_id;
                si["terminal_location"] = terminal_location;
                si["sub_appid"] = sub_appid;
                ls_partner = AppSecret;
            }
            else
            {
                si["BussId"] = sys_config["appid"];
                si["MerId"] = sys_config["PartnerID"];
                si["TermId"] = sys_config["AgentID"];
                si["public_key"] = sys_config["public_key"];
                si["private_key"] = sys_config["private_key"];
            }
            p["MsgVer"] = string.Empty;
            p["InDate"] = string.Empty;
            p["InTime"] = string.Empty;
            p["BussId"] = string.Empty;
            p["MerTp"] = string.Empty;
            p["Drctn"] = string.Empty;
            p["MerId"] = string.Empty;
            p["TermId"] = string.Empty;
            p["StorNo"] = string.Empty;
            p["PayLs"] = string.Empty;
            p["TraceNo"] = string.Empty;
            p["BatchNo"] = string.Empty;
            p["MerOrderNo"] = string.Empty;            
            p["OldPayType"] = p["PayType"] == null ? "" : p["PayType"];
            if (p["OldTranId"] == null) p["OldTranId"] = "";          
            p["OldOrderNo"] = string.Empty;
            p["OldPayVounum"] = string.Empty;
            p["OperNo"] = string.Empty;
            p["Attach"] = string.Empty;
            p["Sign"] = string.Empty;


            p["MsgVer"] = string.Empty;
            p["InDate"] = string.Empty;
            p["InTime"] = string.Empty;
            p["BussId"] = string.Empty;
            p["MerTp"] = string.Empty;
            p["Drctn"] = string.Empty;
            p["MerId"] = string.Empty;
            p["TermId"] = string.Empty;
            p["StorNo"] = string.Empty;
            p["PayLs"] = string.Empty;
            p["TraceNo"] = string.Empty;
            p["BatchNo"] = string.Empty;
            p["MerOrderNo"] = js["ScanPayNo"];
            p["OldPayType"] = p["PayType"] == null ? "" : p["PayType"];
            if (ls_pfunccode == "return")
            {
                try
                {
                    // The original bank date is read from the last four characters of ScanPayNo as
                    // MMdd in the current year. If that date is after today, it is moved back one
                    // year before being formatted as yyyyMMdd. Any parse failure falls back to
                    // busdate.
                    p["Old_BankDate"] = g.xapi.right(js.GetString( "ScanPayNo"), 4);
                    p["Old_BankDate"] = System.DateTime.Now.Year.ToString() + "-" + p.GetString("Old_BankDate").Substring(0, 2) + "-" + g.xapi.right(p.GetString("Old_BankDate"), 2);
                    if (p.GetDateTime("Old_BankDate") > DateTime.Today) p["Old_BankDate"] = p.GetDateTime("Old_BankDate").AddYears(-1);
                    p["OldBankDate"] = p.GetDateTime("Old_BankDate").ToString("yyyyMMdd");
                }
                catch
                {
                    p["OldBankDate"] = js.GetDateTime("busdate").ToString("yyyyMMdd");
                }
            }
            p["OldOrderNo"] = string.Empty;
            p["OldPayVounum"] = string.Empty;
            p["RefundOrderNo"] = ls_traceno;
            // Amounts are sent in hundredths as 12 zero-padded digits. For example, a cur_pay of
            // 12.34 becomes 1234, which becomes "000000001234".
            p["RefundAmt"] = (js.GetDecimal("cur_pay") * 100).ToString("0").PadLeft(12, '0');
            p["OperNo"] = string.Empty;
            p["Attach"] = string.Empty;
            p["Sign"] = string.Empty;
            p["OldOrderNo"] = js["ScanPayNo"];

            p["MsgVer"] = string.Empty;
            p["InDate"] = string.Empty;
            p["InTime"] = string.Empty;
            p["BussId"] = string.Empty;
            p["MerTp"] = string.Empty;
            p["Drctn"] = string.Empty;
            p["MerId"] = string.Empty;
            p["TermId"] = string.Empty;
            p["StorNo"] = string.Empty;
            p["PayLs"] = string.Empty;
            p["TraceNo"] = string.Empty;
            p["BatchNo"] = string.Empty;
            p["OldPayType"] = p["PayType"] == null ? "" : p["PayType"];
             if (p["OldTranId"] == null) p["OldTranId"] = "";           
            p["OldPayLs"] = js["billid"];
            p["OldTranAmt"] = (js.GetDecimal("cur_pay") * 100).ToString("0").PadLeft(12, '0');
            p["OldCcyCode"] = "156";
            p["RespCode"] = string.Empty;
            p["OperNo"] = string.Empty;
            p["Sign"] = string.Empty;

            p["MsgVer"] = string.Empty;
            p["InDate"] = string.Empty;
            p["InTime"] = string.Empty;
            p["BussId"] = string.Empty;
            p["MerTp"] = string.Empty;
            p["Drctn"] = string.Empty;
            p["MerId"] = string.Empty;
            p["TermId"] = string.Empty;
            p["StorNo"] = string.Empty;
            p["PayLs"] = string.Empty;
            p["TraceNo"] = string.Empty;
            p["BatchNo"] = string.Empty;
            p["OldPayType"] = p["PayType"] == null ? "" : p["PayType"];
            if (p["OldTranId"] == null) p["OldTranId"] = "";           
            p["OldPayLs"] = js["billid"];
            p["OldTranAmt"] = (js.GetDecimal("cur_pay") * 100).ToString("0").PadLeft(12, '0');
            p["OldCcyCode"] = "156";
            p["RespCode"] = string.Empty;
            p["RespMsg"] = string.Empty;
            p["OperNo"] = string.Empty;
            p["Sign"] = string.Empty;

            // This final block sets the values that apply to every function. PayLs, TraceNo and
            // BatchNo come from the current clock, while InDate and InTime come from busdate.
            p["MagVer"] = "1000";
            p["MsgVer"] = "1000";
            p["InDate"] = js.GetDateTime("busdate").ToString("yyyyMMdd");
            p["InTime"] = js.GetDateTime("busdate").ToString("HHmmss");
            p["TranId"] = p["TranId"] == null ? "" : p["TranId"];
            p["BussId"] = si["BussId"];
            p["MerTp"] = "01";
            p["Drctn"] = "11";
            p["MerId"] = si["MerId"];
            p["TermId"] = si["TermId"];
            p["StorNo"] = string.Empty;
            p["PayLs"] = DateTime.Now.ToString("yyyyMMdd") + xapi.nonce();
            p["TraceNo"] = DateTime.Now.ToString("HHmmss");
            p["BatchNo"] = DateTime.Now.ToString("yyMMdd");
            p["PayType"] = p["PayType"] == null ? "" : p["PayType"];
            p["AuthCode"] = js["ScanPayNo"];
            p["TranAmt"] = (js.GetDecimal("cur_pay") * 100).ToString("0").PadLeft(12, '0');
            p["CcyCode"] = "156";
            p["Body"] = string.Empty;
            p["MerOrderNo"] = ls_traceno;
            // The payment stays valid until two minutes after busdate.
            p["PayValidTime"] = js.GetDateTime("busdate").AddMinutes(2);
            p["DeviceType"] = "13";
            p["EncryptRandom"] = string.Empty;
            p["SecretText"] = string.Empty;
            p["NetworkLicense"] = string.Empty;
            p["Attach"] = string.Empty;
            p["OperNo"] = js["receid"];            
            p["Sign"] = string.Empty;

            // The bill id goes into a different field depending on the function: PayLs for pay and
            // refund, OldPayLs for the two query functions, and OldOrderNo for close and cancel.
            if (ls_pfunccode == "createandpay" || ls_pfunccode == "return")
            {
                p["PayLs"] = js.GetString("billid");
            }
            else if (ls_pfunccode == "query" || ls_pfunccode == "return_query")
            {
                p["OldPayLs"] = js.GetString("billid");
            }
            else if (ls_pfunccode == "close" || ls_pfunccode == "cancel")
            {
                p["OldOrderNo"] = js.GetString("billid");
            }
            if(ls_pfunccode=="return")
            {
                p["MerOrderNo"] = string.Empty;
            }

            // Matching is case-insensitive. A trailing comma in req only adds an empty name, which
            // matches nothing. Fields that are null or empty are also removed, so the empty-string
            // placeholders above are never sent.
            string[] ls_req = req.ToLower().Split(',');
            string[] array1 = p.Keys.ToArray();
            foreach (string key in array1)
            {
                if (!ls_req.Contains(key.ToLower())) p.Remove(key);
                if (p[key] == null || p[key].ToString() == string.Empty) p.Remove(key);
            }
            
            // The signature must be computed after filtering, because GenerateSign reads the
            // filtered p.
            sign = GenerateSign(p,si.GetString("private_key"));
            p["sign"] = sign;
            string api = "https://www.yadapayment.com:10001/merfpay";

            try
            {
                retfile = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(retfile)) Directory.CreateDirectory(retfile);
                retfile = retfile + ls_traceno + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";

                api_start_time = System.DateTime.Now;
                json = g.xjson.to_string(p);
                // The JSON body is posted with GBK encoding, and the raw response text is kept in
                // result.
                result = n_httpobject.GetWebMethodResult(api, method, null, json, "", "application/json", 2, Encoding.GetEncoding("GBK"));
            }
            catch (Exception e)
            {
                result = e.Message + "\r\n\r\n" + e.StackTrace;
                // Only a name-resolution failure during createandpay is turned into a result. It
                // becomes a synthetic reply with RespCode DNSERROR, which the switch below maps to
                // FAIL. All other exceptions are rethrown after the log is written.
                if (ls_pfunccode == "createandpay" && (e.Message.StartsWith("未能解析此远程名称") || e.Message.StartsWith("The remote name could not be resolve")))
                {
                    pg = new xdic();
                    pg["RespCode"] = "DNSERROR";
                    pg["RespMsg"] = "订单创建失败:" + e.Message.Replace("'", "");
                    lb_dnserror = true;
                }
                else throw e;
            }
            finally
            {
                try
                {
                    // Errors while writing the log are swallowed so they cannot hide the payment
                    // outcome.
                    System.IO.File.WriteAllText(retfile, api + "\r\n\r\ndata:\r\n" + g.xjson.to_string(js) + "\r\n\r\nStart:" + api_start_time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nRequest:\r\n" + json + "\r\n\r\nResult:\r\n" + result + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch { }
            }
           
            if (!lb_dnserror)
            {
                js.SetItem("SaleMoney", ls_total);
                // A reply shorter than 10 characters is treated as no result. The exception
                // message asks the operator to press a key and fetch the result again.
                if (result == null || result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                pg = g.xjson.to_object(result) as xdic;
            }
            xdic data = new xdic();
            data["Status"] = "01";
            // The query function reads OldRespCode instead of RespCode. ErrorCode is used when the
            // chosen code is empty.
            string ls_retcode = pg.GetString("RespCode").ToUpper();
            if (ls_pfunccode == "query") ls_retcode = pg.GetString("OldRespCode");
            if (string.IsNullOrEmpty(ls_retcode)) ls_retcode = pg.GetString("ErrorCode");
            switch (ls_retcode)
            {
                case "000000":
                    ls_retcode = "OK";
                    data["code"] = "SUCCESS";
                    data["Status"] = "00";
                    data["order_status"] = "SUCCESS";
                    data["trade_status"] = "TRADE_SUCCESS";
                    data["total_amount"] = ls_total;
                    data["SaleMoney"] = ls_total;
                    break;
                case "SP0050":
                case "SP0010":
                case "SP0027":
                case "1000":
                case "DNSERROR":
                    ls_retcode = "FAIL";
                    data["code"] = "FAIL";
                    data["order_status"] = "FAIL";
                    data["order_status"] = "ORDER_FAIL";
                    data["trade_status"] = "ORDER_FAIL";
                    // The gateway's return_msg is stripped of double quotes, backslashes and
                    // apostrophes. A fixed failure text is used when it is empty.
                    pg["result_message"] = pg.GetString("return_msg") == string.Empty ? "交易失败!" : pg.GetString("return_msg").Replace("\"", "").Replace("\\", "").Replace("'", "");
                    break;
                case "NOTFOUND":
                    ls_retcode = "ORDER_FAIL";
                    data["code"] = "ORDER_FAIL";
                    data["order_status"] = "ORDER_FAIL";
                    data["trade_status"] = "ORDER_FAIL";
                    break;
                case "888888":
                case "999999":
                case "USERPAYING":
                // Any code not listed above, including an empty one, counts as still waiting.
                default:
                    ls_retcode = "WAIT";
                    // Only the query function can time out. Once three minutes have passed since
                    // busdate, the waiting state becomes FAIL/TRADE_CLOSED, and the break leaves
                    // the switch before the WAIT values are set.
                    if (ls_pfunccode == "query")
                    {
                        ls_busdate = Jalmevik.Forest.ForestJson.GetItem(js, "busdate");
                        if (Jalmevik.Forest.base_function.IsDateTime(ls_busdate))
                        {
                            if (DateTime.Now >= DateTime.Parse(ls_busdate).AddMinutes(3))
                            {
                                ls_retcode = "FAIL";
                                data["code"] = "FAIL";
                                data["order_status"] = "FAIL";
                                data["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                    }
                    data["code"] = "WAIT_BUYER_PAY";
                    data["order_status"] = "TRADE_SUCCESS";
                    data["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            data["retcode"] = ls_retcode;
            // Message uses result_message, which is set only in the FAIL branch, and falls back to
            // the gateway's ErrorMsg.
            error_message = pg.GetString("result_message") == string.Empty ? pg.GetString("ErrorMsg") : pg.GetString("result_message");
            data["Message"] = error_message;
            data["sub_msg"] = error_message;
            // PayMent reports the channel name resolved from "payment" or from the scan prefix.
            data["PayMent"] = TranId;
            if (ls_pfunccode == "cancel")
            {
                if (ls_retcode == "OK")
                {
                    data["Status"] = "09";
                    data["Message"] = "订单已取消!";
                }
            }
            return data;
        }

        public override Object GetOnlinePayResult(xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            return OnlinePay(js);
        }

        /// <summary>
        /// Runs OnlinePay with the cancel function, which sends TranId 201004. A successful reply
        /// is reported with Status "09".
        /// </summary>
        public override Object OnlinePayCancel(xdic js)
        {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            return OnlinePay(js);
        }

        /// <summary>
        /// Formats an exception as "FAIL" on the first line, then "Status:01,Message:&lt;exception
        /// message&gt;".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ret = string.Empty;

            ret = "FAIL\n";
            ret += string.Format("Status:01,Message:{0}", ex.Message);

            return ret;
        }

        /// <summary>
        /// Passes the input unchanged to the inherited DllExecuteOnlinePay and returns its string.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
        /// <summary>
        /// Joins the values of MerId, TermId, Payls and TraceNo with "|" and signs the result with
        /// RSASign. The second argument is passed on as the key; OnlinePay passes the configured
        /// private key. For example, MerId "M1" and TermId "T1" give
        /// "M1|T1|&lt;Payls&gt;|&lt;TraceNo&gt;". The loop always runs four times, so removing the
        /// last character only drops the trailing "|".
        /// </summary>
        public override string GenerateSign(xdic rq, string as_apb_nonce)
        {
            string result = string.Empty;
            StringBuilder sb = new StringBuilder();
            result = "MerId|TermId|Payls|TraceNo";
            string[] ssignitems = result.Split('|');
            foreach (string s in ssignitems)
            {
                sb.Append(rq.GetString(s)).Append("|");
            }
            sb.Length--;
            result = RSASign(sb.ToString(), as_apb_nonce, "RSA","");

            return result;
        }
    }

}
