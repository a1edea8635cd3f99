// Stand-in for SMx.ynrcc in the vendor library SMxynrcc.dll (云南农信): SM3withSM2 signature of the
// request JSON and verification of the reply's ynrcc-sign header.
namespace SMx
{
    public class ynrcc
    {
        public static string ynnx_SM2Sign(string content, string privateKey)
        {
            return Gm.Sm2Sign(content, privateKey);
        }

        public static bool ynnx_SM2VerifySign(string content, string publicKey, string sign)
        {
            return Gm.Sm2Verify(content, publicKey, sign);
        }
    }
}
