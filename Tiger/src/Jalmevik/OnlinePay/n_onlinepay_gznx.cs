/*
 * Adds only configuration properties to n_onlinepay, all internal, so only this assembly touches
 * them. The payment flow itself is inherited unchanged from the base class.
 */
namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 贵州农信接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_gznx : n_onlinepay
    {
        internal string mercode { get; set; }
        internal string sub_mercode { get; set; }
        internal string open_id { get; set; }
        internal string appPublicKey { get; set; }
        internal string appPrivateKey { get; set; }
        internal string siipPublicKey { get; set; }
        internal string PfxPass { get; set; }
        internal string PfxFile { get; set; }
    }
}
