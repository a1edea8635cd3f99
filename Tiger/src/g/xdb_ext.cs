/*
 * Turns caller values into DbParameter objects on a DbCommand. A dictionary becomes named
 * parameters, and a single value becomes a named or unnamed parameter appended in call order,
 * which xsql relies on to match ? placeholders.
 */
using System;
using System.Collections;
using System.Data.Common;

namespace g
{
    /// <summary>
    /// DbCommand 的参数扩展
    /// </summary>
    public static class xdb_ext
    {
        /// <summary>
        /// 按命名参数添加：每项一个参数（名称不带前缀时加 @）
        /// </summary>
        public static void addParam(this DbCommand cmd, IDictionary namedValues)
        {
            foreach (DictionaryEntry kv in namedValues)
            {
                string name = Convert.ToString(kv.Key);
                // Keys that already start with @ or ? keep their name, and other keys get @, so
                // key id becomes @id.
                if (!name.StartsWith("@") && !name.StartsWith("?")) name = "@" + name;
                cmd.addParam(name, kv.Value, false);
            }
        }

        /// <summary>
        /// 添加一个参数；positional 为 true 时不设名称，按顺序对应 SQL 中的 ?
        /// </summary>
        public static void addParam(this DbCommand cmd, string name, object value, bool positional)
        {
            DbParameter p = cmd.CreateParameter();
            if (!positional) p.ParameterName = name;
            // A null Value would leave the parameter unset, so null is sent as DBNull.Value, which
            // means SQL NULL.
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }
    }
}
