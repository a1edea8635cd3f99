/*
 * String map for request parameters and settings; its indexer gives empty text for a missing key,
 * but a stored null still reads back as null.
 */
using System;
using System.Collections.Generic;

namespace g
{
    /// <summary>
    /// 字符串值的字典：请求参数、系统配置（键不区分大小写；取不存在的键得到空串）
    /// </summary>
    public class xdicstring : xdic<string>
    {
        public xdicstring()
        {
        }

        public new string this[string key]
        {
            get { string value; return this.TryGetValue(key, out value) ? value : string.Empty; }
            set { base[key] = value; }
        }
    }
}
