using System;

namespace g
{
    /// <summary>
    /// xdic 的扩展方法
    /// </summary>
    public static class xdic_ext
    {
        /// <summary>
        /// 按 a.b.c 路径取嵌套的值
        /// </summary>
        public static object query(this xdic d, string path)
        {
            return d?.query(path);
        }
    }
}
