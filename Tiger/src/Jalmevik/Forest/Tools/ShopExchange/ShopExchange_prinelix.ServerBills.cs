/*
 * Builds and runs SQL for a shop-exchange service: lists bill headers with filters, loads bill
 * lines joined to commodity data, posts transfer bills through a stored procedure, records push
 * times, reads the current server organ and fills drop-down lists. Each method builds SQL text by
 * string formatting and passes it to the connection given as its first argument. Caller values are
 * run through EscapeSqlLiteral before they are inlined. The class fields corpid, organ and
 * organ_code are shared across the methods, and GetCurrentServerInfo is what assigns organ_code.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Collections.Generic;

using g;

namespace Jalmevik.Forest.Tools.ShopExchange
{
	public partial class ShopExchange_prinelix : ShopExchange
	{
		/// <summary>
		/// Prepares a value for use inside a quoted SQL literal by doubling backslashes and then
		/// single quotes. For example, O'Neil\x becomes O''Neil\\x. A null value gives an empty
		/// string rather than throwing.
		/// </summary>
		private static string EscapeSqlLiteral(object value)
		{
			if (value == null)
				return string.Empty;
			return value.ToString().Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Lists bill headers for the type in rs["bill_type"]. The switch picks a base query and
		/// the table its filters apply to, then the other rs entries add AND conditions. A
		/// bill_type that no case matches leaves sql and tbname empty.
		/// </summary>
		public override List<g.xdic> GetBillFromServer(IForestConnection hc, g.xdic rs)
		{
			string sql = string.Empty;
			List<g.xdic> ret = null;
			string where = string.Empty;
			string as_type = string.Empty, tbname = string.Empty;
			// Only the first case clears this, because its conditions are fixed and the rs entries
			// would not fit its database-qualified table names.
			bool filter_by_args = true;
			as_type = rs.GetString("bill_type");
			switch (as_type)
			{
				// Totals each header's lines as a line count, a quantity and a cost. Only bills
				// are kept that are verified but not yet passed by the treasurer, whose import
				// department belongs to the class's organ, and that have no bill_treasurer row
				// with state 1.
				case "未复核调拨单":
					sql = string.Format(@"select 
											billdata_fath.id,
											billdata_fath.busdate,
											billdata_fath.export,
											billdata_fath.import,
											billdata_fath.operator,
											count(billdata_chi.kd) as nums,
											sum(billdata_chi.amount) as amount,
											sum(billdata_chi.amount * billdata_chi.costprice) as sum_cost,
											billdata_fath.remark
										from {0}.billdata_fath billdata_fath,{0}.billdata_chi billdata_chi
										where billdata_chi.id=billdata_fath.id
										group by
											billdata_fath.id,
											billdata_fath.busdate,
											billdata_fath.export,
											billdata_fath.import,
											billdata_fath.operator,
											billdata_fath.remark
										", hc.Database);
					where = string.Format(@" and billdata_fath.bill_type in ('商品调拨单','商品配送单','商品退库单','商品移库单','批发配送单')   and ifnull(billdata_fath.verifier,'')<>'' 
											and exists(select 1 from {0}.sys_depart sys_depart where sys_depart.organ='{1}' and sys_depart.code=billdata_fath.import)
											and ifnull(billdata_fath.treasurer,'')=''
											and not exists(select 1 from {0}.bill_treasurer bill_treasurer where bill_treasurer.id=billdata_fath.id and bill_treasurer.bill_type=billdata_fath.bill_type and bill_treasurer.state=1)", hc.Database, organ);
					filter_by_args = false;
					break;
				// Both cost-adjust types share this query. Its sum_cost is quantity times (old
				// cost minus new cost), so a line of 5 units moved from 12 to 10 adds 10.
				case "成本调整单":
				case "销售成本调整单":
					tbname = "costadjust_fath";
					sql = @"select
	costadjust_fath.corpid,
	costadjust_fath.id,
	costadjust_fath.startdate,
	costadjust_fath.enddate,
	costadjust_fath.provider,
	costadjust_fath.contractid,
	costadjust_fath.billid,
	costadjust_fath.sourceid,
	costadjust_fath.targetid,
	costadjust_fath.organ,
	costadjust_fath.export,
	costadjust_fath.import,
	costadjust_fath.busdate,
	costadjust_fath.manager,
	costadjust_fath.verifier,
	costadjust_fath.treasurer,
	costadjust_fath.head_tre,
	costadjust_fath.operator,
	costadjust_fath.recdate,
	costadjust_fath.remark,
	costadjust_fath.acctype,
	costadjust_fath.jyfs,
	costadjust_fath.acc,
	costadjust_fath.ver_date,
	costadjust_fath.tre_date,
	costadjust_fath.hea_date,
	costadjust_fath.sender,
	costadjust_fath.receiver,
	costadjust_fath.moreorgan,
	costadjust_fath.appid,
	costadjust_fath.organ_code,
	costadjust_fath.bill_type,
	costadjust_fath.moditime,
	sum(costadjust_chi.amount) as amount,
	sum(costadjust_chi.amount* (costadjust_chi.costprice -costadjust_chi.cost_new)) as sum_cost
from costadjust_fath,costadjust_chi
where costadjust_chi.id=costadjust_fath.id
group by
	costadjust_fath.corpid,
	costadjust_fath.id,
	costadjust_fath.startdate,
	costadjust_fath.enddate,
	costadjust_fath.provider,
	costadjust_fath.contractid,
	costadjust_fath.billid,
	costadjust_fath.sourceid,
	costadjust_fath.targetid,
	costadjust_fath.organ,
	costadjust_fath.export,
	costadjust_fath.import,
	costadjust_fath.busdate,
	costadjust_fath.manager,
	costadjust_fath.verifier,
	costadjust_fath.treasurer,
	costadjust_fath.head_tre,
	costadjust_fath.operator,
	costadjust_fath.recdate,
	costadjust_fath.remark,
	costadjust_fath.acctype,
	costadjust_fath.jyfs,
	costadjust_fath.acc,
	costadjust_fath.ver_date,
	costadjust_fath.tre_date,
	costadjust_fath.hea_date,
	costadjust_fath.sender,
	costadjust_fath.receiver,
	costadjust_fath.moreorgan,
	costadjust_fath.appid,
	costadjust_fath.organ_code,
	costadjust_fath.bill_type,
	costadjust_fath.moditime";
					break;
				case "商品订货单":
				case "商品验收单":
				case "商品退货单":
				case "商品调拨配送单":
					tbname = "billdata_fath";
					// Header columns are repeated in GROUP BY so that each bill gives one row,
					// with quantity, cost and sale totals summed from billdata_chi.
					sql = @"select
	billdata_fath.corpid,
	billdata_fath.id,
	billdata_fath.provider,
	billdata_fath.contractid,
	billdata_fath.billid,
	billdata_fath.sourceid,
	billdata_fath.targetid,
	billdata_fath.organ,
	billdata_fath.export,
	billdata_fath.import,
	billdata_fath.client,
	billdata_fath.sort,
	billdata_fath.busdate,
	billdata_fath.manager,
	billdata_fath.verifier,
	billdata_fath.treasurer,
	billdata_fath.head_tre,
	billdata_fath.operator,
	billdata_fath.recdate,
	billdata_fath.remark,
	billdata_fath.acctype,
	billdata_fath.jyfs,
	billdata_fath.acc,
	billdata_fath.sell_day,
	billdata_fath.ver_date,
	billdata_fath.tre_date,
	billdata_fath.hea_date,
	billdata_fath.sender,
	billdata_fath.receiver,
	billdata_fath.moreorgan,
	billdata_fath.appid,
	billdata_fath.lrc,
	billdata_fath.bill_type,
	billdata_fath.organ_code,
	billdata_fath.moditime,
	sum(billdata_chi.amount) as amount,
	sum(billdata_chi.amount*billdata_chi.costprice) as sum_cost,
	sum(billdata_chi.amount*billdata_chi.price) as sum_price
from billdata_fath,billdata_chi
where billdata_chi.id=billdata_fath.id
group by 
	billdata_fath.corpid,
	billdata_fath.id,
	billdata_fath.provider,
	billdata_fath.contractid,
	billdata_fath.billid,
	billdata_fath.sourceid,
	billdata_fath.targetid,
	billdata_fath.organ,
	billdata_fath.export,
	billdata_fath.import,
	billdata_fath.client,
	billdata_fath.sort,
	billdata_fath.busdate,
	billdata_fath.manager,
	billdata_fath.verifier,
	billdata_fath.treasurer,
	billdata_fath.head_tre,
	billdata_fath.operator,
	billdata_fath.recdate,
	billdata_fath.remark,
	billdata_fath.acctype,
	billdata_fath.jyfs,
	billdata_fath.acc,
	billdata_fath.sell_day,
	billdata_fath.ver_date,
	billdata_fath.tre_date,
	billdata_fath.hea_date,
	billdata_fath.sender,
	billdata_fath.receiver,
	billdata_fath.moreorgan,
	billdata_fath.appid,
	billdata_fath.lrc,
	billdata_fath.bill_type,
	billdata_fath.organ_code,
	billdata_fath.moditime";
					break;
				case "厂商结算单":
					tbname = "balance_fath";
					// No line table is joined, so sum_pay is computed per header as sum_bala minus
					// sum_fee, and only verified rows are listed.
					sql = @"select id,provider,organ_code,busdate,startdate,enddate,verifier,sell_cost,(sum_bala - sum_fee) as sum_pay from balance_fath where ifnull(verifier,'')<>''";
					break;
			}
			if (filter_by_args)
			foreach (var v in rs)
			{
				// Null or empty filter values are skipped, so a blank form field adds no
				// condition.
				if (v.Value == null)
					continue;
				if (v.Value.ToString() == string.Empty)
					continue;
				// Keys are compared in lower case, but the original key is still what gets written
				// as the column name.
				switch (v.Key.ToLower())
				{
					case "bill_type":
						// Each group type swaps the exact bill_type match for a fixed set or
						// pattern plus a verified check. For example, "成本调整单" matches every
						// bill_type that ends in that text.
						if (as_type == "商品调拨配送单")
							where += " and billdata_fath.bill_type in ('商品调拨单', '商品配送单', '商品退库单', '商品移库单', '批发配送单')  and ifnull(billdata_fath.verifier,'')<> ''";
						else if (as_type == "成本调整单")
							where += " and costadjust_fath.bill_type like '%成本调整单'  and ifnull(costadjust_fath.verifier,'')<> ''";
						else
							where += string.Format(" and {0}.bill_type='{2}' ", tbname, v.Key, EscapeSqlLiteral(v.Value));
						break;
					// These are prefix matches: a provider of 01 matches 01, 012 and so on.
					case "provider":
					case "import":
					case "export":
						where += string.Format(" and {0}.{1} like '{2}%' ", tbname, v.Key, EscapeSqlLiteral(v.Value));
						break;
					// The trailing digit is dropped to get the column, so busdate1 filters busdate
					// as a lower bound that includes the value.
					case "busdate1":
					case "recdate1":
						where += string.Format(" and {0}.{1}>='{2}' ", tbname, v.Key.Substring(0, v.Key.Length - 1), EscapeSqlLiteral(v.Value));
						break;
					// The upper bound is "before the next day", so rows with a time of day on the
					// given date still match.
					case "busdate2":
					case "recdate2":
						where += string.Format(" and {0}.{1}<date_add('{2}', interval 1 day) ", tbname, v.Key.Substring(0, v.Key.Length - 1), EscapeSqlLiteral(v.Value));
						break;
				}
			}
			// The collected conditions all begin with " and "; gf_add_where merges them into the
			// base query only when at least one exists.
			if (where != string.Empty)
				sql = base_function.gf_add_where(sql, where);
			ret = hc.GetSQLJSon(sql);
			return ret;
		}
		#region 获取单据内容
		/// <summary>
		/// 获取单据内容
		/// </summary>
		public override List<g.xdic> GetBillDetailFromServer(IForestConnection hc, g.xdic rs)
		{
			// Loads the lines of one bill, joined to commodity master data, using rs["id"] and
			// rs["bill_type"].
			string sql = string.Empty;
			List<g.xdic> ret = null;
			string where = string.Empty;
			string as_type = string.Empty, tbname = "adjust_chi";
			string id = string.Empty, sub_id = string.Empty;
			id = rs.GetString("id");
			as_type = rs.GetString("bill_type");
			// Checks which header table holds the id. The query returns the matching line table's
			// name as a string, and that name replaces the adjust_chi default.
			sql = string.Format(@"select 'adjust_chi' from adjust_fath where id='{0}'
							union all 
											select 'billdata_chi' from billdata_fath where id='{0}' ", EscapeSqlLiteral(id));
			tbname = hc.GetString(sql);
			switch (as_type)
			{
				case "建档申请单":
					// Request lines are read from their own table without the commodity join and
					// are sorted by tick and then nd.
					sql = string.Format(@"select commodity_req_chi.*,main_barcode as barcode from commodity_req_chi where id='{0}' order by tick,nd", EscapeSqlLiteral(id));
					break;
				case "商品验收单":
				case "商品采货单":
				case "常规单据":
				default:
					// These two types always read billdata_chi, whatever the lookup returned.
					if (as_type == "商品验收单" || as_type == "商品采货单")
						tbname = "billdata_chi";
					// The commodity prices are aliased with a 1 suffix so they don't clash with
					// the line's own costprice and price columns from {0}.*. Because of the inner
					// join, lines whose code has no commodity row are left out.
					sql = string.Format(@"select 
						{0}.*,
						commodity.costprice as costprice1,
						commodity.price as price1,
						commodity.memprice as memprice1,
						commodity.name,
						commodity.unit,
						commodity.spec,
						commodity.sort,
						commodity.nature,
						commodity.producer,
						commodity.mark
					from commodity inner join {0} on {0}.id='{1}' and commodity.code={0}.code
					where commodity.code<>''", tbname, EscapeSqlLiteral(id));
					break;

			}
			ret = hc.GetSQLJSon(sql);
			return ret;
		}
		#endregion
		/// <summary>
		/// Same join as the detail query, but "商品采货单" reads billdata_acc and "常规单据" keeps
		/// adjust_chi. Any other type returns null without running a query.
		/// </summary>
		public override List<g.xdic> GetBilldataAPIAcc(IForestConnection hc, g.xdic rs, string func1 = "")
		{
			string sql = string.Empty;
			List<g.xdic> ret = null;
			string where = string.Empty;
			string as_type = string.Empty, tbname = "adjust_chi";
			string id = string.Empty;
			id = rs.GetString("id");
			as_type = rs.GetString("bill_type");
			switch (as_type)
			{
				case "商品采货单":
				case "常规单据":
					if (as_type == "商品采货单")
						tbname = "billdata_acc";
					sql = string.Format(@"select 
						{0}.*,
						commodity.costprice as costprice1,
						commodity.price as price1,
						commodity.memprice as memprice1,
						commodity.name,
						commodity.unit,
						commodity.spec,
						commodity.sort,
						commodity.nature,
						commodity.producer,
						commodity.mark
					from commodity inner join {0} on {0}.id='{1}' and commodity.code={0}.code
					where commodity.code<>''", tbname, EscapeSqlLiteral(id));
					break;
				default:
					return null;
			}
			ret = hc.GetSQLJSon(sql);
			return ret;
		}

		/// <summary>
		/// Posts a bill on the treasurer side. Only "商品调拨单" is supported, and any other type throws
		/// before any SQL runs.
		/// </summary>
		public override List<g.xdic> bill_treasurer(IForestConnection hc, g.xdic rs)
		{
			string sql = string.Empty;
			List<g.xdic> ret = null;
			string as_type = string.Empty, tbname = string.Empty;
			switch (rs.GetString("bill_type"))
			{
				case "商品调拨单":
					// The procedure gets the class's corpid and organ, the escaped bill id and
					// operator, and the fixed role text treasurer.
					sql = string.Format("call {0}.up_movein_treasurer('{1}','{2}','{3}','{4}','treasurer');", hc.Database, corpid, EscapeSqlLiteral(rs.GetString("id")), EscapeSqlLiteral(rs.GetString("operator")), organ);
					break;
				default:
					throw new Exception("无法被支持的操作! ");
			}
			// A negative result raises the connection's stored exception when it has one, and
			// otherwise a new exception built from its error message.
			if (hc.ExecuteSQL(sql) < 0) throw hc.ex ?? new Exception(hc.ErrorMessage);
			// ret is never assigned, so callers get null; success shows only as the absence of an
			// exception.
			return ret;
		}
		/// <summary>
		/// Records the last push time for an organ and data type in ms_updown. Both statements run
		/// in one transaction, and a failure throws sc.ex.
		/// </summary>
		public override void SetPushApplicationDataTime(IForestConnection sc, string as_organ, string as_type, string as_lastdate)
		{
			// Inserts a seed row with a fixed early moditime, but only when a system_config MS row
			// exists and no row yet matches depart, type and tbname. This keeps the key to a
			// single row.
			string sql = string.Format(@"insert into ms_updown(type,depart,tbname,moditime)
				select 'PushApplicationData','{0}','{1}','2000-01-01' from system_config where code='MS'
					and not exists(select 1 from ms_updown where depart='{0}' and type='PushApplicationData' and tbname='{1}');", EscapeSqlLiteral(as_organ), EscapeSqlLiteral(as_type));
			// Runs after the insert in the same batch, so a new or existing row ends up with
			// as_lastdate. If there is no MS config row and no prior row, nothing is written.
			sql += string.Format("update ms_updown set moditime='{2}' where type='PushApplicationData' and depart='{0}' and tbname='{1}';", EscapeSqlLiteral(as_organ), EscapeSqlLiteral(as_type), EscapeSqlLiteral(as_lastdate));
			if (!sc.ExecuteSQLTransaction(sql)) throw sc.ex;
		}
		/// <summary>
		/// Finds the sys_organ row for corpid whose code equals the MS config message. Returns null
		/// when there is none.
		/// </summary>
		public override g.xdic GetCurrentServerInfo(IForestConnection hc)
		{
			string sql = string.Empty;
			g.xdic ret = null;
			sql = string.Format("select * from sys_organ where corpid='{0}' and code=(select message from system_config where code='MS')", corpid);
			List<g.xdic> ss = hc.GetSQLJSon(sql);
			if (ss == null || ss.Count == 0)
				return null;
			ret = ss[0];
			// Stores the organ code in the shared field for later calls.
			organ_code = ret.GetString("code");
			// AND binds tighter than OR, so the state filter applies only to rows matched by
			// branch_id; the organ itself is listed whatever its state.
			sql = string.Format("select * from sys_organ where code='{0}' or branch_id='{0}' and state='正常'", ret.GetString("code"));
			ss = hc.GetSQLJSon(sql);
			// The organ and its branch rows are attached to the returned row under ServerList.
			ret["ServerList"] = ss;
			return ret;
		}
		/// <summary>
		/// Fills drop-down lists keyed by name. The names come as a comma-separated string or an
		/// array, and null means the six default lists.
		/// </summary>
		public override g.xdic GetDataWindowChildData(IForestConnection hc, object obj1)
		{
			g.xdic ret = new xdic();
			string sql = string.Empty;
			string[] obj = null;
			if (obj1 is string)
			{
				obj = (obj1 as string).Split(',');
			}
			else if ((obj1 is string[]))
			{
				obj = obj1 as string[];
			}
			else if (obj1 == null)
			{
				obj = new string[] { "d_dddw_sys_organ", "d_dddw_sys_depart", "d_dddw_provider", "d_dddw_comm_sort", "d_dddw_depart", "d_dddw_contract_balance" };
			}
			foreach (string s in obj)
			{
				// Names under five characters are skipped before any SQL is built.
				if (s.Length < 5) { continue; }
				sql = "";
				switch (s)
				{
					case "d_dddw_sys_organ":
						// The table name is the list name without the d_dddw_ prefix;
						// d_dddw_sys_organ, for example, reads sys_organ.
						sql = string.Format("select code,concat('[',code,']',name) as name from {0} where state='正常' order by code", s.Replace("d_dddw_", ""));
						break;
					case "d_dddw_provider":
						sql = string.Format("select code,concat('[',code,']',name) as name,jyfs,disc_type,disc_type as acctype from {0} where state='正常' order by code", s.Replace("d_dddw_", ""));
						break;
					case "d_dddw_comm_sort":
						sql = string.Format("select code,concat('[',code,']',name) as name from {0} order by code", s.Replace("d_dddw_", ""));
						break;
					case "d_dddw_depart":
					case "d_dddw_sys_depart":
						// Both department names read sys_depart, so the result holds the same rows
						// under two keys.
						sql = string.Format("select code,concat('[',code,']',name) as name,organ,organ_code,nature from sys_depart where state='正常' order by organ,code", s.Replace("d_dddw_", ""));
						break;
					case "d_dddw_contract_balance":
						// Builds each contract's display text from the provider's jyfs or the
						// contract's balance terms. A contract is shown as disabled when the MS
						// organ's contract_organ row is disabled. Voided, terminated and expired
						// contracts are excluded, and missing start and end dates get wide
						// defaults.
						sql = @"SELECT 
		CONTRACT.id,
		CONTRACT.provider,   
		(case when provider.jyfs='联营' then concat('[',CONTRACT.id ,']' , provider.jyfs , '扣率：',rtrim(convert(ifnull(rate_ly,0),char)),'%')
			    when provider.jyfs='租赁' then concat('[',CONTRACT.id ,']' , provider.jyfs)
			else (case when contract.balance = '帐期' then  concat('[',CONTRACT.id ,']' , CONTRACT.balance , rtrim(convert(ifnull(paytime,0),char)),'天') 
						  when contract.balance='铺底' then concat('[',CONTRACT.id ,']' , CONTRACT.balance , rtrim(convert(ifnull(keep_money,0),char)))
						 else concat('[',CONTRACT.id ,']' , CONTRACT.balance)
				  end)
		end) as balance,
		CONTRACT.MARK,
		CONTRACT.zgcode,
		CONTRACT.opstyle,
		ifnull(contract.startdate,'2000-01-01')  as startdate,
		ifnull(contract.enddate,'2099-12-31') as enddate,
		CONTRACT.FKFS,
		CONTRACT.SHOP,
		provider.disc_type as acctype,
		(CASE WHEN EXISTS(select 1 from contract_organ,system_config where contract_organ.id=contract.id and system_config.code='MS' and contract_organ.organ=system_config.message and contract_organ.state='禁用') THEN '禁用' ELSE CONTRACT.STATE END) as STATE,
		CONTRACT.JSDD,
		CONTRACT.REMARK,
		ifnull(CONTRACT.BIGSORT,'') AS BIGSORT,
		CONTRACT.TAX,
		concat('税:',rtrim(convert(CONTRACT.TAX,char)),'%') AS TAX_NAME,
		'' as organ,
		provider.jyfs as jyfs,
		provider.disc_type as disc_type,
		contract.depart,
		(SELECT concat('[',RTRIM(CODE),']', NAME) FROM COMM_SORT WHERE CODE = CONTRACT.BIGSORT) AS SORTNAME,
		contract.baladay,   
         contract.checkstart,   
         contract.checkend,   
         contract.paystart,   
         contract.payend,
		 CONTRACT.id as code,
		(case when provider.jyfs='联营' then concat('[',CONTRACT.id ,']' , provider.jyfs , '扣率：',rtrim(convert(ifnull(rate_ly,0),char)),'%')
			    when provider.jyfs='租赁' then concat('[',CONTRACT.id ,']' , provider.jyfs)
			else (case when contract.balance = '帐期' then  concat('[',CONTRACT.id ,']' , CONTRACT.balance , rtrim(convert(ifnull(paytime,0),char)),'天') 
						  when contract.balance='铺底' then concat('[',CONTRACT.id ,']' , CONTRACT.balance , rtrim(convert(ifnull(keep_money,0),char)))
						 else concat('[',CONTRACT.id ,']' , CONTRACT.balance)
				  end)
		end) as name
    FROM CONTRACT,provider
	WHERE 
		contract.provider=provider.code
		and CONTRACT.STATE not in ('作废','终止','失效')
	order by
		contract.provider asc,
		(CASE WHEN EXISTS(select 1 from contract_organ,system_config where contract_organ.id=contract.id and system_config.code='MS' and contract_organ.organ=system_config.message and contract_organ.state='禁用') THEN '禁用' ELSE CONTRACT.STATE END) desc";
						break;
				}
				try
				{
					// A name that no case matches leaves sql empty; this check skips it, so that
					// name has no key in the result.
					if (sql.Length < 10) { continue; }
					List<g.xdic> ss = hc.GetSQLJSon(sql);
					// Any query error is swallowed, so a failing list is simply missing from the
					// result while the other lists still load.
					ret[s] = ss;
				}
				catch
				{
				}
			}
			return ret;
		}
	}
}
