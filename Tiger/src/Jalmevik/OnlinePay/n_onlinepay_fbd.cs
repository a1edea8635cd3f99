/*
 * Connects the point-of-sale to a remote card-payment service over JSON HTTP. Init logs in and
 * caches an access token in static fields shared by every instance, and OnlinePay sends each card
 * operation with that token in its headers; only Init sets the token, so it must have run first.
 * The public entry points set Func, and most also set order_sn from billid, on the caller's
 * dictionary, then hand it to OnlinePay. OnlinePay picks the endpoint and HTTP method from Func,
 * builds and filters the body, calls the service and maps the reply into the status fields the
 * caller reads. Each request and reply is written to a dated text file under ResultFiles, with
 * passwords and tokens masked.
 */
using Gob;
using g;
using Jalmevik.Forest;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_fbd : n_onlinepay
    {
        /// <summary>
        /// Static, so the token's expiry is shared by every instance; it is MinValue until the
        /// first successful login.
        /// </summary>
        public static System.DateTime expiredate { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Base address read from sys_config "parm" in OnlinePay; when sys_config is null it keeps
        /// its earlier value.
        /// </summary>
        private string url { get; set; }
        /// <summary>
        /// Static token, set only by Init on a code "200" login reply and sent as the accessToken
        /// header by every OnlinePay call.
        /// </summary>
        public static string accessToken { get; set; }

        public n_onlinepay_fbd()
        {
            InterFaceType = "富必达";
        }
        /// <summary>
        /// Runs the base setup, then logs in only when no token is cached or the cached expiry has
        /// lapsed. A non-200 or unreadable reply leaves the old token and expiry in place and
        /// raises nothing; only an exception from the HTTP call escapes.
        /// </summary>
        public override void Init(xdic ji)
        {
            string ls_url = string.Empty, ls_result = string.Empty, ls_file = string.Empty;
            base.Init(ji);
            // The token is reused while expiredate is no earlier than thirty minutes before now,
            // so after a login every Init skips the request until thirty minutes past the stored
            // date.
            if (!string.IsNullOrEmpty(accessToken) && expiredate >= DateTime.Now.AddMinutes(-30)) return;
            xdic headers = new xdic();
            headers["parentCode"] = ji["PartnerID"];
            headers["code"] = ji["appid"];
            xdic js = new xdic();
            js["account"] = ji["openid"];
            js["password"] = ji["SecretKey"];
            ls_url = ji.GetString("parm") + "/posapi/v4_1/employee/login";
            try
            {
                ls_result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, xjson.to_string(js), headers, "application/json");
                xdic rs;
                rs = xjson.to_object(ls_result) as xdic;
                if (rs != null)
                {
                    if (rs.GetString("code") == "200")
                    {
                        accessToken = rs.query("accessToken.accessToken") as string;
                        // The expiry is counted from today's date, not from any lifetime in the
                        // reply.
                        expiredate = System.DateTime.Today.AddMonths(6);
                    }
                }
            }
            finally
            {
                // The finally block writes the log even when the request throws, and the exception
                // still propagates afterwards; the class name and millisecond timestamp give each
                // login its own file.
                ls_file = Jalmevik.NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!System.IO.Directory.Exists(ls_file)) System.IO.Directory.CreateDirectory(ls_file);
                ls_file = ls_file + this.GetType().Name + "_init_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                System.IO.File.WriteAllText(ls_file, ls_url + "\r\n\r\nheader:\r\n" + ToLogString(headers) + "\r\n\r\nbody:\r\n" + ToLogString(js) + "\r\n\r\nresult:\r\n" + ls_result);

            }
        }


        /// <summary>
        /// Expects obj to be an xdic; it tags it with Func GetCardMoney and returns OnlinePay's
        /// result dictionary.
        /// </summary>
        public override object GetCardMoney(object obj)
        {
            var p = obj as xdic;
            p["Func"] = "GetCardMoney";
            return OnlinePay(p);
        }


        /// <summary>
        /// Runs one request: it normalises amounts and the order number in js, writing some back so
        /// the caller sees them, then chooses path, method and allowed body fields from func. It
        /// fills the body, calls the service and logs the exchange, then turns the reply into
        /// Status, order_status, trade_status, retcode and card fields. Validation errors, a
        /// rejected card password and transport errors other than a failed name lookup during
        /// createandpay throw instead of returning FAIL.
        /// </summary>
        public override Object OnlinePay(xdic js)
        {
            string ls_md5 = string.Empty;
            string api_nonce_str = string.Empty;
            string card_id = string.Empty;
            string order_sn = string.Empty;
            string ip = string.Empty;
            string url_mthod = string.Empty;
            string ls_request = string.Empty;
            string ls_result = string.Empty;
            string ls_url = string.Empty;
            string remark = string.Empty;
            string requestUrl = string.Empty;
            string appid = string.Empty;
            string appsecret = string.Empty;
            string ls_timestamp = string.Empty;
            string devid = string.Empty;
            string access_token = string.Empty;
            string code = string.Empty;
            string state = string.Empty;
            string openid = string.Empty;
            string method = "POST";
            string http_code = string.Empty;
            string parm = string.Empty;
            string notify_url = string.Empty;
            string outpara = string.Empty;
            string busdate = string.Empty;
            string ls_cur_pay = string.Empty;
            double pay_total = 0;
            string total_pos = string.Empty;
            string openid_type = string.Empty;
            string namemd5 = string.Empty;
            string store_id2 = string.Empty;
            List<xdic> salesitem = null;
            List<xdic> salestender = null;
            DateTime ls_start = DateTime.Now;
            string rno = string.Empty;
            xdic curpost = new xdic();
            string out_parm = string.Empty;
            xdic rs = null;

            // remark is still empty here, so the subject is always the fixed payment text.
            if (remark == string.Empty) remark = "微信支付付款";
            js.SetItem("subject", remark);
            // The nonce is the first 32 characters of the GUID text without dashes followed by the
            // current ticks.
            js.SetItem("nonce_str", (Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            string ls_total_fee = js.GetItem("SaleMoney");
            // SaleMoney is used when it is numeric, otherwise sum_pay; this value is echoed back
            // as SaleMoney on success.
            if (ls_total_fee == string.Empty || !base_function.IsNumber(ls_total_fee)) ls_total_fee = js.GetItem("sum_pay");
            string ls_order_sn = js.GetItem("order_sn");
            // The length limit is checked before the billid fallback, so a billid longer than 30
            // characters is not rejected here.
            if (ls_order_sn.Length > 30) throw new Exception("订单号长度超长!");
            if (ls_order_sn == string.Empty)
            {
                ls_order_sn = js.GetItem("billid");
                js["order_sn"] = ls_order_sn;
            }
            api_nonce_str = js.GetString("nonce_str");
            // Func takes precedence over PayType; the wrapper methods set both.
            string func = js.GetItem("Func");
            if (func == string.Empty) func = js.GetItem("PayType");
            // cur_pay is filled from the first of total_fee, SaleMoney, pay_total and Total that
            // reads non-empty; an existing cur_pay is left alone.
            if (js.GetItem("cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (js.GetItem("cur_pay") == string.Empty)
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

            // Order numbers shorter than ten characters are replaced by a 20-character one: with
            // an 18-digit tick count the prefix is the first 2 characters of the yyyyMMddHHmmssfff
            // timestamp, giving 2 + 18 = 20.
            if (ls_order_sn.Length < 10)
            {
                ls_order_sn = System.DateTime.Now.Ticks.ToString();
                notify_url = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_order_sn.Length);
                ls_order_sn = notify_url + ls_order_sn;
                js.SetItem("order_sn", ls_order_sn);
            }

            // organ falls back to the configured Main/Organ option, then to "0000".
            string organ = js.GetItem("organ");
            if (organ == string.Empty && Options != null)
            {
                js.SetItem("organ", Options.GetString("Main", "Organ"));
            }
            if (js.GetItem("organ") == string.Empty) js.SetItem("organ", "0000");

            xdic x = new xdic();

            // Each sales line becomes a product entry; name is cut to 32 characters while desc
            // keeps the full name.
            if(js.ContainsKey("salesitems") && js["salesitems"] != null) {
                salesitem = new List<xdic>();
                foreach (xdic item in js["salesitems"] as object[])
                {
                    xdic xitem = new xdic();
                    xitem["product_no"] = item["code"];
                    xitem["name"] = item.GetString("name").Length > 32 ? item.GetString("name").Substring(0,32) : item["name"];
                    xitem["desc"] = item["name"];
                    xitem["price"] = item["price"];
                    // A zero amount takes the line total as the sell price.
                    xitem["sellPrice"] = item.GetDecimal("amount") == 0 ? Math.Round(item.GetDecimal("sum_sell"), 2) : Math.Round(item.GetDecimal("sum_sell") / item.GetDecimal("amount"), 2);
                    // For amount 3 and sum_sell 10 the sell price above is 3.33; qty rounds amount
                    // to a whole number with Math.Round's default to-even rule, so 2.5 becomes 2.
                    xitem["qty"] = Math.Round(item.GetDecimal("amount"), 0);
                    // total is the undiscounted amount times price and is not rounded, while
                    // totalAfterDiscount is the line's sum_sell.
                    xitem["total"] = item.GetDecimal("amount") * item.GetDecimal("price");
                    xitem["totalAfterDiscount"] = item.GetDecimal("sum_sell");
                    xitem["specTypeName"] = item["spec"];
                    xitem["selected"] = 0;
                    xitem["categoryPosId"] = item["sort"];
                    salesitem.Add(xitem);
                }
            }
            // Each tender maps its payment name to a type code, any unlisted name becoming
            // otherPay; amount is the tender's sum_sell.
            if (js.ContainsKey("salestender") && js["salestender"] != null)
            {
                salestender = new List<xdic>();
                foreach (xdic item in js["salestender"] as object[])
                {
                    xdic xitem = new xdic();
                    switch (item.GetString("payment"))
                    {
                        case "微信":
                        case "微支付":
                            xitem["type"] = "weixinpay";
                            break;
                        case "支付宝":
                            xitem["type"] = "alipay";
                            break;
                        case "现金":
                            xitem["type"] = "cash";
                            break;
                        case "三方会员":
                            xitem["type"] = "card";
                            break;
                        case "信用卡":
                            xitem["type"] = "creditPay";
                            break;
                        default:
                            xitem["type"] = "otherPay";
                            break;
                    }
                    xitem["amount"] = item["sum_sell"];
                    salestender.Add(xitem);
                }
            }

            // The request does not read this entry; the local method, set by the switch below,
            // decides GET or POST.
            js["method"] = "POST";
            // Each case picks the endpoint path and, for POST, the comma list of body fields to
            // keep; GET cases leave outpara empty and carry their key in a {placeholder} in the
            // path. A func with no case leaves both empty, so the request goes to the bare base
            // address with every body field stripped.
            switch (func)
            {
                case "createandpay":
                    ls_cur_pay = js.GetItem("cur_pay");
                    // A card payment needs a numeric, positive cur_pay; the checked value is also
                    // copied to Total.
                    if (ls_cur_pay == string.Empty || !base_function.IsNumber(ls_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    pay_total = double.Parse(ls_cur_pay);
                    if (pay_total <= 0) throw new Exception("收银金额错误！");
                    ls_cur_pay = js.GetItem("cur_pay");
                    if (base_function.IsNumber(ls_cur_pay)) js["Total"] = ls_cur_pay;
                    parm = "/posapi/v4_1/trans/card_pay";
                    outpara = ",cardNo,password,amount,posSeq,";
                    break;
                case "GetCardMoney":
                case "getcardmoney":
                    parm = "/posapi/v4_1/card/by/{cardCode}";
                    method = "GET";
                    break;
                case "return":
                    parm = "/posapi/v4_1/trans/card_pay_cancel";
                    outpara = ",cardNo,posSeq,";
                    break;
                case "query":
                case "return_query":
                    parm = "/posapi/v4_1/trans/card_pay_record/{posSeq}";
                    method = "GET";
                    break;
                case "PushReceiptInfo":
                case "pushreceiptinfo":
                    parm = "/posapi/v4_1/trans/mult_payment";
                    outpara = "cardNo,amount,total,expressFree,boxFree,posSeq,createdTime,products,coupons,promotions,payments";
                    break;
                case "Recharge":
                case "recharge":
                    parm = "/posapi/v4_1/recharge/create";
                    outpara = "cardNo,rechargeId,amount";
                    break;
                case "recharge_commit":
                    parm = "/posapi/v4_1/recharge/mult_payment";
                    outpara = "cardNo,rechargeOrderId,amount,payments";
                    break;
                case "recharge_query":
                    parm = "/posapi/v4_1/recharge/orders/{rechargeOrderId}";
                    method = "GET";
                    break;    
            }
            // With sys_config present, the header codes come from its PartnerID and AppID and the
            // base address from its parm, while Init logged in with the appid key of its own
            // argument.
            if (sys_config == null) {; }
            else
            {
                curpost["parentCode"] = sys_config["PartnerID"];
                curpost["code"] = sys_config["AppID"];
                url = sys_config.GetString("parm");
            }

            xdic headers = new xdic();
            headers["accessToken"] = accessToken;
            headers["parentCode"] = curpost["parentCode"];
            headers["code"] = curpost["code"];

            // The body is filled for all endpoints at once and later assignments win: cardNo ends
            // as card_id, posSeq as order_sn, and amount as cur_pay when positive, else sum_pay,
            // so the empty amount set below is always overwritten.
            x["cardNo"] = "";
            x["amount"] = js.GetDecimal("sum_pay");
            x["total"] = js.GetDecimal("sum_pay");
            x["expressFree"] = 0;
            x["boxFree"] = 0;
            x["posSeq"] = "";
            x["createdTime"] = js["busdate"];
            x["products"] = salesitem;
            x["coupons"] = null;
            x["promotions"] = null;
            x["payments"] = salestender;
            x["cardCode"] = js["card_id"];
            x["posSeq"] = js["order_sn"];

            x["cardNo"] = js["card_id"];
            x["amount"] = "";
            x["rechargeOrderId"] = js["order_sn"];

            x["cardNo"] = js["card_id"];
            x["password"] = js["password"];
            x["amount"] = js.GetDecimal("cur_pay") <= 0 ? js.GetDecimal("sum_pay") : js.GetDecimal("cur_pay");
            x["posSeq"] = js["order_sn"];

            // Cancel and its query use the posSeq passed in js parm instead of the order number.
            if (func == "return" || func == "return_query") x["posSeq"] = js["parm"];

            // Each non-null body value fills a matching {key} in the path, so query with order_sn
            // A1 gives /posapi/v4_1/trans/card_pay_record/A1; this runs before filtering, so keys
            // of GET requests still reach the URL.
            foreach (var xitem in x)
            {
                if(xitem.Value == null)
                {; }
                else parm = parm.Replace("{" + xitem.Key + "}", xitem.Value.ToString());
            }

            ls_url = url + parm;

            // Wrapping the list in commas lets both list styles match whole names
            // case-insensitively: ",cardNo,posSeq," becomes ",,cardno,posseq,,", in which
            // ",posseq," is found.
            outpara = "," + outpara.ToLower() + ",";
            foreach (string key in x.Keys.ToList<string>())
            {
                // Listed keys survive only with a non-empty value, so coupons and promotions,
                // which are null, are dropped even where listed, and a GET request loses every
                // key.
                if (outpara.IndexOf("," + key.ToLower() + ",") >= 0 && x[key] != null && !string.IsNullOrEmpty(x.GetString(key))) continue;
                x.Remove(key);
            }

            xdic rr = new xdic();


            try
            {
                out_parm = Jalmevik.NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!System.IO.Directory.Exists(out_parm)) System.IO.Directory.CreateDirectory(out_parm);

                // GET requests send an empty body.
                ls_request = method == "GET" ? "" : xjson.to_string(x);
                ls_result = Forest.n_httpobject.GetWebMethodResult(ls_url, method,          //访问接口
                                    null, ls_request, headers, "application/json");
                // For a recharge query, a reply containing this service text is not parsed but
                // treated as a failed query with status 0, keeping the raw reply as message.
                if(func == "recharge_query" && ls_result.IndexOf("请确认调用接口和参数")>= 0)
                {
                    rs = new xdic();
                    rs["status"] = 0;
                    rr["data"] = rs;
                    rr["message"] = ls_result;
                }
                else
                {
                    rr = xjson.to_object(ls_result) as xdic;
                }
            }
            catch (Exception ex)
            {
                // The error is appended to the logged result text.
                ls_result = ls_result + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace;
                // A name-resolution failure during createandpay becomes a failure reply with code
                // "0" and apostrophes stripped from its messages; other errors are rethrown after
                // the log is written.
                if (func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    rr = new xdic();
                    rr["code"] = "0";
                    rr["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    rr["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else throw ex;
            }
            finally
            {
                // The log is named from the order number and ticks; a failure to write it is
                // swallowed, so logging does not change the outcome.
                out_parm = out_parm + ls_order_sn + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    System.IO.File.WriteAllText(out_parm, ls_url + "\r\n\r\n" + ToLogString(js) + "\r\n\r\nStart:\r\n" + ls_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nheader:\r\n" + ToLogString(headers) + "\r\n\r\nbody:\r\n" + ToLogString(x) + "\r\n\r\nresult:\r\n" + ls_result + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch { }
            }

            // The balance lookup returns data as an array and only its first entry is read; other
            // replies carry data as one object, and a missing one becomes an empty dictionary.
            if (func.ToLower() == "getcardmoney")
            {
                rs = (rr["data"] as object[])?.FirstOrDefault() as xdic ?? new xdic();
            }
            else
            {
                rs = rr["data"] as xdic ?? new xdic();
            }
            // For these four funcs success is decided by the reply code, with receipt push also
            // accepting 10005; the other funcs rely on the status field the service put in data.
            if (func == "createandpay" || func.ToLower() == "getcardmoney" || func.ToLower() == "pushreceiptinfo" || func.ToLower() == "recharge")
            {
                if (rr.GetString("code") == "200")
                {
                    rs["status"] = "1";
                }
                else
                if (func.ToLower() == "pushreceiptinfo" && rr.GetString("code") == "10005")
                {
                    rs["status"] = "1";
                }
                else
                {
                    rs["status"] = "0";
                }
            }

            // After a successful card lookup the card password is checked unless password holds
            // that one fixed value. The lookup kept no body fields, so the body now holds only
            // mobile and password. A rejection throws with the service message or a default text
            // rather than returning FAIL.
            if (rr.GetString("code") == "200" && func.ToLower() == "getcardmoney" && js.GetString("password") != "会员续款")
            {
                ls_url = url + "/posapi/v4_1/card/activateTokenNoStoreId";
                x["mobile"] = js["card_id"];
                x["password"] = js["password"];
                ls_request = xjson.to_string(x);
                try
                {
                    ls_result = Forest.n_httpobject.GetWebMethodResult(ls_url, "POST",          //访问接口
                                       null, ls_request, headers, "application/json");
                }
                finally
                {
                    // This check is logged to its own file with the activateTokenNoStoreId suffix;
                    // write errors are swallowed.
                    out_parm = Jalmevik.NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                    if (!System.IO.Directory.Exists(out_parm)) System.IO.Directory.CreateDirectory(out_parm);
                    out_parm = out_parm + ls_order_sn + "_" + System.DateTime.Now.Ticks.ToString() + "_activateTokenNoStoreId.txt";
                    try
                    {
                        System.IO.File.WriteAllText(out_parm, ls_url + "\r\n\r\nStart:\r\n" + ls_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nheader:\r\n" + ToLogString(headers) + "\r\n\r\nbody:\r\n" + ToLogString(x) + "\r\n\r\nresult:\r\n" + ls_result + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                    }
                    catch { }
                }
                var rs2 = xjson.to_object(ls_result) as xdic;
                if (rs2.GetString("code") != "200") throw new Exception(rs2.GetString("message") == string.Empty ? "会员密码验证失败!" : rs2.GetString("message"));
            }

            // Status "1" is success, and "2" also counts for cancel and its query; card_id,
            // card_face and customer_id all take the card number, and both money fields take the
            // balance.
            string status = rs.GetString("status");
            if (status == "1" || (status == "2" && (func == "return" || func == "return_query")))
            {
                http_code = "OK";
                rr["Status"] = "00";
                rr["order_status"] = "SUCCESS";
                rr["trade_status"] = "TRADE_SUCCESS";
                rr["name"] = rs?.GetString("name");
                rr["mobile"] = rs?.GetString("mobile");
                rr["card_id"] = rs?.GetString("cardNo");
                rr["card_all"] = rs?.GetDecimal("balance");
                rr["card_money"] = rs?.GetDecimal("balance");
                rr["card_face"] = rs?.GetString("cardNo");
                rr["customer_id"] = rs?.GetString("cardNo");
            }
            else
            {
                http_code = "FAIL";
                rr["order_status"] = "ORDER_FAIL";
                rr["trade_status"] = "ORDER_FAIL";
            }
            // A successful recharge stores recharge_commit under func and calls OnlinePay again
            // with the same js, returning that call's result instead of this one.
            if (func.ToLower() == "recharge" && http_code == "OK")
            {
                js["func"] = "recharge_commit";
                return OnlinePay(js);
            }
            // The caller reads retcode OK or FAIL and Message from the service's message; posid,
            // receid and receipt are echoed from the request.
            rr["retcode"] = http_code;
            remark = rr.GetString("message");
            rr["posid"] = js["posid"];
            rr["receid"] = js["receid"];
            rr["receipt"] = js["receipt"];
            rr["Message"] = remark;
            rr["payment"] = string.Empty;

            // A func named cancel gets Status 09 on success; all others echo the chosen total fee
            // as SaleMoney.
            if (func == "cancel")
            {
                if (http_code == "OK")
                {
                    rr["Status"] = "09";
                    rr["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (http_code == "OK") rr["SaleMoney"] = ls_total_fee;
            }

            return rr;
        }

        /// <summary>
        /// Copies the dictionary for logging and replaces non-null password and accessToken values
        /// with asterisks, leaving the original unchanged; null goes straight to the serializer.
        /// </summary>
        private static string ToLogString(xdic d)
        {
            if (d == null) return xjson.to_string(d);
            xdic copy = new xdic();
            foreach (var item in d)
                copy[item.Key] = (item.Key == "password" || item.Key == "accessToken") && item.Value != null ? (object)"******" : item.Value;
            return xjson.to_string(copy);
        }

        /// <summary>
        /// Builds an uppercase MD5 over the non-empty entries sorted by key: {b:2, a:1} with nonce
        /// k hashes "a=1&amp;b=2&amp;key=k". It removes sign from p itself, and returns an empty
        /// string when no entry has a value.
        /// </summary>
        public override string GenerateSign(xdic p, string as_apb_nonce)
        {
            StringBuilder qs_buf = new StringBuilder();
            string ls_sign = string.Empty, ls_temp = string.Empty, ls_md5 = string.Empty;

            p.Remove("sign");

            var px = from row in p
                     orderby row.Key
                     select row;
            foreach (var item in px)
            {
                if (item.Value == null || item.Value.ToString() == string.Empty) continue;
                var row = item.Key;
                ls_sign = row;
                ls_temp = item.Key + "=" + item.Value.ToString() + "&";
                qs_buf.Append(ls_temp);
            }
            if (qs_buf.Length > 0)
            {
                qs_buf.Length = qs_buf.Length - 1;
                ls_temp = qs_buf.ToString() + "&key=" + as_apb_nonce;
                ls_md5 = xapi.md5(ls_temp).ToUpper();
            }
            return ls_md5;
        }

        /// <summary>
        /// Queries a payment by billid, keeping return_query when asked and otherwise running
        /// query; in OnlinePay a billid under ten characters is replaced by a generated number
        /// before it fills the path.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object result_html = OnlinePay(js);

            return result_html;
        }

        /// <summary>
        /// Starts a recharge for billid; on success OnlinePay chains into the commit call.
        /// </summary>
        public override object OnlineSupply(xdic js)
        {
            js.SetItem("PayType", "recharge");
            js["Func"] = "recharge";
            js.SetItem("order_sn", js.GetItem("billid"));
            var result_html = OnlinePay( js);
            return result_html;
        }
        /// <summary>
        /// Looks up a recharge by billid, which fills the rechargeOrderId placeholder in the path.
        /// </summary>
        public override object GetOnlineSupplyResult(xdic js)
        {
            js.SetItem("PayType", "recharge_query");
            js["Func"] = "recharge_query";
            js.SetItem("order_sn", js.GetItem("billid"));
            var result_html = OnlinePay(js);
            return result_html;
        }

        /// <summary>
        /// Pushes the receipt with its lines and tenders under billid; reply code 10005 also counts
        /// as success.
        /// </summary>
        public override object PushReceiptInfo(xdic js)
        {
            js.SetItem("PayType", "PushReceiptInfo");
            js["Func"] = "PushReceiptInfo";
            js.SetItem("order_sn", js.GetItem("billid"));
            var result_html = OnlinePay(js);
            return result_html;
        }

    }

}
