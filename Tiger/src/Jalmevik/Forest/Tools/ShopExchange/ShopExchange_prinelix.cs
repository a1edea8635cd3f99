/*
 * Builds SQL text that pulls one store database's data for exchange. The constructor sets a
 * commodity query. GetShopExchangeSyntax resolves an exchange name to a table, and for
 * header-detail data a child table, or returns a fixed query at once for a few names. It then
 * reads the table's columns from syscolumns and builds a parent select filtered by modification
 * time, bill type and id, plus a child select limited to the parent's ids. Other overrides list
 * organs and run a stored exchange procedure; organ, organ_code, dropcolumn, is_where and corpid
 * come from the base class.
 */
namespace Jalmevik.Forest.Tools.ShopExchange {
	public partial class ShopExchange_prinelix:ShopExchange {
		/// <summary>
		/// Sets CommoditySql. Rows whose NATURE starts with '联营' report cost 0, and their mlv is
		/// RATE taken as a percentage, e.g. RATE 15 gives 0.15. For other rows, mlv is
		/// (PRICE-COSTPRICE)/PRICE, e.g. price 10 and cost 8 give 0.2, and RASH_SJ is
		/// PRICE/COSTPRICE-1, giving 0.25. A zero price or cost gives 0 instead of a division. The
		/// 1&lt;&gt;1 in the stock subquery makes stock_amou NULL, and the constant columns fill
		/// out the result shape.
		/// </summary>
		public ShopExchange_prinelix() {
			CommoditySql = @"  SELECT 
		COMMODITY.CODE,   
		COMMODITY.NAME,   
		COMMODITY.SPEC,   
		COMMODITY.SORT as SORT,   
		COMMODITY.PACKAGE,   
		COMMODITY.UNIT,   
		COMMODITY.CONVERSION,   
		(case when COMMODITY.NATURE LIKE '联营%' THEN 0 ELSE COMMODITY.COSTPRICE END)as COSTPRICE,   
		COMMODITY.PRICE,
		COMMODITY.MINPRICE,
		COMMODITY.BATCHPRICE,
		COMMODITY.MAIN_BARCODE AS BARCODE,
		(CASE WHEN COMMODITY.NATURE like '联营%' THEN COMMODITY.RATE/100.0 
				when COMMODITY.PRICE>0  then (COMMODITY.PRICE - COMMODITY.COSTPRICE) / COMMODITY.PRICE 
				else 0 end ) AS mlv,   
		CASE WHEN COMMODITY.COSTPRICE > 0 THEN ( COMMODITY.PRICE / COMMODITY.COSTPRICE - 1 ) ELSE 0 END AS RASH_SJ,
		COMMODITY.MEMPRICE,   
		COMMODITY.INVOICE,   
		COMMODITY.TRADEPRICE,   
		COMMODITY.INCOMETAX,   
		COMMODITY.RATE,  
		COMMODITY.PROVIDER,
		COMMODITY.PRODUCER,   
		COMMODITY.KEEPDAY,   
		COMMODITY.GRADE,   
		COMMODITY.NATURE,   
		COMMODITY.COSTCHECK,   
		COMMODITY.OPERATOR,   
		COMMODITY.RECDATE,
		iFnull(COMMODITY.STYLE,0) as STYLE,
		COMMODITY.PRICE - COMMODITY.COSTPRICE as jxc_sj, 
		COMMODITY.MEMPRICE - COMMODITY.COSTPRICE as jxc_vip, 
		COMMODITY.PRICE - COMMODITY.MEMPRICE as sj_vip,
		COMMODITY.OTHERRATE, 
		COMMODITY.STATE,
		COMMODITY.CXFS,
		commodity.comm_type,
		commodity.mark,
		NULL AS sale_start,
		NULL AS sale_end,
		commodity.saletax,
		(select sum(cur_stock.amount) from cur_stock where 1<>1 and cur_stock.code=commodity.code) as stock_amou,
		0 as spec_costprice,
		null as spec_price,
		0 as last_costprice,
		0 as sell_amou,
		0 as IsPLU,
		0 as stock_cost,
		'' as depart,
		commodity.jjfs,
		commodity.incometax as tax
    FROM COMMODITY 
    WHERE COMMODITY.state<>'删除'
order by commodity.code asc";
		}

		/// <summary>
		/// Returns an extra filter for an exchange name. For the three listed bill names it is a
		/// condition that is never true, so a query that appends it returns no rows. Every other
		/// name gets an empty string.
		/// </summary>
		public override string GetExchangeWhere(IForestConnection sqlconn,string as_corpid, string as_name) {
			string ls_where = string.Empty;
			switch (as_name) {
			case "商品订货单":
			case "商品拣货单":
			case "商品验收单":
				ls_where = " and 1<>1 ";
				break;
			}
			return ls_where;
		}

		/// <summary>
		/// The name is matched upper-cased against English and Chinese aliases. Most aliases set a
		/// table, a child table for header-detail bills, and an optional extra filter. A few return
		/// a finished query at once, and unknown names return an empty string. as_lastdate bounds
		/// moditime, as_bill is an id prefix for bills, and as_sqlpre and as_where are appended to
		/// the filter.
		/// </summary>
		public override string GetShopExchangeSyntax(IForestConnection sqlconn,string as_corpid, string as_name, ref string as_lastdate, ref string as_bill, ref string as_sqlpre, string as_where = "") {
			string ls_sql = string.Empty;
			string tbname = string.Empty, tbname2 = string.Empty;
			string field_text = string.Empty;
			string s_bill = string.Empty;
			string ls_where = string.Empty;
			System.Text.StringBuilder r = new System.Text.StringBuilder();
			switch (as_name.ToUpper()) {
			case "SHOP_PROVIDER":
			case "PROVIDER":
			case "供应商资料":
				tbname = "provider";
				break;
			case "SHOP_CONTRACT":
			case "供应商合同":
				tbname = "contract";
				break;
			case "PROVIDER_PRICE":
			case "产品目录":
				tbname = "provider_price";
				break;
			case "COMMODITY":
			case "商品资料":
				tbname = "commodity";
				break;
			case "COMMODITY_CHI":
			case "整件组合商品":
				tbname = "commodity_chi";
				break;
			case "COMM_BARCODE":
			case "商品条码":
				tbname = "comm_barcode";
				break;
			case "COMM_SORT":
			case "商品类别":
				tbname = "comm_sort";
				break;
			case "CODE_LIST":
			case "尺码颜色":
				tbname = "code_list";
				// Limits code_list to the two classes SZ and CL.
				ls_where = " and code_list.class in ('SZ','CL') ";
				break;
			case "COMMODITY_SIZE":
			case "商品尺码颜色":
				tbname = "commodity_size";
				break;
			case "电子称资料":
				tbname = "sh_scale";
				break;
			case "SH_TLD":
			case "PLU资料":
				tbname = "sh_tld";
				break;
			case "SELL_DATA":
			case "商品部门":
			case "部门商品资料":
				tbname = "sell_data";
				break;
			case "进销存扎帐":
				tbname = "accdate";
				break;
			case "SYS_ORGAN":
			case "门店信息":
				tbname = "sys_organ";
				break;
			case "SYS_DEPART":
			case "部门资料":
			case "部门信息":
			case "库房资料":
				tbname = "sys_depart";
				break;
			case "BATCH_CLIENT":
			case "批发客户":
				tbname = "batch_client";
				break;
			case "PERSONNEL":
			case "操作员列表":
				tbname = "PERSONNEL";
				ls_where = string.Empty;
				break;
			case "OPERATOR_PUR":
			case "操作员权限":
				tbname = "OPERATOR_PUR";
				// The type filter is dropped only when the running module file is named
				// shopexchange, compared case-insensitively. Any other module sees only the two
				// listed types.
				ls_where = Jalmevik.NoName.ModuleFileName.ToLower() == "shopexchange" ? string.Empty : " and OPERATOR_PUR.type in ('Pecker','fox') ";
				break;
			case "CUR_STOCK":
			case "商品库存":
				tbname = "cur_stock";
				break;
			case "商品特价":
				tbname = "pop_info";
				// Keeps promotions that end no earlier than seven days before now and whose organ
				// starts with this store's organ value.
				ls_where = string.Format(" and pop_info.enddate>=date_add(now(),interval -7 day) and pop_info.organ like '{0}%' ",organ);
				break;
			case "商品特供价":
				tbname = "specicost_info";
				ls_where = " and specicost_info.enddate>=date_add(now(),interval -7 day) ";
				break;
			case "POSLIST":
			case "收银机列表":
				tbname = "poslist";
				break;
			case "收银员权限":
				tbname = "receiver_pur";
				break;
			case "收银机配置":
				tbname = "posetup";
				break;
			case "收银机键位图":
				tbname = "keymap";
				break;
			case "合同费用":
				tbname = "contract_fee";
				break;
			case "商品订货单":
			case "商品拣货单":
			case "库存修正单":
			case "内部领用单":
			case "赠品入库单":
			case "赠品出库单":
			case "批发出库单":
			case "商品报损单":
			case "商品调拨单":
			case "商品退货单":
			case "商品验收单":
			case "商品配送单":
			case "商品移库单":
			case "商品退库单":
			case "商品进货申请":
			case "商品报溢单":
				// These bill names all share billdata_fath and billdata_chi. Which bill rows are
				// taken is decided by the bill_type filter in the second switch.
				tbname = "billdata_fath";
				tbname2 = "billdata_chi";
				break;
			case "进销存票据":
				tbname = "billdata_fath";
				tbname2 = "billdata_chi";
				break;
			case "BALANCE_FATH":
			case "厂商结算单":
				tbname = "balance_fath";
				tbname2 = "balance_chi";
				break;
			case "ADJUST_FATH":
			case "商品变价明细":
				tbname = "adjust_fath";
				tbname2 = "adjust_chi";
				break;
			case "成本调整单":
			case "销售成本调整单":
			case "COSTADJUST_FATH":
				tbname = "costadjust_fath";
				tbname2 = "costadjust_chi";
				break;
			case "CHECK_FATH":
			case "商品实盘单":
				tbname = "check_fath";
				tbname2 = "check_chi";
				break;
			case "SHOPSELL_FATH":
			case "联营成本对帐单":
				tbname = "shopsell_fath";
				tbname2 = "shopsell_chi";
				break;
			case "厂商费用单":
				tbname = "fee_fath";
				tbname2 = "fee_chi";
				break;
			case "会员发放登记单":
				tbname = "vip_apply_ifo";
				tbname2 = "vip_apply_dts";
				break;
			case "会员续款单":
				tbname = "supply_fath";
				tbname2 = "supply_chi";
				break;
			case "会员奖励登记单":
				tbname = "encouragemen_fath";
				tbname2 = "encouragemen_chi";
				break;
			case "会员返现登记单":
				tbname = "cardinput_fath";
				tbname2 = "cardinput_chi";
				break;
			case "积分兑换登记单":
				tbname = "vip_integral_pre_fath";
				tbname2 = "vip_integral_pre_chi";
				break;
			case "收银员缴款单":
			case "CASHERROR_FATH":
				tbname = "casherror_fath";
				tbname2 = "casherror_chi";
				break;
			case "会员帐户":
				tbname = "vip_books";
				break;
			case "VIP_CARDS":
			case "会员卡信息":
				tbname = "vip_cards";
				break;
			case "储值卡余额":
				tbname = "vip_bags";
				break;
			case "顾客资料":
				tbname = "vip_customers";
				break;
			case "会员积分":
				tbname = "account_integral";
				break;
			case "会员消费记录":
				tbname = "vip_card_jns";
				break;
			case "SELL_WASTE_ALL":
			case "收银流水":
				tbname = "sell_waste_all";
				break;
			case "付款方式分摊":
				tbname = "sell_waste_payment";
				break;
			case "收银流水备份":
				tbname = "sell_waste_bak";
				break;
			case "RECEIVE_REPO":
			case "收银员对帐表":
				tbname = "receive_repo";
				break;
			case "SHOP_REPO":
			case "商场销售日报":
			case "商场销售报表":
				tbname = "shop_repo";
				break;
			case "ACCOUNT_PROV":
			case "厂商结算明细":
				tbname = "account_prov";
				break;
			case "ACCOUNT":
			case "商品销售明细帐":
				tbname = "account";
				break;
			case "付款记录单":
				tbname = "pay_record";
				break;
			case "CHECK_STOCK_ALL":
			case "商品盘点明细":
				tbname = "check_stock_all";
				break;
			case "WINDOW_CONFIG":
				// Returns at once and skips the syscolumns lookup. Only the date argument {1}
				// appears in the text, and ORGAN comes from the system_config row with code MS.
				ls_sql=string.Format(@"select
	CORPID,
	(select message from system_config where code='MS') as ORGAN,
	OPERATOR,
	`WINDOW`,
	CODE,
	STATUS,
	MESSAGE,
	TITLE,
	TYPE,
	STATE
	from window_config
	where moditime>='{1}'", SqlText(as_corpid), SqlText(as_lastdate));
				r.AppendLine(ls_sql);
				return r.ToString();
			case "电子称条码":
				// Exposes SH_TLD under the alias COMM_BARCODE, with the PLU number as the barcode
				// and the given corpid as a constant column. Rows with a null or empty code are
				// left out, and the date test is strictly greater than.
				ls_sql = string.Format(@"SELECT
	'{0}' AS CORPID,
	cast(plu as char) as BARCODE,
	CODE,
	null as SIZE,
	null as COLOR,
	REMARK
FROM SH_TLD COMM_BARCODE where moditime>'{1}' and code is not null and code<>''", SqlText(as_corpid), SqlText(as_lastdate));
				r.AppendLine(ls_sql);
				return r.ToString();
			case "库存汇总":
				// Sums stock per organ, department and code, and keeps shop_comm rows even when no
				// cur_stock row matches. A row qualifies when either side changed since the date.
				// A missing stock provider falls back to shop_comm.provider.
				ls_sql = string.Format(@"select
	shop_comm.KD as ID,
    shop_comm.organ as organ,
    shop_comm.depart,
    shop_comm.code,
    sum(cur_stock.amount) as amount,
    sum(cur_stock.sum_cost) as sum_cost,
    ifnull(max(cur_stock.provider),shop_comm.provider) as provider,
    ifnull(max(cur_stock.jyfs),'') as jyfs,
	shop_comm.kd as KD
from shop_comm left join cur_stock on shop_comm.code=cur_stock.code and shop_comm.depart=cur_stock.depart
where 
	(shop_comm.moditime>='{1}' or cur_stock.moditime>='{1}')
	and shop_comm.organ like '{0}%'
group by
     shop_comm.organ,shop_comm.depart,shop_comm.code,shop_comm.provider"
, organ, SqlText(as_lastdate));
				r.AppendLine(ls_sql);
				return r.ToString();
			case "SELLINFO":
				// Sums sold quantity per code for receipts at this organ that have a line modified
				// since the date. The subquery adds sales of items whose commodity_chi id is sold,
				// credited to the commodity_chi code and multiplied by its amount, e.g. 2 sold
				// with amount 6 add 12.
				ls_sql = string.Format(@"select
	sell_waste_day.code,
	sum(sell_waste_day.amount)
	+ ifnull((select sum(s1.amount * commodity_chi.amount) from sell_waste_day s1,commodity_chi where s1.code=commodity_chi.id and commodity_chi.code=sell_waste_day.code),0) as amount
from sell_waste_day inner join sell_waste_day s2 inner join sys_depart 
	on sys_depart.organ='{0}' and s2.moditime>='{1}' and s2.posid=sell_waste_day.posid and s2.receipt=sell_waste_day.receipt and s2.depart=sys_depart.code
where sell_waste_day.type in ('单品销售','退货','赠送','更正')
group by sell_waste_day.code", organ, SqlText(as_lastdate));
				r.AppendLine(ls_sql);
				return r.ToString();
			case "PROVIDER_PASS":
				// This case and the next return without the trailing line break that the cases
				// above append.
				ls_sql = string.Format(@"select * from provider_pass where moditime>='{1}'", organ, SqlText(as_lastdate));
				return ls_sql;
			case "扎帐信息":
			case "扎账信息":
			case "ACCDATE":
				ls_sql = string.Format(@"select * from accdate where moditime>='{1}'", organ, SqlText(as_lastdate));
				return ls_sql;
			default:
				return string.Empty;
			}
			// Guards the metadata query so that an empty table name yields an empty result.
			if (tbname == string.Empty) return string.Empty;
			// Reads the table's column names in colid order, each followed by a comma, and skips
			// names listed in dropcolumn. Line breaks are removed so the names join into one list.
			ls_sql = string.Format(@"select concat(name,',') from syscolumns where tbname='{0}' and name not in ({1}) order by colid", tbname,dropcolumn);
			field_text = sqlconn.GetSQLResult(ls_sql).Replace("\r\n", "").Replace("\n","");
			// The leading comma puts commas on both sides of every name, e.g.
			// ',code,name,moditime,corpid,', so whole names can be matched as ',moditime,'. A list
			// shorter than ten characters after this is taken as a failed lookup and throws with
			// the table name.
			field_text = "," + field_text;
			if (field_text.Length < 10) throw new System.Exception("获取数据库(" + tbname + ")字段出错!");
			switch (as_name) {
			case "库存修正单":
			case "内部领用单":
			case "赠品入库单":
			case "赠品出库单":
			case "批发出库单":
			case "商品报损单":
			case "商品调拨单":
			case "商品退货单":
			case "商品订货单":
			case "商品验收单":
			case "成本调整单":
			case "销售成本调整单":
			case "商品配送单":
			case "商品报溢单":
				// Rows are chosen by bill_type equal to the name and by an id starting with
				// as_bill. The moditime test is added only when the table has that column.
				s_bill = string.Format(" where bill_type='{0}' and id like '{1}%' ", as_name,SqlText(as_bill));
				if (field_text.ToLower().IndexOf(",moditime,") >= 0) s_bill += string.Format(" and moditime>='{0}' ", SqlText(as_lastdate));
				break;
			case "商品退库单":
				// Takes three bill types whose import department belongs to organ_code, again with
				// the as_bill id prefix.
				s_bill = string.Format(" where bill_type in ('商品退库单','商品调拨单','商品配送单') and import in (select code from sys_depart where organ_code='{1}') and id like '{2}%' ", as_name, organ_code, SqlText(as_bill));
				if (field_text.ToLower().IndexOf(",moditime,") >= 0) s_bill += string.Format(" and moditime>='{0}' ", SqlText(as_lastdate));
				break;
			default:
				// Other names, including bill names absent from both lists above, are filtered
				// only by moditime, and only when the column exists.
				if (field_text.ToLower().IndexOf(",moditime,") >= 0) s_bill = string.Format(" where moditime>='{0}' ",SqlText(as_lastdate));
				break;
			}
			if (as_sqlpre != string.Empty) s_bill += as_sqlpre;
			// This must run after the moditime checks above, because it removes moditime from the
			// select list. The next line swaps corpid for the caller's value as a constant, so the
			// output carries as_corpid.
			field_text = field_text.ToLower().Replace(",moditime,", ",");
			field_text =field_text.Replace(",corpid,", string.Format(",'{0}' as corpid,",SqlText(as_corpid)));
			// Strips the leading and trailing commas, e.g. ',code,name,' becomes 'code,name'.
			field_text = field_text.Substring(1, field_text.Length - 2);
			s_bill += ls_where;
			if (is_where != string.Empty) s_bill += is_where;
			// The parent statement ends with ';' and a line break so that a child statement can
			// follow in the same text.
			ls_sql = string.Format("select {0} from {1} {2} {3};\r\n", field_text, tbname, s_bill, as_where);
			r.Append(ls_sql);
			if (tbname2 != string.Empty) {
				ls_sql = string.Format(@"select concat(name,',') from syscolumns where tbname='{0}' and name not in ({1}) order by colid", tbname2, dropcolumn);
				field_text = sqlconn.GetSQLResult(ls_sql).Replace("\r\n", "").Replace("\n","");
				field_text = "," + field_text.ToLower();
				if (field_text.Length < 10) throw new System.Exception("获取数据库字段出错!");
				field_text = field_text.Replace(",corpid,", string.Format(",'{0}' as corpid,",SqlText(as_corpid)));
				field_text = field_text.Substring(1, field_text.Length - 2);
				// Child rows are those whose id appears in the parent rows picked by the same
				// s_bill and as_where. This keeps header and detail matched.
				ls_sql = string.Format("select {0} from {2} where id in (select id from {1} {3} {4});", field_text, tbname, tbname2, s_bill, as_where);
				r.AppendLine(ls_sql);
			}
			return r.ToString();
		}

		/// <summary>
		/// Lists organs whose nature is not 4 and whose state is '正常', ordered by code, as rows
		/// from GetSQLJSon.
		/// </summary>
		public override System.Collections.Generic.List<g.xdic> GetServerList(IForestConnection hc) {
			string ls_sql = string.Empty;
			ls_sql = string.Format(@"select 
					CORPID,
					BRANCH_ID,
					CODE,
					NAME,
					nature,
					STATE
				from sys_organ
				where nature<>4 and state='正常'
				order by code", corpid);
			System.Collections.Generic.List<g.xdic> dtResult=hc.GetSQLJSon(ls_sql);
			return dtResult;
		}

		/// <summary>
		/// Runs up_exchange_process with the base corpid, the given bill id and an empty third
		/// argument. Any return of zero or more counts as success.
		/// </summary>
		public override bool DataExchangeProcess(IForestConnection hc, string as_billid) {
			string ls_sql = string.Format(@"execute up_exchange_process '{0}','{1}',''", corpid,SqlText(as_billid));
			return hc.ExecuteProc(ls_sql) >= 0;
		}
	}
}
