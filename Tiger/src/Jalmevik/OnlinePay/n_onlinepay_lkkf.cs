namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 联科快付接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_lkkf : n_onlinepay
    {
        internal string Store_no { get; set; }
        internal string ShoppingBagCode { get; set; }
    }
}
