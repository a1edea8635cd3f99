/*
 * Builds a query string from a string-keyed dictionary: keys are sorted ordinally, each value is
 * flattened to text and URL-encoded, and key=value pairs are joined with '&'. Sort and SortList
 * call each other, so nested dictionaries become encoded sub-query strings and lists become their
 * flattened elements concatenated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Jalmevik.Forest;

namespace Jalmevik.External.cqbank.util
{
    /// <summary>
    /// 生成符合重庆银行接口的URL参数
    /// </summary>
    public class Permutation
    {
        /// <summary>
        /// URL参数字典排序
        /// </summary>
        /// <param name="dicload">字典对象</param>
        /// <returns>返回排序后用某种连接符链接起来的字符串</returns>
        public static String Sort(xdiccqbank dicload)
        {
            // Ordinal ordering keeps key order independent of culture; a null or empty input
            // yields an empty string.
            SortedDictionary<String, Object> dic = new SortedDictionary<string, object>(StringComparer.Ordinal);
            if (dicload != null && dicload.Count > 0)
            {
                foreach (KeyValuePair<String, Object> kvp in dicload)
                {
                    dic.Add(kvp.Key, kvp.Value);
                }
            }
            StringBuilder content = new StringBuilder();
			System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("%[0-9a-f]{2}");
			foreach (KeyValuePair<String, Object> kvp in dic)
            {
                String keyStr = kvp.Key;
				object valueObj = kvp.Value;
				string value = null;
                if (valueObj is xdiccqbank)
                {
					// The nested dictionary is serialized first, so its own '&' and '=' are
					// percent-encoded inside this single value.
					value = Sort((xdiccqbank)valueObj);
                }
                else if (valueObj is IList)
                {
					value = SortList((IList)valueObj);
                }
                else
                {
					value = valueObj?.ToString()??string.Empty;
                }
                if (content.Length > 0) content.Append('&');
                // UrlEncode emits lowercase escapes and '+' for spaces; the regex uppercases only
                // the hex escapes, so "a b/" becomes "a+b%2F". Keys are not encoded.
                content.AppendFormat("{0}={1}", keyStr, r.Replace(HttpUtility.UrlEncode(value,Encoding.UTF8), m=>m.Value.ToUpper()));
            }
            return content.ToString();
        }

        private static String SortList(IList list)
        {
            StringBuilder ret = new StringBuilder();
            foreach (Object val in list)
            {
                if (val is xdiccqbank)
                {
					ret.Append(Sort((xdiccqbank)val));
                }
                else if (val is IList)
                {
					ret.Append(SortList((IList)val));
                }
                else
                {
                    // Elements are joined with no separator and null becomes empty, so [1, null,
                    // "x"] yields "1x".
                    ret.Append((val?.ToString()??string.Empty));
                }
            }
            return ret.ToString();
        }
    }

    /// <summary>
    /// Ordinal key comparison matches the ordering Sort applies.
    /// </summary>
    public class xdiccqbank : Dictionary<String, Object>
    {
        public xdiccqbank() : base(StringComparer.Ordinal)
        {
        }
    }
}
