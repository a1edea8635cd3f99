/*
 * Reads a key=value file once when constructed and answers typed lookups from memory. Default is
 * created on first access and cached, so later edits to the file are not seen. A missing file, key
 * or unreadable value makes each lookup return the caller's default.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace g
{
    /// <summary>
    /// 本地开关配置：程序目录下 &lt;程序名&gt;.cfg 中的 key=value 行（# 开头为注释）。
    /// 文件或键不存在时返回调用方给的默认值。
    /// </summary>
    public class xcfg
    {
        static xcfg __default;

        readonly xdic<string> __items = new xdic<string>();

        public static xcfg Default
        {
            get
            {
                if (__default == null)
                    __default = new xcfg(Path.Combine(Jalmevik.NoName.ApplicationPath, Jalmevik.NoName.ModuleFileName + ".cfg"));
                return __default;
            }
        }

        public xcfg(string file)
        {
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file))
            {
                string s = line.Trim();
                int pos = s.IndexOf('=');
                // Lines starting with '#', lines without '=', and lines with an empty key ("=x")
                // are skipped.
                if (s.StartsWith("#") || pos <= 0) continue;
                // The split is at the first '=', so "a=b=c" stores key "a" with value "b=c"; a
                // repeated key keeps the last value.
                __items[s.Substring(0, pos).Trim()] = s.Substring(pos + 1).Trim();
            }
        }

        public bool GetBoolean(string key, bool defaultValue)
        {
            string value;
            if (!__items.TryGetValue(key, out value)) return defaultValue;
            // Matching ignores case, so "Yes" is true; other words such as "on" fall through to
            // the default.
            switch (value.ToLower())
            {
                case "1":
                case "true":
                case "yes":
                    return true;
                case "0":
                case "false":
                case "no":
                    return false;
            }
            return defaultValue;
        }

        public int GetInt32(string key, int defaultValue)
        {
            string value;
            int result;
            // An empty or non-integer value returns the default, the same as a missing key.
            if (__items.TryGetValue(key, out value) && int.TryParse(value, out result)) return result;
            return defaultValue;
        }
    }
}
