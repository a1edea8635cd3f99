/*
 * A payment channel class that keeps all of n_onlinepay_dx's behavior unchanged.
 */
using Jalmevik.Forest;


namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 工行 继承DX的代码
    /// </summary>
    public class n_onlinepay_hmq2 : n_onlinepay_dx
    {

        public n_onlinepay_hmq2()
        {
        }

    }
}
