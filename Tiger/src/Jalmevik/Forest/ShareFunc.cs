/*
 * Builds the bookkeeping payload for an online top-up of a stored-value card from one request
 * dictionary. Request fields other than salesitems and salestender are copied into the result
 * unchanged. Each sales item adds one supply_chi detail row and up to two account_card rows. The
 * running totals go into the supply_fath header, and every row shares one bill id.
 */
using System;
using System.Collections.Generic;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// 各接口共用的业务数据整理
	/// </summary>
	public static class ShareFunc
	{
		/// <summary>
		/// 储值卡在线续款的记账数据（n_onlinepay.PaymentProcess 的参数）：
		/// 由请求头（orderid、organ、receid、payment、remark）生成续款单 supply_fath，
		/// 由 salesitems 的每行（card_id、book_id、card_face、sum_sell 实收、price 含赠送的到账额）生成续款明细 supply_chi
		/// 与储值卡流水 account_card（00 现金：实收；01 赠送：到账额减实收）。
		/// </summary>
		public static xdic GetSupplyInfo(IForestConnection sqlca, xdic rq)
		{
			xdic result = new xdic();
			List<object> supply_chi = new List<object>();
			List<xdic> account_card = new List<xdic>();
			// The bill id is "WX", then the last 8 characters of orderid, then the current
			// milliseconds as three digits. For example, orderid "A123456789" gives "WX23456789"
			// followed by those digits.
			string ls_id = "WX" + rq.GetString("orderid").right(8) + DateTime.Now.ToString("fff");
			decimal ld_money = 0;
			decimal ld_money_pre = 0;

			foreach (KeyValuePair<string, object> kv in rq)
			{
				if (kv.Key == "salesitems" || kv.Key == "salestender") continue;
				result[kv.Key] = kv.Value;
			}

			// salesitems must be a List<xdic>. If it is missing or of any other type, there are no
			// detail or card rows and both totals stay 0.
			foreach (xdic item in rq["salesitems"] as List<xdic> ?? new List<xdic>())
			{
				decimal money = item.GetDecimal("sum_sell");
				// The bonus is the part of price above sum_sell. For example, sum_sell 100 and
				// price 120 give money 100 and money_pre 20. A price at or below sum_sell gives a
				// bonus of 0.
				decimal money_pre = item.GetDecimal("price") > money ? item.GetDecimal("price") - money : 0;
				ld_money += money;
				ld_money_pre += money_pre;
				supply_chi.Add(new xdic("id", ls_id, "card_id", item.GetString("card_id"), "book_id", item.GetString("book_id"), "card_face", item.GetString("card_face"),
					"acceptid", item.GetString("acceptid"), "amount", 1, "money", money, "money_pre", money_pre, "money_old", 0, "money_preold", 0,
					"regular", item.GetString("disc_info"), "nature", "", "integral_bl", 0, "integral", 0, "integral_all", 0,
					"remark", item.GetString("remark"), "kd", base_function.GenerateGUID().ToLower(), "tick", 0));
				foreach (var nature in new[] { Tuple.Create("00", money), Tuple.Create("01", money_pre) })
				{
					// A zero or negative amount skips that row, so an item with no bonus produces
					// only the 00 cash row.
					if (nature.Item2 <= 0) continue;
					xdic card = new xdic();
					foreach (string key in new[] { "busdate", "book_id", "card_id", "card_face", "acceptid", "organ", "depart", "posid", "receid", "receipt", "orderid" })
						card[key] = item[key];
					// This overrides the busdate copied above and falls back to selldate when the
					// item has no busdate.
					card["busdate"] = item["busdate"] ?? item["selldate"];
					card["billid"] = ls_id;
					card["resume"] = item.GetString("resume");
					card["nature"] = nature.Item1;
					card["sum_sell"] = nature.Item2;
					card["money"] = nature.Item2;
					card["state"] = 1;
					card["balance"] = 0;
					card["cs"] = 0;
					card["statu"] = 0;
					// The bonus row's kd gets the suffix "_01", which keeps it apart from the cash
					// row that uses the item's kd unchanged.
					card["kd"] = item.GetString("kd") + (nature.Item1 == "00" ? "" : "_" + nature.Item1);
					account_card.Add(card);
				}
			}

			// organ_code is read from system_config through sqlca, so each call runs one query.
			result["supply_fath"] = new xdic("id", ls_id, "busdate", DateTime.Today, "organ", rq.GetString("organ"), "money_type", "00",
				"money", ld_money, "money_pre", ld_money_pre, "payment", rq.GetString("payment"), "operator", rq.GetString("receid"),
				"verifier", rq.GetString("receid"), "recdate", DateTime.Now, "ver_date", DateTime.Now,
				"organ_code", sqlca.GetString("select message from system_config where code='MS'"),
				"remark", rq.GetString("remark"), "orderid", rq.GetString("orderid"), "bill_type", "提货卡续款单");
			result["supply_chi"] = supply_chi.ToArray();
			result["account_card"] = account_card;
			result["data"] = new object[0];
			return result;
		}
	}
}
