namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 威富通/微付通接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_wft : n_onlinepay
    {
        internal string mch_id { get; set; }
        internal string AppSecret { get; set; }
        internal string SecretKey { get; set; }
    }
}
