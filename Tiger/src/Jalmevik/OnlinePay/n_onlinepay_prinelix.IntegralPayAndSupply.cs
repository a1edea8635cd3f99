/*
 * Handles point payments, card top-ups and payment-result queries against a per-corporation
 * database named "db" + corpid. Each method picks a connection: a TeroConnection opened from the
 * CardServerInfo section of iniFile when the module is "puma", otherwise hc or a new
 * SQLDbConnection. IntegralPay and OnlineSupply queue their writes in a StringBuilder and submit
 * them as one ExecuteSQLTransaction batch. Both then record the outcome in the vip_orders row for
 * the order, using status 1 for processed and -1 for failed, with the detail in PRORESULT.
 * GetIntegralPayPay and GetOnlinePayResult read that row back, falling back to vip_card_jns ledger
 * rows. Payments of type "微卡券" are routed to the account_wkq lookup.
 */
using System;
using Jalmevik.Forest;
using g;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Collections.Concurrent;
namespace Jalmevik.OnlinePay
{
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        /// <summary>
        /// Escapes a value for use inside a single-quoted SQL literal by doubling backslashes and
        /// single quotes, so O'Re\x becomes O''Re\\x. A null value returns null, which
        /// string.Format renders as empty text, giving ''.
        /// </summary>
        private static string SqlText(object value)
        {
            return value == null ? null : value.ToString().Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Deducts points from every card row in js["parm"] for the order billid. It returns the
        /// stored vip_orders row as JSON text with trade_status TRADE_FINISHED, not as an xdic.
        /// </summary>
        public override object IntegralPay(xdic js)
        {
            IForestConnection theDB = null;
            string ls_sql = string.Empty;
            string ls_billid = string.Empty;
            string ls_cardid = string.Empty;
            string ls_wherecard = string.Empty;
            string ls_cardface = Jalmevik.Forest.ForestJson.GetItem(js, "card_id");
            string ls_state = Jalmevik.Forest.ForestJson.GetItem(js, "state");
            int li_state = 0;
            object[] la_card = null;
            decimal ll_integral_all = 0, ll_integral_pay = 0;
            string ls_prorestult_jsn = string.Empty;
            string ls_error = string.Empty;
            StringBuilder lsb_sql = new StringBuilder();
            ls_billid = Jalmevik.Forest.ForestJson.GetItem(js, "billid");

            // An absent state defaults to 1. Non-numeric text makes int.Parse throw before any
            // connection is opened. Only 1 and -1 pass the later check, and the value multiplies
            // the deduction: integral_pay 50 with state -1 gives integral_all - (50 * -1), which
            // raises the balance by 50.
            if (ls_state == string.Empty) li_state = 1; else li_state = int.Parse(ls_state);

            // On the puma branch a new TeroConnection is what gets opened, whatever hc holds.
            if (NoName.ModuleFileName.ToLower() == "puma") { theDB = hc != null ? hc : new TeroConnection(); theDB = new TeroConnection(); theDB.Database = "db" + corpid; theDB.Certificate = AppSecrect; theDB.Open(iniFile, "CardServerInfo"); }
            else { theDB = hc != null ? hc : new SQLDbConnection(); theDB.Database = "db" + corpid; theDB.Certificate = AppSecrect; theDB.Open(); }
            // The using block disposes whichever connection was chosen, including hc when it was
            // reused.
            using (theDB)
            {
                try
                {
                    // Any order row whose status is not 0 counts as already handled. That stored
                    // row is returned instead of charging the cards again.
                    ls_sql = string.Format("select 1 from {0}.vip_orders where billid='{1}' and status<>0;", theDB.Database, SqlText(ls_billid));
                    if (theDB.GetString(ls_sql) != string.Empty)
                    {
                        ls_sql = string.Format("select * from {0}.vip_orders where billid='{1}'", theDB.Database, SqlText(ls_billid));
                        List<xdic> lxd_orders = theDB.GetSQLJSon(ls_sql);
                        if (lxd_orders.Count < 1) throw new Exception("订单读取失败!");
                        js = lxd_orders[0];
                        js["trade_status"] = "TRADE_FINISHED";
                        ls_prorestult_jsn = global::g.xjson.to_string(js);
                    }
                    else
                    {
                        // Old rows in states 0, -1, 100 and 404 are removed in their own committed
                        // transaction. This happens before the state and card data are validated,
                        // so the queued row for the order can be written again below.
                        ls_sql = string.Format("delete from {0}.vip_orders where billid='{1}' and status in (0,-1,100,404);", theDB.Database, SqlText(ls_billid));
                        if (!theDB.ExecuteSQLTransaction(ls_sql)) throw new Exception(theDB.ErrorMessage);
                        if (li_state != 1 && li_state != -1) throw new ServerWarningException("无效的操作类方式!");
                        // parm must be an object[]. The as cast gives null for any other type, and
                        // the foreach casts each element to xdic.
                        la_card = js["parm"] as object[];
                        if (la_card == null || la_card.Length == 0) throw new ServerWarningException("未能获取有效的卡数据!");

                        // The order row is built from js, limited to the listed columns, and only
                        // queued. Nothing below runs until the single batch near the end.
                        ls_sql = ForestJson.to_sql(js, theDB.Database + ".vip_orders", "", @"paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume", "", ";");
                        lsb_sql.AppendLine(ls_sql);

                        // Each row's balance check reads vip_cards as it stands now. It does not
                        // see the deductions already queued for earlier rows in this loop.
                        foreach (xdic xrow in la_card)
                        {
                            ll_integral_pay = xrow.GetDecimal("integral_pay");
                            ls_cardid = ForestJson.GetItem(xrow, "card_id");
                            ls_sql = string.Format("select * from {0}.vip_cards where card_id='{1}'", theDB.Database, SqlText(ls_cardid));
                            List<xdic> lxd_cards = theDB.GetSQLJSon(ls_sql);
                            if (lxd_cards == null || lxd_cards.Count <= 0) throw new ServerWarningException("会员卡信息读取失败!");
                            xdic lxd_card = lxd_cards[0];
                            ll_integral_all = lxd_card.GetDecimal("integral_all");
                            // The check ignores li_state, so a state -1 request still needs
                            // integral_all to be at least integral_pay.
                            if (ll_integral_all < ll_integral_pay) throw new ServerWarningException("积分不足,不能完成本次交易");
                            // The card row read from vip_cards serves as the template for the
                            // account_integral ledger row. Its own book_id, card_id and card_face
                            // columns pass through, and the fields set here override the rest.
                            lxd_card["busdate"] = DateTime.Now;
                            lxd_card["organ"] = js["organ"];
                            lxd_card["depart"] = "";
                            lxd_card["orderid"] = ls_billid;
                            lxd_card["billid"] = "";
                            lxd_card["resume"] = "积分支付";
                            lxd_card["sum_price"] = ForestJson.GetItem(xrow, "sum_pay");
                            lxd_card["integral"] = ForestJson.GetItem(xrow, "integral_pay");
                            // The ledger row gets state -1 whatever li_state is.
                            lxd_card["state"] = -1;
                            lxd_card["posid"] = ForestJson.GetItem(js, "posid");
                            lxd_card["receid"] = ForestJson.GetItem(js, "receid");
                            lxd_card["receipt"] = ForestJson.GetItem(js, "receipt");
                            lxd_card["organ_code"] = js["organ"];
                            // kd is a fresh lower-case GUID for each ledger row.
                            lxd_card["kd"] = Jalmevik.Forest.base_function.GenerateGUID().ToLower();
                            ls_sql = ForestJson.to_sql(lxd_card, theDB.Database + ".account_integral", "", @"busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd", "", ";");
                            lsb_sql.AppendLine(ls_sql);
                            // The subtraction runs in SQL, so it applies to the balance stored
                            // when the batch executes. The invariant culture keeps a '.' decimal
                            // point, so 12.5 is written as 12.5 and never as 12,5.
                            ls_sql = string.Format("update {0}.vip_cards set integral_all=integral_all - ({2} * {3}) where card_id='{1}';", theDB.Database, SqlText(ls_cardid), ll_integral_pay.ToString(CultureInfo.InvariantCulture), li_state);
                            lsb_sql.AppendLine(ls_sql);
                        }
                        // PRORESULT stores the card rows as the caller sent them, not the balances
                        // that result.
                        ls_prorestult_jsn = global::g.xjson.to_string(la_card);
                        ls_sql = string.Format("update {0}.vip_orders set status=1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}'", theDB.Database, SqlText(ls_billid), SqlText(ls_prorestult_jsn));
                        lsb_sql.AppendLine(ls_sql);
                        //检查是否被其它服务器写入,如果是,以服务器上的为准
                        ls_sql = string.Format("select 1 from {0}.vip_orders where billid='{1}' and status<>0", theDB.Database, SqlText(ls_billid));
                        if (theDB.GetString(ls_sql) != string.Empty) throw new Exception("该订单已被其它用户修改！");
                        // A vip_card_jns ledger entry carrying this order id also counts as
                        // already processed, so the batch is abandoned.
                        ls_sql = string.Format("select 1 from {0}.vip_card_jns where orderid='{1}'", theDB.Database, SqlText(ls_billid));
                        if (theDB.GetString(ls_sql) != string.Empty) throw new Exception("该订单已被其它用户修改！");

                        // The order row, every ledger row and balance update, and the status=1
                        // update commit together or not at all. A failure here raises a plain
                        // Exception, which the handlers below rethrow without writing status -1.
                        if (!theDB.ExecuteSQLTransaction(lsb_sql.ToString())) throw new Exception(theDB.ErrorMessage);
                        // The row is read back so the returned JSON holds what was stored,
                        // including status 1 and PRORESULT.
                        ls_sql = string.Format("select * from {0}.vip_orders where billid='{1}'", theDB.Database, SqlText(ls_billid));
                        List<xdic> lxd_orders = theDB.GetSQLJSon(ls_sql);
                        if (lxd_orders.Count < 1) throw new Exception("订单读取失败!");
                        js = lxd_orders[0];
                        js["trade_status"] = "TRADE_FINISHED";
                        ls_prorestult_jsn = global::g.xjson.to_string(js);
                    }
                }
                catch (ServerWarningException e)
                {
                    // Validation failures (bad state, no cards, unknown card, too few points) mark
                    // the order -1 with the message as PRORESULT. An error while writing that
                    // status is swallowed, so the original warning is what gets rethrown.
                    ls_sql = string.Format("update {0}.vip_orders set status=-1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}';", theDB.Database, SqlText(ls_billid), SqlText(e.Message));
                    try { theDB.ExecuteSQLTransaction(ls_sql); }
                    catch { }
                    throw;
                }
                catch
                {
                    // Every other exception leaves the order status as it is.
                    throw;
                }
            }
            return ls_prorestult_jsn;
        }

        /// <summary>
        /// Records a top-up for each group row in js["parm"]. It computes bonus amounts from
        /// supply_info promotions and writes vip_orders, supply_fath and supply_chi in one batch,
        /// then runs a verify procedure and returns the updated vip_orders row as an xdic. Any
        /// failure after the batch marks the order -1, deletes the supply_fath header and throws.
        /// </summary>
        public override object OnlineSupply(xdic js)
        {
            decimal ld_sum_sell = 0, ld_money = 0, ld_tickpre = 0;
            IForestConnection theDB = null;
            string ls_sql = string.Empty;
            string ls_billid = string.Empty;
            object[] la_group = null;
            StringBuilder lsb_sql = new StringBuilder();
            string ls_id = string.Empty, ls_disabled = string.Empty, ls_organ = string.Empty, ls_printbills = "bill_309";
            string ls_prorestult_jsn = string.Empty, ls_orderid = string.Empty;
            string ls_organ_code = string.Empty, ls_money_type = "00", ls_remark = string.Empty;
            string ls_error = string.Empty, ls_organ_mis = string.Empty, ls_operator = string.Empty;
            xdic lxd_pre = null;
            List<xdic> llxd_sql = null;
            List<xdic> llxd_pre = null;

            // The non-puma branch leaves Database unset here. It is set once corpid has been read
            // from system_config.
            if (NoName.ModuleFileName.ToLower() == "puma") { theDB = hc != null ? hc : new TeroConnection(); theDB = new TeroConnection(); theDB.Database = "db" + corpid; theDB.Certificate = AppSecrect; theDB.Open(iniFile, "CardServerInfo"); }
            else { theDB = hc != null ? hc : new SQLDbConnection(); theDB.Certificate = AppSecrect; theDB.Open(); }

            using (theDB)
            {
                // The instance field corpid is overwritten with the configured CORPID before the
                // database name is built, so later calls on this object use it too.
                ls_sql = "select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
                ls_organ_mis = theDB.GetString(ls_sql);
                corpid = ls_organ_mis;
                ls_organ = corpid;
                theDB.Database = "db" + corpid;
                la_group = js["parm"] as object[];
                // This check throws before anything is written.
                if (la_group == null || la_group.Length == 0) throw new ServerWarningException("未能获取有效的卡数据!");
                ls_sql = string.Format("select message from {0}.system_config where code='MS'", theDB.Database);
                ls_organ_code = theDB.GetString(ls_sql);
                // posid feeds the supply id prefix, receipt is the order number, and name is
                // passed to the verify procedure as the operator.
                ls_billid = Jalmevik.Forest.ForestJson.GetItem(js, "posid");
                ls_orderid = Jalmevik.Forest.ForestJson.GetItem(js, "receipt");
                ls_operator = Jalmevik.Forest.ForestJson.GetItem(js, "name");
                ls_remark = js.GetString("remark");
                // With no receipt, the id comes from the server bill series bill_309. With posid
                // "wx" in any case, it is "WX" plus xapi.right applied to billid with 8, plus the
                // current milliseconds as three digits.
                if (ls_orderid == string.Empty)
                {
                    ls_id = theDB.GetServerBillid(corpid, ls_printbills, "", 10, theDB.Database);
                }
                else
                {
                    if (ls_billid.ToLower() == "wx")
                    {
                        ls_id = "WX" + global::g.xapi.right(js.GetString("billid"), 8) + DateTime.Now.ToString("fff");
                    }
                    else
                    {
                        // posid is padded or cut to five characters, then yyMMdd and receipt
                        // characters 4 to 8 are appended. For example, posid "P12" becomes
                        // "P1200", and receipt "R0012345678" contributes "12345". A receipt
                        // shorter than eight characters makes Substring throw.
                        ls_id = ls_billid;
                        if (ls_id.Length < 5) ls_id = (ls_id + "000000").Substring(0, 5);
                        ls_id = ls_id.Substring(ls_id.Length - 5);
                        ls_id = ls_id + DateTime.Now.ToString("yyyyMMdd").Substring(2, 6) + ls_orderid.Substring(3, 5);
                    }
                    // When the caller gave no remark, one is built from posid and receipt.
                    if (ls_remark == string.Empty) ls_remark = ls_billid + " " + ls_orderid + "续款";
                }
                if (ls_id == string.Empty) throw new ServerWarningException("获取续款单号失败！");
                // js becomes the header row and feeds both the vip_orders and supply_fath
                // statements through different column lists. orderid copies billid, which is the
                // key used to update vip_orders afterwards.
                js["id"] = ls_id;
                js["busdate"] = DateTime.Today;
                js["money_type"] = ls_money_type;
                js["money"] = 0;
                js["money_pre"] = 0;
                js["payment"] = js.GetString("payment") == string.Empty ? "现金" : js.GetString("payment");
                js["operator"] = js["receid"];
                js["recdate"] = DateTime.Now;
                js["organ_code"] = ls_organ_code;
                js["remark"] = ls_remark;
                js["orderid"] = js["billid"];
                js["bill_type"] = "提货卡续款单";
                ls_sql = ForestJson.to_sql(js, theDB.Database + ".vip_orders", "", @"paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume", "", ";");
                lsb_sql.AppendLine(ls_sql);
                ls_sql = ForestJson.to_sql(js, theDB.Database + ".supply_fath", "", "id,busdate,organ,money_type,money,money_pre,payment,operator,recdate,organ_code,remark,orderid,bill_type", "", ";");
                lsb_sql.AppendLine(ls_sql);
                // Lists the promotions active today that have a positive sum_sell and rate,
                // largest threshold first. FirstOrDefault therefore picks the largest threshold
                // not above the row amount.
                ls_sql = string.Format("select * from {0}.supply_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') and sum_sell>0 and rate>0 order by sum_sell desc", theDB.Database);
                llxd_pre = theDB.GetSQLJSon(ls_sql);
                foreach (xdic xrow in la_group)
                {
                    ld_sum_sell = xrow.GetDecimal("sum_sell");
                    ld_money = xrow.GetDecimal("sum_price");
                    ld_tickpre = 0;
                    ls_disabled = string.Empty;
                    // When sum_price is absent, the bonus is floor(sum_sell / threshold) * rate.
                    // Example: with tiers 200/rate 30 and 100/rate 10, a sum_sell of 250 picks
                    // 200, and floor(1.25) * 30 gives 30. A matched row with fewer than three
                    // columns gives no bonus.
                    if (!xrow.ContainsKey("sum_price") && llxd_pre != null)
                    {
                        lxd_pre = llxd_pre.FirstOrDefault(row => row.GetDecimal("sum_sell") <= ld_sum_sell);
                        if (lxd_pre == null || lxd_pre.Keys.Count < 3) ld_money = 0;
                        else
                        {
                            ld_money = Math.Floor(xrow.GetDecimal("sum_sell") / lxd_pre.GetDecimal("sum_sell")) * lxd_pre.GetDecimal("rate");//使策略类型固定为推荐率
                            // A promotion of type "返利" flags the row qflag "05", which the check
                            // below turns into tick_pre.
                            if (lxd_pre.GetString("type") == "返利") xrow["qflag"] = "05";
                        }
                    }
                    else
                    {
                        // When sum_price is supplied, the bonus is the difference: sum_price 120
                        // with sum_sell 100 gives 20.
                        ld_money = ld_money - xrow.GetDecimal("sum_sell");//充值返利金额直接取实际的输入
                    }
                    // A row flagged "05", by the caller or just above, carries a positive bonus as
                    // tick_pre instead of money_pre.
                    if (ForestJson.GetItem(xrow, "qflag") == "05" && ld_money > decimal.Zero)
                    {
                        ld_tickpre = ld_money;
                        ld_money = 0;
                        ls_disabled = "充值送返利";
                    }
                    xrow["id"] = ls_id;
                    xrow["money"] = xrow["sum_sell"];
                    // A negative bonus, where sum_price is below sum_sell, is stored as zero.
                    xrow["money_pre"] = ld_money > decimal.Zero ? ld_money : decimal.Zero;
                    xrow["tick_pre"] = ld_tickpre;
                    xrow["money_old"] = 0;
                    xrow["money_preold"] = 0;
                    xrow["regular"] = ls_disabled;
                    xrow["name"] = "";
                    xrow["remark"] = "";
                    xrow["kd"] = base_function.GenerateGUID().ToLower();
                    xrow["tick"] = 0;
                    xrow["nature"] = "";
                    xrow["integral_bl"] = 0;
                    xrow["integral"] = 0;
                    xrow["integral_all"] = 0;
                    lxd_pre = null;
                    // Picks one promotion per row. Voucher ('卡券') promotions qualify when their
                    // sum_sell is at least the row amount. Other promotions qualify when nature is
                    // empty, when a W:[...] pattern contains today's weekday number (Sunday is 0),
                    // or when an M:[...] list contains today's day of month. The ordering puts
                    // vouchers first, then higher sum_sell, then weekday and day-of-month matches.
                    ls_sql = string.Format(@"select * from {0}.supply_info where startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and type='卡券' and sum_sell>={1}
				union all
				select * from {0}.supply_info where startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and type<>'卡券'
						and (ifnull(nature,'')='' or nature like 'W:[%{2}%]' or nature like 'M:[{3},%]' or nature like 'M:[%,{3}]%' or nature like 'M:[%,{3},%]' or nature='M:[{3}]') 
					order by (case when type='卡券' then 0 else 1 end) asc,
								sum_sell desc,
								(case when nature like 'W:[%{2}%]' then 0 else 1 end),
								(case when nature like 'M:[{3},%]' or nature like 'M:[%,{3}]%' or nature like 'M:[%,{3},%]' or nature='M:[{3}]' then 0 else 1 end),
								nature,
								sort
", theDB.Database, xrow.GetDecimal("sum_sell"), Convert.ToInt32(DateTime.Today.DayOfWeek), System.DateTime.Now.Day);
                    llxd_sql = theDB.GetSQLJSon(ls_sql);
                    if (llxd_sql != null && llxd_sql.Count > 0) lxd_pre = llxd_sql[0];
                    if (lxd_pre != null)
                    {
                        // A matched promotion overwrites regular, so "充值送返利" set above is replaced
                        // by the promotion code.
                        xrow["type"] = "充值送" + lxd_pre.GetString("type");
                        xrow["remark"] = lxd_pre["name"];
                        xrow["regular"] = lxd_pre["code"];
                        xrow["nature"] = lxd_pre.GetString("card_type");
                        xrow["integral_bl"] = lxd_pre.GetDecimal("rate");
                        // Points are sum_sell * rate percent for the "积分" type only: 200 at rate 5
                        // gives 10 points.
                        xrow["integral"] = lxd_pre.GetString("type") == "积分" ? xrow.GetDecimal("sum_sell") * lxd_pre.GetDecimal("rate") * 0.01m : 0;
                    }
                }
                // Every group row becomes one supply_chi line under the shared supply id.
                ls_sql = ForestJson.to_sql(la_group, theDB.Database + ".supply_chi", "", @"id,card_id,card_face,amount,money,money_pre,tick_pre,money_old,money_preold,regular,nature,integral_bl,integral,integral_all,name,remark,kd,tick", "", ";");
                lsb_sql.AppendLine(ls_sql);
                // Lines that carry only card_face get card_id and integral_all filled in from
                // vip_cards, matched by face.
                ls_sql = string.Format(@"update {0}.supply_chi inner join {0}.vip_cards vip_cards on vip_cards.card_face=supply_chi.card_face
						set {0}.supply_chi.card_id=vip_cards.card_id,{0}.supply_chi.integral_all=vip_cards.integral_all
					where {0}.supply_chi.id='{1}' and {0}.supply_chi.card_id='';", theDB.Database, SqlText(ls_id));
                lsb_sql.AppendLine(ls_sql);
                // money_old snapshots the card's current total in bags whose nature equals the
                // money type.
                ls_sql = string.Format(@"update {0}.supply_chi set money_old=ifnull((select sum(vip_bags.card_money) from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards 
						where vip_bags.book_id=vip_cards.book_id and vip_cards.card_id = supply_chi.card_id and vip_bags.nature='{2}'),0)
					where supply_chi.id='{1}';", theDB.Database, SqlText(ls_id), ls_money_type);
                lsb_sql.AppendLine(ls_sql);
                // ls_money_type is "00" here, so money_preold is also filled from bags of nature
                // "01".
                if (ls_money_type == "00")
                {
                    ls_sql = string.Format(@"update {0}.supply_chi set money_preold=ifnull((select sum(vip_bags.card_money) from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards 
						where vip_bags.book_id=vip_cards.book_id and vip_cards.card_id = supply_chi.card_id and vip_bags.nature='01'),0)
					where supply_chi.id='{1}';", theDB.Database, SqlText(ls_id));
                    lsb_sql.AppendLine(ls_sql);
                }

                //——————————————执行sql—————————————————
                if (!theDB.ExecuteSQLTransaction(lsb_sql.ToString())) throw new Exception(theDB.ErrorMessage);
                //——————————————续款审核—————————————————               
                ls_sql = string.Format(@"select card_face from {0}.supply_chi supply_chi where id='{1}' 
				and not exists(select 1 from {0}.vip_cards vip_cards where vip_cards.card_id=supply_chi.card_id and vip_cards.card_face=supply_chi.card_face);", theDB.Database, SqlText(ls_id));
                // Runs after the batch has committed. The query lists lines whose card_id and
                // card_face pair is missing from vip_cards, and result text longer than five
                // characters is treated as such card faces.
                ls_error = theDB.GetSQLResult(ls_sql);
                if (ls_error.Length > 5)//卡不匹配错误
                {
                    ls_error = ls_error + "为无效卡!";
                }
                else
                {
                    // Calls up_supply_verify, or up_supplyfq_verify for money type "09", with
                    // organ, supply id and operator, where the operator defaults to SYSTEM. A
                    // negative return counts as failure.
                    ls_sql = string.Format("execute {0}.up_supply{4}_verify '{1}','{2}','{3}'", theDB.Database, SqlText(ls_organ), SqlText(ls_id), ls_operator == string.Empty ? "SYSTEM" : SqlText(ls_operator), ls_money_type == "09" ? "fq" : "");
                    if (theDB.ExecuteProc(ls_sql) < 0)
                    {
                        ls_error = theDB.ErrorMessage;
                    }
                    else
                    {
                        // For each card, totals the ledger entries written under the supply id:
                        // principal moves of the money type and bonus moves of type "01", each
                        // added to its old balance. Example: money_old 100 plus a 200 top-up gives
                        // money_new 300.
                        ls_sql = string.Format(@"select 
					vip_card_jns.card_id,
					vip_card_jns.card_face,
					supply_chi.money_old,
					supply_chi.money_preold,
					sum(case when vip_card_jns.nature='{2}' then vip_card_jns.money else 0 end) as sum_supply,
					sum(case when vip_card_jns.nature='01' then vip_card_jns.money else 0 end) as money_pre,
					supply_chi.money_old + sum(case when vip_card_jns.nature='{2}' then vip_card_jns.money else 0 end) as money_new,
					supply_chi.money_preold + sum(case when vip_card_jns.nature='01' then vip_card_jns.money else 0 end) as money_prenew
				from {0}.vip_card_jns vip_card_jns,{0}.supply_chi supply_chi
				where vip_card_jns.billid='{1}'
					and supply_chi.id='{1}'
					and supply_chi.card_id=vip_card_jns.card_id
				group by vip_card_jns.card_id,vip_card_jns.card_face,supply_chi.money_old,supply_chi.money_preold", theDB.Database, SqlText(ls_id), ls_money_type);
                        llxd_sql = theDB.GetSQLJSon(ls_sql);
                        // No summary rows means the procedure left no ledger entries for this id.
                        if (llxd_sql.Count <= 0)
                        {
                            ls_error = "续款失败:帐表写入失败!";
                        }
                        else
                        {
                            //循环续款结束
                            ls_error = global::g.xjson.to_string(llxd_sql);
                            // PRORESULT stores the per-card summary. An error during this status
                            // update is swallowed, and the order row is still read back and
                            // returned.
                            ls_sql = string.Format("update {0}.vip_orders set status=1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}';", theDB.Database, SqlText(js["orderid"]), SqlText(ls_error));
                            try { theDB.ExecuteSQLTransaction(ls_sql); }
                            catch { }
                            //——————————————获取返回报文—————————————————
                            ls_sql = string.Format("select * from {0}.vip_orders where billid='{1}'", theDB.Database, SqlText(js["orderid"]));
                            llxd_sql = theDB.GetSQLJSon(ls_sql);
                            if (llxd_sql.Count < 1) throw new Exception("订单读取失败!");
                            return llxd_sql[0];
                        }
                    }
                }
                //续款出错处理
                ls_sql = string.Format("update {0}.vip_orders set status=-1,proresult='{2}' where billid='{1}';", theDB.Database, SqlText(js["billid"]), SqlText(ls_error));
                // On the error path, the supply_fath header is deleted in the same transaction as
                // the status -1 update. The supply_chi lines are not touched.
                if (ls_id != string.Empty) ls_sql += string.Format("delete from {0}.supply_fath where id='{1}'", theDB.Database, SqlText(ls_id));
                // ex holds the exception the connection recorded for the failed transaction.
                if (!theDB.ExecuteSQLTransaction(ls_sql)) throw theDB.ex;
                js["status"] = "-1";
                js["proresult"] = ls_error;
                ls_prorestult_jsn = global::g.xjson.to_string(js);
                // The message is the invalid-card list, the procedure error, or the ledger failure
                // text.
                throw new Exception(ls_error);
            }
        }

        public override object GetIntegralPayPay(xdic js)
        {
            // Point payments are queried the same way as other online payments.
            return GetOnlinePayResult(js);
        }
        /// <summary>
        /// Builds a payment result for billid, marking ReturnCode OK or FAIL. It also changes js by
        /// setting PayType, Func (kept as return_query or forced to query) and order_sn.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            string lsErr = string.Empty;
            IForestConnection theDB = null;
            xdic rjx_result = new xdic();
            string sql = string.Empty;
            List<xdic> llxd_card = null;
            rjx_result["ReturnCode"] = "FAIL";
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            // "微卡券" payments go to the account_wkq lookup before any connection is opened here.
            if (js.GetString("payment") == "微卡券") return GetWkqOnlinePayResult(js);
            // hc is reused when set. In the non-puma case, Database is assigned after Open.
            if (hc == null)
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    theDB = new TeroConnection();
                    theDB.Database = "db" + corpid;
                    theDB.Certificate = AppSecrect;
                    theDB.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    theDB = new SQLDbConnection();
                    theDB.Certificate = AppSecrect;
                    theDB.Open();
                    theDB.Database = "db" + corpid;
                }
            }
            else theDB = hc;

            using (theDB)
            {
                // Serialises the read and the backfill below on the IsOnliePayRunning object.
                lock (IsOnliePayRunning)
                {
                    sql = string.Format("select * from {0}.vip_orders where billid='{1}'", theDB.Database, SqlText(js.GetString("billid")));
                    List<xdic> llxd_refund = theDB.GetSQLJSon(sql);
                    // Only a vip_orders row with status 1 is returned directly. No row, an empty
                    // list or any other status falls through to rebuilding the result from
                    // vip_card_jns.
                    if (llxd_refund == null || !(llxd_refund?.FirstOrDefault()?.GetInt32("status") == 1))
                    {
                        //库无记录，从账表获取支付详情
                        sql = string.Format(@"select 
					nd as line_no,
					'储值卡' as payment,
					card_id,
					card_face,
					acceptid,
					nature as cardtype,
					nature as region,
					nature,
					nature as money_type,
					money as sum_pay,
					orderid as billid 
				from {0}.vip_card_jns where orderid='{1}'", theDB.Database, SqlText(js.GetString("billid")));
                        llxd_refund = theDB.GetSQLJSon(sql);
                        // Ledger rows mark the order status 1 with the ledger JSON as PRORESULT.
                        // The first ledger row becomes the result and total_amount is their sum,
                        // so rows of 30 and 20 give 50.
                        if (llxd_refund != null && llxd_refund.Count > 0)
                        {
                            sql = string.Format("update {0}.vip_orders set status=1,PRORESULT='{2}' where billid='{1}'", theDB.Database, SqlText(js.GetString("billid")), SqlText(global::g.xjson.to_string(llxd_refund)));
                            theDB.ExecuteSQL(sql);
                            rjx_result = llxd_refund[0];
                            rjx_result["PRORESULT"] = global::g.xjson.to_string(llxd_refund);
                            rjx_result["total_amount"] = llxd_refund.Sum(row => row.GetDecimal("sum_pay"));
                        }
                    }
                    else
                    {
                        rjx_result = llxd_refund[0];
                        rjx_result["total_amount"] = rjx_result["sum_pay"];
                    }
                    // After the fallback, llxd_refund holds the ledger rows, so an order with
                    // neither a status 1 row nor ledger entries fails here.
                    if (llxd_refund == null || !(llxd_refund.Count > 0))
                    {
                        rjx_result["sub_msg"] = "订单生成失败!";
                        rjx_result["Status"] = "100";
                        rjx_result["code"] = "ORDER_FAIL";
                        rjx_result["order_status"] = "ORDER_FAIL";
                        rjx_result["trade_status"] = "ORDER_FAIL";
                    }
                    else
                    {
                        sql = string.Format("select * from {0}.vip_card_jns where orderid='{1}'", theDB.Database, SqlText(js.GetString("billid")));
                        llxd_card = theDB.GetSQLJSon(sql);
                        rjx_result["ReturnCode"] = "OK";
                        // A null total_amount falls back to the row's money column.
                        rjx_result["total_amount"] = rjx_result["total_amount"] ?? rjx_result["money"];
                        rjx_result["code"] = "SUCCESS";
                        rjx_result["Status"] = "1";
                        rjx_result["order_status"] = "SUCCESS";
                        rjx_result["trade_status"] = "TRADE_SUCCESS";
                        // account_card carries every ledger row for the order.
                        rjx_result["account_card"] = llxd_card;
                    }
                }
                return rjx_result;
            }
        }
        /// <summary>
        /// Looks for an account_wkq row matching card_num, billid and state -1. A match is returned
        /// with money as total_amount and Status "00"; otherwise the result carries ORDER_FAIL
        /// codes. A new connection is stored in hc, and the using block disposes hc afterwards.
        /// </summary>
        public override object GetWkqOnlinePayResult(xdic js)
        {
            string lsErr = string.Empty, ls_billid = string.Empty;
            string sql;
            xdic rjx_result = new xdic();
            string json = string.Empty;
            if (hc == null)
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    hc = new TeroConnection();
                    hc.Database = "db" + corpid;
                    hc.Certificate = AppSecrect;
                    hc.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    hc = new SQLDbConnection();
                    hc.Database = "db" + corpid;
                    hc.Certificate = AppSecrect;
                    hc.Open(iniFile, "Main");
                }
            }
            using (hc)
            {
                ls_billid = js.GetString("billid");
                sql = string.Format("select * from {0}.account_wkq where card_num='{1}' and billid='{2}' and state=-1", hc.Database, SqlText(js.GetString("card_id")), SqlText(js.GetString("billid")));
                List<xdic> rs = hc.GetSQLJSon(sql);
                // With no match, sub_msg is set and control falls through to the ORDER_FAIL fields
                // below.
                if (rs == null || !(rs.Count > 0))
                {
                    rjx_result["sub_msg"] = "订单生成失败!";
                }
                else
                {
                    rjx_result = rs[0];
                    rjx_result["total_amount"] = rjx_result["money"];
                    rjx_result["code"] = "SUCCESS";
                    rjx_result["Status"] = "00";
                    rjx_result["order_status"] = "SUCCESS";
                    rjx_result["trade_status"] = "TRADE_SUCCESS";
                    return rjx_result;
                }
                rjx_result["code"] = "ORDER_FAIL";
                rjx_result["order_status"] = "ORDER_FAIL";
                rjx_result["trade_status"] = "ORDER_FAIL";
                return rjx_result;
            }
        }
    }
}
