/*
 * Builds, signs and sends scan-code payment requests to one payment gateway, then turns the
 * gateway's answer into the caller's status fields. OnlinePay does the work: it fills in the
 * amount, order number and wallet type on the request dictionary, and keeps only the fields
 * allowed for create-and-pay, query or cancel. It signs that field set through BuildRequest, posts
 * it as JSON and writes a dated log file. It then maps respCode and transStatus onto Status,
 * order_status, trade_status and retcode. GetOnlinePayResult and OnlinePayCancel set PayType, Func
 * and order_sn before calling OnlinePay. The signer is loaded by reflection from SMx.dll on the
 * first signing call and cached in static fields shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_xyd : n_onlinepay
    {
        /// <summary>
        /// Instance of the signer type built from the DLL. Invoke receives it as the target, though
        /// the method is looked up as static, and for a static method the target is ignored.
        /// </summary>
        private static object sobj;

        /// <summary>
        /// Cached signing method. While it is null, BuildRequest loads the assembly again.
        /// </summary>
        private static MethodInfo __make;
        private static MethodInfo __Decrypt;

        /// <summary>
        /// Merchant code. It goes into the signed data, into the outer envelope and to the signer
        /// as userId.
        /// </summary>
        internal string mchntCd { get; set; }
        internal string keyId { get; set; }
        internal string verificationCode { get; set; }
        /// <summary>
        /// Sent only in the outer envelope, not in the signed data.
        /// </summary>
        internal string deviceId { get; set; }
        internal string deviceSn { get; set; }
        internal string staffId { get; set; }

        internal string url { get; set; }

        /// <summary>
        /// These key strings and private_key are handed to the signer unchanged.
        /// </summary>
        internal string pub_key_str_x { get; set; }

        internal string pub_key_str_y { get; set; }

        internal string private_key { get; set; }

        public n_onlinepay_xyd()
        {
            // Base address of the gateway. Each operation's path, such as /trade/qrcodePay, is
            // appended to it before sending.
            if (string.IsNullOrEmpty(url)) url = "https://iacs.bankgz.com";
        }

        /// <summary>
        /// 扫码支付
        /// </summary>
        /// <param name="js"> 
        /// js.PayType= "createandpay"; //创建订单并支付
        /// js.PayType= "query"; //查询订单
        /// js.PayType= "cancel"; //撤销订单
        /// js.Func
        /// </param>
        /// <returns>Status(00:成功;01:未成功;09:已撤销)</returns>
        public override object OnlinePay(g.xdic js)
        {
            // Comma-separated list of the field names allowed for the chosen operation.
            string ls_content = "";

            string ls_err_text = "";

            string order_info = "";
            string method = "POST";
            string request_url = "";

            string total_fee = "";
            string subject = "";
            string txtPayResult = "";
            string txtPayResult1 = "";
            string sourceData = "";
            // Reset just before the HTTP call, so the log's Start time is the send time.
            DateTime start_time = DateTime.Now;

            string remark = "";
            string ls;

            string pay_type = "";

            subject = string.Empty;

            if (subject == string.Empty)
                subject = "微信支付付款";

            ForestJson.SetItem(js, "subject", subject);

            
            // The nonce is the first 32 characters of a hyphen-free GUID followed by the tick
            // count. It is stored only on js, so it reaches the log but not the request.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-","")+ System.DateTime.Now.Ticks.ToString()).Substring(0,32));

            string out_trade_no, out_refund_no;
            // Amount in yuan from SaleMoney, or from sum_pay when SaleMoney is empty or not
            // numeric.
            total_fee = ForestJson.GetItem(js, "SaleMoney");
            if (total_fee == string.Empty || !base_function.IsNumber(total_fee))
                total_fee = ForestJson.GetItem(js, "sum_pay");
            out_trade_no = ForestJson.GetItem(js, "order_sn");
            // An order_sn longer than 20 characters is refused. An empty one falls back to billid,
            // which is also written back to js.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (out_trade_no == string.Empty)
            {
                out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = out_trade_no;
            }

            // Func takes precedence over PayType when both are set.
            pay_type = ForestJson.GetItem(js, "Func");
            if (pay_type == string.Empty)
                pay_type = ForestJson.GetItem(js, "PayType");

            // When cur_pay is missing or not positive, it is filled from the first non-empty of
            // total_fee, SaleMoney, pay_total, Total and the amount read above, in that order.
            if (js.GetDecimal("cur_pay") <= 0)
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

                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = total_fee;
                }
            }

            // SaleMoney mirrors cur_pay whenever cur_pay exists, so the fen amount sent later
            // comes from cur_pay.
            if (js.ContainsKey("cur_pay"))
            {
                js["SaleMoney"] = js["cur_pay"];
            }
            else
            {
                js["SaleMoney"] = total_fee;
            }

            // Order numbers shorter than 10 characters, empty ones included, are replaced with a
            // 20-character value. The tick string is prefixed with the first 20 minus its length
            // characters of a 17-character timestamp: an 18-digit tick count takes 2 characters.
            if (out_trade_no.Length < 10)
            {
                out_trade_no = System.DateTime.Now.Ticks.ToString();

                ls = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = ls + out_trade_no;
                ForestJson.SetItem(js, "order_sn", out_trade_no); ;
            }


            order_info = ForestJson.GetItem(js, "organ");
            if (order_info == string.Empty && (object)Options != null)
            {
                ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ"));
            }
            if (order_info == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            // Scanned customer code. Its first two characters pick the wallet label returned as
            // payment and the bankType. Prefixes 62 and 01 set only the label, and unlisted
            // prefixes set neither.
            txtPayResult1 = ForestJson.GetItem(js, "ScanPayNo");

            if (txtPayResult1 != string.Empty)
            {

                switch (txtPayResult1.Substring(0, 2))
                {
                    case "28":
                        txtPayResult = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        txtPayResult = "微支付";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        txtPayResult = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        txtPayResult = "银联云闪付";
                        break;
                    case "01":
                        txtPayResult = "数币";
                        break;
                    case "JD":
                        txtPayResult = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "xx":
                        txtPayResult = "百度";
                        js["bankType"] = "3";
                        break;
                }
            }



            // Each sales item gets goods fields. These names are not in any operation's field
            // list, so they appear only in the logged js.
            object[] salesitems = js["salesitems"] as object[];
            if (salesitems != null)
            {
                foreach (xdic si in salesitems)
                {
                    si["goods_id"] = si["barcode"];
                    si["goods_name"] = si["name"];
                    si["quantity"] = si.GetDecimal("amount");
                    // The unit price is the line total divided by the quantity, rounded to 2
                    // places: 10.00 over 3 gives 3.33. A zero quantity takes the line total.
                    si["price"] = si.GetDecimal("amount") == 0 ? Math.Round(si.GetDecimal("sum_sell"), 2) : Math.Round(si.GetDecimal("sum_sell") / si.GetDecimal("amount"), 2);
                }
            }

            // 生成请求参数
            xdic sParaTemp = new xdic();
            // All three operations post to the same path, and transType tells them apart: 1101 is
            // create-and-pay, 1104 is query and 1105 is cancel.
            switch (pay_type)
            {
                case "createandpay":
                    string cur_pay = ForestJson.GetItem(js, "cur_pay");
                    
                    if (cur_pay == string.Empty || !base_function.IsNumber(cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }

                    // Parsed only after IsNumber passed. A zero or negative amount is refused.
                    double _dCurPay = double.Parse(cur_pay);
                    if (_dCurPay <= 0)

                        throw new Exception("收银金额错误！");
                    cur_pay = ForestJson.GetItem(js, "cur_pay");
                    // Total is set to the validated amount.
                    if (base_function.IsNumber(cur_pay)) js["Total"] = cur_pay;

                    ls_content = @"version,apiFlag,transType,mchntCd,staffId,shopId,deviceId,traceNo,transAmount,authCode,remark";


                    method = "POST";


                    request_url = "/trade/qrcodePay";
                    sParaTemp["transType"] = "1101";
                    break;

                case "query":
                    ls_content = @"version,apiFlag,transType,mchntCd,traceNo";


                    method = "POST";
                    request_url = "/trade/qrcodePay";
                    sParaTemp["transType"] = "1104";
                    break;

                case "cancel":
                    ls_content = @"version,apiFlag,transType,traceNo,mchntCd,origTraceNo";

                    request_url = "/trade/qrcodePay";
                    sParaTemp["transType"] = "1105";

                    // A 10-digit time suffix makes the cancel's traceNo differ from the original,
                    // while origTraceNo keeps the plain order number.
                    remark = DateTime.Now.ToString("HHmmssffff");
                    break;

                default:
                    throw new Exception("不支持的交易类型:" + pay_type);
            }

            //请求参数
            sParaTemp["version"] = "1.0.0";
            sParaTemp["apiFlag"] = "1";
            sParaTemp["mchntCd"] = this.mchntCd;
            // The staff id comes from the request's receid, not from the staffId property.
            sParaTemp["staffId"] = js["receid"];
            sParaTemp["traceNo"] = out_trade_no + remark;

            // Yuan to fen, truncated by the int cast: 12.345 becomes 1234.
            sParaTemp["transAmount"] = (int)(js.GetDecimal("SaleMoney") * 100m); //以分为单位

            sParaTemp["authCode"] = js["ScanPayNo"];
            sParaTemp["remark"] = subject;

            sParaTemp["origTraceNo"] = out_trade_no;

            // Commas are wrapped around both the list and each key, so only whole,
            // case-insensitive field names match. Any parameter not named for the current
            // operation is dropped. An unknown operation was refused above.
            ls_content = "," + ls_content.ToLower() + ",";
            foreach (string key in sParaTemp.Keys.ToList())
            {
                if (ls_content.IndexOf("," + key.ToLower() + ",") < 0) sParaTemp.Remove(key);
            }


            // Signer input: the merchant as userId, the three key strings and the already filtered
            // parameters. The signature comes back as a string.
            xdic jii = new xdic("userId", mchntCd, "pub_key_str_x", pub_key_str_x, "pub_key_str_y", pub_key_str_y, "private_key", private_key, "data", sParaTemp);
            string s4 = this.BuildRequest(jii);

            // Outer envelope: a fixed sysId, merchant, device, the same data dictionary and the
            // signature.
            xdic sParaTemp1 = new xdic("sysId", "003", "mchntCd", this.mchntCd, "deviceId", this.deviceId, "data", sParaTemp, "sign", s4);
            sParaTemp1["sign"] = s4;
            string ls_log_dir = string.Empty;


            //完成请求数据的生成

            request_url = url + request_url;

            xdic dic2 = null;
            try
            {
                // Logs go to one folder per day under the application path.
                ls_log_dir = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_log_dir)) Directory.CreateDirectory(ls_log_dir);


                start_time = DateTime.Now;

                sourceData = global::g.xjson.to_string(sParaTemp1);
                order_info = Jalmevik.Forest.n_httpobject.GetWebMethodResult(request_url, method, null, sourceData, null, "application/json");
            }
            catch (Exception ex)
            {
                order_info = ex.Message + "\r\n\r\n" + ex.StackTrace;

                // For create-and-pay only, a DNS failure (English or Chinese message) becomes a
                // synthetic response without respCode. It ends as respCode default, then
                // USERPAYING, then retcode WAIT with Status 01. Any other failure is rethrown
                // after the finally block writes the log.
                if (pay_type == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    dic2 = new xdic();
                    dic2["code"] = "DNS Error!";
                    dic2["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    dic2["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                    throw ex;
            }
            finally
            {
                // The log file is named by order number plus ticks. Write errors are ignored, so
                // logging cannot change the payment result.
                ls_log_dir = ls_log_dir + out_trade_no + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    // The log holds the full URL, all of js, the start time, the request body, the
                    // response or the exception text, and the end time.
                    File.WriteAllText(ls_log_dir, request_url + "\r\n\r\n" + global::g.xjson.to_string(js) + "\r\n\r\nStart:" + start_time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + sourceData + "\r\n\r\n" + order_info + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {

                }
            }


            if (dic2 == null)
                dic2 = global::g.xjson.to_object(order_info) as xdic;

            //返回
            out_trade_no = dic2.GetString("respCode");

            // Status stays 01 unless transStatus is 02 or a successful cancel sets it to 09 further
            // down.
            dic2["Status"] = "01"; //假定下单下错了
            // transInfo, or an empty dictionary when it is absent. With respCode 00 the gateway's
            // own transStatus decides the result: 00 with transStatus 02 gives OK and Status 00.
            // Code 01 forces 05, a failure, and any other code forces USERPAYING, which counts as
            // waiting.
            var ls_result = dic2["transInfo"] as xdic ?? new xdic();

            switch (out_trade_no)
            {
                case "00":
                    out_trade_no = "OK";
                    dic2["Status"] = "00";
                    dic2["order_status"] = "SUCCESS";
                    dic2["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "01":
                    ls_result["transStatus"] = "05";
                    break;
                default:
                    ls_result["transStatus"] = "USERPAYING";
                    break;

            }

            ls_err_text = ls_result.GetString("transStatus");

            // The Status of 00 set for respCode 00 is reset here, so only transStatus 02 leaves
            // it at 00.
            dic2["Status"] = "01";
            switch (ls_err_text)
            {
                case "02": //02	已成功	受理成功-交易成功
                    out_trade_no = "OK";
                    dic2["Status"] = "00";
                    dic2["order_status"] = "SUCCESS";
                    dic2["trade_status"] = "TRADE_SUCCESS";
                    break;
                // Cancelled orders: order_status ends as ORDER_FAIL for create-and-pay and FAIL
                // otherwise.
                case "04":
                case "07":
                    out_trade_no = "FAIL";
                    dic2["code"] = "FAIL";
                    dic2["order_status"] = "FAIL";
                    dic2["order_status"] = pay_type == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    dic2["trade_status"] = "TRADE_CLOSED";
                    dic2["result_message"] = "订单已撤销";
                    break;
                case "05":
                case "06":
                    out_trade_no = "FAIL";
                    dic2["order_status"] = "ORDER_FAIL";
                    dic2["trade_status"] = "ORDER_FAIL";
                    // The description is read from the top level of the response, not from
                    // transInfo.
                    dic2["sub_msg"] = dic2["transStatusDesc"];
                    break;
                case "01":
                case "03":
                case "08":
                case "09":
                // Every other status, including the forced USERPAYING, is treated as still waiting
                // for the buyer.
                default:
                    out_trade_no = "WAIT";
                    dic2["order_status"] = "TRADE_SUCCESS";
                    dic2["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }


            dic2["retcode"] = out_trade_no;
            // err_msg comes from the DNS fallback or from the gateway response when it has one.
            out_refund_no = dic2.GetString("err_msg");
            dic2["posid"] = js["posid"];
            dic2["receid"] = js["receid"];
            dic2["receipt"] = js["receipt"];
            dic2["Message"] = out_refund_no;
            dic2["payment"] = txtPayResult;

            // A successful cancel reports Status 09. Otherwise a success puts back the amount
            // originally read from SaleMoney or sum_pay.
            if (pay_type == "cancel")
            {
                if (out_trade_no == "OK")
                {
                    dic2["Status"] = "09";
                    dic2["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (out_trade_no == "OK")
                    dic2["SaleMoney"] = total_fee;
            }

            return dic2;
        }

        #region GetOnlinePayResult
        /// <summary>
        /// Rewrites the request as a query: Func stays return_query if it already was, otherwise it
        /// becomes query. Because OnlinePay reads Func before PayType, Func decides the operation.
        /// order_sn is taken from billid.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            object obj = this.OnlinePay(js);

            return obj;
        }
        #endregion

        /// <summary>
        /// Both selectors are set to cancel, and billid becomes order_sn, which OnlinePay sends as
        /// origTraceNo.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object obj = this.OnlinePay(js);

            return obj;
        }

        /// <summary>
        /// The result is two lines: FAIL, then Status:01 with the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_result = string.Empty;

            ls_result = "FAIL\n";
            ls_result += "Status:01,Message:" + ex.Message;

            return ls_result;


        }



        public override string ExecFunction(object ls_input)
        {
            // Passes the input through unchanged.
            return DllExecuteOnlinePay(ls_input);
        }

        #region dll调用代码
        /// <summary>
        /// 调用运行库dll生成请求签名
        /// </summary>
        /// <param name="rq">请求信息数据包，键值对</param>
        /// <returns></returns>
        public string BuildRequest(g.xdic rq)
        {
            string dllPath = string.Empty;
            dllPath = NoName.ApplicationPath + "\\SMx.dll";
            // A missing DLL fails before any load attempt.
            if (!File.Exists(dllPath)) throw new Exception("系统运行库文件不存在!");
            // First call loads the assembly, creates the signer instance and looks up its public
            // static BuildRequest. Both are cached in the static fields.
            if (__make == null)
            {
                Assembly ass = Assembly.LoadFile(dllPath);
                Type t = ass.GetType("SMx.xydrcu");
                sobj = Activator.CreateInstance(t);
                __make = t.GetMethod("BuildRequest", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
            }
            // If the method is not found, __make stays null, so the next call tries the load
            // again.
            if (__make == null) throw new Exception("系统运行库加载失败!");
            // Any return value that is not a string comes back as null.
            return __make.Invoke(sobj, new object[] { rq }) as string;
        }

        #endregion dll调用代码

    }

}
