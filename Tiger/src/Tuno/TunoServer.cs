namespace Tuno
{
    /// <summary>
    /// 路由站的设定
    /// </summary>
    public static class TunoServer
    {
        /// <summary> 与路由站共享的报到密钥：程序中没有，由部署设定，默认为空 </summary>
        public static string _secret = string.Empty;
    }
}
