namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 交行新一代接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_jhxyd : n_onlinepay
    {
        internal string MerPtcId { get; set; }
        internal string app_id { get; set; }
        internal string public_key { get; set; }
        internal string private_key { get; set; }
    }
}
