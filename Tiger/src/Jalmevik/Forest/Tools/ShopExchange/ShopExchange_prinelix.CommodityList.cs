/*
 * Turns each requested barcode or search term into matching commodity rows, adds stock and
 * promotion data to those rows, and separately checks that a device is registered.
 * GetCommodityList walks the request rows and tries a fixed series of lookups in order: exact
 * code, barcode table, prefix markers, PLU, barcode suffix, scale codes, provider code and finally
 * a fuzzy search. The first lookup that matches builds a where fragment, which is merged into the
 * base SQL with gf_add_where, after which the ORDER BY and the cur_stock filter are rebuilt. When
 * a search returns 1 to 19 rows, GetCommodityExtInfo puts stock_info and pop_info lists on the
 * request row, and these are merged into each result row. CheckDeviceInfo runs on its own through
 * the hc connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using G = global::g;

namespace Jalmevik.Forest.Tools.ShopExchange
{
	public partial class ShopExchange_prinelix : ShopExchange
	{
		/// <summary>
		/// Reads reqData, sql, depart, condition, appname, ModuleName and provider from dic.
		/// Results are written back onto each request row as CommodityInfo, barcode, ab_choose and
		/// code, and the same dic is returned.
		/// </summary>
		public override G.xdic GetCommodityList(IForestConnection sc, G.xdic dic, G.xdicstring __config = null)
		{
			//定义字符串变量
			string sql = string.Empty;
			// dwsql holds the where fragment for the current row. After the search it is reused
			// for the cur_stock conditions.
			string dwsql = string.Empty;
			string sql_rtn = string.Empty;
			string iv_plutm = string.Empty;
			string lv_commitem = string.Empty;
			string lv_depart_no = string.Empty;
			string lv_barcode = string.Empty;
			string subviewname = string.Empty;
			//定义数值变量
			int live_num = 0;
			int count = 0;
			// This caps the fuzzy search count. Prefix, provider and category searches raise it to
			// 10000, and it keeps that value for the later rows of the same call.
			int page_records = 1000;
			//记录集变量
			object[] reqData = null;
			//对象变量
			System.Data.IDataReader reader = null;
			SQLDbConnection sqlca = sc as SQLDbConnection;
			if (sqlca == null) throw new Exception("a");
			//get parameter
			if (__config != null)
			{
				// A supplied config replaces sys_config. The scale-code step reads hjtm_fs from
				// it.
				sys_config = __config;
			}
			// Three shapes are accepted. A single dictionary is wrapped as a one-element array.
			object req_detail = dic["reqData"];
			if (req_detail is object[])
			{
				reqData = req_detail as object[];
			}
			else if (req_detail is List<object>)
			{
				reqData = (req_detail as List<object>).ToArray();
			}
			else if (req_detail is G.xdic)
			{
				reqData = new object[] { req_detail };
			}
			// When the request has no sql string, CommoditySql is used as the base query.
			sql = dic["sql"] as string ?? CommoditySql;
			// A department of "卖场" becomes "%", so the department preference in the ORDER BY
			// matches any department.
			lv_depart_no = dic.GetString("depart") == "卖场" ? "%" : SqlText(dic.GetString("depart"));
			// The condition is lowercased here and appended only when it starts with " and ".
			subviewname = dic.GetString("condition").ToLower();// 用来做查询商品条件 like "|order code desc,name asc|and (profile='鲜活商品' or comm_class1 in (1,2))"
			if (string.IsNullOrEmpty(sql))
				throw new ServerWarningException("无效的请求参数sql!");
			// For these callers, results are limited to commodities that have a provider_price row
			// for the requested provider.
			if (dic.GetString("appname").ToLower() == "cuckoo" || dic.GetString("ModuleName") == "正禾超供")
				subviewname += string.Format(" and exists(select 1 from provider_price where provider_price.provider='{0}' and provider_price.code=commodity.code) ", SqlText(dic.GetString("provider")));
			// 取出单品数据
			foreach (G.xdic req_row in reqData)
			{
				// lv_barcode is reset for each row, so a barcode matched for one row is not
				// reported on the next.
				lv_barcode = string.Empty;
				// An entry that is empty after escaping and trimming is skipped.
				iv_plutm = SqlText(req_row.GetString("reqBarCode").Trim());
				if (iv_plutm.Length < 1)
				{
					continue;
				}
				//各种类型条码的处理逻辑
				sql = dic["sql"] as string ?? CommoditySql;
				//1.商品编码在commodity中存在，则将查询逻辑赋值给查询条件字符串			
				sql_rtn = string.Format("select 1 from commodity where  code='{0}' and state<>'删除'", iv_plutm);
				// An exact commodity code that is not deleted takes priority over every other
				// reading of the term.
				if (sqlca.Exists(sql_rtn))
				{
					dwsql = string.Format(" and commodity.code='{0}' ", iv_plutm);
				}
				else
				{
					//2.商品条码在comm_barcode中存在，则将查询逻辑赋值给查询条件字符串
					sql_rtn = string.Format("select 1 from comm_barcode where barcode='{0}'", iv_plutm);
					if (sqlca.Exists(sql_rtn))
					{
						lv_barcode = iv_plutm;
						// The base SQL's "AS BARCODE," column becomes barcode1, and the scanned
						// barcode is added as a literal barcode column. The match ignores case,
						// and the SQL is unchanged when that text is absent.
						sql = System.Text.RegularExpressions.Regex.Replace(sql, "AS BARCODE,", "as barcode1,'" + lv_barcode + "' as barcode,", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
						dwsql = string.Format(" and exists(select 1 from comm_barcode where comm_barcode.barcode='{0}' and comm_barcode.code=commodity.code) ",
							iv_plutm);
					}//3."!编码"类型
					else if (iv_plutm.Length > 1 && (((iv_plutm.StartsWith("!") || iv_plutm.EndsWith("!")) && base_function.gf_posdegree(iv_plutm, "!") == 1)
						|| (iv_plutm.StartsWith("code=") || iv_plutm.StartsWith("商品编号="))
						|| iv_plutm.StartsWith("spbh=") 
						))
					{
						// A single leading or trailing "!" is stripped.
						iv_plutm = iv_plutm.StartsWith("!") ? iv_plutm.Substring(1) : iv_plutm;
						iv_plutm = iv_plutm.EndsWith("!") ? iv_plutm.Substring(0, iv_plutm.Length - 1) : iv_plutm;
						// Substring(5) removes "code=", "spbh=", "spbm=" and "商品编号=", because each
						// of these is five characters long.
						iv_plutm = iv_plutm.ToLower().StartsWith("code=") || iv_plutm.StartsWith("商品编号=") || iv_plutm.StartsWith("spbh=") || iv_plutm.StartsWith("spbm=") ? iv_plutm.Substring(5) : iv_plutm;
						// The result is a prefix search on the commodity code.
						dwsql = string.Format(" and commodity.code like '{0}%' ", iv_plutm);
						page_records = 10000;
					}
					//4."@barcode" 类型
					else if (iv_plutm.Length > 1 && (((iv_plutm.StartsWith("@") || iv_plutm.EndsWith("@")) && base_function.gf_posdegree(iv_plutm, "@") == 1)
						|| (iv_plutm.StartsWith("barcode=") || iv_plutm.StartsWith("商品条码="))
						|| iv_plutm.StartsWith("sptm=")
						))
					{
						iv_plutm = iv_plutm.StartsWith("@") ? iv_plutm.Substring(1) : iv_plutm;
						iv_plutm = iv_plutm.EndsWith("@") ? iv_plutm.Substring(0, iv_plutm.Length - 1) : iv_plutm;
						// "barcode=" is eight characters long. "商品条码=" and "sptm=" on the next
						// line are five.
						iv_plutm = iv_plutm.ToLower().StartsWith("barcode=") ? iv_plutm.Substring(8) : iv_plutm;
						iv_plutm = iv_plutm.StartsWith("商品条码=") || iv_plutm.StartsWith("sptm=") ? iv_plutm.Substring(5) : iv_plutm;
						// This matches barcodes that contain the term anywhere.
						dwsql = string.Format(" and exists(select 1 from comm_barcode where comm_barcode.barcode like '%{0}%' and comm_barcode.code=commodity.code) ", iv_plutm);
						page_records = 10000;
					}
					//5."#主供应商" 类型
					else if (iv_plutm.Length > 1 && (((iv_plutm.StartsWith("#") || iv_plutm.EndsWith("#")) && base_function.gf_posdegree(iv_plutm, "#") == 1)
						|| iv_plutm.StartsWith("provider=") || iv_plutm.StartsWith("供应商=")
						))
					{
						iv_plutm = iv_plutm.StartsWith("#") ? iv_plutm.Substring(1) : iv_plutm;
						iv_plutm = iv_plutm.EndsWith("#") ? iv_plutm.Substring(0, iv_plutm.Length - 1) : iv_plutm;
						// "provider=" is nine characters long and "供应商=" is four.
						iv_plutm = iv_plutm.ToLower().StartsWith("provider=") ? iv_plutm.Substring(9) : iv_plutm;
						iv_plutm = iv_plutm.StartsWith("供应商=") ? iv_plutm.Substring(4) : iv_plutm;
						// A commodity matches if the provider is its main provider or appears in
						// any provider_price row for it.
						dwsql = string.Format(" and (commodity.provider='{0}' or exists(select 1 from provider_price where provider_price.provider='{0}' and provider_price.code=commodity.code)) ", iv_plutm);
						page_records = 10000;
					}
					//6."$商品类别" 类型
					else if (iv_plutm.Length > 1 && (((iv_plutm.StartsWith("$") || iv_plutm.EndsWith("$")) && base_function.gf_posdegree(iv_plutm, "$") == 1)
						|| (iv_plutm.StartsWith("sort=") || iv_plutm.StartsWith("类别="))
						|| iv_plutm.StartsWith("商品类别=")
						))
					{
						iv_plutm = iv_plutm.StartsWith("$") ? iv_plutm.Substring(1) : iv_plutm;
						iv_plutm = iv_plutm.EndsWith("$") ? iv_plutm.Substring(0, iv_plutm.Length - 1) : iv_plutm;
						// "sort=" and "商品类别=" are both five characters long, and "类别=" is three.
						iv_plutm = iv_plutm.ToLower().StartsWith("sort=") || iv_plutm.StartsWith("商品类别=") ? iv_plutm.Substring(5) : iv_plutm;
						iv_plutm = iv_plutm.StartsWith("类别=") ? iv_plutm.Substring(3) : iv_plutm;
						// Any remaining "$" is removed before the category prefix match.
						dwsql = string.Format(" and commodity.sort like '{0}%' ", iv_plutm.Replace("$", ""));
						page_records = 10000;
					}
					else
					{
						//7.超市条码01或含税的商品条码，或'^plu'类型
						if ((iv_plutm.Length < 6 && base_function.IsNumber(iv_plutm))
							|| ((iv_plutm.StartsWith("^") || iv_plutm.EndsWith("^")) && base_function.gf_posdegree(iv_plutm, "^") == 1 && base_function.IsNumber(iv_plutm.Replace("^", "")))
							|| iv_plutm.ToLower().StartsWith("plu=")
							)
						{
							// The "plu=" prefix is removed, and carets are stripped only in the
							// lookup argument. For example, "^1234" looks up plu 1234 and takes
							// the lowest matching code.
							iv_plutm = iv_plutm.ToLower().StartsWith("plu=") ? iv_plutm.Substring(4) : iv_plutm;
							sql_rtn = "select min(code) from sh_tld where plu=?";
							lv_commitem = sqlca.GetString(sql_rtn, iv_plutm.Replace("^", ""));
							// When no PLU matches, the term falls through to the next checks.
							if (lv_commitem != string.Empty)
							{
								dwsql = string.Format(" and commodity.code='{0}' ", lv_commitem);
								goto __search;
							}
						}
						//8.超市条码(含后6位)
						if (iv_plutm.Length >= 6 && iv_plutm.Length <= 13 && base_function.IsNumber(iv_plutm))
						{
							// A numeric term of 6 to 13 digits is matched as a suffix of
							// comm_barcode.barcode. The match count, the lowest code and the
							// lowest barcode come back in one row.
							sql_rtn = string.Format("select count(*) as num,min(code) as code,min(barcode) as barcode from comm_barcode where barcode like '%{0}'", iv_plutm);
							using (reader = sqlca.GetReader(sql_rtn))
							{
								if (reader.Read())
								{
									live_num = reader.GetInt32(0);
									lv_commitem = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
									lv_barcode = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
								}
								// Exactly one match is used directly.
								if (live_num == 1 && lv_commitem != string.Empty)
								{
									// "$" is doubled because Regex.Replace treats "$" in the
									// replacement text as a substitution marker.
									sql = System.Text.RegularExpressions.Regex.Replace(sql, "AS BARCODE,", "as barcode1,'" + SqlText(lv_barcode).Replace("$", "$$") + "' as barcode,", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
									dwsql = string.Format(" and commodity.code='{0}' ", SqlText(lv_commitem));
									goto __search;
								}
								// With 2 to 4 matches, all of them are listed, and each row shows
								// its own matching barcode or else its main_barcode. With 5 or
								// more, the term falls through.
								if (live_num > 0 && live_num < 5)
								{
									sql = System.Text.RegularExpressions.Regex.Replace(sql, "AS BARCODE,", string.Format("as barcode1,ifnull((select barcode from comm_barcode b1 where b1.barcode like '%{0}' and b1.code=commodity.code limit 1),commodity.main_barcode) as barcode,", iv_plutm), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
									dwsql = string.Format(" and commodity.code in (select code from comm_barcode where barcode like '%{0}') ", iv_plutm);
									goto __search;
								}
							}
						}
						//9.超市条码04或25
						if (iv_plutm.Length == 18 && "42".Contains(iv_plutm.Substring(13, 2)) && iv_plutm.Substring(8, 5) == "00000")
						{
							// This applies to 18 characters where characters 14 and 15 are "42"
							// and characters 9 to 13 are zeros. The first eight characters are
							// then looked up as a commodity code.
							lv_commitem = iv_plutm.Substring(0, 8);
							sql_rtn = string.Format("select code from commodity where code='{0}'", lv_commitem);
							lv_commitem = sqlca.GetString(sql_rtn);
							if (lv_commitem != string.Empty)
							{
								dwsql = string.Format(" and commodity.code='{0}' ", lv_commitem);
								goto __search;
							}
						}
						else if (iv_plutm.Length == 18 && iv_plutm.Substring(13, 2) == "41" && iv_plutm.Substring(0, 13) == base_function.GetBarcode(iv_plutm.Substring(0, 13)))
						{
							// When the suffix is "41" and GetBarcode returns the first 13
							// characters unchanged, the term is cut to those 13, so the scale-code
							// step sees 13 digits.
							iv_plutm = iv_plutm.Substring(0, 13);
						}
						//11.电子秤码处理:品类+商品编码+优惠方式(.00,.01,.02,.11) plu = substr(string, 3, 5)
						if ((iv_plutm.Length == 13 || iv_plutm.Length == 18) && base_function.IsNumber(iv_plutm) && iv_plutm.IndexOf(".") < 0
								&& !iv_plutm.StartsWith("69") && !iv_plutm.StartsWith("88")
								&& ",9,2,".Contains(iv_plutm.Substring(0, 1))
							)
						{
							// The term must start with 9 or 2. By default, plu is Substring(2,5):
							// "2012345000017" gives plu=12345. With hjtm_fs set to "商品编号", the
							// code pattern uses characters 2 to 7, with one wildcard on each side.
							sql_rtn = string.Format("select min(code),count(*) from sh_tld where plu={0} or code like '_{1}_'", 
								sys_config["hjtm_fs"] == "商品编号" ? "999999" : iv_plutm.Substring(2, 5),
								sys_config["hjtm_fs"] == "商品编号" ? iv_plutm.Substring(1, 6) : "aaaaaaaaaa");
							using (reader = sqlca.GetReader(sql_rtn))
							{
								if (reader.Read())
								{
									lv_commitem = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
									count = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
									// Only a unique match is used. The scanned code is stored on
									// the outer dic, not on the request row.
									if (count == 1)
									{
										dwsql = string.Format(" and commodity.code='{0}' ", lv_commitem);
										dic["barcode"] = iv_plutm;
										goto __search;
									}
								}
							}
						}
						//12.存在供应商编码：
						if (iv_plutm.Length >= 4 && base_function.IsNumber(iv_plutm))
						{
							// A numeric term of four or more characters that is a provider code
							// lists that provider's goods.
							sql_rtn = string.Format("select 1 from provider where code='{0}'", iv_plutm);
							if (sqlca.Exists(sql_rtn))
							{
								dwsql = string.Format(" and (commodity.provider='{0}' or exists(select 1 from provider_price where provider_price.provider='{0}' and provider_price.code=commodity.code)) ", iv_plutm);
								page_records = 10000;
								goto __search;
							}
						}
						//15 模糊查询
						sql_rtn = string.Format("select count(*) from commodity where (name like '%{0}%' or spec like '%{0}%' or spell like '%{0}%' or mark like '%{0}%' or main_barcode like '%{0}%') and state='正常' ", iv_plutm);
						// Matches are counted first. When there are more than page_records, the
						// row is skipped and gets no CommodityInfo.
						count = sqlca.GetInt32(sql_rtn);
						if (count > page_records)
							continue;
						dwsql = string.Format(" and (commodity.name like '%{0}%' or commodity.spec like '%{0}%' or commodity.spell like '%{0}%' or commodity.mark like '%{0}%' or commodity.main_barcode like '%{0}%') ", iv_plutm);
					}
				}
			__search:
				if (dwsql == string.Empty)
					continue;
				// The condition is appended only when it starts with " and ". Text containing
				// truncate, delete or update throws instead.
				if (subviewname != string.Empty && subviewname.ToLower().StartsWith(" and "))
				{
					if (subviewname.IndexOf("truncate") >= 0 || subviewname.IndexOf("delete") >= 0 || subviewname.IndexOf("update") >= 0) throw new Exception("系统配置错误!");
					dwsql = dwsql + " " + subviewname;
				}
				if ((dic.ContainsKey("provider") && dic.GetString("provider") != string.Empty && dic.GetString("provider") != "主供应商" ? false : false))
					dwsql += string.Format(" and (commodity.nature in ('组装商品','生鲜成品','捆绑商品','服装商品明细') or exists(select 1 from provider_price where provider_price.provider='{0}' and provider_price.code=commodity.code)) ", dic.GetString("provider"));
				// gf_add_where merges the fragment into the base query's where clause.
				sql = base_function.gf_add_where(sql, dwsql);
				// The existing ORDER BY is cut off. "order by commodity.code" is preferred,
				// otherwise the first "order by" is used, and a match at position 0 is ignored.
				live_num = sql.ToLower().IndexOf("order by commodity.code");
				if (live_num > 0)
				{
					sql = sql.Substring(0, live_num);
				}
				else
				{
					live_num = sql.ToLower().IndexOf("order by");
					if (live_num > 0) sql = sql.Substring(0, live_num);
				}
				sql += " order by ";
				// When a department is given, commodities active in that department sort first.
				if (lv_depart_no != string.Empty)
					sql += string.Format(" (case when exists(select 1 from sell_data where sell_data.code=commodity.code and sell_data.depart='{0}' and sell_data.state not in ('撤柜','禁用') ) then 0 else 1 end), ", lv_depart_no);
				// Rows are then ranked by exact code, exact name, exact spell and name prefix.
				// Each 0 sorts ahead of 1.
				sql += string.Format(@" (case when commodity.code='{0}' then 0 else 1 end),
											(case when commodity.name='{0}' then 0 else 1 end),
											(case when commodity.spell='{0}' then 0 else 1 end),
											(case when commodity.name like '{0}%' then 0 else 1 end)", iv_plutm);
				//加载查询仓库条件
				dwsql = string.Empty;
				// Stock is filtered by an organ prefix when the row names an organ, otherwise by
				// the organ stored under system_config code MS.
				if (req_row.GetString("organ") != string.Empty)
				{
					dwsql += string.Format(" and cur_stock.organ like '{0}%' ", SqlText(req_row.GetString("organ")));
				}
				else
				{
					dwsql += string.Format(" and cur_stock.organ=(select message from system_config where code='MS') ", req_row.GetString("organ"));
				}
				if (req_row.GetString("depart") != string.Empty) dwsql += string.Format(" and cur_stock.depart like '{0}%' ", req_row.GetString("depart") == "卖场" ? "%" : SqlText(req_row.GetString("depart")));
				// The base SQL must contain "from cur_stock where 1<>1 and". That clause is
				// switched on with the stock conditions, and without it no stock filter is
				// applied.
				sql = System.Text.RegularExpressions.Regex.Replace(sql, "from cur_stock where 1<>1 and", "from cur_stock where 1=1 " + dwsql + " and", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				//取出数据
				List<G.xdic> ds = sqlca.GetSQLJSon(sql);
				if (ds == null) continue;
				// More than one match flags the row with ab_choose.
				if (ds.Count > 1) req_row["ab_choose"] = 1;//重大商品必须处理
				// Only 1 to 19 rows are enriched. Larger results are returned without stock and
				// promotion data.
				if (ds.Count >= 1 && ds.Count < 20)
				{
					//取出成本价、售价、促销等信息
					req_row["code"] = ds.Select(row => row.GetString("code")).ToArray();
					object cpinfo = GetCommodityExtInfo(sqlca, req_row);
					if ((cpinfo as G.xdic) != null)
					{
						List<G.xdic> ds_stock = (cpinfo as G.xdic)["stock_info"] as List<G.xdic>;
						List<G.xdic> ds_promotion = (cpinfo as G.xdic)["pop_info"] as List<G.xdic>;
						foreach (G.xdic row in ds)
						{
							if (ds_stock != null && ds_stock.Count > 0)
							{
								// The first stock row with the same code is copied.
								G.xdic row_key = ds_stock.FirstOrDefault(row1 => row1.GetString("code") == row.GetString("code"));
								if (row_key != null)
								{
									row["stock_amou"] = row_key["stock_amou"];
									row["stock_cost"] = row_key["stock_cost"];
									row["stock_price"] = row_key["stock_price"];
								}

							}
							if (ds_promotion != null && ds_promotion.Count > 0)
							{
								G.xdic row_key = ds_promotion.FirstOrDefault(row1 => row1.GetString("code") == row.GetString("code"));
								if (row_key != null)
								{
									//当商品表售价已经是优惠价格时，不能取历史的价格否则会影响采购进价计算$上期
									if (row_key.ContainsKey("spec_costprice") && row_key.GetDecimal("spec_costprice") > 0.0m) row["spec_costprice"] = row_key["spec_costprice"];
									row["spec_price"] = row_key["spec_price"];
									row["agio"] = row_key["agio"];
									//当售价为0时（如配方单产品售价为0）且折扣大于0且折扣小于10折时，模拟一个售价
									if (row.GetDecimal("spec_price") <= 0.0m && row.GetDecimal("agio") > 0.0m && row.GetDecimal("agio") < 10.0m)
										row["spec_price"] = Math.Round(row.GetDecimal("price") * row.GetDecimal("agio") * 0.01m, 2);
									row["startdate"] = row_key["startdate"];
									row["enddate"] = row_key["enddate"];
								}
							}
						}
					}
				}
				//返回处理结果
				req_row["CommodityInfo"] = ds;
				// Only the barcode-table paths set this value. Other paths report an empty string.
				req_row["barcode"] = lv_barcode;
			}
			return dic;
		}

		/// <summary>
		/// Requires rq["code"] to be a string array. Writes stock_info and pop_info onto rq and
		/// returns rq itself.
		/// </summary>
		public object GetCommodityExtInfo(IForestConnection sqlca, G.xdic rq)
		{
			string sql = string.Empty;
			string dwsql = string.Empty;
			List<G.xdic> ds = null;
			// Builds a quoted, escaped list. For example, {"A1","B2"} becomes 'A1','B2'.
			string str_code = "'" + string.Join("','", (rq["code"] as string[]).Select(c => SqlText(c)).ToArray()) + "'";

			//取出库存成本
			sql = string.Format(@"select code,sum(amount) as stock_amou,sum(sum_cost) as stock_cost from cur_stock where code in ({0}) group by code", str_code);
			// Stock sums use the same organ rule as the main query: an organ prefix, or else the
			// MS organ.
			if (rq.GetString("organ") != string.Empty)
			{
				dwsql += string.Format(" and cur_stock.organ like '{0}%' ", SqlText(rq.GetString("organ")));
			}
			else
			{
				dwsql += string.Format(" and cur_stock.organ=(select message from system_config where code='MS') ", rq.GetString("organ"));
			}
			// The organ fragment goes into the where clause before GROUP BY.
			sql = base_function.gf_add_where(sql, dwsql);
			ds = sqlca.GetSQLJSon(sql);
			rq["stock_info"] = ds;

			//取出优惠价格
			sql = string.Format(@"select 
					pop_info.code,
					(select spec_costprice from specicost_info s1 where s1.code=pop_info.code and s1.enddate>=pop_info.startdate and s1.startdate<=pop_info.enddate and s1.type in (0,1,2) and s1.enddate>='{2}' and s1.provider like (case when '{1}'='主供应商' or '{1}'='' then '%' else '{1}%' end) limit 1) as spec_costprice,
					pop_info.spec_price,
					pop_info.agio,
					pop_info.bill_type,
					pop_info.startdate,
					pop_info.enddate 
				from pop_info 
				where enddate>=date_format(now(),'%Y-%m-%d') and bill_type in ('商品特价促销','会员特价购','商品限时特价')
					order by code,(case when startdate<=date_format(now(),'%Y-%m-%d') then 0 else 1 end)"
				, str_code, SqlText(Convert.ToString(rq["provider"])), rq.ContainsKey("busdate") ? rq.GetDateTime("busdate").ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd"));
			// Promotions are sorted by code with started ones first, so the caller's
			// FirstOrDefault takes the current promotion. The special cost uses any provider when
			// provider is "主供应商" or empty.
			if (rq.GetString("organ") != string.Empty)
			{
				dwsql = string.Format(" and pop_info.organ like '{0}%' ", SqlText(rq.GetString("organ")));
			}
			else
			{
				dwsql = string.Format(" and pop_info.organ=(select message from system_config where code='MS') ", rq.GetString("organ"));
			}
			sql = base_function.gf_add_where(sql, dwsql);
			// The code list is applied through this separate gf_add_where call, not through the
			// format string.
			dwsql = string.Format(" and pop_info.code in ({0}) ", str_code);
			sql = base_function.gf_add_where(sql, dwsql);
			ds = sqlca.GetSQLJSon(sql);
			rq["pop_info"] = ds;
			return rq;
		}

		/// <summary>
		/// Reads sys_device through hc. The part of devid before "@" is also tried as devface, and
		/// an exact devid match sorts first, then the latest login.
		/// </summary>
		public override void CheckDeviceInfo(string appname, string devid, int nums)
		{
			string sql = string.Empty;
			string devid_num = string.Empty;
			int pos = 0;
			// This value is kept unless devid contains "@" after its first character.
			string devid_new = "aaaaaaaaaaaaaaaaaaaaa";
			//当前授权个数
			sql = string.Format("select count(*) from sys_device where appname='{0}' and state='正常'", SqlText(appname));
			devid_num = hc.GetString(sql);
			if ((int.Parse(devid_num) > nums ? false : false)) throw new ServerWarningException("设备数据超标,请禁用或删除过期设备再试!");
			// Only text before the first "@" is used for the devface match.
			pos = devid.IndexOf("@");
			if (pos > 0) devid_new = devid.Substring(0, pos);
			sql = string.Format(@"select appname,devid,devface,state from sys_device where appname='{0}' and (devid='{1}' or devface='{2}') order by (case when devid='{1}' then 0 else 9 end) asc,lastlogin_time desc ", SqlText(appname), SqlText(devid), SqlText(devid_new));
			List<G.xdic> ds = hc.GetSQLJSon(sql);
			// When no row is found, both identifiers are written to the console and included in
			// the warning.
			if (ds == null || ds.Count <= 0)
			{
				Console.WriteLine(devid + " :" + devid_new);
				throw new ServerWarningException("无效或未被授权的设备!" + devid + ":" + devid_new);
			}
			G.xdic dic = ds.FirstOrDefault();
			// The best-ranked row decides, and its state must be "正常".
			if (dic.GetString("state") != "正常") throw new ServerWarningException("当前设备已被禁用!");
		}
	}
}
