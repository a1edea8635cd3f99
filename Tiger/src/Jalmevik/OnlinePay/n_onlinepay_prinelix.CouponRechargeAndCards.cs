/*
 * Runs member-card operations against the company database named "db" plus corpid: crediting a
 * coupon's money to a card, moving every positive balance from one card face to another,
 * reactivating a card, paging point history, registering and verifying a card swap, and looking up
 * cards by face, mobile or any identifier. Most public methods cast their argument to xdic and
 * reject a failed cast, and most open their own SQLDbConnection by setting Database and
 * Certificate before Open. Methods that write collect statements into one batch and hand it to a
 * single transaction call. EscapeSqlText doubles backslashes and quotes in request values before
 * they are spliced into SQL text.
 */
using System;

using System.Data;
using System.Text;
using System.IO;
using System.Collections.Generic;


using System.Web;
using System.Web.Mail;

using System.Linq;

using Jalmevik.Forest;
using g;
using Elvatix;

namespace Jalmevik.OnlinePay
{
	/// <summary>
    /// 实现功能
	/// </summary>
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
	{
        /// <summary>
        /// 代金券充值
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object RechargeFromCoupon(object obj)
        {
            // The request must carry couponnum, authcode and card_face. If couponnum matches a
            // card face in vip_cards, every positive bag balance of that card is moved to the card
            // named by card_face. Otherwise couponnum is looked up in account_coup and the
            // coupon's money is credited to the target card. Both branches only build SQL text
            // here, then run it all at once.
            xdic account_coup = obj as xdic;
            string sql = string.Empty;
            // Collects every generated statement, one per line; the database is not written until
            // ExecuteTransaction runs the whole text at the end.
            StringBuilder summary = new StringBuilder();
            string result = string.Empty;
            if (account_coup == null)
                throw new ServerWarningException("请求参数不正确!");

            List<xdic> list = null;
            List<xdic> cards = null;
            xdic form = null;
            xdic item = null;
            string file = string.Empty;
            using (SQLDbConnection sql_cn = new SQLDbConnection())
            {
                // The same database name is used as the schema prefix in the card-to-card branch,
                // while the coupon branch uses unprefixed table names.
                sql_cn.Database = "db"+corpid;
                sql_cn.Certificate = AppSecrect;
                sql_cn.Open();
                // This lookup decides the branch: a hit on card_face means card-to-card transfer,
                // no hit means coupon recharge.
                sql = string.Format("select * from {0}.vip_cards where card_face='{1}'",sql_cn.Database,EscapeSqlText(account_coup["couponnum"]));
                list = sql_cn.GetSQLJSon(sql);
                if (list != null && list.Count > 0)
                {
                    #region
                    // If several cards share the face, only the first returned row is used.
                    form = list.FirstOrDefault();
                    //步骤1.验证授权码
                    if (form.GetString("authcode") == string.Empty)
                        throw new ServerWarningException("授权码为空,不允许进行本项操作");
                    if (form.GetString("authcode") != account_coup.GetString("authcode"))
                        throw new ServerWarningException("验证码错误");

                    // A card face that already has a journal row with resume '换卡换出' is refused
                    // before anything is built.
                    sql = string.Format("select 1 from {0}.vip_card_jns where card_face='{1}' and resume='换卡换出'", sql_cn.Database, EscapeSqlText(account_coup["couponnum"]));
                    if (sql_cn.Exists(sql))
                        throw new ServerWarningException("当前卡不允许进行本项操作!");
                    //步骤2.校验新卡号是否在vip_cards存在
                    sql = string.Format("select * from {0}.vip_cards where card_face='{1}'", sql_cn.Database, EscapeSqlText(account_coup["card_face"]));
                    // The target is resolved by card_face from the request; its book_id and
                    // card_id receive the incoming rows and balance updates below.
                    xdic newcard = sql_cn.GetSQLJSon(sql).FirstOrDefault();
                    if (newcard == null)
                        throw new ServerWarningException("转入卡号无效!");
                        
                    form["busdate"] = DateTime.Now;

                    // Fifteen digits: two each for year, month, day, hour, minute and second, then
                    // three for milliseconds. Every row of this operation shares this billid, and
                    // the replacecard inserts later select by it.
                    form["billid"] = DateTime.Now.ToString("yyMMddHHmmssfff");
                    form["resume"] = "换卡换出";

                    form["state"] = -1;

                    // Each returned row is one balance bag of the source book, distinguished by
                    // nature. The loop emits eight statements per positive bag.
                    sql = string.Format("select * from {0}.vip_bags where book_id='{1}';",sql_cn.Database, form["book_id"]);
                    List<xdic> bags = sql_cn.GetSQLJSon(sql);
                    foreach (xdic bag in bags)
                    {
                        if (bag == null)
                            throw new ServerWarningException("原卡余额异常!");

                        // Bags at zero or below produce no journal rows and no balance updates. If
                        // no bag is positive, the batch contains only the two replacecard inserts,
                        // which then find no rows for this billid.
                        if (bag.GetDecimal("card_money") <= 0)
                        {
                            continue;
                        }

                        // item is reused for both sides of the transfer. It is first filled as the
                        // outgoing row for the source card, with state -1 and depart set to the
                        // target face. It is written, then overwritten in place as the incoming
                        // row for the target card and written again.
                        item = new xdic();
                        item["busdate"] = form["busdate"];
                        item["book_id"] = form["book_id"];
                        item["card_id"] = form["card_id"];
                        item["card_face"] = form["card_face"];
                        item["billid"] = form["billid"];
                        item["resume"] = "换卡换出";
                        item["nature"] = bag["nature"];
                        item["acceptid"] = "";

                        item["sum_sell"] = 0;
                        item["money"] = bag["card_money"];
                        item["state"] = -1;

                        item["organ"] = form["organ"];
                        item["depart"] = newcard["card_face"];

                        item["posid"] = form["posid"];
                        item["receid"] = form["receid"];
                        item["receipt"] = form["receipt"];
                        item["orderid"] = form["orderid"];

                        item["balance"] = 0;

                        // On the outgoing row cs takes the whole source card's card_money. On the
                        // incoming row it takes only this bag's money.
                        item["cs"] = form["card_money"];
                        item["statu"] = 0;
                        item["remark"] = "换卡换出";
                        // For example, billid B, card_id C and nature 00 give "B,C,00". The result
                        // differs per card and nature within one bill.
                        item["kd"] = form.GetString("billid") + "," + form.GetString("card_id") + "," + bag.GetString("nature");

                        // "replace" mode with explicit column lists. The vip_card_jns list
                        // includes remark; the account_card list omits it.
                        sql = ForestJson.to_sql(item, sql_cn.Database+".vip_card_jns", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,remark,kd");
                        summary.AppendLine(sql);

                        sql = ForestJson.to_sql(item, sql_cn.Database+".account_card", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd");
                        summary.AppendLine(sql);

                        // Only the card identity, depart, resume, state, cs, statu, remark and kd
                        // change. busdate, billid, nature and money carry over from the outgoing
                        // row, so both rows pair up by billid and nature.
                        item["book_id"] = newcard["book_id"];
                        item["card_id"] = newcard["card_id"];
                        item["card_face"] = newcard["card_face"];

                        item["depart"]=form["card_face"];
                        item["resume"] = "换卡换入";
                        item["state"] = 1;
                        item["cs"] = bag["card_money"];
                        item["statu"] = 0;
                        item["remark"] = "换卡换入";
                        item["kd"] = form.GetString("billid") + "," + newcard.GetString("card_id") + "," + bag.GetString("nature");

                        sql = ForestJson.to_sql(item, sql_cn.Database+ ".vip_card_jns", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,remark,kd");
                        summary.AppendLine(sql);

                        sql = ForestJson.to_sql(item,sql_cn.Database+ ".account_card", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd");
                        summary.AppendLine(sql);

                        // Worked example: a bag of nature '00' holding 50 subtracts 50 from that
                        // source bag and from the source card total. It adds 50 to the target's
                        // '00' bag and to the target card total. The target bag update only
                        // changes an existing row of the same nature.
                        sql = string.Format("update {0}.vip_bags set card_money=card_money - {2} where book_id='{1}' and nature='{3}';", sql_cn.Database, form["book_id"], bag["card_money"], bag["nature"]);
                        summary.AppendLine(sql);

                        // ifnull treats a missing card total as 0, so the subtraction yields a
                        // number rather than null.
                        sql = string.Format("update {0}.vip_cards set card_money=ifnull(card_money,0) - {2} where book_id='{1}';", sql_cn.Database, form["book_id"], bag["card_money"], bag["nature"]);
                        summary.AppendLine(sql);

                        sql = string.Format("update {0}.vip_bags set card_money=card_money + {2} where book_id='{1}' and nature='{3}';", sql_cn.Database, newcard["book_id"], bag["card_money"], bag["nature"]);
                        summary.AppendLine(sql);

                        sql = string.Format("update {0}.vip_cards set card_money=ifnull(card_money,0) + {2} where book_id='{1}';", sql_cn.Database, newcard["book_id"], bag["card_money"], bag["nature"]);
                        summary.AppendLine(sql);
                    }
                    // Pairs this bill's outgoing '00' journal row with the incoming '00' row whose
                    // depart equals the outgoing card face, giving one replacecard_chi row. It
                    // must stay after the journal statements in the same batch, because it reads
                    // the rows they write.
                    sql = string.Format("insert into replacecard_chi(id,book_id,card_id,card_face,name,money,money_pre,integral_all,book_new,card_new,face_new,name_new,remark,kd,tick)\r\n"
                        + "select \r\n"
                        + "	vip_card_jns.billid as id,\r\n"
                        + "	vip_card_jns.book_id,\r\n"
                        + "	vip_card_jns.card_id,\r\n"
                        + "	vip_card_jns.card_face,\r\n"
                        + "	'' as name,\r\n"
                        + "	vip_card_jns.money,\r\n"
                        + "	0 as money_pre,\r\n"
                        + "	0 as integral_all,\r\n"
                        + "	v1.book_id as book_new,\r\n"
                        + "	v1.card_id as card_new,\r\n"
                        + "	v1.card_face as face_new,\r\n"
                        + "	'' as name_new,\r\n"
                        + "	vip_card_jns.remark,\r\n"
                        + "	vip_card_jns.kd,\r\n"
                        + "	100 as tick\r\n"
                        + "from {0}.vip_card_jns vip_card_jns inner join {0}.vip_card_jns v1 on v1.billid='{1}' and v1.resume='换卡换入' and v1.depart=vip_card_jns.card_face and v1.nature='00'\r\n"
                        + "where vip_card_jns.billid='{1}'\r\n"
                        + "	and vip_card_jns.resume='换卡换出'\r\n"
                        + "	and vip_card_jns.nature='00';", sql_cn.Database, form["billid"]);
                    summary.AppendLine( sql);

                    // The header groups the outgoing rows of this bill by billid, date and organ.
                    // Every item takes organ from form, so one header row results when any bag was
                    // moved.
                    sql = string.Format("insert into replacecard_fath(id,busdate,organ,type,acc_replace,integral_replace,operator,verifier,recdate,ver_date,remark,organ_code,bill_type)\r\n"
                                + "select\r\n"
                                + "	vip_card_jns.billid as id,\r\n"
                                + "	date_format(vip_card_jns.busdate,'%y-%m-%d') as busdate,\r\n"
                                + "	vip_card_jns.organ,\r\n"
                                + "	'' as type,\r\n"
                                + "	'YES' as acc_replace,\r\n"
                                + "	'YES' as integral_replace,\r\n"
                                + "	'SYSTEM' as operator,\r\n"
                                + "	'SYSTEM' as verifier,\r\n"
                                + "	now() as recdate,\r\n"
                                + "	now() as ver_date,\r\n"
                                + "	'' as remark,\r\n"
                                + "	vip_card_jns.organ as organ_code,\r\n"
                                + "	'会员卡换卡登记单' as bill_type\r\n"
                                + "from {0}.vip_card_jns vip_card_jns\r\n"
                                + "where vip_card_jns.billid='{1}'\r\n"
                                + "	and vip_card_jns.resume='换卡换出'\r\n"
                                + "group by \r\n"
                                + "	vip_card_jns.billid,\r\n"
                                + "	date_format(vip_card_jns.busdate,'%y-%m-%d'),\r\n"
                                + "	vip_card_jns.organ;", sql_cn.Database,form["billid"]);
                    summary.AppendLine(sql);

                     #endregion
                }
                else
                {
                    // Coupon branch: all rows for the number are read so their states can be
                    // checked together.
                    sql = string.Format("select * from {0}.account_coup where card_num='{1}'", sql_cn.Database, EscapeSqlText(account_coup["couponnum"]));
                    list = sql_cn.GetSQLJSon(sql);
                    if (list == null || list.Count == 0)
                        throw new ServerWarningException("无效的代金券号码!");

                    // Any row with state -1 means the coupon was already used. This check comes
                    // before the row-count check, so a used coupon reports as used even when it
                    // has extra rows.
                    if (list.FirstOrDefault(row => row.GetInt32("state") == -1) != null)
                        throw new ServerWarningException("该代金券已被核销!");

                    if (list.Count > 2)
                        throw new ServerWarningException("该代金券状态异常!");

                    // The state 1 row becomes form. It is changed below and written back through
                    // to_sql as a state -1 row, so a later call with the same number stops at the
                    // used check.
                    form = list.FirstOrDefault(row => row.GetInt32("state") == 1);
                    if (form == null)
                        throw new ServerWarningException("无效的代金券已号码");
                    //步骤1.验证授权码
                    if (form.GetString("authcode") == string.Empty)
                        throw new ServerWarningException("该代金券不能进行本项操作(无验证码)");
                    if (form.GetString("authcode") != account_coup.GetString("authcode"))
                        throw new ServerWarningException("验证码错误");

                    //步骤2.校验新卡号是否在vip_cards存在
                    sql = string.Format("select * from vip_cards where card_face='{0}'", EscapeSqlText(account_coup["card_face"]));
                    cards = sql_cn.GetSQLJSon(sql);
                    if (cards == null || !(cards.Count > 0))
                        throw new ServerWarningException("转入卡号无效!");
                    xdic card = cards.FirstOrDefault();
                    // Only a card whose state text equals "正常" is accepted; any other state is
                    // echoed in the message.
                    if(card.GetString("state")!="正常")
                        throw new ServerWarningException("该卡状态为"+card.GetString("state"));
                    // form's card fields are replaced by the target card's, so the coupon row
                    // records the card that received the money.
                    form["busdate"] = DateTime.Now;
                    form["book_id"] = card["book_id"];
                    form["card_id"] = card["card_id"];
                    form["card_face"] = card["card_face"];
                    form["billid"] = DateTime.Now.ToString("yyMMddHHmmssfff");
                    form["resume"] = "会员充值";

                    form["state"] = -1;
                    //日志
                    form["kd"] = form.GetString("card_num") + ",消费";
                    sql = ForestJson.to_sql(form, "account_coup", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,statu,organ,depart,startdate,enddate,posid,receid,receipt,orderid,authcode,remark,kd");
                    summary.AppendLine(sql);

                    item = new xdic();
                    item["busdate"] = form["busdate"];
                    item["book_id"] = form["book_id"];
                    item["card_id"] = form["card_id"];
                    item["card_face"] = form["card_face"];
                    item["billid"] = form["billid"];
                    item["resume"] = "续款";

                    // Coupon money always lands in the nature '00' bag, matching the vip_bags
                    // update further down.
                    item["nature"] = "00";

                    item["acceptid"] = form["acceptid"];

                    item["sum_sell"] = form["sum_sell"];
                    // For example, a coupon with money 100 adds a '续款' journal row of 100 with
                    // state 1. It also raises both the '00' bag and the card total by 100.
                    item["money"] = form["money"];
                    item["state"] = 1;

                    item["organ"] = form["organ"];
                    item["depart"] = form["depart"];

                    item["posid"] = form["posid"];
                    item["receid"] = form["receid"];
                    item["receipt"] = form["receipt"];
                    item["orderid"] = form["orderid"];

                    item["balance"] = 0;

                    item["cs"] = form["cs"];
                    item["statu"] = 0;
                    item["remark"] = "代金券充值";
                    item["kd"] = form.GetString("card_id") + "," + form.GetString("kd");

                    sql = ForestJson.to_sql(item, "vip_card_jns", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,remark,kd");
                    summary.AppendLine(sql);

                    sql = ForestJson.to_sql(item, "account_card", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,remark,kd");
                    summary.AppendLine(sql);

                    sql = string.Format("update vip_bags set card_money=card_money + {1} where book_id='{0}' and nature='00';", form["book_id"], form["money"]);
                    summary.AppendLine(sql);

                    sql = string.Format("update vip_cards set card_money=ifnull(card_money,0) + {1} where book_id='{0}';", form["book_id"], form["money"]);
                    summary.AppendLine(sql);
                }
                #region result

                // The finally block writes the dump whether or not the transaction throws; an
                // exception still propagates after the dump. The return below is reached only on
                // success.
                try
                {
                    sql_cn.ExecuteTransaction(summary.ToString());
                }
                finally
                {

                    // form is non-null here because both branches either assign it or throw.
                    // billid makes the file name unique per millisecond.
                    file = NoName.ApplicationPath + "\\Temp\\RechargeFromCoupon_" + form.GetString("billid") + ".txt";
                    try
                    {
                        // The dump holds the request JSON, the final form JSON and every
                        // statement, separated by blank lines. Write errors are swallowed so they
                        // cannot replace the transaction's outcome.
                        System.IO.File.WriteAllText(file, xjson.to_string(account_coup) + "\r\n\r\n" + xjson.to_string(form) + "\r\n\r\n" + summary.ToString());
                    }
                    catch { }
                }
                // Returns the modified row: the source card in the transfer branch, or the coupon
                // row now bound to the target card.
                return form;
                #endregion
            }

        }
        /// <summary>
        /// 唤醒微信卡
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object ActiveWeixinVip(object obj)
        {
            // Finds one card by card_id or card_face, sets every card with that face to state
            // '正常', and returns the selected columns. Those columns do not include state.
            xdic val = obj as xdic;
            if (val == null)
                throw new ServerWarningException("请求参数不正确!");
            // The CASE ordering with limit 1 prefers a card_id match. For example, if X is one
            // card's card_id and another card's face, the card whose card_id is X is chosen.
            string sql = string.Format(@"select 
						vip_cards.customer_id,
						vip_cards.card_id,
						vip_cards.card_face,
						vip_customers.mobile,
						vip_cards.integral_all,
						vip_cards.authcode
					from vip_cards left join vip_customers on vip_cards.customer_id=vip_customers.id
					where vip_cards.card_id='{0}' or vip_cards.card_face='{1}' order by (case when vip_cards.card_id='{0}' then 0 else 1 end) limit 1 ", EscapeSqlText(val.GetString("card_id")), EscapeSqlText(val.GetString("card_face")));

            using (SQLDbConnection sqlcn = new SQLDbConnection())
            {
                sqlcn.Database = "db" + corpid;
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open();
                List<xdic> list = sqlcn.GetSQLJSon(sql);
                if (list == null || list.Count == 0)
                    throw new ServerWarningException("无效的会员卡号!");

                xdic data = list[0];

                // The update targets card_face taken from the found row, not the request value.
                sql = string.Format("update {0}.vip_cards set state='正常' where card_face='{1}'; ", sqlcn.Database, data["card_face"]);

                sqlcn.ExecuteTransaction(sql);

                return data;
            }
        }

        /// <summary>
        /// 积分卡详细
        /// </summary>
        /// <param name="sqlconn"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object PointDetail(SQLDbConnection sqlconn, object obj)
        {

            xdic xdic_obj = obj as xdic;
            if (xdic_obj == null)
                throw new ServerWarningException("请求参数不正确");

            // Supports two paging modes. In keyset mode, lastid returns rows with nd below it. In
            // offset mode, the presence of a page key makes page 1-based and disables lastid.
            int page = -1;
            int lastid = xdic_obj.GetInt32("lastid");
            int pagesize = xdic_obj.GetInt32("pagesize");
            // A missing, zero or negative pagesize falls back to 20.
            if (pagesize <= 0) pagesize = 20;

            if (xdic_obj.ContainsKey("page"))
            {
                page = xdic_obj.GetInt32("page");
                // page 3 with pagesize 20 becomes 2 and yields "limit 40,20". page 0 stays 0, so
                // it returns the same rows as page 1.
                if (page > 0) page--;
                lastid = -1;
            }
            // Without a page key, page stays -1 and is clamped to 0. The offset is then 0 and only
            // lastid narrows the rows, e.g. lastid 500 returns the newest rows with nd below 500.
            if (page < 0) page = 0;
            // state acts as a sign multiplier on sum_price and integral, and resume '积分返利' is
            // shown as '积分兑换'. A lastid of 0 or less makes the nd filter always true.
            string sql = string.Format(@"select nd,
					date_format(account_integral.busdate,'%Y-%m-%d %H:%i:%s') as date,
					account_integral.card_face,
					(case when account_integral.resume='积分返利' then '积分兑换' else account_integral.resume end) as summary,
					account_integral.sum_price*account_integral.state as sum_price,
					account_integral.integral*account_integral.state as qty 
				from account_integral
				where card_face='{0}' 
					and ({1}<=0 or nd<{1})
				order by account_integral.nd desc limit {2},{3}",
                        EscapeSqlText(xdic_obj.GetString("card_face")),
                        lastid,
                        page*pagesize, 
                        pagesize
            );
            // A connection opened here is disposed in the finally block, while a caller's
            // connection is left open for the caller.
            bool ownsConn = sqlconn == null;
            if (sqlconn == null)
            {
                sqlconn = new SQLDbConnection();
                sqlconn.Database = "db" + corpid;
                sqlconn.Certificate = AppSecrect;
                sqlconn.Open();

            }
            List<xdic> list = null;
            try
            {
                list = sqlconn.GetSQLJSon(sql);
            }
            finally
            {
                if (ownsConn)
                    sqlconn.Dispose();
            }

            return list;
        }

        /// <summary>
        /// 微信卡换卡
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object ReplaceCard(object obj)
        {
            // Registers a swap from card face sourceid to targetid. Both faces must exist and a
            // bill number must be issued before anything is written. Three statements then run as
            // one transaction, followed by the verification procedure.
            StringBuilder sql_billing = new StringBuilder();
            string sql = string.Empty;
            xdic request = obj as xdic;
            if (request == null)
                throw new ServerWarningException("请求参数不正确");
            string sourceid = request.GetString("sourceid");
            string targetid = request.GetString("targetid");
            using (SQLDbConnection sqlcn = new SQLDbConnection())
            {
                sqlcn.Database = "db" + corpid;
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open();
                //过程DB库, 语句放在数据库中不易于维护, 可以打包在一起执行
                sql = string.Format("select 1 from vip_cards where card_face='{0}'", EscapeSqlText(sourceid));
                if (!sqlcn.Exists(sql))
                    throw new ServerWarningException("旧卡号在系统中不存在!");

                sql = string.Format("select 1 from vip_cards where card_face='{0}'", EscapeSqlText(targetid));
                if (!sqlcn.Exists(sql))
                    throw new ServerWarningException("新卡号在系统中不存在!");

                // The bill number comes from GetServerBillid with the corpid in sys_config and the
                // "bill_339" key. An empty result aborts before any write.
                string bill_id = sqlcn.GetServerBillid(ForestJson.GetItem(sys_config, "corpid"), "bill_339");
                if (bill_id == string.Empty)
                    throw new ServerWarningException( "获取票据号失败!");
                //系统设置 主营单位
                sql = string.Format( 
                    "insert into replacecard_fath(id,busdate,organ,acc_replace,integral_replace,operator,recdate,organ_code,bill_type)\r\n"+
					"				select '{0}',date_format(now(),'%Y-%m-%d'),message,'YES','YES','微信操作',now(),message,'会员卡换卡登记单' from system_config where code='MS';",bill_id);
                sql_billing.AppendLine(sql);
                // The detail row copies the source card's book, card, money and points, and
                // records the target face.
                sql = string.Format(
                    "insert into replacecard_chi(id,book_id,card_id,card_face,money,integral_all,face_new)\r\n"+
					"				select '{0}',book_id,card_id,card_face,card_money,integral_all,'{2}' from vip_cards where card_face='{1}';",bill_id,EscapeSqlText(sourceid),EscapeSqlText(targetid));
                sql_billing.AppendLine(sql);
                // This update must follow the detail insert in the same batch, since it fills
                // book_new and card_new on the row just inserted.
                sql = string.Format(
                    "update replacecard_chi inner join vip_cards on vip_cards.card_face='{1}'\r\n"+
								"				set replacecard_chi.book_new=vip_cards.book_id,replacecard_chi.card_new=vip_cards.card_id\r\n"+
							"			where replacecard_chi.id='{0}';",bill_id,EscapeSqlText(targetid));
                sql_billing.AppendLine(sql);
                // A false result is treated as failure, and the connection's ex is rethrown.
                if(!sqlcn.ExecuteSQLTransaction(sql_billing.ToString()))
                    throw sqlcn.ex;
                
                // The procedure runs after the batch, as a separate call. A negative return is
                // treated as failure.
                sql =  string.Format("execute up_replacecard_verify '{0}','{1}','微信操作'",corpid,bill_id);
                if (sqlcn.ExecuteProc(sql) < 0)
                    throw sqlcn.ex;
                return request;
            }
        }
        /// <summary>
        /// 根据卡面号查询卡
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object GetCardListByMobile(object obj)
        {
            // card_face takes precedence over mobile when both are given. Only cards in state '正常'
            // are returned.
            string sql = string.Empty;
            string mobile = string.Empty;
            string card_face = string.Empty;
            string card_id = string.Empty;
            xdic request = obj as xdic; ;
            if (request == null)
                throw new ServerWarningException("请求参数不正确");
            card_face = request.GetString("card_face");
            // mobile is lowercased, so the check below matches "undefined" in any case.
            mobile = request.GetString("mobile").ToLower();
            // Returns null when both values are empty. It also returns null when mobile equals
            // "undefined", even if card_face is present, because that check comes first.
            if (mobile == string.Empty && card_face == string.Empty)
                return null;
            else if (mobile == "undefined")
                return null;
            else
            {
                using (SQLDbConnection sqlcn = new SQLDbConnection())
                {
                    sqlcn.Database = "db" + corpid;
                    sqlcn.Certificate = AppSecrect;
                    sqlcn.Open();

                    if (card_face != string.Empty)
                    {
                        // A left join keeps cards without a customer row. card_pre sums the nature
                        // '05' bags and is null when the card has none.
                        sql = string.Format(@"select 
					vip_cards.card_id,
					vip_cards.card_face,
					ifnull(vip_cards.integral_all,0) as integral_all,
					ifnull(vip_cards.card_money,0) as card_money,
					vip_customers.name,
					vip_customers.sex,
					vip_cards.customer_id,
					vip_customers.mobile,
					vip_customers.address,
					(select sum(vip_bags.card_money) from vip_bags where vip_bags.book_id=vip_cards.book_id and vip_bags.nature='05') as card_pre,
					vip_cards.card_type,
					vip_cards.stopdate,
					ifnull(vip_cards.integral_all,0) as point
				from {0}.vip_cards vip_cards left join {0}.vip_customers vip_customers on vip_cards.customer_id=vip_customers.id
				where vip_cards.card_face='{1}' and vip_cards.state='正常';", sqlcn.Database, EscapeSqlText(card_face));
                    }
                    else if (mobile != string.Empty)
                    {
                        // The comma join with customer_id = id drops cards without a matching
                        // customer. This query returns vip_type where the face query returns
                        // card_type.
                        sql = string.Format(
    @"select 
					vip_cards.card_id,
					vip_cards.card_face,
					ifnull(vip_cards.integral_all,0) as integral_all,
					ifnull(vip_cards.card_money,0) as card_money,
					vip_customers.name,
					vip_customers.sex,
					vip_cards.customer_id,
					vip_customers.mobile,
					vip_customers.address,
					(select sum(vip_bags.card_money) from vip_bags where vip_bags.book_id=vip_cards.book_id and vip_bags.nature='05') as card_pre,
					vip_cards.vip_type,
					vip_cards.stopdate,
					ifnull(vip_cards.integral_all,0) as point
				from {0}.vip_cards vip_cards,{0}.vip_customers vip_customers 
				where vip_customers.mobile='{1}' and vip_cards.customer_id=vip_customers.id and vip_cards.state='正常';", sqlcn.Database, EscapeSqlText(mobile));


                    }
                    List<xdic> list = sqlcn.GetSQLJSon(sql);
                    return list;
                }
            }
        }

        /// <summary>
        /// 从卡号/会员号/手机号查询会员信息
        /// 本地库函数
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object GetCardListByAny(object obj)
        {
            // Resolves any identifier to cards and customers. It returns string.Empty when the
            // request is missing or card_id is empty. Otherwise it returns the request itself with
            // vip_cards and/or vip_customers lists attached.
            IForestConnection sqlcn = null;
            string sql = string.Empty;
            string sFilter = string.Empty;
            string s_number = string.Empty; ;
            xdic request = obj as xdic; ;
            List<xdic> items = null;
            if (request == null)
                return string.Empty;
            s_number = request.GetString("card_id");
            if (s_number == string.Empty)
                return string.Empty;
            #region -- 打开sqlcn连接
            // A module named "puma" uses TeroConnection opened from the "CardServerInfo" section
            // of iniFile; any other module uses an SQLDbConnection.
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                sqlcn = hc ?? new TeroConnection();
                sqlcn = new TeroConnection();
                sqlcn.Database = "db" + corpid;
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open(iniFile, "CardServerInfo");

            }
            else
            {
                sqlcn = hc ?? new SQLDbConnection();
                sqlcn.Database = "db" + corpid;
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open();
            }
            #endregion
            // The using block disposes whichever connection was chosen above when the method
            // exits.
            using (sqlcn)
            {
                //卡面号长度处理
                if (s_number.Length == 24)
                {
                    // A 24-character value is decoded first. If the decoded text has 19
                    // characters, the first 16 become the number and the remaining three become
                    // sFilter. Any other decoded length is used whole, with no check value.
                    s_number = VipCard.DecodeVipNumber(s_number);
                    switch (s_number.Length)
                    {
                        case 19://卡号加上 4位校验码
                            {
                                sFilter = s_number.Substring(16);//提取效验码;
                                s_number = s_number.Substring(0, 16);//简化成卡号
                            }
                            break;
                    }
                }
                //微信卡号处理
                if (s_number.Length == 18 && s_number.StartsWith("16"))
                {
                    string url = Helper.createapiurlv3ex(wxid, "GetCardNum", null);
                    string data = string.Format("code={0}", s_number);
                    sql = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "POST", null, data);
                    xdic obj_wx = xjson.to_object(sql) as xdic;
                    if (obj_wx.GetString("result_code") != "success")
                    {
                        throw new Exception(obj_wx.GetString("errmsg"));
                    }
                    else
                    {
                        s_number = obj_wx.GetString("card_num");
                    }
                }
                //脱机模式简化为直接查询卡库
                sql = string.Format("select * from {0}.vip_cards where card_id='{1}'", sqlcn.Database, EscapeSqlText(s_number));
                items = sqlcn.GetSQLJSon(sql);
                if (items != null && items.Count > 0)
                {
                    decimal point;
                    foreach (xdic rs in items)
                    {
                        #region 积分合计
                        // Adds to the stored integral_all the sum of integral times state over
                        // rows in the shared __account_integral collection with the same card_id,
                        // read under its lock. For example, rows (10, 1) and (4, -1) add 6.
                        lock (__account_integral)
                            point = __account_integral.Where(row =>
                                row.GetString("card_id") == rs.GetString("card_id")
                            ).Sum(row =>
                                row.GetString("card_id") == rs.GetString("card_id") ?
                                    row.GetDecimal("integral") * row.GetDecimal("state")
                                    : 0
                            );
                        rs["integral_all"] = rs.GetDecimal("integral_all") + point;
                        #endregion
                    }

                    request["vip_cards"] = items;
                    //sFilter 外部调用， 注意标识标记
                    if (sFilter != string.Empty)
                    {
                        xdic card = items.FirstOrDefault();
                        if (sFilter != card.GetString("lrc"))
                        {
                            Console.WriteLine("卡校验位{0}与数据库校验位{1}不一致!", sFilter, card.GetString("lrc")); 
                            request.Remove("vip_cards");
                        }
                    }

                    // If either flag is "NO" in any case and the first card's face equals
                    // sourceid, the lookup throws. This refuses a payment made with the card face.
                    if (request.GetString("cardface_pay").ToUpper() == "NO" || request.GetString("BarcodeCardPay").ToUpper() == "NO")
                    {
                        xdic card = items.FirstOrDefault();
                        if (card.GetString("card_face") == request.GetString("sourceid"))
                            throw new Exception("此卡状态异常,不允许进行消费(卡面号消费)!");
                    }

                }
                else
                {
                    //卡号查询不到时查询卡面号
                    sql = string.Format("select * from {0}.vip_cards where card_face='{1}'", sqlcn.Database, EscapeSqlText(s_number));
                    // A card_face hit attaches only vip_cards; its customers are filled in by the
                    // block further down.
                    items = sqlcn.GetSQLJSon(sql);
                    if (items != null && items.Count > 0)
                    {

                        request["vip_cards"] = items;
                    }
                    else
                    {
                        //卡面号查询不到时查询手机号,证件号码
                        sql = string.Format("select * from {0}.vip_customers where mobile='{1}' or id_card='{1}'", sqlcn.Database, EscapeSqlText(s_number));
                        items = sqlcn.GetSQLJSon(sql);
                        if (items != null && items.Count > 0)
                        {
                            request["vip_customers"] = items;
                        }
                    }
                }


                // Customers were found but no cards, so all their cards are loaded with one IN
                // list. Each id is escaped and quoted, e.g. ids 7 and 9 give ('7','9').
                if (request["vip_cards"] == null && request["vip_customers"] != null)
                {
                    sFilter = "'" + string.Join("','", (request["vip_customers"] as List<xdic>).Select(row => EscapeSqlText(row.GetString("id")))) + "'";
                    sql = string.Format("select * from {0}.vip_cards where customer_id in ({1});", sqlcn.Database, sFilter);
                    request["vip_cards"] = sqlcn.GetSQLJSon(sql);
                }
                // Cards were found but no customers, so the owners of all cards are loaded, with
                // mobile coalesced to ''. After the block above has run, this block is skipped
                // because both keys are then set.
                if (request["vip_cards"] != null && request["vip_customers"] == null)
                {
                    sFilter = "'" + string.Join("','", (request["vip_cards"] as List<xdic>).Select(row => EscapeSqlText(row.GetString("customer_id")))) + "'";
                    sql = string.Format("select vip_customers.*,ifnull(vip_customers.mobile,'') as mobile from {0}.vip_customers vip_customers where id in ({1});", sqlcn.Database, sFilter);
                    request["vip_customers"] = sqlcn.GetSQLJSon(sql);
                }
                return request;
            }
        }

        /// <summary>
        /// 查询是否存在积分状态
        /// </summary>
        /// <param name="sqlcn">查询sqlcn</param>
        /// <param name="js">查询积分结果条件(billid)</param>
        /// <returns></returns>
        public override object GetIntegralPayResult(IForestConnection sqlcn, xdic js)
        {
            // Returns a JSON string rather than an object. It holds the first vip_orders row for
            // billid, or a 404 status, retcode and message when no row matches.
            string sql = string.Empty;
            string billid = string.Empty;
            xdic data = null;
            string response = string.Empty;
            billid = js.GetString("billid");
            //柜面C
            sql = string.Format("select * from vip_orders where billid='{0}'", EscapeSqlText(billid));
            List<xdic> list = sqlcn.GetSQLJSon(sql);
            // A null list is treated as a query failure: the connection's ex is rethrown, or a
            // generic error is raised when none is recorded.
            if (list == null)
            {
                if (sqlcn.ex == null)
                    throw new Exception("数据库错误,请联系系统管理员!");
                throw sqlcn.ex;
            }
            data = new xdic();
            if (list.Count == 0)
            {
                data["status"] = "404";
                data["retcode"] = "404";
                data["msg"] = "订单未找到!";
            }
            else
            {
                data = list[0];
            }
            response = xjson.to_string(data);
            return response;
        }

        /// <summary>
        /// 转义SQL字符串中的引号和反斜杠
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSqlText(object value)
        {
            // null becomes an empty string. Otherwise backslashes are doubled and single quotes
            // doubled, so ab'c\d becomes ab''c\\d.
            if (value == null)
                return string.Empty;
            return value.ToString().Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
