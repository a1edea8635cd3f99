namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 立讯微支付接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_lxwzf : n_onlinepay
    {
        internal string LogID { get; set; }
        internal string LogPass { get; set; }
        internal string PosCode { get; set; }
    }
}
