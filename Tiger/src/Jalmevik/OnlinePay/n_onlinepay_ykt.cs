/*
 * Drives a card and scan-code payment gateway for a point-of-sale flow. OnlinePay turns a loosely
 * filled request dictionary into a signed, encrypted JSON call and maps the gateway's reply onto
 * the shared status fields the caller reads. Each operation (pay, coupon pay, query, refund or
 * cancel, refund query, card balance) picks an endpoint path and a whitelist of field names. One
 * shared field map is filled, cut down to that whitelist, signed with an uppercase MD5 over sorted
 * key=value pairs, encrypted with AesEncrypt and posted, and each call leaves a masked log file
 * under ResultFiles. GetOnlinePayResult and OnlinePayCancel only rewrite Func and order_sn before
 * delegating to OnlinePay, while EncryptData and DecryptData load an external library by
 * reflection and cache its methods in static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Reflection;
using System.Security.Cryptography;

using g;
using System.IO;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    using System.IO;


    public class n_onlinepay_ykt : n_onlinepay
    {
        internal string appCode { get; set; }
        internal string branchId { get; set; }
        internal string PfxFile { get; set; }
        internal string AppSecret { get; set; }
        internal string Password { get; set; }
        internal string MchtNo { get; set; }
        internal string SubMerchantId { get; set; }
        internal string AreaInfo { get; set; }
        /// <summary>
        /// Used first as the order description; when it is null or empty, the WeiXin/subject option
        /// is tried and then a fixed default.
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// The instance of the loaded library type, shared by EncryptData and DecryptData;
        /// whichever of them loads the library first sets it.
        /// </summary>
        static object sobj = null;
        static MethodInfo __make = null;
        static MethodInfo __post = null;
        /// <summary>
        /// Both are cached after their first successful lookup, so later calls skip loading the
        /// library; being static, they are shared by every instance.
        /// </summary>
        static MethodInfo __Encrypt = null;
        static MethodInfo __Decrypt = null;
        private RSACryptoServiceProvider privateKey1 = null;
        public n_onlinepay_ykt()
        {
            InterFaceType = "和信通";
            sProvider = "三江汇海";
        }

        /// <summary>
        /// Fills js in place with the subject, nonce, order_sn, cur_pay and organ, posts the
        /// request for the operation named by Func or PayType, and returns the reply with code,
        /// order_status, trade_status, retcode and amount fields rewritten. It throws on a bad
        /// amount, on an order_sn longer than 20 characters, on a reply under 10 characters, and on
        /// any transport error except a name-resolution failure during createandpay.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string sign = string.Empty;
            string parm = string.Empty;
            string url = string.Empty;
            string fe = string.Empty;
            string result = string.Empty;
            string method = "POST";

            string sub = string.Empty , status = string.Empty , message = string.Empty;
            string sxfjj = string.Empty, sqdm = string.Empty;
            string nodeCode = string.Empty, merType = string.Empty, merCode = string.Empty, mercNo = string.Empty;
            string ctoken = string.Empty, q1 = string.Empty, q2 = string.Empty, func= string.Empty;
            string busdate = string.Empty, hold_sn = string.Empty, en = string.Empty, spbill_create_ip = string.Empty;
            string eitValuStr = string.Empty, sOrgan= string.Empty, money_total = string.Empty, fn = string.Empty, wb = string.Empty;
            string SaleMoney = string.Empty, ScanPayNo = string.Empty, RealPayType = string.Empty;
            string PayType = string.Empty ,tradeChannel = string.Empty;
            double fd = 0;
            string sAgencyNo = string.Empty;
            string md = string.Empty, fs = string.Empty, li = string.Empty, no = string.Empty, fss = string.Empty, wn = string.Empty;
            string sPayment = ForestJson.GetItem(js, "payment");
            string sign_type = string.Empty;
            string SignType = string.Empty;

            xdic sales = new xdic();
            xdic cfg = new xdic();
            string response = string.Empty, err = string.Empty;

            string repCharSet = string.Empty;
            sub = Subject == null ? "" : Subject;
            if (sub == string.Empty && Options != null)
                sub = Options.GetString("WeiXin", "subject");
            if (sub == string.Empty)
                sub = "微信支付付款";

            ForestJson.SetItem(js, "subject", sub);
            // The nonce is the first 32 characters of a GUID with its dashes removed, followed by
            // the current tick count.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            SaleMoney = ForestJson.GetItem(js, "SaleMoney");
            // A missing or non-numeric SaleMoney falls back to sum_pay; the value is written back
            // into js after the call and echoed in the reply.
            if (SaleMoney == string.Empty || !base_function.IsNumber(SaleMoney))
                SaleMoney = ForestJson.GetItem(js, "sum_pay");
            hold_sn = ForestJson.GetItem(js, "order_sn");
            if (hold_sn.Length > 20)
                throw new Exception("订单号长度超长!");
            if (hold_sn == string.Empty)
            {
                hold_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = hold_sn;
            }

            // Func takes priority over PayType, and the value is lowercased, so the switch below
            // matches either spelling case.
            func = ForestJson.GetItem(js, "Func").ToLower();
            if (func == string.Empty)
                func = ForestJson.GetItem(js, "PayType").ToLower();
            // cur_pay is the amount sent to the gateway; when it is empty it takes the first
            // non-empty value of total_fee, SaleMoney, pay_total and Total, in that order.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js ["total_fee"];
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
            // An order number under 10 characters is replaced by a 20-character one made of a date
            // prefix plus the tick count. For example, an 18-digit tick count keeps 20 - 18 = 2
            // characters of the yyyyMMddHHmmssfff string, and that id is stored back as order_sn.
            if (hold_sn.Length < 10)
            {
                hold_sn = DateTime.Now.Ticks.ToString();
                en = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - hold_sn.Length);
                hold_sn = en + hold_sn;
                ForestJson.SetItem(js, "order_sn", hold_sn);
            }

            sOrgan = ForestJson.GetItem(js, "organ");
            // An empty organ is taken from the Main/Organ option; if that is also empty, js gets
            // "0000".
            if (sOrgan == string.Empty)
            {
                sOrgan = Options.GetString("Main","Organ") ?? string.Empty;
                ForestJson.SetItem(js, "organ", sOrgan);
            }
            if (sOrgan == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");

            ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            // A scan code starting with "xx" changes the payment label that is returned as
            // PayMent.
            if (ScanPayNo != string.Empty)
            {
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "xx":
                        sPayment = "和信通";
                        break;

                }
            }


            // Each case picks the endpoint path and a comma-separated whitelist of field names;
            // only whitelisted, non-empty fields of tfm survive the filter below. A Func that is
            // not listed leaves both empty, so every field is removed and the bare base URL is
            // posted.
            switch (func)
            {
                case "createandpay":
                    money_total = ForestJson.GetItem(js, "cur_pay");
                    // Payment needs a numeric, positive cur_pay; for example "", "abc" or "0"
                    // throws before anything is sent. A valid amount is also copied into Total.
                    if (money_total == string.Empty || !base_function.IsNumber(money_total))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    fd = double.Parse(money_total);
                    if (fd <= 0)
                        throw new Exception("收银金额错误！");
                    money_total = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(money_total))
                        js["Total"] = money_total;
                    sign = "store_id,pos_id,order_id,code,order_price,timestamp,describe,notify_url,busi_type,sign,";
                    url = "/extapi/pay/scanPay";
                    break;

                // Same amount checks as createandpay, but the whitelist carries card_no and
                // card_pwd instead of code.
                case "coupons_pay":
                    money_total = ForestJson.GetItem(js, "cur_pay");
                    if (money_total == string.Empty || !base_function.IsNumber(money_total))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    fd = double.Parse(money_total);
                    if (fd <= 0)
                        throw new Exception("收银金额错误！");
                    money_total = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(money_total))
                        js["Total"] = money_total;
                    sign = "store_id,pos_id,order_id,card_no,card_pwd,order_price,timestamp,describe,notify_url,busi_type,sign,";
                    url = "/extapi/pay/scanPay";
                    break;

                case "query":
                case "refresh":
                    sign = "store_id,out_order_id,timestamp,sign,";
                    url = "/extapi/pay/queryOrder";
                    break;

                // All three share the refund endpoint: out_order_id becomes refund_sn when one is
                // given, and hold_sn is sent as refund_order_id.
                case "close":
                case "cancel":
                case "return":
                    sign = "store_id,pos_id,out_order_id,refund_order_id,refund_price,refund_notify_url,timestamp,sign,";
                    url = "/extapi/pay/refundOrder";
                    break;

                case "return_query":
                    sign = "store_id,out_order_id,refund_order_id,timestamp,sign";
                    url = "/extapi/pay/queryRefundOrder";
                    break;
                case "getcardmoney":
                    sign = "store_id,pos_id,card_no,card_pwd,timestamp,busi_type,sign,";
                    url = "/extapi/pay/queryCardBalance";
                    break;
            }

            List<xdic> rows = null;
            try
            {
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    rows = new List<xdic>();
                    object[] lo = js["salesitems"] as object[];
                    foreach (xdic l in lo)
                    {
                        xdic row = new xdic();
                        row["goodsId"] = l.GetString("barcode");
                        row["goodsName"] = (l.GetString("name") == string.Empty ? "无名" : l.GetString("name").Replace("\"", "#")).Replace("&", "").Replace("=", "");
                        row["quantity"] = 1;
                        row["price"] = (int)(l.GetDecimal("sum_sell") * 100);
                        row["unit"] = l.GetString("unit") == "" ? "个" : l["unit"];
                        rows.Add(row);
                    }
                }
            }
            catch { }




            // Gateway settings renamed from sys_config: shop_channel is sent in clear beside the
            // ciphertext, md5_key salts the signature, aes_secret keys the encryption, and url
            // overrides the default host.
            xdic ls = new xdic();
            ls["shop_channel"] = sys_config["PartnerID"];
            ls["store_id"] = sys_config["appid"];
            ls["md5_key"] = sys_config["SecretKey"];
            ls["aes_secret"] = sys_config["private_key"];
            ls["url"] = sys_config.GetString("parm");

            // tfm gathers every field any operation might use. When a key is assigned more than
            // once, only the last value counts, and the whitelist filter below decides which keys
            // are sent.
            xdic tfm = new xdic();
            tfm["store_id"] = "";
            tfm["pos_id"] = "";
            tfm["card_no"] = "";
            tfm["card_pwd"] = "";
            tfm["timestamp"] = "";
            tfm["busi_type"] = "";
            tfm["sign"] = "";
            tfm["store_id"] = "";
            tfm["out_order_id"] = "";
            tfm["refund_order_id"] = hold_sn;
            tfm["timestamp"] = "";
            tfm["sign"] = "";
            tfm["store_id"] = "";
            tfm["pos_id"] = "";
            tfm["out_order_id"] = js["refund_sn"];   //原订单号
            tfm["refund_order_id"] = hold_sn;        //退单号
            tfm["refund_price"] = js["sum_pay"];   //退款金额
            tfm["refund_notify_url"] = "";    //退单通知
            tfm["timestamp"] = "";
            tfm["sign"] = "";

            tfm["store_id"] = "";
            // For close, cancel and return, the original order comes from refund_sn when present;
            // every other case uses the current hold_sn.
            tfm["out_order_id"] = (func == "close" || func == "cancel" || func == "return") && ForestJson.GetItem(js, "refund_sn") != string.Empty ? ForestJson.GetItem(js, "refund_sn") : hold_sn;
            tfm["timestamp"] = "";
            tfm["sign"] = "";
            
            tfm["store_id"] = ls["store_id"];
            tfm["pos_id"] = organ;
            tfm["order_id"] = hold_sn; 
            tfm["card_no"] = js["ScanPayNo"];
            tfm["card_pwd"] = js["password"];
            tfm["order_price"] = js.GetDecimal("cur_pay");    
            tfm["timestamp"] = xapi.timestamp();
            tfm["describe"] = sub;
            tfm["notify_url"] = "";
            tfm["busi_type"] = "00";
            tfm["sign"] = "";

            tfm["store_id"] = ls["store_id"];
            tfm["pos_id"] = organ;
            tfm["order_id"] = hold_sn;
            tfm["code"] = js["ScanPayNo"];
            tfm["order_price"] = js.GetDecimal("cur_pay");    
            tfm["timestamp"] = xapi.timestamp();
            tfm["describe"] = sub;
            tfm["notify_url"] = "";
            tfm["busi_type"] = "00";
            tfm["sign"] = "";

            if(func == "return_query")
                 tfm.Remove("out_order_id");
            

            // Commas are added around the whitelist so each key can be matched as a whole token.
            // For example, query gives ",store_id,out_order_id,timestamp,sign,," and keeps only
            // store_id, out_order_id and timestamp, while pos_id and order_id are removed.
            sign = "," + sign.Trim() + ",";
            List<string> keys = tfm.Keys.ToList();
            foreach (string key in keys)
            {
                // Empty values are removed even when whitelisted, and sign is still empty at this
                // point; it is added back after GenerateSign runs.
                if (tfm[key] == null || tfm[key].ToString() == string.Empty)
                    tfm.Remove(key);
                else if (!sign.Contains("," + key.ToLower() + ","))
                    tfm.Remove(key);
                else
                { }
            }


            xdic result0 = null;
            string fileName = string.Empty;
            string request = string.Empty;
            bool dnsError = false;
            try
            {
                // The order matters: the signature is computed over the filtered fields and then
                // stored in tfm before the whole map is serialised and encrypted, so the sign
                // travels inside the ciphertext.
                sign = GenerateSign(tfm, ls);
                tfm["sign"] = sign;
                request = AesEncrypt(xjson.to_string(tfm), ls.GetString("aes_secret"));
                xdic request0 = new xdic();
                request0["shop_channel"] = ls.GetString("shop_channel");
                request0["ciphertext"] = request;
                // The log goes to ResultFiles\date\order_ticks.txt under the application folder.
                // The folder is created before the post, so the finally block can still write the
                // file when the post fails.
                fileName = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(fileName))
                    Directory.CreateDirectory(fileName);
                fileName += hold_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                request = xjson.to_string(request0);
                // An empty configured url falls back to the fixed default host, and the endpoint
                // path chosen above is appended to it.
                url = (ls.GetString("url") == string.Empty ? "https://fushop.qihaofu.cn" : ls.GetString("url")) + url;
                result = n_httpobject.GetWebMethodResult(url, method, null, request, null, "application/json", 2);
                result0 = xjson.to_object(result) as xdic;
            }
            catch (Exception e)
            {
                result = e.Message + "\r\n" + e.StackTrace;
                // Only a name-resolution failure during createandpay is turned into a reply. Its
                // code "DNS Error!" later falls through to WAIT, so the payment is reported as
                // awaiting the buyer and can be queried again rather than failing outright.
                if (func == "createandpay" && (e.Message.StartsWith("未能解析此远程名称:") || e.Message.StartsWith("The remote name could not be resolve")))
                {
                    result0 = new xdic();
                    result0["code"] = "DNS Error!";
                    result0["err_msg"] = e.Message.Replace("'","");
                    dnsError = true;
                }
                else
                throw e;
            }
            finally
            {
                try
                {
                    // Passwords are masked on copies, so js and tfm keep the real values. Any
                    // failure here is swallowed, including an empty fileName when the exception
                    // came before the path was built.
                    File.WriteAllText(fileName, url + "\r\n\r\n" + xjson.to_string(MaskForLog(js, "password", "card_pwd")) + "\r\n\r\ndata:\r\n" + xjson.to_string(MaskForLog(tfm, "card_pwd")) + "\r\n\r\nRequest:\r\n" + request + "\r\n\r\nResult:\r\n" + result + "\r\n\r\n", Encoding.Default);
                }
                catch { }
            }
            // After the DNS fallback, result holds only the exception text, so the length check is
            // skipped for it.
            if (!dnsError)
            {
                ForestJson.SetItem(js, "SaleMoney", SaleMoney);
                if (result == null || result.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            status = result0.GetString("msg");
            switch (result0.GetString("code"))
            {
                case "905120":
                case "900892":
                    RealPayType = "ORDER_FAIL";
                    break;
                case "0":    //success
                    if (func == "return" )
                    {
                        RealPayType = "REFUND_SUCCESS";
                        break;
                    }
                    RealPayType = (result0.query("data.tradeStatus") as string ?? "");
                    break;
                default:
                    RealPayType = (result0.query("data.tradeStatus") as string ?? "");
                    break;
            }
            // For pay, refund and balance calls, the top-level code decides the outcome, and "200"
            // is turned into "12", one of the success values below. Other calls use the string at
            // data.status and fall back to code.
            if (func == "createandpay" || func == "return" || func == "getcardmoney")
            {
                RealPayType = result0.GetString("code") == "200" ? "12" : result0.GetString("code");
            }
            else
            {
                RealPayType = result0.query("data.status") as string ?? result0.GetString("code");
            }
            // Maps the gateway value to OK, FAIL or WAIT and rewrites the reply's code,
            // order_status and trade_status into the shared vocabulary; ToUpper lets a lowercase
            // "success" match too.
            switch (RealPayType.ToUpper())
            {
                case "SUCCESS":
                case "12":    //成功
                case "11":
                    RealPayType = "OK";
                    result0["code"] = "SUCCESS";
                    result0["Status"] = "00";
                    result0["order_status"] = "SUCCESS";
                    result0["trade_status"] = "TRADE_SUCCESS";
                    result0["total_amount"] = SaleMoney;
                    result0["SaleMoney"] = SaleMoney;
                    break;
                case "6":       //失败
                case "9":     //失败
                case "7002":    //失败
                case "500013":    //失败
                case "11001":    //失败
                case "905120":    //失败
                case "900892":    //失败
                    RealPayType = "FAIL";
                    result0["code"] = "FAIL";
                    result0["order_status"] = "FAIL";
                    result0["order_status"] = "ORDER_FAIL";
                    result0["trade_status"] = "TRADE_CLOSED";
                    break;
                case "2":
                default:
                    RealPayType = "WAIT";
                    // A query still pending three minutes after busdate counts as failed. For
                    // example, with busdate 10:00:00, a query at 10:03:00 or later returns FAIL,
                    // while one at 10:02:59 returns WAIT_BUYER_PAY.
                    if (func == "query" && (busdate = ForestJson.GetItem(js,"busdate")) != string.Empty && base_function.IsDateTime(busdate))
                    {
                        if(DateTime.Now >= DateTime.Parse(busdate).AddMinutes(3))
                        {
                            RealPayType = "FAIL";
                            result0["code"] = "FAIL";
                            result0["order_status"] = "FAIL";
                            result0["trade_status"] = "TRADE_CLOSED";
                            break;
                        }
                    }
                    result0["code"] = "WAIT_BUYER_PAY";
                    result0["order_status"] = "TRADE_SUCCESS";
                    result0["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            // These fields are set on every reply: retcode carries OK, FAIL or WAIT (or the DNS
            // error value), and the card balance and number come from the data object when the
            // gateway sends them.
            result0["retcode"] = RealPayType;
            result0["SaleMoney"] = SaleMoney;
            result0["total_amount"] = SaleMoney;
            result0["sub_msg"] = result0["Message"];
            result0["PayMent"] = sPayment;
            result0["card_money"] = result0.query("data.balance");
            result0["card_id"] = result0.query("data.card_no");
            result0["card_face"] = result0.query("data.card_no");
            // A successful cancel gets Status 09 and a cancelled message on top of the success
            // fields.
            if (func == "cancel")
            {
                if (RealPayType == "OK")
                {
                    result0["Status"] = "09";
                    result0["Message"] = "订单已取消!";
                }
            }


            return result0;
        }

        /// <summary>
        /// Returns a shallow copy in which each named key with a non-empty value reads "******", so
        /// logging never changes the dictionary the request still uses; null input gives null.
        /// </summary>
        private static xdic MaskForLog(xdic data, params string[] names)
        {
            if (data == null)
                return null;
            xdic copy = new xdic();
            foreach (string key in data.Keys.ToList())
                copy[key] = data[key];
            foreach (string name in names)
            {
                if (copy[name] != null && copy[name].ToString() != string.Empty)
                    copy[name] = "******";
            }
            return copy;
        }

        /// <summary>
        /// Removes sign from rq (the caller's map), sorts the remaining keys in ascending order,
        /// joins them as key=value&amp;, appends key= plus md5_key, and returns the uppercase MD5.
        /// For example, store_id=S1 and timestamp=T with key K hash
        /// "store_id=S1&amp;timestamp=T&amp;key=K".
        /// </summary>
        public string GenerateSign(xdic rq, xdic cfg)
        {
            StringBuilder json = new StringBuilder();
            string sign = string.Empty;

            rq.Remove("sign");
            var list = rq.OrderBy(row => row.Key);   //升序

            foreach (var item in list)
            {
                json.Append(item.Key).Append("=").Append(item.Value.ToString()).Append("&");
            }
            //拼接密钥
            json.Append("key=").Append(cfg.GetString("md5_key"));
            sign = xapi.md5(json.ToString()).ToUpper();
            return sign;
        }
        /// <summary>
        /// Loads SMx.dll from the application folder on first use, creates an SMx.cqbank instance
        /// and caches its static Encrypt method, then invokes it with request and cfg. It throws if
        /// the file is missing or the method is not found, and returns null when the result is not
        /// a string.
        /// </summary>
        public string EncryptData(xdic request, xdic cfg)
        {
            string fn = string.Empty;
            fn = NoName.ApplicationPath + "\\SMx.dll";
            if (!File.Exists(fn))
                throw new Exception("系统运行库文件不存在!");
            if (__Encrypt == null)
            {
                Assembly DLL_assem = Assembly.LoadFile(fn);
                Type cqbank = DLL_assem.GetType("SMx.cqbank");
                sobj = Activator.CreateInstance(cqbank);
                __Encrypt = cqbank.GetMethod("Encrypt", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
            }
            if (__Encrypt == null)
                throw new Exception("系统运行库加载失败!");

            return __Encrypt.Invoke(sobj, new object[] { request, cfg }) as string;
        }

        /// <summary>
        /// Mirrors EncryptData for the library's Decrypt method, with its own cached method but the
        /// same shared instance.
        /// </summary>
        public string DecryptData(xdic request, xdic cfg)
        {
            string fn = string.Empty;
            fn = NoName.ApplicationPath + "\\SMx.dll";
            if (!File.Exists(fn))
                throw new Exception("系统运行库文件不存在!");
            if (__Decrypt == null)
            {
                Assembly DLL_assem = Assembly.LoadFile(fn);
                Type cqbank = DLL_assem.GetType("SMx.cqbank");
                sobj = Activator.CreateInstance(cqbank);
                __Decrypt = cqbank.GetMethod("Decrypt", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
            }
            if (__Decrypt == null)
                throw new Exception("系统运行库加载失败!");

            return __Decrypt.Invoke(sobj, new object[] { request, cfg }) as string;
        }

        /// <summary>
        /// Turns any call into a status query by forcing PayType to query and keeping Func as
        /// return_query only when it already was. order_sn is reset to billid, so the query targets
        /// the billing number.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = (js.GetString("Func") == "return_query" ? "return_query" : "query");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));

            object rs = OnlinePay(js);
            return rs;
        }

        /// <summary>
        /// Cancel goes through the refund endpoint, with order_sn reset to billid; on success the
        /// reply is marked Status 09.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel"); //关闭
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object rs = OnlinePay(js);
            return rs;
        }
        
        /// <summary>
        /// Builds the failure text in the form "FAIL", a newline, then "Status:01,Message:"
        /// followed by the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string result = string.Empty;
            result = "FAIL\n";
            result += "Status:01,Message:" + ex.Message;
            return result;
        }

        /// <summary>
        /// Passes the raw input straight to the base class's DllExecuteOnlinePay and returns its
        /// string unchanged.
        /// </summary>
        public override string ExecFunction(Object ls_input)
        {
            string str = base.DllExecuteOnlinePay(ls_input);
            return str;
        }
    }
}
