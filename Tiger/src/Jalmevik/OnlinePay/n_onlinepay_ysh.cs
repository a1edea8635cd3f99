/*
 * A payment channel class that derives from n_onlinepay_dx and adds only an empty constructor.
 */
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    /// <summary>
        /// 云闪付
        ///继承DX的代码,因退款需要重写的方法
        /// </summary>
    public class n_onlinepay_ysh : n_onlinepay_dx
    {
        public n_onlinepay_ysh()
        {
        }

    }
}
