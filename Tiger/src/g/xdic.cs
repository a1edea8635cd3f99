/*
 * Holds JSON objects and data rows as case-insensitive string-keyed maps and reads their values as
 * strings, numbers or dates without throwing. The typed getters go through value_of, which falls
 * back to dotted-path lookup via query, and then through the shared to_str and to_decimal
 * converters, which xsql and xjson also call. Missing keys, null and DBNull read as empty text or
 * zero, and values that cannot be converted fall back to 0 or DateTime.MinValue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace g
{
    /// <summary>
    /// 字符串为键的对象字典（JSON 对象、数据行）。
    /// 键不区分大小写：同一行在各处以 AppID/appid、corpid/Corpid/CorpID 等写法读取。
    /// 取不存在的键得到 null，不抛异常。
    /// </summary>
    public class xdic : Dictionary<string, object>
    {
        public xdic() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        /// <summary>
        /// 按 键,值,键,值 ... 的顺序构造
        /// </summary>
        public xdic(params object[] keyValuePairs) : base(StringComparer.OrdinalIgnoreCase)
        {
            if (keyValuePairs == null) return;
            // Pairs are read two at a time, so an odd trailing key has no value and is skipped. A
            // key repeated in any case keeps the later value, so (a,1,A,2) gives one entry holding
            // 2.
            for (int i = 0; i + 1 < keyValuePairs.Length; i += 2)
            {
                this[Convert.ToString(keyValuePairs[i])] = keyValuePairs[i + 1];
            }
        }

        /// <summary>
        /// 取值：键不存在时返回 null；赋值：添加或覆盖
        /// </summary>
        public new object this[string key]
        {
            get
            {
                object value;
                // A null key returns null here instead of the ArgumentNullException the base
                // indexer throws.
                if (key != null && base.TryGetValue(key, out value)) return value;
                return null;
            }
            set
            {
                base[key] = value;
            }
        }

        /// <summary>
        /// 取值（键不存在时按 a.b.c 路径取嵌套值）
        /// </summary>
        object value_of(string key)
        {
            object value;
            if (key == null) return null;
            if (base.TryGetValue(key, out value)) return value;
            // Dotted lookup runs only when the literal key is missing and the first dot is not the
            // first character.
            if (key.IndexOf('.') > 0) return query(key);
            return null;
        }

        /// <summary>
        /// 取字符串：不存在、null、DBNull 得到 ""
        /// </summary>
        public string GetString(string key)
        {
            return to_str(value_of(key));
        }

        public decimal GetDecimal(string key)
        {
            return to_decimal(value_of(key));
        }

        public int GetInt32(string key)
        {
            decimal d = to_decimal(value_of(key));
            // Out-of-range values read as 0, and the rest are truncated toward zero: 3.9 gives 3,
            // -3.9 gives -3, and 3e9 gives 0.
            if (d > int.MaxValue || d < int.MinValue) return 0;
            return (int)decimal.Truncate(d);
        }

        public double GetDouble(string key)
        {
            object value = value_of(key);
            if (value is double) return (double)value;
            if (value is float) return (float)value;
            // All other values go through decimal, so text beyond decimal range, such as 1e300,
            // reads as 0.
            return (double)to_decimal(value);
        }

        /// <summary>
        /// 取日期：DateTime 值或 yyyy-MM-dd[ HH:mm:ss[.fff]] 文本；无法识别时为 DateTime.MinValue
        /// </summary>
        public DateTime GetDateTime(string key)
        {
            object value = value_of(key);
            if (value is DateTime) return (DateTime)value;
            if (value is DateTimeOffset) return ((DateTimeOffset)value).LocalDateTime;
            string s = to_str(value).Trim();
            DateTime t;
            // Invariant culture is tried first and then the current culture; a DateTimeOffset has
            // already been converted to local time above.
            if (s.Length > 0 && (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)
                || DateTime.TryParse(s, out t)))
                return t;
            return DateTime.MinValue;
        }

        /// <summary>
        /// 按 a.b.c 路径取嵌套的值，任一步不存在或不是 xdic 时返回 null
        /// </summary>
        public object query(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            object value;
            if (base.TryGetValue(path, out value)) return value;
            string[] names = path.Split('.');
            object cur = this;
            foreach (string name in names)
            {
                xdic d = cur as xdic;
                if (d == null) return null;
                // Each step uses the inner xdic's case-insensitive lookup. For {a:{b:1}}, a.b
                // gives 1, a.b.c gives null because 1 is not an xdic, and a..b gives null through
                // its empty segment.
                if (!d.TryGetValue(name, out cur)) return null;
            }
            return cur;
        }

        /// <summary>
        /// 键改名，值不变；键不存在时不做任何事
        /// </summary>
        public void ren(string oldKey, string newKey)
        {
            object value;
            if (!base.TryGetValue(oldKey, out value)) return;
            base.Remove(oldKey);
            // An existing newKey is overwritten. Renaming id to ID changes the stored casing only
            // because the old entry is removed first.
            base[newKey] = value;
        }

        /// <summary>
        /// 复制全部项到 target（覆盖同名项）
        /// </summary>
        public void copyTo(xdic target)
        {
            foreach (KeyValuePair<string, object> kv in this)
            {
                // Values are assigned by reference, so nested xdic objects and arrays end up
                // shared by both dictionaries.
                target[kv.Key] = kv.Value;
            }
        }

        internal static string to_str(object value)
        {
            if (value == null || value is DBNull) return string.Empty;
            string s = value as string;
            if (s != null) return s;
            // Booleans become lowercase true/false and DateTime loses its milliseconds;
            // dictionaries and sequences other than byte[] become compact JSON through xjson.
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is DateTime) return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
            if (value is IDictionary || (value is IEnumerable && !(value is byte[]))) return xjson.to_string(value);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static decimal to_decimal(object value)
        {
            if (value == null || value is DBNull) return 0m;
            try
            {
                if (value is bool) return (bool)value ? 1m : 0m;
                if (value is string)
                {
                    string s = ((string)value).Trim();
                    decimal d;
                    if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                    double f;
                    // When decimal parsing fails, a finite double parse is tried; a value outside
                    // decimal range makes the cast throw OverflowException, which is caught below
                    // and gives 0.
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f)
                        && !double.IsNaN(f) && !double.IsInfinity(f))
                        return (decimal)f;
                    return 0m;
                }
                // A DateTime or char reaches this line and throws InvalidCastException, which is
                // caught, so it reads as 0, as does any non-IConvertible value.
                if (value is IConvertible) return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
            }
            catch (FormatException)
            {
            }
            catch (InvalidCastException)
            {
            }
            return 0m;
        }
    }
}
