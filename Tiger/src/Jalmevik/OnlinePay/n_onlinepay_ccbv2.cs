/*
 * Runs scan-code payments, payment queries and cancellations against a remote payment gateway,
 * using a native SDK library to encrypt, sign and decrypt messages, and keeps that SDK's symmetric
 * working key current. OnlinePay is the single path for every request: it calls Init, builds a
 * request envelope and a business body, encrypts the body with the working key, signs the
 * timestamp plus ciphertext, posts it, decrypts the reply and maps the return codes onto status
 * strings. GetOnlinePayResult and OnlinePayCancel only rewrite the input dictionary's pay type and
 * order number before calling OnlinePay. Init loads the key settings, obtains or renews the
 * working key through a three-step exchange, stores the keys in the local system_config table and
 * posts them to a remote configuration endpoint. Static fields hold the native library handle, the
 * renewal lock and a reflection-loaded signing helper, so all instances share them.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Reflection;

using System.Collections.Generic;
using System.Linq;
using Jalmevik;
using Jalmevik.Forest;
using System.Runtime.InteropServices;

namespace Jalmevik.OnlinePay {
    /// <summary>
    /// Payment adapter for the n_onlinepay base contract. Credentials arrive either from sys_config
    /// (mapped in Init and in OnlinePay) or from the public properties when no sys_config is
    /// present.
    /// </summary>
    public class n_onlinepay_ccbv2 : n_onlinepay {

        /// <summary>
        /// Win32 loader calls used by the constructor to preload the SDK by its full path, so later
        /// P/Invoke calls to the same module name bind to the copy already loaded from the
        /// application folder.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr handler);
        [DllImport("kernel32.dll")]
        private static extern uint GetLastError();

        /// <summary>
        /// Each SDK entry point takes byte buffers in the system default encoding and writes a
        /// zero-padded result into pOutput, up to iOutCapacity bytes. Callers pass 2048-byte
        /// buffers and strip the trailing zero bytes from the result.
        /// </summary>
        [DllImport("CCBMisSdk.dll", CallingConvention = CallingConvention.StdCall,
             EntryPoint = "CCBMisSdk_DataEncrypt", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern int CCBMisSdk_DataEncrypt(
            byte[] pData,
            byte[] pKey,
            byte[] pOutput,
            int iOutCapacity
            );

        [DllImport("CCBMisSdk.dll", CallingConvention = CallingConvention.StdCall,
                 EntryPoint = "CCBMisSdk_DataDecrypt", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern int CCBMisSdk_DataDecrypt(
            byte[] pCipherData,
            byte[] pKey,
            byte[] pOutput,
            int iOutCapacity
            );

        [DllImport("CCBMisSdk.dll", CallingConvention = CallingConvention.StdCall,
                 EntryPoint = "CCBMisSdk_DataSign", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern int CCBMisSdk_DataSign(
            byte[] pData,
            byte[] pKey,
            byte[] pOutput,
            int iOutCapacity
            );

        /// <summary>
        /// Declared with the other SDK entry points but not called from this class.
        /// </summary>
        [DllImport("CCBMisSdk.dll", CallingConvention = CallingConvention.StdCall,
                 EntryPoint = "CCBMisSdk_PPKeyGen", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern int CCBMisSdk_PPKeyGen(
            byte[] pData,
            int iOutCapacity1,
            byte[] pOutput,
            int iOutCapacity2
            );

        /// <summary>
        /// Used by Init to turn the encrypted "key" field of a gateway reply into the plain working
        /// key, using the merchant private key.
        /// </summary>
        [DllImport("CCBMisSdk.dll", CallingConvention = CallingConvention.StdCall,
                 EntryPoint = "CCBMisSdk_KeyDecrypt", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern int CCBMisSdk_KeyDecrypt(
            byte[] pCipherKey,
            byte[] pPrivKey,
            byte[] pOutput,
            int iOutCapacity
            );

        /// <summary>
        /// Used by Init to build the authCode of a key-renewal request by signing the key text plus
        /// the timestamp with the merchant private key; Init checks a non-zero return as failure.
        /// </summary>
        [DllImport("CCBMisSdk.dll", CallingConvention = CallingConvention.StdCall,
                 EntryPoint = "CCBMisSdk_KeySign", SetLastError = true, CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern int CCBMisSdk_KeySign(
            byte[] pKey,
            byte[] pPrivKey,
            byte[] pOutput,
            int iOutCapacity
            );


        /// <summary>
        /// Static, so a subject set once applies to every instance; OnlinePay falls back to the
        /// options file and then to a fixed text when it is empty.
        /// </summary>
        public static string Subject { get; set; }
        /// <summary>
        /// Merchant settings. Init fills these from sys_config keys PartnerID, OpenID, appid,
        /// PUBLIC_KEY, private_key, SecretKey, LogID, LogPass and parm, so when sys_config is
        /// present the values set by a caller are overwritten on every OnlinePay call.
        /// </summary>
        public string mchtNo { get; set; }
        public string termNo { get; set; }
        public string BRANCHID { get; set; }
        public string POSID { get; set; }
        public string public_key { get; set; }
        public string private_key { get; set; }
        public string key { get; set; }
        public string authCode { get; set; }
        public string MD5Key { get; set; }
        public string AddressInfo { get; set; }
        /// <summary>
        /// Expiry of the working key in MD5Key. Init renews the key when this is less than ten days
        /// ahead, so the default of today makes the first Init call renew.
        /// </summary>
        public DateTime ExpireDate = DateTime.Today;

        /// <summary>
        /// Sets the interface label and preloads the native SDK once per process, because the
        /// handle is static and checked against IntPtr.Zero.
        /// </summary>
        public n_onlinepay_ccbv2() {
            InterFaceType = "建行支付V2";

            // If the file is missing the handle stays zero, so each later construction tries
            // again; SDK calls then depend on normal DLL search.
            if (__dll_handler == IntPtr.Zero) {
                try {
                    String dll_path = NoName.ApplicationPath + "\\" + "CCBMisSdk.dll";
                    if (System.IO.File.Exists(dll_path)) {
                        __dll_handler = LoadLibrary(dll_path);
                    }
                } finally {
                    // Runs whether or not the load succeeded, leaving the process working
                    // directory at the application folder for the relative paths and the SDK that
                    // follow.
                    Directory.SetCurrentDirectory(NoName.ApplicationPath);
                }
            }
        }

        /// <summary>
        /// Handles every transaction type named by js["Func"] or js["PayType"]: createandpay,
        /// query/refresh, cancel/close, return_query, with return rejected. It writes back into js
        /// (order_sn, cur_pay, Total, SaleMoney) and returns the gateway reply dictionary enriched
        /// with code, order_status, trade_status, Status, retcode and PayMent.
        /// </summary>
        public override object OnlinePay(g.xdic js) {
            string ls_url = string.Empty;
            string ls_signdata = string.Empty;
            string ls_signdata1 = string.Empty;
            string ls_printdata = string.Empty;
            string ls_print_all = string.Empty;
            string ls_retmsg = string.Empty;
            string ls_paymessage = string.Empty;
            string ls_paycode = string.Empty;
            string ls_criteriaOrder = string.Empty;
            string ls_log_path = string.Empty;
            string ls_paytype = string.Empty;
            string ls_payway = string.Empty;
            double ld_paymoney = 0;
            string ls_total_fee = string.Empty;

            // Starts as the caller's payment label and is replaced below when the scanned code's
            // prefix is recognised.
            string ls_vcode_type = ForestJson.GetItem(js, "payment");
            string ls_vcode = string.Empty;
            string ls_subject = string.Empty;
            string ls_result_code = string.Empty;
            // SortedDictionary keeps the envelope fields in key order when serialised to JSON.
            SortedDictionary<string, object> rs = new SortedDictionary<string, object>();
            g.xdic recv = new g.xdic();
            int ret = 0;
            // Scratch buffers for the SDK calls; each call writes into a 2048-byte output, which
            // is reallocated before reuse so leftover bytes do not mix into the next result.
            byte[] data = new byte[2048];
            byte[] output = new byte[2048];
            byte[] keyOutput = new byte[2048];
            DateTime startDate = DateTime.Today;

            // Init runs first so MD5Key and the other key fields are loaded, obtained or renewed
            // before they are copied into recv below.
            this.Init();
            ls_subject = (Subject ?? string.Empty);
            if (ls_subject == string.Empty && this.Options != null) ls_subject = this.Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";

            // The original sale amount is kept here and written back into js and into the reply at
            // the end; sum_pay is the fallback when SaleMoney is empty or not numeric.
            ls_total_fee = ForestJson.GetItem(js, "SaleMoney");
            if (ls_total_fee == string.Empty || !base_function.IsNumber(ls_total_fee)) {
                ls_total_fee = ForestJson.GetItem(js, "sum_pay");
            }

            // Order numbers over 20 characters are rejected before any fallback; an empty order_sn
            // is replaced by billid and written back into js.
            ls_criteriaOrder = ForestJson.GetItem(js, "order_sn");
            if (ls_criteriaOrder.Length > 20) {
                throw new Exception("订单号长度超长!");
            }
            if (ls_criteriaOrder == string.Empty) {
                ls_criteriaOrder = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_criteriaOrder;
            }


            ls_paytype = ForestJson.GetItem(js, "Func");
            if (ls_paytype == string.Empty) ls_paytype = ForestJson.GetItem(js, "PayType");

            // Fills cur_pay from the first non-empty of total_fee, SaleMoney, pay_total and Total;
            // an existing cur_pay is left alone.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty) {
                js["cur_pay"] = js["total_fee"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty) {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty) {
                    js["cur_pay"] = js["pay_total"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty) {
                    js["cur_pay"] = js["Total"];
                }
            }
            // Any order number under 10 characters is replaced by a generated 20-character one.
            // Example: an 18-digit Ticks string leaves room for 20 - 18 = 2 characters, taken from
            // the front of the yyyyMMddHHmmssfff timestamp, and the combined value is stored back
            // as order_sn.
            if (ls_criteriaOrder.Length < 10f) {
                ls_criteriaOrder = DateTime.Now.Ticks.ToString();
                ls_vcode = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_criteriaOrder.Length);
                ls_criteriaOrder = ls_vcode + ls_criteriaOrder;
                ForestJson.SetItem(js, "order_sn", ls_criteriaOrder);
            }


            // The first two characters of the scanned code choose the payment label; unlisted
            // prefixes keep the label from js["payment"].
            ls_vcode = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_vcode != string.Empty) {
                switch (ls_vcode.Substring(0, 2)) {
                    case "28":
                        ls_vcode_type = "支付宝";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_vcode_type = "微信";
                        break;
                    case "51":
                        ls_vcode_type = "翼支付";
                        break;
                    case "62":
                        ls_vcode_type = "银联云闪付";
                        break;
                    case "01":
                        ls_vcode_type = "数币";
                        break;
                    case "xx":
                        ls_vcode_type = "百度";
                        break;
                }
            }




            // Without sys_config the merchant number and public key are mandatory; otherwise every
            // credential is read from sys_config, with LogPass parsed as the expiry or a fixed
            // past date when it is not a date.
            if (sys_config == null) {
                if (mchtNo == null || mchtNo == string.Empty) throw new ServerWarningException("未能获取mchtNo，不能完成支付！");
                if (public_key == null || public_key == string.Empty) throw new ServerWarningException("未能获取public_key，不能完成支付！");
                recv["mchtNo"] = mchtNo;
                recv["termNo"] = termNo;
                recv["BRANCHID"] = BRANCHID;
                recv["public_key"] = public_key;
                recv["private_key"] = private_key;
                recv["MD5Key"] = MD5Key;
                recv["authCode"] = authCode;
                recv["ExpireDate"] = ExpireDate;
                recv["AddressInfo"] = AddressInfo;
            } else {
                recv["mchtNo"] = sys_config["PartnerID"];
                recv["termNo"] = sys_config["openid"];
                recv["BRANCHID"] = sys_config["AppID"];
                recv["public_key"] = sys_config["Public_KEY"];
                recv["private_key"] = sys_config.GetString("private_key");
                recv["MD5Key"] = sys_config.GetString("SecretKey");
                recv["authCode"] = sys_config.GetString("LogID");
                recv["ExpireDate"] = base_function.IsDateTime(sys_config.GetString("LogPass")) ? sys_config.GetDateTime("LogPass") : new DateTime(2000, 1, 1);
                recv["AddressInfo"] = sys_config.GetString("parm");
            }
            // Each pay type picks the business fields to send (a comma list used to filter cs
            // below) and the gateway transaction code.
            switch (ls_paytype) {
                case "createandpay":
                    // A payment must carry a positive numeric cur_pay; the validated amount is
                    // also copied into js["Total"].
                    string ls_total_amount = ForestJson.GetItem(js, "cur_pay");
                    if (ls_total_amount == string.Empty || !base_function.IsNumber(ls_total_amount)) {
                        throw new Exception("微支付不允许空刷！");
                    }
                    ld_paymoney = Double.Parse(ls_total_amount);
                    if (ld_paymoney <= 0) throw new Exception("收银金额错误！");
                    ls_total_amount = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ls_total_amount)) js["Total"] = ls_total_amount;

                    ls_paymessage = "amt,orderNo,qrCode,khyhqEntity,bsnItm,txnItm";
                    rs["txnCode"] = "PY001";//交易码
                    break;
                case "query":
                case "refresh":
                    ls_paymessage = "orderNo";
                    rs["txnCode"] = "QR001";//交易码
                    break;

                case "cancel":
                case "close":
                    ls_paymessage = "orderNo";
                    rs["txnCode"] = "PY003";//交易码
                    break;
                case "return":
                    ls_paymessage = "amt,orderNo,numberId";
                    rs["txnCode"] = "RF001";//交易码
                    // Return requests stop here with a warning exception, so no request is sent
                    // for them.
                    throw new ServerWarningException("建行支付不支持退货！");
                // Refund queries send only numberId, which is taken from order_sn below.
                case "return_query":
                    ls_paymessage = "numberId";
                    rs["txnCode"] = "QR003";//交易码
                    break;
            }

            // Request envelope. Empty entries are removed before sending; data and sign are filled
            // after encryption.
            rs["apiVer"] = "1.2.0";
            rs["txnCode"] = rs["txnCode"] ?? "";
            rs["mchtNo"] = recv["mchtNo"];//商户号
            rs["termNo"] = recv["termNo"];//终端号
            rs["termType"] = "11";//设备类型 类型为11:traditional POS
            rs["termSN"] = "";//设备序列号 类型为11:traditional POS可以不传
            // The timestamp gets three zeros appended; the same timestamp string is the prefix of
            // the signed text, so it must not change between signing and sending.
            rs["timeStamp"] = g.xapi.timestamp() + "000";
            rs["data"] = string.Empty;
            rs["sign"] = string.Empty;
            rs["publicKey"] = "";
            rs["authCode"] = "";
            // Business body before filtering: every candidate field is set here, and the loop
            // below keeps only the ones this pay type sends.
            g.xdic cs = new g.xdic();
            cs["amt"] = js.GetDecimal("cur_pay");//金额(退货时为必输)
            cs["orderNo"] = js["order_sn"];//原平台交易 单号(null)(主扫送空，被扫传我行支付单号)
            cs["qrCode"] = js["ScanPayNo"];//扫码码串
            cs["khyhqEntity"] = "";
            cs["bsnItm"] = "";
            cs["txnItm"] = "";
            // For refund queries the two identifiers swap roles: the scanned code becomes orderNo
            // and our order number becomes numberId.
            if (ls_paytype == "return" || ls_paytype == "return_query") {
                cs["orderNo"] = js["ScanPayNo"];
                cs["numberId"] = js["order_sn"];
            }
            ls_paymessage = "," + ls_paymessage + ",";//如果后面没有逗号，则可能述为XXX,XXXISPID,
            // Keys are compared case-insensitively against the comma-wrapped list. Example: for a
            // query the list is ",orderNo,", so amt, qrCode and the empty fields are removed and
            // only a non-empty orderNo remains.
            foreach (String key in cs.Keys.ToList()) {
                if (ls_paymessage.ToLower().IndexOf("," + key.ToLower() + ",") < 0) cs.Remove(key);
                if (cs[key] == null || cs[key].ToString() == string.Empty) cs.Remove(key);
            }
            // Removes empty envelope fields: termSN, publicKey and authCode are dropped, as are
            // data and sign for now, which are added back at their final values after encryption.
            List<String> ll = rs.Keys.ToList();
            foreach (String key in ll) {
                if (rs[key] == null || rs[key].ToString() == string.Empty) rs.Remove(key);
            }
            // Plain payload that gets encrypted: a fixed address, the configured gps text and the
            // filtered business body.
            g.xdic cd = new g.xdic();
            cd["address"] = "xxx";
            cd["gps"] = recv["AddressInfo"];
            cd["transData"] = cs;

            ls_signdata1 = string.Empty;
            // The payload JSON is encrypted with the working key; the key bytes stay in keyOutput
            // and are reused for signing and for decrypting the reply.
            data = Encoding.Default.GetBytes(g.xjson.to_string(cd));
            keyOutput = Encoding.Default.GetBytes(recv.GetString("MD5Key"));
            ret = CCBMisSdk_DataEncrypt(data, keyOutput, output, 2048);
            // Zero bytes from the unused end of the buffer are removed so only the ciphertext text
            // goes into data.
            ls_vcode = Encoding.Default.GetString(output).Trim().Replace("\0", "");
            // The signature covers the timestamp followed by the ciphertext, which ties each
            // ciphertext to its own timestamp.
            ls_signdata1 = (rs["timeStamp"] as string) + ls_vcode;
            output = new byte[2048];
            data = Encoding.Default.GetBytes(ls_signdata1);
            ret = CCBMisSdk_DataSign(data, keyOutput, output, 2048);
            ls_signdata = Encoding.Default.GetString(output).Trim().Replace("\0", "");
            rs["data"] = ls_vcode;
            rs["sign"] = ls_signdata;
            // All transaction types post to the same gateway address; the txnCode field selects
            // the operation.
            ls_url = "https://smartpos.ccb.com/mis/misapi";

            g.xdic recv_js = null;
            bool lb_dns_error = false;
            try {
                ls_vcode = g.xjson.to_string(rs);
                //REQUEST
                ls_log_path = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                startDate = DateTime.Now;
                // The reply text is kept in ls_signdata so the log and the length check below see
                // the raw response.
                ls_signdata = n_httpobject.GetWebMethodResult(ls_url, "POST", null, g.xjson.to_string(rs), null, "application/json;charset=UTF-8;");
                recv_js = g.xjson.to_object(ls_signdata) as g.xdic;

                //------------密文解密
                ls_retmsg = recv_js.GetString("data");
                // A data field of 10 characters or fewer is treated as empty and left as is.
                if (ls_retmsg.Length > 10) {//有数据
                    output = new byte[2048];
                    data = Encoding.Default.GetBytes(ls_retmsg);
                    ret = CCBMisSdk_DataDecrypt(data, keyOutput, output, 2048);
                    //解密出错后，明文中都是0，不rtrim解密结果中含有\0
                    ls_retmsg = Encoding.Default.GetString(output);
                    // If the decrypted text is not valid JSON the error is swallowed and data
                    // stays as the ciphertext string, so data_js below is null and the result body
                    // is empty.
                    try {
                        g.xdic js1 = g.xjson.to_object(ls_retmsg) as g.xdic;
                        recv_js["data"] = js1;
                    } catch {

                    }

                }
                //文件输出到特定目录目录
                ls_log_path = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            } catch (Exception ex) {
                // Only the response text gets the error details; the log in finally records them.
                ls_signdata = ls_signdata + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.GetBaseException().StackTrace;
                // A name-resolution failure during a payment is turned into a synthetic reply and
                // handled like a failed response instead of throwing; every other error is
                // rethrown after logging.
                if (ls_paytype == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve"))) {
                    recv_js = new g.xdic();
                    recv_js["code"] = "DNS Error!";
                    recv_js["err_msg"] = ex.Message.Replace("'", "");
                    lb_dns_error = true;
                    //不需其他初始化值，与FAIL一样处理
                } else {
                    throw ex;
                }
            } finally {
                // Logging errors are recorded and swallowed so they never change the payment
                // outcome. One file per request is written under a per-day folder, named by order
                // number and ticks.
                try {
                    if (Directory.Exists(ls_log_path) == false) Directory.CreateDirectory(ls_log_path);
                    ls_log_path = ls_log_path + ls_criteriaOrder + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    System.IO.File.WriteAllText(ls_log_path, "url:\r\n" + ls_url + "\r\n\r\nposreq:\r\n" + g.xjson.to_string(js) + "\r\n\r\nparm:\r\n" + g.xjson.to_string(rs) + "\r\n\r\ndata:\r\n" + g.xjson.to_string(cd) + "\r\n\r\nRequestTime:\r\n" + startDate.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nsigndata:\r\n" + ls_signdata1 + "\r\n\r\nreq:\r\n" + g.xjson.to_string(rs) + "\r\n\r\nReturn:\r\n" + ls_signdata + "\r\n\r\nResult:\r\n" + ls_retmsg.Replace("\0", "") + "\r\n\r\nReturnTime:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nFull:\r\n" + g.xjson.to_string(recv_js) + "\r\n\r\n", Encoding.Default);
                    ls_signdata = ls_signdata.Replace("\r\n", "");
                } catch (Exception ex) {
                    g.xerr.save_exception(ex);
                }
            }

            if (!lb_dns_error) {
                // Skipped on a DNS error because there is no real response to check; otherwise
                // SaleMoney is restored and a response shorter than 10 characters is a warning the
                // caller can retry.
                Forest.ForestJson.SetItem(js, "SaleMoney", ls_total_fee);

                if (ls_signdata == null || ls_signdata.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            // Status stays "01" unless one of the success branches below sets it to "00".
            recv_js["Status"] = "01";//第三方订单默认关闭

            // Two passes decide the result: first the envelope retCode, then the transData
            // statusCode, which overrides the first pass when present.
            ls_result_code = recv_js.GetString("retCode").ToUpper();
            ls_paymessage = recv_js.GetString("retErrMsg");
            g.xdic data_js = recv_js["data"] as g.xdic;
            // Uses transData from the decrypted body when it is a dictionary, otherwise an empty
            // dictionary, so the statusCode switch below then takes its default branch.
            g.xdic result_js = data_js != null && data_js["transData"] is g.xdic ? data_js["transData"] as g.xdic : new g.xdic();
            // A failed query with no statusCode is forced to FAIL so the second switch reports
            // ORDER_FAIL instead of falling to its WAIT default.
            if (recv_js.GetString("retCode") == "01" && ls_paytype == "query" && result_js.GetString("statusCode") == string.Empty) result_js["statusCode"] = "FAIL";//递归防止死循环
            // The gateway codes handled are 00 (accepted), 01 (failed) and 02 (pending); anything
            // else is treated as waiting.
            switch (ls_result_code) {
                case "00":
                    // A payment only counts as paid on 00 when transData has no code and a
                    // positive amt; every other 00 reply is reported as waiting.
                    if (ls_paytype == "createandpay" && result_js.GetString("code") == string.Empty && result_js.GetDecimal("amt") > 0M) {
                        ls_result_code = "OK";
                        recv_js["code"] = "SUCCESS";
                        recv_js["Status"] = "00";
                        recv_js["order_status"] = "SUCCESS";
                        recv_js["trade_status"] = "TRADE_SUCCESS";
                    } else {
                        ls_result_code = "WAIT";
                        recv_js["result_message"] = "正在等待用户输入密码！";
                        recv_js["code"] = "WAIT_BUYER_PAY";
                        recv_js["order_status"] = "TRADE_SUCCESS";
                        recv_js["trade_status"] = "WAIT_BUYER_PAY";
                    }
                    break;
                case "01":
                    ls_result_code = "ORDER_FAIL";
                    recv_js["code"] = "ORDER_FAIL";
                    recv_js["order_status"] = "ORDER_FAIL";
                    recv_js["trade_status"] = "ORDER_FAIL";
                    result_js["statusCode"] = "FAIL";
                    break;
                case "02":
                    ls_result_code = "WAIT";
                    recv_js["result_message"] = "正在等待用户输入密码！";
                    recv_js["code"] = "WAIT_BUYER_PAY";
                    recv_js["order_status"] = "TRADE_SUCCESS";
                    recv_js["trade_status"] = "WAIT_BUYER_PAY";
                    result_js["statusCode"] = "WAIT";
                    break;
                default:
                    ls_result_code = "WAIT";
                    recv_js["result_message"] = "正在等待用户输入密码！";
                    recv_js["code"] = "WAIT_BUYER_PAY";
                    recv_js["order_status"] = "TRADE_SUCCESS";
                    recv_js["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }

            // Whatever the first pass set, a statusCode in transData decides the final code, and
            // recv_js["statusCode"] is rewritten to the values 02, FAIL or WAIT.
            switch (result_js.GetString("statusCode")) {
                case "00":
                    ls_result_code = "OK";
                    recv_js["code"] = "SUCCESS";
                    recv_js["Status"] = "00";
                    recv_js["order_status"] = "SUCCESS";
                    recv_js["trade_status"] = "TRADE_SUCCESS";
                    recv_js["statusCode"] = "02";
                    break;
                case "FAIL":
                case "01":
                    ls_result_code = "ORDER_FAIL";
                    recv_js["code"] = "ORDER_FAIL";
                    recv_js["order_status"] = "ORDER_FAIL";
                    recv_js["trade_status"] = "ORDER_FAIL";
                    recv_js["statusCode"] = "FAIL";
                    break;
                // A pending status on a query turns into a failure once the business time has
                // passed by two minutes. Example: busdate 10:00 and a query at 10:02 or later
                // gives ORDER_FAIL; a busdate that cannot be read leaves it waiting.
                case "02":
                    bool lb_timeout = false;
                    try {
                        DateTime cur_pay_date = js.GetDateTime("busdate");
                        lb_timeout = ls_paytype == "query" && DateTime.Now >= cur_pay_date.AddMinutes(2);
                    } catch {
                    }
                    if (lb_timeout) {
                        ls_result_code = "ORDER_FAIL";
                        recv_js["code"] = "ORDER_FAIL";
                        recv_js["order_status"] = "ORDER_FAIL";
                        recv_js["trade_status"] = "ORDER_FAIL";
                        recv_js["statusCode"] = "FAIL";
                    } else {
                        ls_result_code = "WAIT";
                        recv_js["result_message"] = "正在等待用户输入密码！";
                        recv_js["code"] = "WAIT_BUYER_PAY";
                        recv_js["order_status"] = "TRADE_SUCCESS";
                        recv_js["trade_status"] = "WAIT_BUYER_PAY";
                        recv_js["statusCode"] = "WAIT";
                    }
                    break;
                // Replies without a statusCode, including the empty body from an undecryptable
                // reply, end up here as waiting.
                case "WAIT":
                default:
                    ls_result_code = "WAIT";
                    recv_js["result_message"] = "正在等待用户输入密码！";
                    recv_js["code"] = "WAIT_BUYER_PAY";
                    recv_js["order_status"] = "TRADE_SUCCESS";
                    recv_js["trade_status"] = "WAIT_BUYER_PAY";
                    recv_js["statusCode"] = "WAIT";
                    break;
            }

            ls_paymessage = recv_js.GetString("retErrMsg");
            // The caller sees the original sale amount, the normalised result code (OK, WAIT or
            // ORDER_FAIL) in retcode, and the payment label chosen from the scanned code prefix.
            recv_js["total_amount"] = ls_total_fee;
            recv_js["SaleMoney"] = ls_total_fee;
            recv_js["retcode"] = ls_result_code;
            recv_js["Message"] = recv_js["retErrMsg"];
            recv_js["sub_msg"] = ls_paymessage;
            recv_js["PayMent"] = ls_vcode_type;
            //OK:扫码成功  WAIT：等待用户操作  ORDER_FAIL:支付失败  SELLER_FAIL:不存在的码
            if (ls_paytype == "cancel")//关闭
            {
                if (ls_result_code == "Y") {
                    recv_js["Status"] = "09";
                    recv_js["Message"] = "订单已取消!";
                }
            }

            return recv_js;
        }

        /// <summary>
        /// Makes sure a current working key is in MD5Key. It returns true at once when a key exists
        /// and expires at least ten days from now. Otherwise it fetches a first key, renews it
        /// under the static lock, stores the keys locally, then posts them to the configuration
        /// endpoint; it returns false only when no signing secret is stored.
        /// </summary>
        public bool Init() {
            string PubCode = string.Empty;
            Byte[] data = new byte[2048];
            Byte[] output = new byte[2048];
            Byte[] keyOutput = new byte[2048];
            int ret = 0;
            string url = String.Empty;
            string metSign = String.Empty;
            string result = string.Empty;
            string log_path = string.Empty;
            string log_file = string.Empty;
            StringBuilder vcode_sql = new StringBuilder();
            g.xdic recv = new g.xdic();
            string sql = string.Empty;
            string AppCode = string.Empty;
            g.xdic js = null;
            string newEncryptKey = string.Empty;

            string ls_PUBLIC_KEY = string.Empty;
            string ls_PRIVATE_KEY = string.Empty;
            string ls_MD5_KEY = string.Empty;
            string ls_VALID_DATE = string.Empty;

            // When sys_config exists its values overwrite the properties on every call, including
            // MD5Key and ExpireDate.
            js = sys_config;

            if (js != null) {

                this.mchtNo = js.GetString("PartnerID");
                this.termNo = js.GetString("OpenID");
                this.BRANCHID = js.GetString("appid");
                this.public_key = js.GetString("PUBLIC_KEY");
                this.private_key = js.GetString("private_key");
                this.MD5Key = js.GetString("SecretKey");
                this.authCode = js.GetString("LogID");
                this.ExpireDate = base_function.IsDateTime(js.GetString("LogPass")) ? js.GetDateTime("LogPass") : new DateTime(2000, 1, 1);
                this.AddressInfo = js.GetString("parm");
            }
            // Local copies of the key pair are the ones written to the logs and to system_config.
            ls_PUBLIC_KEY = this.public_key;
            ls_PRIVATE_KEY = this.private_key;

            // Fast path: the key exchange, local storage and upload below are all skipped when the
            // working key is present and valid for ten more days.
            if (!string.IsNullOrEmpty(this.MD5Key) && this.ExpireDate >= DateTime.Now.AddDays(10)) return true;
            log_path = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            if (Directory.Exists(log_path) == false) Directory.CreateDirectory(log_path);

            // First-time key request (AU011). It needs both halves of the key pair and sends the
            // public key plus the stored authCode; request and reply are logged to an Authen_ file
            // even when the call fails.
            if (string.IsNullOrEmpty(this.MD5Key)) {//第一次初始化-动态密钥
                if (string.IsNullOrEmpty(this.public_key) || string.IsNullOrEmpty(this.private_key)) {
                    throw new Exception("公钥私钥获取失败");
                }
                js = new g.xdic();

                js["txnCode"] = "AU011";//交易码    
                js["mchtNo"] = mchtNo;//商户代码
                js["termNo"] = termNo;//终端ID
                js["timeStamp"] = g.xapi.timestamp();//时间戳
                js["publicKey"] = ls_PUBLIC_KEY;//商户终端密钥   
                js["authCode"] = authCode;//授权码 20191231之前初始化，动态生成

                url = "https://smartpos.ccb.com/mis/misapi";
                metSign = g.xjson.to_string(js);

                try {
                    result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "POST", null, metSign, null, "application/json;charset=UTF-8;");
                    js = g.xjson.to_object(result) as g.xdic;
                } catch (Exception ex) {
                    result = ex.Message + "\r\n" + ex.StackTrace;
                } finally {
                    log_file = log_path + "\\" + "Authen_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    try {
                        File.WriteAllText(log_file, "url:\r\n" + url + "\r\n\r\npublic_key:\r\n" + ls_PUBLIC_KEY + "\r\n\r\nreq:\r\n" + metSign + "\r\n\r\nResult:\r\n" + result);
                    } catch { }
                }

                //通过商户提供的私钥对业务报文加密返回的"key"字段值进行解密（解密算法为RSA，1024位，PKCS#1 v1.5解密得到真正的对称密钥
                newEncryptKey = js.GetString("key");
                // The reply's key field is decrypted with the private key. The result becomes the
                // working key only when retCode is 00, and only then are the key pair, key and
                // expiry written to system_config in one transaction.
                data = Encoding.Default.GetBytes(newEncryptKey);
                keyOutput = Encoding.Default.GetBytes(ls_PRIVATE_KEY);
                ret = CCBMisSdk_KeyDecrypt(data, keyOutput, output, 2048);
                PubCode = Encoding.Default.GetString(output).Trim().Replace("\0", "");
                if (js.GetString("retCode") == "00") {
                    try {
                        this.MD5Key = PubCode;//保存秘钥

                        using (SQLDbConnection conn = new SQLDbConnection()) {
                            //保存到本机
                            conn.Database = "db" + corpid;
                            conn.Open();
                            js["corpid"] = corpid;
                            js["code"] = "public_key";
                            js["status"] = 1;
                            js["message"] = ls_PUBLIC_KEY;
                            js["automatism_len"] = 0;
                            js["state"] = "正常";
                            js["type"] = "SYSTEM";
                            sql = ForestJson.to_sql(js, "system_config", "replace", "corpid,code,status,message,automatism_len,state,type");
                            vcode_sql.AppendLine(sql);

                            js["code"] = "private_key";
                            js["message"] = ls_PRIVATE_KEY;
                            sql = ForestJson.to_sql(js, "system_config", "replace", "corpid,code,status,message,automatism_len,state,type");
                            vcode_sql.AppendLine(sql);

                            js["code"] = "MD5Key";
                            js["message"] = PubCode;
                            sql = ForestJson.to_sql(js, "system_config", "replace", "corpid,code,status,message,automatism_len,state,type");
                            vcode_sql.AppendLine(sql);

                            js["code"] = "validDate";
                            // The reply's validDate in yyyyMMdd form is stored as yyyy-MM-dd; a
                            // value shorter than eight characters throws inside the try and is
                            // only logged.
                            js["message"] = js.GetString("validDate").Substring(0, 4) + "-" + js.GetString("validDate").Substring(4, 2) + "-" + js.GetString("validDate").Substring(6, 2);
                            sql = ForestJson.to_sql(js, "system_config", "replace", "corpid,code,status,message,automatism_len,state,type");
                            vcode_sql.AppendLine(sql);

                            sql = vcode_sql.ToString();
                            conn.ExecuteSQLTransaction(sql);
                        }
                    } catch (Exception ex) {
                        g.xerr.save_exception(ex);
                    }
                }
            }


            //获取更新信息

            lock (__Locker) {
                // Renewal runs under the static lock so instances do not renew at the same time.
                // ExpireDate is not changed by the first-time branch, so a freshly obtained key is
                // renewed here straight away unless sys_config gave a later expiry.
                if (this.ExpireDate < DateTime.Now.AddDays(10)) {//有效期小于10天，更新秘钥
                    js = new g.xdic();
                    js["txnCode"] = "AU012";//交易码    
                    js["mchtNo"] = mchtNo;//商户代码
                    js["termNo"] = termNo;//终端ID  
                    js["timeStamp"] = g.xapi.timestamp() + "000";//时间戳
                    js["publicKey"] = public_key;//商户终端密钥 

                    // The AU012 authCode is the signature of the current key plus the timestamp;
                    // during first-time setup the key just decrypted into PubCode is used when
                    // MD5Key is still empty.
                    metSign = (string.IsNullOrEmpty(this.MD5Key) ? PubCode : this.MD5Key) + js.GetString("timeStamp");
                    data = Encoding.Default.GetBytes(metSign);
                    keyOutput = Encoding.Default.GetBytes(private_key);
                    ret = CCBMisSdk_KeySign(data, keyOutput, output, 2048);
                    if (ret != 0) throw new Exception("密钥更新失败:authCode生成失改");
                    // Takes the signature bytes up to the first zero, which needs the SDK to leave
                    // a zero byte inside the 2048-byte buffer.
                    int index = Array.IndexOf<byte>(output, 0);
                    PubCode = Encoding.UTF8.GetString(output, 0, index);
                    js["authCode"] = PubCode;//授权码     
                    url = "https://smartpos.ccb.com/mis/misapi";
                    metSign = g.xjson.to_string(js);

                    try {
                        result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "POST", null, metSign, null, "application/json;charset=UTF-8;");
                        js = g.xjson.to_object(result) as g.xdic;
                    } catch (Exception ex) {
                        result = ex.Message + "\r\n" + ex.StackTrace;
                    } finally {
                        log_file = log_path + "\\" + "Update_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                        try {
                            File.WriteAllText(log_file, "url:\r\n" + url + "\r\n\r\npublic_key:\r\n" + ls_PUBLIC_KEY + "\r\n\r\nreq:\r\n" + metSign + "\r\n\r\nResult:\r\n" + result);
                        } catch (Exception ex) {
                            Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                        }
                    }

                    // A renewal reply with retCode 00 carries the next key, which is decrypted and
                    // then confirmed with AU013 before it replaces the current key.
                    if (js.GetString("retCode") == "00") {
                        //下一步密钥
                        newEncryptKey = js.GetString("key");
                        data = Encoding.Default.GetBytes(newEncryptKey);
                        keyOutput = Encoding.Default.GetBytes(ls_PRIVATE_KEY);
                        output = new byte[2048];
                        ret = CCBMisSdk_KeyDecrypt(data, keyOutput, output, 2048);
                        if (ret != 0) throw new Exception("密钥更新失败:密钥解密失败!");
                        PubCode = Encoding.Default.GetString(output).Trim().Replace("\0", "");
                        // The new expiry is kept as yyyy-MM-dd text because js is replaced by the
                        // confirmation request next.
                        AppCode = (js.GetString("validDate").Substring(0, 4) + "-" + js.GetString("validDate").Substring(4, 2) + "-" + js.GetString("validDate").Substring(6, 2));
                        //动态密钥更新确认
                        js = new g.xdic();
                        js["txnCode"] = "AU013";//交易码    
                        js["mchtNo"] = mchtNo;//商户代码
                        js["termNo"] = termNo;//终端ID
                        js["timeStamp"] = g.xapi.timestamp() + "000";
                        js["publicKey"] = public_key;//商户终端密钥    

                        // The confirmation proves possession of the new key by signing new key
                        // plus timestamp with the private key.
                        metSign = PubCode + js.GetString("timeStamp");
                        data = Encoding.Default.GetBytes(metSign);
                        keyOutput = Encoding.Default.GetBytes(private_key);
                        ret = CCBMisSdk_KeySign(data, keyOutput, output, 2048);
                        if (ret != 0) throw new Exception("更新确认失败:authCode生成失败!");
                        metSign = Encoding.Default.GetString(output).Trim().Replace("\0", "");
                        js["authCode"] = metSign;//授权码    
                        url = "https://smartpos.ccb.com/mis/misapi";
                        metSign = g.xjson.to_string(js);

                        try {
                            result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "POST", null, metSign, null, "application/json;charset=UTF-8;");
                            js = g.xjson.to_object(result) as g.xdic;
                        } catch (Exception ex) {
                            result = ex.Message + "\r\n" + ex.StackTrace;
                        } finally {
                            log_file = log_path + "\\" + "Commit_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                            try {
                                File.WriteAllText(log_file, "url:\r\n" + url + "\r\n\r\npublic_key:\r\n" + ls_PUBLIC_KEY + "\r\n\r\nreq:\r\n" + metSign + "\r\n\r\nResult:\r\n" + result);
                            } catch { }
                        }

                        // Only a confirmed renewal changes MD5Key, ExpireDate and sys_config, and
                        // then writes the four system_config rows; otherwise the old key stays in
                        // use.
                        if (js.GetString("retCode") == "00") {
                            this.MD5Key = PubCode;
                            this.ExpireDate = DateTime.Parse(AppCode);
                            if (sys_config != null) sys_config["SecretKey"] = PubCode;
                            using (SQLDbConnection conn = new SQLDbConnection()) {
                                //保存到本机
                                conn.Database = "db" + corpid;
                                conn.Open();
                                js["corpid"] = corpid;
                                js["code"] = "public_key";
                                js["status"] = 1;
                                js["message"] = ls_PUBLIC_KEY;
                                js["automatism_len"] = 0;
                                js["state"] = "正常";
                                js["type"] = "SYSTEM";
                                js["validDate"] = AppCode;
                                sql = ForestJson.to_sql(js, "system_config", "replace", "corpid,code,status,message,automatism_len,state,type");
                                vcode_sql.AppendLine(sql);

                                js["code"] = "private_key";
                                js["message"] = ls_PRIVATE_KEY;
                                sql = ForestJson.to_sql(js, "system_config", "replace", "corpid,code,status,message,automatism_len,state,type");
                                vcode_sql.AppendLine(sql);

                                js["code"] = "MD5Key";
                                js["message"] = PubCode;
                                sql = ForestJson.to_sql(js, "system_config", "replace", "corpid,code,status,message,automatism_len,state,type");
                                vcode_sql.AppendLine(sql);

                                js["code"] = "validDate";
                                js["message"] = js["validDate"];
                                sql = ForestJson.to_sql(js, "system_config", "replace", "corpid,code,status,message,automatism_len,state,type");
                                vcode_sql.AppendLine(sql);

                                sql = vcode_sql.ToString();
                                conn.ExecuteSQLTransaction(sql);
                            }
                        }
                    }
                }
            }
            // Upload step, reached on every call that passed the fast path. Its errors, and a
            // non-OK ReturnCode, are logged rather than thrown, so Init still returns true.
            try {
                //更新到云端,由统一域名的错支付网关连通公司的错支付模块负责
                using (SQLDbConnection conn = new SQLDbConnection()) {
                    conn.Database = "db" + corpid;
                    conn.Open();
                    // Reuses js, the last dictionary in scope, so fields from earlier requests or
                    // replies go along in the uploaded record.
                    js["corpid"] = corpid;
                    js["code"] = "public_key";
                    js["status"] = 1;
                    js["message"] = ls_PUBLIC_KEY;
                    js["automatism_len"] = 0;
                    js["state"] = "正常";
                    js["type"] = "SYSTEM";
                    js["type"] = "建行支付V2";
                    js["mchtNo"] = mchtNo;
                    js["termNo"] = termNo;

                    // Values are read back from system_config rather than taken from memory, so
                    // the upload reflects what is actually stored.
                    sql = "select message from system_config where code='public_key'";
                    js["public_key"] = conn.GetString(sql);

                    sql = "select message from system_config where code='private_key'";
                    js["private_key"] = conn.GetString(sql);

                    sql = "select message from system_config where code='MD5Key'";
                    js["SecretKey"] = conn.GetString(sql);

                    sql = "select message from system_config where code='validDate'";
                    js["validDate"] = conn.GetString(sql);

                    // The AppSecrect row is the signing secret for the upload and the MS row is
                    // sent as organ.
                    sql = "select message from system_config where code='AppSecrect'";
                    PubCode = conn.GetString(sql);

                    sql = "select message from system_config where code='MS'";
                    AppCode = conn.GetString(sql);
                    js["type"] = "建行支付V2";//此字段有错，在下面进行统一修改
                }

                url = "http://api.payhub.example/v4_1/lion/UpdatePayInfo";
                recv = new g.xdic();
                recv["corpid"] = corpid;
                recv["organ"] = AppCode;
                recv["data"] = new List<g.xdic>() { js };
                // Without a signing secret nothing is uploaded; the user is shown an error and
                // Init reports false.
                if (string.IsNullOrEmpty(PubCode)) {
                    MsgBox.ShowError("系统未正确配置签名密钥!");
                    return false;
                }
                // Signs the upload with the AppSecrect value before posting it.
                ForestJson.GenerateSign(recv, PubCode);
                result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "POST", null, g.xjson.to_string(recv));
                js = g.xjson.to_object(result) as g.xdic;
                if (js.GetString("ReturnCode") != "OK") {
                    g.xerr.save_exception(new Exception(js.GetString("__error_message")));
                }

            } catch (Exception ex) {
                g.xerr.save_exception(ex);
            }

            return true;
        }

        /// <summary>
        /// Status query for an existing order: it forces PayType to query, keeps a return_query
        /// Func, otherwise sets Func to query, and takes order_sn from billid before calling
        /// OnlinePay.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js) {

            ForestJson.SetItem(js, "PayType", "query");
            // OnlinePay reads Func before PayType, so Func is what actually selects the query
            // kind.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object ret = OnlinePay(js);
            return ret;
        }
        /// <summary>
        /// Cancels an order through OnlinePay with Func cancel, which sends only the order number
        /// taken from billid.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js) {

            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object ret = OnlinePay(js);
            return ret;
        }

        /// <summary>
        /// Turns an exception into a two-line text. Example: a message "timeout" gives
        /// "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex) {
            string ret = string.Empty;
            ret = "FAIL\n";
            ret += "Status:01,Message:" + ex.Message;
            return ret;
        }

        /// <summary>
        /// Delegates to the base class DLL-execution path with the raw input.
        /// </summary>
        public override string ExecFunction(object ls_input) {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// Reflection-loaded helper instance and its makeCCBParam method, created once and shared
        /// by all instances.
        /// </summary>
        static object sobj = null;
        /// <summary>
        /// Shared lock around the key renewal in Init.
        /// </summary>
        static object __Locker = new object();
        static MethodInfo __make = null;
        /// <summary>
        /// Native SDK module handle, set once by the first constructor that finds the file.
        /// </summary>
        static IntPtr __dll_handler = System.IntPtr.Zero;
        /// <summary>
        /// Returns the helper assembly's makeCCBParam result for the text and nonce. The assembly
        /// file must exist in the application folder on every call, and it is loaded only on first
        /// use.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "") {
            string AppCode = string.Empty;
            string ret = string.Empty;
            string SecretKey = as_apb_nonce.Length > 8 ? as_apb_nonce.Substring(0, 8) : as_apb_nonce;

            Byte[] temp = DESEncrypt("utf-16BE", ls_str, "ISO-8859-1", SecretKey);

            AppCode = NoName.ApplicationPath + "\\" + "CCB_B2CPay_Util.dll";
            if (!File.Exists(AppCode)) throw new Exception("系统运行库文件不存在!");

            // Loads the helper assembly and caches an instance and its makeCCBParam method on
            // first use.
            if (sobj == null) {
                Assembly asm = Assembly.LoadFile(AppCode);
                Type cl = asm.GetType("CCB_B2CPay_Util.CCBPayUtil");

                sobj = Activator.CreateInstance(cl);
                __make = cl.GetMethod("makeCCBParam");
            }

            if (sobj == null || __make == null) throw new Exception("系统运行库加载失败!");


            // The result is cast with as, so a non-string return value comes back as null.
            return __make.Invoke(sobj, new object[] { ls_str, as_apb_nonce }) as string;
        }

        /// <summary>
        /// Builds a query-string signature: sorted key=value pairs with null or empty values
        /// skipped, an MD5 of that string plus the working key appended as SIGN, then the whole
        /// text DES-encrypted with eight characters of pubkey, Base64-encoded and URL-encoded.
        /// </summary>
        public string GenerateSign(SortedDictionary<string, object> rs, string pubkey) {
            string md5key = string.Empty;
            StringBuilder ms = new StringBuilder();
            string sbvc = string.Empty;

            // A fixed fallback key is used when no working key is loaded.
            md5key = string.IsNullOrEmpty(MD5Key) ? "DEFAULT_MD5_KEY_PLACEHOLDER" : MD5Key;
            // SortedDictionary enumerates in key order, so the pair order and therefore the hash
            // are stable.
            foreach (KeyValuePair<string, object> kvp in rs) {
                if (kvp.Value == null) {
                    continue;
                }
                if (kvp.Value.ToString() == string.Empty) {
                    continue;
                }
                ms.Append(kvp.Key + "=" + kvp.Value.ToString()).Append("&");
            }
            // Drops the trailing "&"; at least one non-empty value is needed, since a negative
            // StringBuilder length throws.
            ms.Length--;

            sbvc = ms.ToString();
            // MD5 is taken over the joined pairs with the key appended directly, without a
            // separator.
            md5key = g.xapi.md5(sbvc + md5key);

            //获取秘钥只取公钥的前8位
            if (pubkey.Length >= 30) {
                // Picks eight characters from the key's tail. Example: a 100-character key keeps
                // characters 70-99, then the first eight of those, characters 70-77; keys shorter
                // than 8 are used whole.
                pubkey = pubkey.Substring(pubkey.Length - 30);
            }//仅使用最后30个字符
            if (pubkey.Length >= 8) {
                pubkey = pubkey.Substring(0, 8);
            }//仅使用其中前面8个字符

            // The MD5 is appended after the plain pairs, so the encrypted text carries both the
            // data and its hash.
            sbvc += "&SIGN=" + md5key;
            md5key = pubkey.Length > 8 ? pubkey.Substring(0, 8) : pubkey;
            // DES is applied to the text with UTF-16BE and ISO-8859-1 as the two encoding
            // arguments and the eight-character key.
            byte[] data = DESEncrypt("utf-16BE", sbvc, "ISO-8859-1", md5key);
            md5key = System.Convert.ToBase64String(data);
            // "+" in the Base64 text becomes "," before URL encoding.
            md5key = md5key.Replace("+", ",");//后端标准作了调整
            return n_httpobject.urlencode(md5key);
        }
    }

}
