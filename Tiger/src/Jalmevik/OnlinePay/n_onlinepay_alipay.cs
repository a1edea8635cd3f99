/*
 * An Alipay adapter built on n_onlinepay_zfb: ExecFunction passes its input to DllExecuteAlipay,
 * while the shown OnlinePay, GetOnlinePayResult and OnlinePayCancel each return null.
 */
using System;
using System.Text;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_alipay : n_onlinepay_zfb
    {
        /// <summary>
        /// Static, so every instance shares the same AppID and Subject.
        /// </summary>
        public static String AppID { get; set; }
        public static string Subject { get; set; }

        public override object OnlinePay(xdic js)
        {

            string ls_body = string.Empty;
            xdic msg_post_data = null;

            // The subject comes from Subject, then the AliPay section's subject option, then a
            // fixed text.
            ls_body = (Subject == null ? string.Empty : Subject);
            if (ls_body == string.Empty) ls_body = Options.GetString("AliPay", "subject");
            if (ls_body == string.Empty) ls_body = "支付宝当面付";

            return msg_post_data;
        }


        public override object GetOnlinePayResult(xdic js)
        {
            xdic msg_post_data = null;

            return msg_post_data;
        }

        public override object OnlinePayCancel(xdic js)
        {
            string ls_body = string.Empty;
            xdic msg_post_data = null;

            return msg_post_data;
        }

        public override string ExecFunction(object ls_input)
        {
            return DllExecuteAlipay(ls_input);
        }

    }
}
