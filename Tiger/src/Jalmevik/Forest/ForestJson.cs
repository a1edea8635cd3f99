/*
 * Helpers over xdic rows. They read values, deep or shallow copy, convert JSON, query strings, XML
 * and data readers, sign a row with md5, and build SQL text. The SQL builders share a pipeline:
 * GetRows turns the input into a list of xdic, and GetColumns picks the columns matched
 * case-insensitively with FindKey. GetSqlValue then renders each value through
 * SQLDbConnection.DataGenerateSQL. to_sql emits one multi-row insert or replace, and to_updatesql
 * emits one update per row.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using g;

namespace Jalmevik.Forest
{
    /// <summary>
    /// xdic 数据行的取值、复制，以及生成 insert/replace/update 语句。
    /// </summary>
    public static class ForestJson
    {
        #region 取值

        /// <summary>
        /// 取字符串值，不存在时为 ""
        /// </summary>
        public static string GetItem(this xdic js, string key)
        {
            return js.GetString(key);
        }

        public static void SetItem(this xdic js, string key, object value)
        {
            js[key] = value;
        }

        /// <summary>
        /// list 中 keyColumn 等于 keyValue 的第一行的 valueColumn 值，没有时为 null
        /// </summary>
        public static object GetListValue(List<xdic> list, string keyColumn, string keyValue, string valueColumn)
        {
            if (list == null) return null;
            // Only the first match counts, with values compared as strings via GetString. A null
            // list gives null instead of throwing.
            xdic row = list.FirstOrDefault(r => r.GetString(keyColumn) == keyValue);
            return row == null ? null : row[valueColumn];
        }

        #endregion

        #region 复制

        /// <summary>
        /// 深复制（嵌套的 xdic 和数组一起复制）
        /// </summary>
        public static xdic Clone(xdic js)
        {
            if (js == null) return null;
            xdic result = new xdic();
            foreach (KeyValuePair<string, object> kv in js)
            {
                result[kv.Key] = CloneValue(kv.Value);
            }
            return result;
        }

        /// <summary>
        /// xdic, List&lt;xdic&gt;, object[] and List&lt;object&gt; are copied recursively. Any
        /// other value, including other collection types, is shared with the source.
        /// </summary>
        private static object CloneValue(object value)
        {
            if (value is xdic) return Clone((xdic)value);
            if (value is List<xdic>) return ((List<xdic>)value).Select(Clone).ToList();
            if (value is object[]) return ((object[])value).Select(CloneValue).ToArray();
            if (value is List<object>) return ((List<object>)value).Select(CloneValue).ToList();
            return value;
        }

        /// <summary>
        /// 把 source 的各项并入 target（同名覆盖）
        /// </summary>
        public static void Add(xdic target, xdic source)
        {
            // This is a shallow merge. Nested xdic or list values end up shared between source and
            // target.
            foreach (KeyValuePair<string, object> kv in source)
            {
                target[kv.Key] = kv.Value;
            }
        }

        #endregion

        #region 转换

        /// <summary>
        /// JSON 数组（或单个对象）转为 List&lt;xdic&gt;
        /// </summary>
        public static List<xdic> to_xdiclist(string json)
        {
            object value = xjson.to_object(json);
            // A single object becomes a one-item list. In an array, non-object elements are
            // dropped. Null or a scalar gives an empty list.
            if (value is xdic) return new List<xdic> { (xdic)value };
            if (value is object[]) return ((object[])value).OfType<xdic>().ToList();
            return new List<xdic>();
        }

        /// <summary>
        /// option 形如 ExportColumn=a,b&amp;DropColumn=c&amp;FindStr=x:1，逐项写入 target
        /// </summary>
        public static void ImportQueryString(xdicstring target, string query)
        {
            foreach (string item in query.Split('&'))
            {
                // Items without '=' are skipped. Only the first '=' splits, so "a=b=c" stores
                // "b=c" under "a". Keys are trimmed, but values are neither trimmed nor
                // URL-decoded.
                int pos = item.IndexOf('=');
                if (pos < 0) continue;
                target[item.Substring(0, pos).Trim()] = item.Substring(pos + 1);
            }
        }

        /// <summary>
        /// XML 节点转 xdic：子元素为键，只有文字的元素取文字，同名元素成为数组
        /// </summary>
        public static xdic ConvertXmlToJson(XmlNode node)
        {
            // A document or declaration is swapped for the document's root element. For
            // XmlDocument, OwnerDocument is null, so the document itself is cast.
            if (node is XmlDeclaration || node is XmlDocument) node = (node.OwnerDocument ?? (XmlDocument)node).DocumentElement;
            xdic result = new xdic();
            if (node == null) return result;
            foreach (XmlNode child in node.ChildNodes)
            {
                // Only element children count, so attributes, comments and stray text beside
                // elements are ignored.
                if (!(child is XmlElement)) continue;
                object value = child.ChildNodes.OfType<XmlElement>().Any() ? (object)ConvertXmlToJson(child) : child.InnerText;
                object old = result[child.Name];
                // The first occurrence of a name is stored as is, the second turns the entry into
                // an object[] pair, and later ones are appended. So <a>1</a><a>2</a><a>3</a> gives
                // a = ["1","2","3"].
                if (old == null && !result.ContainsKey(child.Name))
                    result[child.Name] = value;
                else if (old is object[])
                    result[child.Name] = ((object[])old).Concat(new[] { value }).ToArray();
                else
                    result[child.Name] = new object[] { old, value };
            }
            return result;
        }

        /// <summary>
        /// 查询结果转文本：栏位以 separator 分隔，行以回车换行分隔（rows 为 ALL 或行数）
        /// </summary>
        public static string to_result(IDataReader reader, string rows, string separator)
        {
            int max;
            // A non-numeric rows value such as "ALL" means no limit. "0" or a negative number
            // yields "".
            if (!int.TryParse(rows, out max)) max = int.MaxValue;
            StringBuilder sb = new StringBuilder();
            int count = 0;
            while (count < max && reader.Read())
            {
                // Rows are joined by CRLF with no trailing line break. DBNull adds nothing between
                // separators, so (5, null, true) with "," becomes "5,,1".
                if (count > 0) sb.Append("\r\n");
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (i > 0) sb.Append(separator);
                    object value = reader.GetValue(i);
                    if (value is DateTime)
                        sb.Append(((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss"));
                    else if (value is bool)
                        sb.Append((bool)value ? "1" : "0");
                    else if (!(value is DBNull))
                        sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                }
                count++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// 签名：去掉 sign，其余各项按键名排序以 k=v&amp;... 连接，再加 &amp;appsecret=secret 取 md5，
        /// 结果写入 js["sign"]（与 n_eShop.CheckSign 的验签规则相同）
        /// </summary>
        public static string GenerateSign(xdic js, string secret)
        {
            // The row's own sign entry is removed and later rewritten, so the caller's xdic is
            // modified.
            js.Remove("sign");
            StringBuilder sb = new StringBuilder();
            // Keys are ordered by the SortedDictionary default string comparer. Non-string
            // enumerables are written as JSON, and a null value becomes an empty string. For
            // example, {b:"2", a:1} with secret s hashes "a=1&b=2&appsecret=s".
            foreach (KeyValuePair<string, object> kv in new SortedDictionary<string, object>(js))
            {
                if (sb.Length > 0) sb.Append("&");
                sb.Append(kv.Key).Append("=");
                if (kv.Value is string)
                    sb.Append((string)kv.Value);
                else if (kv.Value is IEnumerable)
                    sb.Append(xjson.to_string(kv.Value));
                else if (kv.Value is DateTime)
                    sb.Append(((DateTime)kv.Value).ToString("yyyy-MM-dd HH:mm:ss"));
                else
                    sb.Append(Convert.ToString(kv.Value, CultureInfo.InvariantCulture));
            }
            string sign = xapi.md5(sb.ToString() + "&appsecret=" + secret);
            js["sign"] = sign;
            return sign;
        }

        #endregion

        #region SQL

        // data 可以是一行 xdic，或 xdic 的集合（List、object[]、LINQ 查询）
        private static List<xdic> GetRows(object data)
        {
            if (data is xdic) return new List<xdic> { (xdic)data };
            // Strings and dictionaries are enumerable too, so they are excluded here. Items that
            // are not xdic are dropped from collections.
            if (data is IEnumerable && !(data is string) && !(data is IDictionary)) return ((IEnumerable)data).OfType<xdic>().ToList();
            return new List<xdic>();
        }

        private static List<string> SplitColumns(string columns)
        {
            // Splits on commas, trims, and drops blanks, so " a, b,,c " gives [a, b, c]. Null
            // gives an empty list.
            return (columns ?? string.Empty).Split(',').Select(c => c.Trim()).Where(c => c != string.Empty).ToList();
        }

        // 行中与栏位名对应的键（不分大小写），没有时为 null
        private static string FindKey(xdic row, string column)
        {
            if (row.ContainsKey(column)) return column;
            // An exact match wins, and otherwise the first key that matches ignoring case is used.
            return row.Keys.FirstOrDefault(k => string.Equals(k, column, StringComparison.OrdinalIgnoreCase));
        }

        // 要写的栏位：columns 中在行里出现的栏位（columns 为空时为行的全部键），去掉 excludeColumns
        private static List<string> GetColumns(List<xdic> rows, string columns, string excludeColumns)
        {
            List<string> exclude = SplitColumns(excludeColumns);
            List<string> list = SplitColumns(columns);
            // With no column list, every key of every row is used once, ignoring case and keeping
            // the first spelling seen. With a list, columns keep the given spelling and survive
            // only if at least one row has them. Rows that lack a kept column render it as null.
            if (list.Count == 0)
                list = rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            else
                list = list.Where(c => rows.Any(r => FindKey(r, c) != null)).ToList();
            return list.Where(c => !exclude.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        // 值转为 SQL 文字：null 为 null，数值原样，bool 为 1/0，其余加引号（mariadb 下同时转义反斜杠）
        private static string GetSqlValue(xdic row, string column, bool mariadb)
        {
            string key = FindKey(row, column);
            object value = key == null ? null : row[key];
            // A missing key also lands here, before GetString is called with a null key.
            if (value == null || value is DBNull) return "null";
            if (value is bool) return (bool)value ? "1" : "0";
            if (value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint
                || value is long || value is ulong || value is float || value is double || value is decimal)
                return SQLDbConnection.DataGenerateSQL(Convert.ToString(value, CultureInfo.InvariantCulture), "system.decimal");
            string text = row.GetString(key);
            if (mariadb) text = text.Replace("\\", "\\\\");
            return SQLDbConnection.DataGenerateSQL(text, "system.string");
        }

        /// <summary>
        /// 生成一条多行的 insert（或 replace）语句：insert into table (栏位) values (...),(...);
        /// option：""/"insert" 为 insert，"replace" 或 "insertfs=replace" 为 replace，
        /// "mariadb" 或 "dbms=mariadb" 表示 mariadb/mysql 的写法（反斜杠转义）。
        /// columns 限定写哪些栏位（不分大小写，行中没有的栏位不写）。没有数据时返回 ""。
        /// </summary>
        public static string to_sql(object data, string table, string option = "", string columns = "", string excludeColumns = "", string terminator = ";", int flag = 0)
        {
            List<xdic> rows = GetRows(data);
            if (rows.Count == 0) return string.Empty;
            List<string> cols = GetColumns(rows, columns, excludeColumns);
            if (cols.Count == 0) return string.Empty;

            string verb = "insert";
            bool mariadb = false;
            foreach (string item in (option ?? string.Empty).Split('&'))
            {
                // Each &-item is reduced to its text after the first '=', or the whole item if
                // there is none. That text is then trimmed and lowercased. So
                // "dbms=mysql&insertfs=replace" turns on both mariadb and replace, and any key
                // whose value is replace switches the verb.
                string value = item.Substring(item.IndexOf('=') + 1).Trim().ToLower();
                if (value == "replace") verb = "replace";
                if (value == "mariadb" || value == "mysql") mariadb = true;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(verb).Append(" into ").Append(table).Append(" (").Append(string.Join(",", cols)).Append(") values ");
            for (int i = 0; i < rows.Count; i++)
            {
                if (i > 0) sb.Append(",");
                // Every row gets a value for every chosen column. With rows {id:1, name:"a"} and
                // {id:2}, the second tuple ends in null.
                sb.Append("(").Append(string.Join(",", cols.Select(c => GetSqlValue(rows[i], c, mariadb)))).Append(")");
            }
            sb.Append(terminator);
            return sb.ToString();
        }

        /// <summary>
        /// 每行生成一条 update table set 栏位=值,... where 主键=值 [and ...];
        /// 行中没有的栏位不更新；没有可更新的栏位时该行不生成语句。
        /// </summary>
        public static string to_updatesql(object data, string table, string keyColumns, string columns, string excludeColumns = "", string terminator = ";")
        {
            List<string> keys = SplitColumns(keyColumns);
            StringBuilder sb = new StringBuilder();
            foreach (xdic row in GetRows(data))
            {
                List<xdic> one = new List<xdic> { row };
                // Columns are picked from this row alone, so each row updates only the fields it
                // has. Key columns are excluded from the set list.
                List<string> cols = GetColumns(one, columns, excludeColumns).Where(c => !keys.Contains(c, StringComparer.OrdinalIgnoreCase)).ToList();
                if (cols.Count == 0) continue;
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append("update ").Append(table).Append(" set ");
                sb.Append(string.Join(",", cols.Select(c => c + "=" + GetSqlValue(row, c, false))));
                // The 1=1 seed lets every key add " and ..." the same way. keyColumns is expected
                // to be non-empty, since without keys no condition follows.
                sb.Append(" where 1=1");
                foreach (string key in keys)
                {
                    // Keys are looked up ignoring case but written with the keyColumns spelling. A
                    // null key value becomes "is null", because "=null" never matches in SQL.
                    // Update statements never escape backslashes the mariadb way.
                    string value = GetSqlValue(row, key, false);
                    sb.Append(" and ").Append(key).Append(value == "null" ? " is null" : "=" + value);
                }
                sb.Append(terminator);
            }
            return sb.ToString();
        }

        #endregion
    }
}
