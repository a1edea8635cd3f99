namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 蜀信e接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_sxe : n_onlinepay
    {
        internal string MchtNo { get; set; }
        internal string AppSecret { get; set; }
        internal string ClientId { get; set; }
        internal string PfxFile { get; set; }
        internal string Password { get; set; }
    }
}
