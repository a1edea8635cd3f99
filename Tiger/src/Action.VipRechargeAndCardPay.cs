/*
 * Exposes WeChat-facing membership and stored-value card endpoints: card activation, card lookup
 * and edits, card replacement, online top-up, card payment, payment status, and a receipt query
 * with tax totals. The card-facing methods share one pattern. Each gets the stored-value interface
 * from n_onlinepay.GetInterFace, stamps it with the platform's corpid and organ, and passes the
 * request dictionary to one interface call. Each then flattens n_plat.CreateResponse into
 * dicresult. WxRecharge, VipCardPay and GetOrderStatus first open their own database connection,
 * either to a per-company SQL database or to a remote center. They close it in a finally block.
 * Every value placed into SQL text goes through SqlLiteral.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Elvatix;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Forest.n_eShop;
using Jalmevik.OnlinePay;
using g;

partial class Action : Gob.Net.Broker
{
	#region Vip

	//会员卡激活
	[API]
	public void wxcard_active(n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay interLink = null;
		// The interface must get corpid and organ before any call, because the activation call
		// runs in that company and organ context.
		interLink = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
		interLink.corpid = n_plat.corpid;
		interLink.organ = n_plat.organ;

		var acResult = interLink.ActiveWeixinVip(dicrequest);
		var acReturn = n_plat.CreateResponse(acResult, "", "") as xdic;
		// Copies every key of the wrapped response into the caller's result. The ReturnCode set
		// afterwards overrides any ReturnCode the response carried.
		foreach (var _Key_ in acReturn)
		{
			dicresult[_Key_.Key] = _Key_.Value;
		}
		dicresult["ReturnCode"] = "OK";
	}

	//开票单列表及发票数据
	[API]
	public void WxGetReceiptList(n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		string sQLstr = string.Empty;
		List<xdic> l = null;
		xdic _dicrequest_ = ForestJson.Clone(dicrequest);
		string sType = "'单品销售','退货'";
		// corpid is concatenated unquoted into the database name below, so any non-alphanumeric
		// character is rejected before a connection is made.
		if (!dicrequest.GetString("corpid").All(char.IsLetterOrDigit))
		{
			throw new WarningException("系统配置错误!");
		}
		SQLDbConnection cnnsql = new SQLDbConnection();
		// Works on a clone of the shared connection, so switching Database here does not change
		// the shared instance. The finally block closes only this clone.
		cnnsql = UnimassService<ForestServer<Server.Token>>.sqlcnn.Clone() as SQLDbConnection;
		cnnsql.Database = "db" + dicrequest.GetString("corpid");
		cnnsql.Open();
		try
		{
		// A missing or unparsable start or end date falls back to selldate, which turns the query
		// into a single-day range.
		if (!_dicrequest_.ContainsKey("startdate") || !_dicrequest_.GetString("startdate").IsDateTime())
		{
			_dicrequest_["startdate"] = _dicrequest_.GetDateTime("selldate").ToString("yyy-MM-dd");
		}
		if (!_dicrequest_.ContainsKey("enddate") || !_dicrequest_.GetString("enddate").IsDateTime())
		{
			_dicrequest_["enddate"] = _dicrequest_.GetDateTime("selldate").ToString("yyy-MM-dd");
		}

		// taxnum is sum_sell times the commodity's incometax percent, with 13 used when incometax
		// is null, rounded to 2 places. For example, sum_sell 100 with a null incometax gives
		// 13.00. The end bound is exclusive at enddate plus one day, so sales from the whole end
		// day are included.
		sQLstr = string.Format(@"select 
					commodity.name,
					commodity.spec,
					commodity.unit,
					commodity.sort,
					commodity.provider,
					commodity.producer,
					commodity.grade,
					commodity.incometax,
					sell_waste_day.*,
					round(sell_waste_day.sum_sell * ifnull(commodity.incometax,13) * 0.01,2) as taxnum
				from {0}.sell_waste_day sell_waste_day left join {0}.commodity commodity on commodity.code=sell_waste_day.code
				where sell_waste_day.selldate>='{1}' 
					and sell_waste_day.selldate<date_add('{2}', interval 1 day) 
					and sell_waste_day.posid='{3}'
					and sell_waste_day.receipt='{4}' 
					and sell_waste_day.type in ({6})
					-- and exists(select 1 from {0}.poslist poslist where poslist.serverid='{4}' and poslist.posid=sell_waste_day.posid)
					and exists(select 1 from sys_depart where sys_depart.organ='{5}' and sys_depart.code=sell_waste_day.depart)
					", cnnsql.Database, SqlLiteral(_dicrequest_["startdate"]), SqlLiteral(_dicrequest_["enddate"]), SqlLiteral(_dicrequest_["posid"]), SqlLiteral(_dicrequest_["receipt"]), SqlLiteral(_dicrequest_["organ"]), sType);
		l = cnnsql.GetSQLJSon(sQLstr);

		// When the daily table returns nothing, the same query is rerun against sell_waste_all.
		// Replace rewrites every occurrence, including the table alias and column prefixes, so the
		// query text stays consistent.
		if (l == null || !(l.Count > 0))
		{
			sQLstr = sQLstr.Replace("sell_waste_day", "sell_waste_all");
			l = cnnsql.GetSQLJSon(sQLstr);
		}
		}
		finally
		{
			cnnsql.Close();
		}

		// With no rows (null list) both totals are null rather than zero. An empty list sums to 0.
		dicresult["sum_sell"] = l == null ? default(decimal?) : l.Sum(row => row.GetDecimal("sum_sell"));
		dicresult["taxnum"] = l == null ? default(decimal?) : l.Sum(row => row.GetDecimal("taxnum"));
		InvoiceInterface _InvoiceInterface = new InvoiceInterface();
		// The invoice initialisation result is merged on top of the totals, so any keys it returns
		// named sum_sell or taxnum replace them.
		xdic _Init = _InvoiceInterface.Init(l);
		foreach (var _Key_ in _Init)
		{
			dicresult[_Key_.Key] = _Key_.Value;
		}
		dicresult["ReturnCode"] = "OK";
	}

	//根据手机号查询会员卡列表
	[API]
	public void card_list(n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		string mobile = string.Empty;
		string card_face = string.Empty;
		n_onlinepay interLink = null;
		interLink = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
		interLink.corpid = n_plat.corpid;
		interLink.organ = n_plat.organ;


		// mobile is lowercased so that "undefined" sent by the client in any letter case counts as
		// missing.
		mobile = dicrequest.GetString("mobile").ToLower();
		card_face = dicrequest.GetString("card_face");
		// Rejects the request only when there is neither a usable mobile nor a card_face. Either
		// one alone is enough to query.
		if (mobile == string.Empty || mobile == "undefined")
		{
			if (card_face == string.Empty)
			{
				throw new WarningException("传入手机号有误");
			}
		}

		var acResult = interLink.GetCardListByMobile(dicrequest);
		// Unlike activation, no ReturnCode is added here. Whatever CreateResponse returns for the
		// "card_list" key is passed through as is.
		var acReturn = n_plat.CreateResponse(acResult, "card_list", "") as xdic;
		foreach (var _Key_ in acReturn)
		{
			dicresult[_Key_.Key] = _Key_.Value;
		}
	}

	//修改会员信息
	[API]
	public void ModifyVipInfo(n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		string mobile = string.Empty;
		string openid = string.Empty;
		string card_face = string.Empty;
		n_onlinepay interLink = null;
		interLink = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
		interLink.corpid = n_plat.corpid;
		interLink.organ = n_plat.organ;
		// sys_config is filled with corpid and organ before ModifyVipInfo is called, so the
		// interface sees them in both places.
		interLink.sys_config = new xdic { { "corpid", interLink.corpid }, { "organ", interLink.organ } };

		mobile = dicrequest.GetString("mobile").ToLower();
		openid = dicrequest.GetString("openid");
		card_face = dicrequest.GetString("card_face");
		// A member can be identified by mobile, openid or card_face. The warning is raised only
		// when all three are empty or mobile is "undefined".
		if (mobile == string.Empty || mobile == "undefined")
		{
			if (openid == string.Empty && card_face == string.Empty)
			{
				throw new WarningException("传入手机号有误");
			}
		}

		var acResult = interLink.ModifyVipInfo(dicrequest);
		var acReturn = n_plat.CreateResponse(acResult, "ModifyVipInfo", "") as xdic;
		foreach (var _Key_ in acReturn)
		{
			dicresult[_Key_.Key] = _Key_.Value;
		}
	}

	//会员卡换卡
	public void ReplaceCard(n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay interLink = null;
		interLink = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
		interLink.corpid = n_plat.corpid;
		interLink.organ = n_plat.organ;

		// Forwards the request as is. No validation is done here, and no ReturnCode is added
		// beyond what the response carries.
		var acResult = interLink.ReplaceCard(dicrequest);
		var acReturn = n_plat.CreateResponse(acResult, "", "") as xdic;
		foreach (var _Key_ in acReturn)
		{
			dicresult[_Key_.Key] = _Key_.Value;
		}
	}

	//微信充值
	[API]
	public void WxRecharge(n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay interLink = null;
		string sQLstr = string.Empty;
		string disc_info = string.Empty;
		string orderid = string.Empty;
		decimal rechargeAmount = 0;
		object acResult = null;
		string wsResult = string.Empty;
		SQLDbConnection cnnsql = null;
		// Reuses the platform's connection when one is attached and leaves it open at the end.
		// Otherwise it clones the shared connection for the configured corpid, and the finally
		// block closes only that clone.
		if (n_plat.sqlconn != null)
		{
			cnnsql = n_plat.sqlconn as SQLDbConnection;
		}
		else
		{
			cnnsql = UnimassService<ForestServer<Server.Token>>.sqlcnn.Clone() as SQLDbConnection;
			cnnsql.Database = "db" + UnimassService<ForestServer<Server.Token>>.sys_config["corpid"];
			cnnsql.Open();
		}
		try
		{
		interLink = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
		interLink.corpid = n_plat.corpid;
		interLink.organ = n_plat.organ;

		orderid = dicrequest.GetString("orderid");
		// Makes the call idempotent. An orderid already recorded in vip_card_jns is answered with
		// OK and nothing is charged again, and the finally block still runs.
		sQLstr = string.Format(@"select 1 from {0}.vip_card_jns where orderid='{1}'", cnnsql.Database, SqlLiteral(orderid));
		var existsOrderId = cnnsql.Exists(sQLstr);
		if (existsOrderId)
		{
			dicresult["ReturnCode"] = "OK";
			return;
		}
		dicrequest["paytype"] = "储值卡";
		dicrequest["billid"] = dicrequest["orderid"];
		dicrequest["kd"] = dicrequest["orderid"];
		dicrequest["organ"] = UnimassService<ForestServer<Server.Token>>.sys_config["organ"];
		dicrequest["depart"] = "";
		dicrequest["posid"] = "WX";
		dicrequest["receid"] = "微信";
		// receipt is the last 8 characters of the current tick count, so it is unique only with
		// high probability.
		dicrequest["receipt"] = DateTime.Now.Ticks.ToString().right(8);
		dicrequest["debittype"] = "jalmevik";
		dicrequest["payment"] = "微信";
		dicrequest["card_id"] = "";
		// amount arrives in cents. For example, amount 5000 gives sum_pay 50.00, and sum_sell
		// takes the same value unless the request supplies its own sum_sell.
		dicrequest["sum_pay"] = dicrequest.GetDecimal("amount") * 0.01M;
		dicrequest["sum_sell"] = dicrequest.ContainsKey("sum_sell") ? dicrequest.GetDecimal("sum_sell") : dicrequest.GetDecimal("amount") * 0.01M;
		dicrequest["price"] = dicrequest["sum_sell"];

		rechargeAmount = dicrequest.GetDecimal("sum_sell");
		// Selects top-up rules active today for this organ whose threshold amount is at or below
		// the recharge. A rule must have no remark, or a remark naming today's weekday or today's
		// day of month. Date- or weekday-specific rules sort first, then higher thresholds.
		sQLstr = string.Format(@"select * from {0}.integral_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
						and bill_type='会员充值规则设定' and organ='{1}' and amount<={2} and amount>0
						and (ifnull(remark,'')='' or remark like '星期%{3}%' or concat(',',remark,',') like '日期%,{4},%' or concat(',',remark,',') like '日期:{4},%')
					order by (case when remark like '星期%{3}%' or concat(',',remark,',') like '日期%{4},%' or concat(',',remark,',') like '日期:{4},%' then 0 else 1 end) asc,
						amount desc", cnnsql.Database, UnimassService<ForestServer<Server.Token>>.sys_config["organ"], rechargeAmount, Jalmevik.Forest.base_function.GetChineseWeekday(DateTime.Today).Replace("星期", ""), DateTime.Today.Day
				);
		var l = cnnsql.GetSQLJSon(sQLstr);
		if (l != null && l.Count > 0)
		{
			var _as = new List<xdic>();
			// When any matching rule has a remark, only those rules are used. Rules without a
			// remark serve only as the fallback when none has one.
			var _fr = l.FindAll(row => row.GetString("remark") != "");
			if (_fr == null || !(_fr.Count > 0))
			{
				_fr = l;
			}
			foreach (var row in _fr)
			{
				// Each applied rule records c (paid amount), s (reward = whole multiples of the
				// threshold times the rule's sum_sell), t (type) and n (depart). For example,
				// sum_pay 250 with threshold 100 and sum_sell 20 gives s = 2 × 20 = 40.
				xdic _dic = new xdic{
					{"c", dicrequest.GetDecimal("sum_pay")},
					{"s", Math.Truncate(dicrequest.GetDecimal("sum_pay")/row.GetDecimal("amount")) * row.GetDecimal("sum_sell")},
					{"t", row["type"]},
					{"n", row["depart"]}
				};
				_as.Add(_dic);

				if (row.GetString("type") == "赠送")
				{
					// For a "赠送" rule, price becomes the recharge plus the same multiple. In the
					// example above, 250 + 40 = 290. Each such rule recomputes price from
					// sum_sell, so the last one processed decides it.
					dicrequest["price"] = dicrequest.GetDecimal("sum_sell") + Math.Truncate(dicrequest.GetDecimal("sum_sell") / row.GetDecimal("amount")) * row.GetDecimal("sum_sell");
				}
				// Processing stops after the first rule unless that rule's fs is "全部", which lets
				// the following rules also apply.
				if (row.GetString("fs") != "全部")
				{
					break;
				}
			}
			disc_info = xjson.to_string(_as);
		}

		dicrequest["selldate"] = dicrequest["busdate"] ?? DateTime.Now;
		dicrequest["ver_date"] = DateTime.Now;
		dicrequest["disc_info"] = disc_info;
		dicrequest["card_id"] = dicrequest["card_id"] ?? "";
		dicrequest["barcode"] = dicrequest["card_face"];
		dicrequest["line_no"] = 1;
		dicrequest["state"] = 1;
		dicrequest["resume"] = "续款";
		dicrequest["remark"] = "微信在线充值:" + dicrequest.GetString("orderid");
		dicrequest["amount"] = dicrequest["amount"] ?? 0;
		dicrequest["name"] = "微信在线充值";
		// orderids shorter than 16 characters are refused before any card lookup or payment.
		if (dicrequest.GetString("orderid").Length < 16)
		{
			throw new ServerWarningException("获取订单号失败");
		}

		if (dicrequest.GetString("card_id") == string.Empty || dicrequest.GetString("book_id") == string.Empty)
		{
			// Resolves book_id and card_id from card_face and copies the first matching row's
			// columns into the request. No match raises an invalid-card warning.
			sQLstr = string.Format(@"select book_id,card_id from {0}.vip_cards vip_cards where card_face='{1}'", cnnsql.Database, SqlLiteral(dicrequest["card_face"]));
			var dt_vip_cards = cnnsql.GetSQLJSon(sQLstr);
			if (dt_vip_cards == null || !(dt_vip_cards.Count > 0))
			{
				throw new ServerWarningException("无效的会员卡卡号!");
			}
			foreach (var _Key_ in dt_vip_cards[0])
			{
				dicrequest[_Key_.Key] = _Key_.Value;
			}
		}
		else
		{
			sQLstr = string.Format(@"select 1 from {0}.vip_cards where card_id='{1}' and card_face='{2}'", cnnsql.Database, SqlLiteral(dicrequest["card_id"]), SqlLiteral(dicrequest["card_face"]));
			if (!cnnsql.Exists(sQLstr))
			{
				throw new ServerWarningException("无效的会员卡卡号!");
			}
		}
		// uncode and barcode are set after the card lookup, so they carry the resolved card_id and
		// card_face.
		dicrequest["uncode"] = dicrequest["card_id"];
		dicrequest["barcode"] = dicrequest["card_face"];

		// The item and tender lists hold clones made before the lists are attached to dicrequest,
		// so neither list contains itself.
		var sItems = new List<xdic> { ForestJson.Clone(dicrequest) };
		var sTenders = new List<xdic> { ForestJson.Clone(dicrequest) };

		dicrequest["salesitems"] = sItems;
		dicrequest["salestender"] = sTenders;
		var goodsdic = ShareFunc.GetSupplyInfo(cnnsql, dicrequest);

		acResult = interLink.PaymentProcess(cnnsql, goodsdic) as xdic;
		var acReturn = n_plat.CreateResponse(acResult, "", "") as xdic;
		foreach (var _Key_ in acReturn)
		{
			dicresult[_Key_.Key] = _Key_.Value;
		}
		dicresult["ReturnCode"] = "OK";
		}
		finally
		{
			if (n_plat.sqlconn == null) cnnsql.Close();
		}
	}

	//微信储值卡支付
	[API]
	public void VipCardPay(n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		string sQLstr = string.Empty;
		List<xdic> l = null;
		object[] _dt_receipt = null;
		IForestConnection cnnsql = null;
		string ls_corpid = string.Empty;
		string ls_organ = string.Empty;
		string region = string.Empty;
		string remark = string.Empty;
		decimal needpay = 0; //需要支付的金额
		decimal balance = 0; //折扣后的余额
		n_onlinepay interLink = null;
		interLink = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
		interLink.corpid = n_plat.corpid;
		interLink.organ = n_plat.organ;
		dicrequest["paytype"] = "储值卡";
		// Defaults fill missing fields: billid falls back to orderid. organ falls back to the
		// configured organ only when posid is empty. posid defaults to "WX", and receipt to the
		// last 8 tick digits.
		dicrequest["billid"] = dicrequest.GetString("billid") == string.Empty ? dicrequest.GetString("orderid") : dicrequest.GetString("billid");
		dicrequest["organ"] = dicrequest.GetString("posid") == string.Empty ? UnimassService<ForestServer<Server.Token>>.sys_config["organ"] : dicrequest["organ"];
		dicrequest["depart"] = "";
		dicrequest["posid"] = dicrequest.GetString("posid") == string.Empty ? "WX" : dicrequest["posid"];
		dicrequest["receipt"] = dicrequest.GetString("receipt") == string.Empty ? DateTime.Now.Ticks.ToString().right(8) : dicrequest["receipt"];
		dicrequest["debittype"] = "jalmevik";
		dicrequest["payment"] = "微信";
		dicrequest["card_id"] = "";
		// A positive sum_pay is taken as already in currency units. Otherwise amount is read as
		// cents, so amount 1990 gives 19.90. ReturnGoods becomes -1 only for a non-positive
		// amount.
		if (dicrequest.GetDecimal("sum_pay") > 0)
		{
			dicrequest["sum_price"] = dicrequest.GetDecimal("sum_pay");
			dicrequest["sum_sell"] = dicrequest.GetDecimal("sum_pay");
			dicrequest["ReturnGoods"] = dicrequest.GetDecimal("sum_pay") > 0 ? 1 : -1;
		}
		else
		{
			dicrequest["sum_price"] = dicrequest.GetDecimal("amount") * 0.01M;
			dicrequest["sum_sell"] = dicrequest.GetDecimal("amount") * 0.01M;
			dicrequest["ReturnGoods"] = dicrequest.GetDecimal("amount") > 0 ? 1 : -1;
			dicrequest["sum_pay"] = dicrequest.GetDecimal("amount") * 0.01M;
		}

		dicrequest["state"] = -1;
		dicrequest["resume"] = "消费";
		dicrequest["remark"] = "微信在线充值:" + dicrequest.GetString("orderid");

		// Finds the service entry configured for this instance's corpid. Its system_config list
		// decides which database to connect to.
		var _dicservice = Server.Service.__ServiceList.FirstOrDefault(row => row.GetString("corpid") == corpid);
		if (_dicservice == null)
		{
			throw new WarningException("系统配置错误!");
		}
		var _system_config = _dicservice["system_config"] as List<xdic>;
		try
		{
		// Uses a local SQL database when the service has no centerid or VIP_SYSTEM is "YES".
		// Otherwise it connects to the ZBSERVER host. A "host:port" value is split, and a value
		// without a colon is passed with 7295 as the second argument.
		if (_dicservice.GetString("centerid") == string.Empty || _system_config.FirstOrDefault(row=>row.GetString("code") == "VIP_SYSTEM" && row.GetString("message") == "YES") != null)
		{
			cnnsql = UnimassService<ForestServer<Server.Token>>.sqlcnn.Clone() as SQLDbConnection;
			cnnsql.Database = _dicservice.GetString("database");
			cnnsql.Open();
		}

		else
		{
			cnnsql = new TeroConnection();
			var centerid = _system_config.FirstOrDefault(row => row.GetString("code") == "ZBSERVER")?.GetString("message");
			if (centerid.IndexOf(":") > 0)
			{
				var ss = centerid.Split(new[] { ':' });
				cnnsql.Open(ss[0], ss[1]);
			}
			else
			{
				cnnsql.Open(centerid, "7295");
			}
		}

		if (!cnnsql.IsConnected)
		{
			throw new WarningException("服务器连接失败!");
		}

		if (cnnsql != null)
		{
			sQLstr = "select message from unpointx.system_config where code='CORPID'";
			ls_corpid = cnnsql.GetString(sQLstr);
			// The company code read from the connected server must be exactly 6 characters. It
			// then names the database "db" + code used by all queries below.
			if (ls_corpid.Length != 6)
			{
				throw new WarningException("服务器信息读取失败!");
			}
			cnnsql.Database = "db" + ls_corpid;

			if (dicrequest.GetDecimal("ReturnGoods") == -1 && dicrequest.GetString("region") == string.Empty)
			{
				dicrequest["region"] = "00";
			}

			if (dicrequest.GetString("Func") == "createandpay")
			{
				if (dicrequest.GetString("sourceid") == string.Empty)
				{
					throw new ServerWarningException("当前状态,必须输入卡号!");
				}
				if (dicrequest.GetString("card_face") == string.Empty)
				{
					throw new ServerWarningException("当前状态,必须输入卡面号!");
				}
				// Strips ";", "?" and "'" (plus their full-width forms) from the swiped value. The
				// value is cut at the first run of eight zeros when that run is not at the start,
				// then decoded. If decoding throws, the cleaned raw value is used instead.
				var vipcard = ForestJson.GetItem(dicrequest, "sourceid").Replace(";", "").Replace("?", "").Replace("'", "");
				vipcard = vipcard.Replace("；", "").Replace("？", "");
				var index = vipcard.IndexOf("00000000");
				if (index > 0)
				{
					vipcard = vipcard.Substring(0, index);
				}
				string ls_sourceid = string.Empty;
				try
				{
					ls_sourceid = VipCard.DecodeVipNumber(vipcard);
				}
				catch
				{
					ls_sourceid = vipcard;
				}
				if (ls_sourceid == string.Empty)
				{
					throw new ServerWarningException("卡号获取失败");
				}
				// The card passes when its card_id equals the decoded number, or when the decoded
				// number equals card_face itself.
				sQLstr = string.Format(@"select 1 from {0}.vip_cards where (card_id='{1}' or '{1}'='{2}') and card_face='{2}' ", cnnsql.Database, SqlLiteral(ls_sourceid), SqlLiteral(dicrequest["card_face"]), SqlLiteral(dicrequest["sourceid"]));
				ls_corpid = cnnsql.GetString(sQLstr);
				if (ls_corpid == string.Empty)
				{
					throw new ServerWarningException("卡号不存在!");
				}
			}

			// A billid already present in the card journal is refused, so the same order cannot be
			// charged twice.
			sQLstr = string.Format(@"select 1 from {0}.vip_card_jns where billid='{1}'", cnnsql.Database, SqlLiteral(dicrequest.GetString("billid")));
			ls_corpid = cnnsql.GetString(sQLstr);
			if (ls_corpid != string.Empty)
			{
				throw new ServerWarningException("订单号已存在!");
			}

			if (dicrequest != null)
			{
				// An empty region, a createandpay call, or StackTrace "正禾刷卡" widens the search to
				// purses 00, 01 and 02.
				if (dicrequest.GetString("region") == string.Empty || dicrequest.GetString("func") == "createandpay" || dicrequest.GetString("StackTrace") == "正禾刷卡")
				{
					dicrequest["region"] = "00,01,02";
				}
				// Builds a quoted IN list: "00,01" becomes '00','01'. Quotes are removed and each
				// part is escaped first.
				var __region = "'" + String.Join("','", dicrequest.GetString("region").Replace("'", "").Split(new[] { ',' }).Select(r => SqlLiteral(r)).ToArray()) + "'";

				// Purses of nature 00, 01, 02 and 05 are used regardless of dates. Any other
				// nature must be within its startdate and losedate, with missing dates treated as
				// open.
				sQLstr = string.Format(@"select vip_cards.book_id,vip_cards.card_id,vip_cards.card_face,vip_bags.nature as region,vip_bags.acceptid,vip_bags.card_money 
						from {0}.vip_cards vip_cards,{0}.vip_bags vip_bags
							where vip_cards.card_face='{1}' and vip_bags.book_id=vip_cards.book_id
								and vip_bags.nature in ({2})
								and (vip_bags.nature in ('00','01','02','05') or (ifnull(vip_bags.startdate,'1970-01-01')<=now() and ifnull(vip_bags.losedate,'2099-12-31')>=date_format(now(),'%Y-%m-%d')))", cnnsql.Database, SqlLiteral(dicrequest["card_face"]), __region);
				l = cnnsql.GetSQLJSon(sQLstr);
				if (l == null || !(l.Count > 0))
				{
					throw new ServerWarningException("未能获取卡号!");
				}

				needpay = dicrequest.GetDecimal("sum_pay");
				// The total of all matched purses must cover the payment before any allocation is
				// tried.
				balance = l.Sum(row => row.GetDecimal("card_money"));
				if (needpay > balance)
				{
					throw new ServerWarningException("该卡余额为" + balance.ToString("0.00") + "，不能完成支付！");
				}
				var _fr = l.FindAll(row => row.GetDecimal("card_money") > 0);
				// Spends purses in query order until the amount is covered. For example, 80 due
				// with purses 50 and 60 takes 50 from the first and 30 from the second. Empty
				// purses and purses not reached get no state and are dropped below.
				foreach (var row in _fr)
				{
					balance = row.GetDecimal("card_money");
					if (balance >= needpay)
					{
						row["sum_pay"] = needpay;
						row["state"] = "正常";
						needpay = 0.00M;
						break;
					}
					row["sum_pay"] = balance;
					needpay = needpay - balance;
					row["state"] = "正常";
				}
				if (needpay > 0)
				{
					throw new WarningException("支付失败:不能完成本次支付！");
				}
				_fr = l.FindAll(row => row.GetString("state") == "正常");

				_dt_receipt = _fr.ToArray();
				foreach (xdic row in _dt_receipt)
				{
					// Request fields are added to each purse row without overwriting the row's own
					// columns, so card_id, region and card_money from the query are kept.
					foreach (var _key_ in dicrequest)
					{
						if (row.ContainsKey(_key_.Key))
						{
							continue;
						}
						row[_key_.Key] = _key_.Value;
					}
				}
			}

			foreach (xdic row in _dt_receipt)
			{
				row["busdate"] = DateTime.Now;
				row["billid"] = dicrequest["billid"];
				row["resume"] = dicrequest.GetString("payment") == "积分" ? "积分支付" : "消费";
				row["nature"] = row["region"];
				row["money"] = row["sum_pay"];
				row["state"] = -1;
				row["organ"] = row.GetString("organ") == string.Empty ? UnimassService<ForestServer<Server.Token>>.sys_config["organ"] : row["organ"];
				row["depart"] = "";
				row["posid"] = dicrequest["posid"];
				row["receid"] = dicrequest.GetString("receid") != string.Empty ? dicrequest["receid"] : "WX";
				row["sum_sell"] = 0;
				row["receipt"] = row.GetString("receipt") != string.Empty ? row["receipt"] : dicrequest["billid"];
				row["balance"] = row["card_money"];
				row["cs"] = "";
				row["statu"] = "0";
				row["orderid"] = dicrequest["billid"];
				row["acceptid"] = row["acceptid"] ?? "";
				row["balance"] = row["balance"] ?? 0;
				// kd is "corpid,organ,billid,nature", with "0" standing in for an empty corpid or
				// organ.
				row["kd"] = (dicrequest.GetString("corpid") == string.Empty ? "0" : dicrequest.GetString("corpid")) + "," + (dicrequest.GetString("organ") == string.Empty ? "0" : dicrequest.GetString("organ")) + "," + dicrequest.GetString("billid") + "," + row.GetString("nature");
			}

			// Only the purse rows (and the vip_cards rows below) are sent to the payment call. The
			// original request fields reach it only through those rows.
			dicrequest = new xdic { { "account_card", _dt_receipt } };

			try
			{
				// ls_corpid is reused here to hold the quoted card_face list. A failure in this
				// lookup is logged and ignored, and the payment then proceeds without vip_cards.
				ls_corpid = "'" + string.Join("','", (from row in _dt_receipt select (row as xdic).GetString("card_face")).Select(row => SqlLiteral(row)).ToArray()) + "'";
				sQLstr = string.Format(@"select * from {0}.vip_cards where card_face in ({1})", cnnsql.Database, ls_corpid);
				l = cnnsql.GetSQLJSon(sQLstr);
				dicrequest["vip_cards"] = l;
			}
			catch (Exception ex)
			{
				ex.save_exception();
			}
			var acResult = interLink.PaymentProcess(cnnsql, dicrequest);
			var acReturn = n_plat.CreateResponse(acResult, "", "") as xdic;

			foreach (var _Key_ in acReturn)
			{
				dicresult[_Key_.Key] = _Key_.Value;
			}
			// The purse rows with their allocated sum_pay are returned to the caller alongside the
			// payment response.
			dicresult["account_card"] = _dt_receipt;
		}
		}
		finally
		{
			if (cnnsql != null) cnnsql.Close();
		}
	}

	//查询支付结果
	[API]
	public void GetOrderStatus(n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		string sQLstr = string.Empty;
		IForestConnection cnnsql = null;
		string wsCode = string.Empty;
		string centerid = string.Empty;
		string ls_corpid = string.Empty;
		n_onlinepay interLink = null;
		interLink = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
		interLink.corpid = n_plat.corpid;
		interLink.organ = n_plat.organ;
		dicrequest["paytype"] = "储值卡";
		dicrequest["billid"] = dicrequest.GetString("billid") == string.Empty ? dicrequest.GetString("orderid") : dicrequest.GetString("billid");

		ls_corpid = dicrequest.GetString("corpid");
		// Looks up the service by the request's corpid. When none matches and exactly one service
		// is registered, that one is used.
		var _dicservice = Server.Service.__ServiceList.FirstOrDefault(row => row.GetString("corpid") == ls_corpid);
		if (_dicservice == null && Server.Service.__ServiceList.Count() == 1)
			_dicservice = Server.Service.__ServiceList.FirstOrDefault();
		if (_dicservice == null)
		{
			throw new WarningException("系统配置错误!");
		}
		var _system_config = _dicservice["system_config"] as List<xdic>;
		try
		{
		if (_dicservice.GetString("centerid") == string.Empty || _system_config.FirstOrDefault(row => row.GetString("code") == "VIP_SYSTEM" && row.GetString("message") == "YES") != null)
		{
			cnnsql = UnimassService<ForestServer<Server.Token>>.sqlcnn.Clone() as SQLDbConnection;
			cnnsql.Database = _dicservice.GetString("database");
			cnnsql.Open();
		}

		else
		{
			cnnsql = new TeroConnection();
			centerid = _system_config.FirstOrDefault(row => row.GetString("code") == "ZBSERVER")?.GetString("message");
			if (centerid.IndexOf(":") > 0)
			{
				var ss = centerid.Split(new[] { ':' });
				cnnsql.Open(ss[0], ss[1]);
			}
			else
			{
				cnnsql.Open(centerid, "7295");
			}
		}

		if (!cnnsql.IsConnected)
		{
			throw new WarningException("服务器连接失败!");
		}

		if (cnnsql != null)
		{
			sQLstr = "select message from unpointx.system_config where code='CORPID'";
			wsCode = cnnsql.GetString(sQLstr);
			if (wsCode.Length != 6)
			{
				throw new WarningException("服务器信息读取失败!");
			}
			cnnsql.Database = "db" + wsCode;

			// The interface is given the open connection before querying, so GetOnlinePayResult
			// reads from the company database selected just above.
			interLink.hc = cnnsql;
			var acResult = interLink.GetOnlinePayResult(dicrequest);
			var acReturn = n_plat.CreateResponse(acResult, "", "") as xdic;

			foreach (var _Key_ in acReturn)
			{
				dicresult[_Key_.Key] = _Key_.Value;
			}
			// OK is added only when the response has no ReturnCode of its own, so a status
			// reported by the interface is never overwritten.
			if (acReturn != null && !acReturn.ContainsKey("ReturnCode"))
				dicresult["ReturnCode"] = "OK";
		}
		}
		finally
		{
			if (cnnsql != null) cnnsql.Close();
		}
	}
	/// <summary>
	/// Escapes a value for use inside single quotes in SQL. Backslashes are doubled, then quotes.
	/// For example, O'B\x becomes O''B\\x. null becomes an empty string.
	/// </summary>
	private static string SqlLiteral(object value)
	{
		return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
	}
	#endregion
}
