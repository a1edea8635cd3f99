namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 立讯嗨支付/立讯嗨微付/立讯嗨付接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_lxhf : n_onlinepay
    {
        internal string AppID { get; set; }
        internal string AppSecret { get; set; }
        internal string OpenId { get; set; }
    }
}
