/*
 * Builds a signed discount-payment parameter set for another plate service. DiscountPay fills a
 * sorted dictionary with the plate number, a timestamp and several empty fields, then signs it
 * through GenerateSign using the static AppSecrect. This signing differs from the other plate
 * client in two ways: no key is excluded, and the secret is appended as it is rather than hashed.
 */
using g;
using Jalmevik.Forest;
using System;
using System.Collections.Generic;
using System.Text;

namespace Jalmevik.Forest.Plate_No
{
    /// <summary> 深圳零一公交对接 </summary>
    public class n_plate_szly : n_plate
    {
        /// <summary>
        /// Static, so every instance shares one secret.
        /// </summary>
        internal static string AppSecrect { get; set; }

        /// <summary>
        /// 余额查询
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public override xdic GetPlateStatus(xdic rs)
        {
            string url = string.Empty;
            url = "http://ykt.test.cxyun.net.cn:7303/cxzn/interface/discountPay";

            return null;
        }
        /// <summary>
        /// 折扣支付  需以便车场秘钥
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public override xdic DiscountPay(xdic rs)
        {
            string url = string.Empty;
            string sign = string.Empty;
            SortedDictionary<string, object> parm = new SortedDictionary<string, object>();

            url = "http://ykt.test.cxyun.net.cn:7303/cxzn/interface/discountPay";

            // GenerateSign drops empty values, so only plateNumber and timestamp reach the signed
            // string when the plate is present.
            parm["parkingId"] = "";
            parm["plateNumber"] = rs.GetString("plate_no");
            parm["sellerNo"] = "";
            parm["derateId"] = "";
            parm["derateValue"] = "";
            parm["sellerId"] = "";
            parm["timestamp"] = g.xapi.timestamp();

            sign = GenerateSign(parm, AppSecrect);

            parm["sign"] = sign;

            return null;
        }

        /// <summary>
        /// Example: plateNumber=A1, timestamp=5 and secret S give the uppercased md5() of
        /// "plateNumber=A1&amp;timestamp=5S".
        /// </summary>
        public override string GenerateSign(object parm, string as_apb_nonce)
        {
            SortedDictionary<string, object> sortParam = parm as SortedDictionary<string, object>;
            StringBuilder sb = new StringBuilder();
            string sign = string.Empty;

            foreach (var item in sortParam)
            {
                if (item.Value == null || item.Value.ToString() == string.Empty)
                    continue;
                else
                    sb.Append(item.Key).Append("=").Append(item.Value.ToString()).Append("&");
            }
            sb.Length--;
            // A null as_apb_nonce appends nothing, so the hash then covers the pairs alone.
            sb.Append(as_apb_nonce);
            sign = sb.ToString().md5().ToUpper();
            return sign;
        }
        /// <summary> 基地看样地址 </summary>
        public string url = "http://ykt.test.cxyun.net.cn:7303/";
    }
}
