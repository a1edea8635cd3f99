/*
 * Computes the request signature for the scan-pay provider. Fields are joined as key=value pairs
 * in ordinal key order, the secret is appended as access_token, and the string is hashed.
 */
using g;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Jalmevik.OnlinePay
{
    public partial class n_onlinepay_sbpay
    {
        public override string GenerateSign(xdic rq, string as_apb_nonce)
        {
            string b = string.Empty;
            StringBuilder sb = new StringBuilder();
            string ls_sign = string.Empty;
            /**
             规则
             1.将非空字段遵循规则去参数名ASCII码从小到大排序(字典排序)，
             例：key1=value1&key2=value2&....&keyn=valuen&access_token=XXXXXX （access_token是秘钥）
             */
            rq.Remove("key_sign");
            // OrderBy uses the ordinal comparer so keys follow ASCII order.
            // Keys keep their original case in the string.
            var dic = rq.OrderBy(s => s.Key, StringComparer.Ordinal);
            string key = string.Empty;
            foreach (var item in dic)
            {
                key = item.Key.ToLower();
                b = item.Key + "=" + item.Value;
                sb.Append(b).Append("&");
            }
            // The secret always comes last after the sorted pairs: fields b=2 and a=1 with secret
            // S give "a=1&b=2&access_token=S".
            sb.Append("access_token=" + as_apb_nonce);
            b = sb.ToString();
            // The joined string is passed to xapi.md5, and that result is returned unchanged as
            // key_sign.
            ls_sign = xapi.md5(b);
            string ls_val = ls_sign;
            return ls_val;

        }
    }
}
