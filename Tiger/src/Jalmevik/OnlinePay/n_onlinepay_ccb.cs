/*
 * Runs scan-to-pay transactions against a remote payment gateway. OnlinePay builds a sorted
 * parameter set from the input dictionary and the merchant credentials, signs it, posts it as a
 * form body, writes a trace file, and maps the reply's RESULT code onto status fields in the
 * dictionary it returns. GetOnlinePayResult and OnlinePayCancel only set the function and order
 * number on the input, then reuse OnlinePay. Credentials come from the instance properties, or
 * from sys_config when that is set. Each numbered subclass copies its own static __config into
 * sys_config when it is constructed, so that static must be assigned before an instance is
 * created.
 */
namespace Jalmevik.OnlinePay
{
    using Gob;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Web;
    using Jalmevik.Forest;
    using xdic = global::g.xdic;
    using xjson = global::g.xjson;
    using xapi = global::g.xapi;
    
    /// <summary>
    /// Merchant, branch, POS and terminal identifiers are read from these properties only when
    /// sys_config is null. TERMNO1 and TERMNO2 are always taken from the properties.
    /// </summary>
    public class n_onlinepay_ccb :n_onlinepay   
    {
        #region 属性

        string _Subject;
        public string Subject
        {
            get { return _Subject; }
            set { _Subject = value; }
        }

        string _MERCHANTID;
        public string MERCHANTID
        {
            get { return _MERCHANTID; }
            set { _MERCHANTID = value; }
        }
        string _BRANCHID;
        public string BRANCHID
        {
            get { return _BRANCHID; }
            set { _BRANCHID = value; }
        }
        string _POSID;
        public string POSID
        {
            get { return _POSID; }
            set { _POSID = value; }
        }
        string _TERMNO1;
        public string TERMNO1
        {
            get { return _TERMNO1; }
            set { _TERMNO1 = value; }
        }
        string _TERMNO2;
        public string TERMNO2
        {
            get { return _TERMNO2; }
            set { _TERMNO2 = value; }
        }
        /// <summary>
        /// Must be non-empty when sys_config is null. Its value is passed to GenerateSign as the
        /// source of the encryption key.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// Appended to the joined parameter string before hashing in GenerateSign; when it is
        /// empty, a fixed literal is used instead.
        /// </summary>
        internal string MD5Key { get; set; }

        #endregion

        #region 构造函数和方法
        /// <summary>
        /// Static, so shared by every instance and subclass. Set once, on the first call of the
        /// string GenerateSign overload, and never cleared.
        /// </summary>
        static object sobj;
        static MethodInfo __make;
        public n_onlinepay_ccb()
        {
            this.InterFaceType = "建行支付";
        }
        /// <summary>
        /// Func1, taken from Func or else PayType, selects the transaction: createandpay, query or
        /// refresh, or cancel. The input dictionary is updated in place (order_sn, cur_pay, organ,
        /// Total, SaleMoney) as well as read.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string MERCHANTID, POSID, BRANCHID, ls_TERMNO1, ls_TERMNO2, ls_API;
            string ls_request = string.Empty, ls_posturl, ls_return;
            string ls_accesstoken,ls_openid, subject,body,Func= "POST";
            string ls_uuid, trade_type,ls_type;
            string ls_clientip,ls_sign, org_ordersn;
            string ls_retmsg, ls_retcode,ScanPayNo;
            string ls_userpayno;
            string Func1 ;
            string ls_TIMEOUT;
            string ls_organ,ls_payment;
            string ls_cur_pay = string.Empty;
            double ld_cur_pay = 0;
            string order_sn;
            string ls_path = string.Empty;
            string ls_err = string.Empty;
            string ld_SaleMoney;
            SortedDictionary<string, object> ActiveData = new SortedDictionary<string, object>();
            
            string ls_Fields, ls_RequestFileds = string.Empty,ls_Sign;
            xdic ls_inf=new xdic();
            StringBuilder sb_Rest;
            xdic ls_para;
            DateTime dt1 = DateTime.Now;
            subject = Subject ?? string.Empty;
            // Options may be null here. An empty subject then falls straight to the built-in
            // default text.
            if (subject == string.Empty && this.Options != null) subject = this.Options.GetString("WeiXin", "subject");
            if (subject == string.Empty) subject = "微信支付付款";
            // Uses SaleMoney, or sum_pay when SaleMoney is empty or not numeric. The chosen value
            // is written back to the input and reported as total_amount, whatever amount is
            // actually charged.
            ld_SaleMoney = js.GetItem("SaleMoney");
            if (ld_SaleMoney == string.Empty || !base_function.IsNumber(ld_SaleMoney))
                ld_SaleMoney = js.GetItem("sum_pay");

            order_sn = js.GetItem("order_sn");
            // The length limit is checked before the billid fallback, so it applies only to an
            // order_sn supplied directly.
            if (order_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (order_sn == string.Empty)
            {
                order_sn = js.GetItem("billid");
                js["order_sn"] = order_sn;
            }

            Func1 = js.GetItem("Func");
            if (Func1 == string.Empty) Func1 = js.GetItem("PayType");

            // The first non-empty of total_fee, SaleMoney, pay_total and Total becomes cur_pay.
            // This is the amount that is charged.
            if (js.GetItem("cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (js.GetItem("cur_pay") == string.Empty ) 
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (js.GetItem("cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }
                if (js.GetItem("cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];
                }
            }

            // Shorter numbers, including an empty one, are replaced by a 20-character value.
            // Example: when Ticks has 18 digits, the first 2 characters of the yyyyMMddHHmmssfff
            // timestamp are prefixed to it.
            if (order_sn.Length < 10)
            {
                order_sn = DateTime.Now.Ticks.ToString();
                ls_err = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20-order_sn.Length);
                order_sn = ls_err + order_sn;
                js.SetItem("order_sn", order_sn);
            }

            // Filled in from the Main/Organ option when the input has no organ, and set to "0000"
            // when the input organ was empty.
            ls_organ = js.GetItem("organ");
            if (ls_organ == string.Empty)
            {
                js.SetItem("organ", this.Options.GetString("Main", "Organ"));
            }
            if (ls_organ == string.Empty) js.SetItem("organ", "0000");
            ls_payment = js.GetItem("payment");
            ScanPayNo = js.GetItem("ScanPayNo");
            // The first two characters of the scanned code choose the payment name and, for some
            // prefixes, QRCODETYPE. An unknown prefix keeps the input payment and sets no
            // QRCODETYPE. A code shorter than two characters makes Substring throw.
            if (ScanPayNo != string.Empty)
            {
                switch (ScanPayNo.Substring(0,2))
                {
                    case "28": ls_payment = "支付宝"; ActiveData["QRCODETYPE"] = "3"; break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_payment = "微信"; ActiveData["QRCODETYPE"] = "2"; break;
                    case "51": ls_payment = "翼支付"; break;
                    case "62": ls_payment = "银联云闪付"; ActiveData["QRCODETYPE"] = "4"; break;
                    case "01": ls_payment = "数币"; break;
                    case "xx": ls_payment = "百度"; ActiveData["QRCODETYPE"] = "3"; break;
                }
            }
            // Without sys_config, the property credentials are checked and copied, and a missing
            // merchant, secret or branch stops the payment. With sys_config, its PartnerID,
            // Public_KEY, AppID and AgentID entries are used unchecked.
            if (this.sys_config == null)
            {
                if (this.MERCHANTID == null || this.MERCHANTID == string.Empty) throw new ServerWarningException("未能获取MERCHANTID，不能完成支付！");
                if (this.AppSecret == null || this.AppSecret == string.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
                if (this.BRANCHID == null || this.BRANCHID == string.Empty) throw new ServerWarningException("未正确配置BRANCHID，不能完成支付！");
                ls_inf["MERCHANTID"] = this.MERCHANTID;
                ls_inf["AppSecret"] = this.AppSecret;
                ls_inf["BRANCHID"] = this.BRANCHID;
                ls_inf["POSID"] = this.POSID;
            }
            else
            {
                ls_inf["MERCHANTID"] = this.sys_config["PartnerID"];
                ls_inf["AppSecret"] = this.sys_config["Public_KEY"];
                ls_inf["BRANCHID"] = this.sys_config["AppID"];
                ls_inf["POSID"] = this.sys_config["AgentID"];
            }
            ls_inf["TERMNO1"] = this.TERMNO1;
            ls_inf["TERMNO2"] = this.TERMNO2;
            // A query for a business date more than two minutes old becomes refresh. Both values
            // take the same paths below.
            if (Func1 == "query" && js.GetDateTime("busdate")<DateTime.Now.AddMinutes(-2))
                Func1 = "refresh";
            // Chooses which fields go on the wire and the TXCODE. For any other Func1 the field
            // list stays empty, so only ccbParam is sent and no TXCODE is set.
            switch (Func1)
            {
                case "createandpay":
                    // Only createandpay requires a positive numeric cur_pay; it is also copied to
                    // Total. Queries and cancels send no AMOUNT field even though AMOUNT is
                    // computed.
                    ls_cur_pay = js.GetItem("cur_pay");
                    if (ls_cur_pay == string.Empty || !base_function.IsNumber(ls_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    ld_cur_pay = double.Parse(ls_cur_pay);
                    if (ld_cur_pay <= 0) throw new Exception("收银金额错误！");
                    ls_cur_pay = js.GetItem("cur_pay");
                    if (base_function.IsNumber(ls_cur_pay))
                        js["Total"] = ls_cur_pay;
                    ls_RequestFileds = "MERFLAG,MERCHANTID,POSID,BRANCHID,GROUPMCH,ccbParam,TXCODE,MERFLAG,TERMNO1,TERMNO2,ORDERID,QRCODE,AMOUNT,PROINFO,REMARK1,REMARK2,FZINFO1,FZINFO2";
                    ActiveData["TXCODE"] = "PAY100";
                    break;
                case "queryxxx":
                    ls_RequestFileds = "MERFLAG,MERCHANTID,POSID,TERMNO1,TERMNO2,BRANCHID,ORDERID,QRYTIME,QRCODETYPE,TXCODE,REMARK1,REMARK2";
                    ActiveData["TXCODE"] = "PAY101";
                    break;
                case "query":
                case "refresh":
                    ls_RequestFileds = "MERFLAG,MERCHANTID,POSID,BRANCHID,GROUPMCH,ccbParam,TXCODE,MERFLAG,TERMNO1,TERMNO2,ORDERID,QRCODETYPE";
                    ActiveData["TXCODE"] = "PAY102";
                    break;
                case "cancel":
                    ls_RequestFileds = "MERFLAG,MERCHANTID,POSID,BRANCHID,GROUPMCH,ccbParam,TXCODE,MERFLAG,TERMNO1,TERMNO2,ORDERID,QRCODETYPE";
                    ActiveData["TXCODE"] = "PAY103";
                    break;
                default:
                    break;
            }
            // Every candidate field is filled whatever the transaction. ls_Fields decides later
            // which ones appear in the request body.
            ActiveData["MERFLAG"] = "2";
            ActiveData["MERCHANTID"] = ls_inf["MERCHANTID"];
            ActiveData["POSID"] = ls_inf["POSID"];
            ActiveData["BRANCHID"] = ls_inf["BRANCHID"];
            ActiveData["GROUPMCH"] = "";
            ActiveData["MERFLAG"] ="1";
            ActiveData["TERMNO1"] = ls_inf["TERMNO1"];
            ActiveData["TERMNO2"] = ls_inf["TERMNO2"];
            ActiveData["QRYTIME"] = 1;
            ActiveData["ORDERID"] = js["order_sn"];
            ActiveData["QRCODE"] = js["ScanPayNo"];
            // Rounded to two decimals with the default to-even midpoint rule; for example, cur_pay
            // 12.345 becomes 12.34.
            ActiveData["AMOUNT"] = Math.Round(js.GetDecimal("cur_pay"), 2);
            ActiveData["PROINFO"] = subject;
            ActiveData["REMARK1"] = "";
            ActiveData["REMARK2"] = "";
            ActiveData["FZINFO1"] = "";
            ActiveData["FZINFO2"] = "";
            // Left empty here so that GenerateSign, which skips empty values, leaves it out of the
            // signed text. It is then replaced by the signature.
            ActiveData["ccbParam"] = "";
            // Wraps lowercase names in commas so that the IndexOf below matches whole names only.
            // For example, ",merflag," matches but a partial name does not.
            ls_Fields = "," + ls_RequestFileds.ToLower() + ",ccbParam,".ToLower();
            // Signs every non-empty entry of ActiveData, not just the fields listed for this
            // transaction. QRYTIME, AMOUNT and PROINFO are therefore always part of the signed
            // text.
            ls_sign = GenerateSign(ActiveData, ls_inf.GetString("AppSecret"));
            ActiveData["ccbParam"] = ls_sign;

            ls_posturl = "https://ibsbjstar.ccb.com.cn/CCBIS/B2CMainPlat_00_BEPAY";
            //发送请求
            sb_Rest = new StringBuilder();
            // Keys come out in SortedDictionary order. Keys that are not listed, and empty values,
            // are skipped; each value sent is URL-encoded.
            foreach (object i in ActiveData.Keys)
            {
                string ls_key;
                ls_key = (string)i;
                if (ls_Fields.IndexOf("," + ls_key.ToLower() + ",") < 0) continue;
                if (ActiveData[(string)i] == null || ActiveData[(string)i].ToString() == string.Empty)
                {
                    continue;
                }

                sb_Rest.Append(ls_key).Append("=").Append(Forest.n_httpobject.urlencode(ActiveData[ls_key].ToString())).Append("&");
            }
            // Drops the trailing '&' left by the loop.
            if (sb_Rest.Length > 0) sb_Rest.Length = sb_Rest.Length - 1;
            ls_request = sb_Rest.ToString();
            string ls_result1 = string.Empty;
            bool lb_handled = false;
            try
            {
                // The trace path is assigned only after the POST returns. A reply that is null or
                // shorter than 10 characters is treated as a failure and reaches the catch below.
                ls_err = Jalmevik.Forest.n_httpobject.GetWebMethodResult(ls_posturl, Func, null, ls_request);
                ls_path = NoName.ApplicationPath + "\\ResultFiles\\"+DateTime.Now.ToString("yyyy-MM-dd")+ "\\";
                
                if ( ls_err == null || ls_err.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                // Line breaks and tabs are stripped before the text is parsed as JSON. The parsed
                // object replaces ls_inf, so the credentials dictionary is no longer held after
                // this.
                ls_result1 = ls_err.Replace("\r\n", "").Replace("\t", "").Replace("\n", "");
                ls_inf = (global::g.xjson.to_object(ls_result1) as xdic);
            }
            catch (Exception ex)
            {
                // A name-resolution failure during createandpay becomes a result with no RESULT
                // entry. The mapping below then marks it FAIL, with order_status set to
                // ORDER_FAIL.
                if (Func1 == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    ls_err = ex.Message;
                    ls_inf = new xdic();
                    ls_inf["code"] = "DNS Error!";
                    ls_inf["err_msg"] = ex.Message.Replace("'", "");
                    lb_handled = true;
                }
                else if ((Func1 == "query" || Func1 == "refresh") && ls_err != null && ls_err.IndexOf("!DOCTYPE")>=0)
                {
                    ls_err = ls_err + "\r\n" + ex.Message;
                    ls_inf = new xdic();
                    ls_inf["RESULT"] = js.GetDateTime("busdate") < DateTime.Now.AddSeconds(-30) ? "N": "Q";
                    ls_inf["ERRMSG"] = "建行老毛病HTML";
                    lb_handled = true;
                }
                else
                {
                    // Any other error is logged in ls_err for the trace file and propagates to the
                    // caller.
                    ls_err = ls_err + "\r\n" + ex.Message;
                    throw ex;
                }                
            }
            finally
            {
                // Writes the input, start time, request data, raw and cleaned reply and end time
                // to a per-order file named with the order number and ticks. Any error while
                // writing is swallowed, so logging never changes the outcome.
                try
                {
                    if (!Directory.Exists(ls_path))
                        Directory.CreateDirectory(ls_path);
                    ls_path = ls_path +order_sn+"_"+ DateTime.Now.Ticks.ToString() + ".txt";
                    File.WriteAllText(ls_path, global::g.xjson.to_string(js)+"\r\n\r\n"+
                        "Start:"+dt1.ToString("yyyy-MM-dd HH:mm:ss.fff") +"\r\n\r\n"+
                        "Data:\r\n"+global::g.xjson.to_string(ActiveData) +"\r\n\r\n"+
                        "Req:\r\n"+ls_request +"\r\n\r\n"+
                        "Result:\r\n" + ls_err + "\r\n\r\n" +
                        "Result1:\r\n" + ls_result1 + "\r\n\r\n" +
                        "End:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +"", Encoding.Default);
                }
                catch
                {
                }
            }
            
            // SaleMoney is written back to the input only when the call did not go through one of
            // the two handled exception paths.
            if (!lb_handled)
                js.SetItem("SaleMoney", ld_SaleMoney);
            // Defaults to "01". Only a Y result sets "00", and a successful cancel sets "09".
            ls_inf["Status"] = "01";
            ls_retcode = ls_inf.GetString("RESULT").ToUpper();
            ls_retmsg = ls_inf.GetString("ERRMSG");
            bool lb_fail = false;
            // Maps the gateway result: Q or U means waiting, Y success, N failure. An empty code
            // or any other code is a failure, except for the not-found case below.
            switch (ls_retcode)//common
            {
                case "Q":
                case "U":
                    ls_retcode = "WAIT";
                    bool lb_timeout = false;
                    if (Func1 == "query" || Func1 == "refresh")
                    {
                        ls_type = js.GetString("busdate");
                        // Only query and refresh can time out. A waiting result becomes ORDER_FAIL
                        // once three minutes have passed since a parseable busdate; a waiting
                        // createandpay stays WAIT.
                        lb_timeout = base_function.IsDateTime(ls_type) && DateTime.Now >= DateTime.Parse(ls_type).AddMinutes(3);
                    }
                    if (lb_timeout)
                    {
                        ls_retcode = "ORDER_FAIL";
                        ls_inf["code"] = "ORDER_FAIL";
                        ls_inf["order_status"] = "ORDER_FAIL";
                        ls_inf["trade_status"] = "ORDER_FAIL";
                        ls_inf["result_message"] = "订单支付超时失败！";
                    }
                    else
                    {
                        ls_inf["result_message"] = "正在等待用户输入密码！";
                        ls_inf["code"] = "WAIT_BUYER_PAY";
                        ls_inf["order_status"] = "TRADE_SUCCESS";
                        ls_inf["trade_status"] = "WAIT_BUYER_PAY";
                    }
                    break;

                case "Y":
                    ls_retcode = "OK";
                    ls_inf["code"] = "SUCCESS";
                    ls_inf["Status"] ="00";
                    ls_inf["order_status"] = "SUCCESS";
                    ls_inf["trade_status"] = "TRADE_SUCCESS";
                    break;

                case "N":
                    ls_retcode = "ORDER_FAIL";    //待确认

                    ls_inf["code"] = "ORDER_FAIL";
                    ls_inf["order_status"] = "ORDER_FAIL";
                    ls_inf["trade_status"] = "ORDER_FAIL";
                    break;
                case "":
                    // An empty RESULT on a query whose message reports that the order was not
                    // found is treated as a failed order rather than a general failure.
                    if ((Func1 == "query" || Func1 == "refresh")
                        && ls_retmsg.IndexOf("未查询到该订单") >= 0)
                    {
                        ls_retcode = "ORDER_FAIL";    //待确认
                        ls_inf["code"] = "ORDER_FAIL";
                        ls_inf["order_status"] = "ORDER_FAIL";
                        ls_inf["trade_status"] = "ORDER_FAIL";
                    }
                    else
                        lb_fail = true;
                    break;
                default:
                    lb_fail = true;
                    break;
            }
            // The second order_status assignment overrides the first. It yields ORDER_FAIL for
            // createandpay and FAIL for every other function.
            if (lb_fail)
            {
                ls_retcode = "FAIL";
                ls_inf["code"] = "FAIL";
                ls_inf["order_status"] = "FAIL";
                ls_inf["order_status"] = Func1 == "createandpay" ? "ORDER_FAIL" : "FAIL";
                ls_inf["trade_status"] = "ORDER_FAIL";
            }
            // The reported amount is the SaleMoney or sum_pay value chosen at the start, not
            // cur_pay.
            ls_inf["total_amount"] = ld_SaleMoney;
            ls_inf["SaleMoney"] = ld_SaleMoney;
            ls_inf["retcode"] = ls_retcode;
            ls_inf["Message"] = ls_inf["ERRMSG"];
            ls_inf["sub_msg"] = ls_retmsg;
            ls_inf["PayMent"] = ls_payment;
            // A successful cancel overrides the gateway message and status. A failed cancel keeps
            // the mapping above.
            if (Func1 == "cancel")
            {
                if (ls_retcode == "OK")
                {
                    ls_inf["Status"] = "09";
                    ls_inf["Message"] ="订单已取消!";
                }
            }
            return ls_inf;
        }
        /// <summary>
        /// Func is forced to query unless it already equals return_query. order_sn is overwritten
        /// with billid before OnlinePay reads it.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            xdic ls_result;

            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func")=="return_query"?"return_query":"query";
            js.SetItem("order_sn", js.GetItem("billid"));
           ls_result = this.OnlinePay(js) as xdic;
            return ls_result;
        }

        /// <summary>
        /// Sets both Func and PayType to cancel so that OnlinePay sends the cancel transaction for
        /// billid.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            xdic ls_result;
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            ls_result = this.OnlinePay(js) as xdic;
            return ls_result;
        }
        /// <summary>
        /// For example, an exception with message "timeout" yields
        /// "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_return = string.Empty;
            ls_return = "FAIL\n";
            ls_return += "Status:01,Message:" + ex.Message;
            return ls_return;
        }
        /// <summary>
        /// Passes the input unchanged to DllExecuteOnlinePay and returns its text.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            string ls_output = string.Empty;
            ls_output = DllExecuteOnlinePay(ls_input);
            return ls_output;
        }




        /// <summary>
        /// Loads CCB_B2CPay_Util.dll from the application path and calls its makeCCBParam method
        /// with the raw string and the full as_apb_nonce value. The call's result is returned as
        /// the signature.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce,string as_type="",string as_keepword="")
        {
            string ls_ret = string.Empty;
            string ls_key = as_apb_nonce.Length > 8 ? as_apb_nonce.Substring(0, 8) : as_apb_nonce;
            byte[] lb_rest = DESEncrypt("utf-16BE", ls_str, "ISO-8859-1", ls_key);
            ls_ret = Jalmevik.NoName.ApplicationPath + "\\CCB_B2CPay_Util.dll";
            if (!File.Exists(ls_ret)) throw new Exception("系统运行库文件不存在!");
            // Loading happens once per process and is reused through the static fields. The type
            // name and the method name must both exist in the assembly.
            if (sobj == null)
            {
                Assembly assembly = Assembly.LoadFile(ls_ret);
                Type type = assembly.GetType("CCB_B2CPay_Util.CCBPayUtil");
                sobj = Activator.CreateInstance(type);
                __make = type.GetMethod("makeCCBParam");
            }
            if (sobj== null || __make == null) throw new Exception("系统运行库加载失败!");
            return __make.Invoke(sobj, new object[] { ls_str, as_apb_nonce }) as string;
            }
        /// <summary>
        /// Joins the non-empty key=value pairs in sorted key order with '&amp;', hashes that text
        /// with MD5Key appended, and adds "&amp;SIGN=" plus the hash. It then encrypts,
        /// Base64-encodes, swaps '+' for ',' and URL-encodes the result. There must be at least one
        /// non-empty entry, or the length decrement throws.
        /// </summary>
        public string GenerateSign(SortedDictionary<string, object> rs, string pubkey)
        {
            string ls_ret = string.Empty;
            StringBuilder s = new StringBuilder();
            string ls_one = string.Empty;
            ls_ret = string.IsNullOrEmpty(this.MD5Key) ? "YOUR_MD5_KEY" : this.MD5Key;
            foreach (object i in rs.Keys)
            {
                if (rs[(string)i] == null || rs[(string)i].ToString() == string.Empty)
                {
                    continue;
                }
                s.Append((string)i + "=" + rs[(string)i].ToString()).Append("&");
            }
            s.Length--;
            ls_one = s.ToString();
            string ls_md5 = xapi.md5(ls_one + ls_ret);
            // Derives the 8-character key from the last 30 characters of pubkey. Example: from a
            // 40-character key it keeps characters 10 through 17; a key shorter than 8 characters
            // is used whole.
            if (pubkey.Length >= 30)
            {
                pubkey = pubkey.Substring(pubkey.Length - 30);
            }

            if (pubkey.Length >= 8)
            {
                pubkey = pubkey.Substring(0, 8);
            }
            string l_req = ls_one + "&SIGN=" + ls_md5;
            string ls_key = pubkey.Length > 8 ? pubkey.Substring(0, 8) : pubkey;
            byte[] lb_rest = DESEncrypt("utf-16BE", l_req, "ISO-8859-1", ls_key);
            string ret = System.Convert.ToBase64String(lb_rest);
            ret = ret.Replace("+", ",");
            
            return Forest.n_httpobject.urlencode(ret);
        }



        #endregion

    }
    /// <summary>
    /// Each numbered subclass keeps its own static __config, so up to four gateway configurations
    /// can coexist. The constructor copies the current reference, so assigning a new __config later
    /// does not change existing instances.
    /// </summary>
    public class n_onlinepay_ccb1 : n_onlinepay_ccb
    {
        internal static xdic __config { get; set; }
        public n_onlinepay_ccb1()
        {
            this.sys_config = __config;
        }

    }
    /// <summary>
    /// Same pattern as the first subclass, with a separate static configuration.
    /// </summary>
    public class n_onlinepay_ccb2 : n_onlinepay_ccb
    {
        internal static xdic __config { get; set; }
        public n_onlinepay_ccb2()
        {
            this.sys_config = __config;
        }

    }
    /// <summary>
    /// Same pattern, with a separate static configuration.
    /// </summary>
    public class n_onlinepay_ccb3 : n_onlinepay_ccb
    {
        internal static xdic __config { get; set; }
        public n_onlinepay_ccb3()
        {
            this.sys_config = __config;
        }

    }
    /// <summary>
    /// Same pattern, with a separate static configuration.
    /// </summary>
    public class n_onlinepay_ccb4 : n_onlinepay_ccb
    {
        internal static xdic __config { get; set; }
        public n_onlinepay_ccb4()
        {
            this.sys_config = __config;
        }

    }
}
