/*
 * Builds, signs and sends scan-to-pay requests to one acquiring gateway, then maps its JSON reply
 * onto the status fields that callers read. OnlinePay does all the work: it fills defaults into
 * the incoming xdic, picks a service name and a list of allowed fields from the Func or PayType
 * operation, merges common and per-call fields, drops any that are not allowed or are empty, signs
 * the wrapped request and posts it. GetOnlinePayResult and OnlinePayCancel only set the operation
 * and the order number, then call OnlinePay. Signing and verification call methods loaded by
 * reflection from a library file beside the application. The loaded instance and method handles
 * are static, so every instance shares them, and GenerateSign must run before VerifySign.
 */
using System;
using System.Linq;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 云南农信
    /// </summary>
    public class n_onlinepay_ynnx : n_onlinepay
    {
        /// <summary>
        /// Instance of the reflected library type, created by GenerateSign; VerifySign calls
        /// methods on it, so it needs GenerateSign to have run first.
        /// </summary>
        private static object sobj;
        /// <summary>
        /// Cached handle to the library's signing method; it stays null until the first
        /// GenerateSign call.
        /// </summary>
        private static System.Reflection.MethodInfo __make;
        /// <summary>
        /// Cached handle to the verification method, looked up on the type of sobj at the first
        /// VerifySign call.
        /// </summary>
        private static System.Reflection.MethodInfo _verifySign;

        #region 配置参数
        /// <summary>
        /// Sent as merId in every request.
        /// </summary>
        internal string merId { set; get; }
        /// <summary>
        /// 终端号
        /// </summary>
        public string termNo { set; get; }

        /// <summary>
        /// 调用商户私钥
        /// </summary>
        internal string private_key { set; get; }
        /// <summary>
        /// 调用商户公钥
        /// </summary>
        internal string public_key { set; get; }
        /// <summary>
        /// Key passed to VerifySign to check the signature the gateway returns; public_key is only
        /// written to the log file.
        /// </summary>
        internal string verify_key { set; get; }
        /// <summary>
        /// Sent unchanged as the ynrcc-cert request header, next to the signature.
        /// </summary>
        internal string client_cert { set; get; }
        #endregion


        /// <summary>
        /// Runs one gateway call for the operation named in Func, or in PayType when Func is empty,
        /// and returns the reply xdic with retcode set. An unknown operation leaves the field list
        /// empty, so every field is filtered out. A name-resolution failure during createandpay
        /// becomes a FAIL reply; any other exception, including a failed signature check, reaches
        /// the caller.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string srs = string.Empty;
            string nonce_str = string.Empty;
            string sign = string.Empty;
            string dd = string.Empty;
            string org_id = string.Empty;
            string ls_subject = string.Empty;
            string ls_service = string.Empty;
            string tn = string.Empty;
            string req = string.Empty;
            string method = "POST";
            string data_in = string.Empty;
            string total_fee;
            string cur_pay = string.Empty;
            string op = string.Empty;
            string ls_message = string.Empty;
            string payment = string.Empty;
            xdic sc_in = null;
            xdic sc_out;
            xdic param = null;
            DateTime date_start = DateTime.Now;
            string strResult = string.Empty;
            string responseSign = string.Empty;
            string verify_hash = string.Empty;
            bool verify_ok = false;

            ls_subject = "扫码付款";
            js.SetItem("subject", ls_subject);
            // Stores a nonce built from a dashless GUID plus the tick count, cut to its first 32
            // characters.
            js.SetItem("nonce_str", (base_function.GenerateGUID().Replace("-", "") + System.DateTime.Now.Ticks.ToString()).Substring(0, 32));

            total_fee = js.GetItem("SaleMoney");
            // SaleMoney is preferred, and sum_pay is the fallback when SaleMoney is empty or not
            // numeric; a successful non-cancel reply returns this value as SaleMoney.
            if (total_fee == string.Empty || !(total_fee.IsNumber())) total_fee = js.GetItem("sum_pay");

            tn = js.GetItem("order_sn");
            // Order numbers over 20 characters are rejected; an empty one falls back to billid,
            // and one under 10 characters is replaced further down.
            if (tn.Length > 20) throw (new Exception("订单号长度超长!"));
            if (tn == string.Empty)
            {
                tn = js.GetItem("billid");
                js["order_sn"] = tn;
            }
            nonce_str = js.GetString("nonce_str");


            op = js.GetItem("Func");
            if (op == string.Empty) op = js.GetItem("PayType");

            // When cur_pay is missing, it is filled from the first of total_fee, SaleMoney,
            // pay_total and Total that yields a non-empty value.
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
            // A short order number is replaced by the tick count prefixed with enough leading
            // characters of a yyyyMMddHHmmssfff stamp to make 20, e.g. 18 tick digits take the
            // first 2 year digits; the result overwrites order_sn.
            if (tn.Length < 10)
            {
                tn = System.DateTime.Now.Ticks.ToString();
                dd = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - tn.Length);
                tn = dd + tn;
                js.SetItem("order_sn", tn);
            }

            org_id = js.GetItem("organ");
            // Organ falls back to the Main/Organ option and then to "0000"; it is kept in js but
            // is not among the request fields.
            if (org_id == string.Empty && Options != null)
            {
                js.SetItem("organ", Options.GetString("Main", "Organ"));
            }
            if (js.GetItem("organ") == string.Empty) js.SetItem("organ", "0000");

            xdic dic_in = new xdic();
            req = js.GetItem("ScanPayNo");
            // The first two characters of the scanned code pick the payment label returned as
            // payment, and unmatched prefixes leave it empty; a code shorter than two characters
            // throws here.
            if (req != string.Empty)
            {
                switch (req.Substring(0, 2))
                {
                    case "28": payment = "支付宝"; break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15": payment = "微支付"; break;
                    case "01": payment = "数币"; break;
                    case "62": payment = "银联云闪付"; break;
                }
            }
            // Sale lines are rewritten in place with goods_id, goods_name, quantity and price
            // keys; they are not put into the request and appear only in the logged js.
            object[] salesitems = js["salesitems"] as object[];
            if (salesitems != null)
            {
                foreach (xdic oneitem in salesitems)
                {
                    oneitem["goods_id"] = oneitem["barcode"];
                    oneitem["goods_name"] = oneitem["name"];
                    oneitem["quantity"] = oneitem.GetDecimal("amount");
                    // Unit price is sum_sell divided by amount, rounded to 2 places, e.g. 10.00 /
                    // 3 gives 3.33. An item with amount 0 takes its line total as the price.
                    oneitem["price"] = oneitem.GetDecimal("amount") == 0 ? Math.Round(oneitem.GetDecimal("sum_sell"), 2) : Math.Round(oneitem.GetDecimal("sum_sell") / oneitem.GetDecimal("amount"), 2);
                }
            }

            // Each operation sets the service name, the comma-separated list of field names
            // allowed into the request, and the tranCode; a field set below but absent from that
            // list is not sent.
            switch (op)
            {
                case "createandpay":
                    cur_pay = js.GetItem("cur_pay");
                    // A payment requires a numeric cur_pay above zero; an empty, non-numeric, zero
                    // or negative amount throws.
                    if (cur_pay == string.Empty || !(cur_pay.IsNumber()))
                    {
                        throw (new Exception("微支付不允许空刷！"));
                    }
                    else
                    {
                        double currency = double.Parse(cur_pay);
                        if (currency <= 0) throw (new Exception("收银金额错误！"));
                    }

                    cur_pay = js.GetItem("cur_pay");
                    if (cur_pay.IsNumber()) js["Total"] = cur_pay;

                    srs = "service,apiVersion,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,businessType,totalAmt,totalNum,orderDesc,onlineFlag,eventFlag,ccy,authCode,notifyUrl,operatorId,operatorName,longitude,latitude,termIP,networkLicense,serialNum,encryptRandNum,secretText,appVersion";

                    dic_in["tranCode"] = "";
                    ls_service = "PassiveScan";
                    break;
                case "query":

                    srs = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,operatorId,operatorName,longitude,latitude,termIP";
                    dic_in["tranCode"] = "050003";

                    ls_service = "QueryTrxState";
                    break;

                case "cancel":
                case "close":
                    srs = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,originTradeNo,orderId,notifyUrl,operatorId,operatorName,longitude,latitude,termIP,";

                    dic_in["tranCode"] = "200102";
                    ls_service = "CloseOrder";
                    break;

                case "撤销订单":
                    srs = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,service,originTradeNo,orderId,notifyUrl,totalAmt,operatorId,operatorName,longitude,latitude,termIP";
                    dic_in["tranCode"] = "120123";
                    ls_service = "RevokeOrder";
                    break;

                case "return":
                    srs = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,originTradeNo,orderId,totalAmt,refundReason,ccy,notifyUrl,operatorId,operatorName,longitude,latitude,termIP";
                    dic_in["tranCode"] = "";
                    ls_service = "RefundApply";

                    break;
                case "return_query":
                    srs = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,orderId,operatorId,operatorName,longitude,latitude,termIP";

                    dic_in["tranCode"] = "050003";
                    ls_service = "RefundQuery";
                    break;

            }

            // Common fields for all operations; they are merged into dic_in after the operation
            // fields and overwrite keys with the same name. seqNo is a yyMMddHHmmss stamp plus a
            // nonce from g.xapi.
            xdic dic2 = new xdic();
            dic2["service"] = ls_service;
            dic2["apiVersion"] = "1.1.0";
            dic2["seqNo"] = DateTime.Now.ToString("yyMMddHHmmss") + g.xapi.nonce();//订单号
            dic2["versionName"] = "";
            dic2["txnTime"] = DateTime.Now.ToString("yyyyMMddHHmmss");//交易日期
            dic2["appKey"] = "";
            dic2["operatorId"] = "";
            dic2["operatorName"] = "";
            dic2["merId"] = merId;
            dic2["temId"] = termNo;
            dic2["longitude"] = "";
            dic2["latitude"] = "";
            dic2["termIP"] = "";
            dic2["networkLicense"] = "";
            dic2["serialNum"] = "";
            dic2["encryptRandNum"] = "";
            dic2["secretText"] = "";
            dic2["appVersion"] = "";
            dic2["accessProviderCode"] = "";
            dic_in["accessProviderCode"] = "";


            //交易类型 001-即时交易；002-担保交易 1001-消费优惠
            dic_in["businessType"] = "001";
            // Cancel and close send the fresh seqNo as their own tradeNo and the order number as
            // originTradeNo; every other operation sends the order number as tradeNo.
            dic_in["tradeNo"] = (op == "cancel" || op == "close") ? dic2["seqNo"] : tn;

            // Amount in fen, truncated rather than rounded, e.g. 12.345 gives 1234. For a payment
            // it is taken from the validated cur_pay, otherwise from sum_pay.
            dic_in["totalAmt"] = (int)(js.GetDecimal(op == "createandpay" ? "cur_pay" : "sum_pay") * 100);

            dic_in["totalNum"] = "1";
            dic_in["orderDesc"] = ls_subject;

            //电子产品为1,非电子产品为0
            dic_in["onlineFlag"] = "0";
            //爱购卡为1,非爱购卡为0
            dic_in["eventFlag"] = "0";
            //币种 156 人民币
            dic_in["ccy"] = "156";//156 人民币
            //消费者条码信息(支付宝用户付款码或微信用户付款码)
            dic_in["authCode"] = js["ScanPayNo"];
            dic_in["notifyUrl"] = "";//如果管理员配置了通知地址此处可以为空,否则此字段必输

            dic_in["operatorId"] = "";
            dic_in["operatorName"] = "";
            dic_in["longitude"] = "";
            dic_in["latitude"] = "";
            dic_in["termIP"] = "";
            dic_in["networkLicense"] = "";
            dic_in["serialNum"] = "";
            dic_in["encryptRandNum"] = "";
            dic_in["secretText"] = "";
            dic_in["appVersion"] = "";

            dic_in["originTradeNo"] = op == "cancel" || op == "close" ? tn : "";
            dic_in["orderId"] = "";
            dic_in["refundReason"] = "正常退款";

            // orderId carries the scanned code only for return; for other operations it stays
            // empty and is filtered out.
            dic_in["orderId"] = op == "return" ? js["ScanPayNo"] : "";

            foreach (var kv in dic2)
            {
                dic_in[kv.Key] = kv.Value;
            }
            // Wrapping the lower-cased list in commas makes each key match only as a whole name,
            // e.g. ",tradeno," finds tradeNo but not part of a longer name.
            srs = "," + srs.ToLower() + ",";

            // Keys are copied to a list first because entries are removed inside the loop; a key
            // missing from the list, or with a null or empty value, is dropped, so the blank
            // placeholders above never reach the gateway.
            foreach (var k in dic_in.Keys.ToList())
            {
                if (srs.IndexOf("," + k.ToLower() + ",") < 0 || dic_in[k] == null || string.IsNullOrEmpty(dic_in.GetString(k))) dic_in.Remove(k);
            }

            // From here on nonce_str is reused, first for the endpoint address and later for the
            // reply code and the retcode value.
            nonce_str = "https://ebank.ynrcc.com/acqu/";
            // The filtered fields are wrapped under a request key, and the signature covers the
            // JSON of that whole wrapper.
            sc_in = new xdic("request", dic_in);

            sign = GenerateSign(sc_in, private_key);

            // The signature and the client certificate travel as HTTP headers, not in the body.
            param = new xdic("ynrcc-sign", sign, "ynrcc-cert", client_cert);

            string log_filename = null;
            try
            {
                // Each call logs to a per-day folder under ResultFiles in the application
                // directory, which is created when absent.
                log_filename = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!(System.IO.Directory.Exists(log_filename))) System.IO.Directory.CreateDirectory(log_filename);

                date_start = DateTime.Now;
                data_in = g.xjson.to_string(sc_in);
                // The call fills responseSign, and VerifySign checks it against the raw body
                // before parsing; a failed check throws before sc_out is set.
                strResult = Jalmevik.Forest.n_httpobject.GetWebMethodResult(nonce_str, method, null, data_in, param, "application/json", 2, System.Text.Encoding.UTF8, null, "ynrcc-sign", out responseSign);
                // The SHA-256 of the body is computed only for the log.
                verify_hash = g.xapi.sha256(strResult);
                verify_ok = VerifySign(strResult, verify_key, responseSign);
                if (!verify_ok) throw (new Exception("返回结果验签失败!"));

                xdic result = g.xjson.to_object(strResult) as xdic;
                sc_out = result["response"] as xdic;
            }
            catch (Exception ex)
            {
                // The error text and stack trace are appended to strResult so that the log keeps
                // them.
                strResult = strResult + "\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only a name-resolution failure during a payment becomes a state 2 reply, which
                // maps to FAIL below; the message is matched in Chinese and English, and single
                // quotes are stripped.
                if (op == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    sc_out = new xdic();
                    sc_out["state"] = "2";
                    sc_out["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    sc_out["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                    throw (ex);
            }
            finally
            {
                // The finally block writes the log as order number, underscore and ticks with a
                // .txt extension. It holds the input, the headers with signature and certificate,
                // the body, the raw reply and the verification details, and any write error is
                // ignored.
                log_filename = log_filename + tn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    System.IO.File.WriteAllText(log_filename, nonce_str + "\r\n\r\njs:\r\n" + g.xjson.to_string(js) + "\r\n\r\nStart:" + date_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nheader:\r\n" + g.xjson.to_string(param) + "\r\n\r\ndata:\r\n" + data_in + "\r\n\r\nresult:\r\n" + strResult + "\r\n\r\nverify hash:\r\n" + verify_hash + "\r\n\r\n返回签名:\r\n" + responseSign + "\r\n\r\n验签公钥:\r\n" + public_key + "\r\n\r\n验签结果:\r\n" + verify_ok.ToString() + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);

                }
                catch { }
            }

            // A reply code other than 000000 forces state 2 for payments and returns and state 0
            // for other operations; a success code keeps the state the gateway sent.
            nonce_str = sc_out.GetString("code");
            switch (nonce_str)
            {
                case "000000":
                    //successful
                    break;
                default:
                    sc_out["state"] = (op == "createandpay"|| op=="return") ? "2" : "0";
                    break;
            }

           
            string return_status = sc_out.GetString("state");

            if (op == "closex" || op == "cancelx" || op=="returnx")
            {
                return_status = (return_status == "0") ? "1" : "0";
            }
            // A query with a subCode other than 000000 is reported as FAIL, whatever its state.
            if ((op == "return_query" || op == "query") && sc_out.GetString("subCode") != "000000")
            {
                return_status = "2";
            }
            // State 1 maps to OK and state 2 to FAIL; state 3 sets code to FAIL, reports the trade
            // as closed and sets retcode to 3; any other state, empty included, is reported as
            // WAIT.
            switch (return_status)
            {
                case "1":
                    nonce_str = "OK";
                    sc_out["Status"] = "00";
                    sc_out["order_status"] = "SUCCESS";
                    sc_out["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "2":
                    nonce_str = "FAIL";
                    sc_out["order_status"] = "ORDER_FAIL";
                    sc_out["trade_status"] = "ORDER_FAIL";
                    sc_out["sub_msg"] = sc_out["transStatusDesc"];
                    break;
                case "3":
                    nonce_str = return_status;
                    sc_out["code"] = "FAIL";
                    sc_out["order_status"] = "FAIL";
                    sc_out["order_status"] = "ORDER_FAIL";
                    sc_out["trade_status"] = "TRADE_CLOSED";
                    break;
                default:
                    nonce_str = "WAIT";
                    sc_out["order_status"] = "TRADE_SUCCESS";
                    sc_out["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }

            sc_out["retcode"] = nonce_str;

            // Message takes the gateway's subMsg, and posid, receid and receipt are copied back
            // from the input.
            ls_message = sc_out.GetString("subMsg");
            sc_out["posid"] = js["posid"];
            sc_out["receid"] = js["receid"];
            sc_out["receipt"] = js["receipt"];
            sc_out["Message"] = ls_message;
            sc_out["payment"] = payment;
            // A successful cancel overrides Status 00 with 09 and a cancelled message; any other
            // successful operation returns the SaleMoney resolved at the start.
            if (op == "cancel")
            {
                if (nonce_str == "OK")
                {
                    sc_out["Status"] = "09";
                    sc_out["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (nonce_str == "OK") sc_out["SaleMoney"] = total_fee;
            }

            return sc_out;
        }

        /// <summary>
        /// Sets a refund query when Func is already return_query and a query otherwise, then uses
        /// billid as the order number and delegates to OnlinePay. Func takes precedence over
        /// PayType, so Func alone decides the operation.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object jo = OnlinePay(js);
            return jo;

        }

        /// <summary>
        /// SCAN扫码取消API */
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            // Cancel uses billid as the order number; OnlinePay then sends a fresh seqNo as
            // tradeNo and this number as originTradeNo.
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object jo = OnlinePay(js);
            return jo;
        }



        /// <summary>
        /// Formats an exception as a FAIL line followed by Status 01 and the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string retinfo = string.Empty;
            retinfo = "FAIL\n";
            retinfo += "Status:01,Message:" + ex.Message;
            return retinfo;
        }

        /// <summary>
        /// */ 调用函数
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            // Passes the input straight to the inherited DllExecuteOnlinePay.
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// On first use this loads the signing library from the application folder, creates an
        /// instance of its type, and caches that instance and its two-string signing method in
        /// static fields that later calls from any instance reuse. A missing file or a method that
        /// cannot be found throws. The request is serialized to JSON and signed with the given key,
        /// and the library's string result is returned.
        /// </summary>
        public override string GenerateSign(xdic p, string pri_key)
        {
            var a = string.Empty;
            var ls_request = string.Empty;
            var filename = string.Empty;
            if (__make == null)
            {
                filename = NoName.ApplicationPath + "\\SMxynrcc.dll";
                if (!(System.IO.File.Exists(filename))) throw (new Exception("系统运行库文件不存在!"));
                if (__make == null)
                {
                    var dll = System.Reflection.Assembly.LoadFile(filename);
                    var dal = dll.GetType("SMx.ynrcc");
                    sobj = Activator.CreateInstance(dal);
                    __make = dal.GetMethod("ynnx_SM2Sign", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.InvokeMethod, System.Type.DefaultBinder, new System.Type[] { typeof(string), typeof(string) }, null);
                }
                if (__make == null) throw (new Exception("系统运行库加载失败!"));
            }
            ls_request = g.xjson.to_string(p);
            a = __make.Invoke(sobj, new object[] { ls_request, pri_key }) as string;
            return a;
        }

        /// <summary>
        /// 在控件里面手动编辑一个验签接口,方便后续重复调用。
        /// </summary>
        public bool VerifySign(string content, string pub_key, string sign)
        {
            // The method is looked up on the type of the instance GenerateSign created, so it
            // needs a prior GenerateSign call; the handle is cached for later calls.
            if (_verifySign == null)
            {
#pragma warning disable CS8602 // 解引用可能出现空引用。
                _verifySign = (sobj.GetType().GetMethod("ynnx_SM2VerifySign", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.InvokeMethod) ?? throw new Exception("验签方法无法加载"));
#pragma warning restore CS8602 // 解引用可能出现空引用。
            }

            // Returns the library's boolean verdict for the content, key and signature.
            var ret = (bool)_verifySign.Invoke(sobj, new object[] { content, pub_key, sign });
            return ret;
        }
    }
}
