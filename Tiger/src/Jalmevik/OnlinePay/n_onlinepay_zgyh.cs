/*
 * Implements a scan-to-pay gateway on top of n_onlinepay by sending signed requests over HTTP and
 * mapping the replies into the caller's status fields. OnlinePay is the one request path: it fills
 * defaults into the incoming dictionary, picks the endpoint and allowed field list from Func or
 * PayType, signs the sorted key=value string with HMAC-SHA256, posts it, logs the exchange to a
 * dated file and translates the response codes. GetOnlinePayResult and OnlinePayCancel only preset
 * Func, PayType and order_sn before delegating to OnlinePay. The credentials are static and shared
 * by every instance; Authen fills them, and OnlinePay calls it whenever apiKey is still empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Data;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_zgyh : n_onlinepay
    {
        /// <summary>
        /// Set by Authen and sent as mchntNo in every request, so it stays unset until Authen has
        /// run once.
        /// </summary>
        internal static string mchntNo { get; set; }
        internal static string keyIdx { get; set; }
        /// <summary>
        /// Doubles as the HMAC key and as the value appended after &amp;key= in the signed string;
        /// null or empty makes OnlinePay call Authen first.
        /// </summary>
        internal static string apiKey { get; set; }
        /// <summary>
        /// Passed to RSAEncrypt together with the scanned code to produce the authCode field.
        /// </summary>
        internal static string publicKey { get; set; }
        private static string __key = null;

        public static string Subject { get; set; }
        private static System.Security.Cryptography.RSACryptoServiceProvider privateKey1 = null;

        /// <summary>
        /// Base prefixed onto every endpoint path, both in OnlinePay and in Authen.
        /// </summary>
        private static string Url = "http://test2.zgbank.com.cn:18909"; // 测试地址

        /// <summary>
        /// Mutates js along the way (subject, nonce_str, order_sn, cur_pay, organ, bankType,
        /// SaleMoney) and returns the parsed reply with Status "00" on success, "01" otherwise and
        /// "09" for a successful cancel, plus retcode OK, WAIT or FAIL.
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string ls_keylist = string.Empty;
            string ls_sign = string.Empty;
            string ls_sign_file = string.Empty;
            string params_url = string.Empty;
            string ls_return = string.Empty;
            string action = "POST";
            string ls_return_params = string.Empty;
            string ls_keystore_password = string.Empty;
            string subject = string.Empty;
            string ls_message = string.Empty;
            string ls_status = string.Empty;
            string ls_over_time = string.Empty;
            string ls_gmt_payment = string.Empty;
            string ls_sale_money = string.Empty;
            string ls_scanpayno = string.Empty;
            string ls_subbill = string.Empty;
            string Sub_IsMinApp = string.Empty;
            string Sub_OpenID = string.Empty;
            string ls_payWay = string.Empty;
            string ls_cash = string.Empty;
            double ldec_salemoney = 0;
            string ls_out_trade_qrcode = string.Empty;
            string ls_file = string.Empty;
            string ls_file1 = string.Empty;
            string ls_scanpaytype = string.Empty;
            string ls_appid = string.Empty;
            string ls_secret = string.Empty;

            // The static Subject wins when set; otherwise a fixed default label is used.
            subject = Subject == null ? string.Empty : Subject;
            if (subject == string.Empty) subject = "微信支付付款";

            // Credentials are fetched lazily, so the first call in a process pays for the extra
            // key request, and a failed fetch aborts the payment.
            if (apiKey == null || apiKey == string.Empty)
            {
                if (!Authen()) throw new ServerWarningException("支付密钥获取失败");
            }

            ForestJson.SetItem(js, "subject", subject);
            // The concatenation is cut to its first 32 characters.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            ls_sale_money = ForestJson.GetItem(js, "SaleMoney");
            // The original SaleMoney string, or sum_pay when it is missing or non-numeric, is what
            // later goes back into SaleMoney and total_amount.
            if (ls_sale_money == string.Empty || !base_function.IsNumber(ls_sale_money)) ls_sale_money = ForestJson.GetItem(js, "sum_pay");

            ls_out_trade_qrcode = ForestJson.GetItem(js, "order_sn");
            // The length limit is checked before the billid fallback, so a billid taken below is
            // not checked here.
            if (ls_out_trade_qrcode.Length > 20) throw new System.Exception("订单号长度超长!");                
            if (ls_out_trade_qrcode == string.Empty)
            {
                ls_out_trade_qrcode = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_out_trade_qrcode;
            }

            Sub_IsMinApp = ForestJson.GetItem(js, "Func");
            if (Sub_IsMinApp == string.Empty) Sub_IsMinApp = ForestJson.GetItem(js, "PayType");

            // cur_pay takes the first non-empty value of total_fee, SaleMoney, pay_total and
            // Total, in that order.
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

            // Order numbers under 10 characters are replaced by a generated 20-character one: with
            // an 18-digit tick count, the first 2 characters of the timestamp are put in front,
            // giving 2 + 18 = 20.
            if (ls_out_trade_qrcode.Length < 10)
            {
                ls_out_trade_qrcode = System.DateTime.Now.Ticks.ToString();
                ls_file1 = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_trade_qrcode.Length);
                ls_out_trade_qrcode = ls_file1 + ls_out_trade_qrcode;
                ForestJson.SetItem(js, "order_sn", ls_out_trade_qrcode);
            }
            string organ = ForestJson.GetItem(js, "organ");
            if (organ == string.Empty && Options != null)
            {
                ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ"));
            }
            if (organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            ls_scanpaytype = string.Empty;
            ls_scanpayno = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_scanpayno != string.Empty)
            {

                // The two-character prefix of the scanned code selects a channel label and, for
                // some prefixes, bankType; any other prefix leaves both unset.
                switch (ls_scanpayno.Substring(0, 2))
                {
                    case "28":
                        ls_scanpaytype = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "13":
                        ls_scanpaytype = "微信";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        ls_scanpaytype = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        ls_scanpaytype = "银联云闪付";
                        break;
                    case "01":
                        ls_scanpaytype = "数币";
                        break;
                    case "JD":
                        ls_scanpaytype = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "xx":
                        ls_scanpaytype = "百度";
                        js["bankType"] = "3";
                        break;
                }
            }
            // Func, or PayType when Func is empty, selects the endpoint and the comma list of
            // fields the request may contain; return_query is rejected outright.
            switch (Sub_IsMinApp)
            {
                case "createandpay":
                    ls_cash = ForestJson.GetItem(js, "cur_pay");
                    // Only the pay operation needs a positive numeric amount, and it is the only
                    // case that sets ldec_salemoney, so for the other operations transAmt is 0 and
                    // is dropped by their key lists.
                    if (ls_cash == string.Empty || !base_function.IsNumber(ls_cash)) throw new System.Exception("微支付不允许空刷！");
                
                    ldec_salemoney = double.Parse(ls_cash);
                    if (ldec_salemoney <= 0) throw new System.Exception("收银金额错误！");
                    ls_cash = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ls_cash)) js["Total"] = ls_cash;
                    ls_keylist = "mchntNo,authCode,transAmt,orderSrc,outOrderNo,businessNo,terminalId,keyIdx,sign";
                    ls_sign_file = "/zpayapsp/api/encrypt/trans/unified";
                    break;
                case "query":
                    ls_keylist = "mchntNo,orderNo,outOrderNo,keyIdx,sign";
                    ls_sign_file = "/zpayapsp/api/trans/query";
                    break;
                case "cancel":
                    ls_keylist = "mchntNo,orderNo,refundAmt,keyIdx,sign";
                    ls_sign_file = "/zpayapsp/api/trans/refund";
                    break;
                case "return":
                    ls_keylist = "mchntNo,orderNo,refundAmt,keyIdx,sign";
                    ls_sign_file = "/zpayapsp/api/trans/refund";
                    break;
                case "return_query":
                    throw new Exception("暂不支持的操作!");
            }
            // Holds every field any operation might need; the loop below keeps only those named in
            // ls_keylist.
            g.xdic jRequest = new g.xdic();
            jRequest["mchntNo"] = mchntNo;
            jRequest["authCode"] = RSAEncrypt(js.GetString("ScanPayNo"), publicKey, false);
            // Amounts are sent in integer cents, e.g. 12.34 becomes 1234.
            jRequest["transAmt"] = (int)Math.Round(ldec_salemoney * 100);
            jRequest["orderSrc"] = 7;
            jRequest["outOrderNo"] = ls_out_trade_qrcode;
            jRequest["businessNo"] = "";
            jRequest["terminalId"] = js["posid"];
            jRequest["keyIdx"] = keyIdx;
            // Cancel and return send the refund as cur_pay in cents, e.g. cur_pay 5.5 gives
            // refundAmt 550.
            jRequest["refundAmt"] = (int)Math.Round(js.GetDecimal("cur_pay") * 100);
            // The signed string lists keys in sorted order, using the default string comparer.
            List<String> lstr_Keys = jRequest.Keys.ToList();
            lstr_Keys.Sort();

            ls_return_params = string.Empty;
            ls_scanpaytype = string.Empty;
            foreach (var itemkey in lstr_Keys)
            {
                // Null or empty values and keys outside the operation's list are removed; wrapping
                // both sides in commas keeps whole-name matches only, so "orderno" does not match
                // inside ",outorderno,". Removing is allowed because the loop walks the copied key
                // list.
                if (jRequest[itemkey] == null || jRequest[itemkey].ToString() == string.Empty || ("," + ls_keylist + ",").ToLower().IndexOf("," + itemkey.ToLower() + ",") < 0)
                {
                    jRequest.Remove(itemkey);
                    continue;
                }
                if (itemkey == "sign") continue;
                if (itemkey == "goods_detail") ls_return_params = ls_return_params + itemkey + "=" + xjson.to_string(jRequest[itemkey]) + "&";
                else ls_return_params = ls_return_params + itemkey + "=" + jRequest[itemkey].ToString() + "&";
            }
            // Drops the trailing "&" left by the loop, e.g. "a=1&b=2&" becomes "a=1&b=2".
            ls_return_params = ls_return_params.Substring(0, ls_return_params.Length - 1);

            ls_sign = GenerateSign(ls_return_params, apiKey);
            jRequest["sign"] = ls_sign;

            // Request logs go under ResultFiles in a per-day folder created on demand.
            ls_file = NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
            if (!System.IO.Directory.Exists(ls_file)) System.IO.Directory.CreateDirectory(ls_file);
            // The whole filtered request, sign included, is sent as JSON, URL-encoded into a
            // single form field named params.
            params_url = "params=" + n_httpobject.urlencode(xjson.to_string(jRequest));
            g.xdic jResult = null;

            try
            {
                // Order number plus tick count keeps repeated calls for one order in separate log
                // files.
                ls_file = ls_file + ls_out_trade_qrcode + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";

                ls_sign_file = Url + ls_sign_file;

                ls_return = n_httpobject.GetWebMethodResult(ls_sign_file, action, null, params_url);
                // Log write failures are swallowed so they never change the payment outcome.
                try
                {
                    System.IO.File.WriteAllText(ls_file, ls_sign_file + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + params_url + "\r\n\r\n" + ls_return, Encoding.Default);
                }
                catch
                {
                }
            }
            catch(Exception eee)
            {
                try
                {
                    System.IO.File.WriteAllText(ls_file, ls_sign_file + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + params_url + "\r\n\r\n" + ls_return + "\r\n\r\n\r\n" + eee.Message + "\r\n\r\n\r\n" + eee.StackTrace, Encoding.Default);
                }
                catch
                {
                }
                // Only a name-resolution failure during payment becomes a DNSERROR result, matched
                // by either the localized or the English message; every other error is logged and
                // rethrown.
                if (Sub_IsMinApp == "createandpay" && (eee.Message.IndexOf("未能解析此远程名称") >= 0 || eee.Message.IndexOf("The remote name could not be resolve") >= 0))
                {
                    // 网络异常
                    jResult = new g.xdic();
                    jResult["code"] = "DNS Error!";
                    jResult["status"] = "DNSERROR";
                    // Single quotes are stripped from the message placed in the result.
                    jResult["err_msg"] = eee.Message.Replace("'", "");
                }
                else
                {
                    throw eee;
                }
            }

            if (jResult == null)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_sale_money);
                // SaleMoney in js is restored to the value read at the start before the reply is
                // parsed.
                jResult = xjson.to_object(ls_return) as g.xdic;
            }

            // Mapping has two levels: a top-level code of "0" only means the request was accepted,
            // and data.status then decides the trade state.
            ls_status = jResult.GetString("code");
            jResult["Status"] = "01";
            switch (ls_status)
            {
                case "0": // "SUCCESS":
                    ls_status = "OK";
                    jResult["Status"] = "00";
                    jResult["order_status"] = "SUCCESS";
                    jResult["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:
                    ls_status = "FAIL";
                    jResult["order_status"] = Sub_IsMinApp == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    jResult["trade_status"] = "ORDER_FAIL";
                    break;
            }
            if (ls_status == "OK")
            {
                g.xdic jData = jResult["data"] as g.xdic;
                ls_status = jData.GetString("status");
                switch (ls_status)
                {
                    // An empty status on a payment whose data carries a positive transAmt is
                    // treated as paid; otherwise the trade is reported as waiting.
                    case "":
                        if (Sub_IsMinApp == "createandpay" && jData.GetDecimal("transAmt") > 0)
                        {
                            ls_status = "OK";
                            jResult["Status"] = "00";
                            jResult["order_status"] = "SUCCESS";
                            jResult["trade_status"] = "TRADE_SUCCESS";
                            jResult["total_amount"] = ls_sale_money;
                            jResult["SaleMoney"] = ls_sale_money;
                        }
                        else
                        {
                            ls_status = "WAIT";
                            jResult["order_status"] = "TRADE_SUCCESS";
                            jResult["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;
                    // Statuses 1 and 6 map to WAIT so the caller keeps polling.
                    case "1":
                    case "6":
                        ls_status = "WAIT";
                        jResult["code"] = "WAIT_BUYER_PAY";
                        jResult["order_status"] = "TRADE_SUCCESS";
                        jResult["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "2":
                        ls_status = "OK";
                        jResult["Status"] = "00";
                        jResult["order_status"] = "SUCCESS";
                        jResult["trade_status"] = "TRADE_SUCCESS";
                        jResult["total_amount"] = ls_sale_money;
                        jResult["SaleMoney"] = ls_sale_money;
                        break;
                    // These statuses report the order as closed; the second order_status
                    // assignment wins, so it ends as ORDER_FAIL.
                    case "3":
                    case "4":
                    case "5":
                    case "7":
                        ls_status = "FAIL";
                        jResult["code"] = "FAIL";
                        jResult["order_status"] = "FAIL";
                        jResult["order_status"] = "ORDER_FAIL";
                        jResult["trade_status"] = "TRADE_CLOSED"; 
                        jResult["result_message"] = "订单已撤销";
                        break;
                    default:
                        ls_status = "FAIL";
                        jResult["order_status"] = Sub_IsMinApp == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        jResult["trade_status"] = "ORDER_FAIL";
                        jResult["sub_msg"] = jResult["err_msg"];
                        break;
                }
            }

            // retcode carries the final OK, WAIT or FAIL after both mapping levels.
            jResult["retcode"] = ls_status;

            // Message copies the gateway's err_msg, which may be empty.
            ls_payWay = jResult.GetString("err_msg");
            jResult["Message"] = ls_payWay;
            // 关闭
            if (Sub_IsMinApp == "cancel")
            {
                // A successful cancel reports Status "09" instead of "00".
                if (ls_status == "OK")
                {
                    jResult["Status"] = "09";
                    jResult["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_status == "OK") jResult["SaleMoney"] = ls_sale_money; //取消执行不需要返回到银购js
            }
            return jResult;
        }

        /// <summary>
        /// Forces a query and uses billid as the order number; a Func of return_query is kept as
        /// is, which makes OnlinePay throw.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var ret = this.OnlinePay(js);
            return ret;
        }

        /// <summary>
        /// Cancel goes to the refund endpoint, with refundAmt taken from cur_pay.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var ret = this.OnlinePay(js);
            return ret;
        }

        /// <summary>
        /// Produces "FAIL" on the first line and "Status:01,Message:" plus the exception message on
        /// the second.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            var ret = string.Empty;
            ret = "FAIL\n";
            ret += "Status:01,Message:" + ex.Message;
            return ret;
        }

        /// <summary>
        /// The pfxFile parameter carries the API key here: "&amp;key=" plus the key is appended to
        /// the data, and the result is HMAC-SHA256 over that text with the same key,
        /// Base64-encoded. as_pwd and as_type are ignored.
        /// </summary>
        public override string GenerateSign(string ls_data, string pfxFile, string as_pwd = "", string as_type = "")
        {
            string ret = string.Empty;
            ls_data = ls_data + "&key=" + pfxFile;
            

            // web service为utf-8编码
            System.Text.UTF8Encoding converter = new UTF8Encoding();
            byte[] key = converter.GetBytes(pfxFile);
            byte[] text = converter.GetBytes(ls_data);

            using (var hmac = new HMACSHA256(key))
            {
                var hash = hmac.ComputeHash(text);
                ret = System.Convert.ToBase64String(hash);
            }
            return ret;
        }

        /// <summary>
        /// Posts mchntNo to the key endpoint and returns false on any nonzero code; on success it
        /// overwrites the shared apiKey, keyIdx and publicKey used by later requests.
        /// </summary>
        public override bool Authen()
        {
            string ret = string.Empty;
            string ls_return = string.Empty;
            string url;
            string action = "POST";

            mchntNo = "MERCHANT_NO_PLACEHOLDER";
            url = Url + "/zpayapsp/api/apikey/get";            

            g.xdic params1 = new g.xdic("mchntNo", mchntNo);
            ret = "params=" + n_httpobject.urlencode(xjson.to_string(params1));
            ls_return = n_httpobject.GetWebMethodResult(url, action, null, ret);

            g.xdic res = xjson.to_object(ls_return) as g.xdic;

            if (res.GetInt32("code") != 0) return false;

            g.xdic jData = res["data"] as g.xdic;
            apiKey = jData.GetString("apiKey");
            keyIdx = jData.GetString("keyIdx");
            publicKey = jData.GetString("publicKey");


            return true;
        }



        /// <summary>
        /// Keeps no per-instance state; all configuration lives in static members.
        /// </summary>
        public n_onlinepay_zgyh()
        {
        }
    }


}
