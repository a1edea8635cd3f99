// Stand-in for the vendor's cloud services that Tiger's timers call (Server/Service*.cs): the base-data service
// (api.jalmevik.example /v4_1/Service/GetUpdateCommodityInfo and SetUpdateCommodityInfo, UploadProviderInfoTimerWapper),
// dynamic DNS (/v1/?Action=DDNSUpdateIP, UpdateDynamicDNSTimerWrapper) and the member platform's recharge list
// (/v3/?Action=GetRechargeList, ReadWxRechargeTimerWrapper). The base-data service keeps, per company and organ, the
// last sync time a SetUpdateCommodityInfo brought (nowdate) and answers it as lastdate; data batches are only taken.
// The member platform holds no recharge orders of its own, so its list is empty.
using System.Collections.Generic;
using System.Web;

namespace Platforms
{
	public class CloudService : IHandler
	{
		static readonly Dictionary<string, string> __lastdate = new Dictionary<string, string>();

		public bool Match(Request r)
		{
			string action = HttpUtility.ParseQueryString(r.Query)["Action"];
			return r.Path.EndsWith("/v4_1/Service/GetUpdateCommodityInfo") || r.Path.EndsWith("/v4_1/Service/SetUpdateCommodityInfo")
				|| r.Path.EndsWith("/v1/") && action == "DDNSUpdateIP" || r.Path.EndsWith("/v3/") && action == "GetRechargeList";
		}

		public Reply Answer(Request r)
		{
			string key = r.Field("corpid") + "/" + r.Field("organ"), lastdate;
			if (r.Path.EndsWith("/GetUpdateCommodityInfo"))
			{
				lock (__lastdate) if (!__lastdate.TryGetValue(key, out lastdate)) lastdate = "2000-01-01 00:00:00";
				return Reply.Json(new { ReturnCode = "OK", lastdate });
			}
			if (r.Path.EndsWith("/SetUpdateCommodityInfo"))
			{
				if (r.Field("data") == null && r.Field("nowdate") != null) lock (__lastdate) __lastdate[key] = r.Field("nowdate");
				return Reply.Json(new { ReturnCode = "OK" });
			}
			if (r.Path.EndsWith("/v1/"))
				return Reply.Json(new { ReturnCode = "OK", corpid = r.Field("corpid"), organ = r.Field("organ") });
			return Reply.Json(new { result_code = "SUCCESS", data = new object[0] });
		}
	}
}
