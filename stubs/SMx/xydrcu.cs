// Stand-in for SMx.xydrcu in the vendor library SMx.dll (赣州银行/信雅达): request signature =
// SM3withSM2 (user id = rq userId) of the sorted non-empty "k=v&..." string of rq data, by private_key.
using System.Collections.Generic;

namespace SMx
{
    public class xydrcu
    {
        public static string BuildRequest(IDictionary<string, object> rq)
        {
            return Gm.Sm2Sign(Gm.SortedQuery(Gm.Dic(rq, "data")), Gm.Str(rq, "private_key"), Gm.Str(rq, "userId"));
        }
    }
}
