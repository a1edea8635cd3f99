namespace Elvatix
{
    /// <summary>
    /// Outcome of a membership card read, from no connection through to a successful read.
    /// </summary>
    public enum VipDeviceStatus
    {
        /// <summary>
        /// Default state before any read has been tried.
        /// </summary>
        Unknown,
        /// <summary>
        /// 设备没有连接，程序莫名出错
        /// </summary>
        NoConnect,
        /// <summary>
        /// 设备已经连接，但发现没有放卡
        /// </summary>
        NoCard,
        /// <summary>
        /// 卡是空白的
        /// </summary>
        EmptyCard,
        /// <summary>
        /// 编码读写异常
        /// </summary>
        BadCard,
        /// <summary>
        /// 读取成功
        /// </summary>
        Success
    }
}
