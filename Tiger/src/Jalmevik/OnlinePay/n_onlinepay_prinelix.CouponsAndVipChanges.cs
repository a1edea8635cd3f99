/*
 * Reads and writes member cards, coupons, points and member profile changes in a per-corporation
 * database, building SQL text with string.Format and escaping request values through SqlSafe.
 * Several methods pick their connection the same way: when the module name is "puma" they use a
 * TeroConnection opened from the "CardServerInfo" section of iniFile, otherwise hc or a new
 * SQLDbConnection on database "db" + corpid. Read methods return the rows from GetSQLJSon wrapped
 * in a g.xdic with a ReturnCode or status entry. Write methods append every statement to one
 * StringBuilder and submit the whole batch in a single ExecuteSQLTransaction or ExecuteTransaction
 * call, so a check that fails before that call writes nothing. Rejected input is reported by
 * throwing ServerWarningException or WarningException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using Jalmevik.Forest;
using Elvatix;



namespace Jalmevik.OnlinePay
{
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        //转义SQL字符串值
        private static string SqlSafe(object value)
        {
            // Convert.ToString turns null into an empty string. The result is then escaped for use
            // inside a single-quoted SQL literal: backslashes are doubled first, then single
            // quotes. For example, O'Neil becomes O''Neil and a\b becomes a\\b.
            return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
        }

        //取会员的优惠券列表
        public override object GetCouponList(object __sqlca, object as_parm,string as_type = "")
        {
            List<g.xdic> ls_select = new List<g.xdic>();
            g.xdic lds_receive = new g.xdic();
            // Starts as the caller's connection when it implements IForestConnection; the branches
            // below replace it or open a new one as needed.
            IForestConnection __db = __sqlca as IForestConnection; //限时优惠券数据源
            string ls_sqlerr = string.Empty; //SQL错误内容
            string ls_where = string.Empty;
            string lsStaff = string.Empty;
            string sql = string.Empty;
            lds_receive = as_parm as g.xdic;
            //读取指定用户的微卡券列表
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                // In puma mode an argument that is null or not an IForestConnection is replaced by
                // a fresh TeroConnection, opened from the ini section, for this call.
                if (__sqlca == null || !(__sqlca is IForestConnection)) //如果指定的数据库没有open，则重新创建一个当前数据源用于本做本次的数据获取，成功
                {
                    __db = new TeroConnection { Database = "db" + corpid, Certificate = AppSecrect };
                    __db.Open(iniFile, "CardServerInfo");
                }
                else __db = __sqlca as IForestConnection; //使用指定的数据源	
            }
            else
            {
                // Outside puma mode a new connection is opened only when the cast above produced
                // null. The fallback is hc when set, otherwise a new SQLDbConnection.
                if (__db == null)
                {
                    __db = hc ?? new SQLDbConnection();
                    __db.Database = "db" + corpid;
                    __db.Open();
                }
            }
            // as_type picks one of three queries. "代金券" returns every account_coup row for one
            // card_num. "代金券列表" returns a card_id's rows with state 1 whose start/end range covers
            // today, comparing against a 'yyyy-mm-dd' string, and drops any card_num that also has
            // a row with state -1. Any other value runs the coupon-list query built below.
            if (as_type == "代金券")
            {
                sql = string.Format(@"select * from account_coup where card_num='{0}'", SqlSafe(lds_receive.GetString("card_num")));
            }
            else if (as_type == "代金券列表")
            {
                sql = string.Format(@"select money as card_money,'代金券' as title,account_coup.* from account_coup where card_id='{0}' and startdate<=date_format(now(),'%Y-%m-%d') and enddate>=date_format(now(),'%Y-%m-%d') and state=1
											and not exists(select 1 from account_coup a1 where a1.card_num=account_coup.card_num and a1.state=-1)", SqlSafe(lds_receive.GetString("card_id")));
            }
            else
            {
                // An object[] under WkqNum takes priority over the mobile/openid/card_face
                // filters. Each element is escaped and quoted, so ["A1","B2"] becomes 'A1','B2'.
                // An empty array gives in ('').
                if (lds_receive.ContainsKey("WkqNum") && lds_receive["WkqNum"] is object[])
                {
                    string ls_wkqnum = "'" + string.Join("','", (lds_receive["WkqNum"] as object[]).Select(s => SqlSafe(s))) + "'";
                    lsStaff = string.Format(" wkq_list.card_num in ({0}) ", ls_wkqnum);
                }
                else
                {
                    // Each supplied value (mobile, openid, card_face) adds one condition, joined
                    // by " or ". With mobile and card_face both set, the result is mobile='…' or
                    // card_face='…'.
                    if (lds_receive.GetString("mobile") != string.Empty)
                    {
                        lsStaff += string.Format(" vip_customers.mobile='{0}' ", SqlSafe(lds_receive.GetString("mobile")));
                    }
                    if (lds_receive.GetString("openid") != string.Empty)
                    {
                        lsStaff += lsStaff == string.Empty ? "" : " or ";
                        lsStaff += string.Format(" vip_customers.openid='{0}' ", SqlSafe(lds_receive.GetString("openid")));
                    }
                    if (lds_receive.GetString("card_face") != string.Empty)
                    {
                        lsStaff += lsStaff == string.Empty ? "" : " or ";
                        lsStaff += string.Format(" vip_cards.card_face='{0}' ", SqlSafe(lds_receive.GetString("card_face")));
                    }
                }
                // The parentheses keep the OR terms grouped, so the join conditions ANDed after
                // them in the query apply to every alternative.
                lsStaff = "(" + lsStaff + ")";
                // {0} is the connection's database name, used as the schema prefix. Rows are kept
                // back to one month before now, so recently expired coupons still appear. The
                // computed state is -1 for '禁用' or '作废' rows or when the list or type end date has
                // passed, 0 for '已核销', and 1 otherwise.
                sql =
                    string.Format(@"select 
wkq_list.book_id,
wkq_list.card_id,
wkq_list.card_face,
ifnull((select wkq_type.name from {0}.wkq_type wkq_type1 where wkq_type1.id=wkq_list.card_type),wkq_list.card_type) as title,
wkq_list.card_type,
wkq_type.nature,
wkq_list.card_num,
wkq_type.sum_sell, 
wkq_list.card_money,
date_format(wkq_list.recdate,'%Y-%m-%d %H:%i') as recdate,
wkq_list.startdate,
wkq_list.enddate,
date_format(wkq_list.xfdate,'%Y-%m-%d %H:%i') as xfdate,
'' as `condition`,
concat(date_format(wkq_list.startdate,'%Y.%m.%d'),' - ',date_format(wkq_list.enddate,'%Y.%m.%d')) as time,
(case when wkq_list.state in ('禁用','作废') or wkq_list.enddate<date_format(now(),'%Y-%m-%d') or wkq_type.enddate<date_format(now(),'%Y-%m-%d') then -1 when wkq_list.state in ('已核销') then 0 else 1 end) as state,
wkq_type.rule,
vip_cards.password
from {0}.wkq_type wkq_type,{0}.wkq_list wkq_list , {0}.vip_cards vip_cards left join {0}.vip_customers vip_customers 
	on vip_cards.customer_id=vip_customers.id 
where ({1}) and vip_cards.card_id=wkq_list.card_id and wkq_type.id=wkq_list.card_type
	and wkq_list.enddate>=date_add(now(),interval -1 month)", __db.Database, lsStaff);
            }
            ls_select = __db.GetSQLJSon(sql);
            // ReturnCode is the string "true" even when no rows match; Result then holds whatever
            // GetSQLJSon returned.
            lds_receive = new g.xdic { { "ReturnCode", "true" }, { "Result", ls_select } };
            if (ls_select != null && ls_select.Count > 0)
            {
                // The first row's password, which comes from vip_cards.password in the default
                // query, is copied to the top level of the response.
                lds_receive["password"] = ls_select.FirstOrDefault()["password"];
            }
            return lds_receive;
        }

        //获取卡券类型信息
        public override object GetWkqTypeInfo(object __sqlca, object as_parm)
        {
            List<g.xdic> ls_select = new List<g.xdic>();
            g.xdic lds_receive = new g.xdic();
            // The connection must be passed in as a SQLDbConnection; this method opens no
            // fallback.
            SQLDbConnection __db = __sqlca as SQLDbConnection; //限时优惠券数据源
            string ls_sqlerr = string.Empty; //SQL错误内容
            string sql = string.Empty;
            lds_receive = as_parm as g.xdic;
            sql = string.Format("select * from {0}.wkq_type where id='{1}'", __db.Database, SqlSafe(lds_receive.GetString("couponid")));
            ls_select = __db.GetSQLJSon(sql);
            // data is the first matching wkq_type row, or null when the id is unknown.
            lds_receive = new g.xdic { { "ReturnCode", "true" }, { "data", (ls_select != null && ls_select.Count > 0) ? ls_select[0] : null } };
            return lds_receive;
        }

        //获取卡券信息
        public override object GetCouponInfo(object __sqlca, object as_parm)
        {
            List<g.xdic> ls_select = new List<g.xdic>();
            g.xdic lds_receive = new g.xdic();
            IForestConnection __db = __sqlca as IForestConnection; //限时优惠券数据源
            string ls_sqlerr = string.Empty; //SQL错误内容
            string ls_where = string.Empty;
            string lsOrgan = string.Empty;
            string lsStaff = string.Empty;
            string sql = string.Empty;
            lds_receive = as_parm as g.xdic;
            //读取指定用户的微卡券信息,获取小票指定卡券名
            if (__db == null)
            {

                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    __db = hc ?? new TeroConnection();
                    __db.Database = "db" + corpid;
                    __db.Certificate = AppSecrect;
                    __db.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    __db = hc ?? new SQLDbConnection();
                    __db.Database = "db" + corpid;
                    __db.Certificate = AppSecrect;
                    __db.Open();
                }
            }
            // The reported startdate is the later of the list and type start dates, and enddate is
            // the earlier of the two end dates. For example, a list start on day 5 and a type
            // start on day 1 give startdate day 5. This state column ignores expiry, and the raw
            // state is returned separately as wkq_state.
            sql = string.Format(@"select 
wkq_list.card_id,
wkq_list.card_face,
wkq_list.card_type,
wkq_type.nature,
ifnull((select wkq_type.name from {0}.wkq_type wkq_type1 where wkq_type1.id=wkq_list.card_type),wkq_list.card_type) as title,
wkq_list.card_num,
wkq_type.sum_sell,
wkq_list.card_money,
(case when wkq_list.startdate>wkq_type.startdate then wkq_list.startdate else wkq_type.startdate end) as startdate,
(case when wkq_list.enddate<wkq_type.enddate then wkq_list.enddate else wkq_type.enddate end) as enddate,
'' as `condition`,
concat(date_format(wkq_list.startdate,'%Y.%m.%d'),'-',date_format(wkq_type.enddate,'%y.%m.%d')) as time,
(case when wkq_list.state in ('禁用','作废') then -1 when wkq_list.state in ('已核销') then 0 else 1 end) as state,
wkq_list.state as wkq_state,
wkq_type.MINAMOU_BUY,
wkq_type.MAXAMOU_BUY,
wkq_type.spfw
from {0}.wkq_list wkq_list,{0}.wkq_type wkq_type 
where wkq_list.card_num='{1}'
	and wkq_type.id=wkq_list.card_type", __db.Database, SqlSafe(lds_receive.GetString("card_num")));
            ls_select = __db.GetSQLJSon(sql);
            string lsStarttime = string.Empty;
            string lsEndtime = string.Empty;
            string lsFace = string.Empty;
            string lsSql = string.Empty;
            // Usage limits are enforced only when a row was found and MAXAMOU_BUY is positive.
            // Within that, the switch acts only when spfw is "每日限量"; any other spfw value skips
            // every check below.
            if (ls_select != null && ls_select.Count > 0 && ls_select[0].GetDecimal("MAXAMOU_BUY") > 0)
            {
                g.xdic iWkqInfo = ls_select[0];
                switch (iWkqInfo.GetString("spfw"))
                {
                    case "每日限量":
                        // Both bounds are today. The query adds one day to the upper bound, so it
                        // covers busdate from today's midnight up to, but not including,
                        // tomorrow's.
                        lsStarttime = DateTime.Today.ToString("yyyy-MM-dd"); lsEndtime = DateTime.Today.ToString("yyyy-MM-dd") ;
                        // Counts today's '消费' rows in account_wkq for the same card_face and
                        // card_type.
                        lsSql =
                            string.Format(@"select count(*) from {0}.account_wkq 
					where busdate>='{1}' and busdate<date_add('{2}',interval 1 day) and card_face='{3}' and card_type='{4}' and resume='消费'", __db.Database, lsStarttime, lsEndtime, SqlSafe(iWkqInfo.GetString("card_face")), SqlSafe(iWkqInfo.GetString("card_type")));
                        string lsUsed = __db.GetString(lsSql);
                        // 0.01 is added to the count before comparing. With MAXAMOU_BUY 3, a count
                        // of 3 gives 3.01 >= 3 and throws, while a count of 2 gives 2.01 and
                        // passes. An empty result skips this check.
                        if (lsUsed != string.Empty && (decimal.Parse(lsUsed) + new decimal(0.01)) >= iWkqInfo.GetDecimal("MAXAMOU_BUY"))
                            throw new ServerWarningException("您的券份额已使用!");
                        // The remaining checks run in order: start date, end date, then wkq_state
                        // must be '正常'. The first one that fails throws.
                        if (iWkqInfo.GetDateTime("startdate") > DateTime.Today)
                            throw new ServerWarningException("你的券未到使用日期!");
                        if (iWkqInfo.GetDateTime("enddate") < DateTime.Today)
                            throw new ServerWarningException("你的券已过期!");
                        if (iWkqInfo.GetString("wkq_state") != "正常")
                            throw new ServerWarningException("当前卡券状态" + iWkqInfo.GetString("wkq_state"));
                        break;
                }
            }
            // errmsg is included on success as well. When the card number is unknown, data is null
            // and no exception is thrown.
            lds_receive = new g.xdic { { "ReturnCode", "true" }, { "data", (ls_select != null && ls_select.Count > 0) ? ls_select[0] : null }, { "errmsg", "无效或非法的微卡券,禁止操作" } };
            return lds_receive;
        }

        //根据消费送券
        public override object ExecuteFQ(g.xdic js)
        {
            string lsResult = string.Empty;
            DateTime ld_selldate = DateTime.Now;
            string lsBillId = string.Empty;
            string lsBillType = string.Empty;
            decimal ls_ttype, ld_cardmoney;
            ls_ttype = ld_cardmoney = 0;
            string ls_depart = string.Empty;
            string lsSQL = string.Empty;
            IForestConnection __db = null;
            List<g.xdic> ls_select = null;
            decimal ll_id = 1;
            System.Text.StringBuilder lsSql = new System.Text.StringBuilder();
            string lsOrderId = string.Empty;
            object[] lo_Result = null;
            // The puma branch always creates a new TeroConnection. The other branch reuses hc when
            // set, otherwise it creates a new SQLDbConnection.
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                __db = new TeroConnection { Database = "db" + corpid, Certificate = AppSecrect };
                __db.Open(iniFile, "CardServerInfo");
            }
            else
            {
                __db = hc ?? new SQLDbConnection();
                __db.Database = "db" + corpid;
                __db.Certificate = AppSecrect;
                __db.Open();
            }
            // The using block disposes whichever connection was chosen when the block exits,
            // whether by return or by exception.
            using (__db)
            {
                //检查小票是否送过券
                ld_selldate = js.GetDateTime("selldate");
                // The receipt key is sale date, posid and receipt joined by commas. For example,
                // posid P1 and receipt 88 give "<yyyyMMdd>,P1,88". It is stored as orderid on
                // every ledger row so a second call for the same receipt can be detected.
                lsOrderId = ld_selldate.ToString("yyyyMMdd") + "," + js.GetString("posid") + "," + js.GetString("receipt");
                // Sales dated more than two days before now are rejected before the duplicate
                // check runs.
                if (ld_selldate < DateTime.Now.AddDays(-2))
                    throw new ServerWarningException("收银日期无效!");
                lsSQL = string.Format("select 1 from {0}.account_wkq where orderid='{1}'", __db.Database, SqlSafe(lsOrderId));
                lsResult = __db.GetString(lsSQL);
                if (lsResult != string.Empty)
                    throw new ServerWarningException("该张小票,已经进行过送券!");
                //满额送券
                if (js.GetInt32("ReturnGoods") == 1) //是否执行送券
                {
                    lo_Result = js["Result"] as object[];
                    // Result must be an object[] of g.xdic rows. Each row names one coupon type
                    // (ttype) and the amount to give (send_money).
                    foreach (g.xdic li in lo_Result) //存在多个小票,则多个卡批次
                    {
                        ld_cardmoney = li.GetDecimal("send_money");
                        lsBillType = li.GetString("ttype");
                        //获取卡券券种面额
                        lsSQL = string.Format("select * from {0}.wkq_type where id='{1}'", __db.Database, SqlSafe(lsBillType));
                        ls_select = __db.GetSQLJSon(lsSQL);
                        if (ls_select == null || !(ls_select.Count > 0))
                            throw new ServerWarningException("送券类型无效,请检查送券规则!");
                        g.xdic lds_wkqty = ls_select[0];//获取券种
                        if (lds_wkqty.GetDecimal("card_money") <= 0)
                            throw new ServerWarningException("券信息配置不正确!");
                        // The number of coupons is send_money divided by the type's face value,
                        // and it must be a whole number. For example, 50/10 gives 5 coupons, while
                        // 25/10 gives 2.5 and throws.
                        ls_ttype = Math.Round(ld_cardmoney / lds_wkqty.GetDecimal("card_money"), 2); //需要送券的数量
                        if (ls_ttype != Math.Round(ls_ttype, 0))
                            throw new ServerWarningException("券/送券信息配置不正确!");
                        //批量生成指定卡券

                        if (lds_wkqty.GetString("type") != "系统卡券")
                            throw new ServerWarningException("卡券必须为系统卡券才支持本功能!");
                        // ll_id starts at 1 and carries over between Result rows. If the first row
                        // makes 3 coupons (ids 1–3, ll_id becomes 4), a second row of 2 sets
                        // ls_ttype = 2 + 4 − 1 = 5 and uses ids 4 and 5.
                        ls_ttype += ll_id - 1; //券号在整个小票内连续编号
                        List<g.xdic> lo_Child = new List<g.xdic>();
                        // The same lds_wkqty dictionary is overwritten on every pass. The clone
                        // added at the end of the loop preserves each coupon's own values.
                        while (ll_id <= ls_ttype)
                        {
                            lds_wkqty["organ"] = js["organ"];
                            lds_wkqty["card_id"] = js["card_id"];
                            lds_wkqty["card_type"] = li["ttype"];
                            // The coupon number is the current yyMMddHHmmss followed by the
                            // 8-digit sequence, so id 4 ends in 00000004. The sequence keeps
                            // numbers distinct within one call.
                            lds_wkqty["card_num"] = DateTime.Now.ToString("yyMMddHHmmss") + ll_id.ToString("00000000");
                            lds_wkqty["recdate"] = DateTime.Now;
                            lds_wkqty["state"] = "正常";
                            //生成一张卡券
                            lsSQL = ForestJson.to_sql(lds_wkqty, __db.Database + ".wkq_list", "", "organ,card_id,card_type,card_num,card_money,recdate,startdate,enddate,state", "", ";");
                            lsSql.AppendLine(lsSQL);
                            //同时生成一张收银账
                            lds_wkqty["busdate"] = DateTime.Now; lds_wkqty["billid"] = js.GetString("posid") + " " + js.GetString("receipt");
                            lds_wkqty["resume"] = "消费送券"; lds_wkqty["nature"] = "";
                            lds_wkqty["acceptid"] = "";
                            lds_wkqty["money"] = lds_wkqty["card_money"];
                            lds_wkqty["state"] = 1; lds_wkqty["depart"] = ""; lds_wkqty["orderid"] = lsOrderId;
                            lds_wkqty["kd"] = base_function.GenerateGUID().ToLower();
                            lsSQL = ForestJson.to_sql(lds_wkqty, __db.Database + ".account_wkq", "", "busdate,card_id,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd", "", ";");
                            lsSql.AppendLine(lsSQL);
                            // When a member card is given, two updates copy that card's book_id
                            // and card_face onto the new coupon row and its ledger row, matched by
                            // card_num.
                            if (js.GetString("card_id") != string.Empty)
                            {
                                lsSQL = string.Format(@"update {0}.wkq_list inner join {0}.vip_cards vip_cards on vip_cards.card_id='{1}'
							set {0}.wkq_list.book_id=vip_cards.book_id,{0}.wkq_list.card_face=vip_cards.card_face
						where {0}.wkq_list.card_num='{2}';", __db.Database, SqlSafe(js["card_id"]), lds_wkqty["card_num"]);
                                lsSql.AppendLine(lsSQL);
                                lsSQL = string.Format(@"update {0}.account_wkq inner join {0}.vip_cards vip_cards on vip_cards.card_id='{1}'
							set {0}.account_wkq.book_id=vip_cards.book_id,{0}.account_wkq.card_face=vip_cards.card_face
						where account_wkq.card_num='{2}';", __db.Database, SqlSafe(js["card_id"]), lds_wkqty["card_num"]);
                                lsSql.AppendLine(lsSQL);
                            }
                            ll_id++;
                            lo_Child.Add(ForestJson.Clone(lds_wkqty));
                        }
                        // The cloned coupons are attached to the request row, so the caller
                        // receives them in the returned js.
                        li["List"] = lo_Child;

                    }
                    // The statements for every Result row are submitted together after the loop.
                    // On failure the connection's own exception is rethrown when present;
                    // otherwise a new Exception carrying ErrorMessage is thrown.
                    if (!__db.ExecuteSQLTransaction(lsSql.ToString())) throw __db.ex??(new Exception("执行送券失败:" + __db.ErrorMessage));
                }
                js["ReturnCode"] = "OK";
                return js;
            }
        }

        //更改会员密码
        public override object VipCardChangePwd(object obj1)
        {
            string lsSQL = string.Empty;
            g.xdic iAparm = obj1 as g.xdic;
            string lsPWD = string.Empty;
            IForestConnection __db = null;
            if (iAparm == null) throw new WarningException("请求数据无效!");
            // Card numbers shorter than 5 characters are rejected before any connection is opened.
            if (iAparm.GetString("card_face").Length < 5) throw new WarningException("未能读取卡号!");
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                __db = new TeroConnection { Database = "db" + corpid, Certificate = AppSecrect };
                __db.Open(iniFile, "CardServerInfo");
            }
            else
            {
                __db = hc ?? new SQLDbConnection();
                __db.Database = "db" + corpid;
                __db.Certificate = AppSecrect;
                __db.Open();
            }
            using (__db)
            {
                //先检查有效性
                lsSQL = string.Format(@"select card_face,password from {0}.vip_cards where card_face='{1}';", __db.Database, SqlSafe(iAparm.GetString("card_face")));
                List<g.xdic> li_Find = __db.GetSQLJSon(lsSQL);
                if (li_Find == null || !(li_Find.Count > 0)) throw new WarningException("无效的会员卡号!");
                lsPWD = VipCard.EncodePassword(iAparm.GetString("old_pwd"));
                // The old password passes when its encoded form equals the stored value. It also
                // passes when the supplied old password and the stored password are both empty,
                // whatever EncodePassword returns for an empty string.
                if (lsPWD != li_Find[0].GetString("password") && (iAparm.GetString("old_pwd") != string.Empty || li_Find[0].GetString("password") != string.Empty))
                    throw new WarningException("旧密码校验失败!");
                lsPWD = VipCard.EncodePassword(iAparm.GetString("new_pwd"));
                // Only the encoded form of new_pwd is written, matched by card_face.
                lsSQL = string.Format(@"update {0}.vip_cards set password='{2}' where card_face='{1}';", __db.Database, SqlSafe(iAparm.GetString("card_face")), SqlSafe(lsPWD));
                __db.ExecuteSQLTransaction(lsSQL);
                return new g.xdic { { "status", "OK" } };
            }
        }

        //修改会员积分
        public override object ModifyVipCardIntegral(object obj1)
        {
            System.Collections.IEnumerable iAgs = null;
            string lsSQL = string.Empty;
            // Uses hc directly; this method neither opens nor replaces the connection.
            IForestConnection __db = hc;
            string lsIDs = string.Empty;
            System.Text.StringBuilder lsSQLS = new System.Text.StringBuilder();
            // Three input shapes are accepted: a g.xdic whose reqData is an object[], any other
            // enumerable, or one g.xdic treated as a single row. The !(obj1 is g.xdic) test
            // matters because g.xdic is itself enumerated as key/value pairs elsewhere in this
            // class.
            if (obj1 is g.xdic && (obj1 as g.xdic)["reqData"] is object[])
            {
                iAgs = (obj1 as g.xdic)["reqData"] as System.Collections.IEnumerable;
            }
            else if (obj1 is System.Collections.IEnumerable && !(obj1 is g.xdic))
            {
                iAgs = obj1 as System.Collections.IEnumerable;
            }
            else if (obj1 is g.xdic)
            {
                iAgs = new object[] { obj1 };
            }
            foreach (g.xdic li in iAgs)
            {
                if (li == null) continue;
                // book_id, card_id and code are blanked here. The update at the end fills book_id
                // and card_id from vip_cards by card_face.
                li["book_id"] = li["card_id"] = li["code"] = "";
                li["resume"] = li["resume"] ?? "自动积分";
                li["SUM_PRICE"] = li.GetDecimal("SUM_PRICE");
                li["state"] = 1;
                li["organ_code"]=li["organ"];
                // Adds integral to integral_all, treating a NULL total as 0; a negative integral
                // subtracts. The decimal is formatted directly into the SQL.
                lsSQL =
                    string.Format(
                        @"update {0}.vip_cards set integral_all=ifnull(integral_all,0) + {2} where card_face='{1}';"
                        , __db.Database, SqlSafe(li.GetString("card_face")), li.GetDecimal("integral"));
                lsSQLS.AppendLine(lsSQL);
            }
            // The ledger rows for all entries are written in "replace" mode to account_integral
            // with the listed columns.
            lsSQL = ForestJson.to_sql(iAgs, __db.Database + ".account_integral", "replace", "BUSDATE,BOOK_ID,CARD_ID,CARD_FACE,ORGAN,DEPART,ORDERID,BILLID,CODE,RESUME,SUM_PRICE,INTEGRAL,STATE,POSID,RECEID,RECEIPT,ORGAN_CODE,KD", "", ";");
            lsSQLS.AppendLine(lsSQL);
            //更新会员ID和CARDID
            lsIDs = "'" + string.Join("','", iAgs.Cast<object>().Select(row => SqlSafe((row as g.xdic).GetString("kd")))) + "'";
            lsSQL =
                string.Format(@"update {0}.account_integral inner join {0}.vip_cards vip_cards on vip_cards.card_face={0}.account_integral.card_face
				set {0}.account_integral.book_id=vip_cards.book_id,{0}.account_integral.card_id=vip_cards.card_id
				where {0}.account_integral.kd in ({1});", __db.Database, lsIDs);
            lsSQLS.AppendLine(lsSQL);
            // The balance updates, ledger rows and ID fill are submitted as one batch. A false
            // result throws with the connection's ErrorMessage.
            if (!__db.ExecuteSQLTransaction(lsSQLS.ToString())) throw new ServerWarningException(__db.ErrorMessage);
            object retData = new g.xdic { { "status", "OK" } };
            return retData;

        }
        //更改会员资料
        public override object ModifyVipInfo(object obj1)
        {
            string lsRESULT = string.Empty;
            string lsCORP = string.Empty;
            string lsSQL = string.Empty;
            string lsID = string.Empty;
            string stopdate = string.Empty;
            System.Text.StringBuilder lsSQLS = new System.Text.StringBuilder();
            g.xdic iAgs = null;
            List<g.xdic> li_Jsons = null;
            using (SQLDbConnection __db = new SQLDbConnection())
            {
                __db.Open();
                iAgs = obj1 as g.xdic;
                // The corporation id is read from unpointx.system_config. Both the Database
                // property and the underlying connection are then switched to "db" + id, so the
                // unqualified table names used later (vip_cards, vip_modify_chi, vip_modify_fath)
                // resolve there.
                lsSQL = "select message from unpointx.system_config where code='CORPID'";
                lsCORP = __db.GetString(lsSQL);
                __db.Database = "db" + lsCORP;
                __db.BaseConnection.ChangeDatabase(__db.Database);
                // The bill id is taken before validation runs. It becomes the id of the header row
                // and the child row, and the key for the card_id update.
                lsID = __db.GetServerBillid(lsCORP, "bill_306");
                lsSQL = string.Format("select message from {0}.system_config where code='MS'", __db.Database);
                string organid = __db.GetString(lsSQL);
                #region 参数验证
                List<string> lstCheckrnt = new List<string>();
                //卡号验证
                if (iAgs.GetString("card_face") == string.Empty)
                    lstCheckrnt.Add("请求卡号无效!");
                if (lstCheckrnt.Count > 0)
                    throw new ServerWarningException(string.Join(",", lstCheckrnt.ToArray()));
                //有效期验证
                lstCheckrnt.Clear();
                // stopdate must parse as a date. Each validation group throws on its own, so a
                // missing card number is reported before a bad date.
                if (!base_function.IsDateTime(iAgs.GetString("stopdate")))
                    lstCheckrnt.Add("会员有效期不正确!");
                if (lstCheckrnt.Count > 0)
                    throw new ServerWarningException(string.Join(",", lstCheckrnt.ToArray()));

                #endregion 参数验证
                // Header fields are filled from server values. orderid comes from the request's
                // nonce, and card_id is blanked so the update below can set it.
                iAgs["corpid"] = lsCORP; iAgs["id"] = lsID;
                iAgs["busdate"] = DateTime.Today; iAgs["organ"] = organid;
                iAgs["operator"] = "API";
                iAgs["verifier"] = "API";
                iAgs["treasurer"] = "";
                iAgs["recdate"] = DateTime.Now;
                iAgs["remark"] = "";
                iAgs["orderid"] = iAgs["nonce"];
                iAgs["organ_code"] = organid;
                iAgs["bill_type"] = "会员资料修正单"; iAgs["card_id"] = "";
                iAgs["kd"] = base_function.GenerateGUID();
                iAgs["tick"] = 100;
                iAgs["face_new"] = ""; //新卡号为空
                iAgs["name"] = iAgs["name"] ?? "";
                #region 只能修改原始资料			
                //查询只能修改原始数据
                lsSQL=string.Format("select * from vip_cards where card_face='{0}'",SqlSafe(iAgs["card_face"]));
                li_Jsons= __db.GetSQLJSon(lsSQL);
                if (li_Jsons == null || !(li_Jsons.Count > 0)) throw new ServerWarningException("卡号不存在");
                // Card fields fill only keys the request lacks, so request values win. Because
                // card_id was already set to "", the card's own card_id is not copied here, which
                // is why the join update follows.
                foreach (KeyValuePair<string,object> li in li_Jsons.FirstOrDefault())
                {
                   if (!iAgs.ContainsKey(li.Key)) iAgs[li.Key] = li.Value;
                }
				lsSQL=	ForestJson.to_sql(iAgs,"vip_modify_chi","",
                                          "corpid,id,card_id,card_face,face_new,card_type,agent_type,customer_id,name,id_type,id_card,vip_type,operator,state,sex,birthday,married,mobile,homephone,workphone,fax,email,postcode,province,city,district,address,integral_state,job,income,manager,recdate,stopdate,vip_card,english_name,employer,occupation,agents_name,hobby,qualification,qq,wechatno,openid,organ,depart,remark,kd,tick", "", ";");
                lsSQLS.AppendLine(lsSQL);
                lsSQL = string.Format(@"update {0}.vip_modify_chi inner join {0}.vip_cards vip_cards on vip_cards.card_face='{2}'
					set {0}.vip_modify_chi.card_id=vip_cards.card_id
					where {0}.vip_modify_chi.id='{1}';", __db.Database, lsID, SqlSafe(iAgs.GetString("card_face")));
                lsSQLS.AppendLine(lsSQL);
                #endregion 只能修改原始资料
                // The remark is changed after the child row was rendered, so the child keeps an
                // empty remark while the header row gets "微信在线修改".
                iAgs["remark"] = "微信在线修改";
                #region 插入主表
                lsSQL = ForestJson.to_sql(iAgs, "vip_modify_fath", "",
                                        "corpid,id,busdate,organ,operator,verifier,treasurer,recdate,ver_date,tre_date,remark,orderid,organ_code,bill_type", "", ";");
                lsSQLS.AppendLine(lsSQL);
                // Only stopdate is applied to the live card. The other requested fields are
                // recorded in the modification bill rows.
                lsSQL = string.Format(@"update {0}.vip_cards set stopdate='{2}' where card_face='{1}';", __db.Database, SqlSafe(iAgs["card_face"]),SqlSafe(iAgs["stopdate"]));
                lsSQLS.AppendLine(lsSQL);
                #endregion 插入主表
                // The child row, its card_id update, the header row and the stopdate update run as
                // one batch.
                __db.ExecuteTransaction(lsSQLS.ToString());
                return new g.xdic { { "ReturnCode", "OK" } };
            }
        }

        //修改会员手机号
        public override object ModifyVipMobile(object obj1)
        {
            string lsRESULT = string.Empty;
            string lsCORP = string.Empty;
            string lsSQL = string.Empty;
            string lsID = string.Empty;
            string stopdate = string.Empty;
            string lsCondition = string.Empty;
            string lsMS = string.Empty;
            System.Text.StringBuilder lsSQLS = new System.Text.StringBuilder();
            g.xdic iAgs = null;
            List<g.xdic> li_Jsons = null;
            using (SQLDbConnection __db = new SQLDbConnection())
            {
                __db.Open();
                iAgs = obj1 as g.xdic;
                //获取有效的数据库
                lsSQL = "select message from unpointx.system_config where code='CORPID'";
                lsCORP =  __db.GetString(lsSQL);
                __db.Database = "db" + lsCORP;
                __db.BaseConnection.ChangeDatabase(__db.Database);
                lsID = __db.GetServerBillid(lsCORP, "bill_306");
                lsSQL = string.Format("select message from {0}.system_config where code='MS'", __db.Database);
                // The MS value from system_config becomes both organ and organ_code on the bill
                // rows.
                lsMS = __db.GetString(lsSQL);
                #region 参数验证
                List<string> lstCheckrnt = new List<string>();
                //卡号验证
                if (iAgs.GetString("card_face") == string.Empty)
                    lstCheckrnt.Add("请求卡号无效!");
                if (lstCheckrnt.Count > 0)
                    throw new ServerWarningException(string.Join(",", lstCheckrnt.ToArray()));
                //有效期验证
                lstCheckrnt.Clear();
                // stopdate must still pass the date check, even though this method changes only
                // the mobile number.
                if (!base_function.IsDateTime(iAgs.GetString("stopdate")))
                    lstCheckrnt.Add("会员有效期不正确!");
                if (lstCheckrnt.Count > 0)
                    throw new ServerWarningException(string.Join(",", lstCheckrnt.ToArray()));

                #endregion 参数验证
                iAgs["corpid"] = lsCORP; iAgs["id"] = lsID;
                iAgs["busdate"] = DateTime.Today; iAgs["organ"] = lsMS;
                iAgs["operator"] = "API";
                iAgs["verifier"] = "API";
                iAgs["treasurer"] = "";
                iAgs["recdate"] = DateTime.Now;
                iAgs["remark"] = "";
                iAgs["orderid"] = iAgs["nonce"];
                iAgs["organ_code"] = lsMS;
                iAgs["bill_type"] = "会员资料修正单"; iAgs["card_id"] = "";
                iAgs["kd"] = base_function.GenerateGUID();
                iAgs["tick"] = 100;
                iAgs["face_new"] = ""; //新卡号为空
                iAgs["name"] = iAgs["name"] ?? "";
                #region 只能修改原始资料			
                //查询只能修改原始数据
                lsSQL = string.Format("select * from vip_cards where card_face='{0}'", SqlSafe(iAgs["card_face"]));
                li_Jsons = __db.GetSQLJSon(lsSQL);
                if (li_Jsons == null || !(li_Jsons.Count > 0)) throw new ServerWarningException("卡号不存在");
                foreach (KeyValuePair<string, object> li in li_Jsons.FirstOrDefault())
                {
                    if (!iAgs.ContainsKey(li.Key)) iAgs[li.Key] = li.Value;
                }
                // customer_id comes from the request or, when absent, from the card row merged
                // above. An empty value stops the operation.
                lsCondition=iAgs.GetString("customer_id");
                if (string.IsNullOrEmpty(lsCondition))throw new ServerWarningException("会员资料不存在,不允许进行本项操作!");
                //查询该会员
                lsSQL = string.Format("select * from vip_customers where id='{0}'", SqlSafe(lsCondition));
                li_Jsons = __db.GetSQLJSon(lsSQL);
                g.xdic iFind = li_Jsons != null ? li_Jsons.FirstOrDefault() : null;
                if (iFind == null) throw new ServerWarningException("会员资料不存在,不允许进行本项操作!");
                // The stored mobile must exactly equal old_mobile. The new number must then be
                // exactly 11 characters; no other format check is made.
                if (iFind.GetString("mobile") != iAgs.GetString("old_mobile"))
                    throw new ServerWarningException("会员旧手机号校验不通过!");
                if (iAgs.GetString("new_mobile").Length != 11)
                    throw new ServerWarningException("手机号似乎不正确!");
                // Unlike the card merge, customer fields overwrite request values. Any key equal
                // to "id", ignoring case, is skipped so the bill id survives.
                foreach (KeyValuePair<string, object> li in iFind)
                {
                    if (li.Key.ToLower() == "id") continue;
                    iAgs[li.Key] = li.Value;
                }
                // Set after the merge, because the merge copied the customer's current mobile over
                // the request's.
                iAgs["mobile"] = iAgs["new_mobile"];
                lsSQL = ForestJson.to_sql(iAgs, "vip_modify_chi", "",
                                          "corpid,id,card_id,card_face,face_new,card_type,agent_type,customer_id,name,id_type,id_card,vip_type,operator,state,sex,birthday,married,mobile,homephone,workphone,fax,email,postcode,province,city,district,address,integral_state,job,income,manager,recdate,stopdate,vip_card,english_name,employer,occupation,agents_name,hobby,qualification,qq,wechatno,openid,organ,depart,remark,kd,tick", "", ";");
                lsSQLS.AppendLine(lsSQL);
                lsSQL = string.Format(@"update {0}.vip_modify_chi inner join {0}.vip_cards vip_cards on vip_cards.card_face='{2}'
					set {0}.vip_modify_chi.card_id=vip_cards.card_id
					where {0}.vip_modify_chi.id='{1}';", __db.Database, lsID, SqlSafe(iAgs.GetString("card_face")));
                lsSQLS.AppendLine(lsSQL);
                #endregion 只能修改原始资料
                iAgs["remark"] = "微信在线修改";
                #region 插入主表
                lsSQL = ForestJson.to_sql(iAgs, "vip_modify_fath", "",
                                        "corpid,id,busdate,organ,operator,verifier,treasurer,recdate,ver_date,tre_date,remark,orderid,organ_code,bill_type", "", ";");
                lsSQLS.AppendLine(lsSQL);
                //更改会员资料
                lsSQL=string.Format(@"update {0}.vip_customers set mobile='{2}' where id='{1}';", __db.Database, SqlSafe(lsCondition),SqlSafe(iAgs["mobile"]));
                lsSQLS.AppendLine(lsSQL);
                #endregion 插入主表
                __db.ExecuteTransaction(lsSQLS.ToString());
                return new g.xdic { { "ReturnCode", "OK" } };
            }
        }
    }
}
