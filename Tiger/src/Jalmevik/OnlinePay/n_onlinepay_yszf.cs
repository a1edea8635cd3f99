/*
 * Carries this channel's sys_token settings, including key, certificate-file and password strings,
 * as internal properties for the base class to use.
 */
namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 银盛支付接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_yszf : n_onlinepay
    {
        internal string partner_id { get; set; }
        internal string seller_id { get; set; }
        internal string business_code { get; set; }
        internal string public_key { get; set; }
        internal string private_key { get; set; }
        internal string pfxFile { get; set; }
        internal string LogPass { get; set; }
    }
}
