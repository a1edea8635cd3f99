namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 哆啦宝/京东支付接口
    /// 只有 n_onlinepay.Init 按 sys_token 行写入的参数;收款、查询、撤销沿用基类 n_onlinepay。
    /// </summary>
    public class n_onlinepay_dlb : n_onlinepay
    {
        internal string CustomerNum { get; set; }
        internal string MachineNum { get; set; }
        internal string agentNum { get; set; }
        internal string AccessKey { get; set; }
        internal string SecretKey { get; set; }
    }
}
