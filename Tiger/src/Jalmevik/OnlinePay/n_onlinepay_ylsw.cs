/*
 * Sends scan-code payments to a payment gateway's poslink transaction API and maps each reply to
 * common result fields such as retcode, Status and trade_status. OnlinePay takes the caller's xdic
 * and fills in defaults for order number, amount, store and subject, writing them back into that
 * same dictionary. It picks an endpoint from Func or PayType, builds a JSON body, signs it with
 * GenerateSign and posts it. GetOnlinePayResult and OnlinePayCancel only rewrite Func, PayType and
 * order_sn and then call OnlinePay, so every operation shares its checks, logging and result
 * mapping. AppID and AppSecret are reloaded from sys_config on each OnlinePay call, while
 * MerchantCode and TerminalCode are used as they stand on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.IO;

using Jalmevik.Forest;
using g;
namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 银联商务接口
    /// </summary>
    public class n_onlinepay_ylsw : n_onlinepay
    {
        /// <summary>
        /// Set from the sys_config key "AppID" when sys_config is present. If it is null or empty,
        /// OnlinePay stops with a ServerWarningException before anything is sent; otherwise it
        /// appears as AppId in the Authorization header.
        /// </summary>
        internal string AppID { get; set; }
        /// <summary>
        /// Set from the sys_config key "SecretKey", not "AppSecret". GenerateSign uses it as the
        /// HMAC-SHA256 key, and an empty value makes OnlinePay stop before signing.
        /// </summary>
        internal string AppSecret { get; set; }
        //商户号
        internal string MerchantCode { get; set; }
        //终端号
        internal string TerminalCode { get; set; }
        //描述
        public string Subject { get; set; }

        /// <summary>
        /// 构造
        /// </summary>
        public n_onlinepay_ylsw( )
        {
            this.InterFaceType = "银联商务";
        }

        /// <summary>
        /// 发起在线支付交易
        /// </summary>
        /// <param name="js">传递的json支付参数，支持：微支付(扫码枪及扫码)。
        /// payment				string类型,支付方式名称:支付宝、微信、翼支付、数币、百度
        /// ScanPayNo			string类型,支付二维码、条码
        /// </param>
        /// <returns></returns>
        public override Object OnlinePay( xdic js )
        {
            string ls_input = string.Empty;
            string ls_body = string.Empty;
            string ls_return = string.Empty;
            string ls_method = "POST";

            string ls_subject = string.Empty;

            string ls_payMode = string.Empty;
            string ls_fn = string.Empty;
            string ls_file = string.Empty;
            string ls_functionCode = string.Empty;
            string ls_out_trade_no = string.Empty;
            string ls_errCode = string.Empty;
            string ls_message = string.Empty;

            string ls_cur_pay = string.Empty;
            string ls_pay_amount = string.Empty;
            string ls_organ = string.Empty;
            xdic ldic_transactionAmount = new xdic();
            // The starting payment name comes from "payment". A matching ScanPayNo prefix below
            // can replace it, and the final value is returned as PayMent.
            string ls_pay_mode = ForestJson.GetItem(js, "payment");

            xdic ldic_out = new xdic();
            bool lb_dns_error = false;
            // 获取交易日期
            xdic ldic_post_param = new xdic();
            // This 14-digit local time string is passed to GenerateSign as its last argument,
            // where it serves as both Timestamp and Nonce.
            string ls_trxDate = DateTime.Now.ToString("yyyyMMddHHmmss");
            string ls_apb_body = "";
            DateTime ldt_req = DateTime.Now;
            //简答标题
            ls_subject = Subject;
            // The subject falls back from the Subject property, to the WeiXin/subject option, to a
            // fixed text. Only ls_subject is written into js; merchantRemark further down reads
            // the Subject property itself.
            if(ls_subject == null)
                ls_subject = string.Empty;
            if (ls_subject == string.Empty && this.Options != null)
                ls_subject = this.Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty)
                ls_subject = "微信支付付款";

            // Credentials are refreshed from sys_config on every call, so changes to the
            // configuration take effect on the next payment without rebuilding this object.
            if(sys_config != null)
            {
                AppID = ForestJson.GetItem(sys_config, "AppID");
                AppSecret = ForestJson.GetItem(sys_config, "SecretKey");
            }
            ForestJson.SetItem(js, "subject", ls_subject);

            //随机字符串
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString( )).Substring(0, 32)); //随机字符串

            // ls_cur_pay holds the amount that is echoed back: SaleMoney if it is numeric,
            // otherwise sum_pay. It is returned as SaleMoney and total_amount. The amount actually
            // charged comes from cur_pay.
            ls_cur_pay = ForestJson.GetItem(js, "SaleMoney");
            if (ls_cur_pay == string.Empty || !base_function.IsNumber(ls_cur_pay))
                ls_cur_pay = ForestJson.GetItem(js, "sum_pay");

            //合作伙伴订单的编号
            ls_out_trade_no = ForestJson.GetItem(js, "order_sn");
            // The 20-character limit is checked before the billid fallback below, so it applies to
            // a given order_sn only.
            if( ls_out_trade_no.Length > 20 )
                throw new Exception( "订单号长度超长!" );

            // With no order_sn, billid is used instead and also written back to js, so the caller
            // sees the order number that was sent.
            if (ls_out_trade_no == string.Empty)
            {
                ls_out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_out_trade_no;
            }

            //本次请求的交易类型
            ls_functionCode = ForestJson.GetItem(js, "Func");
            // Func takes priority over PayType. GetOnlinePayResult and OnlinePayCancel set both
            // keys, so the choice still holds when a caller passes only one of them.
            if (ls_functionCode == string.Empty)
                ls_functionCode = ForestJson.GetItem(js, "PayType");

            // 处理金额字段
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                // Only when cur_pay is empty does it take the first non-empty value from
                // total_fee, SaleMoney, pay_total and Total, tried in that order.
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
            //订单少于10位，自动填充到20位。
            if (ls_out_trade_no.Length < 10)
            {
                //订单少于10位，长度处理模式：
                ls_out_trade_no = DateTime.Now.Ticks.ToString();
                // Short order numbers are replaced with a 20-character one. For example, an
                // 18-digit tick count takes the first 2 characters of the yyyyMMddHHmmssfff
                // timestamp as a prefix, giving 2 + 18 = 20 characters.
                ls_body = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, (20 - ls_out_trade_no.Length));
                ls_out_trade_no = ls_body + ls_out_trade_no;
                ForestJson.SetItem(js, "order_sn", ls_out_trade_no);
            }
            ls_organ = ForestJson.GetItem(js, "organ");
            // The store falls back from organ, to the Main/Organ option, to "0000". The result is
            // sent as storeId.
            if (ls_organ == string.Empty)
            {
                ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ"));
            }
            if (ForestJson.GetItem(js, "organ") == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");

            ls_payMode = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_payMode != string.Empty)
            {
                // The first two characters of the scanned code decide the payment name. Only three
                // of the prefixes also set pay_type, and a prefix not listed here keeps the name
                // taken from "payment".
                switch (ls_payMode.Substring(0, 2))
                {
                    case "28":
                        ls_pay_mode = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "13":
                        ls_pay_mode = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        ls_pay_mode = "翼支付";
                        break;
                    case "01":
                        ls_pay_mode = "数币";
                        break;
                    case "xx":
                        ls_pay_mode = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }
            // Both credentials are checked here, after the order fields are set up but before any
            // request is built or sent.
            if ((AppID == null || AppID == string.Empty))
                throw new ServerWarningException("未能获取AppID，不能完成支付！");

            if ((AppSecret == null || AppSecret == string.Empty))
                throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
         
            //　进行参数的组织以及调用接口进行处理业务逻辑
            switch (ls_functionCode)
            {
                // A charge needs a numeric cur_pay greater than zero. For example, "0" or "abc" is
                // rejected before the request. The valid amount is also copied into Total.
                case "createandpay"://扫描条码：返回方式就是自己在在门店上看到支付成功
                    //进行交易创建
                    ls_pay_amount = ForestJson.GetItem(js, "cur_pay");
                    if (ls_pay_amount == string.Empty || !base_function.IsNumber(ls_pay_amount))
                        throw new Exception("微支付不允许空刷！");
                    double ld_cur_pay = double.Parse(ls_pay_amount);
                    if (ld_cur_pay <= 0)
                        throw new Exception("收银金额错误！");
                    ls_pay_amount = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ls_pay_amount))
                        js["Total"] = ls_pay_amount;
                    ls_input = "merchantCode,terminalCode,transactionAmount,transactionCurrencyCode,merchantOrderId," +
                                        "merchantRemark,payMode,payCode,goods,srcReserved,storeId,limitCreditCard,operatorId,bizIdentifier";
                    ls_fn = "https://api-mop.chinaums.com/v2/poslink/transaction/pay";
                    break;
                // query and refresh both hit the query endpoint, and their result is mapped from
                // orderStatus further down.
                case "query"://扫描条码：支付真实的结果。
                case "refresh":
                    ls_input = "merchantCode,terminalCode,merchantOrderId,originalOrderId";
                    ls_fn = "https://api-mop.chinaums.com/v2/poslink/transaction/query";
                    break;
                // close and cancel both call the void-payment endpoint. A successful cancel is
                // reported with Status "09".
                case "close":
                case "cancel":
                    ls_input = "merchantCode,terminalCode,merchantOrderId,originalOrderId,limitCrossDevice";
                    ls_fn = "https://api-mop.chinaums.com/v2/poslink/transaction/voidpayment";
                    break;
                case "return":
                    ls_input = "merchantCode,terminalCode,merchantOrderId,originalOrderId,refundRequestId,transactionAmount,limitCrossDevice,srcReserved,goods,storeId,operatorId";
                    ls_fn = "https://api-mop.chinaums.com/v2/poslink/transaction/refund";
                    break;
                // return_query is refused here. GetOnlinePayResult keeps this Func unchanged, so
                // its callers get this exception.
                case "return_query":
                    throw new Exception("暂不支持的操作!");
                default:
                    break;
            }
            try
            {
                // Each sales item is renamed into the gateway's goods fields in place, and the
                // originals are removed. For example, code "A1", amount 3 and sum_sell 10 become
                // goodsId "A1", quantity 3 and price 3.33. Any exception stops the loop and is
                // ignored, so items after the failing one keep their old keys.
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    object[] ldc_deatail = ((object[])js["salesitems"]);
                    foreach (object l_obj in ldc_deatail)
                    {
                        xdic d_detail = l_obj as xdic;
                        d_detail["goodsId"] = d_detail["code"];
                        // An empty name becomes a fixed placeholder. Double quotes become '#', and
                        // '&' and '=' are removed.
                        d_detail["goodsName"] = (d_detail.GetString("name") == string.Empty ? "无名" : d_detail.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "") );
                        d_detail["quantity"] = d_detail["amount"];
                        // The unit price is the line total divided by the quantity, rounded to 2
                        // places. A zero amount throws here, and the catch below ignores it.
                        d_detail["price"] = Math.Round(d_detail.GetDecimal("sum_sell") / d_detail.GetDecimal("amount"), 2);

                        d_detail.Remove("barcode");
                        d_detail.Remove("name");
                        d_detail.Remove("amount");
                        d_detail.Remove("sum_sell");
                        d_detail.Remove("code");
                    }
                }
            }
            catch
            { }

            // ldic_configure is filled only when sys_config is set, so the two entries read from
            // it just below can be null.
            xdic ldic_configure = new xdic();
            if( sys_config != null )
            {
                ldic_configure["MerchantCode"] = MerchantCode;
                ldic_configure["TerminalCode"] = TerminalCode;
                ldic_configure["AppSecret"] = AppSecret;
                
            }
            // 生成所需要的参数
            ldic_transactionAmount["merchantCode"] = ldic_configure["MerchantCode"];
            ldic_transactionAmount["terminalCode"] = ldic_configure["TerminalCode"];

            //格式转换
            ldic_transactionAmount["transactionAmount"] = Math.Truncate( js.GetDecimal("cur_pay") * 100 );
            ldic_transactionAmount["transactionCurrencyCode"] = "156";
            ldic_transactionAmount["merchantOrderId"] = ls_out_trade_no;
            ldic_transactionAmount["merchantRemark"] = Subject;
            ldic_transactionAmount["payMode"] = "CODE_SCAN";
            ldic_transactionAmount["payCode"] = js["ScanPayNo"];
            ldic_transactionAmount["deviceType"] = "02";
            ldic_transactionAmount["systemTraceNum"] = "";
            ldic_transactionAmount["goods"] = js["salesitems"];
            ldic_transactionAmount["srcReserved"] = "";
            ldic_transactionAmount["storeId"] = js["organ"];
            ldic_transactionAmount["limitCreditCard"] = false;
            ldic_transactionAmount["operatorId"] = js["receid"];
            ldic_transactionAmount["bizIdentifier"] = "";

            ldic_transactionAmount["goodsTag"] = "";
            ldic_transactionAmount["installmentFlag"] = "";
            ldic_transactionAmount["installmentNumber"] = "";
            ldic_transactionAmount["transChnl"] = "";
            ldic_transactionAmount["thirdPartyInstalSubsFlag"] = "";
            ldic_transactionAmount["feeRatio"] = "";
            ldic_transactionAmount["costSubsidy"] = "";
            ldic_transactionAmount["subAppId"] = "";
            ldic_transactionAmount["serialNum"] = "";
            ldic_transactionAmount["encryptRandNum"] = "";
            ldic_transactionAmount["secretText"] = "";
            ldic_transactionAmount["appVersion"] = "";
            ldic_transactionAmount["longitude"] = "";
            ldic_transactionAmount["latitude"] = "";
            ldic_transactionAmount["networkLicense"] = "";
            ldic_transactionAmount["ip"] = "";
            ldic_transactionAmount["name"] = "";
            ldic_transactionAmount["mobile"] = "";
            ldic_transactionAmount["certType"] = "";
            ldic_transactionAmount["certNo"] = "";
            ldic_transactionAmount["fixBuyer"] = "";
            ldic_transactionAmount["targetChnl"] = "";
            ldic_transactionAmount["invocationMode"] = "";
            ldic_transactionAmount["orderDesc"] = "";
            ldic_transactionAmount["pwdEnc"] = "";
            ldic_transactionAmount["pwdTransKeyEnc"] = "";
            ldic_transactionAmount["creditFeeRatio"] = "";
            ldic_transactionAmount["acctAmt"] = "";
            ldic_transactionAmount["location"] = "";
            ldic_transactionAmount["discountCode"] = "";
            ldic_transactionAmount["promoParams"] = "";
            ldic_transactionAmount["presetPayTool"] = "";
            ldic_transactionAmount["transparentFields"] = "";
            ldic_transactionAmount["encryptData"] = "";
            ldic_transactionAmount["pnrInsIdCd"] = "";
            ldic_transactionAmount["pidInfo"] = "";

            // These assignments run after the ones above, so they decide what is serialized.
            // merchantCode and terminalCode come directly from the properties.
            ldic_transactionAmount["merchantCode"] = MerchantCode;
            ldic_transactionAmount["terminalCode"] = TerminalCode;
            ldic_transactionAmount["transactionAmount"] = Math.Truncate(js.GetDecimal("cur_pay")* 100);
            ldic_transactionAmount["transactionCurrencyCode"] = "156";
            ldic_transactionAmount["merchantOrderId"] = ls_out_trade_no;
            ldic_transactionAmount["merchantRemark"] = Subject;
            ldic_transactionAmount["payMode"] = "CODE_SCAN";
            ldic_transactionAmount["payCode"] = js["ScanPayNo"];
            ldic_transactionAmount["srcReserved"] = "";
            ldic_transactionAmount["goods"] = js["salesitems"];
            ldic_transactionAmount["storeId"] = js["organ"];
            ldic_transactionAmount["limitCreditCard"] = false;
            ldic_transactionAmount["operatorId"] = js["receid"];
            ldic_transactionAmount["deviceType"] = "02";
            // The signature is computed over exactly this string, and the same string is posted.
            // Changing the body after this line would make the two disagree.
            ls_body = global::g.xjson.to_string(ldic_transactionAmount);

            ls_apb_body = this.GenerateSign(ls_body, AppSecret, AppID, ls_trxDate);

            // The signed value goes into an Authorization request header.
            ldic_post_param = new xdic(new object[]{
                // 提交头部方式。
                "Authorization", ls_apb_body
            });

            try
            {
                try
                {
                    // Each request gets its own log file, named by order number and tick count,
                    // under ResultFiles in a folder for the current day.
                    ls_file = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                    if (!Directory.Exists(ls_file))
                        Directory.CreateDirectory(ls_file);
                    ls_file += ls_out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    ldt_req = DateTime.Now;

                    ls_return = n_httpobject.GetWebMethodResult(ls_fn, ls_method, null, ls_body, ldic_post_param, "application/json");

                }
                catch (Exception ls_ex)
                {
                    // The error text takes the place of the reply so that it reaches the log. Only
                    // a charge whose host name cannot be resolved becomes a FAIL result; every
                    // other exception is rethrown after logging.
                    ls_return = ls_ex.Message + "\r\n\r\n" + ls_ex.StackTrace;
                    //因解析不了情况下，必须走失败操作，否则会造成无限等待；
                    if (ls_functionCode == "createandpay" && (ls_ex.Message.StartsWith("未能解析此远程名称") || ls_ex.Message.StartsWith("The remote name could not be resolve")))
                    {
                        ldic_out = new xdic();
                        ldic_out["code"] = "DNS Error!";
                        ldic_out["err_msg"] = "订单创建失败:" + ls_ex.Message.Replace("'", "");
                        ldic_out["sub_msg"] = "订单创建失败:" + ls_ex.Message.Replace("'", "");
                        lb_dns_error = true;
                    }
                    else
                        throw ls_ex;
                }
            }
            finally
            {
                try
                {
                    // The log is written whether the request succeeded or threw. It holds the
                    // endpoint, the input, the body, the Authorization value, the reply and the
                    // timings. Failures while writing the log are ignored.
                    File.WriteAllText(ls_file, ls_fn + "\r\n\r\n" + global::g.xjson.to_string(js) + "\r\n\r\nStart:" + ldt_req.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nbody:\r\n" + ls_body + "\r\n\r\nAuthorization:\r\n" + ls_apb_body + "\r\n\r\nResult:\r\n" + ls_return + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch (Exception ls_ex) { }
            }
            // After a DNS failure the prepared ldic_out is kept. Otherwise SaleMoney is restored
            // to ls_cur_pay and the reply is parsed as JSON. A reply shorter than 10 characters is
            // treated as no reply.
            if (!lb_dns_error)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_cur_pay);
                if (ls_return == null || ls_return.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                ldic_out = global::g.xjson.to_object( ls_return ) as xdic; 
            }

            // "01" is the default Status. Only a success case changes it to "00" or, for a cancel,
            // to "09".
            ldic_out["Status"] = "01";

            //进行结果的处理
            ls_errCode = ldic_out.GetString( "errCode" ).ToUpper();
            if( ldic_transactionAmount.GetString( "queryFlag" ) == "Y" )
            {
                ls_errCode = "USERPAYING";//当成支付中处理
            }
            else if ((ls_functionCode == "query" || ls_functionCode == "refresh") && ls_errCode == "00")
            {
                // For query and refresh, errCode "00" only means the query call worked. The
                // payment state comes from orderStatus, or from queryResCode when orderStatus is
                // empty.
                ls_errCode = ldic_out.GetString("orderStatus") == string.Empty ? ldic_out.GetString("queryResCode") : ldic_out.GetString("orderStatus");
            }
            // Each code maps to retcode OK, WAIT or FAIL. For example, a DNS failure has no
            // errCode, reaches default, and its code "DNS Error!" becomes "FAIL".
            switch (ls_errCode)
            {
                case "00":
                case "0":
                case "TRADE_SUCCESS": //成功
                    ls_return = "OK";
                    ldic_out["code"] = "SUCCESS";
                    ldic_out["Status"] = "00";
                    ldic_out["order_status"] = "SUCCESS";
                    ldic_out["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "USERPAYING":
                case "WAIT_BUYER_PAY":
                case "UNKNOWN":
                // These codes mean the outcome is not yet known. They are reported as WAIT so the
                // caller keeps querying instead of treating the payment as failed.
                case "FF"://系统异常，要转成处理中，因为用户可能已经在交易过程中付款或者沉冤成功
                    // 交易行为中WAIT_BUYER_PAY=交易进行中，需要用户输入支付密码
                    ls_return = "WAIT";
                    ldic_out["result_message"] = "正在等待用户输入密码！";
                    ldic_out["rspMsg"] = "正在等待用户输入密码！";//WAIT_BUYER_PAY=交易进行中，需要用户输入支付密码
                    ldic_out["code"] = "WAIT_BUYER_PAY";
                    ldic_out["order_status"] = "TRADE_SUCCESS";
                    ldic_out["trade_status"] = "WAIT_BUYER_PAY";
                    break;

                case "05": //用户支付超时或者取消支付
                case "ER"://用户支付超时或者取消支付
                case "TRADE_CLOSED": //ORDER_FAIL = 交易关闭
                case "TRADE_REFUND": //ORDER_FAIL = 交易撤销
                case "NEW_ORDER":
                case "1":
                case "2":
                case "3":
                case "4":
                case "5":
                // Any code not listed above also ends as FAIL, as does an empty errCode.
                default:
                    ls_return = "FAIL";
                    ldic_out["code"] = "FAIL";
                    ldic_out["order_status"] = "FAIL";
                    ldic_out["order_status"] = ls_functionCode == "createandpay" ? "ORDER_FAIL" : "ORDER_FAIL";
                    ldic_out["trade_status"] = "ORDER_FAIL";
                    break;
            }

            ldic_out["retcode"] = ls_return;
            ldic_out["SaleMoney"] = ls_cur_pay;
            ldic_out["total_amount"] = ls_cur_pay;
            // Message and sub_msg both take the gateway's subMsg, which is empty when the reply
            // has none.
            ls_message = ldic_out.GetString("subMsg");
            ldic_out["Message"] = ls_message;
            ldic_out["sub_msg"] = ls_message;
            ldic_out["PayMent"] = ls_pay_mode;
            // A cancel that the gateway accepts gets Status "09" and a cancelled message in place
            // of the default.
            if (ls_functionCode == "cancel")
            {
                if (ls_return == "OK")
                {
                    ldic_out["Status"] = "09";
                    ldic_out["Message"] = "订单已取消!";
                }
            }
            return ldic_out;
        }

        /// <summary>
        /// Builds the OPEN-BODY-SIG Authorization value. ls_str is the body, as_apb_nonce is the
        /// HMAC key (the secret), as_type is the AppId, and as_keepword is used as both Timestamp
        /// and Nonce. The HMAC input is AppId + Timestamp + Nonce + the lowercase hex SHA-256 of
        /// the body. The result is Base64-encoded and placed into the header text together with
        /// those three values.
        /// </summary>
        public override String GenerateSign(String ls_str, String as_apb_nonce, String as_type = "", String as_keepword = "")
        {
            string ls_return = string.Empty;
            string as_nonce = as_keepword;
            string as_timestamp = as_keepword;
            string as_http_body = as_apb_nonce;
            string as_appid = as_type;
            System.Security.Cryptography.SHA256 sha256 = new System.Security.Cryptography.SHA256CryptoServiceProvider();
            // The 32-byte body hash becomes 64 lowercase hex characters. The body is hashed as
            // UTF-8, but the key and the message below use ASCII.
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(ls_str));
            StringBuilder resultSb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                resultSb.Append(hash[i].ToString("x2"));
            }

            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] keyByte = encoding.GetBytes(as_apb_nonce);
            byte[] messageBytes = encoding.GetBytes(as_type + as_timestamp + as_nonce + resultSb.ToString());
            using (System.Security.Cryptography.HMACSHA256 hmacsha256 = new System.Security.Cryptography.HMACSHA256(keyByte))
            {
                byte[] resultBytes = hmacsha256.ComputeHash(messageBytes);
                String signature = Convert.ToBase64String(resultBytes);
                Console.WriteLine("HMACSHA256:" + signature);
                // The header carries AppId, Timestamp, Nonce and Signature as quoted name/value
                // pairs after the OPEN-BODY-SIG scheme.
                ls_return = "OPEN-BODY-SIG AppId=\"" + as_type + "\", Timestamp=\"" + as_timestamp + "\", Nonce=\"" + as_nonce + "\", Signature=\"" + signature + "\"";
            }
            return ls_return;
        }

        /// <summary>
        /// 获取线上支付回调的状态
        /// </summary>
        /// <param name="js">支付参数</param>
        /// <returns></returns>
        public override Object GetOnlinePayResult(g.xdic js)
        {
            // Both PayType and Func are set, because OnlinePay reads Func first. order_sn is
            // replaced with billid so that the query targets the original bill.
            ForestJson.SetItem(js, "PayType", "query");
            // return_query is kept as Func, and OnlinePay refuses it.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object ls_obj = this.OnlinePay(js);
            return ls_obj;
        }
        /// <summary>
        /// 线上支付，取消收银
        /// </summary>
        /// <param name="js">支付参数</param>
        /// <returns></returns>
        public override Object OnlinePayCancel(g.xdic js)
        {
            // Reuses OnlinePay with the cancel code and billid as the order number. It returns
            // that call's result, with Status "09" on success.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object ls_obj = this.OnlinePay(js);
            return ls_obj;
        }

        /// <summary>
        /// 获取错误返回信息
        /// </summary>
        /// <param name="ex">捕获的异常</param>
        /// <returns>Fail</returns>
        public override string GetErrorReturnMessage(Exception ex)
        {
            // Builds a plain-text failure reply. For example, an exception "timeout" gives "FAIL",
            // a newline, then "Status:01,Message:timeout".
            string ls_return = string.Empty;
            ls_return = "FAIL" + "\n";
            ls_return += String.Format("Status:01,Message:{0}", ex.Message);
            return ls_return;
        }

        /// <summary>
        /// 执行外部DLL
        /// </summary>
        /// <param name="ls_input"> json.to_string </param>
        /// <returns></returns>
        public override string ExecFunction(Object ls_input)
        {
            // Only forwards the input to DllExecuteOnlinePay and returns its string.
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// POST提交数据
        /// </summary>
        public static string Post(string url, string pars, string authorization, Encoding encode)
        {
            // Standalone JSON POST helper. It encodes pars with the given encoding, sends the
            // authorization string as the Authorization header, and returns the reply body decoded
            // with the same encoding.
            string sResult = "";

            HttpWebRequest request = HttpWebRequest.Create(url) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = "application/json";

            request.Headers.Add("Authorization", authorization);
            Console.WriteLine("authorization:" + authorization);

            byte[] bytes = encode.GetBytes(pars);

            request.ContentLength = bytes.Length;

            HttpWebResponse response;
            Stream stream;
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
            }
            try
            {
                response = request.GetResponse() as HttpWebResponse;
                stream = response.GetResponseStream();
            }
            catch (WebException ex)
            {
                // On a WebException the error response is used, so an HTTP error status still
                // returns its body text instead of throwing.
                response = ex.Response as HttpWebResponse;
            }
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), encode))
            {
                sResult = sr.ReadToEnd();
                Console.WriteLine("result:" + sResult);
            }
            return sResult;
        }
    }
}
