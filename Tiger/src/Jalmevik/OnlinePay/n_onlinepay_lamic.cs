/*
 * Sends scan-to-pay, cancel and query requests to one payment gateway and turns the reply into the
 * status fields the caller expects. OnlinePay does all the work. It normalises the order number,
 * amount and line items in the caller's xdic, picks an endpoint and field list by function, and
 * builds a sorted query string. It signs the unencoded form with GenerateSign using AppSecret,
 * posts the request, logs the exchange to a dated file and maps trade_status to retcode WAIT, OK
 * or FAIL. GetOnlinePayResult and OnlinePayCancel only rewrite Func, PayType and order_sn before
 * calling OnlinePay on the same dictionary, which is changed in place.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using Jalmevik.Forest;
using g;
using System.Text;
using System.Security.Cryptography;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_lamic : n_onlinepay
    {
        /// <summary>
        /// Passed to GenerateSign as the PEM private key text, so it must hold a key that
        /// DecodePemPrivateKey can read.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// Sent as the uid field; OnlinePay throws a ServerWarningException before any request if
        /// this is null or empty.
        /// </summary>
        internal string LogID { get; set; }
        /// <summary>
        /// First choice for the product name and always copied to out_trade_desc; when empty the
        /// name falls back to the WeiXin/subject option, then to a fixed default.
        /// </summary>
        public string Subject { get; set; }

        public n_onlinepay_lamic()
        {
            // Label identifying this gateway implementation to the base class.
            InterFaceType = "莱米支付";
        }

        #region 返回值生成
        /// <summary>
        /// The js dictionary is both input and output scratch space: request fields, order_sn,
        /// organ, subject and salesitems are written back into it, so callers see those changes
        /// after the call.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_sign_src = string.Empty;
            string ls_billid = string.Empty;
            string ls_sittingid = string.Empty;
            string ls_buyid = string.Empty;
            string ls_junk = string.Empty;
            string ls_deviceno = string.Empty;
            string URL = string.Empty;
            string method = "POST";
            string ls = string.Empty;
            string ls_api = string.Empty;
            string ls_data = string.Empty;
            string ls_sync = string.Empty;
            string ls_sign = string.Empty;
            string ls_status = string.Empty;
            string ls_uid = string.Empty;
            string ls_sync_async = string.Empty;
            string ls_bank = string.Empty;
            string ls_quxiao = string.Empty;
            string ls_chashtag = string.Empty;
            string ls_acceptdate = string.Empty;
            string ls_sum_pay = string.Empty;
            string ls_func = string.Empty;
            string ls_payid = string.Empty;
            string ls_out_trade_no = string.Empty;
            string ls_subject = string.Empty;
            string ls_busdate = string.Empty;
			
            string ls_saleMoney = string.Empty;
            string payment = ForestJson.GetItem(js, "payment");
            string ls_organ;
            string ls_scanno;

            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "扫码支付付款";
            ForestJson.SetItem(js, "subject", ls_subject); //支付产品名称
            ls_saleMoney = ForestJson.GetItem(js, "SaleMoney");
            // A missing or non-numeric SaleMoney is replaced by sum_pay, and that value drives
            // both the amount check and total_amount.
            if (ls_saleMoney == string.Empty || !base_function.IsNumber(ls_saleMoney)) ls_saleMoney = ForestJson.GetItem(js, "sum_pay");

            ls_out_trade_no = ForestJson.GetItem(js, "order_sn");
            // The length limit is checked on order_sn only, before the billid fallback below, so a
            // long billid is not rejected here.
            if (ls_out_trade_no.Length > 20) throw new Exception("订单号长度超长!");

            if (ls_out_trade_no == string.Empty)
            {
                ls_out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_out_trade_no;
            }
            ls_func = ForestJson.GetItem(js, "Func");
            if (ls_func == string.Empty) ls_func = ForestJson.GetItem(js, "PayType");

            // Short or empty order numbers are replaced by a generated 20-character one: tick
            // digits prefixed with just enough leading characters of the current timestamp. For
            // example, 18 tick digits take the first 2 characters ("20…") of the formatted time.
            if (ls_out_trade_no.Length < 10)
            {
                //必须确保微信订单不超过32位
                ls_out_trade_no = DateTime.Now.Ticks.ToString();
                ls_junk = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_trade_no.Length);
                ls_out_trade_no = ls_junk + ls_out_trade_no;
                ForestJson.SetItem(js, "order_sn", ls_out_trade_no);
            }

            ls_organ = ForestJson.GetItem(js, "organ");
            // An empty organ is filled from the Main/Organ option so the logged request carries an
            // organ value.
            if (ls_organ == string.Empty)
            {
                ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ"));
            }
            if (ls_organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            //根据付款吗+600规则要以来这里的判断逻辑
            ls_scanno = ForestJson.GetItem(js, "ScanPayNo");
            // The first two characters of the scanned code only choose the payment label returned
            // in PayMent. The "00" prefix is different: it clears ScanPayNo and turns a
            // createandpay call into the coupon branch below.
            if (ls_scanno != string.Empty)
            {
                switch (ls_scanno.Substring(0, 2))
                {
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        payment = "微支付";
                        break;
                    case "28":
                        payment = "支付宝";
                        break;
                    case "51":
                        payment = "翼支付";
                        break;
                    case "91":
                        payment = "QQ";
                        break;
                    case "01":
                        payment = "数币";
                        break;
                    case "00":
                        payment = "微卡券";
                        js["ScanPayNo"] = string.Empty;
                        ls_func = ls_func == "createandpay" ? "卡券核销" : ls_func;
                        break;
                }
            }

            // Checked after the scan-code mapping but before any amount check or network call.
            if (LogID == null || LogID == string.Empty) throw new ServerWarningException("未能获取LogID，不能完成支付！");

            // Each function picks the endpoint and the comma-separated list of fields that are
            // both signed and sent; fields not named in the list never leave the process.
            // return_query is rejected outright.
            switch (ls_func)
            {
                case "createandpay":
                    ls_sum_pay = ls_saleMoney;
                    // A pay request needs a numeric, positive amount; "0" or "-1" both stop here
                    // with an exception.
                    if (ls_sum_pay == string.Empty || !base_function.IsNumber(ls_sum_pay)) throw new Exception("微支付不允许空刷！");
                    double ld_metage = double.Parse(ls_sum_pay);
                    if (ld_metage <= 0) throw new Exception("收银金额错误！");

                    ls_sign_src = "uid,signType,out_trade_no,auth_code,goods_detail,pay_type,total_amount,discountable_amount,coupon_code,out_trade_desc,vip_card_no,make_invoice,invoice_title,tax_no,email,cell_no";
                    URL = "http://gateway.lamic.cn/port/pay/sdkPay";
                    break;
                case "cancel":
                    ls_sign_src = "signType,uid,out_trade_no,auth_pwd,user_credit";
                    URL = "http://gateway.lamic.cn/port/pay/sdkCloseOrder";
                    break;
                case "query":
                    ls_sign_src = "signType,uid,out_trade_no";
                    URL = "http://gateway.lamic.cn/port/pay/sdkQueryPay";
                    break;
                case "return_query":
                    throw new Exception("暂不支持的操作!");
                case "卡券核销":
                    ls_sign_src = "signType,callback,couponCode,couponId,money,uid,uniqueid";
                    URL = "http://gateway.lamic.cn/port/pay/createorder";
                    break;
            }

            try
            {
                // Without salesitems a single placeholder line is built from the subject and
                // sum_pay. Otherwise each item is renamed in place: barcode→goods_id,
                // name→goods_name, amount→quantity. The unit price is sum_sell/amount rounded to 2
                // places, e.g. 10 over 3 gives 3.33.
                if (!js.ContainsKey("salesitems") || js["salesitems"] == null)
                {
                    js["salesitems"] = new object[] { new xdic("goods_id", "1234567890123", "goods_name", ls_subject, "quantity", 1, "price", js.GetDecimal("sum_pay")) };
                }
                else if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    object[] llo = js["salesitems"] as object[];
                    foreach (object lo in llo)
                    {
                        xdic lx = lo as xdic;
                        lx["goods_id"] = lx["barcode"];
                        // Double quotes become '#', and '&' and '=' are dropped so the name cannot
                        // split the query string.
                        lx["goods_name"] = lx.GetString("name") == string.Empty ? "无名" : lx.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                        lx["quantity"] = lx["amount"];
                        lx["price"] = Math.Round(lx.GetDecimal("sum_sell") / lx.GetDecimal("amount"), 2);
                        lx.Remove("barcode");
                        lx.Remove("name");
                        lx.Remove("amount");
                        lx.Remove("sum_sell");
                        lx.Remove("code");
                    }
                }
            }
            catch { }


            //支付模块
            js["uid"] = LogID;
            // Every gateway field is set whatever the function, but only those named in
            // ls_sign_src are serialised below. total_amount prefers the numeric SaleMoney and
            // otherwise reads sum_pay.
            js["signType"] = "RSA";
            js["out_trade_no"] = ls_out_trade_no;
            js["auth_code"] = js["ScanPayNo"];
            js["goods_detail"] = js["salesitems"];
            js["pay_type"] = "17";
            js["total_amount"] = base_function.IsNumber(ls_saleMoney) ? decimal.Parse(ls_saleMoney) : js.GetDecimal("sum_pay");
            js["discountable_amount"] = js["total_amount"];
            js["coupon_code"] = js["coupon"];
            js["out_trade_desc"] = Subject;
            js["notify_url"] = "";
            js["vip_card_no"] = "";
            js["make_invoice"] = false;
            js["invoice_title"] = "";
            js["tax_no"] = "";
            js["email"] = "";
            js["cell_no"] = "";
            js["user_credit"] = 0;

            // Two parallel strings are built from the same fields: ls_data holds raw values and is
            // what gets signed, while ls_api holds URL-encoded values and is what gets sent.
            string[] v_oid = ls_sign_src.Split(',');
            ls_api = string.Empty;
            ls_data = string.Empty;
            foreach (string li_i in v_oid)
            {
                if (li_i == string.Empty)
                {
                    continue;
                }

                if (ls_api != string.Empty)
                {
                    ls_api += "&";
                    ls_data += "&";
                }

                // goods_detail is serialised to JSON. In the sent copy '&' and '=' are stripped
                // from the JSON before encoding, while the signed copy keeps the JSON unchanged.
                if (li_i == "goods_detail" && js[li_i] != null)
                {
                    ls_api += li_i + "=" + n_httpobject.urlencode(global::g.xjson.to_string(js[li_i]).Replace("&", "").Replace("=", ""));
                    ls_data += li_i + "=" + global::g.xjson.to_string(js[li_i]);
                }
                else
                {
                    ls_api += li_i + "=" + n_httpobject.urlencode(js.GetString(li_i));
                    ls_data += li_i + "=" + js.GetString(li_i);
                }
            }

            // Both strings are sorted the same way before use, so the signature is computed over
            // the same field order that is sent.
            ls_data = base_function.QueryStringSort(ls_data, "WithOutNullItem");
            ls_sign = GenerateSign(ls_data, AppSecret);

            ls_api = base_function.QueryStringSort(ls_api, "WithOutNullItem");
            // The Base64 signature contains '+', '/' and '=', so it is URL-encoded before being
            // appended.
            ls_api = ls_api + "&sign=" + n_httpobject.urlencode(ls_sign);

            xdic result = null;

            // Per-day log folder under the application path; each call writes its own file named
            // by order number and ticks.
            string FilePathName1 = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";

            try
            {
                ls_junk = n_httpobject.GetWebMethodResult(URL, method, null, ls_api);
            }
            catch (Exception ex)
            {
                ls_junk = ls_api + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ls_junk;
                // Only for a pay request, name-resolution, aborted-request or closed-connection
                // errors become a synthetic result with code "DNS Error!". Other failures leave
                // the error text in ls_junk for the log and later parsing.
                if (ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:")
                    || ex.Message.StartsWith("The remote name could not be resolve") || ex.Message.StartsWith("请求被中止") || ex.Message.IndexOf("underlying connection was close") > 0))
                {
                    result = new xdic();
                    result["code"] = "DNS Error!";
                    result["err_msg"] = ex.Message.Replace("'", "");
                }
            }
            finally
            {
                // Logging runs whether or not the request failed: it records the request
                // dictionary, signed text, sent query and response. Any I/O error is ignored so
                // logging cannot break payment.
                try
                {
                    if (!System.IO.Directory.Exists(FilePathName1)) System.IO.Directory.CreateDirectory(FilePathName1);
                    FilePathName1 = FilePathName1 + ls_out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    System.IO.File.WriteAllText(FilePathName1, "js:\r\n" + global::g.xjson.to_string(js) + "\r\n\r\ndata:\r\n" + ls_data + "\r\n\r\nqs:\r\n" + ls_api + "\r\n\r\nresult:\r\n" + ls_junk, Encoding.Default);
                }
                catch { }
            }

            if (result == null)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_saleMoney);
                // A reply shorter than 10 characters is treated as no answer, and the caller is
                // told to retry the fetch.
                if (ls_junk == null || ls_junk.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                ls_junk = ls_junk.Replace("\r\n", "");
                result = g.xjson.to_object(ls_junk) as xdic;
            }

            result["Status"] = "FAIL";
            // When isResultTrue is "true", the payload is the JSON held in resultMsg and replaces
            // result entirely. For a cancel, trade_status is forced to "2" so a successful cancel
            // maps to OK below. Any other value marks the order failed.
            switch (ForestJson.GetItem(result, "isResultTrue").ToLower())
            {
                case "true":
                    ls_data = result.GetString("resultMsg");
                    result = g.xjson.to_object(ls_data) as xdic;

                    if (ls_func == "cancel")
                    {
                        result["trade_status"] = "2";
                    }
                    break;
                case "false":
                default:
                    result["trade_state"] = "ORDER_FAIL";
                    result["trade_status"] = "ORDER_FAIL";
                    break;
            }

            // Gateway trade_status codes map to local states. "1" or an absent code means waiting,
            // "2" means paid, and the listed failure codes and anything unknown mean failed.
            switch (result.GetString("trade_status").ToUpper())
            {
                case "1":
                case "":
                    ls_status = "WAIT";

                    // A query that is still waiting is declared closed once busdate is at least
                    // three minutes old. For example, a busdate of 10:00 checked at 10:03 returns
                    // FAIL with TRADE_CLOSED.
                    if (ls_func == "query")
                    {
                        ls_busdate = ForestJson.GetItem(js, "busdate");
                        if (base_function.IsDateTime(ls_busdate))
                        {
                            if (DateTime.Now >= DateTime.Parse(ls_busdate).AddMinutes(3))
                            {
                                ls_status = "FAIL";
                                result["code"] = "FAIL";
                                result["order_status"] = "FAIL";
                                result["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                    }

                    result["code"] = "WAIT_BUYER_PAY";
                    result["order_status"] = "TRADE_SUCCESS";
                    result["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "2":
                    ls_status = "OK";
                    result["code"] = "SUCCESS";
                    result["Status"] = "00";
                    result["order_status"] = "SUCCESS";
                    result["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "3":
                case "4":
				case "5":
                case "999":
                case "ORDER_FAIL":
                    ls_status = "FAIL";
                    result["code"] = "FAIL";
                    result["order_status"] = "FAIL";
                    result["order_status"] = "ORDER_FAIL";
                    result["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    ls_status = "FAIL";
                    result["code"] = "FAIL";
                    result["order_status"] = "FAIL";
                    result["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    result["trade_status"] = "ORDER_FAIL";
                    break;
            }

            // resultMsg is read from whichever object result now holds, which is the nested
            // payload when the call succeeded.
            string ls_message = result.GetString("resultMsg");
            result["retcode"] = ls_status;
            result["Message"] = ls_message;
            result["sub_msg"] = ls_message;
            result["PayMent"] = payment;
            result["total_amount"] = ls_saleMoney;

            // A cancel that reached trade_status "2" reports Status "09" with its own message. For
            // other functions SaleMoney is echoed only on success.
            if (ls_func == "cancel")
            {
                if (ls_status == "OK")
                {
                    result["Status"] = "09";
                    result["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_status == "OK") result["SaleMoney"] = ls_saleMoney;
            }

            return result;
        }

        /// <summary>
        /// Forces a query for the order taken from billid. A Func of return_query is kept, so
        /// OnlinePay rejects it with an exception.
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
        /// Reuses OnlinePay with the cancel field list; the order number again comes from billid
        /// and must fit the 20-character limit.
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
        /// Produces a two-line text reply: "FAIL", then Status 01 with the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ret = string.Empty;
            ret = "FAIL\n";
            ret += "Status:01,Message:" + ex.Message;
            return ret;
        }

        /// <summary>
        /// Delegates to the base class's DllExecuteOnlinePay with the raw input.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// The string is first hashed with MD5 to lowercase hex. The UTF-8 bytes of that hex text
        /// are then signed with RSA using SHA-1, and the signature is returned as Base64.
        /// as_apb_nonce carries the PEM private key, and as_type and as_keepword are not used here.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            byte[] bytes = Encoding.UTF8.GetBytes(ls_str);
            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] array = md5.ComputeHash(bytes);
            string paramsMd5 = BitConverter.ToString(array).Replace("-", "").ToLower();
            byte[] data = System.Text.Encoding.UTF8.GetBytes(paramsMd5);

            System.Security.Cryptography.RSACryptoServiceProvider RSA = DecodePemPrivateKey(as_apb_nonce);
            SHA1 sha1 = new SHA1CryptoServiceProvider();
            byte[] signData = RSA.SignData(data, sha1);
            string signedStr = Convert.ToBase64String(signData);
            return signedStr;
        }
        #endregion 
    }
}
