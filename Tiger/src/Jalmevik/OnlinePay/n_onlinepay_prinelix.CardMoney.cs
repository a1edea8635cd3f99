/*
 * Answers a stored-value card balance query. It finds the card by either identifier in the
 * company's own database and rejects cards not in normal state. It then sums that card's
 * normal-state bag rows in memory into a total, a currently valid amount and a nature-05 amount,
 * returned on the card row itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        /// <summary>
        /// 查询储值卡余额：按卡号（或卡面号）读卡与会员，合计卡账户中 nature（默认 '00','01','02'）的余额；
        /// item 为 cardlist 时按卡面号/手机号返回卡列表
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object GetCardMoney(object obj)
        {
            xdic js = obj as xdic;
            string sql = string.Empty;
            string ls_card = string.Empty;
            string ls_nature = string.Empty;
            List<string> natures = null;
            List<xdic> rows = null;
            xdic card = null;

            if (js == null) throw new ServerWarningException("请求参数错误");
            // The cardlist branch returns before any card number check, so this method needs no
            // card_id for it.
            if (js.GetString("item") == "cardlist") return GetCardListByMobile(js);
            ls_card = js.GetString("card_id") != string.Empty ? js.GetString("card_id") : js.GetString("card_face");
            if (ls_card == string.Empty) throw new ServerWarningException("参数卡号不允许为空!");
            ls_nature = js.GetString("nature") != string.Empty ? js.GetString("nature") : js.GetString("region");
            if (ls_nature == string.Empty) ls_nature = "'00','01','02'";
            // Quotes and spaces are stripped, so "'00', '01'" and "00,01" both give [00, 01]. The
            // list only filters rows in memory and never enters SQL.
            natures = ls_nature.Split(',').Select(s => s.Trim().Trim('\'')).ToList();

            using (SQLDbConnection sqlcn = new SQLDbConnection())
            {
                sqlcn.Database = "db" + corpid;
                sqlcn.Certificate = AppSecrect;
                sqlcn.Open();

                sql = @"select 
					vip_cards.card_id,
					vip_cards.card_face,
					vip_cards.book_id,
					vip_cards.customer_id,
					vip_cards.card_type,
					vip_cards.vip_type,
					vip_cards.state,
					vip_cards.stopdate,
					vip_cards.lrc,
					ifnull(vip_cards.password,'') as password,
					ifnull(vip_cards.integral_all,0) as integral_all,
					vip_customers.name,
					vip_customers.mobile
				from vip_cards left join vip_customers on vip_cards.customer_id=vip_customers.id
				where vip_cards.card_id=? or vip_cards.card_face=?";
                rows = sqlcn.GetSQLJSon(sql, ls_card, ls_card);
                // Both columns are matched, so a value that is one card's card_id and another
                // card's card_face can return two rows; only the first is used.
                card = rows.FirstOrDefault();
                if (card == null) throw new ServerWarningException("无效的会员卡号!");
                if (card.GetString("state") != "正常")
                    throw new ServerWarningException(string.Format("当前卡状态为({0}),不能进行本项操作!", card.GetString("state")));

                // vali_money counts natures 00, 01, 02 and 05 in full. Other natures count only
                // inside their start and lose date window, and a missing date is treated as open.
                sql = @"select nature,card_money,
					(case when nature in ('00','01','02','05') or (ifnull(startdate,'1970-01-01')<=now() and ifnull(losedate,'2099-12-31')>=date_format(now(),'%Y-%m-%d')) then card_money else 0 end) as vali_money
				from vip_bags where book_id=? and state='正常'";
                rows = sqlcn.GetSQLJSon(sql, card.GetString("book_id"));
                // With natures 00,03, bags 00=100 and an expired 03=50 give card_all 150 and
                // card_money 100.
                card["card_all"] = rows.Where(row => natures.Contains(row.GetString("nature"))).Sum(row => row.GetDecimal("card_money"));
                card["card_money"] = rows.Where(row => natures.Contains(row.GetString("nature"))).Sum(row => row.GetDecimal("vali_money"));
                card["vali_money"] = card["card_money"];
                // card_pre sums nature 05 regardless of the requested natures.
                card["card_pre"] = rows.Where(row => row.GetString("nature") == "05").Sum(row => row.GetDecimal("card_money"));
                card["unit"] = "元";
                card["retcode"] = "OK";
                return card;
            }
        }
    }
}
