/*
 * Runs barcode payment, query, refund and reversal requests against a payment gateway using form
 * POSTs. OnlinePay pads the order number to 20 characters and converts the amount to cents. It
 * copies the merchant credentials into the request dictionary and fills two templates: an
 * uppercase signing string that contains the key, and the form body. It signs with the
 * GenerateSign override (uppercase MD5), posts the form, logs with key and password masked, and
 * maps the reply's success flag and transStatus onto the shared status fields. GetOnlinePayResult
 * and OnlinePayCancel only set Func and the order identifiers before calling OnlinePay. A missing
 * MerchantId or AppKey yields a FAIL result without any request.
 */
using g;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_yzf : n_onlinepay
    {
        /// <summary>
        /// Resolves {merchantId} in both templates. When null, OnlinePay returns a FAIL result
        /// without sending anything.
        /// </summary>
        internal string MerchantId { get; set; }
        internal string subMerchantId { get; set; }
        /// <summary>
        /// Resolves {key}. It appears only in the signing string, which is hashed and logged masked
        /// but never posted.
        /// </summary>
        internal string AppKey { get; set; }
        /// <summary>
        /// Used by the returngoods and cancel signing strings and bodies. A null password becomes
        /// an empty string.
        /// </summary>
        internal string MerchantPwd { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Sets the interface type label that GenerateSign reads when as_type is empty.
        /// </summary>
        public void CreateAndPay(string ls_input)
        {
            this.InterFaceType = "电信翼支付";
        }

        public override object OnlinePay(g.xdic js)
        {
            string params1 = string.Empty, busdate = string.Empty, no_sign = string.Empty, miCode = string.Empty;
            string keepword = string.Empty;
            string weburl = string.Empty, logfile = string.Empty, method = "POST", ret_xml = string.Empty;
            string jsonstr = string.Empty, retcode = string.Empty, retmsg = string.Empty, out_trade_no = string.Empty, func = string.Empty;
            string radius_type = string.Empty, result_sign_type = string.Empty, result_sign = string.Empty, postdata = string.Empty;

            string return_xml = string.Empty;
            string sum_pay = string.Empty, payment = string.Empty;
            string subject = string.Empty, serverno = string.Empty, actserial = string.Empty;
            string sign_type = string.Empty, tradestatus = string.Empty;
            string billid = string.Empty, ls_u8 = string.Empty, txncode = string.Empty, ServiceCode = string.Empty;
            double payMoney = 0.0;
            string sncode = string.Empty;
            string transStatus = string.Empty, channel = string.Empty;
            string qrcode_url = string.Empty, HttpStatus = string.Empty;
            string ScanPayNo = string.Empty, ErrCode = string.Empty;
            // Starts empty. It is returned with only failure fields when the credentials are
            // missing, and it stays this object when the reply's success is not "true".
            g.xdic order = new g.xdic();

            string ls_file_name = string.Empty;
            int i = 0;
            string ls_itemname = string.Empty, ls_itemvalue = string.Empty;
            bool paid = false;

            func = js.GetItem("Func");
            if (func == string.Empty) func = js.GetItem("PayType");

            subject = Subject == null ? string.Empty : this.Subject;
            if (subject == string.Empty) subject = Options.GetString("WeiXin", "subject"); 
            if (subject == string.Empty) subject = "翼支付付款";

            // AppKey and MerchantId are the only credentials checked. subMerchantId and
            // MerchantPwd are not checked.
            if (MerchantId == null || AppKey == null)
            {
                retcode = "FAIL";
                order["code"] = "FAIL";
                order["order_status"] = "ORDER_FAIL";
                order["trade_status"] = "ORDER_FAIL";
                order["errorMsg"] = "用户未开通翼支付功能！";
            }
            else
            {
                // The order number comes from out_trade_no, then order_sn, then billid. Only the
                // billid fallback is written back to order_sn.
                billid = js.GetItem("out_trade_no");
                if (billid == string.Empty) billid = js.GetItem("order_sn");
                if (billid == string.Empty)
                {
                    billid = js.GetItem("billid");
                    js["order_sn"] = billid;
                }
                if (billid.Length > 20) throw (new Exception("订单号长度超长!"));
                //_billid是20位时可以直接使用,不是则通过几种方法组合
                if (billid.Length < 20)
                {
                    busdate = DateTime.Now.ToString("yyyyMMddHHmmssffffff").Substring(0, 20 - billid.Length);
                    billid = busdate + billid;
                    js.SetItem("out_trade_no", billid);
                    js["billid"] = billid;
                }
                sum_pay = js.GetItem("sum_pay");
                // The amount is sent in cents: sum_pay "12.34" gives SaleMoney "1234", and
                // ReqMoney keeps "12.34". An empty or non-numeric sum_pay makes double.Parse
                // throw.
                js.SetItem("SaleMoney", (double.Parse(sum_pay) * 100).ToString("0"));
                js.SetItem("ReqMoney", sum_pay);
                js.SetItem("subject", subject);
                js.SetItem("merchantId", "商户号");
                js.SetItem("subMerchantId", "子商户号");
                js.SetItem("orderReqNo", "billid");
                js.SetItem("key", "key");
                // These values replace the literal texts set just above, so the placeholders
                // resolve to the real credentials.
                js.SetItem("merchantId", MerchantId);
                js.SetItem("subMerchantId", subMerchantId);
                js.SetItem("key", AppKey);
                js.SetItem("orderReqNo", js.GetItem("billid"));

                // The refund request number is a 17-digit timestamp plus the last 3 digits of
                // Ticks, 20 characters in total.
                busdate = DateTime.Now.ToString("yyyyMMddHHmmssfff") + xapi.right(DateTime.Now.Ticks.ToString(), 3);
                js.SetItem("refundReqNo", busdate);
                js.SetItem("merchantPwd", MerchantPwd == null ? string.Empty : MerchantPwd);
                js.SetItem("oldOrderNo", js.GetItem("billid"));
                js.SetItem("oldOrderReqNo", js.GetItem("billid"));
                // busdate defaults to now. orderDate is its yyyyMMddHHmmss form, and query cuts it
                // to yyyyMMdd.
                if (!js.ContainsKey("busdate")) js["busdate"] = DateTime.Now;

                js["orderDate"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
                // Each func gets two templates. no_sign is hashed into the mac, and params1 is the
                // body that is posted. A func with no case leaves both empty.
                switch (func)
                {
                    case "createandpay":
                        no_sign = "MERCHANTID={merchantId}&ORDERNO={billid}&ORDERREQNO={orderReqNo}&ORDERDATE={orderDate}&" +
                                "BARCODE={ScanPayNo}&ORDERAMT={SaleMoney}&KEY={key}";
                        params1 = "merchantId={merchantId}&subMerchantId={subMerchantId}&" +
                                "barcode={ScanPayNo}&orderNo={billid}&orderReqNo={orderReqNo}&channel=05&" +
                                "busiType=0000001&orderDate={orderDate}&orderAmt={SaleMoney}&productAmt={SaleMoney}&attachAmt=0&" +
                                "goodsName={subject}&storeId={organ}&backUrl=&ledgerDetail=&attach={organ}&mac={sign}";
                        weburl = "https://webpaywg.bestpay.com.cn/barcode/placeOrder";
                        break;
                    case "query":
                        js["orderDate"] = js.GetItem("orderDate").Substring(0, 8);
                        no_sign = "MERCHANTID={merchantId}&ORDERNO={billid}&ORDERREQNO={orderReqNo}&ORDERDATE={orderDate}&KEY={key}";
                        params1 = "merchantId={merchantId}&orderNo={billid}&orderReqNo={orderReqNo}&orderDate={orderDate}&mac={sign}";
                        weburl = "https://webpaywg.bestpay.com.cn/query/queryOrder";
                        break;
                    case "returngoods":
                        no_sign = "MERCHANTID={merchantId}&MERCHANTPWD={merchantPwd}&OLDORDERNO={oldOrderNo}&" +
                                "OLDORDERREQNO={oldOrderReqNo}&REFUNDREQNO={refundReqNo}&REFUNDREQDATE={orderDate}&TRANSAMT={SaleMoney}&LEDGERDETAIL=&KEY={key}";
                        params1 = "merchantId={merchantId}&subMerchantId={subMerchantId}&merchantPwd={merchantPwd}&" +
                                "oldOrderNo={oldOrderNo}&oldOrderReqNo={oldOrderReqNo}&refundReqNo={refundReqNo}&refundReqDate={orderDate}&transAmt={SaleMoney}&" +
                                "ledgerDetail=&channel=05&mac={sign}&bgUrl=";
                        weburl = "https://webpaywg.bestpay.com.cn/refund/commonRefund";
                        break;
                    // Reversal dates the refund request by today's date, not by busdate.
                    case "cancel":
                        js["RefundReqDate"] = DateTime.Today.ToString("yyyyMMdd");
                        no_sign = "MERCHANTID={merchantId}&MERCHANTPWD={merchantPwd}&OLDORDERNO={billid}&" +
                                "OLDORDERREQNO={billid}&REFUNDREQNO={refundReqNo}&REFUNDREQDATE={RefundReqDate}&TRANSAMT={SaleMoney}&KEY={key}";
                        params1 = "merchantId={merchantId}&subMerchantId={subMerchantId}&merchantPwd={merchantPwd}&" +
                                "oldOrderNo={oldOrderNo}&oldOrderReqNo={oldOrderReqNo}&refundReqNo={refundReqNo}&refundReqDate={RefundReqDate}&transAmt={SaleMoney}&channel=05&mac={sign}";
                        weburl = "https://webpaywg.bestpay.com.cn/reverse/reverse";
                        break;
                }
                // Every js key is matched case-insensitively against the {name} placeholders.
                // params1 gets URL-encoded values and no_sign gets raw values. A value whose
                // ToString fails is printed with the whole dictionary and rethrown.
                foreach (KeyValuePair<string, object> item in js)
                {
                    try
                    {
                        if (params1.ToLower().IndexOf("{" + item.Key.ToLower() + "}") >= 0) params1 = System.Text.RegularExpressions.Regex.Replace(params1, "{" + item.Key.ToLower() + "}", n_httpobject.urlencode(item.Value.ToString()), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        if (no_sign.ToLower().IndexOf("{" + item.Key.ToLower() + "}") >= 0) no_sign = System.Text.RegularExpressions.Regex.Replace(no_sign, "{" + item.Key.ToLower() + "}", item.Value.ToString(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }
                    catch
                    {
                        Console.WriteLine(item.Key + " error:\r\n" + g.xjson.to_string(js));
                        throw;
                    }
                }
                // The mac is the uppercase MD5 of the filled signing string. This class's override
                // ignores the second argument.
                miCode = GenerateSign(no_sign, "");
                params1 = params1.Replace("{sign}", miCode);
                // Any brace left over means a placeholder had no matching js key. The request is
                // then refused before anything is sent.
                if (params1.IndexOf("{") >= 0 || params1.IndexOf("}") >= 0 || no_sign.IndexOf("{") >= 0 || no_sign.IndexOf("}") >= 0)
                    throw new ServerWarningException("生成数据失败!");

                // The form body is passed as the fourth argument, and the reply text is kept in
                // postdata.
                postdata = n_httpobject.GetWebMethodResult(weburl, method, null, params1);
                logfile = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                try
                {
                    if (!Directory.Exists(logfile)) Directory.CreateDirectory(logfile);
                    logfile = logfile + billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    // Before writing, the values of KEY and MERCHANTPWD are masked; for example
                    // "KEY=abc&" is written as "KEY=******&".
                    File.WriteAllText(logfile, System.Text.RegularExpressions.Regex.Replace(no_sign, "(KEY|MERCHANTPWD)=[^&]*", "$1=******", System.Text.RegularExpressions.RegexOptions.IgnoreCase) + "\r\n\r\n" + postdata, Encoding.Default);
                }
                catch { /*写日志失败，忽略*/}

                // Only a success of "true" switches order to the reply's result object. A reply
                // without a result object leaves order null, and the next line throws.
                g.xdic js_array = g.xjson.to_object(postdata) as g.xdic;
                retcode = js_array.GetString("success");
                if (retcode.ToLower() == "true")
                    order = js_array["result"] as g.xdic;
                order["payment"] = "翼支付";
                order["buyer_logon_id"] = order.GetString("buyer_email");
                order["extend_info_list"] = "0000";
                order["send_pay_date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // transAmt is in cents, so "1234" gives SaleMoney 12.34.
                order["total_fee"] = order.GetString("transAmt");
                order["total_amount"] = order.GetString("transAmt");
                order["SaleMoney"] = order.GetDouble("transAmt") / 100;
                order["trade_no"] = billid;
                // These defaults are replaced by every branch of the switches below.
                order["trade_status"] = "TRADE_SUCCESS";
                order["pay_status"] = "SUCCESS";
                order["retmsg"] = js_array.GetString("errorMsg");
                order["sub_msg"] = js_array.GetString("errorMsg");
                order["errorMsg"] = js_array.GetString("errorMsg");
                switch (retcode.ToLower())
                {
                    case "1":
                    case "true":
                        paid = true;
                        break;
                    case "0":
                    case "false":
                        // When success is not true, retcode keeps the raw success text. A query
                        // reports an order failure, while other functions report waiting for
                        // payment with a failed order_status.
                        if (func == "query")
                        {
                            order["code"] = "FAIL";
                            order["order_status"] = "ORDER_FAIL";
                            order["trade_status"] = "ORDER_FAIL";
                        }
                        else
                        {
                            order["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                            order["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;
                    default:
                        order["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        order["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                }

                // transStatus A means waiting, B means paid, C means closed, and anything else
                // fails.
                if (paid)
                {
                    order["PayMent"] = js["payment"];
                    retcode = ForestJson.GetItem(order, "transStatus");
                    switch (retcode.ToUpper())
                    {
                        case "A":
                            retcode = "WAIT";
                            order["code"] = "WAIT_BUYER_PAY";
                            order["order_status"] = "TRADE_SUCCESS";
                            order["trade_status"] = "WAIT_BUYER_PAY";
                            // A query still waiting 3 minutes after busdate is reported as closed.
                            // A busdate that is not a date never times out.
                            if (func == "query")
                            {
                                ls_u8 = js.GetItem("busdate");
                                if (base_function.IsDateTime(ls_u8))
                                {

                                    if (DateTime.Now >= DateTime.Parse(ls_u8).AddMinutes(3))
                                    {
                                        order["code"] = "FAIL";
                                        order["order_status"] = "FAIL";
                                        order["order_status"] = "ORDER_FAIL";
                                        order["trade_status"] = "TRADE_CLOSED";
                                        js_array["result_message"] = "订单已撤销";
                                    }
                                }
                            }
                            break;
                        case "B":
                            retcode = "OK";
                            order["Status"] = "00";
                            order["code"] = "SUCCESS";
                            order["order_status"] = "SUCCESS";
                            order["trade_status"] = "TRADE_SUCCESS";
                            break;
                        case "C":
                            retcode = "FAIL";
                            order["code"] = "FAIL";
                            order["order_status"] = "FAIL";
                            order["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                            order["trade_status"] = "TRADE_CLOSED";
                            js_array["result_message"] = "订单已撤销";
                            break;
                        default:
                            retcode = "FAIL";
                            order["code"] = "FAIL";
                            order["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                            order["trade_status"] = "ORDER_FAIL";
                            break;
                    }
                }
            }
            // For the missing-credentials path, errorMsg is the fixed not-enabled message set
            // above.
            order["retcode"] = retcode;
            order["Message"] = ForestJson.GetItem(order, "errorMsg");
            order["sub_msg"] = ForestJson.GetItem(order, "errorMsg");
            return order;
        }



        /// <summary>
        /// Only an instance whose exact type is this class gets a signature. For any other type
        /// name, the switch leaves the result as an empty string.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string msg = string.Empty;
            string ls_u8 = string.Empty;
            string ls_miCode = string.Empty;

            if (as_type == string.Empty) as_type = InterFaceType;
            ls_u8 = this.GetType().Name;
            switch (ls_u8)
            {
                case "n_onlinepay_yzf":
                    ls_miCode = xapi.md5(ls_str).ToUpper();
                    break;
            }
            return ls_miCode;
        }

        /// <summary>
        /// The order number is taken from billid. OnlinePay still prefers an existing out_trade_no
        /// over order_sn.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object obj = OnlinePay(js);
            return obj;
        }
        /// <summary>
        /// Setting out_trade_no from billid makes it win over any order_sn already in js.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            js["Func"] = "query";
            js["orderid"] = js["billid"];
            js["out_trade_no"] = js["billid"];
            object obj = OnlinePay(js);
            return obj;

        }
        /// <summary>
        /// Error text is "ORDER_FAIL", a "trade_status = FAIL" line, then the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(System.Exception ex)
        {
            string Output = string.Empty;
            Output = "ORDER_FAIL\r\n";
            Output += string.Format("trade_status = FAIL\r\n");
            Output = Output + ex.Message;
            return Output;
        }
        /// <summary>
        /// Delegates to the inherited DllExecuteOnlinePay with the raw input.
        /// </summary>
        public override string ExecFunction(object obj1)
        {
            return this.DllExecuteOnlinePay(obj1);
        }

    }
}
