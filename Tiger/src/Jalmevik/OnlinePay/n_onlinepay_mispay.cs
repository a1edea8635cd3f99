namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 卡类(储值卡/提货卡/积分)接口的基类,prinelix/xsd 继承
    /// </summary>
    public class n_onlinepay_mispay : n_onlinepay
    {
    }
}
