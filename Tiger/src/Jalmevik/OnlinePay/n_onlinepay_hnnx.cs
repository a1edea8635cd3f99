/*
 * Connects a point-of-sale payment request to a bank's QR-code payment gateway. It handles
 * charging a scanned code, querying an order and refunding. OnlinePay does the work in one pass:
 * it fills in missing amounts and order numbers, checks the merchant settings and picks a
 * transaction code from Func. It then builds a header and a filtered body, signs them through
 * GenerateSign and posts the request. Finally it logs the exchange to a dated file and maps the
 * gateway's codes onto the caller's status fields. OnlinePayCancel and GetOnlinePayResult only set
 * Func and order_sn and then call OnlinePay, and GenerateSign keeps the loaded RSA key in
 * privateKey1 for every later call on the same instance.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Jalmevik.Forest;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Text;
using g;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_hnnx : n_onlinepay
    {
         
        /// <summary>
        /// Merchant settings read by OnlinePay: empty MchtNo, appCode or SubMerchantId make it
        /// throw ServerWarningException before any request, and PfxFile with Password locates and
        /// opens the signing key.
        /// </summary>
        internal string appCode { get; set; }
        internal string branchId { get; set; }
        internal string PfxFile { get; set; }
        internal string AppSecret { get; set; }
        internal string Password { get; set; }
        internal string MchtNo { get; set; }
        internal string SubMerchantId { get; set; }
        internal string AreaInfo { get; set; }
        public string Subject { get; set; }

        /// <summary>
        /// Signing key cache: set by the first GenerateSign call and reused afterwards, so later
        /// calls ignore the file and password they are given.
        /// </summary>
        RSACryptoServiceProvider privateKey1 = null;
         

        public n_onlinepay_hnnx()
        {
            // Sets InterFaceType to this channel's label.
            InterFaceType = "河南农信"; 
        }

        /// <summary>
        /// Returns the response as an xdic carrying retcode ("OK", "WAIT" or "FAIL"), order_status,
        /// trade_status, SaleMoney, total_amount, Message and PayMent. It also writes back into js:
        /// subject, nonce_str, order_sn, cur_pay, Total and organ.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string fields = string.Empty;
            string result = string.Empty;
            string resultMsg = string.Empty;
            string errMessage = string.Empty;

            string postType = "POST";
            string payload = string.Empty;
            string order_sn = string.Empty;
            string orgCode = string.Empty;
            string actionUrl = string.Empty;
            string subject = string.Empty;
            double doSaleMoney = 0.0;
            string needCode = string.Empty;
            string souce = string.Empty;
            string Func = string.Empty;
            string PayMent = ForestJson.GetItem(js, "payment");
            xdic BodyJson = new xdic();
            xdic headJson = new xdic();
            string fileName = string.Empty;

            subject = this.Subject;

            // The subject falls back in order: the Subject property, then the WeiXin/subject
            // option, then a fixed default text.
            if (subject == null) subject = string.Empty;
            if (subject == string.Empty && Options != null) subject = Options.GetString("WeiXin", "subject");
            if (subject == string.Empty) subject = "微信支付付款";

            // Forward slashes in PfxFile become backslashes under the application path, and a
            // missing file falls back to PfxFile\hnnx.pfx. A null PfxFile throws
            // NullReferenceException here.
            string fullPfxFileName = NoName.ApplicationPath + "\\" + this.PfxFile.Replace("/", "\\");
            if (!File.Exists(fullPfxFileName)) fullPfxFileName = NoName.ApplicationPath + "\\PfxFile\\hnnx.pfx";

            ForestJson.SetItem(js, "subject", subject);
            // The dash-free GUID alone is 32 hex characters, so Substring(0, 32) keeps only the
            // GUID part and drops the appended ticks.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            string saleMoney = ForestJson.GetItem(js, "SaleMoney");
            // A missing or non-numeric SaleMoney is replaced by sum_pay. This value is written
            // back to js and into the result at the end, and it is not used for the charged
            // amount.
            if (saleMoney == string.Empty || !base_function.IsNumber(saleMoney)) saleMoney = ForestJson.GetItem(js, "sum_pay");
            order_sn = ForestJson.GetItem(js, "order_sn");
            if (order_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (order_sn == string.Empty)
            {
                order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = order_sn;
            }
            Func = ForestJson.GetItem(js, "Func");
            if (Func == string.Empty) Func = ForestJson.GetItem(js, "PayType");
            // cur_pay is filled from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total. Only cur_pay is used as the amount charged.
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
            // An order number under 10 characters is replaced by a 20-character one: with an
            // 18-digit tick count, 20 - 18 = 2 leading characters of the yyyyMMddHHmmssfff
            // timestamp are prefixed to the ticks.
            if (order_sn.Length < 10)
            {
                order_sn = DateTime.Now.Ticks.ToString();
                needCode = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn.Length);
                order_sn = needCode + order_sn;
                ForestJson.SetItem(js, "order_sn", order_sn);
            }
            // orgCode keeps the request's own organ value. It is later the deviceId fallback when
            // posid is null.
            orgCode = ForestJson.GetItem(js, "organ");
            if (orgCode == string.Empty)
            {
                ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ"));
            }
            if (orgCode == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            // The first two characters of the scanned code choose the PayMent label and, for three
            // of the prefixes, pay_type. Unmatched prefixes keep the payment value from the
            // request, and a code shorter than two characters throws ArgumentOutOfRangeException.
            string qrCodeNo = ForestJson.GetItem(js, "ScanPayNo");
            if (qrCodeNo != string.Empty)
            {
                switch (qrCodeNo.Substring(0, 2))
                {
                    case "28":
                        PayMent = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "13":
                        PayMent = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        PayMent = "翼支付";
                        break;
                    case "01":
                        PayMent = "数币";
                        break;
                    case "xx":
                        PayMent = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }

            // These checks run before Func is examined, so query and refund calls also need every
            // merchant setting and an existing certificate file.
            if (this.MchtNo == null || this.MchtNo == string.Empty) throw new ServerWarningException("未能获取mchtNo，不能完成支付！");
            if (this.appCode == null || this.appCode == string.Empty) throw new ServerWarningException("未能获取appCode，不能完成支付！");
            if (this.MchtNo == null || this.MchtNo == string.Empty) throw new ServerWarningException("未能获取MchtNo，不能完成支付！");
            if (this.SubMerchantId == null || this.SubMerchantId == string.Empty) throw new ServerWarningException("未能获取SubMerchantId，不能完成支付！");
            if (!File.Exists(fullPfxFileName)) throw new ServerWarningException("未能获取到证书文件,不能完成支付!");

            // The bank's cancel and refund-query calls are not known here, so those Funcs are refused.
            switch (Func)
            {
                // A charge needs a numeric cur_pay above zero. For example, "12.50" gives
                // doSaleMoney 12.5, which is sent as TransAmt and copied to Total.
                case "createandpay":
                    string tmp_pay = ForestJson.GetItem(js, "cur_pay");
                    if (tmp_pay == string.Empty || !base_function.IsNumber(tmp_pay)) throw new Exception("微支付不允许空刷！");
                    doSaleMoney = Double.Parse(tmp_pay);
                    if (doSaleMoney <= 0) throw new Exception("收银金额错误！");
                    tmp_pay = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(tmp_pay)) js["Total"] = tmp_pay;
                    // fields lists the body keys kept for this transaction code. Any other body
                    // key is dropped before signing.
                    fields = "MerNbr,MerSeqNbr,TransAmt,MerTransDateTime,QrCodeInfo,ChannelNbr,CurrencyCd,AreaInfo,SubMerchantId,OperatorId,OrderTitle,MerUrl";

                    actionUrl = "hnnx.trade.sandbox.upp.coretoall";

                    break;
                // query and refresh share one status-query transaction. The body keeps only
                // MerSeqNbr and MerNbr.
                case "query":
                case "refresh":
                    fields = "MerSeqNbr,MerNbr";
                    actionUrl = "hnnx.trade.sandbox.upp.qryQrOrderStatus";
                    break;
                case "return":
                    fields = "MerSeqNbr,OrderNbr,MerTransDateTime,OrigMerSeqNbr,OrigMerDate,OrigSubMerSeqNo,OrigSubMerDate,OrigTransAmt,SubMerchantId,SubMerSeqNo,SubMerDateTime,SubTransAmt,RefundReason,MerUrl";
                    actionUrl = "hnnx.trade.sandbox.upp.returntrans";
                    break;
                case "cancel":
                case "return_query":
                    throw new Exception("暂不支持的操作!");
            }

            try
            {
                // Sales lines are renamed in place to goodsNo/goodsName/goodsNum/goodsPrice.
                // goodsPrice is sum_sell / amount rounded to 2 places, e.g. 10 / 3 gives 3.33. Any
                // exception, such as a zero amount, is swallowed and leaves the remaining lines
                // unconverted.
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    object[] objs = js["salesitems"] as object[];
                    foreach (object obj in objs)
                    {
                        xdic item = obj as xdic;
                        item["goodsNo"] = item["code"];
                        // Quotes become "#", and "&" and "=" are stripped, so a name cannot break
                        // the key=value&... layout.
                        item["goodsName"] = item.GetString("name") == string.Empty ? "无名" : item.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                        item["goodsNum"] = item["amount"];
                        item["goodsPrice"] = Math.Round(item.GetDecimal("sum_sell") / item.GetDecimal("amount"), 2);
                        item.Remove("barcode");
                        item.Remove("name");
                        item.Remove("amount");
                        item.Remove("sum_sell");
                        item.Remove("code");
                    }
                }
            }
            catch { }

            headJson = new xdic();
            headJson["appCode"] = this.appCode;
            headJson["version"] = "1.0";
            // The sequence id is "03" + yyMMdd + HHmmss + ticks, which is 2 + 6 + 6 + 18 = 32
            // characters with an 18-digit tick count.
            headJson["sequenceId"] = "03" + System.DateTime.Now.ToString("yyMMdd") + System.DateTime.Now.ToString("HHmmss") + System.DateTime.Now.Ticks.ToString();
            headJson["timestamp"] = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
            headJson["charset"] = "UTF-8";
            headJson["algorithm"] = "SHA256withRSA";
            // ?? only replaces a null posid, so an empty posid is sent as an empty deviceId.
            headJson["deviceId"] = js["posid"] ?? orgCode;
            headJson["channelId"] = "45";
            headJson["transCode"] = actionUrl;
            headJson["branchId"] = this.branchId;
            Console.WriteLine(xjson.stringify(headJson));
            // The header keys are appended to fields so that the filter below keeps them when
            // building the signed string.
            fields = fields + "," + string.Join(",", headJson.Keys);

            // Every body key any transaction might use is set first. The filter below then removes
            // the ones this Func does not list, so the placeholder empties only survive where
            // fields names them.
            BodyJson["MerSeqNbr"] = string.Empty;
            BodyJson["OrderNbr"] = string.Empty;
            BodyJson["MerTransDateTime"] = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            BodyJson["OrigMerSeqNbr"] = string.Empty;
            BodyJson["OrigMerDate"] = string.Empty;
            BodyJson["OrigSubMerSeqNo"] = string.Empty;
            BodyJson["OrigSubMerDate"] = string.Empty;
            BodyJson["OrigTransAmt"] = string.Empty;
            BodyJson["SubMerchantId"] = string.Empty;
            BodyJson["SubMerSeqNo"] = string.Empty;
            BodyJson["SubMerDateTime"] = string.Empty;
            BodyJson["SubTransAmt"] = string.Empty;
            BodyJson["RefundReason"] = string.Empty;
            BodyJson["MerUrl"] = string.Empty;
            BodyJson["MerNbr"] = this.MchtNo;
            BodyJson["MerSeqNbr"] = order_sn;
            BodyJson["TransAmt"] = doSaleMoney;
            BodyJson["MerTransDateTime"] = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            BodyJson["QrCodeInfo"] = qrCodeNo;
            BodyJson["ChannelNbr"] = "03";
            BodyJson["CurrencyCd"] = "CNY";
            BodyJson["AreaInfo"] = this.AreaInfo;
            BodyJson["SubMerchantId"] = this.SubMerchantId;
            BodyJson["OperatorId"] = js["receid"] ?? string.Empty;
            BodyJson["OrderTitle"] = subject;
            BodyJson["MerUrl"] = "http";



            //仅保留需要的参数
            fields = "," + fields.ToLower() + ",";
            // The comparison is case-insensitive and comma-delimited on both sides, so "MerNbr"
            // matches only the whole entry ",mernbr," and not a longer key containing it. When
            // Func matched no case, fields holds only header keys and the body ends up empty.
            List<string> list_Keys = BodyJson.Keys.ToList();
            foreach (string tk_key in list_Keys)
            {
                if (fields.IndexOf("," + tk_key.ToLower() + ",") < 0) BodyJson.Remove(tk_key);
            }

            xdic items = new xdic();
            ForestJson.Add(items, headJson);
            ForestJson.Add(items, BodyJson);
            // transCode is left out of the signed string; it still travels in headJson.
            items.Remove("transCode");
            List<string> keyList1 = items.Keys.ToList();
            // The ordinal sort puts uppercase before lowercase, so body keys like "MerNbr" come
            // ahead of header keys like "appCode". The gateway's signature check depends on this
            // exact order.
            keyList1.Sort((s1, s2) => string.Compare(s1, s2, StringComparison.Ordinal));
            StringBuilder s5 = new StringBuilder();
            xdic node = new xdic();

            foreach (string key in keyList1)
            {
                object value = items[key];
                if (value == null) continue;
                if (fields.IndexOf("," + key.ToLower() + ",") < 0) continue;
                switch (key)
                {
                    case "goodsDetail":
                        s5.Append(key).Append('=').Append(n_httpobject.urlencode(xjson.to_string(node))).Append('&');
                        break;
                    default:
                        // Each value is URL-encoded and its percent escapes are uppercased, e.g.
                        // "%2f" becomes "%2F", so the signed text has one fixed form.
                        s5.Append(key).Append('=').Append(Regex.Replace(n_httpobject.urlencode(value.ToString()), "%[0-9a-f]{2}", (Match m) => m.Value.ToUpper())).Append('&');
                        break;
                }
            }
            // Drops the trailing "&" left by the last pair.
            s5.Length--;
            souce = s5.ToString();
            string sign = GenerateSign(souce, fullPfxFileName, Password);
            // The body posted is the URL-encoded JSON of the filtered body plus the URL-encoded
            // signature. The header dictionary goes to the web call as a separate argument.
            payload = "payload=" + n_httpobject.urlencode(xjson.to_string(BodyJson)) + "&signature=" + n_httpobject.urlencode(sign);
            fileName = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            if (!Directory.Exists(fileName)) Directory.CreateDirectory(fileName);
            xdic resultObj = null;
            try
            {
                try
                {
                    actionUrl = "https://open.hnnx.com:8019/SericeCenter"; //生产环境接口域名
                    // Each exchange gets its own log file under ResultFiles\<yyyy-MM-dd>\, named
                    // order_sn_ticks.txt.
                    fileName = fileName + order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    resultMsg = n_httpobject.GetWebMethodResult(actionUrl, postType, null, payload, headJson);
                }
                catch (Exception ex)
                {
                    resultMsg = ex.Message + "\r\n" + ex.StackTrace;
                    // Only a charge whose host name cannot be resolved is turned into a result
                    // object. Every other failure, and any failure on other Funcs, is rethrown
                    // after the log is written.
                    if ((Func == "createandpay") && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                    {
                        resultObj = new xdic();
                        resultObj["code"] = "DNS Error!";
                        resultObj["err_msg"] = ex.Message.Replace("'", "");
                    }
                    else
                    {
                        throw ex;
                    }
                }
            }
            finally
            {
                try
                {
                    // The log is written in finally, so the exchange is logged even when the
                    // request threw. A failed write is ignored so it cannot hide the payment
                    // outcome.
                    File.WriteAllText(fileName, actionUrl + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nheader:\r\n" + xjson.to_string(headJson) + "\r\n\r\nsignature:\r\n" + sign + "\r\n\r\npayload:\r\n" + xjson.to_string(BodyJson) + "\r\n\r\ndata:\r\n" + payload + "\r\n\r\nResult:\r\n" + resultMsg, Encoding.Default);
                }
                catch { }
            }
            if (resultObj == null)
            {
                ForestJson.SetItem(js, "SaleMoney", saleMoney);

                // A reply under 10 characters is treated as no answer. The original SaleMoney has
                // already been restored to js at this point.
                if (resultMsg == null || resultMsg.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                resultObj = xjson.to_object(resultMsg) as xdic;
            }

            // The outer code decides whether the call succeeded. Status "01" is set on the outer
            // object, and any code not listed, including the "DNS Error!" object built above, ends
            // in the default FAIL branch.
            result = resultObj.GetString("code");
            resultObj["Status"] = "01";
            switch (result)
            {
                // On success the outer object is replaced by the parsed inner payload, so fields
                // set on the outer object, such as Status, are lost.
                case "000000":
                    result = "OK";
                    resultMsg = resultObj.GetString("payload");
                    resultObj = xjson.to_object(resultMsg) as xdic;
                    break;
                case "DNSERROR":
                    result = "FAIL";
                    resultObj["code"] = "FAIL";
                    resultObj["order_status"] = "FAIL";
                    resultObj["order_status"] = "ORDER_FAIL";
                    resultObj["trade_status"] = "ORDER_FAIL";
                    resultObj["result_code"] = "ORDER_FAIL";
                    resultObj["result_message"] = "支付服务器无法访问!";
                    resultObj["subMsg"] = "支付服务器无法访问!";
                    break;
                // PAY1002 with the order-not-found message copies that message into result_message
                // and subMsg. Any other PAY1002 message only marks the order failed.
                case "PAY1002":
                    if (resultObj.GetString("message") == "订单不存在")
                    {
                        result = "FAIL";
                        resultObj["code"] = "FAIL";
                        resultObj["order_status"] = "FAIL";
                        resultObj["order_status"] = "ORDER_FAIL";
                        resultObj["trade_status"] = "ORDER_FAIL";
                        resultObj["result_code"] = "ORDER_FAIL";
                        resultObj["result_message"] = resultObj["message"];
                        resultObj["subMsg"] = resultObj["message"];
                    }
                    else
                    {
                        result = "FAIL";
                        resultObj["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        resultObj["trade_status"] = "ORDER_FAIL";
                    }
                    break;
                case "100":
                case "200":
                case "201":
                case "300":
                default:
                    result = "FAIL";
                    resultObj["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    resultObj["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // Inside a successful reply, TransStatus gives the order state: 0 is paid, 5 is
            // waiting for the buyer, 1, 2 and 9 are closed, and anything else or a missing value
            // is a failure. A null inner payload becomes an empty xdic and so falls into the
            // failure case.
            if (result == "OK")
            {
                if (resultObj == null) resultObj = new xdic();
                result = resultObj.GetString("TransStatus");
                switch (result)
                {
                    case "0":
                        result = "OK";
                        // Only this branch writes Status on the inner object, as "00".
                        resultObj["Status"] = "00";
                        resultObj["order_status"] = "SUCCESS";
                        resultObj["trade_status"] = "TRADE_SUCCESS";
                        resultObj["total_amount"] = saleMoney;
                        resultObj["SaleMoney"] = saleMoney;
                        break;
                    case "1":
                        result = "FAIL";
                        resultObj["code"] = "FAIL";
                        resultObj["order_status"] = "FAIL";
                        resultObj["order_status"] = "ORDER_FAIL";
                        resultObj["trade_status"] = "TRADE_CLOSED";
                        resultObj["result_message"] = "订单已撤销";
                        break;
                    case "2":
                        result = "FAIL";
                        resultObj["code"] = "FAIL";
                        resultObj["order_status"] = "FAIL";
                        resultObj["order_status"] = "ORDER_FAIL";
                        resultObj["trade_status"] = "TRADE_CLOSED";
                        resultObj["result_message"] = "订单已撤销";
                        break;
                    case "5":
                        result = "WAIT";
                        resultObj["order_status"] = "TRADE_SUCCESS";
                        resultObj["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "9":
                        result = "FAIL";
                        resultObj["code"] = "FAIL";
                        resultObj["order_status"] = "FAIL";
                        resultObj["order_status"] = "ORDER_FAIL";
                        resultObj["trade_status"] = "TRADE_CLOSED";
                        resultObj["result_message"] = "订单已撤销";
                        break;
                    case "3":
                    case "4":
                    default:
                        result = "FAIL";
                        resultObj["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        resultObj["trade_status"] = "ORDER_FAIL";
                        resultObj["sub_msg"] = resultObj["err_msg"];
                        break;
                }
            }
            // These keys are written last, so they override any earlier value. sub_msg is always
            // replaced by respMsg, empty when the reply has none.
            resultObj["retcode"] = result;
            resultObj["SaleMoney"] = saleMoney;
            resultObj["total_amount"] = saleMoney;

            errMessage = resultObj.GetString("respMsg");
            resultObj["Message"] = errMessage;
            resultObj["sub_msg"] = errMessage;
            resultObj["PayMent"] = PayMent;

            if (Func == "cancel")
            {
                if (result == "OK")
                {
                    resultObj["Status"] = "09";
                    resultObj["Message"] = "订单已取消!";
                }
            }
            return resultObj;
        }

        /// <summary>
        /// The first call decides the key source. Text longer than 100 characters is taken as PEM
        /// key text for DecodePemPrivateKey; anything shorter is opened as a PFX path with as_pwd.
        /// The PFX key is copied into a new RSACryptoServiceProvider through an export of its
        /// private parameters, which is why the certificate is loaded Exportable.
        /// </summary>
        public override string GenerateSign(string ls_data, string pfxFile, string as_pwd = "", string as_type = "")
        {
            if (privateKey1 == null)
            {
                if (pfxFile.Length > 100)
                {
                    privateKey1 = DecodePemPrivateKey(pfxFile);
                }
                else
                {
                    X509Certificate2 certificate = new X509Certificate2(pfxFile, as_pwd, X509KeyStorageFlags.Exportable);
                    RSACryptoServiceProvider nn = (RSACryptoServiceProvider)certificate.PrivateKey;
                    privateKey1 = new RSACryptoServiceProvider();
                    privateKey1.ImportParameters(nn.ExportParameters(true));
                }
            }

            
            byte[] data = System.Text.Encoding.UTF8.GetBytes(ls_data);

            // Signs the UTF-8 bytes of the sorted key=value string with SHA-256, and returns the
            // signature bytes as the string produced by xapi.hex.
            byte[] resultbyte = privateKey1.SignData(data, "SHA256");
            string resultdata = global::g.xapi.hex(resultbyte);
            return resultdata;
        }

        public override string ExecFunction(object ls_input)
        {
            // Delegates to the base class's DllExecuteOnlinePay.
            return this.DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// Sets Func to cancel and takes order_sn from billid. Inside OnlinePay that Func reaches
        /// the refusing case of the switch, so this call ends in an exception instead of returning
        /// a result.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));

            object resultObj = this.OnlinePay(js);

            return resultObj;
        }

        /// <summary>
        /// Turns a result lookup into a query on billid. A billid under 10 characters is replaced
        /// in OnlinePay by a newly generated order number before the query is sent.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            // return_query is kept as it is, and OnlinePay refuses it. Everything else becomes query.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));

            object resultObj = this.OnlinePay(js);

            return resultObj;
        }
        /// <summary>
        /// Formats a failure for the caller. For example, an exception with message "timeout" gives
        /// "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string rtnMsg = string.Empty;
            rtnMsg = "FAIL\n";
            rtnMsg += string.Format("Status:01,Message:{0}", ex.Message);
            return rtnMsg;
        }
    }
}
