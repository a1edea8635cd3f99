namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 工行支付/工行支付V2接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_icbc : n_onlinepay
    {
        internal string AppID { get; set; }
        internal string private_key { get; set; }
        internal string mer_id { get; set; }
        internal string AppSecret { get; set; }
    }
}
