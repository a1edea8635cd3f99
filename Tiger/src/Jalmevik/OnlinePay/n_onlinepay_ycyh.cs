/*
 * Carries this channel's sys_token settings as internal string properties for n_onlinepay to use.
 */
namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 邮储银行接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_ycyh : n_onlinepay
    {
        internal string mchtNo { get; set; }
        internal string platformID { get; set; }
        internal string certNum { get; set; }
        internal string AddressInfo { get; set; }
        internal string reqSysId { get; set; }
        internal string termID { get; set; }
        internal string private_key { get; set; }
        /// <summary>
        /// The public key is held as two separate strings, x and y, and not as one key string.
        /// </summary>
        internal string public_key_x { get; set; }
        internal string public_key_y { get; set; }
        internal string devicedId { get; set; }
    }
}
