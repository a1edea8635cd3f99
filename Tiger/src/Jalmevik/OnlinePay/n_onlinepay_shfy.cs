/*
 * Runs scan-to-pay, query, refund and close operations against an aggregate payment gateway,
 * sending and receiving JSON over HTTP. OnlinePay cleans up the caller's dictionary (subject,
 * amount, order number, operation). It then picks an endpoint path and a field whitelist, signs
 * the request through GenerateSign, posts it, writes the exchange to a log file, and turns the
 * gateway's result code into the common status fields that callers read. GetOnlinePayResult and
 * OnlinePayCancel only rewrite the operation and order number in the input, then run the same
 * OnlinePay path. The input dictionary is changed in place, so callers see the filled-in order_sn,
 * cur_pay, subject and organ afterwards.
 */
using g;
using System;
using System.Text;
using System.Web;
using System.Reflection;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Jalmevik.Forest;


namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_shfy:n_onlinepay
	{
		private static object sobj;
		private static MethodInfo __post;
		/// <summary>
		/// Base address of the gateway. Each operation appends its own path, such as /micropay,
		/// before posting.
		/// </summary>
		internal string url { get; set; } = "https://aipay.fuioupay.com/aggregatePay";
		internal string ins_cd { get; set; }
		internal string mchnt_cd { get; set; }
		internal string term_id { get; set; }
		/// <summary>
		/// Placed in front of the order number to form mchnt_order_no.
		/// </summary>
		internal string order_tip { get; set; }
		/// <summary>
		/// Signing key, used only when sys_config is null. Otherwise SecretKey from sys_config is
		/// used.
		/// </summary>
		internal string AppSecret { get; set; }
        public string Subject { get; set; }
        public n_onlinepay_shfy():base()
		{
			InterFaceType="上海富友";

		}

		/// <summary>
		/// The operation comes from Func, or from PayType when Func is empty. Accepted values are
		/// createandpay, query, refresh, return, close and cancel; any other value throws before
		/// anything is sent. The parsed response is returned with code, Status, order_status,
		/// trade_status, retcode, Message, PayMent and SaleMoney added.
		/// </summary>
		public override object OnlinePay(xdic js)
		{
			string ls_method="";
			string ls_postdata="";
			string ls_sign="";
			string ls_url="";
			string ls_POST="POST";
			string ls_param_string="";

			string ls_content="";
			string ls_subject="";
			string ls_order_id="";
			string ls_appid="";
			string ls_openid="";
			string ls_total="";
			string ls_cur_pay="";
			string ls_spbill_create_ip="";
			string ls_time_stamp="";
			string ls_nonce_str="";
			string ls_attch="";
			// Default payment name for the result. It is replaced below when the ScanPayNo prefix
			// is recognized.
			string ls_payment=Jalmevik.Forest.ForestJson.GetItem(js,"payment");
			string ls_Scene="";
			string ls_Service="";
			string ls_code="";
			string strSign="";
			string ls_PublicKeyName="";
			xdic mapReturn=new xdic();
			xdic mapParameters=new xdic();
			xdic map=null;
			string act2="";
			string log_str="";
			DateTime dtNow=DateTime.Now;
			string res="";
			bool lb_dnserror=false;

			// The subject falls back to the WeiXin/subject option, then to a fixed text. It is
			// sent as goods_des.
			ls_subject=Subject==null?"":Subject;
			if(ls_subject=="" && Options != null)
				ls_subject=Options.GetString("WeiXin","subject");
			if(ls_subject=="")
				ls_subject="微信支付付款";
			Jalmevik.Forest.ForestJson.SetItem(js,"subject",ls_subject);
			Jalmevik.Forest.ForestJson.SetItem(js,"nonce_str",(Jalmevik.Forest.base_function.GenerateGUID().Replace("-","") + DateTime.Now.Ticks.ToString()).Substring(0,32));
			ls_total=Jalmevik.Forest.ForestJson.GetItem(js,"SaleMoney");
			// ls_total keeps SaleMoney, or sum_pay, so that SaleMoney can be written back into js
			// after the request.
			if(ls_total=="" || !Jalmevik.Forest.base_function.IsNumber(ls_total))
			    ls_total = Jalmevik.Forest.ForestJson.GetItem(js,"sum_pay");

			ls_order_id=Jalmevik.Forest.ForestJson.GetItem(js,"order_sn");
			// The 20-character limit is checked on order_sn as supplied, before the billid
			// fallback below.
			if(ls_order_id.Length >20)
				throw new Exception("订单号长度超长!");

			if(ls_order_id == "")
			{
				ls_order_id=Jalmevik.Forest.ForestJson.GetItem(js,"billid");
				js["order_sn"]=ls_order_id;
			}

			act2=Jalmevik.Forest.ForestJson.GetItem(js,"Func");
			if(act2=="")
				act2=Jalmevik.Forest.ForestJson.GetItem(js,"PayType");

			// cur_pay, the amount actually charged, is taken from the first non-empty value among
			// total_fee, SaleMoney, pay_total and Total.
			if(Jalmevik.Forest.ForestJson.GetItem(js,"cur_pay")=="")
			{
				js["cur_pay"]=js["total_fee"];
				if(Jalmevik.Forest.ForestJson.GetItem(js,"cur_pay")=="")
				{
					js["cur_pay"]=js["SaleMoney"];
				}
				if(Jalmevik.Forest.ForestJson.GetItem(js,"cur_pay")=="")
				{
					js["cur_pay"]=js["pay_total"];
				}
				if(Jalmevik.Forest.ForestJson.GetItem(js,"cur_pay")=="")
				{
					js["cur_pay"]=js["Total"];
				}
			}

			// Short order numbers are replaced by a 20-character one. For example, an 18-digit
			// tick count takes its first 2 characters from the millisecond timestamp, giving 2 +
			// 18 = 20.
			if(ls_order_id.Length < 10)
			{
				ls_order_id=DateTime.Now.Ticks.ToString();
				ls_content=DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0,20 - ls_order_id.Length);
				ls_order_id=ls_content + ls_order_id;
				Jalmevik.Forest.ForestJson.SetItem(js,"order_sn",ls_order_id);
			}

			ls_Service=Jalmevik.Forest.ForestJson.GetItem(js,"organ");
			if(ls_Service == "" && Options != null)
			{
				Jalmevik.Forest.ForestJson.SetItem(js,"organ",Options.GetString("Main","Organ"));
			}

			if(ls_Service == "")
				Jalmevik.Forest.ForestJson.SetItem(js,"organ","0000");

			// The first two digits of the scanned customer code pick the wallet and order_type. A
			// code shorter than two characters makes Substring throw, and an unmatched prefix
			// leaves order_type unset.
			ls_code=Jalmevik.Forest.ForestJson.GetItem(js,"ScanPayNo");
			if(ls_code != "")
			{
				switch(ls_code.Substring(0,2))
				{
					case "28":
						ls_payment="支付宝";
						mapParameters["order_type"]="ALIPAY";
						break;
					case "10": case "11": case "12": case "13": case "14": case "15": 
						ls_payment="微信";
						mapParameters["order_type"]="WECHAT";
						break;
					case "51": 
						ls_payment="翼支付";
						mapParameters["order_type"]="BESTPAY";
						break;
					case "62": 
						ls_payment="银联云闪付";
						mapParameters["order_type"]="UNIONPAY";
						break;
					case "01": 
						ls_payment="数币";
						mapParameters["order_type"]="DIGICCY";
						break;
				}
			}

			switch(act2)
			{
				case "createandpay":
					ls_cur_pay=Jalmevik.Forest.ForestJson.GetItem(js,"cur_pay");
					if(ls_cur_pay == "" || !Jalmevik.Forest.base_function.IsNumber(ls_cur_pay))
					{
						throw new Exception("微支付不允许空刷！");
					}
					double Total=double.Parse(ls_cur_pay);
					if(Total <= 0)
						throw new Exception("收银金额错误！");

					// For payments, the validated cur_pay is also stored as Total.
					ls_cur_pay=Jalmevik.Forest.ForestJson.GetItem(js,"cur_pay");
					if(Jalmevik.Forest.base_function.IsNumber(ls_cur_pay))
						js["Total"]=ls_cur_pay;
					
					// Only keys named in this list survive the filter below, so the list decides
					// which prepared fields reach /micropay.
					ls_param_string="version,ins_cd,mchnt_cd,random_str,order_type,order_amt,mchnt_order_no,txn_begin_ts,goods_des,goods_detail,goods_tag,term_id,term_ip,addn_inf,curr_type,auth_code,sence,reserved_sub_appid,reserved_limit_pay,reserved_expire_minute,reserved_fy_term_id,reserved_user_creid,reserved_user_truename,reserved_user_mobile,reserved_bxno_inf,reserved_fy_term_type,reserved_fy_term_sn,reserved_device_info,reserved_ali_extend_params,sign,reserved_terminal_info";
					ls_url="/micropay";

					break;
				case "query":
				case "refresh":
					ls_param_string="version,ins_cd,mchnt_cd,term_id,order_type,mchnt_order_no,random_str,sign,reserved_hb_is_seller";
					ls_url="/commonQuery";
					break;
				case "return":
					ls_param_string="version,ins_cd,mchnt_cd,term_id,mchnt_order_no,random_str,sign,order_type,refund_order_no,total_amt,refund_amt,operator_id,reserved_fy_term_id,reserved_origi_dt,reserved_addn_inf";
					ls_url="/commonRefund";
					mapParameters["service_id"]="030";
					break;
				case "close":
				case "cancel":
					ls_param_string="version,ins_cd,mchnt_cd,term_id,mchnt_order_no,random_str,sign,order_type,sub_appid";
					ls_url="/closeorder";
					break;
				default:
					throw new Exception("不支持的交易类型:" + act2);
			}

			g.xdic adat=new g.xdic();
			// Gateway credentials come from the instance properties when sys_config is absent.
			// Otherwise they come from its appid, PartnerID, OpenID and SecretKey entries.
			if(sys_config == null)
			{
				mapParameters["ins_cd"]=ins_cd;
				mapParameters["mchnt_cd"]=mchnt_cd;
				mapParameters["term_id"]=term_id;
				// ls_nonce_str holds the signing key passed to GenerateSign, not a random value.
				ls_nonce_str=AppSecret;
			}
			else
			{
				mapParameters["ins_cd"]=sys_config["appid"];
				mapParameters["mchnt_cd"]=sys_config["PartnerID"];
				mapParameters["term_id"]=sys_config["OpenID"];
				ls_nonce_str=sys_config.GetString("SecretKey");
			}
			mapParameters["version"]="1.0";
			mapParameters["random_str"]=g.xapi.nonce();
			mapParameters["sign"]="";
			mapParameters["goods_des"]=ls_subject;
			mapParameters["addn_inf"]="";
			mapParameters["mchnt_order_no"]=order_tip + ls_order_id;
			mapParameters["curr_type"]="CNY";
			// The amount is converted to fen and truncated. For example, 12.345 becomes 1234.5,
			// which is cast to 1234.
			mapParameters["order_amt"]=(int)(js.GetDecimal("cur_pay") * 100m);
			mapParameters["term_ip"]="255.255.255.0";
			mapParameters["txn_begin_ts"]=DateTime.Now.ToString("yyyyMMddHHmmss");
			mapParameters["goods_tag"]="";
			// The scanned customer code. It is dropped by the filter for operations whose list
			// lacks auth_code.
			mapParameters["auth_code"]=js["ScanPayNo"];
			mapParameters["sence"]="1";
			mapParameters["reserved_sub_appid"]="";
			mapParameters["reserved_limit_pay"]="";
			mapParameters["reserved_expire_minute"]="120";
			mapParameters["reserved_fy_term_id"]="";
			mapParameters["reserved_fy_term_type"]="4";
			mapParameters["reserved_fy_term_sn"]="";

			// Sale lines are rewritten in place only when there are fewer than 50 of them. Source
			// keys are renamed to the gateway's names, and null entries are skipped.
			if(js.ContainsKey("salesitems") && (js["salesitems"] as object[]).Length < 50)
			{
				object[] items=js["salesitems"] as object[];
				foreach(g.xdic item in items)
				{
					if(item == null)
						continue;
					item["goods_id"]=item.GetString("barcode");
					item["wxpay_goods_id"]="1001";
					item["goods_name"]=item.GetString("name");
					item["quantity"]=item.GetDecimal("amount");
					// This is the unit price in fen, rounded down. For example, sum_sell 10 with
					// amount 3 gives floor(333.33), which is 333; a zero amount gives 0.
					item["price"]=item.GetDecimal("amount") == 0 ? 0 : Math.Floor(item.GetDecimal("sum_sell") / item.GetDecimal("amount") * 100m);
	 
					item.Remove("barcode");
					item.Remove("code");
					item.Remove("name");
					item.Remove("amount");
					item.Remove("sum_sell");
				}
			}

			// Returned as SaleMoney in the result. For example, a sum_pay of 12.5 becomes "12.50".
			string ls_total_fee=js.GetDecimal("sum_pay").ToString("0.00");
			#region 处理请求

			// The key snapshot lets entries be removed while looping. Keys outside the operation's
			// list and keys with empty values are dropped, so the placeholder sign goes too.
			string[] param_string=ls_param_string.ToLower().Split(',');
			string[] keys=mapParameters.Keys.ToArray();
			foreach(string k in keys)
			{
				if(!param_string.Contains(k.ToLower()))
					mapParameters.Remove(k);
				if(mapParameters[k] == null || mapParameters[k].ToString() == "")
					mapParameters.Remove(k);
			}
			#endregion

			// The signature is computed over the filtered fields and then added back, so sign
			// itself is never part of the signed string.
			ls_sign=GenerateSign(mapParameters ,ls_nonce_str);
			mapParameters["sign"]=ls_sign;
			ls_url=url+ls_url;
			map=null;

			string ls_logdir="";
			try
			{
				#region 开始请求第三方

				// Each call writes its own file under ResultFiles, in a folder per day, named from
				// the order number and tick count.
				ls_logdir=NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
				if(!Directory.Exists(ls_logdir))
					Directory.CreateDirectory(ls_logdir);

				ls_logdir=ls_logdir + ls_order_id + "_" + DateTime.Now.Ticks.ToString() + ".txt";

				dtNow=DateTime.Now;
				// GenerateSign leaves sign_data as a copy of the signed string. Removing it here
				// keeps it out of both the log and the posted body.
				mapParameters.Remove("sign_data");
				log_str=xjson.to_string(mapParameters);
				ls_postdata=xjson.to_string(mapParameters);
				// The body is posted as application/json, and the reply is expected to be a JSON
				// object.
				res=Jalmevik.Forest.n_httpobject.GetWebMethodResult(ls_url,ls_POST,null,ls_postdata,"","application/json");
				map=xjson.to_object(res) as g.xdic;
				#endregion 开始请求第三方
			}
			catch(Exception ex)
			{
				// The error text and stack trace replace the response so they end up in the log
				// file.
				res=ex.Message + "\r\n\r\n" + ex.StackTrace;
				if(act2 == "createandpay")
				{
					// Only a payment that fails on name resolution becomes a synthetic DNSERROR
					// result, which is mapped to ORDER_FAIL below. Every other failure is
					// rethrown.
					if(ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve"))
					{
						map=new g.xdic();
						map["result_code"]="DNSERROR";
						map["err_msg"]="订单创建失败:" + ex.Message.Replace("'","");
						map["sub_msg"]="订单创建失败:" + ex.Message.Replace("'","");
						lb_dnserror=true;
					}
					else
						throw ex;
				}
				else
					throw ex;
			}
			finally
			{
				// The log is written whether or not the request failed. Write errors are swallowed
				// so that logging cannot replace the payment outcome.
				try
				{
					System.IO.File.WriteAllText(ls_logdir,ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nStart:" + dtNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + log_str + "\r\n\r\n" + res + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),Encoding.Default);
				}
				catch
				{

				}
			}
			if(!lb_dnserror)
			{
				Jalmevik.Forest.ForestJson.SetItem(js,"SaleMoney",ls_total);
				// A missing or very short reply throws a warning that asks the operator to fetch
				// the result again.
				if(res == null || res.Length<10)
					throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
			}


			// Status starts at 01 and is set to 00 only on success, or to 09 for a cancel that
			// succeeds.
			map["Status"]="01";
			ls_code=map.GetString("result_code").ToUpper();
			// For queries, 000000 only means the query itself worked. The order's real state in
			// trans_stat is classified instead.
			if((act2 == "query" || act2 == "refresh") && ls_code == "000000")
				ls_code=map.GetString("trans_stat");
			// Each result code falls into one of four outcomes: ORDER_FAIL, FAIL, OK, or WAIT for
			// a payment still awaiting the customer. Unknown codes become FAIL.
			switch(ls_code)
			{
				case "DNSERROR":case "CLOSED":case "REVOKED":
				case "REVERSE":case "REFUND":case "9999":case "1010":
				case "030001":case "030002":case "030003":case "030004":case "030005":case "030006":case "030007":case "030008":case "030009":
				case "030010":case "030011":case "030012":case "030013":case "030014":case "030015":case "030016":case "030017":case "030018":
				case "030020":
					ls_code="ORDER_FAIL";
					map["code"]="ORDER_FAIL";
					map["order_status"]="ORDER_FAIL";
					map["trade_status"]="ORDER_FAIL";
					break;
				// These codes mean FAIL for a new payment but ORDER_FAIL for the other operations.
				case "PAYERROR":case "010001":case "010002":case "010003":case "010005":case "010006":case "010007":case "010008":
					if(act2=="createandpay")
					{
						ls_code="FAIL";
						map["code"]="FAIL";
						map["order_status"]="ORDER_FAIL";
						map["trade_status"]="ORDER_FAIL";
						break;
					}
					ls_code="ORDER_FAIL";
					map["code"]="ORDER_FAIL";
					map["order_status"]="ORDER_FAIL";
					map["trade_status"]="ORDER_FAIL";
					break;
				case "000000":case "SUCCESS":
					ls_code="OK";
					map["code"]="SUCCESS";
					map["Status"]="00";
					map["order_status"]="SUCCESS";
					map["trade_status"]="TRADE_SUCCESS";
					break;
				case "USERPAYING":case "NOTPAY":
					ls_code="WAIT";
					map["result_message"]="正在等待用户输入密码！";
					map["rspMsg"]="正在等待用户输入密码！";
					map["code"]="WAIT_BUYER_PAY";
					map["order_status"]="TRADE_SUCCESS";
					map["trade_status"]="WAIT_BUYER_PAY";
					break;
				default:
					ls_code="FAIL";
					map["code"]="FAIL";
					// order_status is ORDER_FAIL for a payment and FAIL for the other operations.
					map["order_status"]=(act2=="createandpay"?"ORDER_FAIL":"FAIL");
					map["trade_status"]="ORDER_FAIL";
					break;
			}
			map["retcode"]=ls_code;
			// Message and sub_msg both come from result_msg, replacing the DNS error text set
			// earlier.
			ls_content=map.GetString("result_msg");
			map["Message"]=ls_content;
			map["sub_msg"]=ls_content;
			map["PayMent"]=ls_payment;
			map["SaleMoney"]=ls_total_fee;

			if(act2 == "cancel")
			{
				if(ls_code == "OK")
				{
					map["Status"]="09";
					map["Message"]="订单已取消!";
				}
			}

			return map;
		}

		/// <summary>
		/// 取得微支付结果
		/// </summary>
		public override object GetOnlinePayResult(xdic js)
		{
			// Forces a query and takes the order number from billid. Func stays return_query only
			// if it was already return_query.
			Jalmevik.Forest.ForestJson.SetItem(js,"PayType","query");
			js["Func"]=js.GetString("Func")=="return_query"?"return_query":"query";
			Jalmevik.Forest.ForestJson.SetItem(js,"order_sn",Jalmevik.Forest.ForestJson.GetItem(js,"billid"));

			object obj=OnlinePay(js);
			return obj;
		}

		public override object OnlinePayCancel(xdic js)
		{
			// Reuses OnlinePay with the cancel operation, which posts to /closeorder. The order
			// number comes from billid.
			Jalmevik.Forest.ForestJson.SetItem(js,"PayType","cancel");
			Jalmevik.Forest.ForestJson.SetItem(js,"Func","cancel");
			Jalmevik.Forest.ForestJson.SetItem(js,"order_sn",Jalmevik.Forest.ForestJson.GetItem(js,"billid"));
			object obj=OnlinePay(js);

			return obj;
		}

		/// <summary>
		/// Produces text in the form "FAIL\nStatus:01,Message:&lt;error message&gt;".
		/// </summary>
		public override string GetErrorReturnMessage(Exception ex)
		{
			string ls_ret="";
			ls_ret="FAIL\n";
			ls_ret += "Status:01,Message:"+ex.Message;
			return ls_ret;
		}

		/// <summary>
		/// Hands the raw input to the base class's DllExecuteOnlinePay.
		/// </summary>
		public override string ExecFunction(object ls_input)
		{
			return DllExecuteOnlinePay(ls_input);
		}

		/// <summary>
		/// Builds an MD5 signature. The values of the listed fields that are present and non-empty
		/// are joined in list order, each followed by "|", and then the key is appended. For
		/// example, values A and B with key K give MD5("A|B|K").
		/// </summary>
		public override string GenerateSign(g.xdic rq,string as_apb_nonce)
		{
			string sign=string.Empty;
			String v="";
			string signStr="";
			//加入签名字段
			string list="mchnt_cd,order_type,order_amt,mchnt_order_no,txn_begin_ts,goods_des,term_id,term_ip,auth_code,random_str,version,mchnt_key";
			StringBuilder sb=new StringBuilder();
			// Removing sign first keeps any earlier signature out of the signed string.
			rq.Remove("sign");
			foreach(string param_item in list.Split(','))
			{
				if(param_item.ToLower().StartsWith("reserved"))
					continue;
				if(!rq.ContainsKey(param_item))
					continue;
				if(rq[param_item]==null || rq.GetString(param_item) == "")
					continue;
				switch(param_item.ToLower())
				{
					case "goods_detail":
						v=xjson.to_string(rq[param_item]);
						break;
					default:
						v=rq[param_item].ToString();
						break;
					}
				sb.Append(v).Append("|");
			}
			sb.Append(as_apb_nonce);
			v=sb.ToString();
			sign=g.xapi.md5(v);
			// The signed string is stored on the request as sign_data for inspection. OnlinePay
			// removes it before posting.
			rq["sign_data"]=v;
			return sign;
		}
	}
}
