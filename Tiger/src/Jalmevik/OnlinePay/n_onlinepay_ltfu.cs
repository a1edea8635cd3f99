namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 联拓富接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_ltfu : n_onlinepay
    {
        internal string AppID { get; set; }
        internal string AppSecret { get; set; }
        internal string MerchantCode { get; set; }
    }
}
