// Stand-in for SMx.cdns in the vendor library SMx.dll (成都农商 open API): signs the business data
// with SM2 and posts it; the caller (n_onlinepay_cdns) reads the reply's Head and Data.
using System;
using System.Collections.Generic;

namespace SMx
{
    public class cdns
    {
        /// <summary>
        /// rq: business fields plus "config" (appId, url, public_Key, private_Key, client_cert);
        /// func: service name, appended to config url. Returns the reply text.
        /// </summary>
        public static string PostRequest(IDictionary<string, object> rq, string func)
        {
            IDictionary<string, object> config = Gm.Dic(rq, "config");
            if (config == null) throw new Exception("缺少接口配置!");
            Dictionary<string, object> data = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> kv in rq)
                if (kv.Key != "config") data[kv.Key] = kv.Value;
            string ls_data = Gm.Json(data);
            Dictionary<string, object> head = new Dictionary<string, object>();
            head["appId"] = Gm.Str(config, "appId");
            head["method"] = func;
            head["timestamp"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            head["sign"] = Gm.Sm2Sign(ls_data, Gm.Str(config, "private_Key"));
            string body = "{\"Head\":" + Gm.Json(head) + ",\"Data\":" + ls_data + "}";
            return Gm.PostJson(Gm.Str(config, "url").TrimEnd('/') + "/" + func, body);
        }
    }
}
