/*
 * Exposes API endpoints on the Action broker for stored-value cards, points, coupons, Weixin card
 * registration and pushing online-mall orders into the sell_waste_day table. Most endpoints follow
 * one path: get an n_onlinepay interface, set its corpid and organ from n_plat, open a cloned SQL
 * connection to database "db" plus the corpid, call one n_onlinepay method, pass its result
 * through n_plat.CreateResponse, and copy every response key into dicresult. card_resume instead
 * queries the member tables itself. PushOnlineOrders turns each order into detail and payment
 * rows, writes them in one transaction and logs the exchange to a file. sql_text and
 * file_name_text escape values for SQL literals and file names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.IO;

using System.Linq;
using System.Text;

using System.Web;

using Jalmevik;
using Jalmevik.Forest;


using Jalmevik.OnlinePay;

using g;

using n_eShop = Jalmevik.Forest.n_eShop;
using ForestService = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>;

internal partial class Action : Gob.Net.Broker{
	/// <summary>
	/// Resolves a member's mobile, card face and name, trying sources in a fixed order: a row whose
	/// openid equals the request's unionid, then a row with a mobile of at least 10 characters,
	/// then the request's cardnum, then its mobile. dicresult["from"] records which source matched.
	/// </summary>
	[API]
	public void card_resume(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		String sqlstr = string.Empty;
		onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");

		using(SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
			cnn.Database = "db"+ForestService.sys_config["corpid"];
			cnn.Open();
			// Failure codes are preset and only replaced at the end when a row was found, so every
			// unmatched path returns NOTFOUND and FAIL.
			dicresult["result_code"] = "NOTFOUND";
			dicresult["ReturnCode"] = "FAIL";
			// Both unionid and openid go into one IN list, so this single query serves the first
			// two lookup steps. The left joins keep an openid row even when no customer or card
			// matches; its card_face is then null.
			sqlstr = string.Format("select vip_openid.openid,vip_openid.mobile,vip_cards.card_face,ifnull(vip_customers.name,'') as name from vip_openid left join vip_customers on vip_customers.mobile=vip_openid.mobile left join vip_cards on vip_cards.customer_id=vip_customers.id and vip_cards.state='正常' where vip_openid.openid in ('{0}','{1}')",sql_text(dicrequest["unionid"]),sql_text(dicrequest["openid"]));
			var allrows = cnn.GetSQLJSon(sqlstr);
			// The non-empty test means an empty unionid never selects a row here.
			var row = allrows?.FirstOrDefault(r=>r.GetString("openid") == dicrequest.GetString("unionid") && dicrequest.GetString("unionid")!=string.Empty);
			if(row != null)
			{
				dicresult["from"] = "unionid";
			}
			else
			{
				row = allrows?.FirstOrDefault(r=>r.GetString("mobile").Length>=10);
				if(row != null && dicrequest.GetString("openid")!=string.Empty)
				{
					dicresult["from"] = "openid";
				}
				else
				{
					row = null;
					bool by_card = false;
					// Card lookup takes only cards whose customer exists and whose state matches
					// the same literal used in the first query.
					if(dicrequest.GetString("cardnum")!=string.Empty)
					{
						sqlstr = string.Format(@"select vip_cards.card_face,vip_customers.mobile,ifnull(vip_customers.name,'') as name from vip_cards inner join vip_customers on vip_cards.customer_id=vip_customers.id
					where vip_cards.card_face='{0}' and vip_cards.state='正常'",sql_text(dicrequest.GetString("cardnum")));
						allrows = cnn.GetSQLJSon(sqlstr);
						row = allrows?.FirstOrDefault();
						if(row != null)
						{
							dicresult["from"] = "cardnum";
							by_card = true;
						}
					}
					// by_card stops the mobile lookup once a card matched; if the card search
					// found nothing, the mobile is tried next.
					if(!by_card && dicrequest.GetString("mobile")!=string.Empty)
					{
						sqlstr = string.Format(@"select vip_cards.card_face,vip_customers.mobile,ifnull(vip_customers.name,'') as name from vip_cards inner join vip_customers on vip_customers.mobile='{0}' and vip_cards.customer_id=vip_customers.id
					where vip_cards.state='正常'", sql_text(dicrequest["mobile"]));
						allrows = cnn.GetSQLJSon(sqlstr);
						row = allrows?.FirstOrDefault();
						if(row != null)
						{
							dicresult["from"] = "mobile";
						}
					}	
				}
			}
			// The copied fields come from whichever query produced row, so all branches select the
			// same column names.
			if(row!=null)
			{
				dicresult["mobile"] = row["mobile"];
				dicresult["cardnum"] = row["card_face"];
				dicresult["name"] = row["name"];
				dicresult["result_code"] = "success";
				dicresult["ReturnCode"] = "OK";
			}
		}
	}
	/// <summary>
	/// Returns the point journal from n_onlinepay.PointDetail. The database name comes from
	/// n_plat.corpid here, not from ForestService.sys_config.
	/// </summary>
	[API]
	public void card_point_journal(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		String ls_sql = string.Empty;
		onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
			
		onlinepay.corpid = n_plat.corpid;
		onlinepay.organ = n_plat.organ;
		
		using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
		cnn.Database = "db"+n_plat.corpid;
		cnn.Open();
		var req = onlinepay.PointDetail(cnn, dicrequest);
			
		// CreateResponse's result is cast with as; each of its keys then overwrites any same-named
		// key already in dicresult.
		var resp = n_plat.CreateResponse(req,"card_point_journal","") as xdic;
		foreach(var x in resp as Dictionary<string,object>){
			dicresult[x.Key] = x.Value;
		}
		}
			
		Thread t = new Thread(() => {
				ls_sql = string.Format("select card_id,card_face,integral,integral_all,'积分更新' as resume from vip_cards where card_face='{0}'",dicrequest.GetString("card_face"));
			});
		t.IsBackground = true;
		t.Start();
	}
	/// <summary>
	/// Returns balance data from n_onlinepay.BrowserData; the database is chosen from
	/// onlinepay.corpid, which was just copied from n_plat.
	/// </summary>
	[API]
	public void balance(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		String ls_sql = string.Empty;
		onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
		onlinepay.corpid = n_plat.corpid;
		onlinepay.organ = n_plat.organ;
        using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
        {
        cnn.Database = "db" + onlinepay.corpid;
		cnn.Open();
		var req = onlinepay.BrowserData(cnn, dicrequest);
		
		var resp = n_plat.CreateResponse(req, "balance","") as xdic;

		foreach (var x in resp as Dictionary<string, object>)
		{
			dicresult[x.Key] = x.Value;
		}

		}
		Thread t = new Thread(() => {
			ls_sql = string.Format("select card_id,card_face,integral,integral_all,'积分更新' as resume from vip_cards where card_face='{0}'",dicrequest.GetString("card_face"));
		});
		t.IsBackground = true;
		t.Start();
	}
	/// <summary>
	/// Returns a member's receipt list from BrowserVipReceiptList. Unlike balance, this endpoint
	/// does not set corpid or organ on the interface before calling it.
	/// </summary>
	[API]
	public void vipdetail(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		String ls_sql = string.Empty;
		onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
			
		using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
		cnn.Database = "db"+ForestService.sys_config["corpid"];
		cnn.Open();
		var req = onlinepay.BrowserVipReceiptList(cnn, dicrequest);
			
		var resp = n_plat.CreateResponse(req,"balance","") as xdic;

		foreach(var x in resp as Dictionary<string,object>){
			dicresult[x.Key] = x.Value;
		}
		}
	}
	/// <summary>
	/// Returns point-exchange rules. Here the connection is opened before the interface is fetched
	/// and configured, unlike the earlier endpoints.
	/// </summary>
	[API]
	public void card_exchangerules(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
        cnn.Database = "db"+ForestService.sys_config["corpid"];
        cnn.Open();
        onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
        onlinepay.corpid = n_plat.corpid;
        onlinepay.organ = n_plat.organ;
        var  req = onlinepay.GetExchangeRules(cnn, dicrequest);
		var resp = n_plat.CreateResponse(req, "card_exchangerules", "") as xdic;
		foreach (var x in resp as Dictionary<string, object>)
		{
			dicresult[x.Key] = x.Value;
		}
		}
	}
	/// <summary>
	/// Returns one exchange rule's details from n_onlinepay.GetExchangeRuleInfo, using the same
	/// setup as card_exchangerules.
	/// </summary>
	[API]
	public void GetExchangeRuleInfo(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
        cnn.Database = "db"+ForestService.sys_config["corpid"];
        cnn.Open();
        onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
        onlinepay.corpid = n_plat.corpid;
        onlinepay.organ = n_plat.organ;
		var req = onlinepay.GetExchangeRuleInfo(cnn, dicrequest);
		var resp = n_plat.CreateResponse(req, "GetExchangeRuleInfo", "") as xdic;
		foreach (var x in resp as Dictionary<string, object>)
		{
			dicresult[x.Key] = x.Value;
		}
		}
	}
	/// <summary>
	/// Exchanges points for a coupon. sys_config is rebuilt from the corpid and organ so
	/// ExchangeCoupon sees this request's company and organ.
	/// </summary>
	[API]
	public void card_pointexchange(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
        cnn.Database = "db"+ForestService.sys_config["corpid"];
        cnn.Open();
        onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
        onlinepay.corpid = n_plat.corpid;
        onlinepay.organ = n_plat.organ;
        onlinepay.sys_config = new xdic("corpid",onlinepay.corpid,"organ",onlinepay.organ);
		// Concurrent calls that lock the same IsExchangeCouponRunning object run the exchange and
		// the response copy one at a time.
		lock (IsExchangeCouponRunning)
		{
			var req = onlinepay.ExchangeCoupon(cnn, dicrequest);
			var resp = n_plat.CreateResponse(req, "card_pointexchange", "") as xdic;
			foreach (var x in resp as Dictionary<string, object>)
			{
				dicresult[x.Key] = x.Value;
			}
		}
		}
	}
	/// <summary>
	/// Lists coupons after checking that at least one identifier was supplied.
	/// </summary>
	[API]
	public void card_listcoupon(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		string mobile = string.Empty, openid = string.Empty,card_face = string.Empty;
		n_onlinepay onlinepay = null;
		using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
		cnn.Database = "db" + n_plat.corpid;
		cnn.Open();
        onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
		onlinepay.corpid = n_plat.corpid;
        onlinepay.organ = n_plat.organ;
        onlinepay.sys_config = new xdic("corpid", onlinepay.corpid, "organ", onlinepay.organ);
		mobile = dicrequest.GetString("mobile").ToLower();
		openid = dicrequest.GetString("openid");
		card_face = dicrequest.GetString("card_face");
		if ((mobile == string.Empty || mobile == "undefined") && openid == string.Empty && card_face == string.Empty) throw new WarningException("传入手机号有误");
		var req = onlinepay.GetCouponList(cnn, dicrequest, "");
		var resp = n_plat.CreateResponse(req, "card_listcoupon", "") as xdic;
		foreach (var x in resp as Dictionary<string, object>)
		{
			dicresult[x.Key] = x.Value;
		}
		}
	}
	/// <summary>
	/// Returns coupon-type base information from GetWkqTypeInfo, with sys_config built the same way
	/// as in card_pointexchange.
	/// </summary>
	[API]
	public void card_couponbaseinfo(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
        cnn.Database = "db"+ForestService.sys_config["corpid"];
        cnn.Open();
        onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
        onlinepay.corpid = n_plat.corpid;
        onlinepay.organ = n_plat.organ;
        onlinepay.sys_config = new xdic("corpid", onlinepay.corpid, "organ", onlinepay.organ);
		var req = onlinepay.GetWkqTypeInfo(cnn, dicrequest);
		var resp = n_plat.CreateResponse(req, "card_couponbaseinfo", "") as xdic;
		foreach (var x in resp as Dictionary<string, object>)
		{
			dicresult[x.Key] = x.Value;
		}
		}
	}
	/// <summary>
	/// Returns details of a single coupon from GetCouponInfo, set up the same way as
	/// card_couponbaseinfo.
	/// </summary>
	[API]
	public void card_couponinfo(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
        cnn.Database = "db"+ForestService.sys_config["corpid"];
        cnn.Open();
        onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
        onlinepay.corpid = n_plat.corpid;
        onlinepay.organ = n_plat.organ;
        onlinepay.sys_config = new xdic("corpid", onlinepay.corpid, "organ", onlinepay.organ);
		var req = onlinepay.GetCouponInfo(cnn, dicrequest);
		var resp = n_plat.CreateResponse(req, "card_couponinfo", "") as xdic;
		foreach (var x in resp as Dictionary<string, object>)
		{
			dicresult[x.Key] = x.Value;
		}
		}
	}
	/// <summary>
	/// Registers a Weixin member with the flag set to true. wxcard_create1 differs only by passing
	/// false, and both hold the same __RegisterWeixinVip lock so registrations run one at a time.
	/// No database connection is opened in this method.
	/// </summary>
	[API]
	public void wxcard_create(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		lock (__RegisterWeixinVip)
		{
			n_onlinepay onlinepay = null;
			onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
		
			onlinepay.corpid = n_plat.corpid;
			onlinepay.organ = n_plat.organ;
			var req = onlinepay.RegisterWeixinVip(dicrequest, true);
					
			var resp = n_plat.CreateResponse(req as xdic, "", "") as xdic;
			foreach (var x in resp as Dictionary<string, object>)
			{
				dicresult[x.Key] = x.Value;
			}
		}
	}
	[API]
	public void wxcard_create1(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		lock (__RegisterWeixinVip)
		{
			n_onlinepay onlinepay = null;
			onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
		
			onlinepay.corpid = n_plat.corpid;
			onlinepay.organ = n_plat.organ;
			var req = onlinepay.RegisterWeixinVip(dicrequest, false);
					
			var resp = n_plat.CreateResponse(req as xdic, "", "") as xdic;
			foreach (var x in resp as Dictionary<string, object>)
			{
				dicresult[x.Key] = x.Value;
			}
		}
	}
	/// <summary>
	/// Binds a Weixin member through BindWeixinVip; unlike the create endpoints it takes no lock.
	/// </summary>
	[API]
	public void wxcard_bind(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
		
		onlinepay.corpid = n_plat.corpid;
		onlinepay.organ = n_plat.organ;
		var req = onlinepay.BindWeixinVip(dicrequest);
				
		var resp = n_plat.CreateResponse(req, "", "") as xdic;
		foreach (var x in resp as Dictionary<string, object>)
		{
			dicresult[x.Key] = x.Value;
		}
	}
	[API]
	public void wxcard_importcoupon(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		n_onlinepay onlinepay = null;
		onlinepay = n_onlinepay.GetInterFace("储值卡", "jalmevik");
		onlinepay.corpid = n_plat.corpid;
		onlinepay.organ = n_plat.organ;
		var req = onlinepay.RechargeFromCoupon(dicrequest);

		var resp = n_plat.CreateResponse(req, "", "") as xdic;
		foreach (var x in resp as Dictionary<string, object>)
		{
			dicresult[x.Key] = x.Value;
		}
		// Set after copying, so ReturnCode is OK whatever the response contained.
		dicresult["ReturnCode"] = "OK";
	}
	/// <summary>
	/// Converts online orders into sell_waste_day rows: per order, one row per distinct item plus
	/// one row per payment, checked so that the item total equals the payment total, then written
	/// with follow-up updates in one transaction.
	/// </summary>
	[API]
	public void PushOnlineOrders(n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
	{
		var list = new List<xdic>();
		int step_num = 0;
		string sql = string.Empty, barcodes = string.Empty, filepath = string.Empty;
		List<xdic> barcode=null;
		StringBuilder sb_sql = new StringBuilder();
		Exception ex = null;
		// Serialized before the loop changes any rows, so the log can show the request both as
		// received and after mapping.
		var str_json = xjson.to_string(dicrequest);
		dicresult["Code"] = -1;
		using (SQLDbConnection cnn = ForestService.sqlcnn.Clone() as SQLDbConnection)
		{
			cnn.Database = "db" + ForestService.sys_config["corpid"];
			cnn.Open();
			var data = dicrequest["data"] as object[];
			// Exceptions thrown inside this loop happen before the try block, so a rejected order
			// writes no log file and the later orders are not processed.
			foreach (xdic row in data)
			{
				var detail = (row["detail"] as object[])?.ToList();
				if (detail == null || detail.Count <= 0) throw new Exception("订单明细数据无效");
				var payment = row["payment"] as object[];
				// These header fields are shared defaults; each detail and payment row starts as a
				// clone of this row and overrides its own fields.
				row["corpid"] = ForestService.sys_config["corpid"];
				row["receipt"] = row["orderid"];
				row["selldate"] = row["busdate"];
				row["receipt"] = row["orderid"];
				row["class"] = ForestService.sys_config["organ"];
				row["posid"] = "网上商城";
				row["receid"] = "网上商城";
				row["amount"] = 0;
				row["sum_sell"] = 0;
				row["depart"] = "";
				row["discount"] = 0;
				row["price"] = 0;
				row["type"] = "付款";
				row["payment"] = "网上商城";
				row["selltype"] = 0;
				row["state"] = 0;
				row["client"] = row["name"];
				row["cardid"] = row["mobile"];
				row["card_face"] = row["mobile"];
				row["uncode"] = row["address"];
				row["billid"] = row["remark"];
				row["kd"] = row.GetString("orderid") + ",p1";
				barcodes = "'" + string.Join("','", detail.Select(r => sql_text((r as xdic).GetString("barcode").Trim()))) + "'";
				sql = string.Format(@"select comm_barcode.barcode,commodity.* from commodity inner join comm_barcode on comm_barcode.barcode in({0}) and comm_barcode.code=commodity.code", barcodes);
				barcode = cnn.GetSQLJSon(sql);
				row["sum_sell"] = detail.Sum(r => (r as xdic)?.GetDecimal("sum_sell"));
				if (row.GetDecimal("sum_sell") == 0) throw new Exception("获取商品金额失败!");
				var pay_money = payment?.Sum(r => (r as xdic).GetDecimal("sum_sell"));
					
				if (row.GetDecimal("sum_sell") > pay_money) throw new Exception("付款金额小于商品金额!");
				if (row.GetDecimal("sum_sell") < pay_money)
				{
					// Overpayment becomes an extra detail line carrying the difference; for
					// example, goods 95 and payments 100 add a line with amount 1 and sum_sell 5.
					detail.Add(new xdic("code", "99026646", "barcode", "99026646", "amount", 1, "sum_sell", pay_money - row.GetDecimal("sum_sell")));
				}
				// step_num numbers the detail rows, giving kd values orderid,s1, orderid,s2 and so
				// on.
				step_num = 1;
				var detail_dis = new List<xdic>();
				foreach (xdic detail_row in detail)
				{
					var row1 = ForestJson.Clone(row);
					row1["barcode"] = detail_row["barcode"];
					row1["amount"] = detail_row["amount"];
					row1["sum_sell"] = detail_row["sum_sell"];
					row1["kd"] = row.GetString("orderid") + ",s" + step_num;
					// Lines without a code are resolved through the barcode query and take the
					// commodity's retail price; lines with a code use it as both code and barcode
					// and take their own sum_sell as price.
					if (detail_row.GetString("code") == string.Empty)
					{
						if (row1.GetString("barcode") == string.Empty) throw new Exception("订单" + row1.GetString("receipt") + "条码为空,不允许进行本项操作!");
						if (row1.GetDecimal("amount") == 0) throw new Exception("订单" + row1.GetString("receipt") + "-" + row1.GetString("barcode") + "数量为0");
						var dic = barcode.FirstOrDefault(r=>r.GetString("barcode") == row1.GetString("barcode").Trim());
						if (dic == null) throw new Exception("订单" + row1.GetString("receipt") + "-" + row1.GetString("barcode") + "为无效条码!");
						row1["code"] = dic["code"];
						//商品零售价
						row1["price"] = dic["price"];
					}
					else
					{
						row1["code"] = detail_row["code"];
						row1["barcode"] = detail_row["code"];
						//商品零售价
						row1["price"] = row1["sum_sell"];
					}
					// Discount is the list value minus the charged value; for example, amount 2 at
					// price 10 sold for 18 gives 2. Coded lines give amount times sum_sell minus
					// sum_sell, which is 0 when the amount is 1.
					row1["discount"] = row1.GetDecimal("amount") * row1.GetDecimal("price") - row1.GetDecimal("sum_sell"); ;
					// A zero or negative amount is stored as a return rather than a sale.
					row1["type"] = row1.GetDecimal("amount") > 0 ? "单品销售" : "退货";
					row1["organ"] = ForestService.sys_config["organ"];
					// Lines sharing code and barcode are merged into the first one by adding
					// amount and sum_sell; step_num advances only for new rows, so the kd numbers
					// stay consecutive.
					var temp_row = detail_dis.FirstOrDefault(r => r.GetString("code") == row1.GetString("code") && r.GetString("barcode") == row1.GetString("barcode"));
					if (temp_row == null)
					{
						step_num++;
						detail_dis.Add(row1);
					}
					else
					{
						temp_row["amount"] = temp_row.GetDecimal("amount") + row1.GetDecimal("amount");
						temp_row["sum_sell"] = temp_row.GetDecimal("sum_sell") + row1.GetDecimal("sum_sell");
					}
				}
				row["sum_sell"] = detail_dis.Sum(r=>r.GetDecimal("sum_sell"));
				// Recomputed from the merged rows, and the total must equal the payments exactly.
				if (row.GetDecimal("sum_sell") != pay_money) throw new Exception("商品总金额与付款金额不等!");
				list.AddRange(detail_dis);
				if (payment != null && payment.Length > 0)
				{
					// Payment rows are numbered separately, as orderid,p1, orderid,p2 and so on.
					step_num = 1;
					foreach (xdic payment_row in payment)
					{
						var row1 = ForestJson.Clone(row);
						row1["payment"] = payment_row["payment"];
						row1["sum_sell"] = payment_row["sum_sell"];
						row1["region"] = payment_row["region"];
						row1["type"] = "付款";
						row1["kd"] = row.GetString("orderid") + ",p" + step_num;
						// Maps incoming payment labels and numeric codes to the stored payment
						// name and region; unlisted values keep the request's payment and region.
						switch (row1.GetString("payment"))
						{
							
							case "天府一卡通":
								row1["payment"] = "一卡通";
								row1["region"] = "00";
								break;
							case "华西一卡通":
								row1["payment"] = "一卡通";
								row1["region"] = "01";
								break;
							case "富必达余额":
								row1["payment"] = "其它";
								row1["region"] = "富必达";
								break;
							case "微信支付":
								row1["payment"] = "微支付";
								row1["region"] = "";
								break;
							case "12029":
								row1["payment"] = "余额支付";
								row1["region"] = "";
								break;
							case "12031":
								row1["payment"] = "一卡通";
								row1["region"] = "";
								break;
							case "12700":
								row1["payment"] = "小程序一卡通";
								row1["region"] = "";
								break;
							case "12701":
								row1["payment"] = "小程序微信";
								row1["region"] = "";
								break;
							case "12702":
								row1["payment"] = "小程序本部一卡通";
								row1["region"] = "";
								break;
						}
						step_num++;
						list.Add(row1);
					}
				}
				else
				{
					list.Add(row);
				}

			}

			// Builds one statement for every collected row of all orders, in "replace" mode, with
			// the listed columns.
			sql = ForestJson.to_sql(list, "sell_waste_day", "replace", "corpid,selldate,posid,receipt,receid,class,code,amount,sum_sell,depart,discount,price,agio,type,region,seller,cardid,card_face,payment,state,barcode,uncode,zg_agio,selltype,client,billid,kd", "", ";", 0);
			sb_sql.AppendLine(sql);
			// barcodes is reused here to hold the quoted order ids that the following updates
			// filter on.
			barcodes = "'" + string.Join("','", data.Select(r => sql_text((r as xdic).GetString("orderid")))) + "'";
			sql = string.Format(@"update sell_waste_day inner join sell_data on sell_data.code=sell_waste_day.code and sell_data.organ=sell_waste_day.class
				set sell_waste_day.depart=sell_data.depart
				where sell_waste_day.receipt in ({0});",barcodes);
			sb_sql.AppendLine(sql);
			// Payment and change rows with no depart copy it from a sale or return row with the
			// same receipt, posid and day.
			sql = string.Format(@"update sell_waste_day inner join sell_waste_day s1 on s1.receipt=sell_waste_day.receipt and s1.posid=sell_waste_day.posid 
						and s1.type in ('单品销售','退货') and date_format(s1.selldate,'%Y-%m-%d')=date_format(sell_waste_day.selldate,'%Y-%m-%d')
				set sell_waste_day.depart=s1.depart
				where sell_waste_day.receipt in ({0}) and sell_waste_day.type in ('付款','找钱') and ifnull(sell_waste_day.depart,'')=''; ",barcodes);
			sb_sql.AppendLine(sql);
			sql = string.Format(@"update sell_waste_day set sell_waste_day.class='' where sell_waste_day.receipt in ({0});", barcodes);
			sb_sql.AppendLine(sql);

			try
			{
				//提交到资金结算结构中
				cnn.ExecuteTransaction(sb_sql.ToString());
				dicresult["ReturnCode"] = "OK";
				dicresult["Code"] = 1;
			}
			catch (System.Exception e)
			{
				dicresult["ReturnCode"] = "FAIL";
				dicresult["Code"] = -1;
				ex = e;
				// The exception is kept for the log and rethrown, so the caller still sees the
				// failure after the finally block writes the log.
				throw;
			}
			finally
			{
				//推送记录保存
				try
				{
					// Runs on success or failure of the transaction. The file name uses the
					// top-level orderid with invalid characters replaced, plus a millisecond
					// timestamp.
					filepath = NoName.ApplicationPath + @"\logs\PushOnlineOrders_" + file_name_text(dicrequest.GetString("orderid")) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
					// Logging errors are swallowed so they cannot replace the result or the
					// rethrown exception.
					System.IO.File.WriteAllText(filepath, str_json + "\r\n\r\n" + xjson.to_string(dicrequest) + "\r\n\r\n" + sb_sql.ToString() + "\r\n\r\n" + xjson.to_string(dicresult) + "\r\n\r\n" + (ex == null? "": ex.Message));
				}
				catch
				{

				}
			}

		}
	}
	/// <summary>
	/// Makes a value safe to place inside a single-quoted SQL literal by doubling backslashes and
	/// single quotes; for example, O'Neil becomes O''Neil. A null value gives an empty string.
	/// </summary>
	private static string sql_text(object value)
	{
		return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
	}
	/// <summary>
	/// Replaces every character that is invalid in a file name with an underscore; a null value
	/// gives an empty string.
	/// </summary>
	private static string file_name_text(string value)
	{
		var invalid = Path.GetInvalidFileNameChars();
		return new string((value ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
	}
}
