/*
 * A payment adapter whose only override, ExecFunction, passes its input to DllExecuteWeiPay.
 */
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_wzf : n_onlinepay
    {
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteWeiPay(ls_input);
        }

    }
}
