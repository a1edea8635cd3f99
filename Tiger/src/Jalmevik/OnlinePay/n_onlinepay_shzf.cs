namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 上海杉昊/慧徕店接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_shzf : n_onlinepay
    {
        internal string merchantCode { get; set; }
        internal string appId { get; set; }
        internal string terminalCode { get; set; }
        internal string AppSecret { get; set; }
        internal string appConfigId { get; set; }
    }
}
