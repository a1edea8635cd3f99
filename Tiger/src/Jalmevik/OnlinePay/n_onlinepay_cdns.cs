/*
 * Sends scan-code payments, cancellations, refunds and queries to a bank open API through a
 * runtime library loaded by reflection, and maps the bank's reply onto the result dictionary the
 * checkout reads. OnlinePay does the work. It normalises the incoming dictionary (subject,
 * amounts, order number, organ, payment channel), picks the service type, method name and allowed
 * field list from Func or PayType, builds and filters the request, posts it through PostRequest,
 * logs request and reply to a dated file, and translates the reply code. GetOnlinePayResult and
 * OnlinePayCancel only preset Func, PayType and order_sn before calling OnlinePay. The reflected
 * method and its instance sit in static fields shared by every instance and subclass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Data;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Reflection;
using System.Threading;

using g;

using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Bank channel adapter. All behaviour is in OnlinePay. The credential properties are used only
    /// when sys_config is null.
    /// </summary>
    public class n_onlinepay_cdns : n_onlinepay
    {
        /// <summary>
        /// Sent as MrchNo in every request, whatever the operation.
        /// </summary>
        internal string MrchNo { get; set; }
        internal string appId { get; set; }
        /// <summary>
        /// public_Key, private_Key and client_cert feed the library config only when sys_config is
        /// null. appId and private_Key must still be non-empty for every operation except shoplist.
        /// </summary>
        internal string public_Key { get; set; }
        internal string private_Key { get; set; }
        internal string client_cert { get; set; }

        string __AddressInfo = null;
        /// <summary>
        /// Accepts "longitude,latitude" text. The split runs only when a comma sits past index 0,
        /// so "104.06,30.67" sets longitude "104.06" and latitude "30.67". A value without a comma,
        /// or one starting with a comma, is stored but leaves both coordinates unchanged, and parts
        /// after the second are ignored.
        /// </summary>
        internal string AddressInfo
        {
            get { return this.__AddressInfo; }
            set
            {
                if (value?.IndexOf(",")>0)
                {
                    string[] arrs = value.Split(',');
                    longitude = arrs[0];
                    latitude = arrs[1];
                }

                __AddressInfo = value;
            }
        }

        /// <summary>
        /// Sent with a leading "+" as LongitudeInfo and LatitudeInfo. A null value goes out as "+"
        /// alone.
        /// </summary>
        internal string longitude { get; set; }
        internal string latitude { get; set; }

        /// <summary>
        /// Static, so one value is shared by all channel instances. When non-empty it is the first
        /// choice for the purchase description.
        /// </summary>
        public static string Subject { get; set; }

        /// <summary>
        /// Cached reflection state shared across instances. Once __post is found, later PostRequest
        /// calls skip loading the library.
        /// </summary>
        static object sobj = null;
        static System.Reflection.MethodInfo __make = null;
        static System.Reflection.MethodInfo __post = null;
        static System.Reflection.MethodInfo __Decrypt = null;

        /// <summary>
        /// Only sets the interface label. Credentials and coordinates are assigned afterwards
        /// through the internal properties.
        /// </summary>
        public n_onlinepay_cdns() { InterFaceType = "成都农商行"; }

        /// <summary>
        /// Edits js in place, so the caller sees the added and rewritten keys, and returns a new
        /// xdic holding Status, code, order_status, trade_status, retcode and messages. The
        /// operation comes from Func, or from PayType when Func is empty. Errors before the post
        /// throw; a name-resolution failure during createandpay becomes a failure result instead.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string Fields1 = string.Empty;
            string billid = string.Empty;
            string ex1 = string.Empty;
            string ex2 = string.Empty;
            string Method = "POST";

            string rqf1 = string.Empty;
            string knid_order = string.Empty;
            string ls_inter = string.Empty;
            string ls_unscan = string.Empty;
            string retStr = string.Empty;
            string rcv = string.Empty;
            string ls_SysStatus = string.Empty;
            string PayType = string.Empty;
            string Spstatus = string.Empty;

            string PayMent = Jalmevik.Forest.ForestJson.GetItem(js, "payment");
            string ls_f = string.Empty;
            string ls_tmpPath = string.Empty;
            string ls_rqlog = string.Empty;
            bool lb_dnserror = false;
            double ld_entypaycost = 0;
            string cur_pay = string.Empty;
            string SaleMoney = string.Empty;
            string ret_SaleMoney = string.Empty;
            string txn_amt = string.Empty;
            string txn_time = string.Empty;
            string ord_status = string.Empty;
            string organ = string.Empty;
            string Data = string.Empty;
            xdic rq_data = new xdic();
            xdic Rtn = new xdic();
            xdic retdic = null;
            string resultCode = string.Empty;
            string err_code = string.Empty;
            string err_code_des = string.Empty;
            string retcode = string.Empty;
            string Status = string.Empty;
            // Subject falls back from the static Subject to the WeiXin/subject option, then to a
            // fixed default text.
            string sub = Subject ?? string.Empty;
            if(sub== string.Empty && this.Options !=null) sub=Options.GetString("WeiXin", "subject");
            if (sub == string.Empty) sub = "微信支付付款";
            ForestJson.SetItem(js, "subject", sub);

            // Takes the first 32 characters of the GUID text without dashes, followed by the
            // current tick count.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            #region 价格处理

            // SaleMoney falls back to sum_pay when missing or not numeric. A decimal value is
            // written back in minor units, rounded by the "0" format: "12.34" becomes "1234". The
            // local copy keeps the original text, which is restored after the reply.
            SaleMoney = Jalmevik.Forest.ForestJson.GetItem(js, "SaleMoney");
            if (SaleMoney == string.Empty || !base_function.IsNumber(SaleMoney)) SaleMoney = ForestJson.GetItem(js, "sum_pay");

            if ((SaleMoney != string.Empty ? SaleMoney.IndexOf(".") : -1) >= 0)
                ForestJson.SetItem(js, "SaleMoney", (double.Parse(SaleMoney) * 100).ToString("0"));

            string ls_order_sn = Jalmevik.Forest.ForestJson.GetItem(js, "order_sn");

            // The length limit is checked before the billid fallback, so a billid longer than 20
            // characters is not rejected here.
            if (ls_order_sn.Length > 20)
                throw new Exception("订单号长度超长!");

            if (ls_order_sn == string.Empty)
            {
                ls_order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_order_sn;
            }

            // Func takes priority over PayType. The resulting value selects the branch of the
            // operation switch below.
            ls_f = ForestJson.GetItem(js, "Func");
            if (ls_f == string.Empty)
                ls_f = ForestJson.GetItem(js, "PayType");

            // cur_pay is filled from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total. It is only validated for createandpay.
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

            // Order numbers under 10 characters are replaced by a 20-character one. With an
            // 18-digit tick count, the first 2 characters of the yyyyMMddHHmmssfff timestamp are
            // prefixed, making 20.
            if (ls_order_sn.Length < 10)
            {
                ls_order_sn = DateTime.Now.Ticks.ToString();
                Fields1 = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_order_sn.Length);
                ls_order_sn = Fields1 + ls_order_sn;
                ForestJson.SetItem(js, "order_sn", ls_order_sn);
            }

            // organ comes from js, then from the Main/Organ option.
            organ = ForestJson.GetItem(js, "organ");
            if (organ == string.Empty && this.Options != null)
            {
                ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ"));
            }

            // When organ is still empty after the option lookup it is set to "0000".
            if (ForestJson.GetItem(js, "organ") == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");//StoreCode
            #endregion
            #region 线下支付类型
            //自动识别线下支付方式支付宝，微信{10,11,12,13,14,15}
            ld_entypaycost = 0;
            // The first two characters of the scanned code choose the payment label returned as
            // PayMent. Only three prefixes also set pay_type, which is later copied to type.
            // Unmatched prefixes keep the payment value read from js.
            string ls_payno= ForestJson.GetItem(js, "ScanPayNo");
            if (ls_payno != string.Empty)
            {
                switch (ls_payno.Substring(0, 2))
                {
                    case "28":
                        PayMent = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        PayMent = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        PayMent = "翼支付";
                        break;
                    case "62":
                        PayMent = "银联云闪付";
                        break;
                    case "01":
                        PayMent = "数币";
                        break;
                    case "xx":
                        PayMent = "百度";
                        js["pay_type"] = "3";
                        break;
                    default:
                        break;
                }
            }
            #endregion

            // Checks the instance fields, not sys_config, so they must be set even when sys_config
            // supplies the credentials sent.
            if (ls_f.ToLower() != "shoplist")
            {
                if (appId == null || appId == string.Empty)
                    throw new ServerWarningException("未能获取AppID，不能完成支付！");
                if (private_Key == null || private_Key == string.Empty)
                    throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
            }

            // Each branch sets three things: the comma list of request fields kept by the filter
            // below, the service type, and the library method name. An unmatched value leaves the
            // list empty, so every request field is removed and Method stays "POST".
            switch (ls_f)
            {
                case "createandpay":
                    cur_pay = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay");
                    // createandpay demands a positive numeric cur_pay and copies it into Total,
                    // which feeds cost_price in the item detail.
                    if (cur_pay == string.Empty || !base_function.IsNumber(cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    else
                    {
                        ld_entypaycost = double.Parse(cur_pay);
                        if (ld_entypaycost <= 0) throw new Exception("收银金额错误！");
                        cur_pay = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay");
                        if (base_function.IsNumber(cur_pay)) js["Total"] = cur_pay;

                        Fields1 = "SvcTp,Charset,Version,MrchNo,MrchNam,MrchOrdNo,DeviceInfo,PurchDesc,SigPrdInf,HBFQNum,HBFQSellerPercent,wechatAppID,AttAch,NeedReceipt,TotFee,TrmnlIP,LongitudeInfo,LatitudeInfo,AuthCd,TimeStart,TimeExpire,OpUsrID,OpShopNo,OPTrmnlNo,GoodsTag";
                        rq_data["SvcTp"] = "unified.trade.micropay";
                        Method = "iabpQRCdPymtCdPay";
                    }
                    break;
                case "cancel":
                    Fields1 = "SvcTp,Charset,Version,MrchNo,MrchOrdNo";
                    rq_data["SvcTp"] = "unified.micropay.reverse";
                    Method = "iabpQRCdCancleOdr";
                    break;
                case "return":
                    Fields1 = "SvcTp,Charset,Version,MrchNo,MrchOrdNo,PltfrmOrdNo,MrchReFundNo,TotFee,RefundFee,OpUsrID,RefundChnl,LongitudeInfo,LatitudeInfo,AttAch";
                    rq_data["SvcTp"] = "unified.trade.refund";
                    Method = "iabpQRCdRefundApply";

                    break;
                case "query":
                case "refresh":
                    Fields1 = "SvcTp,Charset,Version,MrchNo,MrchOrdNo,PltfrmOrdNo";
                    rq_data["SvcTp"] = "unified.trade.query";
                    Method = "iabpQRCdOrdQry";
                    break;
                case "return_query":
                    Fields1 = "Charset,SvcTp,Version,MrchNo,MrchOrdNo,PltfrmOrdNo,MrchReFundNo,PltfrmRefundNo";
                    rq_data["SvcTp"] = "unified.trade.refundquery";
                    Method = "iabpQRCdRefundQry";
                    break;
            }

            // Copies values under alternate key names into js. The bank request below reads none
            // of them, but they stay in js for the caller and appear in the log file.
            js["merchant_order_sn"] = js["order_sn"];
            js["type"] = js["pay_type"];
            js["auth_code"] = js["ScanPayNo"];
            js["total_fee"] = js["cur_pay"];

            js["merchant_refund_sn"] = js["order_sn"];

            js["goods_tag"] = "示例软件";

            js["limit"] = 100;//最大限制条数,用于查询
            object[] ol_s = null;
            // Item detail is sent only when there are fewer than 50 lines. The lines are copied
            // before editing: the price in minor units is rounded down, and a zero amount gives 0.
            if (js.ContainsKey("salesitems") && (js["salesitems"] as object[]).Length < 50)
            {
                // Replacing elements of this copy leaves the array stored in js unchanged.
                ol_s = (js["salesitems"] as object[]).ToArray();
                for (int i = 0; i < ol_s.Length; i++)
                {
                    xdic salesitem = (xdic)ol_s[i];
                    if (salesitem == null) continue;
                    salesitem = ForestJson.Clone(salesitem);
                    ol_s[i] = salesitem;
                    salesitem["goods_id"] = salesitem.GetString("barcode");
                    salesitem["goods_name"] = salesitem.GetString("name");
                    salesitem["quantity"] = salesitem.GetDecimal("amount");
                    // Unit price in minor units: sum_sell 10 over amount 3 gives 333.33…, floored
                    // to 333.
                    salesitem["price"] = salesitem.GetDecimal("amount") == 0 ? 0 : Math.Floor(salesitem.GetDecimal("sum_sell") / salesitem.GetDecimal("amount") * 100);
                    salesitem.Remove("barcode");
                    salesitem.Remove("code");
                    salesitem.Remove("name");
                    salesitem.Remove("amount");
                    salesitem.Remove("sum_sell");

                }

                //支付宝
                js["detail"] = new xdic("cost_price", Math.Floor(js.GetDecimal("Total") * 100), "receipt_id", js["receipt"], "goods_detail", ol_s);
            }

            // Returned as SaleMoney in the result, formatted to two decimals: 12.5 becomes
            // "12.50".
            ret_SaleMoney = js.GetDecimal("sum_pay").ToString("0.00");

            #region 兼容SMx接口

            xdic head = new xdic();
            head["APIVerNo"] = "V1";
            head["PdVerNo"] = "1.0";
            head["RqsJrnlNo"] = DateTime.Now.Ticks.ToString() + new Random().Next(1000, 9999).ToString();
            head["APP_Key"] = "";
            head["Rndm_Num"] = "";
            head["APP_Token"] = "";
            head["MAC_Adr"] = "";
            head["IP_Adr"] = "";
            head["APP_VNo"] = "";
            head["APP_Sgn"] = "";
            head["Txn_ModDsc"] = "";
            head["SDK_VNo"] = "";
            head["SDK_Sgn"] = "";
            head["API_VNo"] = "";
            head["PD_VNo"] = "";
            head["Sgn"] = "";
            head["Rqs_Jrnl_No"] = "";
            head["Rqs_Dt"] = "";
            head["Rqs_Tm"] = "";
            #endregion
            // Keeps an SvcTp key even when no operation matched. An empty value is dropped by the
            // filter.
            rq_data["SvcTp"] = rq_data["SvcTp"] ?? "";
            rq_data["Charset"] = "UTF-8";
            rq_data["Version"] = "2.0";
            rq_data["MrchNo"] = MrchNo;
            rq_data["MrchNam"] = "";
            rq_data["MrchOrdNo"] = ls_order_sn;
            // Device id is posid, or the local computer name when posid is empty.
            rq_data["DeviceInfo"] = js.GetString("posid")==string.Empty? base_function.GetLocalComputerName() : js.GetString("posid"); ;
            rq_data["PurchDesc"] = sub;
            rq_data["SigPrdInf"] = ol_s;
            rq_data["HBFQNum"] = "";
            rq_data["HBFQSellerPercent"] = "100";
            rq_data["wechatAppID"] = "";
            rq_data["AttAch"] = "";
            rq_data["NeedReceipt"] = "";
            // Amount in minor units, truncated: 12.345 becomes 1234. RefundFee uses the same
            // value.
            rq_data["TotFee"] = Math.Truncate(js.GetDecimal("sum_pay") * 100);
            rq_data["TrmnlIP"] = "255.255.255.0";
            rq_data["LongitudeInfo"] = "+"+ longitude;
            rq_data["LatitudeInfo"] = "+"+ latitude;
            if (js["ScanPayNo"] != null) rq_data["AuthCd"] = js["ScanPayNo"];
            // The payment window runs from busdate to two minutes later, both as yyyyMMddHHmmss.
            rq_data["TimeStart"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
            rq_data["TimeExpire"] = js.GetDateTime("busdate").AddMinutes(2).ToString("yyyyMMddHHmmss");
            rq_data["OpUsrID"] = js["receid"];
            rq_data["OpShopNo"] = js["organ"];
            rq_data["OPTrmnlNo"] = "";
            rq_data["GoodsTag"] = "";
            // For return, the scanned code goes out as the platform order number and MrchOrdNo is
            // overwritten with empty text, so the filter drops it. Other operations send an empty
            // PltfrmOrdNo, which is dropped too.
            rq_data["PltfrmOrdNo"] = ls_f == "return" ? js["ScanPayNo"] : "";
            // The refund number reuses the order number.
            rq_data["MrchReFundNo"] = ls_order_sn;
            rq_data["RefundFee"] = Math.Truncate(js.GetDecimal("sum_pay") * 100);
            rq_data["RefundChnl"] = "";
            rq_data["MrchOrdNo"] = ls_f == "return" ? "" : ls_order_sn;
            rq_data["PltfrmRefundNo"] = "";

            // Wrapping the list and each key in commas makes the match whole-name and
            // case-insensitive: "TotFee" matches ",totfee,", while a key like "Fee" cannot match
            // inside it. Keys are copied to an array first so entries can be removed inside the
            // loop. Null or empty values are removed as well.
            Fields1 = "," + Fields1.ToLower() + ",";
            string[] keys = ((IDictionary<string, object>)rq_data).Keys.ToArray();
            foreach (string k in keys)
            {
                if (Fields1.IndexOf("," + k.ToLower() + ",") < 0)
                {
                    ((IDictionary<string, object>)rq_data).Remove(k);
                    continue;
                }
                if (rq_data[k] == null || rq_data[k].ToString() == string.Empty)
                {
                    ((IDictionary<string, object>)rq_data).Remove(k);
                }
            }
            // The log text is taken before config is attached, so the credentials are not written
            // to the log file.
            ls_rqlog = xjson.to_string(rq_data);
            xdic config = new xdic();
            // Credentials come from the instance fields, or from sys_config when present. In that
            // case sys_config's SecretKey is sent as client_cert.
            if(this.sys_config==null)
            {
                config["appId"] = this.appId;
                config["url"] = "https://sandboxopentest.cdrcb.com/baseapi/java/openapi";//sandbox
                config["url"] = "https://open.cdrcbank.com/baseapi/java/openapi";
                config["public_Key"] = this.public_Key;
                config["client_cert"] = this.client_cert;
                config["private_Key"] = this.private_Key;
            }
            else
            {
                config["appId"] = this.sys_config["appId"];
                config["url"] = "https://sandboxopentest.cdrcb.com/baseapi/java/openapi";//sandbox
                config["url"] = "https://open.cdrcbank.com/baseapi/java/openapi";
                config["public_Key"] = this.sys_config["public_Key"];
                config["client_cert"] = this.sys_config["SecretKey"];
                config["private_Key"] = this.sys_config["private_Key"];
            }
            // config is added after filtering, so it always reaches the library with the request.
            rq_data["config"] = config;

            try
            {
                try
                {
                    // The log file goes under ResultFiles\<date>\ as <order>_<ticks>.txt. The path
                    // is built before posting so the finally block can write it on every outcome.
                    ls_tmpPath = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                    if (Directory.Exists(ls_tmpPath) == false) Directory.CreateDirectory(ls_tmpPath);
                    ls_tmpPath = ls_tmpPath + ls_order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    ex1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    retStr = PostRequest(rq_data, Method);
                }
                catch (Exception ex)
                {
                    // Keeps message, stack trace and inner exception as the logged reply text.
                    retStr = ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.InnerException?.ToString();
                    // For createandpay, a name-resolution failure (local-language or English
                    // message) becomes a result: lb_dnserror skips reply parsing, and RspCd
                    // "FFFFFF" in the request dictionary maps to ORDER_FAIL in the switch below.
                    // Any other exception is rethrown after the log is written.
                    if (ls_f == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                    {
                        Rtn = new xdic();
                        Rtn["code"] = "DNS Error!";
                        Rtn["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                        Rtn["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                        rq_data["RspCd"] = "FFFFFF";
                        Rtn["Status"] = "01";
                        lb_dnserror = true;
                    }
                    else
                        throw ex;
                }
                finally
                {
                    // A failure to write the log is swallowed, so it cannot replace the payment
                    // result or the original exception.
                    try
                    {
                        File.WriteAllText(ls_tmpPath, ex2 + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n请求数据:\r\n" + ls_rqlog + "\r\n\r\nStart:" + ex1 + "\r\n\r\n" + rqf1 + "\r\n\r\n" + retStr + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                    }
                    catch { }
                }
                if (!lb_dnserror)
                {
                    // Restores SaleMoney's original decimal text in js, undoing the minor-unit
                    // rewrite.
                    ForestJson.SetItem(js, "SaleMoney", SaleMoney);
                    // A reply under 10 characters counts as no result and raises a warning that
                    // asks for a retry.
                    if (retStr == null || retStr.Length < 10)
                    {
                        throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                    }
                    else
                    {
                        // The reply holds Head and Data. Data replaces rq_data, so every later
                        // read of rq_data sees reply fields, not request fields.
                        retdic = xjson.to_object(retStr) as xdic;
                        Rtn = retdic["Head"] as xdic;
                        rq_data = retdic["Data"] as xdic;
                        // For createandpay and return, a head code other than 000000 forces
                        // FFFFFF, whatever Data reports, so the switch yields ORDER_FAIL.
                        if ((Rtn.GetString("RspCd") != "000000") && (ls_f == "createandpay" || ls_f == "return"))
                        {
                            rq_data["RspCd"] = "FFFFFF";
                        }

                        // Rtn is rebuilt with Status "01" as the default. Only the success cases
                        // below change it to "00".
                        Rtn = new xdic();

                        #region 解开数据对象
                        //解开数据对象  
                        Rtn.Add("Status", "01");
                        #endregion

                    }
                }
                #region 解支付结果
                // retcode starts as the upper-cased RspCd from Data, or from the request on the
                // DNS path.
                retcode = rq_data.GetString("RspCd").ToUpper();
                // needqry "Y" means the payer is still confirming. The thread blocks 3000 ms for
                // createandpay, otherwise 120 ms, and the result maps to WAIT.
                if (rq_data.GetString("needqry")=="Y")
                {
                    retcode = "USERPAYING";
                    Thread.Sleep(ls_f == "createandpay" ? 3000 : 120);
                }

                // On a successful query or refresh, the transaction state TxnSte decides the
                // outcome. An empty state with rspSts "F" and no needqry becomes FFFFFF, i.e.
                // ORDER_FAIL.
                if ((ls_f == "query" || ls_f == "refresh") && retcode=="000000")
                {
                    retcode = rq_data.GetString("TxnSte");
                    if(retcode== string.Empty && rq_data.GetString("rspSts")=="F" && rq_data.GetString("needqry") != "Y")
                    {
                        retcode = "FFFFFF";
                    }
                }
                else if (ls_f == "query" && retcode!= "000000")
                {
                    // Only query reaches this branch on failure. An empty state with busdate less
                    // than two seconds old still maps to waiting; otherwise the rspSts rule above
                    // applies.
                    retcode = rq_data.GetString("TxnSte");
                    if (retcode == string.Empty && js.GetDateTime("busdate") > DateTime.Now.AddSeconds(-2))
                    {
                        retcode = "WAIT_BUYER_PAY";
                    }
                    else if (retcode == string.Empty && rq_data.GetString("rspSts") == "F" && rq_data.GetString("needqry") != "Y")
                    {
                        retcode = "FFFFFF";
                    }
                }

                // Maps bank codes onto the checkout's codes. SUCCESS and 000000 give OK with
                // Status "00". The listed failure codes give ORDER_FAIL. Waiting codes give WAIT
                // with order_status TRADE_SUCCESS. Empty text waits one second before returning
                // WAIT unless createandpay reports RspSts "F". Anything else is FAIL.
                switch (retcode)
                {
                    case "SUCCESS":
                        retcode = "OK";
                        Rtn["code"] = "SUCCESS";
                        Rtn["Status"] = "00";
                        Rtn["order_status"] = "SUCCESS";
                        Rtn["trade_status"] = "TRADE_SUCCESS";
                        break;
                    case "000000":
                        retcode = "OK";
                        Rtn["code"] = "SUCCESS";
                        Rtn["Status"] = "00";
                        Rtn["order_status"] = "SUCCESS";
                        Rtn["trade_status"] = "TRADE_SUCCESS";
                        break;
                    case "FFFFFF":
                    case "NOTPAY":
                    case "CLOSED":
                    case "REVOKED":
                    case "APPID_MCHID_NOT_MATCH":
                    case "AUTH CODE INVALID":
                    case "AUTH_CODE_INVALID":
                    case "REVERSE":
                    case "REFUND NOT EXISTS":
                        retcode = "ORDER_FAIL";
                        Rtn["code"] = "ORDER_FAIL";
                        Rtn["order_status"] = "ORDER_FAIL";
                        Rtn["trade_status"] = "ORDER_FAIL";
                        break;
                    case "USERPAYING":
                    case "10003":
                    case "WAIT_BUYER_PAY":
                    case "04":
                    case "xxxx":
                        retcode = "WAIT";
                        Rtn["result_message"] = "正在等待用户输入密码！";
                        Rtn["rspMsg"] = Rtn["result_message"];
                        Rtn["code"] = "WAIT_BUYER_PAY";
                        Rtn["order_status"] = "TRADE_SUCCESS";
                        Rtn["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "":
                        if (ls_f== "createandpay" && rq_data.GetString("RspSts") == "F")
                        {
                            retcode = "FAIL";
                            Rtn["code"] = "FAIL";
                            Rtn["order_status"] = ls_f == "createandpay" ? "ORDER_FAIL" : "FAIL";
                            Rtn["trade_status"] = "ORDER_FAIL";

                        }
                        else
                        {
                            Thread.Sleep(1000);
                            retcode = "WAIT";
                            Rtn["result_message"] = "正在等待用户输入密码！";
                            Rtn["rspMsg"] = Rtn["result_message"];
                            Rtn["code"] = "WAIT_BUYER_PAY";
                            Rtn["order_status"] = "TRADE_SUCCESS";
                            Rtn["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;
                    case "PAYERROR":
                        {
                            if (ls_f == "createandpay")
                            {
                                retcode = "FAIL";
                                Rtn["code"] = "FAIL";
                                Rtn["order_status"] = ls_f == "createandpay" ? "ORDER_FAIL" : "FAIL";
                                Rtn["trade_status"] = "ORDER_FAIL";
                            }
                            else
                            {
                                retcode = "ORDER_FAIL";
                                Rtn["code"] = "ORDER_FAIL";
                                Rtn["order_status"] = "ORDER_FAIL";
                                Rtn["trade_status"] = "ORDER_FAIL";
                            }
                        }
                        break;
                    default:
                        retcode = "FAIL";
                        Rtn["code"] = "FAIL";
                        Rtn["order_status"] = ls_f == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        Rtn["trade_status"] = "ORDER_FAIL";
                        break;
                }

                Rtn["retcode"] = retcode;

                // Message and sub_msg take RspDesc from the reply data.
                Fields1 = rq_data.GetString("RspDesc");
                Rtn["Message"] = Fields1;
                Rtn["sub_msg"] = Fields1;
                Rtn["PayMent"] = PayMent;
                Rtn["SaleMoney"] = ret_SaleMoney;
                #endregion

                // A successful cancel is reported as Status "09".
                if (ls_f == "cancel")
                {
                    if (retcode == "OK")
                    {
                        Rtn["Status"] = "09";
                        Rtn["Message"] = "订单已取消!";
                    }
                }
            }
            finally
            {

            }
            return Rtn;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            // Func is set, so it chooses the operation: return_query is kept, and any other value
            // becomes query. The order number is taken from billid.
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");

            js["Func"] = js.GetString("Func")== "return_query" ? "return_query" : "query";

            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            object retu = OnlinePay(js);
            return retu;
        }

        //取消
        public override object OnlinePayCancel(xdic js)
        {
            // Sets both keys to cancel and takes the order number from billid before delegating to
            // OnlinePay.
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            object retu = OnlinePay(js);
            return retu;
        }

        /// <summary>
        /// Produces "FAIL\nStatus:01,Message:&lt;exception message&gt;".
        /// </summary>
        public override String GetErrorReturnMessage(Exception ex)
        {
            String retu = String.Empty;
            retu = "FAIL\n";
            retu += String.Format("Status:01,Message:{0}", ex.Message);
            return retu;
        }

        /// <summary>
        /// Passes the input unchanged to the inherited DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// The library file's presence is checked on every call. On the first call the assembly is
        /// loaded and the public static PostRequest of type SMx.cdns is looked up. Because that
        /// method is static, reflection ignores the sobj target. A result that is not a string
        /// comes back as null, which OnlinePay treats as no reply.
        /// </summary>
        public string PostRequest(xdic rq, string ls_func)
        {
            string ls_file = string.Empty;
            string ls_msg = string.Empty;

            ls_file = NoName.ApplicationPath + @"\SMx.dll";
            if (File.Exists(ls_file) == false) throw new Exception("系统运行库文件不存在!");
            if (__post == null)
            {
                Assembly asm = Assembly.LoadFile(ls_file);
                Type testtype = asm.GetType("SMx.cdns");
                sobj = Activator.CreateInstance(testtype);

                __post = testtype.GetMethod("PostRequest", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
            }
            if (__post == null) throw new Exception("系统运行库加载失败!");
            return __post.Invoke(sobj, new object[] { rq, ls_func }) as string;
        }
    }

    /// <summary>
    /// Adds no members: each of these subclasses behaves exactly like n_onlinepay_cdns and shares
    /// its static reflection cache.
    /// </summary>
    public class n_onlinepay_cdns1 : n_onlinepay_cdns
    {
    }

    public class n_onlinepay_cdns2 : n_onlinepay_cdns
    {
    }

    public class n_onlinepay_cdns3 : n_onlinepay_cdns
    {
    }

    public class n_onlinepay_cdns4 : n_onlinepay_cdns
    {
    }
}
