/*
 * Handles three coupon and card jobs on a partial payment class. AccountCardCalculate takes one or
 * many xdic records and queues journal inserts and vip_bags balance updates, skipping any record
 * whose kd is already in vip_card_jns, then runs the queued SQL as one transaction.
 * GetExchangeRules and GetExchangeRuleInfo read the coupon rules active now for this organ, merge
 * the card's points and money into the request, and give each rule a count of coupons this card
 * got in the rule's current period. ExchangeCoupon checks a rule, its coupon type, the card and
 * the quotas, queues issue, coupon-list, ledger and optional point-deduction rows, and commits
 * them in one transaction only if the card's point ledger stays non-negative. SqlQuote escapes
 * values placed inside quoted SQL literals, and NextRandomInt supplies the random part of coupon
 * numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Jalmevik;
using Jalmevik.Forest;
using global::g;


namespace Jalmevik.OnlinePay
{
	public partial class n_onlinepay_prinelix : n_onlinepay_mispay 
	{
		/// <summary>
		/// Null becomes an empty string; otherwise backslashes are doubled and single quotes
		/// doubled, so "a'b\c" becomes "a''b\\c" and stays inside one '...' literal.
		/// </summary>
		private static string SqlQuote(string value)
		{
			return value == null ? string.Empty : value.Replace("\\", "\\\\").Replace("'", "''");
		}
		
		/// <summary>
		/// Rejection sampling gives each result in 0..maxExclusive-1 equal odds; maxExclusive must
		/// be positive, since zero divides by zero when limit is computed.
		/// </summary>
		private static int NextRandomInt(int maxExclusive)
		{
			byte[] buf = new byte[4];
			uint range = (uint)maxExclusive;
			// limit is the largest multiple of range not above uint.MaxValue; for range 100000,
			// uint.MaxValue % 100000 is 67295, so limit is 4294900000 (42949 × 100000).
			uint limit = uint.MaxValue - (uint.MaxValue % range);
			uint v;
			using (RandomNumberGenerator rng = new RNGCryptoServiceProvider())
			{
				do
				{
					rng.GetBytes(buf);
					v = BitConverter.ToUInt32(buf, 0);
				} while (v >= limit);
			}
			return (int)(v % range);
		}
		
		/// <summary>
		/// Accepts one xdic, an object[], a List&lt;xdic&gt; or a List&lt;object&gt;; any other
		/// type leaves reArray null and returns null. Elements are cast to xdic by the foreach, so
		/// a non-xdic element throws. Returns ReturnCode OK even when every record was skipped.
		/// </summary>
		public override object AccountCardCalculate(object obj1)
		{
			object[] reArray = null;
			StringBuilder sb = new StringBuilder();
			string Sql = string.Empty;
			IForestConnection conn = null;
			string j = string.Empty;
			string 卡号 = string.Empty;
			string 单据号 = string.Empty;
			
			// The whole run holds the IsOnliePayRunning lock, so it serializes with any other code
			// that locks the same object.
			lock(IsOnliePayRunning)			
			{
				if (obj1 == null)
					return null;
					
				//进行处理
				if (NoName.ModuleFileName.ToLower() == "puma")
				{
					conn = hc ?? new TeroConnection();
					conn = new TeroConnection();
					// conn.Database is used as the schema prefix in every statement below.
					conn.Database = "db" + corpid;
					conn.Certificate = AppSecrect;
					conn.Open(iniFile, "CardServerInfo");
				}
				else
				{
					conn = hc ?? new SQLDbConnection();
					conn.Certificate = AppSecrect;
					conn.Open();
				}
				if (conn == null) return null;
				
				if (obj1 is xdic)
				{
					reArray = new Object[]{obj1};
				} 
				else if (obj1 is object[])
				{
					reArray = obj1 as Object[];
				}
				else if (obj1 is List<xdic>)
				{
					var arr = (obj1 as List<xdic>).ToArray();
					reArray = arr;
				}
				else if (obj1 is List<object>)
				{
					reArray = (obj1 as List<object>).ToArray();
				}
				if (reArray == null || reArray.Length == 0) return null;
				foreach (xdic arg in reArray)
				{
					// Records without kd or without book_id are skipped without error.
					卡号 = arg.GetString("kd");
					if (卡号 == string.Empty) continue;
					单据号 = arg.GetString("book_id");
					if (单据号 == string.Empty) continue;
					//已经存在则忽略
					Sql = string.Format("select 1 from {0}.vip_card_jns where kd='{1}';", conn.Database, SqlQuote(卡号));
					j = conn.GetString(Sql);
					if (j != string.Empty) continue;
					// The '02' bag for the book is only queued for insert when missing; it is not
					// written until the batch runs.
					Sql = string.Format("select 1 from {0}.vip_bags where book_id='{1}' and nature='02'", conn.Database, SqlQuote(单据号));
					j = conn.GetString(Sql);
					if (j == string.Empty)
					{
						Sql = string.Format("insert into {0}.vip_bags(book_id,nature,nature_name,unit,state,card_money,acceptid) values('{1}','02','收银存零','元','正常',0,'');", conn.Database, SqlQuote(单据号));
						sb.AppendLine(Sql);
					}
					//累加
					Sql = string.Format(@"update {0}.vip_bags set card_money=card_money + ({5} * {6}) 
					where book_id='{1}' and nature='{2}' and acceptid='{3}'
						and not exists(select 1 from {0}.vip_card_jns where kd='{4}');", conn.Database, SqlQuote(单据号)
			                    ,SqlQuote(arg.GetString("nature")),"00,01,02,05".IndexOf(arg.GetString("nature"))>=0?"":SqlQuote(arg.GetString("acceptid")),SqlQuote(卡号)
			                    ,arg.GetDecimal("money"),arg.GetInt32("state"));
					sb.AppendLine(Sql);
					// The journal row stores kd, which is what the skip check above looks up on
					// later calls.
					Sql = ForestJson.to_sql(arg, conn.Database+".vip_card_jns"
					     ,"insertfs=replace"
					     ,"busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd");
					sb.AppendLine(Sql);
				}
				// Length above 10 means at least one statement was queued; an empty batch skips
				// the transaction. On failure conn.ex is thrown if set, else a WarningException
				// with the connection's error text.
				if(sb.Length>10){
					if(!conn.ExecuteSQLTransaction(sb.ToString()))
						throw conn.ex==null?new WarningException("数据更新失败:"+conn.ErrorMessage):conn.ex;
				}
				return new xdic("ReturnCode", "OK");
			}
		}
		
		#region 卡券管理
		//把卡券相关参数加载到card_face中
		public override object GetExchangeRules(object __sqlca, object as_parm)
		{
			var tmplist = new List<xdic>();
			xdic dic = as_parm as xdic;
			string sql = string.Empty;
			string bill_type = string.Empty;
			string d1 = string.Empty;
			string d2 = string.Empty;
			string cnt = string.Empty;
			if(dic==null)
			{
				throw new ServerWarningException("请求参数不正确!");
			}
			SQLDbConnection sqlca = __sqlca as SQLDbConnection;
			switch (dic.GetString("type")) {
				case "exchange":
					bill_type = "积分兑换规则设定";
					break;
				case "take":
					bill_type = "领券规则设定";
					break;
				case "snatch":
					bill_type = "抢券规则设定";
					break;
				default:
					break;
			}
			
			sql = string.Format("select integral_all,card_money from vip_cards where card_face='{0}'", SqlQuote(dic.GetString("card_face")));
			var dt = sqlca.GetSQLJSon(sql);
			if(dt!=null && dt.Count>0){
				var dic2 = dt[0];
				foreach(KeyValuePair<string, object> kv in dic2){
					dic[kv.Key] = kv.Value;	
				}
			}
			// Rules are returned only when today lies between startdate and enddate, the current
			// HH:mm lies between starttime and endtime, and the coupon type has not expired.
			// avail_qty subtracts every coupon issued under the rule and code for all cards; a
			// missing endtime shows as 23:59.
			sql = string.Format(@"select 
	wkq_rule.billid as ruleid,
	wkq_rule.code,
	(case when ifnull(wkq_rule.name,'')='' then wkq_rule.code else wkq_rule.name end) as name,
	wkq_rule.amount,
	wkq_rule.integral_pre,
	wkq_rule.price,
	wkq_rule.MAXAMOU_BUY as MAXAMOU_BUY,
	wkq_rule.remark,
	wkq_type.sum_sell,
	concat(date_format(wkq_rule.startdate,'%Y-%m-%d '),ifnull(wkq_rule.starttime,'')) as startdate,
	concat(date_format(wkq_rule.enddate,'%Y-%m-%d '),(case when ifnull(wkq_rule.endtime,'')='' then '23:59' else wkq_rule.endtime end)) as enddate,
	0 as num,
	wkq_rule.amount - ifnull((select count(wkq_list.card_num) from wkq_list where wkq_list.reqid=wkq_rule.billid and wkq_list.card_type=wkq_rule.code),0) as avail_qty,
	wkq_rule.type,
	wkq_rule.fs
from wkq_rule,wkq_type
where 
	wkq_rule.startdate<=date_format(now(),'%Y-%m-%d') 
	and wkq_rule.enddate>=date_format(now(),'%Y-%m-%d')
	and wkq_rule.starttime<=date_format(now(),'%H:%i')
	and wkq_rule.endtime>=date_format(now(),'%H:%i')
	and wkq_type.enddate>=date_format(now(),'%Y-%m-%d')
	and wkq_rule.bill_type='{1}'
	and wkq_rule.code=wkq_type.id
	and wkq_rule.organ='{2}'", SqlQuote(dic.GetString("card_face")), bill_type, organ);
			tmplist = sqlca.GetSQLJSon(sql);
			foreach (var item in tmplist) {
				// Picks the period for num: today for "每日限量", Monday through Sunday of this week
				// for "每周限量", else the rule's own start and end dates. "每月限量" falls to the default
				// here, while ExchangeCoupon counts it by calendar month.
				switch (item.GetString("type")) {
					case "每日限量":
						d1 = DateTime.Today.ToString("yyyy-MM-dd");
						d2 = d1;
						break;
					case "每周限量":
						// DayOfWeek is 0 for Sunday, so Wednesday (3) gives offset 2, d1 two days
						// back and d2 four days ahead; Sunday gives -1, turned into 6, so d1 is
						// the Monday six days back and d2 is today.
						int offset = (int)DateTime.Today.DayOfWeek - 1;
						if (offset == -1) offset = 6;
						d1 = DateTime.Today.AddDays(-offset).ToString("yyyy-MM-dd");
						d2 = DateTime.Today.AddDays(6 - offset).ToString("yyyy-MM-dd");
						break;
					default:
						d1 = item.GetDateTime("startdate").ToString("yyyy-MM-dd");
						d2 = item.GetDateTime("enddate").ToString("yyyy-MM-dd");
						break;
				}
				// The upper bound is below d2 plus one day, so coupons recorded at any time on d2
				// still count.
				sql = @"select count(wkq_list.card_num) from wkq_list where wkq_list.card_face='{2}'
					and wkq_list.recdate>='{3}' 
					and wkq_list.recdate<date_add('{4}',interval 1 day) 
					and wkq_list.reqid='{0}'
					and wkq_list.card_type='{1}'";
				sql = string.Format(sql, item.GetString("ruleid"),item.GetString("code"),SqlQuote(dic.GetString("card_face")),d1,d2);
				cnt = sqlca.GetString(sql);
				// An empty or non-numeric count becomes 0 so int.Parse cannot throw.
				if(cnt==string.Empty || !xapi.IsNumber(cnt)) cnt="0";
				item["num"] = int.Parse(cnt);
			}
			dic["rules"] = tmplist;
			return dic;
		}
		//把卡券相关参数加载到card_face中
		public override object GetExchangeRuleInfo(object __sqlca, object as_parm)
		{
			var tmplist = new List<xdic>();
			xdic dic = as_parm as xdic;
			string sql = string.Empty;
			string d1 = string.Empty;
			string d2 = string.Empty;
			string cnt = string.Empty;
			if(dic==null)
			{
				throw new ServerWarningException("请求参数不正确!");
			}
			SQLDbConnection sqlca = __sqlca as SQLDbConnection;
			sql = string.Format("select integral_all,card_money from vip_cards where card_face='{0}'", SqlQuote(dic.GetString("card_face")));
			var dt = sqlca.GetSQLJSon(sql);
			if(dt!=null && dt.Count>0){
				var dic2 = dt[0];
				foreach(KeyValuePair<string, object> kv in dic2){
					dic[kv.Key] = kv.Value;	
				}
			}
			sql = string.Format(@"select 
	wkq_rule.billid as ruleid,
	wkq_rule.code,
	(case when ifnull(wkq_rule.name,'')='' then wkq_rule.code else wkq_rule.name end) as name,
	wkq_rule.amount,
	wkq_rule.integral_pre,
	wkq_rule.price,
	wkq_rule.MAXAMOU_BUY as MAXAMOU_BUY,
	wkq_type.rule,
	wkq_rule.remark,
	wkq_type.sum_sell,
	concat(date_format(wkq_rule.startdate,'%Y-%m-%d '),ifnull(wkq_rule.starttime,'')) as startdate,
	concat(date_format(wkq_rule.enddate,'%Y-%m-%d '),(case when ifnull(wkq_rule.endtime,'')='' then '23:59' else wkq_rule.endtime end)) as enddate,
	0 as num,
	wkq_rule.amount - ifnull((select count(wkq_list.card_num) from wkq_list where wkq_list.reqid=wkq_rule.billid and wkq_list.card_type=wkq_rule.code),0) as avail_qty,
	wkq_rule.type,
	wkq_rule.fs
from wkq_rule,wkq_type
where wkq_rule.billid='{0}'
	and wkq_rule.code=wkq_type.id
	and wkq_rule.startdate<=date_format(now(),'%Y-%m-%d') 
	and wkq_rule.enddate>=date_format(now(),'%Y-%m-%d')
	and wkq_rule.starttime<=date_format(now(),'%H:%i')
	and wkq_rule.endtime>=date_format(now(),'%H:%i')
	and wkq_rule.organ='{2}'", SqlQuote(dic.GetString("RuleID")), SqlQuote(dic.GetString("card_face")), organ);
			tmplist = sqlca.GetSQLJSon(sql);
			foreach (var item in tmplist) {
				switch (item.GetString("type")) {
					case "每日限量":
						d1 = DateTime.Today.ToString("yyyy-MM-dd");
						d2 = d1;
						break;
					case "每周限量":
						int offset = (int)DateTime.Today.DayOfWeek - 1;
						if (offset == -1) offset = 6;
						d1 = DateTime.Today.AddDays(-offset).ToString("yyyy-MM-dd");
						d2 = DateTime.Today.AddDays(6 - offset).ToString("yyyy-MM-dd");
						break;
					default:
						d1 = item.GetDateTime("startdate").ToString("yyyy-MM-dd");
						d2 = item.GetDateTime("enddate").ToString("yyyy-MM-dd");
						break;
				}
				sql = @"select count(wkq_list.card_num) from wkq_list where wkq_list.card_face='{2}'
					and wkq_list.recdate>='{3}' 
					and wkq_list.recdate<date_add('{4}',interval 1 day) 
					and wkq_list.reqid='{0}'
					and wkq_list.card_type='{1}'";
				sql = string.Format(sql, item.GetString("ruleid"),item.GetString("code"),SqlQuote(dic.GetString("card_face")),d1,d2);
				cnt = sqlca.GetString(sql);
				if(cnt==string.Empty || !xapi.IsNumber(cnt)) cnt="0";
				item["num"] = int.Parse(cnt);
			}
			dic["data"] = tmplist == null ? null : tmplist.FirstOrDefault();
			return dic;
		}
		//兑换、领取、抢券
		public override object ExchangeCoupon(object __sqlca, object as_parm)
		{
			xdic dic = null;
			string billid = string.Empty;
			SQLDbConnection sqlca = __sqlca as SQLDbConnection;
			string bill_type = string.Empty;
			string sql = string.Empty;
			StringBuilder sb = new StringBuilder();
			string ruleid = string.Empty;
			List<xdic> tmplist = null;
			string bookid = string.Empty;
			string cardid = string.Empty;
			string d1 = string.Empty;
			string d2 = string.Empty;
			string code = string.Empty;
			decimal sumamou = 0;
			decimal totalamou = 0;
			decimal curamou = 0;
			decimal hasmoney = 0;
			int i = 1;
			string type = string.Empty;
			if(sqlca==null)
			{
				throw new ServerWarningException("数据库连接");
			}
			if(as_parm is xdic)
			{
				dic = as_parm as xdic;
			}
			else if(as_parm is string)
			{
				dic = xjson.to_object(as_parm as string) as xdic;
			}
			if(dic==null)
			{
				throw new ServerWarningException("无效的请求参数");
			}
			ruleid = dic.GetString("ruleid");
			sql = string.Format("select * from wkq_rule where billid='{0}'", SqlQuote(ruleid));
			tmplist = sqlca.GetSQLJSon(sql);
			if(tmplist==null || tmplist.Count<=0){
				throw new ServerWarningException("活动规则无效!");
			}
			var ds = tmplist[0];
			// Dates are compared by day only; for "抢券规则设定" rules the time of day is also checked,
			// with one minute of grace after the end, so with endtime 20:00 a request at 20:00:40
			// passes and one at 20:01:10 is refused.
			if(ds.GetDateTime("startdate")>DateTime.Today){
				throw new ServerWarningException("该活动还未开始!");	
			}
			if(ds.GetDateTime("enddate")<DateTime.Today){
				throw new ServerWarningException("该活动已结束!");	
			}
			sumamou = ds.GetDecimal("amount");
			d1 = ds.GetDateTime("startdate").ToString("yyyy-MM-dd")+" "+ds.GetString("starttime");
			d2 = ds.GetDateTime("enddate").ToString("yyyy-MM-dd")+" "+ds.GetString("endtime");
			if(ds.GetString("bill_type")=="抢券规则设定" && DateTime.Parse(d1)>DateTime.Now){
				throw new ServerWarningException("还未到抢券时间!");	
			}
			if(ds.GetString("bill_type")=="抢券规则设定" && DateTime.Parse(d2)<DateTime.Now.AddMinutes(-1)){
				throw new ServerWarningException("抢券活动已结束!");	
			}
			code = ds.GetString("code");
			type = ds.GetString("bill_type")=="抢券规则设定"?"抢券":ds.GetString("bill_type")=="积分兑换规则设定"?"积分兑换":"领券";
			//卡券类型
			sql = string.Format("select * from wkq_type where id='{0}'", code);
			tmplist = sqlca.GetSQLJSon(sql);
			if(tmplist==null || tmplist.Count<=0){
				throw new ServerWarningException("卡券类型无效!");	
			}
			//获取会员卡资料
			sql = string.Format("select book_id,card_id,integral_all from vip_cards where card_face='{0}'", SqlQuote(dic.GetString("card_face")));
			tmplist = sqlca.GetSQLJSon(sql);
			if(tmplist==null || tmplist.Count<=0){
				throw new ServerWarningException("会员卡资料无效!");	
			}
			bookid = tmplist[0].GetString("book_id");
			cardid = tmplist[0].GetString("card_id");
			hasmoney = tmplist[0].GetDecimal("integral_all");

			// Sets the per-card period for cur_amou; "每月限量" runs from the first of the month to
			// one month later minus a day, e.g. the 28th for February in a non-leap year.
			switch (ds.GetString("type")) {
				case "每日限量":
					d1 = DateTime.Today.ToString("yyyy-MM-dd");
					d2 = DateTime.Today.ToString("yyyy-MM-dd");
					break;
				case "每周限量":
					int offset = (int)DateTime.Today.DayOfWeek - 1;
					if (offset == -1) offset = 6;
					d1 = DateTime.Today.AddDays(-offset).ToString("yyyy-MM-dd");
					d2 = DateTime.Today.AddDays(6 - offset).ToString("yyyy-MM-dd");
					break;
				case "每月限量":
					d1 = DateTime.Today.ToString("yyyy-MM-01");
					d2 = DateTime.Parse(d1).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
					break;
				default:
					d1 = ds.GetString("startdate");
					d2 = ds.GetString("enddate");
					break;
			}
			// total_amou counts coupons issued under this rule for all cards; cur_amou counts only
			// this card inside d1..d2.
			sql = @"select 
						sum(encouragemen_chi.times) as total_amou,
						sum(case when encouragemen_chi.card_id='{1}' and encouragemen_fath.busdate>='{2}' and encouragemen_fath.busdate<='{3}' then encouragemen_chi.times else 0 end) as cur_amou 
					from encouragemen_chi,encouragemen_fath 
					where encouragemen_fath.supply_id='{0}'
						and encouragemen_chi.id=encouragemen_fath.id";
			sql = string.Format(sql,SqlQuote(ruleid),cardid,d1,d2);
			tmplist = sqlca.GetSQLJSon(sql);
			if(tmplist!=null && tmplist.Count>0){
				totalamou = tmplist[0].GetDecimal("total_amou");
				curamou = tmplist[0].GetDecimal("cur_amou");
			}
			
			// The quota checks run before and after qty defaults to 1. With amount 100, 98 issued
			// and qty 3, 101 exceeds 100 and is refused; amount 0 means no overall cap. With
			// maxamou_buy 2, cur 1 and qty 1 the total is 2 and passes; a maxamou_buy of 0 refuses
			// any request while counts are non-negative.
			if(sumamou>decimal.Zero && totalamou>=sumamou){
				throw new ServerWarningException("手慢了,已被抢完!");
			}
			//限量提示
			if(curamou>=ds.GetDecimal("maxamou_buy")){
				throw new ServerWarningException("您已领过券了!");	
			}
			bill_type = "bill_330";
			billid = sqlca.GetServerBillid(corpid, bill_type);
			if(billid==string.Empty){
				throw new ServerWarningException("获取票据号失败!");	
			}
			//发放数量
			if(dic.GetDecimal("qty")<=decimal.Zero){
				dic["qty"]=1;	
			}
			if(sumamou>decimal.Zero && totalamou+dic.GetDecimal("qty")>sumamou){
				throw new ServerWarningException("手慢了,已被抢完!");
			}
			if(curamou+dic.GetDecimal("qty")>ds.GetDecimal("maxamou_buy")){
				throw new ServerWarningException("您已领过券了!");	
			}
			// dic is the row source for every to_sql call, which picks only the listed fields, so
			// each value must be set before the statement that reads it and may be overwritten for
			// the next one.
			dic["id"]=billid;
			dic["book_id"] = bookid;
			dic["card_id"] = cardid;
			dic["nature"] = "";
			dic["unit"] = "元";
			dic["price"]=ds["price"];
			dic["integral_pre"]=ds["integral_pre"];
			dic["card_money"]=ds["price"];
			dic["times"]=dic["qty"];
			dic["orderid"]="";
			dic["kd"] = Jalmevik.Forest.base_function.GenerateGUID().ToLower();
			dic["tick"] = 100;
			sql = ForestJson.to_sql(dic,"ENCOURAGEMEN_CHI"
			                        ,"","id,card_id,nature,unit,price,integral_pre,times,orderid,kd,tick");
			sb.AppendLine(sql);
			//写返利单
			dic["busdate"]=DateTime.Today;
			dic["organ"] = sys_config["organ"];
			dic["vip_type"] = "01";
			dic["type"] = "微卡券返利";
			dic["rule"]=dic["code"];//卡券类型
			dic["operator"] = "SYSTEM";
			dic["verifier"] = "SYSTEM";
			dic["recdate"]=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			dic["ver_date"]=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			dic["supply_id"] = ruleid;
			dic["remark"] = "微会员积分兑换";
			dic["organ_code"] = sys_config["organ"];
			dic["bill_type"] = "微卡券发放登记单";
			sql = ForestJson.to_sql(dic,"ENCOURAGEMEN_FATH"
			                        ,"","ID,BUSDATE,ORGAN,TYPE,OPERATOR,VERIFIER,RECDATE,VER_DATE,SUPPLY_ID,REMARK,ORGAN_CODE,BILL_TYPE");
			sb.AppendLine(sql);
			
			dic["card_type"] = code;
			dic["startdate"] = ds["startdate"];
			dic["enddate"] = ds["enddate"];
			dic["state"] = "正常";
			dic["resume"]=type;
			dic["nature"] = "";
			dic["acceptid"] = "";
			dic["sum_sell"] = 0;
			dic["money"] = dic["card_money"];
			dic["reqid"] = ruleid;
			//发放卡券
			for (i=1; i<=dic.int32("times"); i++) {
				dic["billid"] = billid;
				dic["busdate"] = DateTime.Now;
				dic["card_num"] = DateTime.Now.ToString("yyMMddHHmmss") + NextRandomInt(100000).ToString("D05")+i.ToString("D03");
				dic["state"] = "正常";
				//该企业的每周限量卡券按本周周期设定有效期
				if(corpid=="502160" && ds.GetString("type")=="每周限量"){
					dic["startdate"] = d1;	
					dic["enddate"] = d2;	
				}
				switch (ds.GetString("fs")) {
					case "当日有效":
						dic["startdate"] = DateTime.Today;	
						dic["enddate"] = DateTime.Today;	
						break;
					default:
						break;
				}
				
				
				sql = ForestJson.to_sql(dic, "wkq_list",
				                        "", 
				                        "organ,book_id,card_id,card_face,card_type,card_num,card_money,recdate,startdate,enddate,state,reqid");
				sb.AppendLine(sql);

				//卡券台账
				dic["state"] = 1;	
				dic["kd"] = Jalmevik.Forest.base_function.GenerateGUID().ToLower();
				sql = ForestJson.to_sql(dic, "account_wkq",
				                        "", 
				                        "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,kd");
				sb.AppendLine(sql);
			}
			//积分兑换才扣积分
			if(ds.GetDecimal("integral_pre")>0){
				dic["state"] = -1;	
				dic["code"] = "";	
				dic["sum_price"] = 0;	
				dic["integral"] = ds.GetDecimal("integral_pre")*dic.int32("times");
				if(dic.GetDecimal("integral")>hasmoney){
					throw new ServerWarningException("积分不足,不能完成兑换!");
				}
				dic["posid"] = "";	
				dic["receid"] = "";	
				dic["receipt"] = "";	
				sql=ForestJson.to_sql(dic,"account_integral"
				                      ,""
				                      ,"busdate,book_id,card_id,card_face,organ,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
				sb.AppendLine(sql);
				//更新卡资料积分
				sql = string.Format("update {0}.vip_cards set integral_all = ifnull(integral_all,0) - {2} where card_id='{1}'; ", sqlca.Database, cardid, ds.GetDecimal("integral_pre")*dic.int32("times"));
				sb.AppendLine(sql);
			}
			//非每周限量的卡券有效期取卡券类型的设定
			if(ds.GetString("type")!="每周限量"){
				sql = string.Format(@"update wkq_list inner join wkq_type on wkq_type.id='{0}'
						set wkq_list.startdate=wkq_type.startdate,wkq_list.enddate=wkq_type.enddate
					where wkq_list.card_type='{0}' and wkq_list.recdate='{1}'", code,dic["recdate"]);
				sb.AppendLine(sql);
			}
			
			// All queued statements run as one command inside one transaction. The card's point
			// balance, sum(integral × state) over account_integral, is then read, and a negative
			// result rolls everything back.
			System.Data.Common.DbTransaction trans = sqlca.BaseConnection.BeginTransaction();
			DbCommand dc;
			int retval;
			try {
				dc = sqlca.BaseConnection.CreateCommand();
				dc.Transaction = trans;
				dc.CommandType = CommandType.Text;
				dc.CommandText = sb.ToString();
				dc.CommandTimeout = 999999;
				retval = dc.ExecuteNonQuery();
				//检查积分是否可减
				sql = string.Format("select sum(integral*state) from {0}.account_integral where card_id='{1}'", sqlca.Database, cardid);
				hasmoney = sqlca.GetDecimal(sql);
				if(hasmoney<0)
				{
					throw new WarningException("会员积分不足!");
				}
				trans.Commit();
				dc.Dispose();
			} catch(System.Exception e)
			{
				trans.Rollback();
				throw e;
			}
			finally {
				trans.Dispose();
			}
			// Success returns ReturnCode as the string "true", where AccountCardCalculate returns
			// "OK".
			dic = new xdic("ReturnCode","true");
			return dic;
		}
		#endregion
	}
}
