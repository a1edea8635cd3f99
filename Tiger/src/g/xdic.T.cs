/*
 * Generic string-keyed dictionary whose keys ignore case, so Name and name hit one entry.
 */
using System;
using System.Collections.Generic;

namespace g
{
    /// <summary>
    /// 字符串为键的字典（键不区分大小写）
    /// </summary>
    public class xdic<T> : Dictionary<string, T>
    {
        public xdic() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
