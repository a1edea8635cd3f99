/*
 * A payment channel class that inherits n_onlinepay_dx and adds no behavior of its own.
 */
using Jalmevik.Forest;


namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 工行
    ///继承DX的代码  --由于移卡的接口给过来的数据和传统银联的差别很大,所以用工行的Dll写的
    /// </summary>
    public class n_onlinepay_scdx : n_onlinepay_dx
    {
        public n_onlinepay_scdx()
        {
        }

    }
}
