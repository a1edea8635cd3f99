/*
 * Builds SQL text from the key/value pairs of an xdic request and runs it through an
 * IForestConnection, which returns rows as lists of xdic, for stock applications, send
 * applications, bill lines and provider bills. Recognised filter keys become "and" fragments that
 * are appended to fixed query templates. Values go into quoted literals after EscapeSql, and comma
 * lists after QuoteSqlList. Where a method branches, the "window" entry picks the table or query.
 * The two application queries return at most 1000 rows.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using g;

namespace Jalmevik.Forest.Tools.ShopExchange
{
	/// <summary>
	/// 客户定制的总部门店交换数据任务
	/// </summary>
	public partial class ShopExchange_prinelix:ShopExchange
	{
		/// <summary>
		/// Doubles each backslash and each single quote, so a value can sit inside a single-quoted
		/// literal on databases that treat backslash as an escape character. For example, a'b
		/// becomes a''b. Null gives an empty string instead of throwing.
		/// </summary>
		private static string EscapeSql(string value)
		{
			if(value==null)
				return string.Empty;
			return value.Replace("\\","\\\\").Replace("'","''");
		}

		/// <summary>
		/// Turns a comma-separated value into quoted literals for an "in (...)" clause. Each item
		/// is trimmed, loses one pair of surrounding quotes if it has them, and is then escaped and
		/// quoted again. For example, " a,'b' " gives 'a','b'. Null or empty input gives the single
		/// literal ''.
		/// </summary>
		private static string QuoteSqlList(string value)
		{
			string[] items=(value??string.Empty).Split(',');
			for(int i=0;i<items.Length;i++)
			{
				string item=items[i].Trim();
				// The length check keeps a lone quote character from being treated as a quoted
				// pair. That item is escaped instead and becomes ''''.
				if(item.Length>=2 && item.StartsWith("'") && item.EndsWith("'"))
					item=item.Substring(1,item.Length-2);
				items[i]="'"+EscapeSql(item)+"'";
			}
			return string.Join(",",items);
		}

		/// <summary>
		/// Lists approved ordering and store-request bill lines from the last seven days, summed
		/// per organ, import, commodity and bill type.
		/// </summary>
		public System.Collections.Generic.List<xdic> GetStockapplyInfo(IForestConnection hc,xdic rs)
		{
			string sql=string.Empty;
			string table=string.Empty;
			string username=string.Empty;
			string where=string.Empty;
			string extWhere=string.Empty;
			string window=string.Empty;
			string extWhere_1=string.Empty;
			StringBuilder default_sql=new StringBuilder();
			string pos=string.Empty;
			window=rs.GetString("window").ToLower();
			// The sort puts filled card_face, card_id and id keys first, then long receipt/code
			// values, dates and named keys, then the rest by key. Each case below adds its own
			// independent condition, so the order only changes the order of fragments within the
			// where text.
			foreach(System.Collections.Generic.KeyValuePair<string,object> kvp2 in from s in rs orderby(s.Key.ToLower()=="card_face" && s.Value!=null && s.Value.ToString()!=string.Empty)?0:1 , (s.Key.ToLower()=="card_id" && s.Value!=null && s.Value.ToString()!=string.Empty)?0:1 , (s.Key.ToLower()=="receipt" && s.Value!=null && s.Value.ToString().Length>=8)?0:1 , (s.Key.ToLower()=="code" && s.Value!=null && s.Value.ToString().Length>=8)?0:1 , (s.Key.ToLower()=="id" && s.Value!=null && s.Value.ToString()!=string.Empty)?0:1, (s.Value is DateTime)?0:1,(s.Key.ToLower()=="startdate")?0:1,(s.Key.ToLower()=="enddate")?0:1,(s.Key.ToLower()=="code")?0:1,(s.Key.ToLower()=="card_face")?0:1,(s.Key.ToLower()=="provider")?0:1,(s.Key.EndsWith("1"))?0:1,s.Key select s) {
				// Null or empty values are skipped, so a blank filter adds no condition.
				if(kvp2.Value==null)
					continue;
				if(kvp2.Value.ToString()==string.Empty)
					continue;
				switch(kvp2.Key.ToLower())
				{
					case "id":
						// The escaped id is split on commas and each piece is quoted, so "A1,B2"
						// becomes 'A1','B2'. Pieces are not trimmed, so "A1, B2" keeps the space
						// in ' B2'.
						username="'"+string.Join("','",EscapeSql(kvp2.Value.ToString()).Split(','))+"'";
						where+=string.Format(" and billdata_chi.id in ("+username+") ");
						break;
					// These formats start at placeholder {1}, so the table argument is never
					// inserted. Columns are qualified with commodity or billdata_fath directly.
					case "code":
						where+=string.Format(" and commodity.{1}='{2}' ",table,kvp2.Key,EscapeSql(kvp2.Value.ToString()));
						break;
					case "name":
						where+=string.Format(" and commodity.{1} like '%{2}%' ",table,kvp2.Key,EscapeSql(kvp2.Value.ToString()));
						break;
					case "organ":
						where+=string.Format(" and billdata_fath.{1} in ({2}) ",table,kvp2.Key,QuoteSqlList(kvp2.Value.ToString()));
						break;
					// Sort and provider use a prefix match: "01" matches every value that starts
					// with 01.
					case "sort":
					case "provider":
						where+=string.Format(" and commodity.{1} like '{2}%' ",table,kvp2.Key,EscapeSql(kvp2.Value.ToString()));
						break;
					// Date bounds go into extWhere_1. That text is placed in both join conditions
					// rather than the where clause, which limits busdate inclusively between the
					// two values.
					case "startdate":
						extWhere_1+=string.Format(" and billdata_fath.busdate>='{2}'",table,kvp2.Key,EscapeSql(kvp2.Value.ToString()));
						break;
					case "enddate":
						extWhere_1+=string.Format(" and billdata_fath.busdate<='{2}'",table,kvp2.Key,EscapeSql(kvp2.Value.ToString()));
						break;
				}
			}

			// The first branch maps billdata_fath.import to a department and reports that
			// department's organ. The second branch groups by the header's own organ and reports
			// an empty import. Both require a recdate within seven days and a non-empty verifier.
			// Placeholder {0} gets the commodity and organ filters, and {1} gets the date bounds.
			sql=string.Format(@"
			select
				sys_depart.organ,
				billdata_fath.import,
				billdata_chi.code,
				sum(billdata_chi.amount) as amount,
				billdata_fath.bill_type,
				commodity.main_barcode as barcode,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.costprice,
				commodity.price,
				commodity.nature,
				commodity.provider,
				commodity.sort,
				commodity.producer
			from billdata_chi inner join billdata_fath on billdata_fath.recdate>=date_add(now(),interval -7 day) and billdata_fath.bill_type in ('商品订货单','门店xxxx要货申请单') and ifnull(billdata_fath.verifier,'')<>'' {1} and billdata_fath.id=billdata_chi.id
				inner join sys_depart on sys_depart.code=billdata_fath.import
				inner join commodity on commodity.code=billdata_chi.code
			where commodity.code=billdata_chi.code {0}
			group by
				sys_depart.organ,
				billdata_fath.import,
				billdata_chi.code,
				billdata_fath.bill_type,
				commodity.main_barcode,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.costprice,
				commodity.price,
				commodity.nature,
				commodity.provider,
				commodity.sort,
				commodity.producer
			union all
			select
				billdata_fath.organ,
				'' as import,
				billdata_chi.code,
				sum(billdata_chi.amount) as amount,
				billdata_fath.bill_type,
				commodity.main_barcode as barcode,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.costprice,
				commodity.price,
				commodity.nature,
				commodity.provider,
				commodity.sort,
				commodity.producer
			from billdata_chi inner join billdata_fath on billdata_fath.recdate>=date_add(now(),interval -7 day) and billdata_fath.bill_type in ('商品订xxx货单','门店要货申请单') and ifnull(billdata_fath.verifier,'')<>'' {1} and billdata_fath.id=billdata_chi.id
				inner join commodity on commodity.code=billdata_chi.code
			where commodity.code=billdata_chi.code {0}
			group by
				billdata_fath.organ,
				billdata_chi.code,
				billdata_fath.bill_type,
				commodity.main_barcode,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.costprice,
				commodity.price,
				commodity.nature,
				commodity.provider,
				commodity.sort,
				commodity.producer
",where,extWhere_1);
			// Without parentheses, the trailing limit applies to the combined union result, not to
			// each branch.
			return hc.GetSQLJSon(sql+" limit 1000");
		}
		
		/// <summary>
		/// Lists send-application lines with commodity details. Only the code, name and organ keys
		/// filter, and they are qualified with sendapply_data through {0}.
		/// </summary>
		public System.Collections.Generic.List<xdic> GetSendapplyInfo(IForestConnection hc,xdic rs)
		{
			string sql=string.Empty;
			string table=string.Empty;
			string username=string.Empty;
			string where=string.Empty;
			string extWhere=string.Empty;
			string window=string.Empty;
			StringBuilder default_sql=new StringBuilder();
			string pos=string.Empty;
			window=rs.GetString("window").ToLower();
			table="sendapply_data";
			foreach(System.Collections.Generic.KeyValuePair<string,object> kvp2 in from s in rs orderby(s.Key.ToLower()=="card_face" && s.Value!=null && s.Value.ToString()!=string.Empty)?0:1 , (s.Key.ToLower()=="card_id" && s.Value!=null && s.Value.ToString()!=string.Empty)?0:1 , (s.Key.ToLower()=="receipt" && s.Value!=null && s.Value.ToString().Length>=8)?0:1 , (s.Key.ToLower()=="code" && s.Value!=null && s.Value.ToString().Length>=8)?0:1 , (s.Value is DateTime)?0:1,(s.Key.ToLower()=="startdate")?0:1,(s.Key.ToLower()=="enddate")?0:1,(s.Key.ToLower()=="code")?0:1,(s.Key.ToLower()=="card_face")?0:1,(s.Key.ToLower()=="provider")?0:1,(s.Key.EndsWith("1"))?0:1,s.Key select s) {
				if(kvp2.Value==null)
					continue;
				if(kvp2.Value.ToString()==string.Empty)
					continue;
				switch(kvp2.Key.ToLower())
				{
					case "code":
						where+=string.Format(" and {0}.{1}='{2}' ",table,kvp2.Key,EscapeSql(kvp2.Value.ToString()));
						break;
					case "name":
						where+=string.Format(" and {0}.{1} like '%{2}%' ",table,kvp2.Key,EscapeSql(kvp2.Value.ToString()));
						break;
					case "organ":
						where+=string.Format(" and {0}.{1} in ({2}) ",table,kvp2.Key,QuoteSqlList(kvp2.Value.ToString()));
						break;
				}
			}

			// stock_amou sums cur_stock for the commodity at the organ whose code is read from
			// system_config row 'MS'. When there are no stock rows, the sum is null.
			sql=@"select 
							sendapply_data.organ,
							sendapply_data.code,
							commodity.code,
							commodity.main_barcode,
							commodity.name,
							commodity.spec,
							commodity.unit,
							commodity.costprice,
							commodity.price,
							commodity.provider,
							commodity.nature,
							sendapply_data.amount as sendapply_amou,
							(select sum(cur_stock.amount) from cur_stock where cur_stock.code=commodity.code and cur_stock.organ=(select message from system_config where code='MS')) as stock_amou
					   from sendapply_data,commodity 
					   where sendapply_data.code=commodity.code
						"+where;
			return hc.GetSQLJSon(sql+" limit 1000");
		}
		
		/// <summary>
		/// Hides the base member with "new", so it runs only when called through this class's type.
		/// It returns the lines of one bill chosen by rs["id"].
		/// </summary>
		public new System.Collections.Generic.List<xdic> GetBillCommodityList(IForestConnection hc,xdic rs)
		{
			string sql=string.Empty;
			string table=string.Empty;
			string username=string.Empty;
			string where=string.Empty;
			string pos=string.Empty;
			string window=string.Empty;
			StringBuilder default_sql=new StringBuilder();
			window=rs.GetString("window").ToLower();

			// Finds out whether adjust_fath or billdata_fath holds the id. The three named windows
			// below replace this value with a fixed header table name.
			sql=string.Format("select 'adjust_fath' as tbname from adjust_fath where id='{0}' union all select 'billdata_fath' from billdata_fath where id='{0}'",EscapeSql(Convert.ToString(rs["id"])));
			username=hc.GetString(sql);
			switch(window)
			{
				// Adjustment lines carry new retail and member prices alongside the current
				// commodity prices, ordered by tick and then nd.
				case "w_bill_msadjust_ant":
					table="adjust_chi";
					username="adjust_fath";
					sql=string.Format(@"select
						{0}.corpid,
						{0}.id,
						{0}.code,
						{0}.barcode,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.sort,
						commodity.costprice,
						commodity.price,
						commodity.memprice,
						commodity.nature,
						commodity.producer,
						{0}.price_new,
						{0}.memp_new,
						{0}.tick,
						{0}.kd
					from {0},commodity
					where {0}.id='{1}' and commodity.code={0}.code
					order by
						{0}.tick,
						{0}.nd",table,EscapeSql(rs.GetString("id")));
					break;
				case "w_bill_balance_ant":
					table="balance_chi";
					username="balance_fath";
					// sum_unpay is occur_sum minus sum_paid minus reced_sum. For example, 100 - 30
					// - 20 gives 50.
					sql=string.Format(@"select
						{0}.*,
						occur_sum - sum_paid - reced_sum as sum_unpay
					from {0}
					where {0}.id='{1}'
					order by
						{0}.tick,
						{0}.nd",table,EscapeSql(rs.GetString("id")));
					break;
				case "w_bill_accept_ant":
				default:
					// The accept window shares the default label, and only the accept window sets
					// the line and header table names here.
					if(window=="w_bill_accept_ant")
					{
						table="billdata_chi";
						username="billdata_fath";
					}
					// client_price falls back to costprice when it is null or not positive. Line
					// totals multiply amount by cost and by price, so amount 3 at costprice 2.5
					// gives sum_cost 7.5.
					sql=string.Format(@"select
						{0}.corpid,
						{0}.id,
						{0}.code,
						{0}.barcode,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.sort,
						commodity.nature,
						commodity.producer,
						{0}.amount,
						{0}.costprice,
						{0}.price,
						{0}.memprice,
						{0}.spec_costprice,
						{0}.price,
						(case when ifnull({0}.client_price,0)<=0 then {0}.costprice else {0}.client_price end) as client_price,
						{0}.batch_price,
						{0}.amount * {0}.costprice as sum_cost,
						{0}.amount * {0}.price as sum_price,
						{0}.tick,
						{0}.kd
					from {0},commodity
					where {0}.id='{1}' and commodity.code={0}.code
					order by
						{0}.tick,
						{0}.nd",table,EscapeSql(rs.GetString("id")));
					break;
			}
			return hc.GetSQLJSon(sql);
		}

		/// <summary>
		/// 按照不同的需求返回供应商的交易数据
		/// </summary>
		/// <param name="hc"></param>
		/// <param name="rs"></param>
		/// <returns></returns>
		public override object GetProviderApiJson(IForestConnection hc,xdic rs) 
		{
			string organ=string.Empty;
			string code=string.Empty;
			object result=null;
			organ=rs.GetString("window");
			string sql;
			string table=organ;
			sql=table;
			{
				// The whole request goes to GetQueryResult and its result is returned unchanged.
				// The window value read above does not change this call.
				result=hc.GetQueryResult(rs);
			}
			return result;
		}

		/// <summary>
		/// 查询订单
		/// </summary>
		/// <param name="hc"></param>
		/// <param name="rs"></param>
		/// <returns></returns>
		public override System.Collections.Generic.List<xdic> GetProviderBillInfo(IForestConnection hc,xdic rs) 
		{
			string table=string.Empty;
			string where=string.Empty;
			string sql=string.Empty;
			System.Collections.Generic.List<xdic> dt=null;
			table=rs.GetString("window");
			// Only the "order" window builds a query. It also writes bill_type into the caller's
			// request dictionary.
			switch(table)
			{
				case "order":
					rs["bill_type"]="商品订货单";
					sql=string.Format(@"select billdata_chi.id,
						billdata_chi.code,
						billdata_chi.barcode,
						commodity.name,
						commodity.spec,
						commodity.unit,
						billdata_chi.amount,
						billdata_chi.costprice,
						billdata_chi.price
					from billdata_chi,commodity
					where billdata_chi.id='{0}' and commodity.code=billdata_chi.code",EscapeSql(Convert.ToString(rs["id"])));
					break;
			}
			// Any other window leaves sql empty, so no query runs and null is returned.
			if(sql!=string.Empty)
				dt=hc.GetSQLJSon(sql);
			return dt;
		}
	}
}
