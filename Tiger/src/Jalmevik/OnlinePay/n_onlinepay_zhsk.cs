/*
 * Sends card payment, order status and card balance requests to a card service, with the whole
 * cleaned request dictionary as the JSON body. OnlinePay builds the action URL from the parm and
 * appid settings in sys_config. It removes null and empty fields, signs what remains with the
 * SecretKey setting, posts, logs, and maps ReturnCode into unified status fields. GetCardMoney,
 * GetOnlinePayResult and OnlinePayCancel only set Func and call OnlinePay; cancel, close and
 * return always throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using g;
using System.Net.Sockets;
using System.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 正禾刷卡
    /// </summary>
    public class n_onlinepay_zhsk : n_onlinepay
    {
        internal string merchantId { get; set; }
        internal string clientId { get; set; }
        internal string AppSecret { get; set; }
        public string Subject { get; set; }
        public n_onlinepay_zhsk()
        {
            InterFaceType = "正禾刷卡";
        }
        public override object GetCardMoney(object obj)
        {
            xdic js = obj as xdic;
            js["Func"] = "GetCardMoney";
            return OnlinePay(js);
        }
        public override object OnlinePay(xdic js)
        {
            string ret = string.Empty, ls_func = string.Empty, ls_url = string.Empty, ret_message = string.Empty;
            string mdl_common_function_post = string.Empty, ls_url_log = string.Empty;
            string str = string.Empty, body = string.Empty, data = string.Empty, data_encode = string.Empty, out_trade_no = string.Empty, payment = string.Empty, ls_trade_status = string.Empty, sCode = string.Empty, sMsg = string.Empty;
            string mch_id = string.Empty, order_sn = string.Empty, ls_respXml = string.Empty, sha256_parm = string.Empty;
            string organ = string.Empty, key = string.Empty, scanid = string.Empty, cur_pay = string.Empty, ls_status = string.Empty, ex1 = string.Empty, timespan = string.Empty, ibx_UnionId = string.Empty;
            string payment_id = js.GetItem("payment"), timestamp_str = string.Empty, sign = string.Empty, billid = string.Empty;
            System.DateTime lt_start = System.DateTime.Now, lt_now;
            body = Subject == null ? string.Empty : Subject;
            if (body == string.Empty && Options != null)
                body = Options.GetString("WeiXin", "subject");
            if (body == string.Empty) body = "微信支付付款";
            // sys_config must be set, because the signing key and the URL parts are read from it
            // without a null check.
            key = sys_config.GetString("SecretKey");//商户密钥
            ls_func = js.GetString("Func");
            if (ls_func == string.Empty) ls_func = js.GetString("PayType");
            cur_pay = js.GetString("sum_pay");
            out_trade_no = js.GetString("billid");
            // This marker is written into the request itself, so it is signed and sent along with
            // the other fields.
            js["StackTrace"] = "正禾刷卡";
            // Only payment, order-status and card-lookup actions are supported; cancel, close,
            // return and any unknown Func throw before anything is sent.
            switch (ls_func)
            {
                case "createandpay":
                    ls_url = sys_config.GetString("parm") + "/Server/Token/PlatformAPI?appid=" + sys_config.GetString("appid") + "&action=VipCardPay";
                    break;
                case "query":
                case "refresh":
                    ls_url = sys_config.GetString("parm") + "/Server/Token/PlatformAPI?appid=" + sys_config.GetString("appid") + "&action=GetOrderStatus";
                    break;
                case "GetCardMoney":
                case "getcardmoney":
                    ls_url = sys_config.GetString("parm") + "/Server/Token/PlatformAPI?appid=" + sys_config.GetString("appid") + "&action=card_info";
                    break;
                case "cancel":
                case "close":
                case "return":
                default:
                    throw new Exception("暂不支持的方法");
            }
            // Null and empty-string fields are removed from the caller's dictionary, so they are
            // neither signed nor sent. The loop walks a copy of the keys so removal during
            // iteration is allowed.
            var keys = js.Keys.ToList();
            foreach (string row in keys)
            {
                if (js[row] == null) js.Remove(row);
                if (js[row] as string == string.Empty) js.Remove(row);
            }
            // The sign is computed before it is added, and the request dictionary, sign included,
            // is the posted body.
            sign = GenerateSign(js, key);
            js["sign"] = sign;

            var js_rq = (xdic)null;

            try
            {
                ls_url_log = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(ls_url_log)) System.IO.Directory.CreateDirectory(ls_url_log);
                ls_url_log = ls_url_log + out_trade_no + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                lt_start = System.DateTime.Now;
                data = xjson.to_string(js);

                ret = n_httpobject.GetWebMethodResult(ls_url, "POST", null, data, "", "application/json");
            }
            catch (Exception ex)
            {
                js_rq = null;
                ret += "\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.InnerException?.ToString();
                // During payment or card lookup, name-resolution, timeout and connection failures
                // become a failure reply without ReturnCode. Other errors are thrown again after
                // logging.
                if ((ls_func == "createandpay" || (ls_func.ToLower() == "getcardmoney")) && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve") || (ex.Message.IndexOf("请求被中止: 操作超时") >= 0) || ex.Message.IndexOf("无法连接到远程服务器") > 0))
                {
                    js_rq = new xdic();
                    js_rq["orderState"] = "DNS Error!";
                    js_rq["refundState"] = "DNS Error!";
                    js_rq["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    js_rq["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    js_rq["errmsg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                try
                {
                    System.IO.File.WriteAllText(ls_url_log, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n请求数据:\r\n" + data + "\r\n\r\nStart:" + lt_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ret + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch { }
            }
            // A reply under 10 characters is treated as lost and raises a warning asking for a
            // retry. In the network-failure case, ret holds the exception text, so it passes this
            // check.
            if (ret == null || ret.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            // The reply is parsed only when no failure reply was built above.
            js_rq = js_rq ?? xjson.to_object(ret) as xdic;
            js_rq["Status"] = "01";
            // A card lookup counts as successful when the reply contains a card_id, whatever
            // ReturnCode says.
            if ((ls_func.ToLower() == "getcardmoney") && js_rq.GetString("card_id") != string.Empty) js_rq["ReturnCode"] = "OK";

            // Only ReturnCode "OK", compared without regard to case, maps to success; a missing
            // code maps to ORDER_FAIL.
            sCode = js_rq.GetString("ReturnCode").ToUpper();
            switch (sCode)
            {
                case "OK":
                    sCode = "OK";
                    js_rq["code"] = "SUCCESS";
                    js_rq["Status"] = "00";
                    js_rq["order_status"] = "SUCCESS";
                    js_rq["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:
                    sCode = "ORDER_FAIL";
                    js_rq["code"] = "ORDER_FAIL";
                    js_rq["order_status"] = "ORDER_FAIL";
                    js_rq["trade_status"] = "ORDER_FAIL";
                    break;
            }
            js_rq["retcode"] = sCode;
            // Message and sub_msg both take the reply's errmsg, which the failure reply above
            // fills with the exception text.
            js_rq["Message"] = js_rq["errmsg"];
            js_rq["sub_msg"] = js_rq["errmsg"];
            js_rq["PayMent"] = payment_id;
            // SaleMoney in the reply is the sum_pay read from the request, not an amount returned
            // by the service.
            js_rq["SaleMoney"] = cur_pay;
            if (ls_func == "cancel" || ls_func == "close")
            {
                if (sCode == "OK")
                {
                    js_rq["Status"] = "09";
                    js_rq["Message"] = "订单已取消!";
                }
            }

            return js_rq;
        }
        /// <summary>
        /// Joins entries sorted by key as key=value, separated by &amp;, and appends the secret
        /// from pfxFile directly with no separator before hashing with MD5. For example, {b:2, a:1}
        /// with secret S hashes "a=1&amp;b=2S". It removes sign from the caller's dictionary. An
        /// empty dictionary makes the trailing-character trim throw, and a null value throws on
        /// ToString.
        /// </summary>
        public string GenerateSign(xdic rq, string pfxFile, string as_pwd = "", string as_type = "")
        {
            string ls_tmp = string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string ls_type = string.Empty;
            string ls_sign = string.Empty;
            rq.Remove("sign");
            var infos = rq.OrderBy(row => row.Key);
            foreach (var j in infos)
            {
                sb.Append(j.Key + "=" + j.Value.ToString() + "&");
            }
            sb.Length--;
            ls_tmp = sb.ToString();
            ls_sign = xapi.md5(ls_tmp + pfxFile);
            return ls_sign;
        }
        public override object GetOnlinePayResult(xdic js)
        {
            // Every call other than a refund query is sent as an order query, keyed by billid.
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object LoParms = OnlinePay(js);
            return LoParms;
        }
        public override object OnlinePayCancel(xdic js)
        {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object LoParms = OnlinePay(js);
            return LoParms;
        }
        /// <summary>
        /// Produces "FAIL", a newline, then "Status:01,Message:" followed by the exception text.
        /// </summary>
        public override string GetErrorReturnMessage(System.Exception ex)
        {
            string LsReturn = string.Empty;
            LsReturn = "FAIL" + "\n";
            LsReturn += string.Format("Status:01,Message:{0}", ex.Message);
            return LsReturn;
        }
        public override string ExecFunction(Object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
