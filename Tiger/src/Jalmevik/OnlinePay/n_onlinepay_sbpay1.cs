/*
 * Subclass of the scan-pay provider that adds nothing and inherits everything.
 */
using System.Security.Cryptography.X509Certificates;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_sbpay1 : n_onlinepay_sbpay
    {
       

        public n_onlinepay_sbpay1()
        {
        }

    }
}
