namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 重庆农信接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_cqns : n_onlinepay
    {
        internal string appId { get; set; }
        internal string loctnNo { get; set; }
        internal string private_Key { get; set; }
        internal string feeUnitCd { get; set; }
    }
}
