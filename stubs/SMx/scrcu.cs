// Stand-in for SMx.scrcu in the vendor libraries SMx.dll / SMx2.0.dll (四川农信 open gate): builds the
// request (head "h" with signData = SM2 signature of the body "p" by pri_key_sign_str), posts it to
// the service of the operation and returns the reply text; the caller reads "body" and "errorCode".
using System;
using System.Collections.Generic;

namespace SMx
{
    public class scrcu
    {
        const string Gate = "https://open.scrcu.com/open-gate/qrcodepay/";

        /// <summary>rq: appId, appSecret, userId, pub/pri key strings, h (head), p (body). Returns the request JSON.</summary>
        public static string BuildRequest(IDictionary<string, object> rq)
        {
            Dictionary<string, object> head = new Dictionary<string, object>(Gm.Dic(rq, "h") ?? new Dictionary<string, object>());
            object body = Gm.Dic(rq, "p") ?? new Dictionary<string, object>();
            string ls_body = Gm.Json(body);
            head["signData"] = Gm.Sm2Sign(ls_body, Gm.Str(rq, "pri_key_sign_str"));
            return "{\"head\":" + Gm.Json(head) + ",\"body\":" + ls_body + "}";
        }

        public static string PostRequest(IDictionary<string, object> rq, string func)
        {
            string ls_service;
            switch (func)
            {
                case "createandpay":
                    ls_service = "OPC321560202000100000000";
                    break;
                case "query":
                case "refresh":
                    ls_service = "OPC321560202000100000300";
                    break;
                case "cancel":
                case "close":
                case "return":
                    ls_service = "OPC321560202000100001000";
                    break;
                default:
                    throw new Exception("暂不支持的操作!");
            }
            return Gm.PostJson(Gate + ls_service, BuildRequest(rq));
        }
    }
}
