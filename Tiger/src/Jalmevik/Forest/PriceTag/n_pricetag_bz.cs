/*
 * Adapter for the 保资 vendor that turns commodity rows into batched goods-update requests.
 * GetResultObject splits the rows into groups of 500 and renames and fills fields in place
 * according to the static version. It then wraps each group with an action name, the login id and
 * the token. The base PostCommodityInfo posts each wrapper and reads the reply through
 * GetReturnCode. LoginID, Token, version and __Url are static and filled by the base Init, so
 * every instance shares them and they must be set before requests are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest.PriceTag;
using Jalmevik;
using System.Security.Cryptography;

using g;
using System.Data;



namespace  Jalmevik.Forest.PriceTag
{
    internal class n_pricetag_bz : n_pricetag
    {
        public n_pricetag_bz()
            : base()
        {
            ContentType = "application/json";
            items = "CommodityInfo";
            // Copies __Url at construction, so an instance made before Init keeps the earlier
            // value until Init assigns url directly.
            url = __Url;
        }

        /// <summary>
        /// Rows are modified in place, so the caller's list sees the added keys. Each group is
        /// stored as a lazy Skip/Take sequence that is enumerated again when the body is
        /// serialized, so the source list must not change before posting.
        /// </summary>
        public override object GetResultObject(string as_item ,List<g.xdic> CommodityInfo)
        {
            g.xdic row = null;
            var list = new List<g.xdic>();
            var lo_dic = new List<g.xdic>();
            
            int i = 0;string ls_endtime;
            
            // For example, 1200 rows give wrappers of 500, 500 and 200; a null or empty list gives
            // an empty result.
            for(i = 0;(CommodityInfo != null && CommodityInfo.Count > 0) ;i+= 500)
            {
                var rows = CommodityInfo.Skip(i).Take(500);
                if(rows == null || rows.Count() == 0)
                {
                    break;
                }
                
                if (rows != null && rows.Count() > 0)
                {
                    foreach (var row1 in rows)
                    {
                        // Only the exact value "2.0", which Init takes from the config row's
                        // AppID, selects this flat goodsInfos layout.
                        if(version == "2.0")
                        {
                            row1["name"] = row1["name"] ?? "";
                            row1["originalPrice"] = (row1.GetString("price") ?? "");
                            row1["promotionPrice"] = (row1.GetString("spec_price") ?? "");
                            row1["sku"] = row1["code"] ?? "";
                            // Falls back to the item code when main_barcode is empty.
                            row1["barcode"] = row1.GetString("main_barcode") == string.Empty ? row1["code"] : row1["main_barcode"];
                            row1["qrcode"] = "";
                            row1["description"] = row1["spec"] ?? "";
                            row1["place"] = row1["producer"] ?? "";
                            row1["unit"] = row1["unit"] ?? "" ;
                            // Missing stock becomes 0 here but an empty string in the other
                            // layout.
                            row1["stock"] = row1["stock_amou"] ?? 0;
                        }
                        else
                        {
                            row1["storeCode"] = organ;
                            row1["goodsName"] = row1["name"] ?? "";
                            row1["goodsPrice"] = (row1.GetString("price") ?? "");
                            row1["memberPrice"] = (row1.GetString("memprice") ?? "");
                            row1["promotionPrice"] = (row1.GetString("spec_price") ?? "");
                            row1["goodsCode"] = row1["code"] ?? "";
                            row1["goodsBarcode"] = row1.GetString("main_barcode") == string.Empty ? row1["code"] : row1["main_barcode"];
                            row1["goodsSpecifications"] = row1["spec"] ?? "";
                            row1["goodsPlace"] = row1["producer"] ?? "";
                            row1["level"] = row1["grade"] ?? "";
                            
                            // Joins startdate's date with starttime and adds :00 when starttime is
                            // five characters, e.g. 08:30 gives 08:30:00. Any other length gives
                            // 00:00:00, and a missing startdate gives an empty string.
                            ls_endtime = (row1.ContainsKey("startdate") && row1["startdate"] != null)   
                                                ? row1.GetDateTime("startdate").ToString("yyyy-MM-dd ") +  (row1.GetString("starttime" ).Length == 5 ? row1.GetString("starttime" )+":00"  : "00:00:00")
                                                :"";
                            row1.Remove("startTime");
                            row1["startTime"] = ls_endtime;
                            
                            // Same pattern with :59 added, e.g. 21:00 gives 21:00:59, defaulting
                            // to 23:59:59, so the whole end minute is included.
                            ls_endtime = (row1.ContainsKey("enddate")    && row1["enddate"]   != null) 
                                                ? row1.GetDateTime("enddate").ToString("yyyy-MM-dd ")   +  (row1.GetString("endtime" ).Length   == 5 ? row1.GetString("endtime" )+":59"  : "23:59:59")
                                                :"";
                            row1.Remove("endTime");
                            row1["endTime"] = ls_endtime;
                            row1["stock"] = row1["stock_amou"] ?? "";
                            row1["brand"] = row1["mark"] ?? "";
                            row1["preservation"] = row1["keepday"] ?? "";
                            row1["specialPrice"] = (row1.GetString("spec_price") ?? "0");
                        }
                    }
                    // Each wrapper names the update action and carries the shared credentials;
                    // rows go under goodsInfos for 2.0 and under data otherwise.
                    g.xdic json = new g.xdic();
                    json["action"] = "updateGoodsInfoFormERPForJson";
                    json["operator"] = LoginID;
                    json["token"] = Token;
					
                    json[version == "2.0" ? "goodsInfos" : "data"] = rows;
                    lo_dic.Add(json);
                    
                }
            }
            return lo_dic;
        }
        
        /// <summary>
        /// Same mapping as the non-2.0 branch above, always under data, with the login id sent as
        /// loginId instead of operator.
        /// </summary>
        public object GetResultObject_OLD(string as_item ,List<g.xdic> CommodityInfo)
        {
            g.xdic row = null;
            var list = new List<g.xdic>();
            var lo_dic = new List<g.xdic>();
            
            int i = 0;string ls_endtime;
            
            for(i = 0;(CommodityInfo != null && CommodityInfo.Count > 0) ;i+= 500)
            {
                var rows = CommodityInfo.Skip(i).Take(500);
                if(rows == null || rows.Count() == 0)
                {
                    break;
                }
                
                if (rows != null && rows.Count() > 0)
                {
                    foreach (var row1 in rows)
                    {
                        row1["storeCode"] = organ;
                        row1["goodsName"] = row1["name"] ?? "";
                        row1["goodsPrice"] = (row1.GetString("price") ?? "");
                        row1["memberPrice"] = (row1.GetString("memprice") ?? "");
                        row1["promotionPrice"] = (row1.GetString("spec_price") ?? "");
                        row1["goodsCode"] = row1["code"] ?? "";
                        row1["goodsBarcode"] = row1.GetString("main_barcode") == string.Empty ? row1["code"] : row1["main_barcode"];
                        row1["goodsSpecifications"] = row1["spec"] ?? "";
                        row1["goodsPlace"] = row1["producer"] ?? "";
                        row1["level"] = row1["grade"] ?? "";
                        
                        ls_endtime = (row1.ContainsKey("startdate") && row1["startdate"] != null)   
                                            ? row1.GetDateTime("startdate").ToString("yyyy-MM-dd ") +  (row1.GetString("starttime" ).Length == 5 ? row1.GetString("starttime" )+":00"  : "00:00:00")
                                            :"";
                        row1.Remove("startTime");
                        row1["startTime"] = ls_endtime;
                        
                        ls_endtime = (row1.ContainsKey("enddate")    && row1["enddate"]   != null) 
                                            ? row1.GetDateTime("enddate").ToString("yyyy-MM-dd ")   +  (row1.GetString("endtime" ).Length   == 5 ? row1.GetString("endtime" )+":59"  : "23:59:59")
                                            :"";
                        row1.Remove("endTime");
                        row1["endTime"] = ls_endtime;
                        row1["stock"] = row1["stock_amou"] ?? "";
                        row1["brand"] = row1["mark"] ?? "";
                        row1["preservation"] = row1["keepday"] ?? "";
                        row1["specialPrice"] = (row1.GetString("spec_price") ?? "0");
                    }
                    g.xdic json = new g.xdic();
                    json["action"] = "updateGoodsInfoFormERPForJson";
                    json["loginId"] = LoginID;
                    json["token"] = Token;
					
                    json["data"] = rows;
                    lo_dic.Add(json);
                    
                }
            }
            return lo_dic;
        }
        
        /// <summary>
        /// Replies carrying isSuccess succeed when it equals y in any letter case; other replies
        /// succeed when code is "0". Either way ReturnCode becomes 0 or -1, and msg is copied to
        /// ErrorMessage.
        /// </summary>
        public override object GetReturnCode(string as_result)
        {
            string ls_sql = string.Empty;
            g.xdic lo_dic = null;
            lo_dic = g.xjson.to_object(as_result) as g.xdic;
            if(lo_dic.ContainsKey("isSuccess"))
            {
                lo_dic["ReturnCode"] =  ( lo_dic.GetString("isSuccess").ToLower() == "y" ? 0 : -1);
			    lo_dic["ErrorMessage"] =  lo_dic["msg"];
                
            }
            else
            {
                lo_dic["ReturnCode"] =  ( lo_dic.GetString("code") == "0" ? 0 : -1);
			    lo_dic["ErrorMessage"] =  lo_dic["msg"];
            }
			
            return lo_dic;
        }

        /// <summary>
        /// Init fills this from LogID and Token from SecretKey; being static, all instances share
        /// them.
        /// </summary>
        internal static string LoginID = string.Empty;
        internal static string Token = string.Empty;
        /// <summary>
        /// Stays "2.0" until Init sets it from the config row's AppID.
        /// </summary>
        internal static string version = "2.0";
        /// <summary>
        /// Init fills this from the row's Parm value.
        /// </summary>
        internal static string __Url = string.Empty;
    }
}
