/*
 * Sends one request to a remote card or QR-code payment gateway and turns the reply into the
 * host's common payment status fields. OnlinePay fills in missing values in the incoming xdic
 * (subject, nonce, order number, amount, organ). It then picks an allowed field list and an
 * endpoint from Func, keeps only listed non-empty fields and signs them through a helper assembly
 * loaded by reflection. It posts the result as JSON and logs the exchange to a dated file.
 * GetOnlinePayResult and OnlinePayCancel only preset Func and order_sn and then reuse OnlinePay,
 * and the reflected helper methods are cached in static fields shared by every instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;
using System.Web;
using System.Drawing.Printing;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Gateway adapter over n_onlinepay; merchant, store, keys and base URL are read from
    /// sys_config inside OnlinePay, while the constructor only fixes the interface and provider
    /// labels.
    /// </summary>
    public class n_onlinepay_hxt : n_onlinepay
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
        /// Preferred order subject; when null or empty, OnlinePay falls back to the WeiXin/subject
        /// option and then to a fixed default text.
        /// </summary>
        public string Subject { get; set; }

        public n_onlinepay_hxt( )
        {
            InterFaceType = "和信通";
            sProvider = "商通支付";
        }

        /// <summary>
        /// Reads Func (or PayType) from js to choose the operation and returns ret_js with retcode
        /// set to OK, WAIT, FAIL, ORDER_FAIL or an empty-reply fallback. It throws on a caller
        /// order_sn over 20 characters, a non-positive or non-numeric amount for createandpay, a
        /// reply shorter than 10 characters, and any transport error other than a createandpay
        /// name-resolution failure.
        /// </summary>
        public override object OnlinePay( xdic js )
        {
            string path = string.Empty;
            string data = string.Empty;
            string sign = string.Empty;
            string serviceId = string.Empty;
            string request_url = string.Empty;
            string method = "POST";
            string content = string.Empty;
            string result = string.Empty;
            string status = string.Empty;
            string message = string.Empty;

            string retcode = string.Empty;
            
            string order_sn = string.Empty;                // 订单号
            string subject = string.Empty;
            string cardNo = string.Empty;
            string store = string.Empty;
            string authcode = string.Empty;
            string Func = string.Empty;
            string UserID = string.Empty;
            string mfcust_no = string.Empty;
            string out_apply_no = string.Empty;
            string partnerid = string.Empty;
            string SecretKey = string.Empty;
            string timestamp = string.Empty;
            string paycode = string.Empty;
            string SaleMoney = string.Empty;
            string product_code = string.Empty;
            string src_trans_id = string.Empty;
            string pay_time = string.Empty;
            string cert_level = string.Empty;
            // organ starts from the payment field and is returned as PayMent; a ScanPayNo
            // beginning with "xx" overrides it below.
            string organ = Forest.ForestJson.GetItem( js, "payment" );

            string AreaCode = string.Empty;

            string cur_pay = string.Empty;

            string path1 = string.Empty;

            xdic request = new xdic( );
            xdic items = new xdic( );
            string sResult = string.Empty;
            string sSendData = string.Empty;
            List<xdic> salesitems = null;

            subject = this.Subject == null ? string.Empty : this.Subject;
            if( subject == string.Empty && this.Options != null ) subject = Options.GetString( "WeiXin", "subject" );
            if( subject == string.Empty ) subject = "微信支付付款";
            Forest.ForestJson.SetItem( js, "subject", subject );

            // Substring keeps only the first 32 characters, so the tick count matters only when
            // the GUID text without dashes is shorter than 32 characters.
            Forest.ForestJson.SetItem( js, "nonce_str", ( Forest.base_function.GenerateGUID().Replace( "-", "" ) + DateTime.Now.Ticks.ToString() ).Substring( 0, 32 ) );

            // SaleMoney falls back to sum_pay when missing or non-numeric; the chosen value is
            // written back into js and echoed in the reply.
            SaleMoney = Forest.ForestJson.GetItem( js, "SaleMoney" );
            if( SaleMoney == string.Empty || !Forest.base_function.IsNumber( SaleMoney ) )
                SaleMoney = Forest.ForestJson.GetItem( js, "sum_pay" );
            string fee_type = string.Empty;

            order_sn = Forest.ForestJson.GetItem( js, "order_sn" );
            // A caller-supplied order_sn over 20 characters aborts the call before any request is
            // built.
            if( order_sn.Length > 20 ) throw new Exception( "订单号长度超长!" );
            if( order_sn == string.Empty )
            {
                order_sn = Forest.ForestJson.GetItem( js, "billid" );
                js["order_sn"] = order_sn;
            }

            Func = Forest.ForestJson.GetItem( js, "Func" );
            if ( Func == string.Empty) Func = Forest.ForestJson.GetItem(js, "PayType");
            // The first non-empty of total_fee, SaleMoney, pay_total and Total becomes cur_pay, in
            // that order.
            if( Forest.ForestJson.GetItem( js, "cur_pay" ) == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }
                if (Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];
                }
            }

            // Short or empty order numbers are replaced by a 20-character number: the tick string
            // goes last and the timestamp prefix fills the rest; with an 18-digit tick count the
            // prefix is the first 2 of the 17 timestamp characters.
            if ( order_sn.Length < 10)
            {                
                order_sn = DateTime.Now.Ticks.ToString();
                fee_type = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn.Length);
                order_sn = fee_type + order_sn;
                Forest.ForestJson.SetItem(js, "order_sn", order_sn);                
            }

            string organCode = Forest.ForestJson.GetItem( js, "organ" );
            // organ falls back to the Main/Organ option and then to "0000", so the store fallback
            // below always has a value.
            if( organCode == string.Empty )
            {
                Forest.ForestJson.SetItem( js, "organ", Options.GetString( "Main", "Organ" ) );
            }
            if( Forest.ForestJson.GetItem( js, "organ" ) == string.Empty ) Forest.ForestJson.SetItem( js, "organ", "0000" );

            string sScanPayNo = Forest.ForestJson.GetItem( js, "ScanPayNo" );
            if( sScanPayNo != string.Empty )
            {
                // ScanPayNo must be at least two characters long for this prefix check.
                switch( sScanPayNo.Substring( 0, 2 ) )
                {
                    case "xx":
                        organ = "和信通";
                        break;
                }
            }

            xdic request_data = new xdic();

            Hashtable sign_data = new Hashtable();

            // path lists the field names allowed in the request body and path1 the endpoint
            // suffix; an unknown Func leaves both empty, so only nonce and timestamp survive
            // filtering and the bare base URL is called.
            switch ( Func )
            {
                // Payment needs a positive numeric cur_pay, which is also copied into Total.
                case "createandpay":
                    cur_pay = Forest.ForestJson.GetItem(js, "cur_pay");
                    if (cur_pay == string.Empty || !Forest.base_function.IsNumber(cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    else
                    {
                        double dCur_pay = double.Parse(cur_pay);
                        if (dCur_pay <= 0) throw new Exception("收银金额错误！");
                    }
                    cur_pay = Forest.ForestJson.GetItem(js, "cur_pay");
                    if (Forest.base_function.IsNumber(cur_pay))
                        js["Total"] = cur_pay;
                    path = "merchant,store,serial,qrcode,amount,goodsDetail,remark";
                    path1 = "/pay/qrcode";
                    break;
                case "query":
                case "refresh":
                case "return_query":
                    path = "merchant,store,serial,platformSerial";
                    path1 = "/pay/query";
                    break;
                case "close":
                case "cancel":
                case "return":
                    path = "merchant,store,amount,serial,originalSerial,qrcode,remark";
                    path1 = "/pay/reverse";
                    break;
                case "getcardmoney":
                    path = "merchant,store,cardNo,password";
                    path1 = "/pay/cardBalance";
                    break;
                case "cardpay":
                    path = "merchant,store,serial,cardNo,password,amount,goodsDetail,remark";
                    path1 = "/pay/card";
                    break;
                case "cardreturn":
                case "cardclose":
                case "cardcancel":
                    path = "store,amount,serial,cardNo,password,originalSerial,remark";
                    path1 = "/pay/cardReverse";
                    break;
                default:
                    break;
            }

            try
            {
                // Each sale line becomes one goods entry with quantity fixed at 1 and price in
                // cents truncated to int, e.g. sum_sell 12.345 gives 1234. Names lose & and = and
                // have quotes turned into #. Any error here is swallowed, leaving salesitems null
                // or holding the lines converted so far.
                if( js["salesitems"] != null && js["salesitems"] is object[] )
                {
                    salesitems = new List<xdic>();
                    object[] list = js["salesitems"] as object[];
                    foreach( xdic salesitem in list )
                    {
                        xdic newsitem = new xdic();
                        newsitem["goodsId"] = salesitem.GetString( "barcode" );
                        newsitem["goodsName"] = ( salesitem.GetString( "name" ) == string.Empty ? "无名" : salesitem.GetString( "name" ).Replace("\"","#").Replace("&","").Replace("=","") );
                        newsitem["quantity"] = 1;
                        newsitem["price"] = (int)( salesitem.GetDecimal( "sum_sell" ) * 100 );
                        newsitem["unit"] = ( salesitem.GetString("unit") == "" ? "个": salesitem["unit"] );
                        salesitems.Add( newsitem );
                    }
                }
            }
            catch { }

            // fir_data carries the connection settings from sys_config and is handed to the signer
            // together with the request.
            xdic fir_data = new xdic();
            fir_data["merchant"] = sys_config["PartnerID"];
            fir_data["store"] = sys_config["appid"];
            fir_data["sm3Key"] = sys_config["SecretKey"];
            fir_data["sm4PrivateKey"] = sys_config["private_key"];
            fir_data["url"] = sys_config.GetString("parm");

            // Most entries set in this block are overwritten below or dropped by the filter;
            // originalSerial is the only field that keeps its value from here.
            request_data["merchant"] = fir_data["merchant"];
            request_data["store"] = "";
            request_data["serial"] = "";
            request_data["cardNo"] = "";
            request_data["password"] = "";
            request_data["amount"] = "";
            request_data["goodsDetail"] = "";
            request_data["remark"] = "";
            request_data["store"] = "";
            request_data["amount"] = "";
            request_data["serial"] = "";
            request_data["cardNo"] = "";
            request_data["password"] = "";
            request_data["originalSerial"] = "";
            request_data["remark"] = "";
            request_data["merchant"] = "";
            request_data["store"] = "";
            request_data["cardNo"] = "";
            request_data["password"] = "";
            request_data["merchant"] = "";
            request_data["store"] = "";
            request_data["serial"] = "";
            request_data["platformSerial"] = "";
            request_data["merchant"] = "";
            request_data["store"] = "";
            request_data["amount"] = "";
            request_data["serial"] = "";
            request_data["originalSerial"] = js["originalSerial"];
            request_data["qrcode"] = "";
            request_data["remark"] = "";

            request_data["merchant"] = fir_data["merchant"];
            // The store falls back to the organ value when no appid is configured.
            request_data["store"] = (fir_data.GetString("store") == string.Empty ? js["organ"] : fir_data["store"] );
            request_data["serial"] = js["order_sn"];
            request_data["qrcode"] = js["ScanPayNo"];
            request_data["cardNo"] = js["card_id"];
            request_data["password"] = js["password"];
            // Amount is sent in whole cents, taken from cur_pay for payment and from sum_pay
            // otherwise; 12.345 becomes 1234.
            request_data["amount"] = Math.Truncate( ( Func == "createandpay" ? js.GetDecimal( "cur_pay" ) : js.GetDecimal( "sum_pay" ) ) * 100 );
            request_data["goodsDetail"] = salesitems;
            request_data["remark"] = "";            

            // nonce and timestamp are prepended to every field list, so they are always kept.
            request_data["timestamp"] = g.xapi.timestamp();
            request_data["nonce"] = g.xapi.nonce();

            // Wrapping with commas makes the check match whole lowercased names: ",serial," is not
            // found inside ",originalserial,", and goodsDetail is checked as ",goodsdetail,".
            path = ",nonce,timestamp," + path.ToLower() + ",";
            // Keys are copied to a list first so that removing entries does not disturb the loop.
            List<string> ps = request_data.Keys.ToList();
            foreach( string s in ps )
                if( request_data[s] == null || request_data[s].ToString() == string.Empty ) request_data.Remove( s );
                else if( !path.Contains( "," + s.ToLower() + "," ) ) request_data.Remove( s );
                    else ;

            xdic ret_js = null;
            string pay_sn = string.Empty;
            bool dns_error = false;

            try
            {
                // The signature is computed over the filtered fields before sign itself is added.
                sign = GenerateSign( request_data, fir_data );
                request_data["sign"] = sign;

                // An empty parm setting selects the built-in base address; the endpoint suffix is
                // appended in both cases.
                if( fir_data.GetString( "url" ) == string.Empty )
                {
                    pay_sn = "https://cashierapi.hexinpass.com/api" + path1;
                }
                else
                {
                    pay_sn = fir_data.GetString("url") + path1;
                }

                // path1 is reused as the log path ResultFiles\yyyy-MM-dd\<order
                // number>_<ticks>.txt under the application folder.
                path1 = NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!Directory.Exists(path1)) Directory.CreateDirectory(path1);
                path1 = path1 + LogFileName( order_sn ) + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                sSendData = g.xjson.to_string(request_data);
                result = Forest.n_httpobject.GetWebMethodResult(pay_sn, method, null, sSendData, null, "application/json");

                ret_js = g.xjson.to_object( result ) as xdic;
            }
            catch( Exception ex )
            {
                // Only createandpay turns a name-resolution failure, in either message language,
                // into a synthetic reply. That reply has no data entry, so retcode comes out empty
                // and the call is reported as WAIT rather than failed. Other errors are rethrown.
                result = ex.Message + "\r\n" + ex.StackTrace;
                if (Func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") 
                    || (ex.Message.StartsWith("The remote name could not be resolve")) ))
                {
                    ret_js = new xdic();
                    ret_js["code"] = "DNS Error!";
                    ret_js["err_msg"] = ex.Message.Replace( "'", "" );
                    dns_error = true;
                }
                else throw ex;
            }
            finally
            {
                // The log holds the URL, the input, the sent fields and the raw reply or error
                // text; write failures are swallowed so logging never changes the outcome.
                try
                {
                    File.WriteAllText(path1, pay_sn + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\n" +
                        "data:\r\n" + g.xjson.to_string(request_data) + "\r\n\r\n" +
                        "Result:\r\n" + result + "\r\n\r\n", Encoding.Default);
                }
                catch { }
            }

            // A missing or very short reply asks the operator to retry by raising
            // ServerWarningException.
            if( !dns_error )
            {
                Forest.ForestJson.SetItem( js, "SaleMoney", SaleMoney );

                if( result == null || result.Length < 10 ) throw new ServerWarningException( "获取支付结果失败,按任意键重新获取!" );
            }

            message = ret_js.GetString( "msg" );

            // The gateway code is checked first: the listed codes force ORDER_FAIL, code "0" on a
            // return means refund success, and anything else defers to data.tradeStatus.
            switch( ret_js.GetString( "code" ) )
            {
                case "905120":     // 交易被拒绝
                case "900892":     // 交易成功，待人工对账
                    retcode = "ORDER_FAIL";
                    break;
                case "0":
                    if( Func == "return" )
                    {
                        retcode = "REFUND_SUCCESS";
                        break;
                    }
                    goto default;
                default:
                    retcode = ret_js.query("data.tradeStatus") as string ?? "";
                    break;
            }

            // Gateway trade states are folded into the host's code, order_status and trade_status
            // fields plus retcode.
            switch( retcode.ToUpper() )
            {
                case "REVOKED_ERROR":       // 如果指定时间内查询不到支付结果，则进入此状态，代表订单超时已取消
                    // A revoked-by-timeout state still counts as paid when js already carries a
                    // pay_time longer than 6 characters; otherwise it is treated as pending.
                    if( js.GetString( "pay_time" ).Length > 6 )
                    {
                        retcode = "OK";
                        ret_js["code"] = "SUCCESS";
                        ret_js["Status"] = "00";
                        ret_js["order_status"] = "SUCCESS";
                        ret_js["trade_status"] = "TRADE_SUCCESS";
                    }
                    else
                    {
                        goto case "";
                    }
                    break;
                
                case "":
                case "USERPAYING":      // 付款中(后续需通过查询订单接，判断更新订单结果)
                case "WAIT_BUYER_PAY":
                    retcode = "WAIT";
                    // On query, a pending payment whose busdate is 3 minutes or more in the past
                    // becomes FAIL; busdate 10:00 checked at 10:03 fails.
                    if( Func == "query" )
                    {
                        sSendData = Forest.ForestJson.GetItem( js, "busdate" );
                        if( Forest.base_function.IsDateTime( sSendData ) )
                        {
                            if( System.DateTime.Now >= System.DateTime.Parse( sSendData ).AddMinutes( 3 ) )
                            {
                                retcode = "FAIL";
                                ret_js["code"] = "FAIL";
                                ret_js["order_status"] = "FAIL";
                                ret_js["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                    }
                    ret_js["code"] = "WAIT_BUYER_PAY";
                    ret_js["order_status"] = "TRADE_SUCCESS";
                    ret_js["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                // Success also overwrites the reported amounts with SaleMoney.
                case "SUCCESS":
                case "REFUND_SUCCESS":
                case "REFUND":
                case "TRADE_SUCCESS":
                case "TRADE_FINISHED":
                    retcode = "OK";
                    ret_js["code"] = "SUCCESS";
                    ret_js["Status"] = "00";
                    ret_js["order_status"] = "SUCCESS";
                    ret_js["trade_status"] = "TRADE_SUCCESS";
                    ret_js["total_amount"] = SaleMoney;
                    ret_js["SaleMoney"] = SaleMoney;
                    break;
                case "CLOSED":      // 交易关闭
                case "REVOKED":     // 订单已撤销
                case "TRADE_CLOSED":
                case "TRADE_REVOKED":
                    retcode = "FAIL";
                    ret_js["code"] = "FAIL";
                    ret_js["order_status"] = "FAIL";
                    ret_js["order_status"] = "ORDER_FAIL";       // 支付未成功，请重试
                    ret_js["trade_status"] = "TRADE_CLOSED";
                    break;
                case "NOTFOUND":
                case "REFUND_FAIL":
                case "NOTPAY":      // 用户交易异常(用户未在支付底单页面确认付款等)
                case "PAYERROR":    // 支付失败，需重发起支付
                case "REVERSE":     // 已冲正
                case "ORDER_FAIL":  // 下单失败
                case "FAILURE":     // 交易失败
                    retcode = "ORDER_FAIL";
                    ret_js["code"] = "ORDER_FAIL";
                    ret_js["order_status"] = "ORDER_FAIL";
                    ret_js["trade_status"] = "ORDER_FAIL";
                    break;
                default:            // 系统错误
                    retcode = "FAIL";
                    ret_js["code"] = "FAIL";
                    ret_js["order_status"] = "FAIL";
                    ret_js["order_status"] = ( Func == "createandpay" ? "ORDER_FAIL" : "FAIL");
                    ret_js["trade_status"] = "ORDER_FAIL";
                    break;
            }

            // These fields are set on every returned reply, whatever its status.
            ret_js["retcode"] = retcode;
            ret_js["SaleMoney"] = SaleMoney;
            ret_js["total_amount"] = SaleMoney;
            ret_js["Message"] = message;
            ret_js["sub_msg"] = message;
            ret_js["PayMent"] = organ;

            // A successful cancel is reported with Status 09 and a fixed cancelled message.
            if( Func == "cancel" )
            {
                if ( retcode == "OK")
                {
                    ret_js["Status"] = "09";
                    ret_js["Message"] = "订单已取消!";
                }
            }
            return ret_js;
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore, e.g. "A/B:1" becomes
        /// "A_B_1".
        /// </summary>
        private static string LogFileName( string name )
        {
            foreach( char c in Path.GetInvalidFileNameChars() ) name = name.Replace( c, '_' );
            return name;
        }

        /// <summary>
        /// sobj and the cached MethodInfo fields are static, so the helper assembly is loaded once
        /// per process; each helper's first load replaces sobj, and Invoke ignores it for static
        /// methods.
        /// </summary>
        private static object sobj = null;
        private static MethodInfo __make = null;
        /// <summary>
        /// Checks the helper file on every call, resolves the public static GenerateSign on first
        /// use and returns its result as a string, or null if it returns something else.
        /// </summary>
        public string GenerateSign( xdic rq, xdic cfg )
        {
            string pathp = string.Empty;

            pathp = NoName.ApplicationPath + @"\SMx.dll";
            if ( !File.Exists( pathp ) ) throw new Exception("系统运行库文件不存在!");

            if( __make == null )
            {
                Assembly assembly = Assembly.LoadFile( pathp );
                Type tzoogoo = assembly.GetType( "SMx.hxtbank" );
                sobj = Activator.CreateInstance( tzoogoo );
                __make = tzoogoo.GetMethod( "GenerateSign", BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static );
            }

            if( __make == null ) throw new Exception("系统运行库加载失败!");

            return __make.Invoke( sobj, new object[] { rq, cfg } ) as string;
        }

        private static MethodInfo __post = null;

        private static MethodInfo __Encrypt = null;
        /// <summary>
        /// Same load-once pattern as GenerateSign, resolving Encrypt on a different helper type and
        /// passing the request and settings through.
        /// </summary>
        public string EncryptData( xdic request, xdic cfg )
        {
            string pathp = string.Empty;

            pathp = NoName.ApplicationPath + @"\SMx.dll";
            if ( !File.Exists( pathp ) ) throw new Exception("系统运行库文件不存在!");

            if( __Encrypt == null )
            {
                Assembly assembly = Assembly.LoadFile( pathp );
                Type tzoogoo = assembly.GetType( "SMx.cqbank" );
                sobj = Activator.CreateInstance( tzoogoo );
                __Encrypt = tzoogoo.GetMethod( "Encrypt", BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static );
            }

            if( __Encrypt == null ) throw new Exception("系统运行库加载失败!");

            return __Encrypt.Invoke( sobj, new object[] { request, cfg } ) as string;
        }

        private static MethodInfo __Decrypt = null;
        /// <summary>
        /// Same load-once pattern as EncryptData, resolving Decrypt on the same helper type.
        /// </summary>
        public string DecryptData( xdic request, xdic cfg )
        {
            string pathp = string.Empty;

            pathp = NoName.ApplicationPath + @"\SMx.dll";
            if ( !File.Exists( pathp ) ) throw new Exception("系统运行库文件不存在!");

            if( __Decrypt == null )
            {
                Assembly assembly = Assembly.LoadFile( pathp );
                Type tzoogoo = assembly.GetType( "SMx.cqbank" );
                sobj = Activator.CreateInstance( tzoogoo );
                __Decrypt = tzoogoo.GetMethod( "Decrypt", BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static );
            }

            if( __Decrypt == null ) throw new Exception("系统运行库加载失败!");

            return __Decrypt.Invoke( sobj, new object[] { request, cfg } ) as string;
        }

        private RSACryptoServiceProvider privateKey1 = null;
        /// <summary>
        /// Queries through OnlinePay with Func set to query, or kept as return_query, and billid as
        /// order_sn, so the query goes to the /pay/query endpoint.
        /// </summary>
        public override object GetOnlinePayResult( xdic js )
        {
            Forest.ForestJson.SetItem( js, "PayType", "query" );
            js["Func"] = ( js.GetString("Func") == "return_query" ? "return_query" : "query" );
            Forest.ForestJson.SetItem( js, "order_sn", Forest.ForestJson.GetItem( js, "billid" ) );
            
            object ret_js = OnlinePay( js );

            return ret_js;
        }

        /// <summary>
        /// Cancels through OnlinePay with billid as order_sn; this hits the /pay/reverse endpoint,
        /// and success is marked with Status 09.
        /// </summary>
        public override object OnlinePayCancel( xdic js )
        {
            Forest.ForestJson.SetItem( js, "PayType", "cancel" );
            Forest.ForestJson.SetItem( js, "Func", "cancel" );
            Forest.ForestJson.SetItem( js, "order_sn", Forest.ForestJson.GetItem( js, "billid" ) );
            
            object ret_js = OnlinePay( js );

            return ret_js;
        }

        /// <summary>
        /// Builds the error text as "FAIL", a newline, then "Status:01,Message:" followed by the
        /// exception message.
        /// </summary>
        public override string GetErrorReturnMessage( Exception ex )
        {
            string Result = string.Empty;
            Result = "FAIL\n";
            Result = Result + string.Format( "Status:01,Message:{0}", ex.Message );

            return Result;
        }

        /// <summary>
        /// Delegates to DllExecuteOnlinePay from the base class.
        /// </summary>
        public override string ExecFunction( object ls_input )
        {
            return DllExecuteOnlinePay( ls_input );
        }
    }
}
