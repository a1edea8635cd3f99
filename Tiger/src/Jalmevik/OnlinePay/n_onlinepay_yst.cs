/*
 * Builds, encrypts and signs an XML request for scan-to-pay sale, cancel, refund and status-query
 * operations, posts it over HTTP, then decrypts the reply and maps its result codes onto common
 * status fields. OnlinePay does all the work. GetOnlinePayResult and OnlinePayCancel only set the
 * operation and order number in the input before calling it. Request fields are collected in one
 * dictionary and filtered by a per-operation whitelist into <data> XML. That XML is AES-encrypted
 * with AppSecret and wrapped with a dsn hash and an MD5 signature. Each call also writes a dated
 * text log of the request and reply under the application path.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Net.Mail;
using Jalmevik.Forest;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Dynamic;
using g;
using Sybase.DataWindow;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Payment provider whose three public operations all run through the single OnlinePay
    /// request/response path.
    /// </summary>
    public class n_onlinepay_yst : n_onlinepay
    {
        /// <summary>
        /// Serves as both AES key and IV for the request, and feeds dsn and the signature. The IV
        /// must match the default 128-bit block, so the value must encode to exactly 16 UTF-8
        /// bytes.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// Sent as the account element, and used as the first part of the dsn hash input; OnlinePay
        /// refuses to run when it is empty.
        /// </summary>
        internal string cusid { get; set; }
        /// <summary>
        /// Only its upper-case MD5 hex is used, as the last part of the dsn hash input.
        /// </summary>
        internal string LogPass { get; set; }
        /// <summary>
        /// When set, takes priority over the configured subject.
        /// </summary>
        public string Subject { get; set; }

        public n_onlinepay_yst()
        {
            InterFaceType = "赢商通支付";
        }

        /// <summary>
        /// Chooses the operation from Func (or PayType), normalizes amount and order number, sends
        /// the request and rewrites the reply into code, order_status, trade_status and retcode
        /// fields. It also mutates js as a side effect: subject, SaleMoney, order_sn, organ and
        /// channel may change.
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string s_input = string.Empty;
            string s_result = string.Empty;
            string ls_err = string.Empty;
            string ls_outtradeno = string.Empty;
            string ls_tradeno = string.Empty;
            string ls_tradestatus = string.Empty;
            string ls_Endcode = string.Empty;
            string ls_method = "POST";
            string httpURI = string.Empty;
            string ls_subject = string.Empty;
            string ls_total_fee = string.Empty;
            string ls_paymentCode = string.Empty;
            string ls_out_request_no = string.Empty;
            string ls_mothod = string.Empty;
            string ls_AppID = string.Empty;
            string ls_resume = string.Empty;
            string ls_busdate = string.Empty;
            string ls_SaleMoney = string.Empty;
            double li_SaleMoney = 0;
            string ls_Name = string.Empty;
            string ls_CardNo = string.Empty;
            string ls_OrderNo = string.Empty;
            string ls_total_amount = string.Empty;
            string ls_organ = string.Empty;
            string ls_ScanPayNo = string.Empty;
            string ls_PaymentCode = js.GetItem("payment");
            string ls_log = string.Empty;
            string ls_LogPath = string.Empty;
            string ls_billid = string.Empty;
            string ls_busno = string.Empty;
            string ls_date = string.Empty;
            DateTime ld_start = DateTime.Now;
            string ls_dsn = string.Empty;
            string ls_sign = string.Empty;
            bool lb_dnserror = false;
            bool lb_fail = false;
            StringBuilder ls_reqdata = new StringBuilder();
            g.xdic o_result = null;

            // Subject fallback order is the property, then the WeiXin/subject option, then a fixed
            // default; the chosen value is written back into js.
            ls_subject = (Subject == null ? string.Empty : Subject);
            if (ls_subject == string.Empty) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            js.SetItem("subject", ls_subject);

            // SaleMoney is sent in cents: "12.5" becomes "1250", and ToString("0") rounds any
            // fraction of a cent. The original yuan string stays in ls_SaleMoney and is restored
            // after the call.
            ls_SaleMoney = js.GetItem("SaleMoney");
            if (ls_SaleMoney == string.Empty || !ls_SaleMoney.IsNumber()) ls_SaleMoney = js.GetItem("sum_pay");
            if (ls_SaleMoney != string.Empty) js.SetItem("SaleMoney", (double.Parse(ls_SaleMoney) * 100).ToString("0"));

            ls_out_request_no = js.GetItem("order_sn");
            // The 20-character limit applies only to order_sn; a billid used as the fallback below
            // is not checked here.
            if (ls_out_request_no.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_out_request_no == string.Empty)
            {
                ls_out_request_no = js.GetItem("billid");
                js["order_sn"] = ls_out_request_no;
            }
            ls_mothod = js.GetItem("Func");
            if (ls_mothod == string.Empty) ls_mothod = js.GetItem("PayType");

            // Order numbers shorter than 10 characters are replaced by a 20-character one. An
            // 18-digit tick count gets a 2-character prefix taken from the formatted current time.
            if (ls_out_request_no.Length < 10)
            {
                ls_out_request_no = DateTime.Now.Ticks.ToString();
                ls_tradestatus = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_request_no.Length);
                ls_out_request_no = ls_tradestatus + ls_out_request_no;
                js.SetItem("order_sn", ls_out_request_no);
            }

            ls_organ = js.GetItem("organ");
            if (ls_organ == string.Empty)
            {
                js.SetItem("organ", Options.GetString("Main", "Organ"));
            }
            if (ls_organ == string.Empty) js.SetItem("organ", "0000");
            ls_ScanPayNo = js.GetItem("ScanPayNo");
            // The first two digits of the scanned code select the payment label and channel
            // letter. Prefix "01" sets no channel, and any unlisted prefix keeps the payment item
            // from js. Returns skip this mapping.
            if (ls_ScanPayNo != string.Empty && js.GetString("resume") != "退货")
            {
                switch (ls_ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        ls_PaymentCode = "支付宝";
                        js["channel"] = "A";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_PaymentCode = "微信";
                        js["channel"] = "W";
                        break;
                    case "51":
                        ls_PaymentCode = "翼支付";
                        js["channel"] = "Y";
                        break;
                    case "01":
                        ls_PaymentCode = "数币";
                        break;
                }
            }
            // A createandpay whose resume is "退货" is sent as a refund instead.
            if (ls_mothod == "createandpay" && js.GetString("resume") == "退货") ls_mothod = "return";
            if (AppSecret == null || AppSecret == string.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
            if (cusid == null || cusid == string.Empty) throw new ServerWarningException("未正确配置cusid，不能完成支付！");

            // Each operation fixes its request_type and the whitelist of si keys allowed into
            // <data>. Any other Func leaves the whitelist empty, so <data> carries no fields.
            switch (ls_mothod)
            {
                case "createandpay":
                    // Total is validated for createandpay but not sent; the amount actually sent
                    // is total_fee from sum_pay.
                    ls_ScanPayNo = js.GetItem("Total");
                    if (ls_ScanPayNo == string.Empty || !ls_ScanPayNo.IsNumber()) throw new Exception("微支付不允许空刷！");
                    li_SaleMoney = double.Parse(ls_ScanPayNo);
                    if (li_SaleMoney <= 0) throw new Exception("收银金额错误！");
                    s_input = "request_type,pos_no,employeeNo,req_seq,total_fee,auth_code,discountable,prod_details,business_type";
                    ls_Endcode = "unitive_pay_request";
                    break;
                case "cancel":
                    s_input = "request_type,account,req_seq,ori_seq";
                    ls_Endcode = "unitive_revoke_request";
                    break;
                case "return":
                    s_input = "request_type,pos_no,req_seq,trans_seq,refund_fee,channol,ori_seg,reason";
                    ls_Endcode = "unitive_refund_request";
                    break;
                case "return_query":
                    s_input = "request_type,req_seq,refund_seq,ori_seq";
                    break;
                case "query":
                    s_input = "request_type,req_seq,ori_seq";
                    ls_Endcode = "unitive_query_pay_request";
                    break;
            }

            List<g.xdic> li_detail = null;
            object[] lds;
            lds = js["salesitems"] as object[];
            // Each sale item becomes a product-detail entry. Unit price is sum_sell divided by
            // amount, rounded to 2 places, so 10 over 3 gives 3.33; with amount 0, price is
            // sum_sell itself.
            if (lds != null && lds.Length > 0)
            {
                li_detail = new List<g.xdic>();
                foreach (g.xdic ld in lds)
                {
                    li_detail.Add(new g.xdic(new object[]
                    {
                        "goodsId", ld.GetString("barcode"),
                        "goodsName", ld.GetString("name"),
                        "price", ld.GetDecimal("amount") == 0 ? Math.Round(ld.GetDecimal("sum_sell"), 2) : Math.Round(ld.GetDecimal("sum_sell") / ld.GetDecimal("amount"), 2),
                        "quantity", ld.GetDecimal("amount"),
                        "goodsFee", ld.GetDecimal("sum_sell")
                    }));
                }
            }

            // si holds fields for every operation at once; the whitelist decides which ones are
            // sent.
            g.xdic si = new g.xdic();
            si["reason"] = "无条件退货";
            si["trans_seq"] = js["ScanPayNo"];
            // Amounts go in cents: a sum_pay of 12.34 becomes "1234".
            si["refund_fee"] = (js.GetDecimal("sum_pay") * 100).ToString("0");
            si["refund_seq"] = js.GetString("order_sn");
            si["ori_seq"] = js.GetString("order_sn");

            si["request_type"] = ls_Endcode;
            si["pos_no"] = js["posid"];
            si["employeeNo"] = js["receid"];
            // Pay and refund reuse the order number as the request sequence. Other operations get
            // a fresh tick count plus a random four-digit suffix.
            si["req_seq"] = ls_mothod == "createandpay" || ls_mothod == "return" ? js.GetString("order_sn") : DateTime.Now.Ticks.ToString() + (new Random()).Next(1000, 9999).ToString();
            si["total_fee"] = (js.GetDecimal("sum_pay") * 100).ToString("0");
            si["auth_code"] = js["ScanPayNo"];
            si["discountable"] = "Y";
            si["prod_details"] = li_detail;
            si["business_type"] = "";
            // This later assignment replaces the ori_seq set above, so the raw js value is what is
            // sent.
            si["ori_seq"] = js["order_sn"];
            si["account"] = cusid;
            // Wrapping the list in commas lets IndexOf match whole names only: ",req_seq," cannot
            // match inside a longer key.
            s_input = ("," + s_input.ToLower() + ",").ToLower();

            ls_reqdata.AppendLine("<data>");
            foreach (KeyValuePair<string, object> ls_JsonItem in si)
            {
                if (s_input.IndexOf("," + ls_JsonItem.Key.ToLower() + ",") < 0) continue;
                // Empty values are omitted rather than sent as empty elements. prod_details is
                // serialized with to_string, while every other value uses ToString.
                if (ls_JsonItem.Value == null || ls_JsonItem.Value.ToString() == string.Empty) continue;
                ls_reqdata.Append("<" + ls_JsonItem.Key + ">")
                          .Append(ls_JsonItem.Key == "prod_details" ? ls_JsonItem.Value.to_string() : ls_JsonItem.Value.ToString())
                          .AppendLine("</" + ls_JsonItem.Key + ">");
            }
            ls_reqdata.AppendLine("</data>");
            // The plaintext request is kept for the log, because the builder is reused below.
            ls_log = ls_reqdata.ToString();

            // dsn is the upper-case MD5 of cusid, AppSecret and the hashed LogPass. The signature
            // is the upper-case MD5 of AppSecret, dsn and the ciphertext, so encryption must
            // happen first.
            s_result = AesEncrypt(ls_reqdata.ToString(), AppSecret);
            ls_dsn = (cusid + AppSecret + LogPass.md5().ToUpper()).md5().ToUpper();
            ls_sign = (AppSecret + ls_dsn + s_result).md5().ToUpper();

            // Clears the builder so it can hold the outer request envelope.
            ls_reqdata.Length = 0;
            ls_reqdata.AppendLine("<request>");
            ls_reqdata.AppendLine("<request_type>" + ls_Endcode + "</request_type>");
            ls_reqdata.AppendLine("<account>" + cusid + "</account>");
            ls_reqdata.AppendLine("<dsn>" + ls_dsn + "</dsn>");
            ls_reqdata.AppendLine("<data>" + s_result + "</data>");
            ls_reqdata.AppendLine("<signature>" + ls_sign + "</signature>");
            ls_reqdata.AppendLine("</request>");

            o_result = null;
            try
            {
                httpURI = "http://api.ystpay.cn:8880/service/unitive.api";
                // Log files go into one folder per day.
                ls_busno = Jalmevik.NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!Directory.Exists(ls_busno)) Directory.CreateDirectory(ls_busno);
                ld_start = DateTime.Now;
                s_result = ls_reqdata.ToString();
                ls_tradestatus = n_httpobject.GetWebMethodResult(httpURI, ls_method, null, s_result, null, "text/xml");
                System.Xml.XmlDocument doc = new XmlDocument();
                // Disabling the resolver stops the reply XML from loading external entities.
                doc.XmlResolver = null;
                doc.LoadXml(ls_tradestatus);
                g.xdic json = ForestJson.ConvertXmlToJson(doc.FirstChild);
                ls_ScanPayNo = json.GetString("data");
                // The reply's data element is decrypted with the first 16 characters of dsn, not
                // AppSecret. Any text up to and including a "?>" is dropped before the inner XML
                // is parsed into the result.
                ls_OrderNo = AesDecrypt(ls_ScanPayNo, ls_dsn.Substring(0, 16));
                int ls_index = ls_OrderNo.IndexOf("?>");
                if (ls_index > 0) ls_OrderNo = ls_OrderNo.Substring(ls_index + 2);
                doc.LoadXml(ls_OrderNo);
                o_result = ForestJson.ConvertXmlToJson(doc.FirstChild);
            }
            catch (Exception ex)
            {
                ls_tradestatus = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only name-resolution failures during createandpay become a result object. Every
                // other exception is rethrown after logging.
                if (ls_mothod == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    lb_dnserror = true;
                    o_result = new g.xdic();
                    o_result["code"] = "DNS Error!";
                    o_result["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    o_result["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else throw ex;
            }
            finally
            {
                // Runs even when an exception escaped. The file name is the order number plus a
                // tick count. The logged request has dsn masked, and any write failure is ignored.
                ls_busno += ls_out_request_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    File.WriteAllText(ls_busno, httpURI + "\r\n\r\n" + js.to_string() + "\r\n\r\nStart:" + ld_start.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                        "\r\n\r\n原始数据:\r\n" + ls_log + "\r\n\r\n\r\n请求数据:\r\n" + s_result.Replace(ls_dsn, "********") + "\r\n\r\n返回结果:\r\n" + ls_tradestatus + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                        "\r\n\r\nTemp:\r\n" + ls_OrderNo + "\r\n\r\nResult:\r\n" + (o_result == null ? "" : o_result.to_string()), Encoding.Default);
                }
                catch { }
            }

            if (!lb_dnserror)
            {
                // On a non-DNS path the yuan string is restored into js. A reply shorter than 10
                // characters is treated as missing, which prompts a retry.
                js.SetItem("SaleMoney", ls_SaleMoney);
                if (ls_tradestatus == null || ls_tradestatus.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            // result Y or N means the reply was understood. A Y for cancel counts directly as
            // success. Otherwise the status field decides, and a status missing from an N reply
            // defaults to F.
            ls_tradestatus = o_result.GetString("result").ToUpper();
            if (ls_tradestatus == "Y" || ls_tradestatus == "N")
            {
                if (ls_tradestatus == "Y" && ls_mothod == "cancel")
                {
                    ls_tradestatus = "S";
                }
                else
                {
                    if (ls_tradestatus == "N") o_result["status"] = o_result["status"] ?? "F";
                    // total_fee in cents is turned back into yuan, so 1250 becomes 12.50.
                    o_result["SaleMoney"] = o_result.GetDecimal("total_fee") * 0.01m;
                    js["SaleMoney"] = o_result.GetDecimal("total_fee") * 0.01m;
                    ls_tradestatus = o_result.GetString("status").ToUpper();
                }

                switch (ls_tradestatus)
                {
                    // A waiting query becomes a failure once three minutes have passed since
                    // busdate; for example, busdate 10:00 fails from 10:03 on. That break leaves
                    // the switch, so the wait fields are not set.
                    case "W":
                        ls_tradestatus = "WAIT";
                        if (ls_mothod == "query")
                        {
                            s_result = js.GetItem("busdate");
                            if (s_result.IsDateTime())
                            {
                                if (DateTime.Now >= DateTime.Parse(s_result).AddMinutes(3))
                                {
                                    o_result["retmsg"] = "订单支付超时失败！";
                                    lb_fail = true;
                                    break;
                                }
                            }
                        }
                        o_result["code"] = "WAIT_BUYER_PAY";
                        o_result["order_status"] = "TRADE_SUCCESS";
                        o_result["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "S":
                        ls_tradestatus = "OK";
                        o_result["code"] = "SUCCESS";
                        o_result["Status"] = "00";
                        o_result["order_status"] = "SUCCESS";
                        o_result["trade_status"] = "TRADE_SUCCESS";
                        break;
                    case "F":
                        ls_tradestatus = "ORDER_FAIL";
                        o_result["code"] = "ORDER_FAIL";
                        o_result["order_status"] = "ORDER_FAIL";
                        o_result["trade_status"] = "ORDER_FAIL";
                        o_result["result_message"] = o_result["msg"];
                        break;
                    default:
                        lb_fail = true;
                        break;
                }
                // This covers expired waits and unknown statuses. The second order_status
                // assignment replaces the first.
                if (lb_fail)
                {
                    ls_tradestatus = "FAIL";
                    o_result["code"] = "FAIL";
                    o_result["order_status"] = "FAIL";
                    o_result["order_status"] = ls_mothod == "createandpay" || ls_mothod == "return" ? "ORDER_FAIL" : "FAIL";
                    o_result["trade_status"] = "ORDER_FAIL";
                }
            }
            else
            {
                // Replies with a result other than Y or N are failures, and retmsg is copied into
                // errmsg.
                ls_tradestatus = "FAIL";
                o_result["code"] = "FAIL";
                o_result["order_status"] = ls_mothod == "createandpay" || ls_mothod == "return" ? "ORDER_FAIL" : "FAIL";
                o_result["trade_status"] = "ORDER_FAIL";
                o_result["errmsg"] = o_result["retmsg"];
            }
            // retcode ends up as WAIT, OK, ORDER_FAIL or FAIL. Message and sub_msg both come from
            // msg, which overwrites the DNS failure text set earlier.
            o_result["retcode"] = ls_tradestatus;
            ls_date = o_result.GetString("msg");
            o_result["Message"] = ls_date;
            o_result["sub_msg"] = ls_date;
            o_result["PayMent"] = ls_PaymentCode;
            o_result.Remove("receipts");
            // A successful cancel is reported with Status 09. For other operations, success puts
            // the original yuan string back into SaleMoney.
            if (ls_mothod == "cancel")
            {
                if (ls_tradestatus == "OK")
                {
                    o_result["Status"] = "09";
                    o_result["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_tradestatus == "OK") o_result["SaleMoney"] = ls_SaleMoney;
            }
            return o_result;
        }

        /// <summary>
        /// Forces a payment query unless a refund query was requested, and uses billid as the order
        /// to look up.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object ls_JSON = this.OnlinePay(js);
            return ls_JSON;
        }

        /// <summary>
        /// Runs OnlinePay as a cancel of the order named by billid.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object ls_JSON = this.OnlinePay(js);
            return ls_JSON;
        }

        /// <summary>
        /// Produces "FAIL\nStatus:01,Message:" followed by the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_Message = string.Empty;
            ls_Message = "FAIL\n";
            ls_Message += "Status:" + "01" + ",Message:" + ex.Message;
            return ls_Message;
        }

        /// <summary>
        /// Passes the raw input straight to DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// AES-CBC with the key bytes reused as the IV and zero padding, returned as Base64. Zero
        /// padding fills to a 16-byte multiple, so 20 plaintext bytes encrypt to 32.
        /// </summary>
        public override string AesEncrypt(string plainStr, string key)
        {
            string base64str = key;
            string encryptStr = String.Empty;
            byte[] keyArray = Encoding.UTF8.GetBytes(key);
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(base64str);
            byte[] plainStrArray = Encoding.UTF8.GetBytes(plainStr);

            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.IV = toEncryptArray;
            rDel.Mode = CipherMode.CBC;
            rDel.Padding = PaddingMode.Zeros;
            ICryptoTransform cTransform = rDel.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(plainStrArray, 0, plainStrArray.Length);
            encryptStr = Convert.ToBase64String(resultArray, 0, resultArray.Length);

            rDel.Clear();

            return encryptStr;
        }

        /// <summary>
        /// Inverse of AesEncrypt with the same key-as-IV scheme. The padding zero bytes decode as
        /// NUL characters, which Trim removes from both ends.
        /// </summary>
        public override string AesDecrypt(string encryptStr, string key)
        {
            string decryptStr = string.Empty;
            string base64str = key;
            byte[] keyArray = Encoding.UTF8.GetBytes(key);
            byte[] toEncryptArray = Encoding.UTF8.GetBytes(base64str);

            byte[] plainStrArray = Convert.FromBase64String(encryptStr);
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = keyArray;
            rDel.IV = toEncryptArray;
            rDel.Mode = CipherMode.CBC;
            rDel.Padding = PaddingMode.Zeros;
            ICryptoTransform cTransform = rDel.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(plainStrArray, 0, plainStrArray.Length);
            decryptStr = Encoding.UTF8.GetString(resultArray).Trim('\0');
            rDel.Clear();
            return decryptStr;
        }
    }

}
