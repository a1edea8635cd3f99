/*
 * Sends scan-to-pay, order-query and refund requests to one payment gateway and turns its replies
 * into the status fields the rest of the point-of-sale code reads. OnlinePay does the work. It
 * fills defaults in the request dictionary and picks an endpoint path and field list from Func or
 * PayType. It then encrypts the filtered fields with the merchant public key, posts them, logs the
 * exchange to a dated file and maps the reply code f. GetOnlinePayResult and OnlinePayCancel only
 * preset the operation and order number before calling it. Authen must fill public_key before
 * encryption; it fetches the key once and keeps it on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using Jalmevik.Forest;
using g;
using System.Security.Cryptography.X509Certificates;
namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_sxyz : n_onlinepay
    {
        /// <summary>
        /// Merchant number. Authen refuses to run without it, and OnlinePay appends it unencrypted
        /// after the encrypted payload in every request body.
        /// </summary>
        internal string mchtNo { get; set; }

        internal string LogID { get; set; }

        /// <summary>
        /// Sent as field p when Authen asks the gateway for the merchant key.
        /// </summary>
        internal string LogPass { get; set; }

        /// <summary>
        /// Holds the base64 body of the gateway key with its PEM header and footer removed. While
        /// it is non-empty, Authen returns at once without a network call.
        /// </summary>
        internal string public_key { get; set; }

        internal string private_key { get; set; }

        /// <summary>
        /// Base address; each request appends an endpoint path to it.
        /// </summary>
        internal string url { get; set; }

        /// <summary>
        /// Properties start null, so the default base address is always set here; it can be
        /// replaced later through the internal setter.
        /// </summary>
        public n_onlinepay_sxyz()
        {
            if (string.IsNullOrEmpty(url)) url = "https://payapi.498.net";
        }

        public override object OnlinePay(xdic js)
        {
            string type = string.Empty;
            string nonce_str = string.Empty;
            string data = string.Empty;
            string post_body_yuan = string.Empty;
            string signdata = string.Empty;
            string method = "POST";
            string sign = string.Empty;
            string subject = string.Empty;
            string result;
            string retcode = string.Empty;
            string message = string.Empty;
            string Doctor = string.Empty;
            string cashier = string.Empty;
            string outTradeNo = string.Empty;
            string organ = string.Empty;
            string salemoney = string.Empty;
            double dd;
            string url;
            string p, payment;
            object[] item;
            DateTime dt1 = DateTime.Now;
            string resfile = string.Empty;
            // subject is still empty at this point, so the fixed label is always written into js.
            if (subject == string.Empty) subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", subject);
            // Only the first 32 characters are kept, so the tick suffix survives only if the
            // hyphen-stripped GUID is shorter than 32.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            salemoney = ForestJson.GetItem(js, "SaleMoney");
            // A missing or non-numeric SaleMoney falls back to sum_pay. This captured value is
            // restored into the reply's SaleMoney on success.
            if (salemoney == string.Empty || !base_function.IsNumber(salemoney)) salemoney = ForestJson.GetItem(js, "sum_pay");

            outTradeNo = ForestJson.GetItem(js, "order_sn");
            // A supplied order number longer than 20 characters is rejected. One shorter than 10,
            // including an empty billid fallback, is replaced further down.
            if (outTradeNo.Length > 20) throw new Exception("订单号长度超长!");
            if (outTradeNo == string.Empty)
            {
                outTradeNo = ForestJson.GetItem(js, "billid");
                js["order_sn"] = outTradeNo;
            }
            nonce_str = js.GetString("nonce_str");
            // Func takes precedence over PayType when choosing the operation.
            type = ForestJson.GetItem(js, "Func");
            if (type == string.Empty) type = ForestJson.GetItem(js, "PayType");
            // When cur_pay is not positive, the amount is taken from the first non-empty of
            // total_fee, SaleMoney, pay_total, Total and the captured salemoney, in that order.
            if (js.GetDecimal("cur_pay") <= 0)
            {
                js["cur_pay"] = js["total_fee"];  ///微支付金额
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];  ///微支付金额
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];  ///微支付金额
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = salemoney;
                }
            }

            js["SaleMoney"] = js.ContainsKey("cur_pay") ? js["cur_pay"] : salemoney;
            // Builds a 20-character order number from a timestamp prefix plus the tick count. With
            // an 18-digit tick string, 20 − 18 = 2, so the first two characters of the
            // yyyyMMddHHmmssfff text are prepended.
            if (outTradeNo.Length < 10)
            {
                outTradeNo = DateTime.Now.Ticks.ToString();
                data = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - outTradeNo.Length);
                outTradeNo = data + outTradeNo;
                ForestJson.SetItem(js, "order_sn", outTradeNo);
            }
            organ = ForestJson.GetItem(js, "organ");
            // The organ comes from js, then from the Main/Organ option, and otherwise defaults to
            // "0000".
            if (organ == string.Empty && Options != null)
            {
                organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", organ);
            }
            if (organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            string ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            payment = string.Empty;
            // The first two characters of the scanned code choose the payment label and bankType.
            // "62" and "01" set only the label, and an unmatched prefix leaves payment empty and
            // bankType unset.
            if (ScanPayNo != string.Empty)
            {
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        payment = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        payment = "微支付";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        payment = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        payment = "银联云闪付";
                        break;
                    case "01":
                        payment = "数币";
                        break;
                    case "JD":
                        payment = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "xx":
                        payment = "百度";
                        js["bankType"] = "3";
                        break;
                    default:
                        break;
                }
            }
            item = js["salesitems"] as object[];
            if (item != null)
            {
                // Adds the goods fields under the names the request expects. The unit price is
                // sum_sell/amount rounded to 2 places, so sum_sell 10.00 with amount 3 gives 3.33.
                // When amount is zero, sum_sell itself is used.
                foreach (xdic yyy in item)
                {
                    yyy["goods_id"] = yyy["barcode"];
                    yyy["goods_name"] = yyy["name"];
                    yyy["quantity"] = yyy.GetDecimal("amount");
                    yyy["price"] = yyy.GetDecimal("amount") == 0 ? Math.Round(yyy.GetDecimal("sum_sell"), 2) : Math.Round(yyy.GetDecimal("sum_sell") / yyy.GetDecimal("amount"), 2);
                }
            }
            xdic jb = new xdic();
            // For each operation, sign temporarily holds the endpoint path, data holds the comma
            // list of fields to send, and jb["a"] holds the action name. Return, cancel and close
            // all go to the same refund action.
            switch (type)
            {
                case "createandpay":
                    post_body_yuan = ForestJson.GetItem(js, "cur_pay");
                    if (post_body_yuan == string.Empty || !base_function.IsNumber(post_body_yuan))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    dd = double.Parse(post_body_yuan);
                    if (dd <= 0) throw new Exception("收银金额错误！");
                    sign = "/api3.0/api.php";  //被扫支付正式
                    data = "a,i,j,c,q,t,tn,z,oo";
                    jb["a"] = "payScan";  //门店扫码支付请求方法
                    break;
                case "query":
                    sign = "/api3.0/api.php";  //查询订单
                    data = "a,o,tn";
                    jb["a"] = "payChk";
                    break;
                case "return":  //退货
                case "cancel":
                case "close":
                    sign = "/papi/api.php";  //退款
                    data = "a,o,tn,tj,i";
                    jb["a"] = "tuikuan";
                    break;
                default:
                    throw new Exception("不支持的交易类型:" + type);
            }

            // Every field for every operation is filled here; the loop below keeps only those
            // named in data.
            jb["i"] = "";  //交易流水号
            jb["j"] = js.GetString("SaleMoney"); ;  //交易金额
            jb["c"] = js["ScanPayNo"];  //Auth_Code条形码
            jb["q"] = "0";  //商品价税，如京东、支付宝等需要
            jb["t"] = "1";  //商品数量，如京东、支付宝等需要
            jb["tn"] = js["posid"];  //终端号
            jb["z"] = "2";
            jb["oo"] = outTradeNo;  //订单号
            jb["tn"] = js["posid"];  //终端号
            jb["o"] = outTradeNo;  //订单号
            jb["tj"] = js.GetDecimal("SaleMoney");  //交易金额
            // Wrapping the list in commas makes the lookup match whole keys. For query, ",a,o,tn,"
            // keeps "tn" but drops "t", although "t" appears inside "tn".
            data = "," + data.ToLower() + ",";
            foreach (string key in jb.Keys.ToList())
            {
                if (data.IndexOf("," + key.ToLower() + ",") < 0) jb.Remove(key);
                if (jb[key] == null) jb.Remove(key);
                if (jb[key] as string == string.Empty) jb.Remove(key);
            }
            // Fills public_key on first use so the encryption below has a key.
            Authen();
            post_body_yuan = "s=" + RSAEncrypt(xjson.to_string(jb), public_key, false) + mchtNo;
            url = this.url + sign;
            xdic retmodel = null;
            try
            {
                // Each request/response pair is written to ResultFiles under a per-day folder
                // named by yyyy-MM-dd.
                resfile = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(resfile))
                    Directory.CreateDirectory(resfile);
                dt1 = DateTime.Now;
                // sign now switches from endpoint path to raw response text.
                sign = n_httpobject.GetWebMethodResult(url, method, null, post_body_yuan);
            }
            catch (Exception e)
            {
                sign = e.Message + "\r\n\r\n" + e.StackTrace;
                // Only a name-resolution failure on a payment request becomes a synthesized reply,
                // matched by the English or Chinese exception text. That reply has no f entry, so
                // it lands in the default WAIT case below. Every other exception is rethrown.
                if (type == "createandpay" && (e.Message.StartsWith("未能解析此远程名称")
                 || e.Message.StartsWith("The remote name could not be resolve")))
                {
                    retmodel = new xdic();
                    retmodel["code"] = "DNS Error!";
                    retmodel["err_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                    retmodel["sub_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                }
                else throw e;
            }
            finally
            {
                // The log holds the URL, the request dictionary, start time, posted body, response
                // or exception text, and end time. Failures while writing it are swallowed so
                // logging cannot change the payment outcome.
                resfile = resfile + outTradeNo + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    File.WriteAllText(resfile, url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nStart:" + dt1.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        + "\r\n\r\n" + post_body_yuan
                    + "\r\n\r\n" + sign + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                { }
            }

            if (retmodel == null) retmodel = xjson.to_object(sign) as xdic;

            // The gateway's f code drives the outcome: "1" becomes OK with Status 00, "0" becomes
            // FAIL, and anything else is reported as WAIT. Status stays 01 unless success
            // overrides it, and err_msg is taken from m.
            result = retmodel.GetString("f");
            retmodel["Status"] = "01";
            retmodel["err_msg"] = retmodel["m"];
            switch (result)
            {
                case "1":
                    result = "OK";
                    retmodel["Status"] = "00";
                    retmodel["order_status"] = "SUCCESS";
                    retmodel["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "0":
                    result = "FAIL";
                    retmodel["code"] = "FAIL";
                    retmodel["order_status"] = type == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    retmodel["trade_status"] = "TRADE_CLOSED";
                    retmodel["result_message"] = retmodel["m"]; ;
                    break;
                default:
                    result = "WAIT";
                    retmodel["order_status"] = "TRADE_SUCCESS";
                    retmodel["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            retmodel["retcode"] = result;
            message = retmodel.GetString("err_msg");
            // Echoes the terminal and receipt identifiers from the request so callers can match
            // the reply to their sale.
            retmodel["posid"] = js["posid"];
            retmodel["receid"] = js["receid"];
            retmodel["receipt"] = js["receipt"];
            retmodel["Message"] = message;
            retmodel["payment"] = payment;

            // A successful cancel reports Status 09 instead of 00. Other successful operations get
            // the original sale amount captured at the start.
            if (type == "cancel")
            {
                if (result == "OK")
                {
                    retmodel["Status"] = "09";
                    retmodel["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (result == "OK") retmodel["SaleMoney"] = salemoney;
            }
            return retmodel;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            // Any Func other than return_query is forced to query, and the stored billid becomes
            // the order number to look up.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = OnlinePay(js);
            return result;
        }

        public override object OnlinePayCancel(xdic js)
        {
            // Both PayType and Func are set, so OnlinePay sends the refund action for the order
            // given by billid.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = OnlinePay(js);
            return result;
        }

        public override string GetErrorReturnMessage(Exception ex)
        {
            string result = string.Empty;
            // Produces two lines: "FAIL", then "Status:01,Message:" followed by the exception
            // message.
            result = "FAIL\n";
            result += "Status:01,Message:" + ex.Message;
            return result;
        }

        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        public override bool Authen()
        {
            string url;
            string sign;
            string post_body_yuan;
            url = "/api3.0/api.php";
            // With no configuration loaded yet it reports success without a key; the key is
            // fetched on a later call made before paying.
            if (sys_config == null) return true; //工厂创建时尚未读入配置,付款前再取密钥
            if (mchtNo == null || mchtNo == string.Empty) throw new ServerWarningException("未正确配置商户号!");
            if (!string.IsNullOrEmpty(public_key)) return true;
            xdic jb = new xdic();
            jb["a"] = "getMchKey";
            jb["e"] = mchtNo;  //商户号
            jb["p"] = this.LogPass;  //密码
            jb["sn"] = base_function.GetMac();
            // The key request is sent as a form field holding URL-encoded JSON with action,
            // merchant number, password and the machine MAC. Unlike payment requests, it is not
            // encrypted.
            post_body_yuan =  "json=" + n_httpobject.urlencode(xjson.to_string(jb));
            url = this.url + url;
            sign = n_httpobject.GetWebMethodResult(url, "POST", null, post_body_yuan);
            xdic retmodel = xjson.to_object(sign) as xdic;
            // A reply code other than "1" throws with the gateway message, and an empty key
            // returns false.
            if (retmodel.GetString("f") != "1")
                throw new ServerWarningException(retmodel.GetString("m"));
            xdic retmodel1 = retmodel["d"] as xdic;
            if (string.IsNullOrEmpty(retmodel1.GetString("k"))) return false;
            // Strips the PEM header and footer for both CRLF and LF line endings, leaving only the
            // base64 body for RSAEncrypt.
            public_key = retmodel1.GetString("k")
                .Replace("-----BEGIN PUBLIC KEY-----\r\n", "")
                .Replace("\r\n-----END PUBLIC KEY-----", "")
                .Replace("-----BEGIN PUBLIC KEY-----\n", "")
                .Replace("\n-----END PUBLIC KEY-----", "");
            return true;
        }
    }
}
