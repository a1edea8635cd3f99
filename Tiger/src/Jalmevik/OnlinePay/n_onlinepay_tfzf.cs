/*
 * Sends scan-code payment, query, close/cancel and refund requests to one HTTP payment gateway,
 * and maps the gateway's answers onto the status fields the rest of the till expects. OnlinePay
 * does the work: it normalises the incoming xdic, picks the channel from the first two characters
 * of ScanPayNo and the endpoint path and allowed fields from Func, then builds, filters and signs
 * a request dictionary with GenerateSign. It posts that dictionary as JSON, logs the exchange to a
 * per-day file, and turns the reply code and TranStatus into retcode, code, order_status,
 * trade_status and Status. GetOnlinePayResult and OnlinePayCancel only set Func and order_sn
 * before calling OnlinePay. EncryptData and DecryptData share static reflection handles into an
 * external assembly that is loaded on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

using Jalmevik.Forest;
using Jalmevik.OnlinePay;
using g;

namespace Jalmevik.OnlinePay
{
	/// <summary>
	/// OnlinePay reads Subject, Options and url from the instance, while the static fields below
	/// are shared across all instances.
	/// </summary>
	public class n_onlinepay_tfzf:n_onlinepay
	{
		/// <summary>
		/// Holds the SMx.cqbank instance created by whichever of EncryptData or DecryptData loads
		/// the assembly; each loader overwrites it, and it is passed as the invoke target.
		/// </summary>
		private static object sobj;
		private static MethodInfo __make;
		private static MethodInfo __post;
		/// <summary>
		/// Cached reflection handles for public static methods; null means not yet loaded, so the
		/// first call pays for the assembly load and later calls reuse the handle.
		/// </summary>
		private static MethodInfo __Encrypt;
		private static MethodInfo __Decrypt;

		#region "属性"
		internal string appCode
		{
			set;
			get;
        }
        internal string branchId
        {
            set;
            get;
        }
        internal string PfxFile
        { 
			set;
			get;
		}
		internal string AppSecret
        { 
			set;
			get;
		}
        internal string Password { 
			set;
			get;
		}
		internal string MchtNo { 
			set;
			get;
		}
		internal string SubMerchantId
		{
			set;
			get;
		}
		internal string AreaInfo
        { 
			set;
			get;
		}
		/// <summary>
		/// First choice for the request subject and body; when null or empty, OnlinePay falls back
		/// to the WeiXin/subject option and then to a fixed default text.
		/// </summary>
		public string Subject { set; get; }
		#endregion

		/// <summary>
		/// RSA私钥
		/// </summary>
		private System.Security.Cryptography.RSACryptoServiceProvider privateKey1 = null;
		/// <summary>
		/// 服务地址
		/// </summary>
		private string url = "https://tfpay.etest.tf.cn";
		/// <summary>
		/// 构造函数
		/// </summary>
		public n_onlinepay_tfzf()
		{
			// Label for this gateway, stored in InterFaceType.
			InterFaceType = "天府支付";
		}
        #region "在线支付接口"
        /// <summary>
        /// 主调用程序
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_post_body = string.Empty;
            string ls_post_data = string.Empty;
            string ls_busdate;
            string ls_path = string.Empty;
            string method = "POST";
            string ls_subject;
            string ls_result = string.Empty;
            string ls_order_sn;
            string ls_sign;
            string ls_retcode = string.Empty;
            string ls_scan_pay_no;
            string ls_func = string.Empty;
            string lsServiceType;
            // lsPayMent starts as the caller's payment value and is replaced by the wallet name
            // derived from the scan code prefix, except for prefix 01, which keeps the caller's
            // value; it is echoed back as PayMent.
            string lsPayMent = ForestJson.GetItem(js, "payment");
            string ls_logfile = string.Empty;
            bool lb_dns_error = false;
            bool lb_retcode_deal = false;
            xdic ld = new xdic();
            xdic ld_item = null;
            xdic ld_ss = new xdic();
            string lsSaleMoney = string.Empty;
            // Subject is resolved in three steps and written back into js, which the finally block
            // later includes in the log file.
            ls_subject = (this.Subject == null ? string.Empty : this.Subject);
            if (ls_subject == string.Empty && this.Options != null) ls_subject = this.Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", ls_subject);
            // A dash-free GUID is 32 hex characters, so taking the first 32 characters of GUID
            // plus ticks keeps only the GUID part and the tick suffix is always cut off.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            lsSaleMoney = ForestJson.GetItem(js, "SaleMoney");
            // The amount echoed back as SaleMoney and total_amount comes from SaleMoney when it is
            // numeric, otherwise from sum_pay; the amount actually charged comes from cur_pay or
            // sum_pay further down.
            if (lsSaleMoney == string.Empty || !base_function.IsNumber(lsSaleMoney)) lsSaleMoney = ForestJson.GetItem(js, "sum_pay");
            ls_order_sn = ForestJson.GetItem(js, "order_sn");
            // Caller-supplied order numbers longer than 20 characters are rejected before any
            // network call.
            if (ls_order_sn.Length > 20)
            {
                throw new Exception("订单号长度超长!");
            }
            // An empty order_sn falls back to billid, and the value is written into js because
            // out_trade_no is later read from js["order_sn"].
            if (ls_order_sn == string.Empty)
            {
                ls_order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_order_sn;
            }
            // Func selects the operation, with PayType as the fallback; GetOnlinePayResult and
            // OnlinePayCancel set both.
            ls_func = ForestJson.GetItem(js, "Func");
            if (ls_func == string.Empty) ls_func = ForestJson.GetItem(js, "PayType");
            // cur_pay, the charged amount for createandpay, is filled from the first non-empty of
            // total_fee, SaleMoney, pay_total and Total; a cur_pay that is already present is
            // never overwritten.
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
            // Order numbers shorter than 10 characters are replaced by a timestamp prefix plus the
            // tick count, 20 characters in total. With an 18-digit tick count, 20 - 18 = 2
            // characters of the yyyyMMddHHmmssfff text are kept. ls_retcode is only scratch here
            // and is reassigned from the reply code later.
            if (ls_order_sn.Length < 10)
            {
                ls_retcode = DateTime.Now.Ticks.ToString();
                string lsBillid = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_retcode.Length);
                ls_order_sn = lsBillid + ls_retcode;
                ForestJson.SetItem(js, "order_sn", ls_order_sn);
            }
            lsServiceType = ForestJson.GetItem(js, "organ");
            // lsServiceType still holds the original empty value, so when organ was missing the
            // line after this block also runs and organ ends up as 0000 rather than the Main/Organ
            // option.
            if (lsServiceType == string.Empty)
            {
                ForestJson.SetItem(js, "organ", this.Options.GetString("Main", "Organ"));
            }
            //服务器网点业务类型
            if (lsServiceType == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            // The first two characters of ScanPayNo choose trans_channel for every Func, not only
            // payments. Queries and refunds therefore also need a ScanPayNo with a known prefix: a
            // value shorter than two characters makes Substring throw, and an unknown prefix
            // throws the unsupported-code error.
            ls_scan_pay_no = ForestJson.GetItem(js, "ScanPayNo");
            //判断支付方式
            switch (ls_scan_pay_no.Substring(0, 2))
            {
                case "28":
                    lsPayMent = "支付宝";
                    ld["trans_channel"] = "alipay_qr_a";
                    break;
                case "10":
                case "11":
                case "12":
                case "13":
                case "14":
                case "15":
                    lsPayMent = "微信";
                    ld["trans_channel"] = "wx_qr_a";
                    break;
                case "62":
                    lsPayMent = "银联云闪付";
                    ld["trans_channel"] = "unionpay_qr_a";
                    break;
                // Prefix 01 sets only the channel and leaves lsPayMent as the caller's payment
                // value.
                case "01":
                    ld["trans_channel"] = "dcep_qr_a";
                    break;
                default:
                    throw new Exception("不被支持的付款码!");
            }
            xdic rs = new xdic();
            // Each Func fixes the endpoint path, the service name and the comma-separated
            // whitelist of fields that survive the filter below. A Func not listed here leaves
            // both path and whitelist empty, so the filter removes every business field.
            switch (ls_func)
            {
                case "createandpay":
                    // Payment requires a positive numeric cur_pay; an empty, non-numeric, zero or
                    // negative amount throws before the request is built.
                    string lscur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (lscur_pay == string.Empty || !base_function.IsNumber(lscur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    double lscurpay = double.Parse(lscur_pay);
                    if (lscurpay <=0) throw new Exception("收银金额错误！");
                    lscur_pay = ForestJson.GetItem(js, "cur_pay");
                    // After validation, Total in js is overwritten with the cur_pay value.
                    if (base_function.IsNumber(lscur_pay)) js["Total"] = lscur_pay;
                    ls_post_body = ",service,partner,subpartner,out_trade_no,subject,body,total_fee,fee_type,spbill_create_ip,time_start,time_expire,transport_fee,product_fee,attach,notify_url,return_url,trade_mode,batch_num,trade_details,mobile,trans_channel,remark,device_info,outmemberno,memberno,channel_details,store_id,";
                    ls_path = "/tianfupay/pay/frontPayV3";
                    ld["service"] = "pay_service";
                    break;
                case "query":
                case "refresh":
                case "return_query":
                    // query, refresh and return_query share one endpoint and one whitelist; they
                    // differ only in how the reply is interpreted further down.
                    ls_post_body = "service,partner,subpartner,out_trade_no,transaction_id,";
                    ls_path = "/tianfupay/query/queryOrder";
                    ld["service"] = "query_order_service";
                    break;
                case "close":
                case "cancel":
                    ls_post_body = "service,partner,subpartner,out_trade_no,transaction_id,";
                    ls_path = "/tianfupay/trans/closeOrder";
                    ld["service"] = "close_order";
                    break;
                case "return":
                    ls_post_body = "service,partner,subpartner,out_trade_no,transaction_id,out_refund_no,total_fee,refund_fee,refund_reason,store_id,operator_id,refund_notify_url,param_ext,partner_refund_fee,";
                    ls_path = "/tianfupay/pay/frontRefund";
                    ld["service"] = "refund_service";
                    break;
            }
            try
            {
                // Converts each sale line in place to goods fields: goodsPrice is sum_sell divided
                // by amount, rounded to two places, so 10.00 over 3 gives 3.33. In names, quotes
                // become # and ampersands and equals signs are removed. Any exception, such as a
                // non-xdic item or an amount of zero, is swallowed and leaves the remaining items
                // unconverted.
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    object[] ls_array_list = js["salesitems"] as object[];
                    foreach (object item in ls_array_list)
                    {
                        xdic ldi = item as xdic;
                        ldi["goodsNo"] = ldi["barcode"];
                        ldi["goodsName"] = (ldi.GetString("name") == string.Empty ? "无名" : ldi.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", ""));
                        ldi["goodsNum"] = ldi["amount"];
                        ldi["goodsPrice"] = Math.Round(ldi.GetDecimal("sum_sell") / ldi.GetDecimal("amount"), 2);
                        ldi.Remove("barcode");
                        ldi.Remove("name");
                        ldi.Remove("amount");
                        ldi.Remove("sum_sell");
                        ldi.Remove("code");
                    }
                }
            }
            catch { }
            //公共参数
            ld_ss["partner"] = "";
            // Values in ld_ss feed ld below and supply the signing key; any that are empty are
            // later removed from ld by the filter.
            ld_ss["subpartner"] = "";
            ld_ss["device_info"] = "";
            // rs carries the protocol header fields (version, charset, sign type and a sign
            // placeholder), which are merged into ld after filtering.
            rs["service_version"] = "1.0";
            rs["input_charset"] = "UTF-8";
            rs["sign_type"] = "MD5";
            rs["sign"] = "";
            // The ?? operator keeps an already chosen service or trans_channel and turns a missing
            // one into an empty string, which the filter then removes.
            ld["service"] = ld["service"] ?? "";
            ld["partner"] = ld_ss["partner"];
            ld["subpartner"] = ld_ss["subpartner"];
            ld["out_trade_no"] = js["order_sn"];
            // transaction_id is sent only for refunds, where the ScanPayNo value is used as the
            // transaction reference.
            ld["transaction_id"] = (ls_func == "return" ? js["ScanPayNo"] : "");
            ld["out_refund_no"] = "";
            // createandpay sends cur_pay and every other Func sends sum_pay as total_fee. Because
            // this is a decimal, even zero serialises as non-empty text and is not filtered out.
            ld["total_fee"] = js.GetDecimal(ls_func == "createandpay" ? "cur_pay" : "sum_pay");
            ld["refund_fee"] = "";
            ld["refund_reason"] = "";
            ld["store_id"] = ld_ss["store_id"];
            ld["operator_id"] = "";
            ld["refund_notify_url"] = "";
            ld["param_ext"] = "";
            ld["partner_refund_fee"] = "";
            ld["subject"] = ls_subject;
            ld["body"] = ls_subject;
            ld["fee_type"] = "1";
            ld["spbill_create_ip"] = "255.255.255.0";
            // The order window runs two minutes from the local clock, formatted yyyy-MM-dd
            // HH:mm:ss.
            ld["time_start"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            ld["time_expire"] = DateTime.Now.AddMinutes(2).ToString("yyyy-MM-dd HH:mm:ss");
            ld["transport_fee"] = "";
            ld["product_fee"] = "";
            ld["attach"] = "";
            ld["notify_url"] = "";
            ld["return_url"] = "";
            ld["trade_mode"] = "0002";
            ld["batch_num"] = "";
            ld["trade_details"] = "";
            ld["mobile"] = "";
            ld["trans_channel"] = ld["trans_channel"] ?? "";
            ld["remark"] = "";
            ld["device_info"] = ld_ss["device_info"];
            ld["outmemberno"] = "";
            ld["memberno"] = "";
            ld["channel_details"] = "";
            //排除掉不参与计算的因子
            ls_post_body = "," + ls_post_body.ToLower() + ",";
            // The keys are copied to a list first so that ld can be changed inside the loop.
            List<string> keys = ld.Keys.ToList();
            foreach (string key in keys)
            {
                // A key is dropped when its value is null or empty text, or when it is absent from
                // the Func whitelist; for query, only service, partner, subpartner, out_trade_no
                // and transaction_id can remain.
                if (ld[key] == null || ld[key].ToString() == string.Empty)
                {
                    ld.Remove(key);
                }
                else if (ls_post_body.IndexOf("," + key.ToLower() + ",") < 0)
                {
                    ld.Remove(key);
                }
                else
                {
                }
            }
            // This runs after the filter, so the header fields from rs are not checked against the
            // whitelist.
            rs.copyTo(ld);
            // ld_post holds empty-valued fields that are handed to the HTTP helper together with
            // the JSON body.
            xdic ld_post = new xdic();
            ld_post["client"] = "";
            ld_post["serialno"] = "";
            ld_post["senddtt"] = "";
            ld_post["partnerno"] = "";
            ld_post["subpartner"] = "";
            
            ls_result = string.Empty;
            try
            {
                // The signature is computed over ld after filtering and header merging, then
                // stored in ld["sign"]; GenerateSign skips the sign key, so the empty placeholder
                // does not affect it.
                ls_sign = this.GenerateSign(ld, ld_ss.GetString("SecretKey"));
                ld["sign"] = ls_sign;

                // Each request is logged to ResultFiles\<day>\<order>_<ticks>.txt under the
                // application path, and the day folder is created when it is missing.
                ls_logfile = NoName.ApplicationPath + "\\ResultFiles\\";
                ls_logfile = ls_logfile + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(ls_logfile)) System.IO.Directory.CreateDirectory(ls_logfile);
                ls_logfile = ls_logfile + ls_order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                // The request is sent as JSON to url plus the Func path, and the reply is parsed
                // into ld_item.
                ls_post_data = xjson.to_string(ld);
                ls_result = n_httpobject.GetWebMethodResult(url + ls_path, method, null, ls_post_data, ld_post, "application/json");
                ld_item = xjson.to_object(ls_result) as xdic;
            }
            catch (Exception ex)
            {
                ls_result = ex.Message + "\r\n" + ex.StackTrace;
                // Only for createandpay, an exception whose message begins with the
                // name-resolution failure text (localised or English) becomes a synthetic reply,
                // so a failure result can still be returned. Any other exception is rethrown after
                // the finally block logs it. The synthetic code matches none of the cases below
                // and ends in the default FAIL branch.
                if (ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    ld_item = new xdic();
                    ld_item["code"] = "DNS Error!";
                    ld_item["err_msg"] = ex.Message.Replace("'", "");
                    lb_dns_error = true;
                }
                else
                    throw ex;
            }
            finally
            {
                // The log write runs whether or not the request failed and ignores its own errors,
                // including the case where signing failed before ls_logfile was set.
                try
                {
                    System.IO.File.WriteAllText(ls_logfile, ls_path + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nheader:\r\n" + xjson.to_string(rs) + "\r\n\r\ndata:\r\n" + xjson.to_string(ld) + "\r\n\r\npost:\r\n" + ls_post_data + "\r\n\r\nResult:\r\n" + ls_result + "\r\n\r\npayload:\r\n" + xjson.to_string(ld_item) + "\r\n\r\n", Encoding.Default);
                }
                catch
                {

                }
            }

            // After a real reply, SaleMoney in js is set to the resolved amount. A reply shorter
            // than 10 characters raises ServerWarningException with a prompt to fetch the result
            // again.
            if (!lb_dns_error)
            {
                ForestJson.SetItem(js, "SaleMoney", lsSaleMoney);
                if ((ls_result ?? string.Empty).Length<10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }
            string ls_errmsg;
            ls_retcode = ld_item.GetString("code");
            // Status 01 is the failure default on the envelope. When the call succeeds, ld_item is
            // replaced by its payload, which then carries only the Status values set by the cases
            // below.
            ld_item["Status"] = "01";//默认错误状态
            switch (ls_retcode)
            {
                // 000000 is the success envelope, and only then is the payload inspected for the
                // transaction state.
                case "000000":
                    ls_retcode = "OK";
                    ld_item = ld_item["payload"] as xdic;
                    lb_retcode_deal = true;
                    break;
                case "DNSERROR":
                    ls_retcode = "FAIL";
                    ld_item["code"] = "FAIL";
                    ld_item["order_status"] = "FAIL";
                    ld_item["order_status"] = "ORDER_FAIL";
                    ld_item["trade_status"] = "ORDER_FAIL";
                    ld_item["result_code"] = "ORDER_FAIL";
                    ld_item["result_message"] = "支付服务器无法访问!";
                    ld_item["subMsg"] = "支付服务器无法访问!";
                    break;
                // Any other envelope code is a failure: for createandpay the order is marked
                // ORDER_FAIL, otherwise FAIL.
                default:
                    ls_retcode = "FAIL";
                    ld_item["order_status"] = (ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL");
                    ld_item["trade_status"] = "ORDER_FAIL";
                    break;
            }
            if (lb_retcode_deal)
            {
                // A missing payload becomes an empty dictionary, which has no state and so ends in
                // the WAIT branch below.
                ld_item = ld_item ?? new xdic();
                // Payload rules, in order: NeedQuery Y means the buyer is still paying; a
                // createandpay with PayResult 0 and ResultCode 0 is paid; close, cancel and
                // return_query with ResultCode 0 and no TranStatus count as success; otherwise
                // TranStatus is used as given.
                if (ld_item.GetString("NeedQuery") == "Y")
                {
                    ls_retcode = "USERPAYING";
                }
                else if (ls_func == "createandpay" && ld_item.GetString("PayResult") == "0" && ld_item.GetString("ResultCode") == "0")
                {
                    ls_retcode = "SUCCESS";
                }
                else if (ld_item.GetString("TranStatus") == string.Empty && ld_item.GetString("ResultCode") == "0" && (",close,cancel,return_query,").IndexOf("," + ls_func + ",") >= 0)
                {
                    ls_retcode = "SUCCESS";  //撤销时为空
                }
                else ls_retcode = ld_item.GetString("TranStatus");
                // An empty state with an ErrMsg starting with the order-not-found text becomes
                // NOTFOUND, which maps to ORDER_FAIL rather than WAIT.
                if (ls_retcode == string.Empty && ld_item.GetString("ErrMsg").StartsWith("订单不存在")) ls_retcode = "NOTFOUND";
                switch (ls_retcode)
                {
                    // REVOKED_ERROR counts as paid when the caller already holds a pay_time longer
                    // than 6 characters; otherwise it is handled like an open payment.
                    case "REVOKED_ERROR":
                        if (js.GetString("pay_time").Length > 6)
                        {
                            ls_retcode = "OK";
                            ld_item["code"] = "SUCCESS";
                            ld_item["Status"] = "00";
                            ld_item["order_status"] = "SUCCESS";
                            ld_item["trade_status"] = "TRADE_SUCCESS";
                        }
                        else
                        {
                            ls_retcode = "WAIT";
                            // For queries, an open payment three minutes or more past busdate is
                            // closed. With busdate 10:00:00, a query at 10:03:00 gets FAIL and
                            // TRADE_CLOSED, while one at 10:02:59 stays WAIT. The break leaves the
                            // switch and skips the WAIT_BUYER_PAY fields.
                            if (ls_func == "query")
                            {
                                ls_busdate = ForestJson.GetItem(js, "busdate");
                                if (base_function.IsDateTime(ls_busdate))
                                {
                                    if (DateTime.Now >= DateTime.Parse(ls_busdate).AddMinutes(3))
                                    {
                                        ls_retcode = "FAIL";
                                        ld_item["code"] = "FAIL";
                                        ld_item["order_status"] = "FAIL";
                                        ld_item["trade_status"] = "TRADE_CLOSED";
                                        break;
                                    }
                                }
                            }
                            ld_item["code"] = "WAIT_BUYER_PAY";
                            ld_item["order_status"] = "TRADE_SUCCESS";
                            ld_item["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;
                    // Empty and USERPAYING states wait for the buyer, with the same three-minute
                    // cutoff for queries.
                    case "":
                    case "USERPAYING":
                        ls_retcode = "WAIT";
                        if (ls_func == "query")
                        {
                            ls_busdate = ForestJson.GetItem(js, "busdate");
                            if (base_function.IsDateTime(ls_busdate))
                            {
                                if (DateTime.Now >= DateTime.Parse(ls_busdate).AddMinutes(3))
                                {
                                    ls_retcode = "FAIL";
                                    ld_item["code"] = "FAIL";
                                    ld_item["order_status"] = "FAIL";
                                    ld_item["trade_status"] = "TRADE_CLOSED";
                                    break;
                                }
                            }
                        }
                        ld_item["code"] = "WAIT_BUYER_PAY";
                        ld_item["order_status"] = "TRADE_SUCCESS";
                        ld_item["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    // Paid and refunded states both become OK with Status 00, and the resolved
                    // amount is written back.
                    case "SUCCESS":
                    case "REFUND_SUCCESS":
                    case "REFUND":
                        ls_retcode = "OK";
                        ld_item["code"] = "SUCCESS";
                        ld_item["Status"] = "00";
                        ld_item["order_status"] = "SUCCESS";
                        ld_item["trade_status"] = "TRADE_SUCCESS";
                        ld_item["total_amount"] = lsSaleMoney ;
                        ld_item["SaleMoney"] = lsSaleMoney;
                        break;
                    // Closed or revoked orders fail with TRADE_CLOSED.
                    case "CLOSED":
                    case "REVOKED":
                        ls_retcode = "FAIL";
                        ld_item["code"] = "FAIL";
                        ld_item["order_status"] = "FAIL";
                        ld_item["order_status"] = "ORDER_FAIL";
                        ld_item["trade_status"] = "TRADE_CLOSED";
                        break;
                    // These states mean the order did not go through, and they map to ORDER_FAIL
                    // across code, order_status and trade_status.
                    case "NOTFOUND":
                    case "REFUND_FAIL":
                    case "NOTPAY":
                    case "PAYERROR":
                    case "REVERSE":
                        ls_retcode = "ORDER_FAIL";
                        ld_item["code"] = "ORDER_FAIL";
                        ld_item["order_status"] = "ORDER_FAIL";
                        ld_item["trade_status"] = "ORDER_FAIL";
                        break;
                    default:
                        ls_retcode = "FAIL";
                        ld_item["code"] = "FAIL";
                        ld_item["order_status"] = "FAIL";
                        ld_item["order_status"] = (ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL");
                        ld_item["trade_status"] = "ORDER_FAIL";
                        break;
                }
            }
            // These fields are set on every path: the amounts are overwritten with lsSaleMoney,
            // and Message and sub_msg copy ErrMsg.
            ld_item["retcode"] = ls_retcode;
            ld_item["SaleMoney"] = lsSaleMoney;
            ld_item["total_amount"] = lsSaleMoney;
            ls_errmsg = ld_item.GetString("ErrMsg");
            ld_item["Message"] = ls_errmsg;
            ld_item["sub_msg"] = ls_errmsg;
            ld_item["PayMent"] = lsPayMent;
            // A successful cancel is reported with Status 09 and a cancelled-order message,
            // replacing the 00 set by the success case.
            if (ls_func == "cancel")
            {
                if (ls_retcode == "OK")
                {
                    ld_item["Status"] = "09";
                    ld_item["Message"] = "订单已取消!";
                }
            }
            return ld_item;
        }
        #endregion
        #region "GenerateSign"
        public override string GenerateSign(xdic p,string as_apb_nonce)
        {
            // Builds key=value pairs in ordinal key order, skipping sign and null or empty-string
            // values, and joins them with &. It then appends as_apb_nonce with no separator and
            // hashes the result with md5, so {b:"2", a:"1"} with key K hashes "a=1&b=2K". Nested
            // xdic or List<xdic> values are written as JSON text.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();//存储参数String类型  
            // Ordinal comparison sorts by character code, so uppercase keys come before lowercase
            // ones, for example "Z" before "a".
            var dictSort = p.OrderBy(entry => entry.Key, StringComparer.Ordinal);//对key进行排序  
            foreach (var row in dictSort)
            {
                if (row.Key == "sign") continue;
                // The as string test means non-string values such as decimals are never treated as
                // empty here.
                if (row.Value == null || row.Value as string == string.Empty) continue;
                sb.Append(row.Key).Append('=');
                if (row.Value is xdic || row.Value is List<xdic>)
                    sb.Append(global::g.xjson.stringify(row.Value));
                else
                    sb.Append(row.Value.ToString());
                sb.Append("&");//每个字段之间用"&"连接起来  
            }
            // Drops the trailing &; if every entry was skipped, the builder is empty and
            // decreasing Length throws ArgumentOutOfRangeException.
            sb.Length--;
            sb.Append(as_apb_nonce);
            string signTemp = global::g.xapi.md5(sb.ToString());
            return signTemp;
        }
        #endregion
        #region "加密数据"
        public string EncryptData(xdic request, xdic cfg)
        {
            string ls_ext_file = string.Empty;
            ls_ext_file = NoName.ApplicationPath + "\\SMx.dll";
            // The assembly must be in the application folder. The first call loads it, creates an
            // SMx.cqbank instance and caches the public static Encrypt method; later calls only
            // invoke it with request and cfg, and a non-string result comes back as null.
            if (!System.IO.File.Exists(ls_ext_file)) throw new Exception("系统运行库文件不存在!");
            if (__Encrypt == null)
            {
                System.Reflection.Assembly newsem = System.Reflection.Assembly.LoadFile(ls_ext_file);
                Type newt = newsem.GetType("SMx.cqbank");
                sobj = Activator.CreateInstance(newt);
                // Because the method is looked up as static, reflection ignores the sobj target
                // passed to Invoke.
                __Encrypt = newt.GetMethod("Encrypt", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
            }
            if (__Encrypt == null) throw new Exception("系统运行库加载失败!");
            return __Encrypt.Invoke(sobj, new object[] { request, cfg }) as string;
        }
        #endregion
        #region "解密数据"
        public string DecryptData(xdic request, xdic cfg)
        {
            string ls_ext_file = string.Empty;
            ls_ext_file = NoName.ApplicationPath + "\\SMx.dll";
            if (!System.IO.File.Exists(ls_ext_file)) throw new Exception("系统运行库文件不存在!");
           
            // This mirrors EncryptData with Decrypt: it loads and instantiates on its own first
            // call even when EncryptData already did, replacing the shared sobj.
            if (__Decrypt == null)
            {
                System.Reflection.Assembly newsem = System.Reflection.Assembly.LoadFile(ls_ext_file);
                Type newt = newsem.GetType("SMx.cqbank");
                sobj = Activator.CreateInstance(newt);
                __Decrypt = newt.GetMethod("Decrypt", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
            }
            if (__Decrypt == null) throw new Exception("系统运行库加载失败!");
            return __Decrypt.Invoke(sobj, new object[] { request, cfg }) as string;
        }
        #endregion
        #region "补充代码"
        //补充代码
        #region "获取在线支付结果"
        /// <summary>
        /// 主调用程序
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            // Forces a query: Func becomes query unless the caller asked for return_query, and
            // order_sn is taken from billid, so OnlinePay looks the order up by billid.
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] =( js.GetString("Func") == "return_query" ? "return_query" : "query");
            //交易流水号赋值
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return this.OnlinePay(js);
        }
        #endregion
        #region "取消订单"
        /// <summary>
        /// 主调用程序
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            // Sets both PayType and Func to cancel and the order number to billid; OnlinePay then
            // sends close_order and, on success, reports Status 09.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return this.OnlinePay(js);
        }
        #endregion
        #region "错误代码修正"
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_str = string.Empty;
            // Produces FAIL, a newline, then Status:01,Message: followed by the exception message,
            // for example "FAIL\nStatus:01,Message:timeout".
            ls_str = "FAIL" + "\n";
            ls_str = ls_str + string.Format("Status:01,Message:{0}", ex.Message);
            return ls_str;
        }
        #endregion
        #region "直连webservice模块"
        public override string ExecFunction(object ls_input)
        {
            // Passes the input unchanged to DllExecuteOnlinePay and returns its string.
            return this.DllExecuteOnlinePay(ls_input);
        }
        #endregion
        #endregion
    }
}
