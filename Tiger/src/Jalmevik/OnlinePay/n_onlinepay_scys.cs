/*
 * Holds one payment channel's settings as string properties that n_onlinepay.Init sets from the
 * channel's sys_token row. Only code in the same assembly can read or set them.
 */
namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 四川易生接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_scys : n_onlinepay
    {
        internal string mer_no { get; set; }
        internal string mer_code { get; set; }
        internal string term_code { get; set; }
        internal string organiz_no { get; set; }
        internal string public_key { get; set; }
        internal string private_key { get; set; }
        internal string AppSecret { get; set; }
        internal string deviceNo { get; set; }
    }
}
