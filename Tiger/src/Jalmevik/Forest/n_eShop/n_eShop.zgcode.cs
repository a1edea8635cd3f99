/*
 * Selects commodity-related rows changed since a given time, limited where relevant to this
 * organ's stall settings in pop_info, and uploads each table to the API host with a signed
 * request. ReplaceSQL builds the query for each item named in SendItems. StartProcess posts the
 * resulting rows under the table name and writes a timestamped trace file of the exchange to Temp.
 * It throws a warning unless the reply's ReturnCode is OK.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;

using g;

namespace Jalmevik.Forest.n_eShop
{
    class n_eShop_zgcode : n_eShop
    {
        public n_eShop_zgcode()
        {
            SendItems = "adjust_fath,commodity,comm_barcode,comm_sort,pop_info,commodity_acc,commodity_image";
            eShopHost = "dc.jalmevik.cc:3000";
        }

        /// <summary>
        /// Doubles backslashes and single quotes for use inside quoted SQL literals; null passes
        /// through unchanged.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null) return value;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        public override string ReplaceSQL(string as_item, string as_sql, string as_lastdate)
        {
            string ls_sql = string.Empty;
            // as_lastdate and organ are escaped before they are placed in any query. An item not
            // handled below yields an empty string.
            as_lastdate = SqlText(as_lastdate);
            string ls_organ = SqlText(organ);
            switch (as_item)
            {
                // A commodity qualifies when its own row or its stall-setting row for this organ
                // changed on or after as_lastdate.
                case "commodity":
                    ls_sql = string.Format(@"select commodity.* from commodity inner join pop_info on pop_info.bill_type='卖场档口设置' and pop_info.organ='{1}' and pop_info.code=commodity.code
						where (commodity.moditime>='{0}' or pop_info.moditime>='{0}')", as_lastdate, ls_organ);
                    break;
                // Only barcodes of commodities that have a stall setting for this organ are
                // selected.
                case "comm_barcode":
                    ls_sql = string.Format("select * from comm_barcode where moditime>='{0}' and exists(select 1 from pop_info where pop_info.bill_type='卖场档口设置' and pop_info.organ='{1}' and pop_info.code=comm_barcode.code)"
                    , as_lastdate, ls_organ);
                    break;
                case "comm_sort":
                    ls_sql = string.Format("select * from comm_sort where moditime>='{0}';"
                    , as_lastdate, ls_organ);
                    break;
                case "pop_info":
                    ls_sql = string.Format("select * from pop_info where moditime>='{0}' and bill_type='卖场档口设置' and organ='{1}';"
                    , as_lastdate, ls_organ);
                    break;
                case "commodity_acc":
                    ls_sql = string.Format("select * from commodity_acc where moditime>='{0}';"
                    , as_lastdate, ls_organ);
                    break;
                case "commodity_image":
                    ls_sql = string.Format("select * from commodity_image where moditime>='{0}';"
                    , as_lastdate, ls_organ);
                    break;
                case "adjust_fath":
                    ls_sql = string.Format("select * from adjust_fath where moditime>='{0}' and bill_type='卖场档口设置';"
                    , as_lastdate, ls_organ);
                    break;
            }
            return ls_sql;
        }

		public override object StartProcess(string as_item, object obj)
		{
            string url = Jalmevik.ServerInfo.ApiHost + "/lion/?Action=UpdateGoodsInfo";
			string parm = string.Empty;
			string log = string.Empty;
            string log_file = String.Empty;

            // data
            g.xdic dic = new g.xdic();
            dic["App"] = Jalmevik.NoName.ModuleFileName;
            dic["ApplicationKey"] = "<application-key>";
            dic["corpid"] = corpid;
            dic["organ"] = organ;
            dic["table"] = as_item;
            dic["data"] = obj;

            // The sign is generated before serialization, so anything GenerateSign adds to dic is
            // part of the posted body.
            ForestJson.GenerateSign(dic, sys_token.GetString("secretKey"));

            parm = xjson.to_string(dic);
			try
			{
                // The name holds the item and the time to the millisecond, e.g.
                // Temp\zgcode_commodity_ followed by yyyyMMddHHmmssfff and .txt.
                log_file = Jalmevik.NoName.ApplicationPath + "\\Temp\\zgcode_" + as_item + "_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                parm = xjson.to_string(dic);
                log = n_httpobject.GetWebMethodResult(url, "POST"
						, (string)null, parm);
			}
			catch (Exception ex)
			{
				// A request error is not rethrown; its message takes the place of the reply text.
				Console.WriteLine(ex.StackTrace);
				log = ex.Message + "\r\n\r\n";
			}
			finally
			{
				// Runs on success and failure alike, recording the URL, the request and the reply
				// or error for each call.
				System.IO.File.WriteAllText(log_file, url + "\r\n\r\n" + xjson.to_string(dic) + "\r\n\r\nsign:\r\n\r\n" + log + "\r\n\r\n");
			}
            // return
            g.xdic dicret = xjson.to_object(log) as g.xdic;
            // A reply that is not a dictionary, or whose ReturnCode is not OK, raises a
            // WarningException with its errmsg.
            if (dicret?.GetString("ReturnCode") != "OK")
                throw new Jalmevik.WarningException(dicret?.GetString("errmsg"));
			
			return null;
		}
    }
}
