namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 交行支付/交通银行接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_jhzf : n_onlinepay
    {
        internal string MerPtcId { get; set; }
        internal string PfxID { get; set; }
    }
}
