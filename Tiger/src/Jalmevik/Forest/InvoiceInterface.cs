/*
 * Maps receipt lines onto invoice items, copying fields across and deriving the unit price and tax
 * rate. The result holds the items and their count.
 */
using System.Collections.Generic;
using System.Linq;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// 电子发票的开票数据
	/// </summary>
	public class InvoiceInterface
	{
		/// <summary>
		/// 由小票的商品行生成开票明细：items 每行为 编码、名称、规格、单位、数量、单价、金额、税率（incometax，缺省 13）、税额
		/// </summary>
		public xdic Init(List<xdic> lines)
		{
			xdic result = new xdic();
			List<xdic> items = new List<xdic>();
			// A null lines list gives an empty items list and count 0.
			foreach (xdic line in lines ?? new List<xdic>())
			{
				// Only a missing or null incometax falls back to 13. An explicit 0 stays 0.
				decimal taxrate = line["incometax"] == null ? 13 : line.GetDecimal("incometax");
				// price is sum_sell divided by amount, or 0 when amount is 0. For example,
				// sum_sell 25 and amount 2 give price 12.5.
				items.Add(new xdic("code", line.GetString("code"),
					"name", line.GetString("name"),
					"spec", line.GetString("spec"),
					"unit", line.GetString("unit"),
					"amount", line.GetDecimal("amount"),
					"price", line.GetDecimal("amount") == 0 ? 0 : line.GetDecimal("sum_sell") / line.GetDecimal("amount"),
					"sum_sell", line.GetDecimal("sum_sell"),
					"taxrate", taxrate,
					"taxnum", line.GetDecimal("taxnum")));
			}
			result["items"] = items;
			result["count"] = items.Count;
			return result;
		}
	}
}
