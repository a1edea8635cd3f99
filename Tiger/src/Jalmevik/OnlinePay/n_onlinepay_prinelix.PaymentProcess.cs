/*
 * Writes one batch of payment rows to the database as a single SQL transaction. The argument
 * dictionary's "data" list and its four account lists are merged into one row set, and each
 * account list's rows are tagged with a payment label. A connection is then resolved and the
 * per-company database name fixed, and SQL is built per payment label into one StringBuilder. That
 * script runs with up to eight attempts, and each attempt is logged to a file. The shared lists
 * __vip_orders and __account_integral are locked on every use and carry rows between calls until a
 * later call processes them or they are over ten minutes old.
 */
using g;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Jalmevik.OnlinePay
{
	public partial class n_onlinepay_prinelix : n_onlinepay_mispay
	{
		/// <summary>
		/// Returns the same dictionary it received, with the payload keys removed and ReturnCode
		/// set to "OK". Every table write is only queued in sb and runs later in one transaction,
		/// so nothing is committed until the retry loop near the end.
		/// </summary>
		public override object PaymentProcess(object __sqlca, object as_parm)
		{
			string ls_result = string.Empty;
			string ls_corpid = string.Empty;
			string ld_id = string.Empty;
			string ls_payment = string.Empty;
			string ls_sql = string.Empty;
			xdic lds_arg = null;
			int li_count = 0;
			// Null when the caller passes no connection or an object of another type; one is then
			// opened further down.
			Forest.IForestConnection lfo_sqlca = __sqlca as Forest.IForestConnection;
			object[] lds_data = new object[0];
			object[] lds_account_card = null;
			object[] lds_account_integral = null;
			object[] lds_account_wkq = null;
			object[] lds_account_coup = null;
			StringBuilder sb = new StringBuilder();
			// Ini file named after the module and kept in the application folder; only the "puma"
			// branch reads it, from its CardServerInfo section.
			string ls_ini = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
			List<string> ls_cards = new List<string>();
			List<string> ls_integrals = new List<string>();
			// Per-call sets that stop the same bag (book_id, tab, nature) or the same points row
			// (kd) from being queued twice in one batch.
			HashSet<string> ls_bags = new HashSet<string>();
			HashSet<string> ls_points = new HashSet<string>();
			List<object> arr = null;
			int li_try_index = 0;
			string ls_path = string.Empty;
			lds_arg = as_parm as xdic;

			// "data" is accepted as object[] or List<object>; any other shape leaves lds_data as
			// an empty array, not null.
			if (lds_arg["data"] is object[])
			{
				lds_data = lds_arg["data"] as object[];
			}
			else if (lds_arg["data"] is List<object>)
			{
				lds_data = (lds_arg["data"] as List<object>).ToArray();
			}

			// The account lists also accept List<xdic>. Any other shape leaves them null, and the
			// blocks below then skip them.
			if (lds_arg["account_card"] is object[])
			{
				lds_account_card = lds_arg["account_card"] as object[];
			}
			else if (lds_arg["account_card"] is List<object>)
			{
				lds_account_card = (lds_arg["account_card"] as List<object>).ToArray();
			}
			else if (lds_arg["account_card"] is List<xdic>)
			{
				lds_account_card = (lds_arg["account_card"] as List<xdic>).ToArray();
			}

			if (lds_arg["account_integral"] is object[])
			{
				lds_account_integral = lds_arg["account_integral"] as object[];
			}
			else if (lds_arg["account_integral"] is List<object>)
			{
				lds_account_integral = (lds_arg["account_integral"] as List<object>).ToArray();
			}
			else if (lds_arg["account_integral"] is List<xdic>)
			{
				lds_account_integral = (lds_arg["account_integral"] as List<xdic>).ToArray();
			}

			if (lds_arg["account_wkq"] is object[])
			{
				lds_account_wkq = lds_arg["account_wkq"] as object[];
			}
			else if (lds_arg["account_wkq"] is List<object>)
			{
				lds_account_wkq = (lds_arg["account_wkq"] as List<object>).ToArray();
			}
			else if (lds_arg["account_wkq"] is List<xdic>)
			{
				lds_account_wkq = (lds_arg["account_wkq"] as List<xdic>).ToArray();
			}

			if (lds_arg["account_coup"] is object[])
			{
				lds_account_coup = lds_arg["account_coup"] as object[];
			}
			else if (lds_arg["account_coup"] is List<object>)
			{
				lds_account_coup = (lds_arg["account_coup"] as List<object>).ToArray();
			}
			else if (lds_arg["account_coup"] is List<xdic>)
			{
				lds_account_coup = (lds_arg["account_coup"] as List<xdic>).ToArray();
			}

			// Each account row's "payment" is overwritten with a fixed label and the row is
			// appended to lds_data. That label alone later picks which switch case writes the row.
			if (lds_account_card != null && lds_account_card.Count() > 0)
			{
				foreach (xdic row in lds_account_card)
				{
					row["payment"] = "提货卡";
				}
				lds_data = lds_data.Concat(lds_account_card).ToArray();
			}

			if (lds_account_integral != null && lds_account_integral.Count() > 0)
			{
				foreach (xdic row in lds_account_integral)
				{
					row["payment"] = "积分";
				}
				lds_data = lds_data.Concat(lds_account_integral).ToArray();
			}

			if (lds_account_wkq != null && lds_account_wkq.Count() > 0)
			{
				foreach (xdic row in lds_account_wkq)
				{
					row["payment"] = "微卡券";
				}
				lds_data = lds_data.Concat(lds_account_wkq).ToArray();
			}

			if (lds_account_coup != null && lds_account_coup.Count() > 0)
			{
				foreach (xdic row in lds_account_coup)
				{
					row["payment"] = "代金券";
				}
				lds_data = lds_data.Concat(lds_account_coup).ToArray();
			}

			// Only when no usable connection was passed in. The "puma" module opens a
			// TeroConnection from the ini file; the others open an SQLDbConnection with default
			// settings.
			if (lfo_sqlca == null)
			{
				if (NoName.ModuleFileName.ToLower() == "puma")
				{
					lfo_sqlca = hc ?? new Forest.TeroConnection();

					lfo_sqlca = new Forest.TeroConnection();
					lfo_sqlca.Database = "db" + corpid;
					lfo_sqlca.Certificate = AppSecrect;
					lfo_sqlca.Open(ls_ini, "CardServerInfo");

				}
				else
				{
					lfo_sqlca = hc ?? new Forest.SQLDbConnection();
					lfo_sqlca.Database = "db" + corpid;
					lfo_sqlca.Certificate = AppSecrect;
					lfo_sqlca.Open();
				}
			}

			// The using block disposes this connection on exit, including one supplied by the
			// caller.
			using (lfo_sqlca)
			{
				// A database name shorter than five characters means corpid was empty or too
				// short; for example, an empty corpid gives "db", which is two characters. The
				// name is then reloaded from the SYSTEM config row, with up to five tries 200 ms
				// apart.
				while (lfo_sqlca.Database.Length < 5 && li_count < 5)
				{
					ls_sql = "select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
					ls_corpid = lfo_sqlca.GetString(ls_sql);

					corpid = ls_corpid;
					lfo_sqlca.Database = "db" + corpid;

					if (lfo_sqlca.Database.Length > 5)
					{
						break;
					}
					li_count++;
					Thread.Sleep(200);
				}
				// After the loop, a name still under five characters aborts the whole call before
				// any SQL is built.
				if (lfo_sqlca.Database.Length < 5) throw new Exception("用户信息获取失败!");

				// Supply rows are written only when "supply_chi" is an object[], and "supply_fath"
				// must then be a dictionary holding "id".
				if (lds_arg["supply_chi"] is object[] && lds_arg["supply_chi"] != null)
				{
					ld_id = (lds_arg["supply_fath"] as xdic).GetString("id");
					ls_sql = string.Format("select 1 from {0}.supply_fath where id='{1}'", lfo_sqlca.Database, sql_escape(ld_id));
					ls_corpid = lfo_sqlca.GetString(ls_sql);

					// An empty result means no supply_fath row with this id exists yet. The whole
					// supply set is therefore queued only once per id, and a resend with the same
					// id adds nothing.
					if (ls_corpid == string.Empty)
					{
						ls_sql = Forest.ForestJson.to_sql(lds_arg["supply_chi"], lfo_sqlca.Database + ".supply_chi", "", "id,card_id,card_face,acceptid,amount,money,money_pre,money_old,money_preold,regular,nature,integral_bl,integral,integral_all,remark,kd,tick");
						sb.AppendLine(ls_sql);

						// Child rows that arrive with a blank card_id or book_id get them from
						// vip_cards, matched on card_face.
						ls_sql = string.Format(@"update {0}.supply_chi inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.supply_chi.card_face
							set {0}.supply_chi.card_id=(case when {0}.supply_chi.card_id='' then vip_cards.card_id else {0}.supply_chi.card_id end),
								{0}.supply_chi.book_id=(case when {0}.supply_chi.book_id='' then vip_cards.book_id else {0}.supply_chi.book_id end)
							where {0}.supply_chi.id='{1}';", lfo_sqlca.Database, sql_escape(ld_id));
						sb.AppendLine(ls_sql);

						// money_old and money_preold snapshot the current bag totals for the book,
						// taken from natures 00/02 and 01 respectively, while the same transaction
						// writes the supply rows.
						ls_sql = string.Format(@"update {0}.supply_chi set money_old=(select sum(card_money) from {0}.vip_bags vip_bags where vip_bags.book_id={0}.supply_chi.book_id and vip_bags.nature in ('00','02'))
														where {0}.supply_chi.id='{1}';", lfo_sqlca.Database, sql_escape(ld_id));
						sb.AppendLine(ls_sql);

						ls_sql = string.Format(@"update {0}.supply_chi set money_preold=(select sum(card_money) from {0}.vip_bags vip_bags where vip_bags.book_id={0}.supply_chi.book_id and vip_bags.nature in ('01'))
														where {0}.supply_chi.id='{1}';", lfo_sqlca.Database, sql_escape(ld_id));
						sb.AppendLine(ls_sql);

						ls_sql = Forest.ForestJson.to_sql(lds_arg["supply_fath"], lfo_sqlca.Database + ".supply_fath", "", "id,busdate,organ,money_type,money,money_pre,payment,operator,verifier,recdate,ver_date,organ_code,remark,orderid,bill_type");
						sb.AppendLine(ls_sql);
					}
				}

				// ls_corpid is reused here as a quoted IN list of every row's kd. For example, kd
				// values A and B give 'A','B', and an empty batch gives ''.
				ls_corpid = "'" + string.Join("','", lds_data.Select(row => sql_escape((row as xdic).GetString("kd")))) + "'";

				// kd values of card rows cached from earlier calls are added, so the IN-list
				// statements below also cover those pending rows.
				if (__vip_orders != null && __vip_orders.Count > 0)
				{
					lock (__vip_orders)
						ls_result = "'" + string.Join("','", __vip_orders.Select(row => sql_escape(row.GetString("kd")))) + "'";
					ls_corpid = ls_corpid + "," + ls_result;
				}

				// One pass per distinct payment label; coll re-filters lds_data for that label, so
				// it holds the same rows as the group.
				var groups = lds_data.GroupBy(row => Tuple.Create((row as xdic).GetString("payment")));
				foreach (var rows in groups)
				{
					ls_payment = rows.Key.Item1;
					var coll = lds_data.Where(row => (row as xdic).GetString("payment") == ls_payment);
					switch (ls_payment)
					{
						case "提货卡":
							arr = new List<object>();
							arr.AddRange(coll);
							// Card rows cached from earlier calls are resubmitted with this batch.
							// The account_card write uses "replace", so resending the same rows
							// does not duplicate them.
							lock (__vip_orders)
								arr.AddRange(__vip_orders);

							ls_sql = Forest.ForestJson.to_sql(arr, lfo_sqlca.Database + ".account_card", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd");
							sb.AppendLine(ls_sql);

							ls_sql = string.Format(@"update {0}.account_card inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_card.card_face
										set {0}.account_card.card_id=vip_cards.card_id
								where {0}.account_card.kd in ({1}) and {0}.account_card.card_id='';", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);

							ls_sql = string.Format(@"update {0}.account_card inner join {0}.vip_cards vip_cards on vip_cards.card_id={0}.account_card.card_id
										set {0}.account_card.book_id=vip_cards.book_id
								where {0}.account_card.kd in ({1}) and {0}.account_card.book_id='';", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);

							// The nature check runs while the script is still being built, so an
							// empty nature aborts the call before anything is written.
							if (coll.Any(row => (row as xdic).GetString("nature") == string.Empty)) throw new ServerWarningException("参数nature不允许为空");

							// Each row joins the shared cache unless its kd is already there. It
							// stays there until the cleanup after the transaction, so a failed
							// call leaves it for the next one.
							foreach (xdic row in arr)
							{
								lock (__vip_orders)
									if (!__vip_orders.Exists(row2 => row2.GetString("kd") == row.GetString("kd"))) __vip_orders.Add(row);

								if (ls_cards.Contains(row.GetString("kd"))) continue;
								else ls_cards.Add(row.GetString("kd"));

								// A kd already in vip_card_jns was posted by an earlier committed
								// call, so no balance statements are queued for it.
								ls_sql = string.Format("select 1 from {0}.vip_card_jns where kd='{1}';", lfo_sqlca.Database, sql_escape(row.GetString("kd")));
								ld_id = lfo_sqlca.GetString(ls_sql);
								if (ld_id != string.Empty) continue;

								if (row.GetString("nature") == string.Empty) throw new ServerWarningException("参数nature不允许为空");
								if (row.GetString("nature") == "00" || row.GetString("nature") == "01" || row.GetString("nature") == "02" || row.GetString("nature") == "05")
								{
									ls_sql = string.Format("select 1 from {0}.vip_bags where book_id='{1}' and nature='{2}';", lfo_sqlca.Database, sql_escape(row.GetString("book_id")), sql_escape(row.GetString("nature")));
									ld_id = lfo_sqlca.GetString(ls_sql);
									// A missing bag for natures 00/01/02/05 is created with
									// card_money 0 before the balance update below. That update
									// only changes existing bag rows and would otherwise match
									// nothing.
									if (ld_id == string.Empty && ls_bags.Add(row.GetString("book_id") + "\t" + row.GetString("nature")))
									{
										switch (row.GetString("nature"))
										{
											case "00":
												row["nature_name"] = "现金";
												break;
											case "01":
												row["nature_name"] = "赠送";
												break;
											case "02":
												row["nature_name"] = "收银存零";
												break;
											case "05":
												row["nature_name"] = "返利";
												break;
										}
										row["unit"] = "元";
										row["card_money"] = 0;

										ls_sql = string.Format("update {0}.vip_bags set moditime=now() where book_id='{1}' and nature='{2}';", lfo_sqlca.Database, sql_escape(row["book_id"]), sql_escape(row["nature"]));
										sb.AppendLine(ls_sql);

										ls_sql = Forest.ForestJson.to_sql(row, lfo_sqlca.Database + ".vip_bags", "replace", "book_id,nature,nature_name,unit,card_money");
										sb.AppendLine(ls_sql);
									}
								}

								// The card balance moves by money × state, so money 50 with state
								// -1 subtracts 50. The SQL applies this only for natures 00/01/02
								// and only while the kd is not yet journaled.
								ls_sql = string.Format(@"update {0}.vip_cards set card_money = ifnull(card_money,0) + ({3}) where card_id='{1}' and '{2}' in ('00','01','02')
													and not exists(select 1 from {0}.vip_card_jns vip_card_jns where vip_card_jns.kd='{4}');",
								lfo_sqlca.Database, sql_escape(row.GetString("card_id")), sql_escape(row.GetString("nature")), row.GetDecimal("money") * row.GetDecimal("state"), sql_escape(row.GetString("kd")));
								sb.AppendLine(ls_sql);

								// The bag update also requires acceptid to match. A result below
								// -99999 is stored as 0; for example, -99990 + (-20) gives 0.
								ls_sql = string.Format(@"update {0}.vip_bags set card_money = (case when card_money + ({4}) < -99999 then 0 else card_money + ({4}) end) 
													where book_id='{1}' and nature='{2}' and acceptid='{3}' 
														and not exists(select 1 from {0}.vip_card_jns vip_card_jns where vip_card_jns.kd='{5}');",
								lfo_sqlca.Database, sql_escape(row.GetString("book_id")), sql_escape(row.GetString("nature")), sql_escape(row.GetString("acceptid")), row.GetDecimal("money") * row.GetDecimal("state"), sql_escape(row.GetString("kd")));
								sb.AppendLine(ls_sql);
							}

							// Journal rows are inserted after the balance updates. Those updates
							// test for a missing journal row, so inserting first would make them
							// skip.
							ls_sql = string.Format(@"insert into {0}.vip_card_jns(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd)
									select busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd from {0}.account_card account_card
										where account_card.kd in ({1})
											and not exists(select 1 from {0}.vip_card_jns vip_card_jns where vip_card_jns.kd=account_card.kd);", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);

							ls_sql = string.Format(@"replace into {0}.account_card_bak(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd)
									select busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd from {0}.account_card
										where account_card.kd in({1});", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);

							// Staged account_card rows are copied to account_card_bak and then
							// deleted, so account_card holds only rows still in process.
							ls_sql = string.Format("delete from {0}.account_card where kd in ({1});", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);
							break;

						case "积分":
							arr = new List<object>();
							arr.AddRange(coll);
							// Points rows use their own shared cache, __account_integral, which
							// works like the card cache above.
							lock (__account_integral)
								arr.AddRange(__account_integral);

							foreach (xdic row in arr)
							{
								lock (__account_integral)
									if (!__account_integral.Exists(row2 => row2.GetString("kd") == row.GetString("kd"))) __account_integral.Add(row);

								if (ls_integrals.Contains(row.GetString("kd"))) continue;
								else ls_integrals.Add(row.GetString("kd"));
							}

							// The points IN list is built from ls_integrals, the distinct kd
							// values of this batch plus the cached rows. The ls_corpid list is not
							// used here.
							ls_result = "'" + string.Join("','", ls_integrals.Select(kd => sql_escape(kd))) + "'";
							ls_sql = Forest.ForestJson.to_sql(arr, lfo_sqlca.Database + ".account_integral", "replace", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
							sb.AppendLine(ls_sql);

							ls_sql = string.Format(@"update {0}.account_integral inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_integral.card_face
										set {0}.account_integral.card_id=vip_cards.card_id
								where {0}.account_integral.kd in ({1}) and {0}.account_integral.card_id='';", lfo_sqlca.Database, ls_result);
							sb.AppendLine(ls_sql);

							ls_sql = string.Format(@"update {0}.account_integral inner join {0}.vip_cards vip_cards on vip_cards.card_id={0}.account_integral.card_id
										set {0}.account_integral.book_id=vip_cards.book_id 
								where {0}.account_integral.kd in ({1}) and {0}.account_integral.book_id='';", lfo_sqlca.Database, ls_result);
							sb.AppendLine(ls_sql);

							foreach (xdic row in arr)
							{
								if (!ls_points.Add(row.GetString("kd"))) continue;

								// This check runs before the transaction, so it only sees rows
								// committed by earlier calls. A kd already stored there does not
								// add its points again.
								ls_sql = string.Format("select 1 from {0}.account_integral where kd='{1}';", lfo_sqlca.Database, sql_escape(row.GetString("kd")));
								ld_id = lfo_sqlca.GetString(ls_sql);
								if (ld_id != string.Empty) continue;

								// integral × state is added to integral_all; for example, 30
								// points with state -1 take away 30.
								ls_sql = string.Format(@"update {0}.vip_cards set integral_all = ifnull(integral_all,0) + ({2}) where card_id='{1}';",
									lfo_sqlca.Database, sql_escape(row.GetString("card_id")), row.GetDecimal("integral") * row.GetDecimal("state"));
								sb.AppendLine(ls_sql);
							}

							break;

						// Both coupon labels share this path. Only the "微卡券" label is set by this
						// method; "折扣券" rows must arrive with that payment value already set.
						case "微卡券":
						case "折扣券":
							ls_sql = Forest.ForestJson.to_sql(coll, lfo_sqlca.Database + ".account_wkq", "replace", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
							sb.AppendLine(ls_sql);

							// Defaults are filled in after the account_wkq statement is built and
							// before the wkq_list one, so they reach only wkq_list. A missing
							// enddate becomes 2099-12-31.
							foreach (xdic row in coll)
							{
								row["card_money"] = row["card_money"] ?? 0;
								row["startdate"] = row["startdate"] ?? DateTime.Today.ToString("yyyy-MM-dd");
								row["enddate"] = row["enddate"] ?? "2099-12-31";
								row["reqid"] = row["reqid"] ?? "";
							}

							ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_wkq.card_face
										set {0}.account_wkq.book_id=vip_cards.book_id 
								where {0}.account_wkq.kd in ({1}) and {0}.account_wkq.book_id='';", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);

							ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_wkq.card_face
										set {0}.account_wkq.card_id=vip_cards.card_id 
								where {0}.account_wkq.kd in ({1}) and {0}.account_wkq.card_id='';", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);

							// The coupon type's fixed card_money, when positive, replaces the
							// row's money; type WKQ9999 keeps the amount that came in.
							ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.wkq_type wkq_type on wkq_type.id={0}.account_wkq.card_type and wkq_type.card_money>0 and wkq_type.id<>'WKQ9999'
										set {0}.account_wkq.money=wkq_type.card_money
								where {0}.account_wkq.kd in ({1});", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);

							// Rows with state other than -1 issue coupons into wkq_list; rows with
							// state -1 are redemptions handled below.
							ls_sql = Forest.ForestJson.to_sql(coll.Where(row => (row as xdic).GetInt32("state") != -1), lfo_sqlca.Database + ".wkq_list", "replace", "organ,book_id,card_id,card_face,card_type,card_num,card_money,recdate,startdate,enddate,xfdate,reqid,remark");
							sb.AppendLine(ls_sql);

							// Issued coupons take their owner and value from the movement row. An
							// enddate later than the type's enddate is cut back to the type's
							// enddate.
							ls_sql = string.Format(@"update {0}.wkq_list inner join {0}.account_wkq account_wkq on account_wkq.kd in ({1}) and account_wkq.card_num={0}.wkq_list.card_num and account_wkq.state<>-1
										set {0}.wkq_list.book_id=account_wkq.book_id,
											{0}.wkq_list.card_id=account_wkq.card_id,
											{0}.wkq_list.card_face=account_wkq.card_face,
											{0}.wkq_list.card_money=account_wkq.money,
											{0}.wkq_list.enddate=ifnull((select enddate from {0}.wkq_type wkq_type where wkq_type.id=wkq_list.card_type and wkq_list.enddate>wkq_type.enddate),wkq_list.enddate);", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);

							// Redemption rows take their owner from the existing coupon before the
							// coupon is marked redeemed with the movement's busdate.
							ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.wkq_list wkq_list on {0}.account_wkq.card_num=wkq_list.card_num
							set {0}.account_wkq.book_id=wkq_list.book_id,
								{0}.account_wkq.card_id=wkq_list.card_id,
								{0}.account_wkq.card_face=wkq_list.card_face
							where {0}.account_wkq.kd in ({1}) and {0}.account_wkq.state=-1;", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);

							ls_sql = string.Format(@"update {0}.wkq_list inner join {0}.account_wkq account_wkq on account_wkq.kd in ({1}) and account_wkq.card_num={0}.wkq_list.card_num and account_wkq.state=-1
							set {0}.wkq_list.state='已核销',
								{0}.wkq_list.xfdate=account_wkq.busdate;", lfo_sqlca.Database, ls_corpid);
							sb.AppendLine(ls_sql);
							break;
						case "代金券":
							// Unlike the other tables, this insert passes an empty mode instead of
							// "replace".
							ls_sql = Forest.ForestJson.to_sql(coll, lfo_sqlca.Database + ".account_coup", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
							sb.AppendLine(ls_sql);
							break;
					}
				}

				li_try_index = 0;
				// Runs only if something was queued. There are at most eight attempts: waits are 2
				// s after attempts 1–5 and 10 s after attempts 6–7, about 30 s in total before
				// attempt 8.
				while (li_try_index <= 8 && sb.Length > 0)
				{
					li_try_index++;

					Exception ex = null;
					try
					{
						if (!lfo_sqlca.ExecuteSQLTransaction(sb.ToString()))
						{
							// Setting ex lets the finally block log the failure text for this
							// attempt.
							ex = lfo_sqlca.ex ?? new Exception(lfo_sqlca.ErrorMessage ?? "");
							if (li_try_index < 8)
							{
								Thread.Sleep(li_try_index <= 5 ? 2000 : 10000);
								continue;
							}
							else
							{
								// This throw is caught by the catch of the same try. The catch
								// records it and rethrows it, because the attempt index is no
								// longer below 8.
								throw lfo_sqlca.ex ?? new Exception(lfo_sqlca.ErrorMessage ?? "");
							}
						}
					}
					catch (Exception ex2)
					{
						ex = ex2;
						xerr.save_exception(lfo_sqlca.ex ?? new Exception(lfo_sqlca.ErrorMessage ?? ""));
						xerr.save_exception(ex2);

						if (li_try_index < 8)
						{
							Thread.Sleep(li_try_index <= 5 ? 2000 : 10000);
							continue;
						}
						else
						{
							throw ex2;
						}
					}
					finally
					{
						// Each attempt writes its own timestamped file with the cached card
						// orders, the full SQL script and the result. Any error while writing the
						// log is ignored.
						try
						{
							ls_sql = "";

							if (ex == null)
							{
								ls_sql = "数据保存成功!";
							}
							else
							{
								ls_sql = ex.Message + "\r\n\r\n" + ex.StackTrace;
							}

							ls_path = NoName.ApplicationPath + "\\Logs\\PayResult\\";
							if (!Directory.Exists(ls_path))
							{
								try
								{
									Directory.CreateDirectory(ls_path);
								}
								catch
								{
								}
							}

							string ls_orders;
							lock (__vip_orders)
								ls_orders = xjson.to_string(__vip_orders);
							File.WriteAllText(ls_path + "\\paymentprocess_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt", "index:" + li_try_index.ToString() + "\r\n\r\n" + ls_orders + "\r\n\r\n" + sb.ToString() + "\r\n\r\n" + ls_sql + "\r\n\r\n:End" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
						}
						catch
						{

						}
					}

					// Reached only after a successful attempt, because each failure either
					// continues or throws.
					break;
				}

				// Skipped when the transaction throws, so those rows stay cached for the next
				// call. After success, processed kd values and entries older than ten minutes are
				// dropped.
				lock (__vip_orders)
					__vip_orders.RemoveAll(row => ls_cards.Contains(row.GetString("kd")) || row.GetDateTime("moditime") < DateTime.Now.AddMinutes(-10));
				lock (__account_integral)
					__account_integral.RemoveAll(row => ls_integrals.Contains(row.GetString("kd")) || row.GetDateTime("moditime") < DateTime.Now.AddMinutes(-10));
			}

			// The payload keys are removed so the returned dictionary carries only the remaining
			// keys and ReturnCode.
			lds_arg.Remove("data");
			lds_arg.Remove("vip_orders");
			lds_arg.Remove("account_card");
			lds_arg.Remove("account_integral");
			lds_arg.Remove("account_wkq");
			lds_arg.Remove("account_coup");

			lds_arg.Remove("supply_fath");
			lds_arg.Remove("supply_chi");

			lds_arg["ReturnCode"] = "OK";
			object __spName = lds_arg;
			return __spName;
		}

		/// <summary>
		/// Null becomes an empty string. Backslashes are doubled and single quotes are doubled, so
		/// O'Neil becomes O''Neil inside the quoted SQL literals.
		/// </summary>
		private static string sql_escape(object value)
		{
			if (value == null) return string.Empty;
			return value.ToString().Replace("\\", "\\\\").Replace("'", "''");
		}
	}
}
