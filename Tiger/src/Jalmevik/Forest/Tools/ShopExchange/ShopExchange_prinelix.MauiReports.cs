/*
 * Builds SQL SELECT text for three lookups (sales totals, stock totals and bill headers), passes
 * it with " limit 1000" to hc.GetSQLJSon and returns the resulting list. GetMauiReport and
 * GetMauiStockInfo share one pattern. A map ff ties each groupable key to an SQL expression, and
 * the keys named in group_fs, plus one implied by cxfs, become both select columns and group by
 * columns. Filters from rs are split into main-table conditions, merged by
 * base_function.gf_add_where, and commodity conditions, spliced into the join's ON clause through
 * a {0} placeholder. GetMauiBillInfo instead picks a header and detail table pair from the window
 * key and filters the header table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;

namespace Jalmevik.Forest.Tools.ShopExchange
{
    public partial class ShopExchange_prinelix : ShopExchange
    {
        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal by doubling backslashes and single
        /// quotes, so O'Ne\x becomes O''Ne\\x; callers only pass values already checked to be
        /// non-null, since ToString on null would throw.
        /// </summary>
        private static string SqlText(object value)
        {
            return value.ToString().Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Sums amount, cost, price and margin from account rows joined to commodity, restricted to
        /// the two resume values in the fixed where clause, grouped by the keys the caller selects
        /// and filtered by the remaining entries of rs.
        /// </summary>
        public List<xdic> GetMauiReport(IForestConnection hc, xdic rs)
        {
            string sqlstr = string.Empty;
            string wheres = string.Empty;
            string wherec = string.Empty;
            string tmps = string.Empty;
            string cxfs = string.Empty;

            StringBuilder fields = new StringBuilder();
            StringBuilder groupby = new StringBuilder();
            string wherec1 = string.Empty;
            string order = string.Empty;

            //查询方式
            cxfs = rs.GetString("cxfs");
            // order is appended verbatim after the group by, so it must be a complete clause such
            // as "order by amount desc".
            order = rs.GetString("order");


            //数据源字段
            xdic ff = new xdic();
            // Each key is a name a caller may group by; its value is the SQL expression used both
            // as the aliased select column and in group by.
            ff["busdate"] = "account.busdate";
            ff["organ"] = "account.organ";
            ff["depart"] = "account.depart";
            ff["code"] = "account.code";
            ff["barcode"] = "commodity.main_barcode";
            ff["name"] = "commodity.name";
            ff["spec"] = "commodity.spec";
            ff["unit"] = "commodity.unit";
            ff["sort"] = "commodity.sort";
            // bigsort and middlesort are the first 2 and 4 characters of the commodity sort code,
            // so sort 010203 groups as 01 and 0102.
            ff["bigsort"] = "substring(commodity.sort,1,2)";
            ff["middlesort"] = "substring(commodity.sort,1,4)";
            ff["provider"] = "account.provider";

            // A positive sortlen shortens the sort grouping to that many leading characters, so
            // sortlen 6 gives substring(commodity.sort,1,6); zero, negative or a missing sortlen
            // keeps the full sort code.
            if (rs.ContainsKey("sortlen") && rs.GetInt32("sortlen") > 0)
            {
                ff["sort"] = string.Format("substring(commodity.sort,1,{0})", rs["sortlen"]);
            }

            //分组条件
            tmps = rs.GetString("group_fs");
            // The query mode adds one grouping key on top of group_fs; a cxfs value not listed
            // here adds nothing, leaving group_fs alone to decide the columns.
            switch (cxfs)
            {
                case "供应商销售统计":
                    tmps += ",provider,"; break;
                case "大类":
                case "大类查询":
                case "按大类统计":
                    tmps += ",bigsort,"; break;
                case "中类":
                case "中类查询":
                case "按中类统计":
                    tmps += ",middlesort,"; break;
                case "类别":
                case "明细类别":
                case "明细类别查询":
                case "按明细类别统计":
                    tmps += ",sort,"; break;
                case "部门":
                case "按部门统计":
                    tmps += ",depart,"; break;
            }

            // Wrapping in commas lets every key be matched as ",key,", so group_fs "organ" with
            // cxfs for the big-category mode becomes ",organ,bigsort,," and selects organ and
            // bigsort.
            tmps = "," + tmps + ",";

            //自由组合字段
            foreach (var ss in ff)
            {
                // Both sides are lowercased, so group_fs "Organ" still matches; keys absent from
                // the list produce neither a column nor a group by entry.
                if (tmps.ToLower().IndexOf(("," + ss.Key + ",").ToLower()) < 0)
                {
                    continue;
                }

                // Each select line keeps its trailing comma because the aggregate columns always
                // follow.
                sqlstr = ss.Value.ToString() + " as " + ss.Key + ",";
                fields.AppendLine(sqlstr);

                sqlstr = ss.Value.ToString() + ",";
                groupby.AppendLine(sqlstr);
            }

            // Removes the final three characters so the list ends on an expression; with a
            // two-character Environment.NewLine, as on Windows, those are the last comma and line
            // break.
            if (groupby.Length > 3)
                groupby.Length = groupby.Length - 3;

            // sum_ml is the margin, price minus cost summed over the grouped rows.
            sqlstr = @"
				sum(account.amount) as amount,
				sum(account.sum_cost) as sum_cost,
				sum(account.sum_price) as sum_price,
				sum(account.sum_price - account.sum_cost) as sum_ml";

            // {0} sits at the start of the ON clause and is filled later with the commodity
            // conditions in wherec1, or with nothing.
            sqlstr = @"select 
" + fields.ToString() + sqlstr + " from account inner join commodity on {0} account.code=commodity.code where account.resume in ('销售','销售退货') ";
            // The group by is attached here, before gf_add_where merges the main-table conditions
            // below.
            if (groupby.Length > 3)
                sqlstr += " group by " + groupby.ToString();


            //过滤条件
            var roWHEREs = from s in rs
                           orderby s.Key.ToLower() == "card_face" && s.Value != null && s.Value.ToString() != string.Empty ? 0 : 1,
                              s.Key.ToLower() == "card_id" && s.Value != null && s.Value.ToString() != string.Empty ? 0 : 1,
                              s.Key.ToLower() == "receipt" && s.Value != null && s.Value.ToString().Length >= 8 ? 0 : 1,
                              s.Key.ToLower() == "code" && s.Value != null && s.Value.ToString().Length >= 8 ? 0 : 1,
                              s.Value is DateTime ? 0 : 1,
                              s.Key.ToLower() == "startdate" ? 0 : 1,
                              s.Key.ToLower() == "enddate" ? 0 : 1,
                              s.Key.ToLower() == "code" ? 0 : 1,
                              s.Key.ToLower() == "card_face" ? 0 : 1,
                              s.Key.ToLower() == "provider" ? 0 : 1,
                              s.Key.EndsWith("1") ? 0 : 1,
                              s.Key
                           select s;

            // The ordering only fixes the sequence in which conditions are appended: non-empty
            // card keys, long receipt and code values, DateTime values, dates, code, card_face,
            // provider and keys ending in 1 come first, and ties fall back to key order.
            foreach (var ss in roWHEREs)
            {
                // Null and empty values are skipped, so an empty filter field imposes no
                // condition.
                if (ss.Value == null || ss.Value.ToString() == string.Empty)
                {
                    continue;
                }
                // Matching is on the lowercased key, but the column name is built from ss.Key as
                // given; keys with no case here (cxfs, group_fs, order and the like) add no
                // condition.
                switch (ss.Key.ToLower())
                {
                    // Both date bounds are inclusive and compared as quoted text against
                    // account.busdate.
                    case "startdate":
                        wherec += string.Format(" and account.busdate>='{0}' ", SqlText(ss.Value)); break;
                    case "enddate":
                        wherec += string.Format(" and account.busdate<='{0}' ", SqlText(ss.Value)); break;
                    case "provider":
                    case "organ":
                    case "depart":
                        // One value gives an equality test; a comma-separated value gives an IN
                        // list.
                        if (ss.Value.ToString().IndexOf(",") < 0)
                        {
                            wherec += string.Format(" and account.{0}='{1}' ", ss.Key, SqlText(ss.Value));
                        }
                        else
                        {
                            // Apostrophes are stripped before escaping, then the value is split
                            // and re-quoted, so A01,A02 becomes 'A01','A02'.
                            var rows = SqlText(ss.Value.ToString().Replace("'", "")).Split(',');
                            wheres = "'" + string.Join("','", rows) + "'";
                            wherec += string.Format(" and account.{0} in ({1}) ", ss.Key, wheres);
                        }
                        break;
                    // A single code is a prefix match, so 0101 selects every code starting with
                    // 0101.
                    case "code":
                        if (ss.Value.ToString().IndexOf(",") < 0)
                        {
                            wherec += string.Format(" and account.{0} like '{1}%' ", ss.Key, SqlText(ss.Value));
                        }
                        else
                        {
                            var rows = SqlText(ss.Value.ToString().Replace("'", "")).Split(',');
                            wheres = "'" + string.Join("','", rows) + "'";
                            wherec += string.Format(" and account.{0} in ({1}) ", ss.Key, wheres);
                        }
                        break;
                    // Commodity-side conditions go to wherec1, which ends up in the join's ON
                    // clause rather than the where clause.
                    case "sort":
                        if (ss.Value.ToString().IndexOf(",") < 0)
                        {
                            wherec1 += string.Format(" and commodity.{0} like '{1}%' ", ss.Key, SqlText(ss.Value));
                        }
                        else
                        {
                            var rows = SqlText(ss.Value.ToString().Replace("'", "")).Split(',');
                            wheres = "'" + string.Join("','", rows) + "'";
                            wherec1 += string.Format(" and commodity.{0} in ({1}) ", ss.Key, wheres);
                        }
                        break;
                    // Name matches anywhere in commodity.name.
                    case "name":
                        wherec1 += string.Format(" and commodity.{0} like '%{1}%' ", ss.Key, SqlText(ss.Value)); break;
                    // Matches any barcode recorded for the item in comm_barcode that contains the
                    // text, not only main_barcode.
                    case "barcode":
                        wherec1 += string.Format(@" and exists(select 1 from comm_barcode where comm_barcode.barcode like '%{1}%' and comm_barcode.code=commodity.code) ", ss.Key, SqlText(ss.Value));
                        break;
                    // Excludes rows whose commodity sort starts with, or whose department equals,
                    // a subapp_id that operator_pur lists for this operator and the instance's
                    // organ_code with the given type and state values.
                    case "operator":
                        wherec1 += string.Format(@" and not exists(select 1 from operator_pur where operator_pur.operator='{0}' and operator_pur.organ='{1}' and operator_pur.type='类别' and operator_pur.state='禁用' and commodity.sort like concat(operator_pur.subapp_id,'%'))
 and not exists(select 1 from operator_pur where operator_pur.operator='{0}' and operator_pur.organ='{1}' and operator_pur.type='部门' and operator_pur.state='禁用' and operator_pur.subapp_id=account.depart) 
", SqlText(ss.Value), organ_code);
                        break;
                }
            }

            // 完成SQL语句
            if (wherec != string.Empty)
                sqlstr = base_function.gf_add_where(sqlstr, wherec);

            // wherec1 starts with " and", which is cut off and re-added at the end so it joins the
            // fixed join test: " and commodity.sort like '01%' " becomes " commodity.sort like
            // '01%'  and ".
            if (wherec1 != string.Empty)
            {

                wherec1 = wherec1.Trim().StartsWith("and ") ? wherec1.Substring(4) : wherec1;
                wherec1 += " and ";
            }
            // Fills the {0} placeholder; when there are no commodity conditions it becomes empty
            // and the ON clause is just the code match.
            sqlstr = string.Format(sqlstr, wherec1);

            if (order != string.Empty)
                sqlstr += " " + order;

            //查询资料

            Console.WriteLine("s:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // The row count is capped at 1000 whatever the filters are.
            var rows1 = hc.GetSQLJSon(sqlstr + " limit 1000");
            // Together with the line before it, prints a millisecond timestamp so the gap shows
            // how long GetSQLJSon took.
            Console.WriteLine("s:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            return rows1;
        }

        /// <summary>
        /// Totals current stock from cur_stock joined to commodity with the same key, grouping and
        /// filter scheme as GetMauiReport, but without date filters. Rows with zero amount are
        /// excluded only when some main-table condition exists, because the amount&lt;&gt;0 test is
        /// merged together with wherec.
        /// </summary>
        public List<xdic> GetMauiStockInfo(IForestConnection hc, xdic rs)
        {
            string sqlstr = string.Empty;
            string wheres = string.Empty;
            string wherec = string.Empty;
            string tmps = string.Empty;
            string cxfs = string.Empty;

            StringBuilder fields = new StringBuilder();
            StringBuilder groupby = new StringBuilder();
            string wherec1 = string.Empty;

            //查询方式
            cxfs = rs.GetString("cxfs");


            //数据源字段
            xdic ff = new xdic();
            // Same key map as the sales report over cur_stock columns, with nature added and no
            // busdate.
            ff["organ"] = "cur_stock.organ";
            ff["depart"] = "cur_stock.depart";
            ff["code"] = "cur_stock.code";
            ff["barcode"] = "commodity.main_barcode";
            ff["name"] = "commodity.name";
            ff["spec"] = "commodity.spec";
            ff["unit"] = "commodity.unit";
            ff["sort"] = "commodity.sort";
            ff["bigsort"] = "substring(commodity.sort,1,2)";
            ff["middlesort"] = "substring(commodity.sort,1,4)";
            ff["provider"] = "cur_stock.provider";
            ff["nature"] = "commodity.nature";

            //分组条件
            tmps = rs.GetString("group_fs");
            // The product modes add a whole set of keys at once, giving one row per organ and
            // commodity.
            switch (cxfs)
            {
                case "供应商统计":
                case "供应商汇总":
                    tmps += ",provider,";
                    break;
                case "大类":
                case "大类查询":
                case "按大类统计":
                    tmps += ",bigsort,";
                    break;
                case "中类":
                case "中类查询":
                case "按中类统计":
                    tmps += ",middlesort,";
                    break;
                case "类别":
                case "明细类别":
                case "明细类别查询":
                case "按明细类别统计":
                    tmps += ",sort,";
                    break;
                case "商品":
                case "商品汇总":
                    tmps += ",organ,code,barcode,name,spec,unit,sort,nature,";
                    break;
            }

            // Same comma wrapping as the sales report, so each key is matched as ",key,".
            tmps = "," + tmps + ",";

            //自由组合字段
            foreach (var ss in ff)
            {
                // Case-insensitive membership test on the wrapped key list; only listed keys
                // become columns.
                if (tmps.ToLower().IndexOf(("," + ss.Key + ",").ToLower()) < 0)
                {
                    continue;
                }

                sqlstr = ss.Value.ToString() + " as " + ss.Key + ",";
                fields.AppendLine(sqlstr);

                sqlstr = ss.Value.ToString() + ",";
                groupby.AppendLine(sqlstr);
            }

            // Trims the list's last comma and line break under a two-character
            // Environment.NewLine.
            if (groupby.Length > 3)
                groupby.Length = groupby.Length - 3;

            // costprice is total cost divided by total amount. The provider column is taken from a
            // correlated subquery that picks, for the row's code and organ, the provider with the
            // largest summed amount.
            sqlstr = @"
				sum(cur_stock.amount) as amount,
				sum(cur_stock.sum_cost) as sum_cost,
				sum(cur_stock.sum_price) as sum_price,
				sum(cur_stock.sum_cost) / sum(cur_stock.amount) as costprice,
				sum(cur_stock.sum_price - cur_stock.sum_cost) as sum_ml,
				(select c1.provider from   cur_stock    c1 where c1.code=cur_stock.code and c1.organ=cur_stock.organ group by c1.provider order by sum(c1.amount) desc limit 1) as provider";

            // Unlike the sales query there is no fixed where clause; {0} again takes the commodity
            // conditions.
            sqlstr = @"select 
" + fields.ToString() + sqlstr + " from cur_stock inner join commodity on {0} cur_stock.code=commodity.code ";

            //过滤条件
            var roWHEREs = from s in rs
                           orderby s.Key.ToLower() == "card_face" && s.Value != null && s.Value.ToString() != string.Empty ? 0 : 1,
                              s.Key.ToLower() == "card_id" && s.Value != null && s.Value.ToString() != string.Empty ? 0 : 1,
                              s.Key.ToLower() == "receipt" && s.Value != null && s.Value.ToString().Length >= 8 ? 0 : 1,
                              s.Key.ToLower() == "code" && s.Value != null && s.Value.ToString().Length >= 8 ? 0 : 1,
                              s.Value is DateTime ? 0 : 1,
                              s.Key.ToLower() == "code" ? 0 : 1,
                              s.Key.ToLower() == "card_face" ? 0 : 1,
                              s.Key.ToLower() == "provider" ? 0 : 1,
                              s.Key.EndsWith("1") ? 0 : 1,
                              s.Key
                           select s;

            // Same condition ordering as the sales report minus the date keys, since startdate and
            // enddate have no case below.
            foreach (var ss in roWHEREs)
            {
                if (ss.Value == null || ss.Value.ToString() == string.Empty)
                {
                    continue;
                }
                switch (ss.Key.ToLower())
                {
                    // Here provider, organ and depart match by prefix, so organ 01 also selects
                    // 0101; a comma-separated value becomes an exact IN list.
                    case "provider":
                    case "organ":
                    case "depart":
                        if (ss.Value.ToString().IndexOf(",") < 0)
                        {
                            wherec += string.Format(" and cur_stock.{0} like '{1}%' ", ss.Key, SqlText(ss.Value));
                        }
                        else
                        {
                            var rows = SqlText(ss.Value.ToString().Replace("'", "")).Split(',');
                            wheres = "'" + string.Join("','", rows) + "'";
                            wherec += string.Format(" and cur_stock.{0} in ({1}) ", ss.Key, wheres);
                        }
                        break;
                    // A single code is a prefix match; a list is exact.
                    case "code":
                        if (ss.Value.ToString().IndexOf(",") < 0)
                        {
                            wherec += string.Format(" and cur_stock.{0} like '{1}%' ", ss.Key, SqlText(ss.Value));
                        }
                        else
                        {
                            var rows = SqlText(ss.Value.ToString().Replace("'", "")).Split(',');
                            wheres = "'" + string.Join("','", rows) + "'";
                            wherec += string.Format(" and cur_stock.{0} in ({1}) ", ss.Key, wheres);
                        }
                        break;
                    // A single sort is a prefix match on commodity.sort; a list is an exact IN on
                    // the whole code.
                    case "sort":
                        if (ss.Value.ToString().IndexOf(",") < 0)
                        {
                            wherec1 += string.Format(" and commodity.{0} like '{1}%' ", ss.Key, SqlText(ss.Value));
                        }
                        else
                        {
                            var rows = SqlText(ss.Value.ToString().Replace("'", "")).Split(',');
                            wheres = "'" + string.Join("','", rows) + "'";
                            wherec1 += string.Format(" and commodity.{0} in ({1}) ", ss.Key, wheres);
                        }
                        break;
                    // A single name matches anywhere in the text; a comma-separated value requires
                    // exact names.
                    case "name":
                        if (ss.Value.ToString().IndexOf(",") < 0)
                        {
                            wherec1 += string.Format(" and commodity.{0} like '%{1}%' ", ss.Key, SqlText(ss.Value));
                        }
                        else
                        {
                            var rows = SqlText(ss.Value.ToString().Replace("'", "")).Split(',');
                            wheres = "'" + string.Join("','", rows) + "'";
                            wherec1 += string.Format(" and commodity.{0} in ({1}) ", ss.Key, wheres);
                        }
                        break;
                    // A single barcode is a contains match over comm_barcode inside the ON clause.
                    case "barcode":
                        if (ss.Value.ToString().IndexOf(",") < 0)
                        {
                            wherec1 += string.Format(@" and exists(select 1 from comm_barcode where comm_barcode.barcode like '%{1}%' and comm_barcode.code=commodity.code) ", ss.Key, SqlText(ss.Value));
                        }
                        else
                        {
                            var rows = SqlText(ss.Value.ToString().Replace("'", "")).Split(',');
                            wheres = "'" + string.Join("','", rows) + "'";
                            // A list instead filters cur_stock.code in the main where clause
                            // through exact barcode matches.
                            wherec += string.Format(@" and cur_stock.code in (select code from comm_barcode where barcode in ({1})) ", ss.Key, wheres);
                        }
                        break;
                    // Same operator exclusion as the sales report, with the department taken from
                    // cur_stock.depart.
                    case "operator":
                        wherec1 += string.Format(@" and not exists(select 1 from operator_pur where operator_pur.operator='{0}' and operator_pur.organ='{1}' and operator_pur.type='类别' and operator_pur.state='禁用' and commodity.sort like concat(operator_pur.subapp_id,'%'))
 and not exists(select 1 from operator_pur where operator_pur.operator='{0}' and operator_pur.organ='{1}' and operator_pur.type='部门' and operator_pur.state='禁用' and operator_pur.subapp_id=cur_stock.depart) 
", SqlText(ss.Value), organ_code);
                        break;
                }
            }

            // 完成SQL语句
            if (wherec != string.Empty)
                sqlstr = base_function.gf_add_where(sqlstr, wherec + " and cur_stock.amount<>0");

            if (wherec1 != string.Empty)
            {
                // Strips the leading " and" and appends " and " so the text fits before the code
                // match in the ON clause.
                wherec1 = wherec1.Trim().StartsWith("and ") ? wherec1.Substring(4) : wherec1;
                wherec1 += " and ";
            }
            // Fills the ON clause placeholder with the commodity conditions, or with nothing.
            sqlstr = string.Format(sqlstr, wherec1);

            // Here the group by is appended after the where text and the placeholder are filled.
            if (groupby.Length > 3)
                sqlstr += " group by " + groupby.ToString();

            //查询资料
            var rows1 = hc.GetSQLJSon(sqlstr + " limit 1000");
            return rows1;
        }

        /// <summary>
        /// Lists bill headers for the window's bill kind, each with its billdata_info totals and a
        /// count of detail rows, filtered by date, provider, organ, id and bill type.
        /// </summary>
        public List<xdic> GetMauiBillInfo(IForestConnection hc, xdic rs)
        {
            string sqlstr = string.Empty;
            string wheres = string.Empty;
            string wherec = string.Empty;
            string tmps = string.Empty;

            string windows = string.Empty;
            string tbname = string.Empty;
            string tbname1 = string.Empty;
            string sfield = string.Empty;

            //查询方式
            windows = rs.GetString("window").ToLower();
            // The lowercased window value selects the header table, the detail table and, for most
            // windows, a fixed bill type label.
            switch (windows)
            {
                case "w_bill_agio_ant"://商品特价促销单
                    tbname1 = "adjust_chi";
                    tbname = "adjust_fath";
                    tmps = "商品特价促销单";
                    break;
                case "w_bill_msadjust_ant"://商品价格调整单
                    tbname1 = "adjust_chi";
                    tbname = "adjust_fath";
                    tmps = "商品价格调整单";
                    break;
                case "w_bill_order_ant"://商品订货单
                    tbname1 = "billdata_chi";
                    tbname = "billdata_fath";
                    tmps = "商品订货单";
                    break;
                case "w_bill_reced_ant"://商品退货单
                    tbname1 = "billdata_chi";
                    tbname = "billdata_fath";
                    tmps = "商品退货单";
                    break;
                case "w_bill_accept_ant"://商品验收单
                    tbname1 = "billdata_chi";
                    tbname = "billdata_fath";
                    tmps = "商品验收单";
                    break;
                case "w_bill_sendapply_ant"://门店要货申请单
                    tbname1 = "billdata_chi";
                    tbname = "billdata_fath";
                    tmps = "门店要货申请单";
                    break;
                case "w_bill_buy"://门店采货单
                case "w_bill_itembuy":
                    tbname1 = "billdata_chi";
                    tbname = "billdata_fath";
                    tmps = "商品采货单";
                    break;
                case "w_bill_balance_ant"://厂商结算单
                    tbname1 = "balance_chi";
                    tbname = "balance_fath";
                    tmps = "厂商结算单";
                    break;
                // No label is set for this window, so any bill_type given by the caller still
                // applies.
                case "w_bill_costadjust_ant"://商品成本调整单
                    tbname1 = "costadjust_chi";
                    tbname = "costadjust_fath";
                    break;
                case "w_bill_fee_prov_ant"://厂商费用单
                    tbname1 = "fee_chi";
                    tbname = "fee_fath";
                    break;
                case "w_bill_commodity_ant"://商品基础信息
                case "w_bill_commodity":
                    tbname1 = "commodity_req_chi";
                    tbname = "commodity_req_fath";
                    break;
                // Other windows take the header table from rs tbname with all characters other
                // than letters, digits, underscores and dots removed; the detail table swaps .fath
                // for .chi, so erp.fath pairs with erp.chi, and a name without .fath uses the same
                // table for both.
                default:
                    tbname = new string(rs.GetString("tbname").Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '.').ToArray());
                    tbname1 = tbname.Replace(".fath", ".chi");
                    break;
            }
            // Only these two header tables contribute extra columns through the {2} slot; all
            // others leave it empty.
            if (tbname == "adjust_fath")
            {
                sfield = string.Format(@"{0}.billid,", tbname);
            }
            else if (tbname == "billdata_fath")
            {
                // The organ column uses the header's organ when it is non-empty, otherwise the
                // organ of the sys_depart row whose code equals import, otherwise the header organ
                // again.
                sfield = string.Format(@"{0}.billid,
					{0}.sort,
					(case when ifnull({0}.organ,'')<>'' then {0}.organ when ifnull({0}.import,'')<>'' then (select organ from sys_depart where sys_depart.code={0}.import limit 1) else {0}.organ end) as organ,", tbname);
            }
            // The left join keeps bills without a billdata_info row. nums counts detail rows
            // sharing id and corpid, and "id<>''" gives gf_add_where an existing where clause to
            // extend.
            sqlstr = string.Format(@"select
	{0}.corpid,
	{0}.id,
	{0}.provider,
	{0}.contractid,
	{2}
	{0}.organ_code as organ,
	{0}.busdate,
	{0}.manager,
	{0}.verifier,
	{0}.treasurer,
	{0}.operator,
	{0}.recdate,
	{0}.remark,
	{0}.ver_date,
	{0}.bill_type,
	{0}.organ_code,
	bc.amount,
	bc.sum_cost,
	bc.sum_price,
	bc.reced_price,
	(select count(*) from {1} where {1}.id={0}.id and {1}.corpid={0}.corpid) as nums
from {0} left join billdata_info bc on bc.id={0}.id and bc.corpid={0}.corpid
where {0}.id<>''", tbname, tbname1, sfield);
            //特殊单据
            if (tmps != string.Empty)
                rs["bill_type"] = tmps;


            //过滤条件
            var roWHEREs = from s in rs
                           orderby s.Key.ToLower() == "card_face" && s.Value != null && s.Value.ToString() != string.Empty ? 0 : 1,
                              s.Key.ToLower() == "card_id" && s.Value != null && s.Value.ToString() != string.Empty ? 0 : 1,
                              s.Key.ToLower() == "receipt" && s.Value != null && s.Value.ToString().Length >= 8 ? 0 : 1,
                              s.Key.ToLower() == "code" && s.Value != null && s.Value.ToString().Length >= 8 ? 0 : 1,
                              s.Value is DateTime ? 0 : 1,
                              s.Key.ToLower() == "startdate" ? 0 : 1,
                              s.Key.ToLower() == "enddate" ? 0 : 1,
                              s.Key.ToLower() == "code" ? 0 : 1,
                              s.Key.ToLower() == "card_face" ? 0 : 1,
                              s.Key.ToLower() == "provider" ? 0 : 1,
                              s.Key.EndsWith("1") ? 0 : 1,
                              s.Key
                           select s;

            // Before this loop the window's fixed label, when there is one, was written into
            // rs["bill_type"], which overwrites any caller value and changes the caller's
            // dictionary.
            foreach (var ss in roWHEREs)
            {
                // Null and empty values are skipped, so they add no condition.
                if (ss.Value == null)
                {
                    continue;
                }
                else if (ss.Value.ToString() == string.Empty)
                {
                    continue;
                }
                string[] datas;
                switch (ss.Key.ToLower())
                {

                    // The start bound is inclusive on recdate.
                    case "startdate":
                        wherec += string.Format(" and {0}.recdate>='{1}' ", tbname, SqlText(ss.Value)); break;
                    // Adding one day and using < makes the end date cover its whole day: an
                    // enddate of day D admits records up to the start of D+1.
                    case "enddate":
                        wherec += string.Format(" and {0}.recdate<date_add('{1}',interval 1 day) ", tbname, SqlText(ss.Value)); break;
                    // These keys always become IN lists, even with one value, so P1 gives in
                    // ('P1') and P1,P2 gives in ('P1','P2').
                    case "provider":
                    case "organ":
                    case "id":
                        datas = SqlText(ss.Value).Split(',');
                        wheres = "'" + string.Join("','", datas) + "'";
                        wherec += string.Format(" and {0}.{1} in ({2}) ", tbname, ss.Key, wheres);
                        break;
                    // A comma-separated bill_type selects several bill types at once.
                    case "bill_type":
                        wheres = "'" + string.Join("','", SqlText(ss.Value).Split(',')) + "'";
                        wherec += string.Format(" and {0}.bill_type in ({1}) ", tbname, wheres); break;
                    case "where"://自定义过滤条件
                        wherec += ss.Value.ToString(); break;
                }
            }

            // 完成SQL语句
            sqlstr = base_function.gf_add_where(sqlstr, wherec);

            //查询资料
            var rows = hc.GetSQLJSon(sqlstr + " limit 1000");
            // gf_add_where is called even when wherec is empty, and at most 1000 rows come back.
            return rows;
        }
    }
}
