// Stand-in for the parking systems Tiger's n_plate providers call for a plate-number parking discount: 河南创菱
// (/cxzn/interface/ChargeReduction). It checks the parking lot, appKey and sign the way the parking system does and
// answers in the shape PushPlateAPI reads from the provider's reply (ReturnCode OK, or FAIL with errmsg).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Platforms
{
	/// <summary>The parking lot account the parking system holds for the shop (sys_token PartnerID / SecretKey).</summary>
	public static class PlateAccount
	{
		public const string ParkingId = "P1001";
		public const string Secret = "plate-secret";
	}

	/// <summary>
	/// 河南创菱 ChargeReduction {parkingId, plateNumber, favourableDuration, appKey = MD5(secret) upper, timestamp, sign};
	/// sign = MD5(the sorted non-empty k=v pairs but appKey joined by "&amp;", then MD5(secret) upper) upper.
	/// </summary>
	public class PlateHncl : IHandler
	{
		public bool Match(Request r) { return r.Method == "POST" && r.Path.EndsWith("/cxzn/interface/ChargeReduction"); }

		public Reply Answer(Request r)
		{
			var jo = JObject.Parse(r.Body);
			string key = PayKit.Md5(PlateAccount.Secret).ToUpper();
			var pairs = new SortedDictionary<string, string>();
			foreach (var p in jo.Properties())
				if (p.Name != "sign" && p.Name.ToLower() != "appkey" && p.Value.ToString() != string.Empty) pairs[p.Name] = p.Value.ToString();
			string sign = PayKit.Md5(string.Join("&", pairs.Select(kv => kv.Key + "=" + kv.Value)) + key).ToUpper();
			if ((string)jo["parkingId"] != PlateAccount.ParkingId)
				return Reply.Json(new { ReturnCode = "FAIL", errmsg = "车场不存在" });
			if ((string)jo["appKey"] != key || (string)jo["sign"] != sign)
				return Reply.Json(new { ReturnCode = "FAIL", errmsg = "签名错误" });
			if (((string)jo["plateNumber"] ?? string.Empty).Length < 7)
				return Reply.Json(new { ReturnCode = "FAIL", errmsg = "车辆不在场" });
			return Reply.Json(new { ReturnCode = "OK", errmsg = string.Empty, plateNumber = (string)jo["plateNumber"], favourableDuration = (string)jo["favourableDuration"] });
		}
	}
}
