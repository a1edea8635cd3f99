/*
 * Sends pay, status-query or cancel requests to a QR-code payment HTTP API and renders the reply
 * as CRLF-separated key=value lines headed by a result word. ExecFunction reads the operation type
 * from the first input line and key=value pairs from every line, then pads out_trade_no to 20
 * characters. It fills a query-string template twice, raw for signing and URL-encoded for sending,
 * adds a nonce and signature, and issues a GET. The server's status field selects the result
 * block, and GetErrorReturnMessage builds an ORDER_FAIL reply from an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_szzfb : n_onlinepay
    {
        /// <summary>
        /// Login name for the {username} placeholder; it is URL-encoded in the string that is sent.
        /// </summary>
        internal string LogID { get; set; }
        /// <summary>
        /// Password sent only as the MD5 of its lowercased form; it must be non-null because
        /// ToLower is called on it.
        /// </summary>
        internal string LogPass { get; set; }

        public void CreateAndPay(string ls_input)
        {
            this.InterFaceType = "杭州首展";
        }

        public override string ExecFunction(Object obj1)
        {
            string ls_buffer = string.Empty;
            string[] arry = null;
            int li_textfind = 0;
            string ls_parm = string.Empty;
            string ls_url = string.Empty;
            string ls_nonceStr = string.Empty;
            string ls_sign = string.Empty;
            string ls_httpmethod = "GET";
            string arry_data = string.Empty;
            string s_code = string.Empty;
            string s_msg = string.Empty;
            string s_buyer_email = string.Empty;
            string s_activity_fee = string.Empty;
            string s_http = string.Empty;
            string s_Ordersn = string.Empty;
            string ls_out_trade_no = string.Empty;

            ls_buffer = obj1 as string;
            arry = ls_buffer.Split('\n');
            // The first line names the operation (createandpay, query or cancel); every line,
            // including the first, is also scanned for key=value pairs.
            string type = arry[0].Replace("\r", "");
            xdic HeadJson = new xdic();

            foreach (string str in arry)
            {
                // Split at the first equals sign, so a value may contain one; a line with no key
                // before the sign is skipped, and carriage returns are removed from values.
                li_textfind = str.IndexOf("=");
                if (li_textfind < 1) continue;
                ForestJson.SetItem(HeadJson, str.Substring(0, li_textfind), str.Substring(li_textfind + 1).Replace("\r", ""));
            }

            if (Options.GetString("Main", "subject") != string.Empty)        //subject
            {
                ForestJson.SetItem(HeadJson, "subject", Options.GetString("Main", "subject"));
            }

            s_Ordersn = ForestJson.GetItem(HeadJson, "out_trade_no");
            if (s_Ordersn.Length > 20) throw new Exception("订单号长度超长!");
            // A short order number is kept and left-padded with timestamp characters: a
            // 5-character number gets the first 15 characters of the yyyyMMddHHmmssfff timestamp
            // in front, giving 20.
            if (s_Ordersn.Length < 20)
            {
                ls_out_trade_no = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - s_Ordersn.Length);
                s_Ordersn = ls_out_trade_no + s_Ordersn;

                ForestJson.SetItem(HeadJson, "out_trade_no", s_Ordersn);
            }
            switch (type)
            {
                case "createandpay":    //微信
                    // Placeholders correspond to input keys; storeId is fixed at 0 here, and
                    // cancel always sends money=0.
                    ls_parm = "orderName={subject}&orderSn={out_trade_no}&password={password}&PayMoney={total_fee}&ScanPayNo={dynamic_id}&storeId=0&username={username}&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = ("http://203.0.113.10:8089/Home/WZQrcode/scanQrcode");
                    break;
                case "query":   //WZ
                    ls_parm = "order_sn={out_trade_no}&password={password}&username={username}&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = ("http://203.0.113.10:8089/Home/WZQrcode/qrcodeOrderStatus");
                    //网站应用方式：返回成功,其他方式,把之前的s_errorcode:ORDER_FAIL 改成 FAIL
                    break;
                case "cancel":  //微信
                    ls_parm = "money=0&order_sn={out_trade_no}&password={password}&username={username}&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = ("http://203.0.113.10:8089/Home/WZQrcode/qrcodeOrderCancle");
                    break;
            }

            s_http = ls_parm;

            foreach (KeyValuePair<string, object> data in HeadJson)
            {
                // The key is lowercased only for the password check, so Password or PASSWORD is
                // hashed too, but the placeholder replaced still uses the key as spelled in the
                // input.
                switch (data.Key.ToLower())
                {
                    case "password":
                        ls_parm = ls_parm.Replace("{" + data.Key + "}", xapi.md5(data.Value.ToString().ToLower()));
                        s_http = s_http.Replace("{" + data.Key + "}", xapi.md5(data.Value.ToString().ToLower()));
                        break;
                    default:
                        ls_parm = ls_parm.Replace("{" + data.Key + "}", data.Value.ToString());
                        s_http = s_http.Replace("{" + data.Key + "}", n_httpobject.urlencode(data.Value.ToString()));
                        break;
                }
            }
            // Stored credentials fill only the placeholders that an input key of the same name has
            // not already filled.
            ls_parm = ls_parm.Replace("{username}", this.LogID);
            ls_parm = ls_parm.Replace("{password}", xapi.md5(this.LogPass.ToLower()));

            s_http = s_http.Replace("{username}", n_httpobject.urlencode(this.LogID));
            s_http = s_http.Replace("{password}", xapi.md5(this.LogPass.ToLower()));

            // The nonce and signature cover the raw, unencoded values and use a different suffix
            // from the wallet class; both are then inserted into both copies.
            ls_nonceStr = this.GetApbNonce(ls_parm, "");
            ls_sign = GenerateSign(ls_parm, ls_nonceStr, "", "&wechat58.com");

            ls_parm = ls_parm.Replace("{apb_nonce}", ls_nonceStr);
            ls_parm = ls_parm.Replace("{sign}", ls_sign);
            s_http = s_http.Replace("{apb_nonce}", ls_nonceStr);
            s_http = s_http.Replace("{sign}", ls_sign);

            arry_data = n_httpobject.GetWebMethodResult(ls_url, ls_httpmethod, s_http, null);
            xdic rtJson = new xdic();
            rtJson = xjson.to_object(arry_data) as xdic;
            s_code = rtJson.GetString("status");
            s_msg = rtJson.GetString("msg");
            s_buyer_email = rtJson.GetString("buyer_email");
            s_activity_fee = rtJson.GetString("activity_fee");

            // Status 1 is success. trade_no carries the padded order number, total_fee the
            // server's activity_fee, and send_pay_date the local clock.
            switch (s_code)
            {
                case "1":   //判断交易状态,交易成功
                    ls_buffer = "SUCCESS\r\n";
                    ls_buffer += string.Format("buyer_logon_id={0}\r\n", s_buyer_email);
                    ls_buffer += string.Format("extend_info_list={0}\r\n", "0000");
                    ls_buffer += string.Format("send_pay_date={0}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    ls_buffer += string.Format("total_fee={0}\r\n", s_activity_fee);
                    ls_buffer += string.Format("trade_no={0}\r\n", s_Ordersn);
                    ls_buffer += string.Format("trade_status=TRADE_SUCCESS\r\n");
                    break;
                             
                // Status 3 means the buyer has not paid yet; the first line still reads
                // TRADE_SUCCESS, so the pending state shows only in trade_status.
                case "3":   //等待支付
                    ls_buffer = "TRADE_SUCCESS\r\n";
                    ls_buffer += string.Format("trade_status=WAIT_BUYER_PAY\r\n");
                    break;

                default:
                    // For any other status, createandpay reports ORDER_FAIL and query or cancel
                    // report FAIL, with the server's msg as retmsg.
                    ls_buffer = type == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    ls_buffer += "\r\n";
                    ls_buffer += string.Format("retmsg={0}\r\n", s_msg);
                    ls_buffer += string.Format("trade_status=FAIL\r\n");
                    break;
            }

            xlog.write("ExecFunction:", ls_buffer);
            return ls_buffer;
        }

        /// <summary>
        /// Reports ORDER_FAIL for every operation, then a trade_status line with spaces around the
        /// equals sign, then the exception message with no trailing line break.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string str = string.Empty;
            str = "ORDER_FAIL\r\n";
            str += string.Format("trade_status = FAIL\r\n");
            str += ex.Message;
            return str;
        }

    }
}
