/*
 * Sends a payment, status query or reversal request to a remote checkout HTTP API and turns the
 * reply into a status word followed by comma-separated key:value pairs. ExecFunction parses the
 * caller's comma- or newline-separated key:value text into a JSON dictionary and makes sure
 * order_sn is 20 characters. It then gets an access token, either the Token property or a fresh
 * GetToken login. It fills a query-string template twice, with raw values for signing and
 * URL-encoded values for sending, and issues a GET. GetToken follows the same template, nonce and
 * signature sequence against a login endpoint, and GetErrorReturnMessage builds a FAIL reply in
 * the same shape as ExecFunction's output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_szwzf : n_onlinepay_wzf
    {
        /// <summary>
        /// Login name for GetToken and for the {username} placeholder; it is URL-encoded in the
        /// string that is sent.
        /// </summary>
        internal string LogID { get; set; }
        /// <summary>
        /// Password for GetToken and the {password} placeholder; it is sent only as the MD5 of its
        /// lowercased form, and it must be non-null because ToLower is called on it.
        /// </summary>
        internal string LogPass { get; set; }

        /// <summary>
        /// Only sets InterFaceType; the request itself is built and sent by ExecFunction.
        /// </summary>
        public void CreateAndPay(string ls_input)
        {
            this.InterFaceType = "杭州首展";
        }

        public override string ExecFunction(Object obj1)
        {
            string ls_buffer = string.Empty;
            string ls_parm = string.Empty;
            string ls_url = "";
            string ls_sign = "";
            string ls_NonceStr = "";
            string ls_httpmethod = "GET";
            string ls_param = string.Empty;
            string ls_arry_data = string.Empty;
            string s_errorcode = string.Empty;
            string s_msg = string.Empty;
            string s_code = "";
            string s_token = "";
            string s_source_http = "";
            int li_textfind = 0;
            Double dsaleMoney = 0;
            string DindPath, ls_printfile = string.Empty;
            ls_buffer = obj1 as string;
            // Commas become line breaks and all spaces are dropped, so "order_sn:123, Total:5"
            // yields the lines "order_sn:123" and "Total:5"; spaces inside values are removed as
            // well.
            ls_buffer = ls_buffer.Replace(",", "\n").Replace(" ", "");
            string[] arry_data = ls_buffer.Split('\n');
            ls_buffer = string.Empty;

            xdic inJson, CkrJson;

            foreach (string line in arry_data)
            {
                // Lines without a colon are ignored; lines already starting with a quote are taken
                // as ready-made JSON and appended unchanged.
                if (line.IndexOf(":") < 0) { continue; }
                if (line.StartsWith(","))
                {
                    ls_buffer += line;
                    continue;
                }
                if (line.StartsWith("\""))
                {
                    ls_buffer += line;
                    continue;
                }
                ls_parm = line.Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace(",", "");
                // The key ends at the first colon, so a value may itself contain colons; a line
                // starting with a colon has no key and is skipped.
                li_textfind = ls_parm.IndexOf(":");
                if (li_textfind <= 0) continue;
                // Total:5 becomes "Total":"5", followed by a newline, so every value enters the
                // dictionary as a string.
                ls_parm = "\"" + ls_parm.Substring(0, li_textfind) + "\":\"" + ls_parm.Substring(li_textfind + 1) + "\",\n";
                ls_buffer += ls_parm;
            }


            inJson = new xdic();
            inJson = xjson.to_object(ls_buffer) as xdic;
            // A non-empty subject in the Main options section overrides any subject from the
            // input.
            if (Options.GetString("Main", "subject") != string.Empty)        //subject
            {
                ForestJson.SetItem(inJson, "subject", Options.GetString("Main", "subject"));
            }

            string s_ordersn = ForestJson.GetItem(inJson, "order_sn");
            if (s_ordersn.Length > 20) throw new Exception("订单号长度超长!");

            string PayType = ForestJson.GetItem(inJson, "PayType");

            // A shorter order number is replaced rather than padded. The current Ticks value (18
            // digits at present clock values) is prefixed with just enough leading characters of
            // the yyyyMMddHHmmssfff timestamp to reach 20, which is 2 characters for an 18-digit
            // Ticks value. The new number is written back, so both {order_sn} and the print
            // template use it.
            if (s_ordersn.Length < 20)
            {
                //2017-12-28 加入更加小的可用单号
                s_ordersn = DateTime.Now.Ticks.ToString();
                ls_NonceStr = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - s_ordersn.Length);
                s_ordersn = ls_NonceStr + s_ordersn;

                ForestJson.SetItem(inJson, "order_sn", s_ordersn);
            }

            // A preset Token is reused; otherwise every call logs in through GetToken before the
            // request is built.
            if (this.Token == null || this.Token == string.Empty) s_token = GetToken();
            else s_token = this.Token;

            switch (PayType)
            {
                case "createandpay":                    //微信刷卡请求
                    string TotalMoney = ForestJson.GetItem(inJson, "Total");
                    // Total must be present, numeric and, once parsed, greater than zero;
                    // otherwise the payment is refused with an exception before any request is
                    // sent.
                    if ((TotalMoney == string.Empty) || !base_function.IsNumber(TotalMoney)) { throw new Exception("微支付不允许空刷！"); }
                    else
                    {
                        dsaleMoney = Double.Parse(TotalMoney);
                        if (dsaleMoney <= 0) throw new Exception("收银金额错误！");
                    }
                    // Placeholders named after input keys are filled by the loop below; {token},
                    // {apb_nonce} and {sign} are filled afterwards.
                    ls_param = "access_token={token}&order_sn={order_sn}&PayMoney={SaleMoney}&ScanPayNo={ScanPayNo}&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = "http://life.51youdian.com/Api/CheckoutCounter/micropay";
                    break;
                case "query":
                    ls_param = "access_token={token}&order_sn={order_sn}&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = "http://life.51youdian.com/Api/CheckoutCounter/micropayStatus";
                    break;
                case "cancel":
                    ls_param = "access_token={token}&order_sn={order_sn}&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = "http://life.51youdian.com/Api/CheckoutCounter/reverseOrder";
                    break;
            }

            // Two copies of the template are filled. ls_param gets raw values and is used only to
            // compute the nonce and signature. s_source_http gets URL-encoded values and is the
            // string that is sent.
            s_source_http = ls_param;
            foreach (KeyValuePair<string, object> data in inJson)
            {
                // Matching is by exact key, so only a key spelled password is hashed; a key with
                // no placeholder in the template leaves both strings unchanged.
                switch (data.Key.ToString())
                {
                    case "password":
                        ls_param = ls_param.Replace("{" + data.Key + "}", xapi.md5(data.Value.ToString().ToLower()));
                        s_source_http = s_source_http.Replace("{" + data.Key + "}", xapi.md5(data.Value.ToString().ToLower()));
                        break;
                    default:
                        ls_param = ls_param.Replace("{" + data.Key + "}", data.Value.ToString());
                        s_source_http = s_source_http.Replace("{" + data.Key + "}", n_httpobject.urlencode(data.Value.ToString()));
                        break;
                }
            }

            // Input values are substituted first, so an input key named token, username or
            // password takes precedence over the token and stored credentials filled in here.
            ls_param = ls_param.Replace("{token}", s_token);
            s_source_http = s_source_http.Replace("{token}", s_token);
            ls_param = ls_param.Replace("{username}", this.LogID);
            ls_param = ls_param.Replace("{password}", xapi.md5(this.LogPass.ToLower()));

            s_source_http = s_source_http.Replace("{username}", n_httpobject.urlencode(this.LogID));
            s_source_http = s_source_http.Replace("{password}", xapi.md5(this.LogPass.ToLower()));

            // The nonce and signature are derived from the raw string after every other
            // placeholder is filled, so they cover the unencoded values; both are then inserted
            // into both copies.
            ls_NonceStr = this.GetApbNonce(ls_param, "");
            ls_sign = GenerateSign(ls_param, ls_NonceStr, "", "&source=http://life.51youdian.com");

            ls_param = ls_param.Replace("{apb_nonce}", ls_NonceStr);
            ls_param = ls_param.Replace("{sign}", ls_sign);

            s_source_http = s_source_http.Replace("{apb_nonce}", ls_NonceStr);
            s_source_http = s_source_http.Replace("{sign}", ls_sign);

            ls_arry_data = n_httpobject.GetWebMethodResult(ls_url, ls_httpmethod, s_source_http, null);

            CkrJson = xjson.to_object(ls_arry_data) as xdic;

            s_errorcode = CkrJson.GetString("errorcode");
            // Status defaults to 01, and only errorcode 0 turns it to 00. Errorcode 1 (payment
            // still pending) reports WAIT but keeps 01, and any other code reports FAIL.
            CkrJson["Status"] = "01";

            switch (s_errorcode)
            {
                case "0":   //成功
                    s_errorcode = "OK";
                    CkrJson["Status"] = "00";
                    break;
                case "1":   //判断交易状态的时候,等待支付
                    s_errorcode = "WAIT";
                    break;
                default:
                    s_errorcode = "FAIL";
                    break;
            }
            s_msg = CkrJson.GetString("msg");
            CkrJson["Message"] = s_msg;

            // A successful cancel is reported as status 09 with a fixed message; a successful pay
            // or query copies the server's total_fee into SaleMoney.
            if (PayType == "cancel")
            {
                if (s_errorcode == "OK")
                {
                    CkrJson["Status"] = "09";
                    CkrJson["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (s_errorcode == "OK") CkrJson["SaleMoney"] = CkrJson["total_fee"];
            }
            // PayMent is added whatever the outcome.
            CkrJson["PayMent"] = "微信";

            xlog.write("ExecFunction:", s_code);
            // The reply becomes the status word, a newline, then comma-separated key:value pairs
            // from the response dictionary without the listed server fields, e.g. OK, then
            // Status:00,Message:...,SaleMoney:...,PayMent:... together with any other server
            // fields.
            StringBuilder sb = new StringBuilder();
            sb.Append(s_errorcode);
            sb.Append('\n');
            bool bFirst = true;
            foreach (KeyValuePair<string, object> data in CkrJson)
            {
                if (data.Key == "discount" || data.Key == "msg" || data.Key == "errorcode" ||
                    data.Key == "transaction_id" || data.Key == "store_name" || data.Key == "pay_time" ||
                    data.Key == "order_sn") continue;
                if (bFirst) bFirst = false;
                else sb.Append(',');
                sb.Append("\"");
                sb.Append(xjson.encode_string(data.Key));
                sb.Append("\":\"");

                // A value whose ToString throws, such as a null entry, is written as empty.
                try
                {
                    sb.Append(xjson.encode_string(data.Value.ToString()));
                }
                catch
                {
                    sb.Append(string.Empty);
                }

                sb.Append("\"");
            }
            // All double quotes are stripped afterwards, including any inside values, which leaves
            // plain key:value text.
            ls_arry_data = sb.ToString().Replace("\"", "");
            xlog.write(ls_arry_data);
            DindPath = NoName.ApplicationPath + "\\PrintFile\\PrintFile.txt";
            // The print template is used only for an OK result and only when the file exists under
            // the application path. Its brace placeholders are replaced, ignoring case, with the
            // input posid, receid, receipt and SaleMoney values, the final order number and the
            // current time. The filled text is then appended after a PrintFile entry.
            if (File.Exists(DindPath) && s_errorcode == "OK")     //存在路径文件
            {
                string str2 = base_function.readFile(DindPath);
                str2 = System.Text.RegularExpressions.Regex.Replace(str2, "{收银机号}", ForestJson.GetItem(inJson, "posid"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                str2 = System.Text.RegularExpressions.Regex.Replace(str2, "{收银员号}", ForestJson.GetItem(inJson, "receid"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                str2 = System.Text.RegularExpressions.Regex.Replace(str2, "{收银流水}", ForestJson.GetItem(inJson, "receipt"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                str2 = System.Text.RegularExpressions.Regex.Replace(str2, "{订单号}", s_ordersn, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                str2 = System.Text.RegularExpressions.Regex.Replace(str2, "{刷卡金额}", ForestJson.GetItem(inJson, "SaleMoney"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                str2 = System.Text.RegularExpressions.Regex.Replace(str2, "{刷卡时间}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls_arry_data = ls_arry_data + ",PrintFile:" + ls_printfile + "\n" + ls_printfile + "\n" + str2;
            }

            return ls_arry_data;
        }
        
        /// <summary>
        /// Uses the same two-part shape as ExecFunction's output: FAIL, a newline, then Status:01
        /// and the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string str = string.Empty;
            str = "FAIL\n";
            str += string.Format("Status:01,Message:{0}", ex.Message);
            return str;
        }

        /// <summary>
        /// Logs in with LogID and the MD5 of the lowercased LogPass and returns the access_token
        /// field; any errorcode other than 0 throws with the server's msg. The token is returned,
        /// not stored, so ExecFunction calls this again whenever Token is empty.
        /// </summary>
        public string GetToken()
        {
            string url = "http://life.51youdian.com/Api/CheckoutCounter/login";
            string ls_param = "password={password}&username={username}&apb_nonce={apb_nonce}&sign={sign}";           //用以签名
            string ls_http = ls_param;

            string ls_nonceStr = string.Empty;
            string ls_sign = string.Empty;
            string ls_tokenmsg = string.Empty;

            string ls_method = "GET";

            ls_param = ls_param.Replace("{username}", this.LogID);
            ls_http = ls_http.Replace("{username}", n_httpobject.urlencode(this.LogID));
            ls_param = ls_param.Replace("{password}", xapi.md5(this.LogPass.ToLower()));
            ls_http = ls_http.Replace("{password}", xapi.md5(this.LogPass.ToLower()));
            // The nonce and signature are computed from the raw string with the same suffix
            // ExecFunction uses, then put into both the raw and the encoded copy.
            ls_nonceStr = this.GetApbNonce(ls_param, "");
            ls_sign = GenerateSign(ls_param, ls_nonceStr, "", "&source=http://life.51youdian.com");

            ls_param = ls_param.Replace("{apb_nonce}", ls_nonceStr);
            ls_param = ls_param.Replace("{sign}", ls_sign);
            ls_http = ls_http.Replace("{apb_nonce}", ls_nonceStr);
            ls_http = ls_http.Replace("{sign}", ls_sign);

            ls_tokenmsg = n_httpobject.GetWebMethodResult(url, ls_method, ls_http, null);
            xdic LoginJson = new xdic();
            LoginJson = xjson.to_object(ls_tokenmsg) as xdic;
            string s_errorcode = LoginJson.GetString("errorcode");
            if (s_errorcode != "0") throw new Exception("登录失败：" + LoginJson.GetString("msg"));
            return LoginJson.GetString("access_token");
        }


    }
}
