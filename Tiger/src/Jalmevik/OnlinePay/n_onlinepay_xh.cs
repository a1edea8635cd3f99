/*
 * Takes wallet payments through a payment gateway. OnlinePay normalizes the caller's dictionary:
 * subject, amount, order number, organ, and the wallet type read from the scanned code. It then
 * picks a gateway path from the action and posts an AES-encrypted, signed form body. The reply's
 * encrypted data is decrypted with the same secret, and its status values are mapped onto the
 * common Status, order_status, trade_status and retcode keys. GetOnlinePayResult and
 * OnlinePayCancel only rewrite the action and order keys and then reuse OnlinePay. Every call
 * leaves a request and response trace file under the application's ResultFiles folder.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Web;
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay {
    /// <summary>
    /// 钱包支付
    /// </summary>
    public class n_onlinepay_xh : n_onlinepay {
        /// <summary>
        /// Gateway account id; when sys_config is present, OnlinePay overwrites it with AppID on
        /// every call.
        /// </summary>
        internal string __open_id { get; set; }
        /// <summary>
        /// Shared secret from SecretKey. It is the AES key for the payload and the reply, and it is
        /// also signed as the open_key pair.
        /// </summary>
        internal string __open_key { get; set; }
        /// <summary>
        /// Base gateway address, used only when sys_config gives no "parm" value.
        /// </summary>
        internal string __url { get; set; }
        /// <summary>
        /// Order name sent as ord_name (or refund_ord_name). When it is null or empty, a fixed
        /// default subject is used.
        /// </summary>
        public string __Subject { get; set; }
        /// <summary>
        /// Suffix appended to the wallet prefix chosen from the scan code to form pmt_tag.
        /// </summary>
        public string __pmt_tag { get; set; }

        /// <summary>
        /// 钱包支付
        /// </summary>
        /// <param name="js">[SaleMoney]/[sum_pay]收银金额\n[order_sn]订单编号\n[ScanPayNo]付款码\n[Func]/[PayType]操作类型:createandpay=生成订单并付款,query=查询订单,return=退款申请,cancel=撤销支付</param>
        /// <returns></returns>
        public override object OnlinePay(g.xdic js) {
            string s_Url = string.Empty;
            string s_pay_url = string.Empty;
            string s_ret_url = string.Empty;
            string s_errh = string.Empty;
            string s_err = string.Empty;
            string s_Method = "POST";
            string s_data = string.Empty;
            string s_ActType = string.Empty;
            string s_ord_sn = string.Empty;
            string s_key = string.Empty;
            string s_nonce_str = string.Empty;
            string s_organ = string.Empty;
            string s_scan_no = string.Empty;
            string s_cur_pay = string.Empty;
            string s_msg = string.Empty;
            decimal ldc_cur_pay = decimal.Zero;
            g.xdic rs_mess = null;
            g.xdic js_in = new g.xdic();

            // The subject is also written back into js, so the trace file and the caller see the
            // same value that is sent.
            s_ActType = (this.__Subject == null ? string.Empty : this.__Subject);
            if (s_ActType == string.Empty) s_ActType = "微信支付付款";

            js.SetItem("subject", s_ActType);

            //随机字符
            js.SetItem("nonce_str", (base_function.GenerateGUID().Replace("-", "") + System.DateTime.Now.Ticks.ToString()).Substring(0, 32));

            //本次交易金额
            s_key = js.GetItem("SaleMoney");
            // Falls back to sum_pay when SaleMoney is missing or not numeric. s_key is echoed back
            // as SaleMoney and total_amount only on success.
            if (s_key == string.Empty || !s_key.IsNumber()) s_key = js.GetItem("sum_pay");

            //订单号
            s_ord_sn = js.GetItem("order_sn");
            // Only a supplied order_sn is length-checked. A value over 20 characters aborts the
            // call before anything is sent.
            if (s_ord_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (s_ord_sn == string.Empty) {
                s_ord_sn = js.GetItem("billid");
                js["order_sn"] = s_ord_sn;
            }
            string s_actType = js.GetItem("Func");
            if (s_actType == string.Empty) s_actType = js.GetItem("PayType");

            //针对以前接口不统一而抹平的接法
            if (js.GetItem("cur_pay") == string.Empty) {
                js["cur_pay"] = js["total_fee"];
                if (js.GetItem("cur_pay") == string.Empty) {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (js.GetItem("cur_pay") == string.Empty) {
                    js["cur_pay"] = js["pay_total"];
                }
                if (js.GetItem("cur_pay") == string.Empty) {
                    js["cur_pay"] = js["Total"];
                }
            }
            // An order number shorter than 10 characters is replaced by a 20-character one. For
            // example, with an 18-digit tick count, the first 2 characters of the
            // yyyyMMddHHmmssfff timestamp are prepended to the ticks.
            if (s_ord_sn.Length < 10) {
                s_ord_sn = System.DateTime.Now.Ticks.ToString();
                s_ret_url = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - s_ord_sn.Length);
                s_ord_sn = s_ret_url + s_ord_sn;
                js.SetItem("order_sn", s_ord_sn);
            }

            //机构参数补齐
            s_organ = js.GetItem("organ");
            if (s_organ == string.Empty && this.Options != null) {
                js.SetItem("organ", this.Options.GetString("Main", "Organ"));
            }
            // The organ comes from the caller, then from the Main/Organ option, and is "0000" as
            // the last resort.
            if (js.GetItem("organ") == string.Empty) js.SetItem("organ", "0000");

            s_scan_no = js.GetItem("ScanPayNo");
            if (s_scan_no != string.Empty) {
                // The first two characters of the payment code pick the wallet. s_err is reused
                // here as the wallet label that later selects the pmt_tag override. A code shorter
                // than two characters makes Substring throw.
                switch (s_scan_no.Substring(0, 2)) {
                    case "28":
                        s_err = "支付宝";
                        js["pmt_tag"] = "Alipay" + this.__pmt_tag;
                        break;
                    case "10":                      //微信,十位开头12位的条码
                    case "11":                      //微信,十一开头头18位的条码
                    case "12":                      //微信,十二开头头18位的条码
                    case "13":                      //微信,十三开头头18位的条码
                    case "14":                      //微信,十四开头18位的条码
                    case "15":                      //微信,十五开头头18位的条码
                        s_err = "微信";
                        js["pmt_tag"] = "Weixin" + this.__pmt_tag;
                        break;
                    case "62":                      //银联,六十二开头
                        s_err = "银联云闪付";
                        js["pmt_tag"] = "Union" + this.__pmt_tag;
                        break;
                    // This prefix sets the label only and leaves pmt_tag as the caller gave it.
                    case "01":                      //数币,零一开头
                        s_err = "数币";
                        break;
                    case "51":
                        break;

                    case "20":
                        break;
                    case "91":
                        break;
                    case "xx":
                        break;
                }
            }

            // Each action sets the gateway path that is appended to the base address. For actions
            // not listed here, s_Url stays empty.
            switch (s_actType) {
                //扫码付款
                case "createandpay":	                //同时生成订单并付款
                    s_cur_pay = js.GetItem("cur_pay");
                    // Only createandpay checks the amount; it must be numeric and greater than
                    // zero. For the other actions, ldc_cur_pay stays zero unless set again for
                    // refunds.
                    if (s_cur_pay == string.Empty || !s_cur_pay.IsNumber()) {
                        throw new Exception("微支付不允许空刷！");
                    }
                    ldc_cur_pay = decimal.Parse(s_cur_pay);
                    if (ldc_cur_pay <= decimal.Zero) throw new Exception("收银金额错误！");
                    s_cur_pay = js.GetItem("cur_pay");
                    if (s_cur_pay.IsNumber()) js["Total"] = s_cur_pay;

                    s_pay_url = "out_no,pmt_tag,pmt_name,ord_name,original_amount,trade_amount,remark,notify_url,auth_code";
                    s_Url = "/mct1/payorder";
                    break;
                //订单查询
                case "query":
                    s_pay_url = "out_no";
                    s_Url = "/mct1/paystatus";
                    break;
                //退款申请
                case "return":
                    s_pay_url = "out_no,refund_out_no,refund_ord_name,refund_amount,remark,shop_pass";
                    s_Url = "/mct1/payrefund";
                    break;
                //撤销支付
                case "cancel":
                    s_pay_url = "out_no";
                    s_Url = "/mct1/paycancel";
                    break;
                case "return_query":
                    throw new Exception("暂不支持的操作!");
            }

            // Configuration overrides the base URL, the credentials and pmt_tag. The default case
            // covers WeChat codes, unmatched prefixes and calls without a scan code.
            if (this.sys_config != null) {
                js_in["url"] = this.sys_config.GetString("parm");
                switch (s_err) {
                    case "支付宝":
                        js["pmt_tag"] = (this.sys_config.GetString("OpenID") == string.Empty ? js["pmt_tag"] : this.sys_config.GetString("OpenID"));
                        break;
                    case "银联云闪付":
                        js["pmt_tag"] = (this.sys_config.GetString("LogID") == string.Empty ? js["pmt_tag"] : this.sys_config.GetString("LogID"));
                        break;
                    case "微信":
                    case "微支付":
                    default:
                        js["pmt_tag"] = (this.sys_config.GetString("AgentID") == string.Empty ? js["pmt_tag"] : this.sys_config.GetString("AgentID"));
                        break;
                }
                this.__open_id = this.sys_config.GetString("AppID");
                this.__open_key = this.sys_config.GetString("SecretKey");
            }


            // Builds the business payload for createandpay, query and cancel; return replaces it
            // below.
            g.xdic js1 = new g.xdic();
            js1["out_no"] = s_ord_sn;
            js1["pmt_tag"] = js.GetString("pmt_tag");
            js1["pmt_name"] = "";
            js1["ord_name"] = s_ActType;
            // Amounts are sent in cents, truncated rather than rounded; for example, 12.345
            // becomes 1234.
            js1["original_amount"] = Math.Truncate(ldc_cur_pay * new decimal(100));
            js1["trade_amount"] = Math.Truncate(ldc_cur_pay * new decimal(100));
            js1["remark"] = "";
            js1["notify_url "] = "";
            js1["auth_code"] = js.GetItem("ScanPayNo");
            // Refunds send a separate payload whose amount is re-read from cur_pay. This lets
            // return carry an amount even though it skips the createandpay validation.
            if (s_actType == "return") {
                s_cur_pay = js.GetItem("cur_pay");
                if (s_cur_pay.IsNumber()) ldc_cur_pay = decimal.Parse(s_cur_pay);
                js1 = new g.xdic();
                js1["out_no"] = s_ord_sn;
                js1["refund_out_no"] = js.GetItem("refund_out_no");
                js1["refund_ord_name"] = s_ActType;
                js1["refund_amount"] = Math.Truncate(ldc_cur_pay * new decimal(100));
                js1["remark"] = "";
                js1["shop_pass"] = js.GetItem("shop_pass");
            }

            // The payload JSON is encrypted with the secret, so the secret must have a valid AES
            // key length once encoded as UTF-8.
            s_data = this.AesEncrypt(g.xjson.to_string(js1), this.__open_key);

            g.xdic js_dic = new g.xdic {
                { "data", s_data},
                { "open_id", this.__open_id},
                { "open_key", this.__open_key},
                { "timestamp", xapi.timestamp()},
            };
            // The signature covers data, open_id, open_key and timestamp in insertion order. The
            // secret therefore enters the hash as a pair and is removed before sending.
            s_ret_url = this.GenerateSign(js_dic, this.__open_key);
            js_dic["sign"] = s_ret_url;
            js_dic.Remove("open_key");

            s_data = string.Empty;
            // Builds the key=value&... form body from the remaining pairs; the trailing "&" is
            // dropped below.
            foreach (var lv in js_dic) {
                s_data += lv.Key + "=" + lv.Value.ToString() + "&";
            }
            s_data = s_data.Substring(0, s_data.Length - 1);

            // Trace files go into one folder per day, which is created on demand.
            s_pay_url = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";

            if (!Directory.Exists(s_pay_url)) Directory.CreateDirectory(s_pay_url);

            rs_mess = null;
            try {
                //输出结果
                s_Url = (js_in.GetString("url") == string.Empty ? this.__url : js_in.GetString("url")) + s_Url;
                s_pay_url = s_pay_url + s_ord_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                s_ret_url = n_httpobject.GetWebMethodResult(s_Url, s_Method, null, s_data, null, null, 2, Encoding.UTF8, null);

                // errcode "0" marks a successful envelope. Only then is data hex cipher text,
                // which is decrypted and parsed, and it replaces the raw data in the reply.
                rs_mess = g.xjson.to_object(s_ret_url) as g.xdic;
                if (rs_mess.GetString("errcode") == "0") {
                    js1 = null;
                    s_data = rs_mess.GetString("data");
                    s_data = this.AesDecrypt(s_data, this.__open_key);
                    js1 = g.xjson.to_object(s_data) as g.xdic;
                    rs_mess["data"] = js1;
                    s_ret_url = "data:\r\n" + g.xjson.to_string(js1) + "\r\n\r\n" + g.xjson.to_string(rs_mess);
                }
                else {
                    s_ret_url = g.xjson.to_string(rs_mess);
                }
            }
            catch (Exception err) {
                // In the failure path, js1 still holds the request payload, so the trace shows
                // what was sent.
                s_ret_url = "data:\r\n" + g.xjson.to_string(js1) + "\r\n\r\n" + err.Message + "\r\n\r\n" + err.StackTrace;

                // A name-resolution failure on createandpay is turned into a synthetic FAIL reply
                // instead of an exception; the message is matched in two languages. Every other
                // error is rethrown.
                if (s_actType == "createandpay" && (err.Message.IndexOf("未能解析此远程名称") >= 0 || err.Message.IndexOf("The remote name could not be resolve") >= 0)) {
                    rs_mess = new xdic();
                    rs_mess["code"] = "DNS Error!";
                    rs_mess["status"] = "DNSERROR";
                    rs_mess["err_msg"] = err.Message.Replace("'", "");
                }
                else {
                    throw err;
                }
            }
            finally {
                try {
                    // The trace is written whether the call succeeded or not, and errors while
                    // writing it are ignored. s_data holds the decrypted reply on success and the
                    // posted form otherwise.
                    File.WriteAllText(s_pay_url, s_Url + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\n" + s_data + "\r\n\r\n" + s_ret_url, Encoding.Default);
                }
                catch { }
            }

            bool lb_status = false;
            s_errh = rs_mess.GetString("errcode");
            // Status starts as "01" and is changed only by the branches below.
            rs_mess["Status"] = "01";
            switch (s_errh) {
                case "0":
                    s_errh = "OK";
                    rs_mess["Status"] = "00";
                    rs_mess["order_status"] = "SUCCESS";
                    rs_mess["trade_status"] = "TRADE_SUCCESS";
                    lb_status = true;
                    break;

                case "DNSERROR":
                    s_errh = "FAIL";
                    rs_mess["code"] = "FAIL";
                    rs_mess["order_status"] = "FAIL";
                    rs_mess["order_status"] = "ORDER_FAIL";
                    rs_mess["trade_status"] = "ORDER_FAIL";
                    rs_mess["result_code"] = "ORDER_FAIL";
                    rs_mess["result_message"] = "支付服务器无法访问!";
                    rs_mess["subMsg"] = "支付服务器无法访问!";
                    lb_status = true;
                    break;

                case "8002":
                    s_errh = "FAIL";
                    rs_mess["order_status"] = "ORDER_FAIL";
                    rs_mess["trade_status"] = "ORDER_FAIL";
                    rs_mess["err_msg"] = "订单不存在";
                    break;

                default:
                    s_errh = "FAIL";
                    rs_mess["order_status"] = (s_actType == "createandpay" ? "ORDER_FAIL" : "FAIL");
                    rs_mess["trade_status"] = "ORDER_FAIL";
                    break;
            }

            // When the envelope is accepted, the decrypted payload's own status decides the final
            // outcome over the envelope result.
            if (lb_status) {
                try {
                    // Copies respDesc from the nested trade_result JSON into err_msg. A missing or
                    // unparsable trade_result is ignored.
                    g.xdic js_trade = g.xjson.to_object(js1?.GetString("trade_result")) as g.xdic;
                    rs_mess["err_msg"] = js_trade["respDesc"];
                }
                catch { }

                s_errh = string.Empty;
                // js1 status "1" is success, "4" is failure, and "2" or "9" means the buyer has
                // not paid yet. Any other value, including none, counts as failure.
                s_errh = js1?.GetString("status");
                switch (s_errh) {
                    case "1": //成功
                        s_errh = "OK";
                        rs_mess["Status"] = "00";
                        rs_mess["order_status"] = "SUCCESS";
                        rs_mess["trade_status"] = "TRADE_SUCCESS";
                        rs_mess["total_amount"] = s_key;
                        rs_mess["SaleMoney"] = s_key;
                        break;

                    case "4": //失败
                        s_errh = "FAIL";
                        rs_mess["code"] = "FAIL";
                        rs_mess["order_status"] = "FAIL";
                        rs_mess["order_status"] = (s_actType == "createandpay" ? "ORDER_FAIL" : "FAIL");
                        rs_mess["trade_status"] = "TRADE_CLOSED";
                        break;

                    case "2":
                    case "9": //等待付款
                        s_errh = "WAIT";
                        rs_mess["order_status"] = "TRADE_SUCCESS";
                        rs_mess["trade_status"] = "WAIT_BUYER_PAY";
                        break;

                    default:
                        s_errh = "FAIL";
                        rs_mess["order_status"] = (s_actType == "createandpay" ? "ORDER_FAIL" : "FAIL");
                        rs_mess["trade_status"] = "ORDER_FAIL";
                        break;
                }
            }

            // retcode ends as OK, FAIL or WAIT (or empty when status checking was skipped), and
            // Message mirrors err_msg.
            rs_mess["retcode"] = s_errh;
            s_msg = rs_mess.GetString("err_msg");
            rs_mess["sub_msg"] = s_msg;
            rs_mess["Message"] = s_msg;
            // A successful cancel reports Status "09" instead of "00". Other successful actions
            // echo the sale amount back.
            if (s_actType == "cancel") {
                if (s_errh == "OK") {
                    rs_mess["Status"] = "09";
                    rs_mess["Message"] = "订单已取消!";
                }
            }
            else {
                if (s_errh == "OK") rs_mess["SaleMoney"] = s_key;
            }

            return rs_mess;
        }

        public virtual void SetOnlinePayType(g.xdic parm) {
        }

        /// <summary>
        /// 查询订单支付结果
        /// </summary>
        /// <param name="js">接口形监端传过来参数</param>
        /// <returns>返回母类形式</returns>
        public override object GetOnlinePayResult(g.xdic js) {
            // Forces a query, or passes return_query through, which OnlinePay rejects with an
            // exception. order_sn is always taken from billid.
            js.SetItem("PayType", "query");
            js["Func"] = (js.GetString("Func") == "return_query" ? "return_query" : "query");
            js.SetItem("order_sn", js.GetItem("billid"));
            object a = this.OnlinePay(js);
            return a;
        }

        /// <summary>
        /// 用户撤消一个错误的或尚未完成的Pay交易
        /// </summary>
        /// <param name="js">接口形监端传过来参数</param>
        /// <returns>返回母类形式</returns>
        public override object OnlinePayCancel(g.xdic js) {
            // Cancels by order number: order_sn is replaced by billid and the call goes through
            // the cancel path of OnlinePay.
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object a = this.OnlinePay(js);
            return a;
        }

        /// <summary>
        /// 输出错误返回格式
        /// </summary>
        /// <param name="ex">系统异常参数信息</param>
        /// <returns></returns>
        public override string GetErrorReturnMessage(Exception ex) {
            // Produces two lines, "FAIL" and then "Status:01,Message:" followed by the exception
            // message.
            string s_ret = string.Empty;
            s_ret = "FAIL\n";
            s_ret += "Status:01,Message:" + ex.Message;
            return s_ret;
        }

        /// <summary>
        /// 返回签名结果
        /// </summary>
        /// <param name="rs">参数</param>
        /// <param name="as_apb_nonce">签名统一加密串</param>
        /// <returns>返回签名结果</returns>
        public override string GenerateSign(g.xdic rs, string as_apb_nonce) {
            string s_ret = string.Empty;
            string s_sign = string.Empty;
            // Pairs are joined in the dictionary's iteration order, so callers control the signed
            // order by insertion. An empty rs makes the Substring throw.
            foreach (var lv in rs) {
                s_sign += lv.Key + "=" + lv.Value?.ToString() + "&";
            }
            s_sign = s_sign.Substring(0, s_sign.Length - 1);
            // The digest is SHA-1 of the joined string, then MD5 of that result, both computed
            // through xapi.
            s_ret = xapi.md5(xapi.sha1(s_sign));

            return s_ret;
        }

        public override string AesEncrypt(string str, string key) {
            // Null or empty input returns null rather than an empty cipher text.
            if (string.IsNullOrEmpty(str)) return null;
            Byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);

            // The key is the UTF-8 bytes of the secret; for example, a 16-character ASCII secret
            // gives AES-128. ECB with PKCS7 padding must match the gateway, and the result is
            // uppercase hex.
            RijndaelManaged rm = new RijndaelManaged {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            ICryptoTransform cTransform = rm.CreateEncryptor();
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            return xapi.hex(resultArray).ToUpper();
        }

        public override string AesDecrypt(string str, string key) {
            if (string.IsNullOrEmpty(str)) return null;
            // Expects the hex cipher text produced by the gateway in the same format that
            // AesEncrypt emits.
            Byte[] toEncryptArray = xapi.unhex(str);

            RijndaelManaged rm = new RijndaelManaged {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };
            ICryptoTransform cTransform = rm.CreateDecryptor();
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
            // Decrypted bytes are read as UTF-8 JSON, which OnlinePay parses into js1.
            return Encoding.UTF8.GetString(resultArray);
        }
    }
}
