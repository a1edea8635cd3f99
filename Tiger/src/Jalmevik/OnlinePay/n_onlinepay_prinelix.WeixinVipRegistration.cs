/*
 * Registers WeChat members against the database of the current corpid and links WeChat accounts to
 * existing cards. RegisterWeixinVip reads the request dictionary and merges its extra query string
 * into it. It then loads card-number settings and tries to reuse a customer found by openid or by
 * mobile. Otherwise it builds one SQL batch that creates a book, three wallets, a card, a customer
 * and any active registration gifts, and runs that batch in one transaction. Every return of
 * RegisterWeixinVip goes through RegisterAutoIntegral, which calls the points procedure and only
 * logs its errors. BindWeixinVip attaches an openid to a card once the mobile or authcode matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using g;
using System.IO;

using Jalmevik.Forest;
using System.Threading;
using System.Data;
using Elvatix;

namespace Jalmevik.OnlinePay
{
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        /// <summary>
        /// Creates or reuses a member card for a WeChat user; obj must be an xdic. ab_multiple
        /// decides whether an openid or mobile that already has a normal card is accepted and
        /// returned (true) or rejected or sent on to the new-card path (false).
        /// </summary>
        public override object RegisterWeixinVip(object obj, bool ab_multiple = false)
        {
            string sql = string.Empty;
            string card_face = string.Empty;
            string open_id = string.Empty;
            string vip_type = string.Empty;
            string id_card = string.Empty;
            // Card type written on every card this method creates.
            string card_type = "03";
            string name = string.Empty, sex = string.Empty, mobile = string.Empty, id = string.Empty;
            
            xdic idic = obj as xdic;
            SQLDbConnection say = null;

            List<xdic> wx_list = null;

            string wx_card_prix = string.Empty;
            int wx_card_len = 0;
            // Collects every statement for the new-member path so the whole registration runs as
            // one transaction near the end.
            System.Text.StringBuilder cmds = new System.Text.StringBuilder();
            if (idic == null)
            {
                throw new ServerWarningException("传入数据解析失败!");
            }

            open_id = ForestJson.GetItem(idic, "openid");
            name = ForestJson.GetItem(idic, "name");
            // Lower-cased so the check for the literal "undefined" matches whatever casing the
            // client sends.
            mobile = ForestJson.GetItem(idic, "mobile").ToLower();
            id_card = ForestJson.GetItem(idic, "id_card");
            vip_type = idic.GetString("vip_type");
            if (mobile == "undefined" || mobile == "?") throw new ServerWarningException("传入手机号有误!");
            try
            {
               // Dumps the raw request to a timestamped file; any write failure is ignored so
               // logging can never block registration.
               System.IO.File.WriteAllText(NoName.ApplicationPath + "\\temp\\RegisterWeixinVip_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt", g.xjson.to_string(idic));
            }
            catch
            {
            }
            string extra = idic.GetString("extra");
            System.Console.WriteLine(extra);
            // extra is a query string merged into idic: "organ=S01&stopdate=x&junk" sets organ and
            // stopdate and skips "junk". Entries that are blank, lack exactly one '=', or have an
            // empty key are ignored. Later pairs overwrite earlier keys and request fields. name,
            // mobile, open_id and id_card were already read, so extra cannot change them, but it
            // can supply organ, stopdate and similar fields.
            if (extra != string.Empty)
            {
                string[] exs = extra.Split('&');
                foreach (string ex in exs)
                {
                    if (ex.Trim() == string.Empty) continue;
                    string[] exss = ex.Split('=');
                    if (exss.Length != 2) continue;
                    if (exss[0] == string.Empty) continue;
                    idic[exss[0]] = exss[1];
                }
                
            }
            // One connection serves every lookup and the final transaction; the using block
            // disposes it on every return and throw.
            using (say = new SQLDbConnection())
            {
                say.Database = "db" + corpid;
                say.Certificate = AppSecrect;
                say.Open();
                // The WeixinVip config row supplies the card prefix (message), the card length
                // (AUTOMATISM_LEN) and the default member type (TABLE_NAME).
                sql = string.Format("select message,AUTOMATISM_LEN,TABLE_NAME from system_config where code='WeixinVip'");
                wx_list = say.GetSQLJSon(sql);
                if (wx_list == null || wx_list.Count == 0) throw new ServerWarningException("未正确配置会员微信会员卡信息,不能使用该功能!");
                wx_card_prix = ForestJson.GetItem(wx_list[0], "message");
                wx_card_len = wx_list[0].GetInt32("AUTOMATISM_LEN");
                if (vip_type == string.Empty) vip_type = wx_list[0].GetString("TABLE_NAME");
                
                if (idic.GetString("organ")!=string.Empty)
                {
                    var xx = wx_config == null ? null : (from row in wx_config
                              where row.GetString("organ") == idic.GetString("organ")
                              select row).FirstOrDefault();
                    if (xx != null)
                    {
                        wx_card_prix = ForestJson.GetItem(xx, "message");
                        wx_card_len = xx.GetInt32("AUTOMATISM_LEN");
                        vip_type = xx.GetString("TABLE_NAME");
                    }
                }

                if (vip_type == string.Empty) vip_type = "01";

                // The SQL guard '{0}'<>'' and the C# check on open_id both keep an empty openid
                // from matching customers that have no openid.
                sql = string.Format("select 1 from vip_customers where openid='{0}' and  '{0}'<>''", EscapeSqlValue(open_id));
                if ((open_id != string.Empty) && say.Exists(sql))
                {
                    #region 已注册会员
                    sql = string.Format(@"select 
					vip_cards.book_id,
					vip_cards.customer_id,
					vip_cards.card_face,
					vip_customers.name,
					vip_customers.id_card,
					vip_customers.sex,
					vip_customers.mobile,
					vip_cards.state
				from vip_cards,vip_customers
				where vip_customers.openid='{0}' and vip_cards.customer_id=vip_customers.id 
						-- and vip_cards.state='正常'
					", EscapeSqlValue(open_id));
                    wx_list = say.GetSQLJSon(sql);
                    // Takes the first card joined to this openid whatever its state. A card that
                    // is not 正常 is reactivated and returned. A normal card is returned only when
                    // ab_multiple allows it; otherwise the call throws.
                    if (wx_list.Count > 0)
                    {
                        idic = wx_list[0];
                        card_face = idic.GetString("card_face");
                        if (idic.GetString("state") != "正常")
                        {
                            sql = string.Format("update vip_cards set state='正常' where card_face='{0}'", card_face);
                            // A negative result from ExecuteTransaction means the update failed,
                            // and the card's current state is reported to the caller.
                            if (say.ExecuteTransaction(sql) < 0)
                                throw new ServerWarningException("用户当前状态为" + idic.GetString("state"));
                            return RegisterAutoIntegral(say, idic, card_face);
                        }
                        else
                        {
                            if (!ab_multiple)
                            {
                                throw new ServerWarningException("用户已注册有会员卡!");
                            }
                            return RegisterAutoIntegral(say, idic, card_face);
                        }
                    }
                    #endregion
                }

                // Only an 11-character mobile triggers the lookup. sex holds the id of the newest
                // customer with that mobile, and the values 自动新建 and 不记名 are treated as no match.
                if ((mobile != string.Empty) && (mobile.Length == 11))
                {
                    sql = string.Format("select id from vip_customers where mobile='{0}' order by recdate desc limit 1", EscapeSqlValue(mobile));
                    sex = say.GetString(sql);
                    if (sex != string.Empty && sex != "自动新建" && sex != "不记名")
                    {
                        // Takes that customer's newest card of type 01 or 03.
                        sql = string.Format(@"select 
						vip_cards.book_id,
						vip_cards.customer_id,
						vip_cards.card_face,
						vip_customers.name,
						vip_customers.id_card,
						vip_customers.sex,
						vip_customers.mobile
					from vip_cards,vip_customers
					where vip_customers.id='{0}' and vip_cards.customer_id=vip_customers.id
						and vip_cards.card_type in ('01','03')
						 -- and vip_cards.state='正常'
					order by
						vip_cards.recdate desc", EscapeSqlValue(sex));
                        wx_list = say.GetSQLJSon(sql);
                        if (wx_list.Count > 0)
                        {
                            idic = wx_list[0];
                            card_face = idic.GetString("card_face");
                            // Without ab_multiple, the card is reactivated and returned only when
                            // its state is not 正常. When the state is 正常, control falls through and
                            // a new card is generated. With ab_multiple, the found card is
                            // returned as is.
                            if (!ab_multiple)
                            {
                                if (idic.GetString("state") != "正常")
                                {
                                    sql = string.Format("update vip_cards set state='正常' where card_face='{0}'", card_face);
                                    if (say.ExecuteTransaction(sql) < 0)
                                        throw new ServerWarningException("用户已注册有会员卡!");
                                    return RegisterAutoIntegral(say, idic, card_face);
                                }
                            }
                            else
                            {
                                return RegisterAutoIntegral(say, idic, card_face);
                            }
                        }
                    }
                }
                #region 生成
                // The card prefix must be set and the card length must be 5 to 10 characters
                // before any number is generated.
                if (wx_card_prix == string.Empty || wx_card_len < 5 || wx_card_len > 10)
                    throw new ServerWarningException("未正确配置会员微信会员卡信息1,不能使用该功能!");
                sql = string.Format("select max(id) from vip_customers where id like 'WK%'");
                sex = say.GetString(sql);
                if (sex.Length < 5) sex = "WK00000000";
                sex = sex.Substring(2);
                if (!base_function.IsNumber(sex))
                    throw new ServerWarningException("生成顾客编号失败!");
                sex = (decimal.Parse(sex) + 1).ToString().PadLeft(8, '0');
                sex = "WK" + sex;

                // The customer id comes from the server bill counter bill_405; an empty result
                // aborts the registration.
                sex = say.GetServerBillid(corpid, "bill_405");
                if (sex == string.Empty)
                    throw new ServerWarningException("生成顾客编号失败!");
                
                // The highest existing card with this prefix and exactly this length is the base
                // for the next number.
                sql = string.Format("select max(card_face) from vip_cards where card_face like '{0}%' and length(card_face)={1}",
                    wx_card_prix, wx_card_len);
                card_face = say.GetString(sql);
                if (card_face == string.Empty)
                    card_face = wx_card_prix + card_face.PadLeft(wx_card_len - wx_card_prix.Length, '0');

                // Adds one numerically and pads back to the configured length, so leading zeros in
                // the prefix survive: "08000041" becomes 8000042, then "08000042".
                card_face = (decimal.Parse(card_face) + 1).ToString().PadLeft(wx_card_len, '0');
                id = VipBook.NewBookNumber();
                sql = string.Empty;
                //生成表
                sql +=  string.Format(@"insert into vip_books(id,main_card,card_type,card_stat,vip_type,state,integral_state)
	values('{0}','{1}','01','Y','01','正常','Y');", id, card_face);

                // Creates the book's three wallets (natures 00, 01 and 05) with zero balance. They
                // are selected from vip_books by id, so they depend on the book insert that comes
                // earlier in the same batch.
                sql +=  string.Format(@"insert into vip_bags(book_id,nature,nature_name,unit,state,card_money,remark)
	select id,'00','现金','元','正常',0,'微信注册' from vip_books where id='{0}'
	union all
	select id,'01','赠送','元','正常',0,'微信注册' from vip_books where id='{0}'
	union all
	select id,'05','返利','元','正常',0,'微信注册' from vip_books where id='{0}'
	;", id);
                cmds.AppendLine(sql);

                sql = string.Format(@"insert into vip_cards(book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,state,integral_state,recdate,organ,remark,stopdate)
	select '{0}','{1}','{1}','{2}','{3}','WX','{4}','正常','Y',now(),message,'微信在线申请','{5}' from system_config where code='MS';",
                        id, card_face, sex, card_type, vip_type,
                        idic["stopdate"]);
                // idic is reused as the row for the card insert, and ForestJson.to_sql keeps only
                // the listed columns. Fields set here stay in idic, so the customer insert and the
                // gift rows below reuse book_id, card_id, card_face and organ.
                idic["book_id"] = id;
                idic["card_id"] = card_face;
                idic["card_face"] = card_face;
                idic["customer_id"] = sex;
                idic["card_type"] = card_type;
                idic["agent_type"] = "WX";
                idic["vip_type"] = vip_type;
                idic["state"] = "正常";
                idic["integral_state"] = "Y";
                idic["recdate"] = DateTime.Now;
                // With no organ in the request, the card's organ falls back to the message of the
                // MS config row.
                idic["organ"] = (idic.GetString("organ") != string.Empty ? idic["organ"] : say.GetString("select message from system_config where code='MS'"));
                idic["remark"] = "微信在线申请";
                if (corpid == "501970") idic["stopdate"] = idic["stopdate"] ?? DateTime.Today.AddDays(-1);
                sql = ForestJson.to_sql(idic, "vip_cards", "", "book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,state,integral_state,recdate,organ,remark,stopdate", "");
                cmds.AppendLine(sql);
                
                if (idic.GetString("organ")!=string.Empty)
                    sql = string.Format("update vip_cards set organ='{1}' where card_face='{0}';", card_face, EscapeSqlValue(idic.GetString("organ")));
                
                cmds.AppendLine(sql);

                // idic is overwritten again to become the vip_customers row. sex is cleared, and
                // vip_card and openid link the customer to the new card and the WeChat user.
                idic["id"] = sex;
                idic["name"] = name;
                idic["id_type"] = "身份证";
                idic["id_card"] = id_card;
                idic["operator"] = "微信注册";
                idic["sex"] = string.Empty;
                idic["married"] = "0";
                idic["mobile"] = mobile;
                idic["vip_card"] = card_face;
                idic["openid"] = open_id;
                idic["recdate"] = System.DateTime.Now;
                idic["card_face"] = card_face;
                sql = ForestJson.to_sql(idic, "vip_customers", "", "id,name,id_type,id_card,operator,sex,married,mobile,vip_card,address,openid,recdate", "");
                cmds.AppendLine(sql);
                #endregion
                // Loads the registration gift rules for the card's organ whose date range covers
                // today.
                sql = string.Format(@"select * from integral_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') and bill_type='会员注册赠送规则设定' and organ='{0}'",
                    EscapeSqlValue(idic.GetString("organ")));
                wx_list = say.GetSQLJSon(sql);
                System.Console.WriteLine(g.xjson.to_string(idic));
                System.Console.WriteLine(sql);
                if (idic.GetString("mobile") == "13900000005")
                {
                    System.Console.WriteLine(cmds.ToString());
                    System.Console.WriteLine(sql);
                    throw new Exception("测试");
                }
                idic["busdate"] = DateTime.Now;
                // Each rule adds ledger rows keyed by kd, and the update that follows joins on
                // that kd to move the amount onto the card or wallet. For example, billid R1 and
                // card 88000001 give kd "R1-01-88000001" in the 赠送 case. Because idic is shared,
                // each case resets nature, state and kd before building its SQL.
                foreach (xdic  wx in wx_list)
                {
                    idic["billid"] =wx["billid"];
                    idic["code"] = "";
                    idic["resume"] = "赠送";
                    idic["sum_price"] = 0;

                    idic["posid"] = "";
                    idic["receid"] = "";
                    idic["receipt"] = wx["billid"];
                    idic["organ_code"] = idic["organ"]  ;
                    idic["kd"] = wx.GetString("billid") + "-" + idic.GetString("card_face");

                    idic["sum_sell"] = 0;

                    idic["orderid"] = wx["billid"];
                    idic["balance"] = 0;

                    idic["acceptid"] = "";
                    idic["statu"] = 0;
                    idic["recdate"] = DateTime.Now;
                    idic["startdate"] =DateTime.Today;
                    idic["enddate"] = "2029-12-31";
                    idic["money"] = wx["amount"] ?? 0;
                    idic["integral"]  = wx["amount"] ?? 0;
                    switch(wx.GetString("type"))
                    {
                        // Points rule: inserts an account_integral row, then sets the card's
                        // integral to integral_all (treated as 0 when null) plus the granted
                        // amount.
                        case "积分":
                            idic["state"] = 1;
                            sql = ForestJson.to_sql(idic, "account_integral", "", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
                            cmds.AppendLine(sql);
                            sql = string.Format(@"update vip_cards inner join account_integral on account_integral.kd='{1}' and account_integral.card_id=vip_cards.card_id
									set vip_cards.integral=ifnull(vip_cards.integral_all,0) + account_integral.integral
								where vip_cards.card_id='{0}';",
                                idic.GetString("card_id"), idic.GetString("kd"));
                            cmds.AppendLine(sql);
                            break;
                        // Gift money goes to nature 01: a journal row and an account_card row,
                        // then both the card's card_money and the 01 wallet are increased by that
                        // amount.
                        case "赠送":
                            idic["nature"] = "01";
                            idic["state"] = 1;
                            idic["kd"] = wx.GetString("billid") + "-01-" + idic.GetString("card_face");
                            sql = ForestJson.to_sql(idic, "vip_card_jns", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd");
                            cmds.AppendLine(sql);
                            sql = ForestJson.to_sql(idic, "account_card", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd");
                            cmds.AppendLine(sql);
                            sql = string.Format(@"update vip_cards inner join account_card on account_card.kd='{1}' and account_card.card_id=vip_cards.card_id
									set vip_cards.card_money=ifnull(vip_cards.card_money,0) + account_card.money
								where vip_cards.card_id='{0}';",
                                    idic.GetString("card_id"), idic.GetString("kd"));
                            cmds.AppendLine(sql);
                            sql = string.Format(@"update vip_bags inner join account_card on account_card.kd='{1}' and account_card.book_id=vip_bags.book_id and account_card.nature=vip_bags.nature
									set vip_bags.card_money=vip_bags.card_money + account_card.money
								where vip_bags.book_id='{0}' and vip_bags.nature='{2}';",
                               idic.GetString("book_id"), idic.GetString("kd"), idic.GetString("nature"));
                            cmds.AppendLine(sql);
                            break;
                        // Rebate money goes to nature 05 through the same journal and account_card
                        // rows; only the 05 wallet is credited here, not the card's card_money.
                        case "会员返利":
                            idic["nature"] = "05";
                            idic["state"] = 1;
                            idic["kd"] = wx.GetString("billid") + "-05-" + idic.GetString("card_face");
                            sql = ForestJson.to_sql(idic, "vip_card_jns", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd");
                            cmds.AppendLine(sql);
                            sql = ForestJson.to_sql(idic, "account_card", "", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,balance,cs,kd");
                            cmds.AppendLine(sql);
                            sql = string.Format(@"update vip_bags inner join account_card on account_card.kd='{1}' and account_card.book_id=vip_bags.book_id and account_card.nature=vip_bags.nature
									set vip_bags.card_money=vip_bags.card_money + account_card.money
								where vip_bags.book_id='{0}' and vip_bags.nature='{2}';",
                               idic.GetString("book_id"), idic.GetString("kd"), idic.GetString("nature"));
                            cmds.AppendLine(sql);
                            break;
                        case "微卡券":
                           // When an earlier coupon rule already set card_num, the 50 ms pause
                           // lets the timestamp part of the next batch number move on.
                           if (idic.GetString("card_num") != string.Empty ) System.Threading.Thread.Sleep(50);
                            // Coupon batch number: yyMMddHHmmss followed by a random 10000–99998.
                            // amount is the coupon count, and each coupon adds a 3-digit sequence:
                            // amount 3 gives suffixes 001, 002 and 003.
                            string wkq_no = System.DateTime.Now.ToString("yyMMddHHmmss")+new Random().Next(10000,99999);
                            for (int m = 0; m < wx.GetDecimal("amount"); m++)
                            {
                                idic["card_num"] = wkq_no + (m+1).ToString().PadLeft(3, '0');
                                idic["kd"]  = idic["card_num"];
                                idic["card_type"] = wx["depart"];
                                idic["nature"] = "";
                                idic["money"] = 0.01;
                                idic["state"] = 1;
                                idic["depart"] = "";
                                idic["card_money"] = 0;
                                idic["reqid"] = wx["billid"];
                                // Each coupon row's money and its wkq_list card_money and enddate
                                // are then copied from the wkq_type row chosen by the rule's
                                // depart value, matched by kd or card_num.
                                sql = ForestJson.to_sql(idic, "account_wkq", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                                cmds.AppendLine(sql);
                                sql = string.Format(@"update account_wkq inner join wkq_type on wkq_type.id='{0}'
										set account_wkq.money=wkq_type.card_money
										where account_wkq.kd='{1}';",idic.GetString("card_type"),idic["kd"]);
                                cmds.AppendLine(sql);
                                idic["state"] = "正常";
                                sql = ForestJson.to_sql(idic, "wkq_list", "replace", "organ,book_id,card_id,card_face,card_type,card_num,card_money,recdate,startdate,enddate,state,reqid,remark");
                            cmds.AppendLine(sql);
                            sql = string.Format(@"update wkq_list inner join wkq_type on wkq_type.id='{0}'
											set wkq_list.card_money=wkq_type.card_money,
												wkq_list.enddate=wkq_type.enddate
										where wkq_list.card_num='{1}';",
                           idic.GetString("card_type"), idic["card_num"]);
                            cmds.AppendLine(sql);
                            }
						break;
                        default:
                            break;
                    }
                }
                // Saves the full batch to a timestamped .sql file before running it.
                System.IO.File.WriteAllText(NoName.ApplicationPath + "\\temp\\reg" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".sql", cmds.ToString());
                // All inserts and updates commit or fail together, and a failure rethrows the
                // connection's stored exception.
                if (!say.ExecuteSQLTransaction(cmds.ToString()))
                    throw say.ex;

                // Resets the identity fields on the dictionary returned to the caller after the
                // gift loop has reused idic.
                idic["book_id"] = id;
                idic["customer_id"] = sex;
                idic["name"] = name;
                idic["id_card"] = id_card;
                idic["sex"] = string.Empty;
                idic["mobile"] = mobile;
                
                return RegisterAutoIntegral(say, idic, card_face);
            }
        }

        /// <summary>
        /// Runs the up_auto_integral procedure for the card. Any exception is written to a
        /// timestamped file under logs and to the console, and is not rethrown, so registration
        /// still returns idic.
        /// </summary>
        private object RegisterAutoIntegral(SQLDbConnection say, xdic idic, string card_face)
        {
            try
            {
                string sql = string.Format("call up_auto_integral('{0}','微信注册送积分',-1);", card_face);

                say.ExecuteSQL(sql);
            }
            catch (Exception e)
            {
                string err = card_face + "\r\n\r\n" + e.Message + "\r\n\r\n" + e.StackTrace + "\r\n\r\n" + e.GetBaseException().StackTrace;
                System.IO.File.WriteAllText(NoName.ApplicationPath + "\\logs\\err_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt", err);
                System.Console.WriteLine(e.Message);
            }
            return idic;
        }

        /// <summary>
        /// Doubles backslashes and single quotes for use inside quoted SQL literals: O'Neil becomes
        /// O''Neil. Null becomes an empty string.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            if (value == null) return string.Empty;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Links an openid to an existing card and returns the card row, not the request.
        /// </summary>
        public override object BindWeixinVip(object obj)
        {
            xdic idic = obj as xdic;
            if(idic==null)throw new ServerWarningException("请求参数不正确!");
            // Matches on card_id or card_face; the ORDER BY CASE puts a card_id match first when
            // both would match.
            string sql = string.Format(@"select 
						vip_cards.customer_id,
						vip_cards.card_id,
						vip_cards.card_face,
						vip_customers.mobile,
						vip_cards.integral_all,
						vip_cards.authcode
					from vip_cards left join vip_customers on vip_cards.customer_id=vip_customers.id
					where vip_cards.card_id='{0}' or vip_cards.card_face='{1}' order by (case when vip_cards.card_id='{0}' then 0 else 1 end) limit 1 "
                , EscapeSqlValue(idic.GetString("card_id")), EscapeSqlValue(idic.GetString("card_face")));
            using (var dbc = new SQLDbConnection())
            {
                dbc.Database = "db" + corpid;
                dbc.Certificate = AppSecrect;
                dbc.Open();
                List<xdic> xxs = dbc.GetSQLJSon(sql);
                if (xxs == null || xxs.Count == 0)throw new ServerWarningException("无效的会员卡号!");
                xdic xx = xxs[0];
                // The request passes when its mobile equals the customer's non-empty mobile.
                // Otherwise a non-empty authcode stored on the card must equal the request's
                // authcode. On failure, both dictionaries are written to a file before the call
                // throws.
                if (xx.GetString("mobile") != idic.GetString("mobile") || xx.GetString("mobile") == string.Empty )
                {
                    if (xx.GetString("authcode") == string.Empty || xx.GetString("authcode") != idic.GetString("authcode"))
                    {
                        System.IO.File.WriteAllText(NoName.ApplicationPath + "\\temp\\" + System.DateTime.Now.Ticks.ToString() + ".txt",g.xjson.to_string(idic)+"\r\n\r\n"+g.xjson.to_string(xx));
                        throw new ServerWarningException("手机号与会员手机号不匹配!");
                    }
                }
                try
                {
                    // Sets the openid only where the customer has none, so an existing binding is
                    // not overwritten. The bind-points procedure runs in the same call, and any
                    // error from either is ignored.
                    sql = string.Format("update vip_customers set openid='{1}' where id='{0}' and ifnull(openid,'')='';", EscapeSqlValue(xx.GetString("customer_id")), EscapeSqlValue(idic.GetString("openid")));
                    sql += string.Format("call up_auto_integral('{0}','微信绑定送积分',-1);", EscapeSqlValue(idic.GetString("card_id")));
                    
                    dbc.ExecuteSQL(sql);
                }
                catch
                { 
                }
                return xx;
            }
        }
    }
}
