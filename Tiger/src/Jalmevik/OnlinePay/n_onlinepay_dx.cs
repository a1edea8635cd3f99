namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 中国电信(好码齐)接口,hmq/scdx/ysh 继承
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;签名按类名走基类 GenerateSign,收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_dx : n_onlinepay
    {
        internal string AppID { get; set; }
        internal string AppSecret { get; set; }
        internal string OpenID { get; set; }
    }
}
