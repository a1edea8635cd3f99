// Stand-in for SMx.hxtbank in the vendor library SMx.dll (和信通): request signature =
// SM3 hex of the sorted non-empty "k=v&..." string followed by "&key=" + cfg sm3Key.
using System.Collections.Generic;

namespace SMx
{
    public class hxtbank
    {
        public static string GenerateSign(IDictionary<string, object> rq, IDictionary<string, object> cfg)
        {
            return Gm.Sm3Hex(Gm.SortedQuery(rq) + "&key=" + Gm.Str(cfg, "sm3Key"));
        }
    }
}
