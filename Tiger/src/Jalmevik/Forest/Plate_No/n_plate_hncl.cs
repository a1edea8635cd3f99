/*
 * Sends a discount-payment request for one plate to a parking service. Connection settings come
 * from the static __config, copied in the constructor, or from sys_token when parkingId is still
 * empty. DiscountPay fills a sorted parameter set and signs it with GenerateSign, which also
 * stores its pre-hash string in the dictionary under singdata. DiscountPay takes that string out
 * for the log and removes it before POSTing the rest as JSON. Each request, whether it succeeds or
 * fails, is written to its own text file.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using g;
using Jalmevik.Forest;

namespace Jalmevik.Forest.Plate_No
{
    /// <summary> 河南创菱对接 </summary>
    public class n_plate_hncl : n_plate
    {
        /// <summary>
        /// Shared by every instance. When it is set before construction, each new instance copies
        /// PartnerID, SecretKey and parm from it.
        /// </summary>
        public static xdic __config = null;
        internal string parkingId { get; set; }
        internal string AppSecrect { get; set; }
        public string url = string.Empty;

        /// <summary>
        /// 构造函数
        /// </summary>
        public n_plate_hncl()
        {
            if (__config != null)
            {
                parkingId = __config?.GetString("PartnerID");
                AppSecrect = __config?.GetString("SecretKey");
                url = __config?.GetString("parm");
            }

        }
        /// <summary>
        /// 车牌查询
        /// </summary>
        /// <param name="rs">车牌请求数据。plate_no</param>
        /// <returns></returns>
        public override xdic GetPlateStatus(xdic rs)
        {
            string url = string.Empty;
            url = "http://ykt.test.cxyun.net.cn:7303/cxzn/interface/discountPay";

            return null;
        }

        /// <summary>
        /// 折扣支付查询
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public override xdic DiscountPay(xdic rs)
        {
            string apiurl = string.Empty;
            string sign = string.Empty;
            string result = string.Empty;
            SortedDictionary<string, object> parm = new SortedDictionary<string, object>();
            DateTime start = DateTime.Now;
            string filename = string.Empty;
            string appkeysource = string.Empty;
            xdic resultdata = null;

            // The sys_token fallback runs only when no parkingId came from __config, so the caller
            // must set sys_token first in that case. All three settings are then replaced
            // together.
            if (string.IsNullOrEmpty(parkingId))
            {
                parkingId = sys_token.GetString("PartnerID");
                AppSecrect = sys_token.GetString("SecretKey");
                url = sys_token.GetString("parm");
            }

            // An empty url selects the fixed default host. Otherwise the configured parm value is
            // used as the base address and the endpoint path is appended to it.
            if (url == string.Empty)
            {
                apiurl = "http://ykt.test.cxyun.net.cn:7303/cxzn/interface/ChargeReduction";
            }
            else
            {
                apiurl = url + "/cxzn/interface/ChargeReduction";
            }
            parm["parkingId"] = parkingId;
            parm["plateNumber"] = rs.GetString("plate_no");
            parm["favourableDuration"] = "120";
            // appKey carries the uppercased md5() of the secret. GenerateSign skips this key, so
            // it is posted but never signed.
            parm["appKey"] = AppSecrect.md5().ToUpper();
            parm["timestamp"] = g.xapi.timestamp() * 1000;

            // Signing runs after every other field is set, so all of them enter the signed string.
            // sign itself is added afterwards, so it is never part of its own input.
            sign = GenerateSign(parm, AppSecrect);
            parm["sign"] = sign;

            try
            {
                // Logs go into a folder per day under the application path, and the folder is
                // created on first use.
                filename = NoName.ApplicationPath + "\\PlateResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";

                if (!System.IO.Directory.Exists(filename)) System.IO.Directory.CreateDirectory(filename);

                // The plate number passes through ToFileNamePart so that characters not allowed in
                // file names cannot break the path. Ticks keep names apart when the same plate is
                // sent again.
                filename = filename + ToFileNamePart(rs.GetString("plate_no")) + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                // The pre-hash string that GenerateSign stored is kept only for the log and
                // removed so it is not posted.
                appkeysource = parm["singdata"] as string;
                parm.Remove("singdata");
                start = DateTime.Now;

                result = n_httpobject.GetWebMethodResult(apiurl, "POST", null, parm.to_string(), "", "application/json");
                resultdata = result.to_object() as xdic;
            }
            catch (Exception ex)
            {
                // On failure the error text takes the response's place in the log, and resultdata
                // stays null, which is what the caller gets.
                result = ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.InnerException?.ToString();
            }
            finally
            {
                // Logging runs after success and after failure alike. Its own errors are
                // swallowed, so they cannot change the return value.
                try
                {
                    System.IO.File.WriteAllText(filename,
                    apiurl + "\r\n\r\n" + rs.to_string() +
                    "\r\n\r\n请求数据:\r\n" + parm.to_string() +
                    "\r\n\r\n签名数据:\r\n" + appkeysource + "\r\n\r\nStart:" + start.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                    "\r\n\r\n\r\n\r\n" + result +
                    "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
                }
                catch { }
            }
            return resultdata;
        }


        /// <summary>
        /// Joins key=value pairs with &amp; in the dictionary's sorted key order, skipping null or
        /// empty values and appKey in any letter case. It then appends the uppercased md5() of
        /// as_apb_nonce and hashes the whole string. Example: parkingId=P1, plateNumber=A1,
        /// timestamp=5 give "parkingId=P1&amp;plateNumber=A1&amp;timestamp=5" followed by the
        /// hashed secret. parm must be a SortedDictionary&lt;string, object&gt;, and this method
        /// adds singdata to it.
        /// </summary>
        public override string GenerateSign(object parm, string as_apb_nonce)
        {
            SortedDictionary<string, object> sortParam = parm as SortedDictionary<string, object>;
            StringBuilder sb = new StringBuilder();
            string sign = string.Empty;

            foreach (var item in sortParam)
            {
                if (item.Value == null || item.Value.ToString() == string.Empty)
                {
                    continue;
                }
                else if (item.Key.ToLower() == "appkey")
                {
                    continue;
                }
                else
                    sb.Append(item.Key).Append("=").Append(item.Value.ToString()).Append("&");
            }
            // Drops the trailing &. If no pair was appended, setting Length to -1 throws.
            sb.Length--;
            sb.Append(as_apb_nonce.md5().ToUpper());
            sortParam["singdata"] = sb.ToString();
            sign = sb.ToString().md5().ToUpper();
            return sign;
        }

        /// <summary>
        /// Replaces each character the platform forbids in file names with '_'. Null or empty input
        /// gives an empty string.
        /// </summary>
        private static string ToFileNamePart(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        private void test()
        {
            System.Threading.Thread.Sleep(3000);
            xdic rs = new xdic("plate_no", "川A418CL");

            n_plate n_plate = n_plate.Create("河南创菱");
            n_plate.DiscountPay(rs);
        }
    }

}
