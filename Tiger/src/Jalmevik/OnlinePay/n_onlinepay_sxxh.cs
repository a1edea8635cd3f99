namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 陕西信合接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_sxxh : n_onlinepay
    {
        internal string open_id { get; set; }
        internal string open_key { get; set; }
    }
}
