/*
 * Connects the Forest data layer to a shop platform. It forwards data items and transaction logs
 * to the server host and renames card and coupon fields in requests and responses. It also pushes
 * receipts with a signed POST and checks a web order before picking. CreateRequestParm and
 * CreateResponse copy values between the names card_face, integral_all and card_money and the
 * names cardnum, point and balance. PushReceiptInfo writes a per-receipt file when a push fails
 * and deletes it once a later push of that receipt succeeds.
 */
using Jalmevik;
using Jalmevik.Forest;
using g;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace Jalmevik.Forest.n_eShop
{
	class n_eShop_prinelix : n_eShop
    {
        public static g.xdic __config;

        public n_eShop_prinelix()
        {
            SendItems = "shop_comm,zglogin,commodity,comm_barcode,commodity_chi,sell_data,comm_sort,provider,provider_price,sys_organ,sys_depart,pop_info,sh_tld,billdata_fath,billdata_chi,balance_fath,balance_chi";
            eShopHost = "dc.jalmevik.cc:3000";
        }

        /// <summary>
        /// Doubles backslashes and single quotes so a value can sit inside a quoted SQL literal,
        /// e.g. O'Hara becomes O''Hara; null is returned unchanged.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null) return value;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

		public override object StartProcess(string as_item, object obj)
		{
            // Sends the item name and its data, plus App, ApplicationKey and corpid, as one JSON
            // body. The reply is stored in log but not inspected, and null is returned.
            string url = "http://" + ServerHost + "/Server/Token/ReceiveShopData";
			string parm = string.Empty;
			string log = string.Empty;

            // data
            g.xdic dic = new g.xdic();
            dic["App"] = Jalmevik.NoName.ModuleFileName;
            dic["ApplicationKey"] = "<application-key>";
            dic["corpid"] = corpid;
            dic["item"] = as_item;
            dic["data"] = obj;
            parm = xjson.to_string(dic);
            log = n_httpobject.GetWebMethodResult(url, "POST"
                    , (string)null, parm);
			return null;
		}

        public override g.xdic CreateRequestParm(g.xdic dicrequest, string as_func = "")
        {
            // The caller's dictionary is changed in place and returned, not copied.
            xdic dic = dicrequest;
            // cardnum takes precedence. cardface is copied into card_id and card_face only when
            // cardnum is absent and card_face is not already set.
            if (dic.ContainsKey("cardnum"))
            {
                dic["card_id"] = dic["cardnum"];
                dic["card_face"] = dic["cardnum"];
            }
            else if (dic.ContainsKey("cardface") && !dic.ContainsKey("card_face"))
            {
                dic["card_id"] = dic["cardface"];
                dic["card_face"] = dic["cardface"];
            }
            // card_num is set only when absent, and couponcode is preferred over cardnum; e.g.
            // {cardnum:'A1', couponcode:'C9'} gets card_num 'C9'.
            if (!dic.ContainsKey("card_num") && dic.ContainsKey("couponcode"))
            {
                dic["card_num"] = dic["couponcode"];
            }
            else if (!dic.ContainsKey("card_num") && dic.ContainsKey("cardnum"))
            {
                dic["card_num"] = dic["cardnum"];
            }
            // nature defaults to "00" unless the caller is GetPlatformAPIJson or nature already
            // has a value.
            if (as_func != "GetPlatformAPIJson"
                && dic.GetString("nature") == String.Empty)
                dic["nature"] = "00";
            return dic;
        }

        public override Object CreateResponse(Object obj1, string as_type, string as_ticks = "")
        {
            g.xdic result = null;
            // A dictionary is used as is and a string is parsed as JSON; the two list types
            // handled below build a new result instead.
            if (obj1 is g.xdic)
            {
                result = obj1 as g.xdic;
            } 
            else if (obj1 is string)
            {
                result = xjson.to_object(obj1 as string) as g.xdic;
            }
            // 积分变化记录
            if (as_type == "card_point_journal")
            {
                result = new g.xdic();
                List<g.xdic> journals = obj1 as List<g.xdic>;
                result["journals"] = journals;
                // lastid is the nd field of the last journal, or -1 for a null or empty list; e.g.
                // three journals whose last has nd 57 give lastid 57.
                if (journals == null || journals.Count == 0)
                {
                    result["lastid"] = -1;
                }
                else
                {
                    result["lastid"] = journals[journals.Count - 1]["nd"];
                }
            }
            // 定位数据
            else if (as_type == "card_list")
            {
                result = new g.xdic();
                List<g.xdic> list = obj1 as List<g.xdic>;
                // Each row also gets card_num and point copied from card_face and integral_all.
                // The list of those rows is what card_list finally holds, replacing the projection
                // assigned here.
                result["card_list"] = list.Select(x => new g.xdic("cardnum",x["card_face"], "point", x["integral_all"]));
                foreach ( g.xdic row in list)
                {
                    row["card_num"] = row["card_face"];
                    row["point"] = row["integral_all"];
                }
                result["ReturnCode"] = "OK";
                result["card_list"] = list;
            }
            else
            {
                // Copies values to alias keys and keeps the original keys, so both names are
                // present.
                if (result.ContainsKey("integral_all")) result["point"] = result["integral_all"];
                if (result.ContainsKey("card_money")) result["balance"] = result["card_money"];
                if (result.ContainsKey("card_face")) result["cardnum"] = result["card_face"];
            }
            return result;
        }

        public override Object PushIntegralInfo(Object obj1)
        {
            // Accepts an object array, a List<object> or a List<xdic>, converts it to object[],
            // and returns null.
            object[] obj2 = obj1 as object[];
            if (obj1 is object[])
            {
                obj2 = obj1 as object[];
            }
            else if (obj1 is List<object>)
            {
                obj2 = (obj1 as List<object>).ToArray();
            }
            else if (obj1 is List<xdic>)
            {
                object[] list = (obj1 as List<xdic>).ToArray();
                obj2 = list;
            }
            foreach (object row in obj2)
            {
            }
            return null;
        }

        public override Object PushAccountCardInfo(Object obj1)
        {
            // Takes the same three input shapes as PushIntegralInfo and returns null.
            object[] obj2 = obj1 as object[];
            if (obj1 is object[])
            {
                obj2 = obj1 as object[];
            }
            else if (obj1 is List<object>)
            {
                obj2 = (obj1 as List<object>).ToArray();
            }
            else if (obj1 is List<xdic>)
            {
                object[] list = (obj1 as List<xdic>).ToArray();
                obj2 = list;
            }
            foreach (object row in obj2)
            {
            }
            return null;
        }

        public override Object PushReceiptInfo(Object obj1)
        {
            object[] obj2 = null;
            string log = String.Empty;
            string log_file = String.Empty;
            string url = String.Empty;
            string parm = String.Empty;
            string sign = String.Empty;
            List<object> lo = new List<object>();
            string receip_file = String.Empty;
            xdic http_header = null;
            // An empty eShopHost makes the whole push return null without sending anything.
            if (eShopHost == String.Empty) return null;
            if (obj1 is object[])
            {
                obj2 = obj1 as object[];
            }
            else if (obj1 is List<xdic>)
            {
                object[] list = (obj1 as List<xdic>).ToArray();
                obj2 = list;
            }
            // Each element must be an xdic. Failures are handled one receipt at a time, so other
            // receipts still go out, except a FatalException, which is rethrown and ends the loop.
            foreach (xdic rq in obj2)
            {
                try
                {
                    // Receipts without a mobile number are skipped and add nothing to the returned
                    // list.
                    if (rq.GetString("mobile") == String.Empty) continue;
                    // ErrTime counts earlier failures recorded on this same dictionary. After 11
                    // recorded failures the next attempt throws a FatalException, which the
                    // handler below rethrows.
                    if (rq.GetInt32("ErrTime") > 10)
                        throw new FatalException("致命错误!....");
                    // Example: posid 03 and receipt 1205 give a billid of the busdate as yyyyMMdd,
                    // then _03_1205.
                    rq["billid"] = rq.GetDateTime("busdate").ToString("yyyyMMdd")
                        + "_" + rq.GetString("posid")
                        + "_" + rq.GetString("receipt");
                    rq["cardnum"] = rq["card_face"];
                    // Failure files are grouped in one folder per business day, named by billid.
                    receip_file = NoName.ApplicationPath + "\\ReceiptFiles\\" + rq.GetDateTime("busdate").ToString("yyyy-MM-dd");
                    if (!System.IO.Directory.Exists(receip_file))
                        System.IO.Directory.CreateDirectory(receip_file);
                    
                    log_file = receip_file + "\\" + rq.GetString("billid") + ".txt";
                    url = eShopHost.StartsWith("http") ? eShopHost : "http://" + eShopHost;
                    url += "/wxvip/?Action=PushReceiptInfo";

                    // sign
                    rq.Remove("sign");
                    // sign and SecretKey are removed so that neither is part of the JSON that is
                    // hashed and posted.
                    rq.Remove("SecretKey");
                    parm = xjson.to_string(rq);

                    sign = "<receipt-secret>";
                    // The signature is the MD5 of the exact posted JSON followed by a fixed
                    // secret. X-ZG-Auth carries wxid, a space and this hash.
                    sign = xapi.md5(parm + sign);
                    http_header = new xdic();
                    http_header["X-ZG-Auth"] = wxid + " " + sign;
                    if (String.IsNullOrEmpty(wxid)) throw new System.Exception("wxid is null");
                    log = n_httpobject.GetWebMethodResult(url, "POST"
                            , (string)null, parm, http_header);
                    Console.WriteLine(url);
                    Console.WriteLine(log);
                    xdic dic = xjson.to_object(log) as xdic;
                    // Each parsed reply is added to lo before its ReturnCode is checked, so
                    // replies that are not OK are returned as well.
                    lo.Add(dic);
                    if (dic.GetString("ReturnCode") != "OK")
                        throw new Exception(dic.GetString("ErrorMessage"));
                    // A failure file left by an earlier attempt is deleted once the server answers
                    // OK.
                    if (File.Exists(log_file)) File.Delete(log_file);
                }
                catch (FatalException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    // The failure is recorded on the receipt dictionary itself, so a caller that
                    // passes the same object again carries ErrTime forward.
                    rq["ErrTime"] = rq.GetInt32("ErrTime") + 1;
                    rq["ExceptionTime"] = DateTime.Now;
                    rq["ErrorMessage"] = ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + log;
                    try
                    {
                        log = xjson.to_string(rq) + "\r\n\r\nh:\r\n" + xjson.to_string(http_header);
                        // Writes the receipt, its error details and the headers to the per-receipt
                        // file. Any error while writing is swallowed so the loop goes on.
                        File.WriteAllText(log_file, log, Encoding.Default);
                    }
                    catch { }
                }
            }
            // return
            return lo;
        }

        public override object GetWebOrderInfo(IForestConnection sc, g.xdic rq)
        {
            string sql = string.Empty;
            string ls_receip = string.Empty;
            string ls_posid = string.Empty;
            string param = string.Empty;
            // 订单不存在
            ls_posid = SqlText(rq.GetString("posid"));
            // posid and receipt are escaped for use in the SQL strings below; organ is only
            // compared in memory.
            ls_receip = SqlText(rq.GetString("receipt"));
            string ls_organ = rq.GetString("organ");
            // An existing vip_orders row with this receipt and the listed resume marks the order
            // as already picked, and it is rejected.
            sql = string.Format("select receipt from vip_orders where receipt='{1}' and resume='网上商城'"
                , ls_posid
                , ls_receip);
            string lo_data = sc.GetString(sql);
            if (lo_data != String.Empty)
                throw new ServerWarningException("订单已检货,不能重复检货!");
            // try sale
            sql = string.Format("select * from sell_waste_day where (posid='{0}' or receid='{0}') and (receipt='{1}' or billid='{1}') and type in ('单品销售','退货','更正')"
                , ls_posid
                , ls_receip);
            // posid is matched against posid or receid, and receipt against receipt or billid. If
            // sell_waste_day has no match, the same SQL is run against sell_waste_all.
            List<g.xdic> list = sc.GetSQLJSon(sql);
            if (list == null || !(list.Count > 0))
            {
                sql = sql.Replace("sell_waste_day", "sell_waste_all");
                list = sc.GetSQLJSon(sql);
            }
            if (list == null || !(list.Count > 0))
                throw new ServerWarningException("未找到对应的订单信息!");
            // 确定信息
            lo_data = "'" + string.Join("','", list.Select(row => SqlText(row.GetString("depart")))) + "'";
            // Builds a quoted IN list from the departs of the matched rows, e.g. 'D1','D2'.
            sql = "select organ from sys_depart where code in (" + lo_data + ")";
            List<g.xdic> organs = sc.GetSQLJSon(sql);
            // If any depart belongs to an organ other than the request's, the order is rejected.
            // Otherwise the matched sale rows are returned.
            List<g.xdic> other_organs = organs.FindAll(row => row.GetString("organ") != ls_organ);
           
            if (other_organs != null && other_organs.Count > 0)
                throw new ServerWarningException("该订单不属于当前门店!");
            return list;
        }

        public override object SaveTransLog(object obj)
        {
            // Posts obj to SaveTransLog in the same envelope as StartProcess, without an item. The
            // reply is not inspected and null is returned.
            string url = "http://" + ServerHost + "/Server/Token/SaveTransLog";
            string parm = string.Empty;
            string log = string.Empty;

            // data
            g.xdic dic = new g.xdic();
            dic["App"] = Jalmevik.NoName.ModuleFileName;
            dic["ApplicationKey"] = "<application-key>";
            dic["corpid"] = corpid;
            dic["data"] = obj;
            parm = xjson.to_string(dic);
            log = n_httpobject.GetWebMethodResult(url, "POST"
                    , (string)null, parm);
            return null;
        }
    }
}
