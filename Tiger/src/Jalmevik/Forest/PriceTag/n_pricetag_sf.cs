/*
 * Builds signed goods uploads for a price-tag service and reads its replies. GetResultObject adds
 * the service's field names to each commodity row and fills shelf-life, ingredient and
 * manufacturer text from commodity_acc. It wraps each group of up to 500 rows in a request
 * carrying merchant, branch, timestamp and two HMAC-MD5 signatures. GetStoreSign and GenerateSign
 * compute those signatures in that order, and GetReturnCode maps a reply to ReturnCode and
 * ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;

namespace Jalmevik.Forest.PriceTag
{
	internal class n_pricetag_sf : n_pricetag
    {
		internal string appid { get; set; }
		internal string merchant { get; set; }
		internal string store { get; set; }
		internal string AppSecrect { get; set; }
		internal string StoreKey { get; set; }
        internal string __URL { get; set; }

        /// <summary>
        /// Read once through hc.GetSQLJSon and then kept for the life of the instance, so later
        /// changes to the table are not seen here.
        /// </summary>
        List<xdic> commodity_acc = null;

        public n_pricetag_sf()
        {
            ContentType = "application/json";
            items = "CommodityInfo";
        }

        /// <summary>
        /// The caller's row dictionaries are changed in place. The whole dictionary, old columns
        /// included, is serialized into goods.
        /// </summary>
        public override object GetResultObject(string as_item, List<xdic> CommodityInfo)
        {
            xdic ldic_Row = null;
			List<xdic> list = new List<xdic>();
			List<xdic> CommodityList = new List<xdic>();
            int li_retc = 0;
			string style = string.Empty;
			string signValue = string.Empty;
			int pageNo = 1;
			string ls_sql=string.Empty;

            if(commodity_acc == null)
            {
                ls_sql = "select * from commodity_acc";
                commodity_acc = hc.GetSQLJSon(ls_sql);
            }

            li_retc = 0;
            while (CommodityInfo != null && CommodityInfo.Count > 0)
            {
                IEnumerable<xdic> CommodityRows = CommodityInfo.Skip(li_retc).Take(500);

                if (CommodityRows == null || CommodityRows.Count() == 0)
                {
                    break;
                }

                if (CommodityRows != null && CommodityRows.Count() > 0)
                {
                    foreach(xdic ldic_Item in CommodityRows)
                    {
                        ldic_Item["sku"] = ldic_Item["code"];
                        ldic_Item["outerid"] = ldic_Item["code"];
                        ldic_Item["name"] = ldic_Item["name"];
                        // ean prefers plu, then main_barcode, then code.
                        ldic_Item["ean"] = (ldic_Item["plu"] == null || string.IsNullOrEmpty(ldic_Item.GetString("plu"))) ? (ldic_Item.GetString("main_barcode") == string.Empty ? ldic_Item["code"] : ldic_Item["main_barcode"]) : ldic_Item["plu"];
                        ldic_Item["price1"] = ldic_Item["price"];
                        ldic_Item["unit"] = ldic_Item["unit"];
                        ldic_Item["freshCode"] = ldic_Item["plu"];
                        ldic_Item["size"] = ldic_Item["spec"];
                        ldic_Item["grade"] = ldic_Item["grade"];
                        ldic_Item["brand"] = ldic_Item["mark"];
                        ldic_Item["fac"] = ldic_Item["producer"];
                        ldic_Item["supplierCode"] = ldic_Item["provider"];
                        ldic_Item["supplier"] = ldic_Item["provider"];
                        ldic_Item["supplierTel"] = "";
                        ldic_Item["stock"] = 0;
                        ldic_Item["qrCode"] = "";
                        ldic_Item["shortName"] = "";
                        // jjfs 0 picks the first sale-mode label; any other value picks the
                        // second.
                        ldic_Item["saleMode"] = ldic_Item.GetInt32("jjfs")==0?"计重":"计数";
                        ldic_Item["level1CategoryCode"] = "";
                        ldic_Item["level1CategoryName"] = "";
                        ldic_Item["level2CategoryCode"] = "";
                        ldic_Item["level2CategoryName"] = "";
                        ldic_Item["level3CategoryCode"] = "";
                        ldic_Item["level3CategoryName"] = "";
                        ldic_Item["level4CategoryCode"] = "";
                        ldic_Item["level4CategoryName"] = "";
                        ldic_Item["level5CategoryCode"] = "";
                        ldic_Item["level5CategoryName"] = "";
                        ldic_Item["supevisedBy"] = "";
                        ldic_Item["supervisionHotline"] = "";
                        ldic_Item["pricingStaff"] = "";
                        ldic_Item["price2"] = ldic_Item["spec_price"];
                        ldic_Item["price2Description"] = "";
                        ldic_Item["price3"] = "0";
                        ldic_Item["price3Description"] = "";
                        ldic_Item["price4"] = "";
                        ldic_Item["price4Description"] = "";
                        ldic_Item["price5"] = ldic_Item["price"];
                        ldic_Item["price5Description"] = "";
                        ldic_Item["price6"] = "";
                        ldic_Item["price6Description"] = "";
                        ldic_Item["promoDateFrom"] = (ldic_Item["startdate"] == null) ? null : ldic_Item.GetDateTime("startdate").ToString("yyyy-MM-dd");
                        ldic_Item["promoTimeFrom"] = (ldic_Item["starttime"] == null) ? null : ldic_Item.GetString("starttime") + ":00";
                        ldic_Item["promoDateTo"] = (ldic_Item["enddate"] == null) ? null : ldic_Item.GetDateTime("enddate").ToString("yyyy-MM-dd");
                        ldic_Item["promoTimeTo"] = (ldic_Item["endtime"] == null) ? null : ldic_Item.GetString("endtime") + ":59";
                        ldic_Item["vipDateFrom"] = "";
                        ldic_Item["vipTimeFrom"] = "";
                        ldic_Item["vipDateTo"] = "";
                        ldic_Item["vipTimeTo"] = "";
                        ldic_Item["promoReason"] = "";
                        ldic_Item["displayLocation"] = "";
                        ldic_Item["expiryDate"] = "";
                        ldic_Item["storageLife"] = ldic_Item["storageLife"] = ldic_Item["keepday"]; ;
                        ldic_Item["shelfLife"] = "";
                        ldic_Item["ingredientTable"] = "";
                        ldic_Item["manufacturer"] = "";
                        ldic_Item["manufactureAddress"] = "";

                        // When a commodity has any commodity_acc rows, the three fields take the
                        // matching item messages. An item absent from those rows sets its field to
                        // null, which also replaces the keepday copy in storageLife.
                        List<xdic> accs = commodity_acc.FindAll(row => row.GetString("code") == ldic_Item.GetString("code"));
                        if(accs != null && accs.Count > 0)
                        {
                            ldic_Item["storageLife"] = accs.FirstOrDefault(row => row.GetString("item")=="保质期限")?.GetString("message");
                            ldic_Item["ingredientTable"] = accs.FirstOrDefault(row => row.GetString("item")=="配料表")?.GetString("message");
                            ldic_Item["manufacturer"] = accs.FirstOrDefault(row => row.GetString("item")=="生产商名称")?.GetString("message");
                        }
                    }

					// 20220127 按照最大500条记录分段
                    ldic_Row = new xdic();
					ldic_Row["method"] = "eslapi.goods.direct";
					ldic_Row["appid"] = appid;
					ldic_Row["timestamp"] = xapi.timestamp();
					ldic_Row["merchant"] = merchant;
					ldic_Row["branch"] = store;
					// 20210913 分页问题
					ldic_Row["sum"] = CommodityRows.Count();
					// Every request goes out as page 1, with sum and pageSize equal to its own
					// batch size; for example, 1,200 rows give three requests of 500, 500 and 200.
					ldic_Row["pageNo"] = 1;
					ldic_Row["pageSize"] = CommodityRows.Count();
					// goods is JSON text, not a nested object, so that same text is what gets
					// signed.
					ldic_Row["goods"] = xjson.to_string(CommodityRows);
					// storesign has to be set before sign is computed, because GenerateSign signs
					// every key in the request, storesign included.
					signValue = this.GetStoreSign(ldic_Row, StoreKey);
					ldic_Row["storesign"] = signValue;
					signValue = GenerateSign(ldic_Row, AppSecrect);
					ldic_Row["sign"] = signValue;
					list.Add(ldic_Row);
				}
				li_retc += 500;
				pageNo += 1;
			}

			return list;
		}

		/// <summary>
		/// Joins branch, merchant and timestamp as name then value, in that fixed order, and signs
		/// the text with HMAC-MD5 under StoreKey, upper-cased.
		/// </summary>
		private string GetStoreSign(xdic rq, string ls_key)
		{
			string ls_source = string.Empty;
			string ls_result = string.Empty;

			ls_source = "branch" + rq.GetString("branch") + "merchant" + rq.GetString("merchant") + "timestamp" + rq.GetString("timestamp");
			ls_result = xapi.hmacmd5(ls_source, ls_key).ToUpper();

			return ls_result;
		}

		/// <summary>
		/// Removes any earlier sign so it is not signed into itself. It then joins key and value of
		/// every remaining entry in key order (appid&lt;value&gt;branch&lt;value&gt;...) and signs
		/// the text with HMAC-MD5 under AppSecrect, upper-cased.
		/// </summary>
		private string GenerateSign(xdic rq, string ls_key)
		{
			string ls_result = string.Empty;
			string ls_source = string.Empty;
			string ls_value = string.Empty;

			rq.Remove("sign");
			foreach (var s in rq.OrderBy(s => s.Key))
			{
				switch (s.Key)
				{
					case "goodsxxxxxxxxxxx":
						ls_value = xjson.to_string(s.Value);
						break;
					default:
						ls_value = s.Value.ToString();
						break;
				}
				ls_source += s.Key + ls_value;
			}
			ls_result = xapi.hmacmd5(ls_source, ls_key).ToUpper();

			return ls_result;
		}

		/// <summary>
		/// status 200 or 201 maps to ReturnCode 0. If parsing throws, or ldic is null, the catch
		/// searches the raw text for resultCode : 1001 (one space on each side, any letter case),
		/// and only that counts as success. ErrorMessage copies message.
		/// </summary>
		public override object GetReturnCode(string as_result)
        {
            string ls_message = string.Empty;
            xdic ldic = null;

			try
			{
				ldic = xjson.to_object(as_result) as xdic;
				// 20200720 修改支持查询接口返回
				ldic["ReturnCode"] = (ldic.GetString("status") == "200" || ldic.GetString("status") == "201") ? "0" : "-1";
			}
			catch
			{
				ldic = new xdic();
				// 20200720 修改支持查询接口返回
				ldic["ReturnCode"] = (as_result.IndexOf("\"resultCode\" : 1001") > 0 || as_result.ToLower().IndexOf("\"resultcode\" : 1001") > 0) ? "0" : "-1";
			}
            ldic["ErrorMessage"] = ldic["message"];
            return ldic;
        }

	}
}
