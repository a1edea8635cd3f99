/*
 * Carries out balance lookup, payment, refund and order query against a card-payment HTTP API, all
 * through OnlinePay; GetCardMoney and GetOnlinePayResult only set Func and delegate to it.
 * OnlinePay fills gaps in the incoming xdic (order number, amount, store code, sales lines) and
 * chooses an endpoint, HTTP method and whitelist of body keys from the pay type. It then builds a
 * request dictionary, signs it with GenerateSign, and sends it through n_httpobject. The JSON
 * reply is mapped back into a result xdic with status codes, balance and echoed receipt fields.
 * Each call writes its request and reply to a dated text log. Credentials and the base URL are
 * read from sys_config when it is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using System.IO;
using g;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_qfkj : n_onlinepay
    {
        /// <summary>
        /// Base address read from the "parm" config value; every endpoint template is appended to
        /// it to form the request URL.
        /// </summary>
        private string url {get;set;}

        public n_onlinepay_qfkj()
        {
            InterFaceType = "抖音";
        }

        /// <summary>
        /// 获取卡内余额
        /// </summary>
        public override object GetCardMoney(object obj)
        {
            g.xdic js = obj as g.xdic;
            // Func takes precedence over PayType in OnlinePay, so this sends the call down the
            // balance branch, which uses GET with an empty body.
            js["Func"] = "GetCardMoney";
            return this.OnlinePay(js);
        }

        public override object OnlinePay(g.xdic js)
        {
            string appid = string.Empty;
            string nonceStr = string.Empty;
            string sign = string.Empty;
            string outTradeNo = string.Empty;
            string prepay_id = string.Empty;
            string method = "POST";
            string requestData = string.Empty;
            string ls_costMoney = string.Empty;
            string requestUrl = string.Empty;
            string tradeNo = string.Empty;
            string partnerid = string.Empty;
            string cur_pay = string.Empty;
            double dcur_pay = 0;
            string PayType = string.Empty;
            string apiUrl = string.Empty;
            string SaleMoney = string.Empty;
            string result = string.Empty;
            string card_id = string.Empty;
            string ls_path = string.Empty;
            string sign_type = string.Empty;
            string timestamp = string.Empty;
            string ls_code = string.Empty;
            xdic rq = new xdic();
            DateTime dt_start = DateTime.Now;
            string ll_remain = string.Empty;
            xdic api_parms = new xdic();

            string subject = string.Empty;
            subject = "微信支付付款";
            js.SetItem("subject", subject);
            // A dash-free GUID is already 32 hex characters, so the substring keeps only the GUID
            // and cuts off the tick suffix.
            js.SetItem("nonce_str" , (System.Guid.NewGuid().ToString().Replace("-","") + System.DateTime.Now.Ticks.ToString()).Substring(0,32));
            SaleMoney = js.GetItem("SaleMoney");
            // SaleMoney is not sent to the API; it is only copied back into the result when the
            // call succeeds.
            if (SaleMoney == string.Empty || !SaleMoney.IsNumber())
                SaleMoney = js.GetItem("sum_pay");

            outTradeNo = js.GetItem("order_sn");
            // The 20-character limit applies to order_sn as supplied; a billid used as the
            // fallback below is not checked against it.
            if (outTradeNo.Length > 20)
                throw new Exception("订单号长度超长!");
            if (outTradeNo == string.Empty)
            {
                outTradeNo = js.GetItem("billid");
                js["order_sn"] = outTradeNo;
            }
            nonceStr = js.GetString("nonce_str");
            PayType = js.GetItem("Func");
            if (PayType == string.Empty) PayType = js.GetItem("PayType");
            // cur_pay takes the first non-empty value of total_fee, SaleMoney, pay_total and
            // Total; it later becomes both the fee and the refund amount.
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
            // Short numbers are replaced by a 20-character one: with an 18-digit tick count the
            // prefix is the first 2 characters of the timestamp, giving "20" plus the ticks.
            if (outTradeNo.Length < 10)
            {
                outTradeNo = System.DateTime.Now.Ticks.ToString();
                prepay_id = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - outTradeNo.Length);
                outTradeNo = prepay_id + outTradeNo;

                js.SetItem("order_sn", outTradeNo);
            }
            partnerid = js.GetItem("organ");
            if (partnerid == string.Empty && this.Options != null)
            {
                js.SetItem("organ", this.Options.GetString("Main", "Organ"));
            }
            if (partnerid == string.Empty)
                js.SetItem("organ", "0000");

            // Each sales line gets the field names the request uses; with amount 3 and sum_sell 10
            // the price is 3.33.
            object[] ary = js["salesitems"] as object[];
            if (ary != null)
            {
                foreach (xdic it in ary)
                {
                    it["goods_id"] = it["barcode"];
                    it["goods_name"] = it["name"];
                    it["quantity"] = it.GetDecimal("amount");
                    // A zero amount takes the line total as the price.
                    it["price"] = it.GetDecimal("amount") == 0 ? Math.Round(it.GetDecimal("sum_sell"), 2) : Math.Round(it.GetDecimal("sum_sell") / it.GetDecimal("amount"), 2);
                }
            }
            js["method"] = "POST";
            // Each case sets a URL template and, in requestData, the comma-delimited list of rq
            // keys allowed into the body and signature; an unmatched PayType such as cancel leaves
            // both empty.
            switch (PayType)
            {
                case "createandpay":
                    cur_pay = js.GetItem("cur_pay");
                    if (cur_pay == string.Empty || !cur_pay.IsNumber())
                        throw new Exception("微支付不允许空刷！");
                    // Payment requires a numeric, positive cur_pay; the checks run only in this
                    // branch, so refunds and queries accept any amount.
                    dcur_pay = double.Parse(cur_pay);
                    if (dcur_pay <= 0)
                        throw new Exception("收银金额错误！");
                    cur_pay = js.GetItem("cur_pay");
                    if (cur_pay.IsNumber())
                        js["Total"] = cur_pay;
                    //订单
                    requestData = ",orderid,poskey,item,fee,source,id,timestamp,items,addition,";
                    apiUrl = "/app/pospay?appid={appid}&sign={sign}";
                    break;
                case "getcardmoney":
                case "GetCardMoney":
                    //获取余额
                    requestData = "";
                    apiUrl = "/app/getuser?appid={appid}&source={source}&id={id}";
                    method = "GET";
                    break;
                case "return":
                    //退款
                    requestData = ",orderid,poskey,refund,source,id,timestamp,";
                    apiUrl = "/app/refund?appid={appid}&sign={sign}";
                    break;
                case "query":
                case "return_query":
                    //查询
                    requestData = ",orderid,poskey,refund,source,id,timestamp,";
                    apiUrl = "/app/getorder?appid={appid}&orderid={orderid}";
                    method = "GET";
                    break;
            }

            // Without sys_config, api_parms stays empty, so poskey, appid and the secret are
            // missing and url keeps its earlier value.
            if (this.sys_config != null)
            {
                api_parms["poskey"] = sys_config["PartnerID"];
                api_parms["appid"] = sys_config["AppID"];
                api_parms["AppSecret"] = sys_config["SecretKey"];
                api_parms["item"] = sys_config["OpenID"];
                url = sys_config.GetString("parm");
            }

            rq["orderid"] = js["原始订单号"];   // orderid 传订单,等于要退的单号
            rq["poskey"] = "";  //门店编号，站点编号,poskey与item必填1个,若都配置，优先poskey
            // Amounts go out in hundredths and are truncated, not rounded: 12.345 becomes 1234.
            rq["refund"] = Math.Truncate(js.GetDecimal("cur_pay") * 100); //退款金额,int类型，金额以分为单位,退款可大于订单的金额
            rq["source"] = "";   //	会员卡类型:cardid/sno/openid/tel/idcard/other
            rq["id"] = "";       //	会员卡号(当卡号type 为身份证号时,须拼接 10000_
            rq["timestamp"] = "";//时间戳
            card_id = js.GetString("card_id");
            // The first eight characters are reversed in two-character pairs, so "12345678"
            // becomes "78563412"; anything after the eighth character is dropped.
            if (card_id.Length >= 8)
                card_id = card_id.Substring(6, 2) + card_id.Substring(4, 2) + card_id.Substring(2, 2) + card_id.Substring(0, 2);

            // The original order number wins; order_sn is used only when that field is empty.
            rq["orderid"] = rq.GetString("orderid") == string.Empty ? js["order_sn"] : rq["orderid"];
            rq["poskey"] = api_parms["poskey"];
            rq["item"] = api_parms["item"];
            rq["fee"] = Math.Truncate(js.GetDecimal("cur_pay") * 100); //金额,int类型，金额以分为单位
            rq["source"] = "cardid";
            rq["id"] = card_id;
            rq["timestamp"] = xapi.timestamp();
            rq["items"] = "";
            rq["addition"] = "";
            //订单数据:item,fee,items,addition,timestamp,fee,,source,id
            requestData = "," + requestData.ToLower() + ",";
            foreach (string it in rq.Keys.ToList())
            {
                // Keys missing from the whitelist or holding empty values are dropped. For a
                // balance lookup the list is empty, so rq ends up empty and the signature is an
                // empty string.
                if (!(requestData.IndexOf("," + it.ToLower() + ",") >= 0 && rq[it] != null) || string.IsNullOrEmpty(rq.GetString(it)))
                    rq.Remove(it);
            }
            // The signature covers only the filtered rq, so the URL-only fields set in rs below
            // are not part of it.
            sign = this.GenerateSign(rq, api_parms.GetString("AppSecret"));
            xdic rs = new xdic();
            rs["appid"] = api_parms["appid"];
            rs["source"] = "cardid";
            rs["id"] = card_id;
            rs["orderid"] = rq["orderid"];
            rs["sign"] = sign;
            //将data的参数替换到api请求中
            foreach (KeyValuePair<string, object> it in rs)
            {
                if (it.Value == null) continue;
                apiUrl = apiUrl.Replace("{" + it.Key + "}", it.Value.ToString());
            }
            requestUrl = url + apiUrl;
            xdic jsret = new xdic();

            try
            {
                //判断日志存放目录是否存在
                ls_path = Jalmevik.NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_path))
                    System.IO.Directory.CreateDirectory(ls_path);

                // GET requests send no body; POST sends the filtered rq as JSON.
                requestData = method == "GET" ? "" : g.xjson.to_string(rq);
                result = n_httpobject.GetWebMethodResult(requestUrl, method, null, requestData, null, "application/json");
                xdic ldic = g.xjson.to_object(result) as xdic;
                ls_code = ldic.GetString("result");
                // Only a numeric, positive result counts as a reply with data; then the data
                // object becomes the result and the result code is copied into it. message is
                // copied in every case.
                if (ls_code.IsNumber() && ldic.GetInt32("result") > 0)
                {
                    jsret = ldic["data"] as xdic ?? new xdic();
                    jsret["result"] = ls_code;
                }
                jsret["err_msg"] = ldic["message"];
                jsret["sub_msg"] = ldic["message"];
            }
            catch (Exception ex)
            {
                result = result + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace;

                // For payment only, a failure to resolve the host name is returned as a failed
                // order (order_status 3) instead of being thrown; every other exception propagates
                // after logging.
                if (PayType == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    jsret = new xdic();
                    jsret["order_status"] = "3";
                    jsret["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    jsret["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                //保存日志
                ls_path = ls_path + outTradeNo + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    // Failures while writing the log are swallowed so they cannot replace the
                    // payment result.
                    File.WriteAllText(ls_path, requestUrl + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\nStart:\r\n" + dt_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\ndata:\r\n" + requestData + "\r\n\r\nresult:\r\n" + result + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
                }
                catch
                {
                }
            }

            // Lower-casing makes both balance spellings match here. For these types success
            // depends on result alone; other types keep any success value that came in the reply
            // data.
            if (PayType.ToLower() == "getcardmoney" || PayType.ToLower() == "return")
                jsret["success"] = jsret.GetString("result") == "1" ? "1" : "0";
            // A balance reply without a cardid is marked -1, which falls to the failure branch
            // below.
            if (PayType.ToLower() == "getcardmoney" && jsret.GetString("cardid") == string.Empty)
                jsret["success"] = "-1";

            ls_code = jsret.GetString("result");
            // Any result other than "1" forces failure, whatever the reply data said.
            if (ls_code != "1")
                jsret["success"] = "0";

            switch (jsret.GetString("success"))
            {
                case "1":
                    //返回： 00 表示成功。09 相同单号，退货单已退货。-1相同单据金额错误，07表示其它错误。
                    ls_code = "OK";
                    jsret["Status"] = "00";
                    jsret["order_status"] = "SUCCESS";
                    jsret["trade_status"] = "TRADE_SUCCESS";
                    //总卡内余额	
                    jsret["card_all"] = jsret.GetDecimal("balance") * 0.01M;
                    //当前剩余金额*人民币比例	
                    jsret["card_money"] = jsret.GetDecimal("balance") * 0.01M;
                    //卡号	卡号
                    jsret["card_face"] = jsret["id"];
                    jsret["customer_id"] = jsret["id"];
                    break;
                default:
                    ls_code = "FAIL";
                    jsret["order_status"] = "ORDER_FAIL";
                    jsret["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // retcode is OK only when success was "1"; every other outcome, including the caught
            // DNS case, reports FAIL.
            jsret["retcode"] = ls_code;
            string err_msg = jsret.GetString("err_msg");
            jsret["posid"] = js["posid"];
            jsret["receid"] = js["receid"];
            jsret["receipt"] = js["receipt"];
            jsret["Message"] = err_msg;
            jsret["payment"] = tradeNo;
            jsret["refund_sn"] = js["billid"];

            // A successful cancel is reported as status 09 instead of copying SaleMoney back.
            if (PayType == "cancel")
            {
                if (ls_code == "OK")
                {
                    jsret["Status"] = "09";
                    jsret["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_code == "OK")
                    jsret["SaleMoney"] = SaleMoney;
            }
            return jsret;
        }

        /// <summary>
        /// sign
        /// </summary>
        public override string GenerateSign(xdic p, string as_apb_nonce)
        {
            StringBuilder sb = new StringBuilder();
            string ls_temp = string.Empty;
            string ls_sign = string.Empty;

            // Removing sign first keeps any earlier signature out of the signed text; this also
            // removes it from the caller's dictionary.
            p.Remove("sign");
            // orderby here uses the default string comparer, which is culture-sensitive rather
            // than ordinal.
            IOrderedEnumerable<KeyValuePair<string, object>> kvsts =
                from row in p
                orderby row.Key
                select row;
            // Keys are joined in ordinal-sorted order and empty values are skipped, for example
            // fee=1250&orderid=A1&timestamp=... before the secret is appended.
            foreach (KeyValuePair<string, object> it in kvsts)
            {
                if (it.Value == null || it.Value.ToString() == string.Empty)
                    continue;
                string ls_key = it.Key;
                ls_temp = it.Key + "=" + it.Value.ToString() + "&";
                sb.Append(ls_temp);
            }
            // When every value is empty, the signature is an empty string and no hash is computed.
            if (sb.Length <= 0)
                return ls_sign;
            // Drops the trailing & left by the last pair.
            sb.Length--;

            ls_temp = sb.ToString() + "&key=" + as_apb_nonce;
            // The MD5 of the joined pairs plus "&key=" and the secret is upper-cased, so the
            // signature uses upper-case letters.
            ls_sign = xapi.md5(ls_temp).ToUpper();
            return ls_sign;
        }

        /// <summary>
        /// 获取支付结果
        /// result值，1为成功
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            // Func decides the branch in OnlinePay: a return_query stays one, and anything else
            // becomes a plain query. billid is used as the order number for the lookup.
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object ret = this.OnlinePay(js);
            return ret;
        }
    }
}
