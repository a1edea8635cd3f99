/*
 * Turns commodity rows into goods-list requests for a price-tag service and reads that service's
 * replies. GetResultObject groups rows into batches of at most 500, each tagged with organ as
 * shopCode. GetReturnCode turns a reply into ReturnCode and ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;

namespace Jalmevik.Forest.PriceTag
{
	internal class n_pricetag_py : n_pricetag
    {
		internal string shopCode = string.Empty;

        public n_pricetag_py()
        {
            ContentType = "application/json";
            items = "CommodityInfo";
        }

        public override object GetResultObject(string as_item, List<xdic> CommodityInfo)
        {
            xdic ldic_Row = null;
            List<xdic> list = new List<xdic>();
            List<xdic> CommodityList = new List<xdic>();
            int li_retc = 0;

            #region 20211229: at most 500 mesages per request
            ldic_Row = null;
			list = new List<xdic>();
			li_retc = (CommodityInfo == null || CommodityInfo.Count == 0 ? 0 : 0);
			while (CommodityInfo != null && CommodityInfo.Count > 0)
			{
				IEnumerable<xdic> CommodityRows = CommodityInfo.Skip(li_retc).Take(500);

                if (CommodityRows == null || CommodityRows.Count() == 0)
                {
                    break;
                }

                if (CommodityRows != null && CommodityRows.Count() > 0)
                {
					CommodityList = new List<xdic>();
					foreach(xdic rs in CommodityRows)
                    {
						xdic ldic_Item = new xdic();

						ldic_Item["shopCode"] = organ;
						// An empty plu is sent as 0, and an empty name falls back to the commodity
						// code.
						ldic_Item["goodsPlu"] = rs.GetString("plu") == string.Empty ? "0" : rs["plu"];
						ldic_Item["goodsName"] = rs.GetString("name") == string.Empty ? rs["code"] : rs["name"];
						ldic_Item["deptCode"] = "";
						ldic_Item["barCodeType"] = "2";
						// An empty main barcode falls back to the code, while barcode prefers plu
						// over the barcode column.
						ldic_Item["barCode"] = rs.GetString("main_barcode") == string.Empty ? rs["code"] : rs["main_barcode"];
						ldic_Item["barcode"] = rs.GetString("plu") == string.Empty ? rs["barcode"] : rs["plu"];
						ldic_Item["itemCode"] = rs["code"];
						// A jjfs of 0 gives kg; any other value uses the unit, or a fixed default
						// unit when the unit is blank.
						ldic_Item["unitName"] = rs.GetDecimal("jjfs") != 0 ? ( rs.GetString("unit")=="" ? "个":rs["unit"]) : "kg";
						ldic_Item["price"] = rs["price"];
						ldic_Item["priceModel"] = rs["jjfs"];
						ldic_Item["labelNo"] = "0";
						ldic_Item["qualityPeriod"] = rs["keepday"];
						ldic_Item["priceVariable"] = "0";
						ldic_Item["origin"] = rs["producer"];
						ldic_Item["spec"] = rs["spec"];
						ldic_Item["exp"] = "";
						ldic_Item["level"] = rs["grade"];
						ldic_Item["discPrice"] = rs["spec_price"];
						ldic_Item["memberPrice"] = rs["memprice"];
						ldic_Item["brand"] = rs["mark"];
						ldic_Item["discBeginTime"] = rs["startdate"];
						ldic_Item["discBeginTimestamp"] = rs["starttime"];
						ldic_Item["discEndTime"] = rs["enddate"];
						ldic_Item["discEndTimestamp"] = rs["endtime"];
						ldic_Item["discFlag"] = "";
						ldic_Item["exInfo1"] = "";
						ldic_Item["exInfo2"] = "";
						ldic_Item["exInfo3"] = "";
						ldic_Item["exInfo4"] = "";
						ldic_Item["originPrice"] = rs["price"];

						// Adds seconds to starttime and cuts the result to eight characters. 08:30
						// gives 08:30:00, an HH:mm:ss value is trimmed back to eight characters,
						// and a missing time gives 00:00:00. End times get :59 instead, or
						// 23:59:59 when missing.
						if(rs["startdate"] != null) { ldic_Item["discBeginTime"] = rs.GetDateTime("startdate").ToString("yyyy-MM-dd ") + (rs.GetString("starttime").Length >= 5 ? rs.GetString("starttime") + ":00" : "00:00:00").Substring(0, 8); }
						if(rs["enddate"] != null) { ldic_Item["discEndTime"] = rs.GetDateTime("enddate").ToString("yyyy-MM-dd ") + (rs.GetString("endtime").Length >= 5 ? rs.GetString("endtime") + ":59" : "23:59:59").Substring(0, 8); }
						// Converts HH:mm to milliseconds after midnight: 08:30 is (8*3600 +
						// 30*60)*1000 = 30,600,000.
						if(rs.GetString("starttime").Length >= 5) { string[] times = rs.GetString("starttime").Split(':'); ldic_Item["discBeginTimestamp"] = (int.Parse(times[0]) * 60 * 60 + int.Parse(times[1]) * 60) * 1000; }
						if (rs.GetString("endtime").Length >= 5) { string[] times = rs.GetString("endtime").Split(':'); ldic_Item["discEndTimestamp"] = (int.Parse(times[0]) * 60 * 60 + int.Parse(times[1]) * 60) * 1000; }
						CommodityList.Add(ldic_Item);
					}

					ldic_Row = new xdic();
					ldic_Row["shopCode"] = organ;
					ldic_Row["erpGoodInfoList"] = CommodityList;
					list.Add(ldic_Row);
				}
				// The offset moves by a full batch, and the loop ends once Skip passes the last
				// row.
				li_retc += 500;
			}

			return list;
			#endregion
		}

		/// <summary>
		/// Prints the raw reply. Code 0 maps to ReturnCode 0; any other code maps to -1, as does a
		/// parse that throws or leaves ldic null. ErrorMessage comes from msg.
		/// </summary>
		public override object GetReturnCode(string as_result)
        {
            string ls_message = string.Empty;
            xdic ldic = null;
            System.Console.WriteLine(as_result);
            try
            {
                ldic = xjson.to_object(as_result) as xdic;
                ldic["ReturnCode"] = ldic.GetString("code") == "0" ? "0" : "-1";
            }
            catch
            {
                ldic = new xdic();
                ldic["ReturnCode"] = "-1";
            }
            ldic["ErrorMessage"] = ldic["msg"];
            return ldic;
        }
	}
}
