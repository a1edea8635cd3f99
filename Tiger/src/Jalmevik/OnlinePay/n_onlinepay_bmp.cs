/*
 * Adds only configuration properties to n_onlinepay, all internal, so only this assembly reads or
 * writes them. Every payment operation is inherited unchanged from the base class.
 */
namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 农行BMP接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_bmp : n_onlinepay
    {
        internal string mch_id { get; set; }
        internal string mch_emp_id { get; set; }
        internal string terminal_id { get; set; }
        internal string AppSecret { get; set; }
        internal string AddressInfo { get; set; }
        internal string url { get; set; }
    }
}
