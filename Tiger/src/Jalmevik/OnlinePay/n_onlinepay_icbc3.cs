namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 工行支付3接口
    /// 参数由 n_onlinepay.Init 整行保存;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_icbc3 : n_onlinepay
    {
    }
}
