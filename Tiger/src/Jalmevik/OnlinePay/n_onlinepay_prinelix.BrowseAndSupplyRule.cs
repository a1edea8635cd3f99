/*
 * Answers three read-only lookups: paged card transaction history, paged sales lines for one card,
 * and the gift supply rules active today for an organ. When no connection is passed in, each
 * method opens its own and disposes it afterwards; a caller's connection is used as given and left
 * for the caller to close. Filters arrive in an xdic parameter dictionary, and the two browse
 * methods store the rows under "Result" in that same dictionary and return it, while GetSupplyRule
 * returns a JSON string. The static AppSecrect is copied into the connection's Certificate before
 * queries run.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Net.Mail;
using System.Data;
using System.Text;
using System.Resources;
using System.Runtime;
using System.Security.Principal;
using System.Linq;
using System.Xml.Serialization;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security;
using System.ServiceProcess;

using g;
using Server;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
	public partial class n_onlinepay_prinelix:n_onlinepay_mispay
	{
		private static string IsOnliePayRunning = string.Empty;
		public static List<xdic> wx_config = null;
		/// <summary>
		/// Static, so this list is shared by every instance of the class in the process.
		/// </summary>
		internal static List<xdic> __vip_orders = new List<xdic>();
		internal static List<xdic> __account_integral = new List<xdic>();
		/// <summary>
		/// Starts empty; whatever value it holds when a query runs is what the connection receives
		/// as its Certificate.
		/// </summary>
		internal static string AppSecrect = string.Empty;
		public override object BrowserData(IForestConnection __sqlca, object as_parm)
		{
			string ls_sql = string.Empty;
			xdic ldc_parm = as_parm as xdic;
			IForestConnection li_sqlca = null;
			string ls_where = string.Empty;
			if (__sqlca == null)
			{
				// Cloning the shared server connection gives this call its own connection, pointed
				// at the database "db" plus corpid.
				li_sqlca = UnimassService<ForestServer<Token>>.sqlcnn.Clone() as IForestConnection;
				if(this != null)
					li_sqlca.Database = "db" + corpid;
				
				// The certificate is set before Open so that the open uses it.
				li_sqlca.Certificate = AppSecrect;
				li_sqlca.Open();
			}
			else
			{
				li_sqlca = __sqlca;
				// A caller's connection is not opened here, but it is still given the certificate.
				li_sqlca.Certificate = AppSecrect;
			}
			try
			{
			
			if (ldc_parm == null)
				throw new ServerWarningException("参数错误！");
			
			//必须携带卡号或者赠送部门
			if (ldc_parm.GetString("card_face") == string.Empty && ldc_parm.GetString("depart") == string.Empty)
				throw new ServerWarningException("参数错误！");
			
			//时间区间
			if (ldc_parm.ContainsKey("startdate") && base_function.IsDateTime(ldc_parm.GetString("startdate")))
				ls_where += $" and vip_card_jns.busdate>='{ldc_parm.GetString("startdate")}' ";
			
			// Comparing with less-than against the next day makes the end date inclusive: every
			// time on that day up to midnight matches.
			if (ldc_parm.ContainsKey("enddate") && base_function.IsDateTime(ldc_parm.GetString("enddate")))
				ls_where += $" and vip_card_jns.busdate<date_add('{ldc_parm.GetString("enddate")}', interval 1 day) ";
			
			int pageno = -1;
			int lastid = ldc_parm.GetInt32("lastid");
			int pagesize = ldc_parm.GetInt32("pagesize");

			if (pagesize <= 0)
				pagesize = 20;
			// A "page" key switches to offset paging: page 3 with pagesize 20 gives pageno 2 and
			// offset 40. Page 0, a missing key or a negative value all give the first page.
			if (ldc_parm.ContainsKey("page"))
			{
				pageno = ldc_parm.GetInt32("page");
				if (pageno > 0)
					pageno--;
				
				lastid = -1;
			}

			if (pageno < 0)
				pageno = 0;
			// With a card face present, any card_id is dropped so the card face alone identifies
			// the card.
			if (ldc_parm.GetString("card_face") != string.Empty)
				ldc_parm.Remove("card_id");
			
			string ls_condition = "card_id,card_face,posid,organ,depart,nature";
			foreach (string ls_column in ls_condition.Split(','))
			{
				// "nature" is listed but skipped, so it never adds a filter.
				if (ls_column == string.Empty || ls_column == "nature")
					continue;
				// Values holding a single quote or backslash are refused, because each value is
				// placed inside a quoted LIKE pattern, where % and _ still act as wildcards.
				if (ldc_parm.GetString(ls_column).IndexOf("'") >= 0 || ldc_parm.GetString(ls_column).IndexOf("\\") >= 0)
					throw new ServerWarningException("参数错误！");
				
				if (ldc_parm.GetString(ls_column) != string.Empty)
					ls_where += $" and vip_card_jns.{ls_column} like '{ldc_parm.GetString(ls_column)}' ";
			}
			
			ls_sql = string.Format(@"select
	busdate,
	book_id,
	card_id,
	card_face,
	billid,
	resume,
	nature,
	acceptid,
	sum_sell,
	money,
	state,
	organ,
	depart,
	posid,
	receid,
	receipt,
	orderid,
	statu,
	kd
from {0}.vip_card_jns vip_card_jns where card_id<>'' {1} order by busdate desc limit {2},{3}", li_sqlca.Database, ls_where,
				pageno*pagesize, pagesize);

			// Each row comes back as an xdic keyed by column name.
			List<xdic> ldc_data = li_sqlca.GetSQLJSon(ls_sql);
			
			ldc_parm["Result"] = ldc_data;
			
			return ldc_parm;
			}
			finally
			{
				// Only a connection opened by this method is disposed.
				if (__sqlca == null && li_sqlca != null)
					li_sqlca.Dispose();
			}
		}
		public override object BrowserVipReceiptList(IForestConnection __sqlca, object as_parm)
		{
			string ls_sql = string.Empty;
			string cardid = string.Empty;
			xdic ldc_parm = as_parm as xdic;
			IForestConnection li_sqlca = null;
			string ls_where = string.Empty;
			if (__sqlca == null)
			{
				li_sqlca = UnimassService<ForestServer<Token>>.sqlcnn.Clone() as IForestConnection;
				li_sqlca.Certificate = AppSecrect;
				if (this != null)
					li_sqlca.Database = "db" + UnimassService<ForestServer<Token>>.sys_config["corpid"];
				li_sqlca.Open();
			}
			else
			{
				li_sqlca = __sqlca;
			}
			try
			{
			
			if (ldc_parm == null)
				throw new ServerWarningException("参数错误！");
			
			if (ldc_parm.GetString("card_face") == string.Empty && ldc_parm.GetString("depart") == string.Empty)
				throw new ServerWarningException("参数错误！");
			
			// Double quotes are refused here as well, since card_face goes straight into the
			// lookup below.
			if (ldc_parm.GetString("card_face").IndexOf("'") >=0  || ldc_parm.GetString("card_face").IndexOf("\"")>=0 || ldc_parm.GetString("card_face").IndexOf("\\") >= 0)
				throw new ServerWarningException("参数错误！");
			
			ls_sql = $"select card_id from vip_cards where card_face='{ldc_parm.GetString("card_face")}'";
			cardid = li_sqlca.GetString(ls_sql);
			// An unknown card face stops the call before any sales query runs.
			if (cardid == string.Empty)
				throw new ServerWarningException("无效的卡号!");
			
			// The where clause starts with the card filter, so later filters can each begin with "
			// and".
			ls_where = $" sell_waste_day.cardid='{cardid}' ";
			//时间区间
			if (ldc_parm.ContainsKey("startdate") && base_function.IsDateTime(ldc_parm.GetString("startdate")))
				ls_where += $" and sell_waste_day.selldate>='{ldc_parm.GetString("startdate")}' ";
			
			if (ldc_parm.ContainsKey("enddate") && base_function.IsDateTime(ldc_parm.GetString("enddate")))
				ls_where += $" and sell_waste_day.selldate<date_add('{ldc_parm.GetString("enddate")}', interval 1 day) ";

			int pageno = -1;
			int lastid = ldc_parm.GetInt32("lastid");
			int pagesize = ldc_parm.GetInt32("pagesize");

			if (pagesize <= 0)
				pagesize = 20;
			if (ldc_parm.ContainsKey("page"))
			{
				pageno = ldc_parm.GetInt32("page");
				if (pageno > 0)
					pageno--;
				
				lastid = -1;
			}

			if (pageno < 0)
				pageno = 0;
			if (ldc_parm.GetString("card_face") != string.Empty)
				ldc_parm.Remove("card_id");
			
			string ls_condition = "posid,depart";
			foreach (string ls_column in ls_condition.Split(','))
			{
				if (ls_column == string.Empty)
					continue;
				if (ldc_parm.GetString(ls_column).IndexOf("'") >= 0 || ldc_parm.GetString(ls_column).IndexOf("\\") >= 0)
					throw new ServerWarningException("参数错误！");
				
				if (ldc_parm.GetString(ls_column) != string.Empty)
					ls_where += $" and sell_waste_day.{ls_column} like '{ldc_parm.GetString(ls_column)}' ";
			}
			
			// Each table is read from row 0 up to the end of the requested page: page 2 with size
			// 20 reads up to 40 rows from each.
			ls_sql = string.Format(@"select
	sell_waste_day.CORPID,
	sell_waste_day.SELLDATE,
	sell_waste_day.POSID,
	sell_waste_day.RECEIPT,
	sell_waste_day.RECEID,
	sell_waste_day.CLASS,
	sell_waste_day.CODE,
	sell_waste_day.AMOUNT,
	sell_waste_day.SUM_SELL,
	sell_waste_day.DEPART,
	sell_waste_day.DISCOUNT,
	sell_waste_day.PRICE,
	sell_waste_day.AGIO,
	sell_waste_day.TYPE,
	sell_waste_day.REGION,
	sell_waste_day.SELLER,
	sell_waste_day.CARDID,
	sell_waste_day.CARD_FACE,
	sell_waste_day.PAYMENT,
	sell_waste_day.STATE,
	sell_waste_day.BARCODE,
	sell_waste_day.UNCODE,
	sell_waste_day.ZG_AGIO,
	sell_waste_day.SELLTYPE,
	sell_waste_day.CLIENT,
	sell_waste_day.BILLID,
	sell_waste_day.KD,
	commodity.name,
	commodity.spec,
	commodity.unit,
	commodity.sort
from {0}.sell_waste_all sell_waste_day left join {0}.commodity commodity on commodity.code=sell_waste_day.code
where {1} and type not in ('作废','删除') order by sell_waste_day.selldate desc limit {2},{3}", li_sqlca.Database, ls_where, 0, (pageno + 1) * pagesize);
			
			List<xdic> ldc_data = li_sqlca.GetSQLJSon(ls_sql);

			// Only the table name in the FROM clause changes; the alias stays sell_waste_day, so
			// the same select list and filters apply to the day table.
			ls_sql = ls_sql.Replace("sell_waste_all", "sell_waste_day");
			List<xdic> ldc_data2 = li_sqlca.GetSQLJSon(ls_sql);
			// In the page-2 example up to 80 merged rows are sorted; Skip(20).Take(20) then keeps
			// rows 21 to 40.
			if (ldc_data2 != null && ldc_data2.Count > 0)
				ldc_data.AddRange(ldc_data2);
			// Both tables are read up to the end of the page, then merged by sale time and cut to the page.
			ldc_parm["Result"] = ldc_data.OrderByDescending(row => row.GetDateTime("SELLDATE")).Skip(pageno * pagesize).Take(pagesize).ToList();
			
			return ldc_parm;
			}
			finally
			{
				if (__sqlca == null && li_sqlca != null)
					li_sqlca.Dispose();
			}
		}
		public override object GetSupplyRule(object obj1)
		{
			IForestConnection li_sqlca = null;
			string ls_organ = (obj1 as xdic)?.GetString("organ");
			string ls_sql = string.Empty;
			string branchno = string.Empty;

			// An empty organ is refused.
			if (ls_organ == string.Empty)
				throw new ServerWarningException("门店无效!");
			
			// The module name is compared case-insensitively; "puma" opens a TeroConnection from
			// the "CardServerInfo" section of iniFile, and every other module opens an SQL
			// connection with its default settings.
			if (NoName.ModuleFileName.ToLower()=="puma")
			{
				li_sqlca = hc ?? new TeroConnection();
				li_sqlca = new TeroConnection();
				li_sqlca.Database = "db" + corpid;
				li_sqlca.Certificate = AppSecrect;
				li_sqlca.Open(iniFile, "CardServerInfo");				
			}
			else
			{
				li_sqlca = hc ?? new SQLDbConnection();
				li_sqlca.Certificate = AppSecrect;
				li_sqlca.Open();
			}
			
			// The connection is disposed when this block exits, whichever branch supplied it.
			using(li_sqlca)
			{	
				// The corp id stored in the system config picks the database db{branchno} that
				// holds supply_info.
				ls_sql = "select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
				branchno = li_sqlca.GetString(ls_sql);
				// A null organ becomes empty; backslashes and single quotes are doubled so the
				// value stays inside its SQL literal.
				string ls_organ_sql = (ls_organ ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
				// Rules of type 赠送 valid today, with both start and end dates inclusive, are
				// returned for the organ. Rules with an empty organ are added only when the organ
				// has no row valid today, of any type.
				ls_sql = $@"select * from db{branchno}.supply_info supply_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') and organ='{ls_organ_sql}' and type='赠送'
					union all
					select * from db{branchno}.supply_info supply_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') and organ='' and type='赠送'
						and not exists(select 1 from db{branchno}.supply_info s1 where s1.enddate>=date_format(now(),'%Y-%m-%d') and s1.startdate<=date_format(now(),'%Y-%m-%d') and s1.organ='{ls_organ_sql}')";

				List<xdic> dws = li_sqlca.GetSQLJSon(ls_sql);

				// The rows are serialized to a JSON string instead of being placed in a
				// dictionary.
				return xjson.to_string(dws);
			}
		}
	
	}
}
