namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 网联客/易宝通接口
    /// 参数由 n_onlinepay.Init 整行保存;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_wlk : n_onlinepay
    {
    }
}
