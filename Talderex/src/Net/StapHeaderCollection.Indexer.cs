/*
 * Makes the header collection's string indexer return an empty string for a missing key instead of
 * throwing. The new indexer applies only through a StapHeaderCollection reference; through a
 * Dictionary reference, the base indexer still throws.
 */
using System.Collections.Generic;

namespace Talderex.Net
{
    /// <summary>
    /// 表示 Stap 协议的头集合
    /// </summary>
    public partial class StapHeaderCollection : Dictionary<string, string>
    {
        /// <summary>
        /// 获取指定键对应的值。如果指定的键不存在，则返回空字符串。
        /// </summary>
        /// <param name="key">要返回其值的键。</param>
        /// <returns>与指定的键相关联的值。如果找不到该键，则为空字符串。</returns>
        public new string this[string key]
        {
            get
            {
                if (ContainsKey(key))
                    return base[key];
                else
                    return string.Empty;
            }
            // Adds the key, or replaces its value if it already exists.
            set { base[key] = value; }
        }
    }
}
