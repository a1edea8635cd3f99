/*
 * Runs barcode payment, query and cancel requests against an aggregated payment gateway over HTTP
 * GET. OnlinePay fills in the order number, amount, organ and channel in the request dictionary,
 * then fills a query-string template from it. It signs the sorted, lowercased query with
 * AppSecret, sends the request and maps the gateway's response codes onto the shared status
 * fields. GetOnlinePayResult and OnlinePayCancel only rewrite Func, PayType and order_sn before
 * calling OnlinePay, so all three operations share one code path. AppID must be set before any
 * call, and each exchange is logged to a dated ResultFiles folder.
 */
using g;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Gateway adapter whose results carry code, order_status, trade_status, Status, retcode and
    /// Message.
    /// </summary>
    public class n_onlinepay_yybjh : n_onlinepay
    {
        /// <summary>
        /// Sent as merno. OnlinePay throws a ServerWarningException when it is null or empty, after
        /// the order fields have already been written into js.
        /// </summary>
        internal string AppID { get; set; }
        /// <summary>
        /// Passed as the second argument to the inherited GenerateSign when signing the request.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// Sent as remark. When null or empty, OnlinePay falls back to the WeiXin/subject option
        /// and then to a fixed text.
        /// </summary>
        public string Subject { get; set; }
        public n_onlinepay_yybjh()
        {
            this.InterFaceType = "优友宝聚合支付";
        }
        public override object OnlinePay(g.xdic js)
        {

            string params1 = string.Empty, busdate = string.Empty, no_sign = string.Empty, miCode = string.Empty;
            string keepword = string.Empty;
            string weburl = string.Empty, logfile = string.Empty, method = "GET", ret_xml = string.Empty;
            string jsonstr = string.Empty, retcode = string.Empty, retmsg = string.Empty, out_trade_no = string.Empty, func = string.Empty;
            string radius_type = string.Empty, result_sign_type = string.Empty, result_sign = string.Empty, postdata = string.Empty;

            string return_xml = string.Empty;
            string sum_pay = string.Empty, payment = string.Empty, payname, fn_code = string.Empty, tm_busend, fn_qrydate;
            string subject = string.Empty, serverno = string.Empty, actserial = string.Empty;
            string sign_type = string.Empty, tradestatus = string.Empty;
            string _billid = string.Empty, ls_u8 = string.Empty, txncode = string.Empty, ServiceCode = string.Empty;
            double payMoney = 0.0;
            string sncode = string.Empty;
            string transStatus = string.Empty, channel = string.Empty;
            string qrcode_url = string.Empty, HttpStatus = string.Empty;
            string ScanPayNo = string.Empty, ErrCode = string.Empty;
            g.xdic order = null;

            string ls_file_name = string.Empty;
            string organ = string.Empty;
            int i = 0;
            string ls_itemname = string.Empty, ls_itemvalue = string.Empty;
            bool orderFailed = false;


            // Subject fallback chain: the property, then the option, then a literal. The result is
            // also stored in js as subject.
            subject = Subject == null ? string.Empty : this.Subject;
            if (subject == string.Empty) subject = Options.GetString("WeiXin", "subject");
            if (subject == string.Empty) subject = "微信支付付款";//mch_name
            js.SetItem("subject", subject);
     
            _billid = js.GetItem("order_sn");

            payment = js.GetItem("payment");
            //_billid是20位时可以直接使用,不是则通过几种方法组合
            if (_billid.Length > 20) throw (new Exception("订单号长度超长!"));

            if (_billid == string.Empty)
            {
                _billid = js.GetItem("billid");
                js["order_sn"] = _billid;
            }

            sum_pay = js.GetItem("SaleMoney");
            // SaleMoney is preferred. sum_pay is used when SaleMoney is empty or not numeric.
            if (sum_pay == string.Empty || !base_function.IsNumber(sum_pay)) sum_pay = js.GetItem("sum_pay");
            func = js.GetItem("Func");
            if (func == string.Empty) func = js.GetItem("PayType");
            // Order numbers shorter than 10 characters, including empty ones, are replaced. For
            // present-day dates Ticks has 18 digits, so 20 - 18 = 2 leading characters of the
            // timestamp are prepended, giving a 20-character order_sn.
            if (_billid.Length < 10)
            {
                _billid = DateTime.Now.Ticks.ToString();
                busdate = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - _billid.Length);
                _billid = busdate + _billid;
                js.SetItem("order_sn", _billid);
            }
            organ = js.GetItem("organ");
            if (organ == string.Empty)
            {
                organ = Options.GetString("Main", "Organ");
                js.SetItem("organ", organ);
            }
            // When neither js nor the Main/Organ option gives an organ, js gets "0000"; the local
            // organ stays empty.
            if (string.IsNullOrEmpty(organ)) js.SetItem("organ", "0000");

            // The first two characters of the scanned code choose the payment name and channel.
            // Unknown prefixes use the default channel 55. Prefix "01" sets only the payment name
            // and leaves channel unchanged. A one-character code makes Substring throw.
            ScanPayNo = js.GetItem("ScanPayNo");
            if (ScanPayNo != string.Empty)
            {
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        payment = "支付宝";
                        js["channel"] = "1";
                        break;
                    case "13":
                        payment = "微信";
                        js["channel"] = "2";
                        break;
                    case "91":
                        payment = "QQ";
                        js["channel"] = "3";
                        break;
                    case "20":
                        payment = "优友宝";
                        js["channel"] = "55";
                        break;
                    case "62":
                        payment = "银联云闪付";
                        js["channel"] = "4";
                        break;
                    case "01":
                        payment = "数币";
                        break;
                    default:
                        payment = "优友宝";
                        js["channel"] = "55";
                        break;
                }
            }
            // Checked after the order fields are normalised, so js has already been changed when
            // this throws.
            if (AppID == null || AppID == string.Empty)
                throw (new ServerWarningException("未能获取AppID，不能完成支付！"));

            // func chooses the parameter template and endpoint. A "return_query" func (kept by
            // GetOnlinePayResult) stops here with an exception.
            switch (func)
            {
                // The amount must be a non-empty number greater than zero. For example, "0" passes
                // IsNumber but fails the <= 0 check.
                case "createandpay":
                    fn_code = sum_pay;
                    if (fn_code == string.Empty) throw (new Exception("微支付不允许空刷！"));
                    if (!base_function.IsNumber(fn_code))
                    {
                        throw (new Exception("微支付不允许空刷！"));
                    }
                    payMoney = double.Parse(fn_code);
                    if (payMoney <= 0) throw (new Exception("收银金额错误！"));
                    params1 = "merno={merno}&channel={channel}&orderNo={orderNo}&amt={amt}&barCode={barCode}&remark={remark}&callback={callback}&extendParams={extendParams}";
                    weburl = "https://www.uutianfu.com/proxy/third/merPay";
                    break;
                case "query":
                    params1 = "merno={merno}&orderNo={orderno}";
                    weburl = "https://www.uutianfu.com/proxy/third/query";
                    break;
                case "cancel":
                    params1 = "merno={merno}&orderNo={orderNo}";
                    weburl = "https://www.uutianfu.com/proxy/third/cancel";
                    break;
                case "return_query":
                    throw new Exception("暂不支持的操作!");
            }

            // The gateway host name in the URL is replaced by a fixed numeric host before sending.
            weburl = weburl.Replace("www.uutianfu.com", "120.27.164.156");
            // These js entries are what the {placeholders} below resolve to. amt and barCode are
            // set for every func, even when the template does not use them.
            js["merno"] = this.AppID;
            js["orderNo"] = js["order_sn"];
            js["amt"] = sum_pay;
            js["barCode"] = js["ScanPayNo"];
            js["remark"] = subject;
            js["callback"] = "";
            js["extendParams"] = "";


            postdata = params1;

            // Each name={key} pair is resolved from js. params1 gets the raw value for signing and
            // postdata gets the URL-encoded value for sending. For example, amt={amt} with sum_pay
            // "12.50" becomes amt=12.50 in both.
            string[] ItemValue = params1.Split(new char[] { '&' });
            foreach (string ls_value in ItemValue)
            {
                i = ls_value.IndexOf('=');
                ls_itemname = ls_value.Substring(0, i);
                ls_itemvalue = ls_value.Substring(i + 1);

                if (ls_itemvalue.StartsWith("{") && ls_itemvalue.EndsWith("}"))
                {
                    ls_itemname = ls_itemvalue.Replace("{", "").Replace("}", "");
                    ls_itemvalue = js.GetItem(ls_itemname);
                    params1 = params1.Replace("{" + ls_itemname + "}", ls_itemvalue);
                    postdata = postdata.Replace("{" + ls_itemname + "}", n_httpobject.urlencode(ls_itemvalue));
                }
            }
            // The signing string is the sorted query with the WithOutNullItem option, lowercased.
            // postdata keeps its original order and case.
            params1 = base_function.QueryStringSort(params1, "WithOutNullItem").ToLower();
            miCode = GenerateSign(params1, AppSecret);
            // The signature is appended only to the sent data, never to the string it was computed
            // from.
            postdata = postdata + "&sign=" + miCode;
            order = null;
            try
            {
                // Log path is ResultFiles\yyyy-MM-dd\<order>_<ticks>.txt under the application
                // path. The folder is created on demand.
                logfile = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(logfile)) Directory.CreateDirectory(logfile);
                logfile = logfile + _billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                ret_xml = n_httpobject.GetWebMethodResult(weburl, method, postdata, null);

                try
                {
                    // A failed log write is swallowed, so logging never changes the payment
                    // result.
                    System.IO.File.WriteAllText(logfile, g.xjson.to_string(js) + "\r\n\r\n" + postdata + "\r\n\r\n" + ret_xml, Encoding.Default);
                }
                catch { /*写日志失败，忽略*/}

            }
            catch (Exception ex)
            {
                try
                {
                    // If the folder could not be created, logfile is still the folder path, and
                    // this write fails silently.
                    System.IO.File.WriteAllText(logfile, g.xjson.to_string(js) + "\r\n\r\n" + postdata + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace, Encoding.Default);
                }
                catch { /*写日志失败，忽略*/}

                // Only a DNS resolution failure during createandpay becomes a result. Its
                // synthetic code "DNS Error!" falls to the default branch below and ends as FAIL.
                // All other errors propagate to the caller.
                if (func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    order = new g.xdic();
                    order["code"] = "DNS Error!";
                    order["err_msg"] = ex.Message.Replace("'", "");
                }
                else
                {
                    throw (ex);
                }
            }
            if (order == null)
            {
                js.SetItem("SaleMoney", sum_pay);

                // A reply shorter than 10 characters is treated as no result, and the caller is
                // asked to query again.
                if (ret_xml == null || ret_xml.Length < 10)
                    throw (new ServerWarningException("获取支付结果失败,按任意键重新获取!"));
                ret_xml = ret_xml.Replace("\r\n", "");
                // If the reply does not parse to a JSON object, order is null and the next
                // assignment throws.
                order = g.xjson.to_object(ret_xml) as g.xdic;
            }
            //{ "code":"02","msg":"订单已撤销","data":[]}    
            order["Status"] = "01";
            // For queries, status and msg from the nested data object replace the top-level code
            // and msg. When data is missing or not an object, the top-level code is used.
            if (func == "query")
            {
                g.xdic order1 = order["data"] as g.xdic;
                if (order1 == null) { }
                else
                {
                    retcode = order1.GetString("status").ToUpper();
                    retmsg = order1.GetString("msg");
                    order["code"] = retcode;
                    order["msg"] = retmsg;
                }
            }
            retcode = order.GetString("code").ToUpper();
            System.Console.WriteLine("retcode:" + retcode);
            // Gateway codes map as follows: 201/00/03 give WAIT, and 200/01 give OK. 500, 09, 02
            // and any other code end as FAIL.
            switch (retcode)
            {
                case "201"://订单待付款    
                case "00":
                case "03":
                    retcode = "WAIT";
                    // A query still waiting 3 minutes after busdate counts as failed. For example,
                    // busdate 10:00:00 queried at 10:03:00 fails. A busdate that is not a date
                    // never times out.
                    if (func == "query")
                    {
                        ls_u8 = js.GetItem("busdate");
                        if (base_function.IsDateTime(ls_u8))
                        {

                            if (DateTime.Now >= DateTime.Parse(ls_u8).AddMinutes(3))
                            {
                                order["retmsg"] = "订单支付超时失败！";
                                order["order_status"] = "ORDER_FAIL";
                                orderFailed = true;
                            }
                        }
                    }
                    if (!orderFailed)
                    {
                        order["code"] = "WAIT_BUYER_PAY";
                        order["order_status"] = "TRADE_SUCCESS";
                        order["trade_status"] = "WAIT_BUYER_PAY";
                    }
                    break;
                case "200"://订单已付       
                case "01":
                    retcode = "OK";
                    order["code"] = "SUCCESS";
                    order["Status"] = "00";
                    order["order_status"] = "SUCCESS";
                    order["trade_status"] = "TRADE_SUCCESS";
                    break;
                // A not-found order on a query is reported as an order failure directly. Any other
                // 500 goes through the orderFailed path.
                case "500":
                    if (ForestJson.GetItem(order, "subCode") == "ORDER_NOT_FOUND" && func == "query")
                    {
                        retcode = "FAIL";
                        order["code"] = "FAIL";
                        order["order_status"] = "FAIL";
                        order["order_status"] = "ORDER_FAIL";
                        order["trade_status"] = "ORDER_FAIL";
                    }
                    else
                    {
                        order["order_status"] = "FAIL";
                        order["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        orderFailed = true;
                    }
                    break;
                case "09"://系统取消        
                    retcode = "FAIL";
                    order["code"] = "FAIL";
                    order["order_status"] = "FAIL";
                    order["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    order["trade_status"] = "TRADE_CLOSED";
                    order["result_message"] = "订单已撤销";
                    break;
                case "02"://订单取消            
                    retcode = "FAIL";
                    order["code"] = "FAIL";
                    order["order_status"] = "ORDER_FAIL";
                    order["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    order["order_status"] = "FAIL";
                    order["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    orderFailed = true;
                    break;
            }
            // orderFailed overrides any WAIT values set above, so a timed-out or unknown result
            // always leaves with retcode FAIL.
            if (orderFailed)
            {
                retcode = "FAIL";
                order["code"] = "FAIL";
                order["trade_status"] = "ORDER_FAIL";
            }
            // The gateway's msg (or the data msg on a query) becomes Message and sub_msg. Cancel
            // success then replaces Message.
            retmsg = order.GetString("msg");
            order["retcode"] = retcode;
            order["Message"] = retmsg;
            order["sub_msg"] = retmsg;
            order["PayMent"] = payment;
            order["total_amount"] = sum_pay;
            // Only a successful cancel changes Status to "09". For other functions, a success
            // records the amount as SaleMoney.
            if (func == "cancel")
            {
                if (retcode == "OK")
                {
                    order["Status"] = "09";
                    order["Message"] = "订单已取消!";
                }
            }
            else {
                if (retcode == "OK") order["SaleMoney"] = sum_pay;
            }
            return order;
        }




        /// <summary>
        /// Forces a query. A "return_query" Func is kept as is, and OnlinePay refuses it.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            // The order is identified by billid. OnlinePay sends it as orderNo, unless it is
            // shorter than 10 characters and gets regenerated.
            js.SetItem("order_sn", js.GetItem("billid"));
            object obj = OnlinePay(js);
            return obj;

        }
        /// <summary>
        /// Cancel sets both Func and PayType, then identifies the order by billid as a query does.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object obj = OnlinePay(js);
            return obj;

        }

        /// <summary>
        /// Error text is "FAIL", a newline, then "Status:01,Message:" followed by the exception
        /// message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string Output = string.Empty;
            Output = "FAIL\n";
            Output += "Status:01,Message:" + ex.Message;
            return Output;
        }
        /// <summary>
        /// Delegates to the inherited DllExecuteOnlinePay with the raw input.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return this.DllExecuteOnlinePay(ls_input);
        }
    }
}
