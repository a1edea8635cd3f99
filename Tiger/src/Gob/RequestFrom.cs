namespace Gob
{
    /// <summary>
    /// 请求的来源
    /// </summary>
    public enum RequestFrom
    {
        /// <summary> http 请求 </summary>
        HTTP,
        /// <summary> 直连的 Tero 请求 </summary>
        TERO,
        /// <summary> 经 Tuno 路由站转来的请求 </summary>
        TUNO
    }
}
