/*
 * Converts between JSON text and xdic, object[] and plain .NET values, reading with Newtonsoft's
 * JsonTextReader and writing by hand into a StringBuilder. to_object reads one value through the
 * recursive read_value and rejects trailing content, and to_dic, dictify and to_list reshape that
 * result. to_string walks a value recursively through write_value, which picks a JSON form by type
 * in a fixed order, while write_chars escapes string content.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace g
{
    /// <summary>
    /// JSON 文本与 xdic / object[] 之间的转换。
    /// 读：对象得到 xdic，数组得到 object[]，整数得到 long，小数得到 decimal，日期保持为字符串。
    /// 写：紧凑格式（无空白），中文不转义，日期写作 yyyy-MM-dd HH:mm:ss。
    /// </summary>
    public static class xjson
    {
        #region 解析

        /// <summary>
        /// 解析 JSON 文本；空文本返回 null，格式错误抛出异常
        /// </summary>
        public static object to_object(this string json)
        {
            if (json == null || json.Trim().Length == 0) return null;
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                // Decimal float parsing keeps 0.1 exact, and turning off date parsing leaves
                // date-like strings as strings.
                reader.FloatParseHandling = FloatParseHandling.Decimal;
                reader.DateParseHandling = DateParseHandling.None;
                if (!reader.Read()) return null;
                object result = read_value(reader);
                // Only comments may follow the first value; any other token is rejected with
                // JsonReaderException.
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                        throw new JsonReaderException("JSON 文本后面还有多余的内容: " + reader.Path);
                }
                return result;
            }
        }

        /// <summary>
        /// 解析 JSON 对象文本为 xdic（不是对象时为 null）
        /// </summary>
        public static xdic to_dic(this string json)
        {
            return to_object(json) as xdic;
        }

        /// <summary>
        /// 解析 JSON 对象文本为 xdic，格式错误抛出异常
        /// </summary>
        public static xdic dictify(string json)
        {
            object value = to_object(json);
            xdic result = value as xdic;
            // Empty text still returns null; only a non-object value such as [1] or 5 throws.
            if (result == null && value != null) throw new FormatException("JSON 文本不是对象");
            return result;
        }

        /// <summary>
        /// 解析 JSON 数组文本，返回各元素
        /// </summary>
        public static List<object> to_list(string json)
        {
            object value = to_object(json);
            if (value == null) return new List<object>();
            object[] items = value as object[];
            if (items != null) return new List<object>(items);
            // A value that is not an array becomes a one-item list, so 5 gives [5], and empty text
            // gives an empty list.
            return new List<object> { value };
        }

        /// <summary>
        /// Expects the reader on the value's first token and leaves it on the value's last token
        /// (the scalar, EndObject or EndArray), so callers only need to Read to reach the next
        /// token.
        /// </summary>
        static object read_value(JsonTextReader reader)
        {
            while (reader.TokenType == JsonToken.Comment)
            {
                if (!reader.Read()) throw new JsonReaderException("JSON 文本不完整");
            }
            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                    xdic dic = new xdic();
                    while (true)
                    {
                        if (!reader.Read()) throw new JsonReaderException("JSON 对象不完整");
                        if (reader.TokenType == JsonToken.Comment) continue;
                        if (reader.TokenType == JsonToken.EndObject) break;
                        // At this point the token is a property name; read_value then skips any
                        // comments between the name and its value.
                        string name = (string)reader.Value;
                        if (!reader.Read()) throw new JsonReaderException("JSON 对象不完整");
                        // Repeated names keep the last value, ignoring case, so {"a":1,"A":2}
                        // gives one entry holding 2.
                        dic[name] = read_value(reader);
                    }
                    return dic;
                case JsonToken.StartArray:
                    List<object> list = new List<object>();
                    while (true)
                    {
                        if (!reader.Read()) throw new JsonReaderException("JSON 数组不完整");
                        if (reader.TokenType == JsonToken.Comment) continue;
                        if (reader.TokenType == JsonToken.EndArray) break;
                        list.Add(read_value(reader));
                    }
                    // Arrays come back as object[], not as a List.
                    return list.ToArray();
                case JsonToken.Integer:
                    if (reader.Value is long || reader.Value is int) return Convert.ToInt64(reader.Value);
                    // Integers beyond long range arrive as another type and are converted to
                    // decimal through their text; past decimal range, decimal.Parse throws
                    // OverflowException.
                    return decimal.Parse(Convert.ToString(reader.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
                case JsonToken.Float:
                    // With decimal float handling the value is normally already a decimal; a
                    // double, if one arrives, is cast so that callers still see decimal.
                    if (reader.Value is double) return (decimal)(double)reader.Value;
                    return reader.Value;
                case JsonToken.String:
                case JsonToken.Boolean:
                    return reader.Value;
                case JsonToken.Null:
                case JsonToken.Undefined:
                    return null;
                default:
                    // Any other token, such as a raw or bytes token, fails with
                    // JsonReaderException.
                    throw new JsonReaderException("不能识别的 JSON 内容: " + reader.TokenType + " " + reader.Path);
            }
        }

        #endregion

        #region 生成

        /// <summary>
        /// 生成紧凑的 JSON 文本
        /// </summary>
        public static string to_string(this object value)
        {
            StringBuilder sb = new StringBuilder();
            write_value(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// 同 to_string
        /// </summary>
        public static string stringify(object value)
        {
            return to_string(value);
        }

        /// <summary>
        /// 转义字符串内容（不加两侧的引号）
        /// </summary>
        public static string encode_string(string s)
        {
            StringBuilder sb = new StringBuilder();
            write_chars(sb, s);
            return sb.ToString();
        }

        static void write_value(StringBuilder sb, object value)
        {
            if (value == null || value is DBNull)
            {
                sb.Append("null");
            }
            else if (value is string || value is char || value is Guid)
            {
                sb.Append('"');
                write_chars(sb, value.ToString());
                sb.Append('"');
            }
            else if (value is bool)
            {
                sb.Append((bool)value ? "true" : "false");
            }
            else if (value is DateTime)
            {
                // DateTime is written without milliseconds or Kind, in the same text that to_str
                // produces.
                sb.Append('"').Append(((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss")).Append('"');
            }
            else if (value is double || value is float)
            {
                double d = Convert.ToDouble(value);
                // JSON has no NaN or Infinity literals, so those become null; the R format gives
                // round-trip text.
                if (double.IsNaN(d) || double.IsInfinity(d)) sb.Append("null");
                else sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is Enum)
            {
                // Enums are written as their number, so xloglevel.info becomes 2.
                sb.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is IConvertible && value.GetType().IsPrimitive || value is decimal)
            {
                sb.Append(((IConvertible)value).ToString(CultureInfo.InvariantCulture));
            }
            else if (value is byte[])
            {
                // byte[] is tested before IEnumerable, so it becomes base64 text rather than an
                // array of numbers.
                sb.Append('"').Append(Convert.ToBase64String((byte[])value)).Append('"');
            }
            else if (value is IDictionary)
            {
                // Dictionaries are tested before IEnumerable because they are enumerable too;
                // their keys become quoted strings.
                bool first = true;
                sb.Append('{');
                foreach (DictionaryEntry kv in (IDictionary)value)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"');
                    write_chars(sb, Convert.ToString(kv.Key, CultureInfo.InvariantCulture));
                    sb.Append("\":");
                    write_value(sb, kv.Value);
                }
                sb.Append('}');
            }
            else if (value is IEnumerable)
            {
                bool first = true;
                sb.Append('[');
                foreach (object item in (IEnumerable)value)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    write_value(sb, item);
                }
                sb.Append(']');
            }
            else
            {
                // 其他对象按公共属性写出
                bool first = true;
                sb.Append('{');
                // Only readable public instance properties without index parameters are written,
                // in the order reflection returns them.
                foreach (PropertyInfo p in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (!p.CanRead || p.GetIndexParameters().Length > 0) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"');
                    write_chars(sb, p.Name);
                    sb.Append("\":");
                    write_value(sb, p.GetValue(value, null));
                }
                sb.Append('}');
            }
        }

        static void write_chars(StringBuilder sb, string s)
        {
            if (s == null) return;
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// 数据行转为 xdic（DBNull 为 null）
        /// </summary>
        public static xdic to_dic(this DataRow row, DataColumnCollection cols)
        {
            xdic result = new xdic();
            foreach (DataColumn col in cols)
            {
                object value = row[col];
                // Each column name becomes a key, so columns whose names differ only in case
                // collapse into one entry, and the later column wins.
                result[col.ColumnName] = value is DBNull ? null : value;
            }
            return result;
        }
    }
}
