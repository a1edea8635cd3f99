/*
 * A payment adapter whose only override, ExecFunction, passes its input to DllExecuteAlipay.
 */
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_zfb : n_onlinepay
    {
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteAlipay(ls_input);
        }
    }
}
