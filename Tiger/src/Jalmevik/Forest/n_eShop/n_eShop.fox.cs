/*
 * Reports today's sales totals for the configured organ to a remote statistics endpoint. Init must
 * run first: it reuses an access token held in sys_config or, when none is stored, fetches one
 * with a signed GET and stores it back in sys_config. PostToServer appends that token to its URL,
 * sums the organ's sales from two queries, and posts amount and number as JSON. A static timestamp
 * shared by all instances limits successful posts to one per 30 seconds. ReceiveFromServer does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

using g;
using Jalmevik;

namespace Jalmevik.Forest.n_eShop
{
    class n_eShop_fox : n_eShop
    {
        /// <summary>
        /// Starts far in the past so the first PostToServer call is not held back; it changes only
        /// after the server accepts a post.
        /// </summary>
        static DateTime lastdate = new DateTime(2000,1,1);

        string access_token { get; set; }

        public n_eShop_fox()
        {
            SendItems = "sellinfo";
            eShopHost = "dc.jalmevik.cc:3000";
        }

        public override void Init()
        {
            string url = "";
            g.xdic pp = new g.xdic();
            string sign = "";
            string parm = "";
            string log = "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Without configuration Init returns early and access_token stays unset.
			if (sys_config == null) return;
            access_token = sys_config["access_token"];
            appSecret = sys_config["AppSecrect"];
            // A token already present in sys_config is used without any request.
            if (String.IsNullOrEmpty(access_token))
            {
                url = "https://iotw.jalmevik.com.cn/api/token";
                pp["corpid"] = corpid;
                pp["organ"] = organ;
                pp["timestamp"] = xapi.unixtime(DateTime.Now);
                pp["nonce"] = xapi.nonce();
                // Sorting by key gives the hashed string a fixed parameter order, whatever order
                // the keys were added in.
                var query = from s in pp orderby s.Key select s;
                foreach (var row in query)
                {
                    sb.Append(row.Key).Append("=").Append(row.Value.ToString()).Append("&");
                }
                parm = sb.ToString();
                // Drops the trailing "&" before the secret is appended. For example,
                // "corpid=a&nonce=b&organ=c&timestamp=d" plus the secret is hashed.
                sb.Length--;
                sb.Append(appSecret);
                sign = g.xapi.md5(sb.ToString());
                pp["sign"] = sign;
                // parm still ends in "&" at this point, so sign becomes the last query parameter.
                parm += "sign=" + sign;
                log = n_httpobject.GetWebMethodResult(url, "GET"
        , parm, null);
                pp = xjson.to_object(log) as xdic;
                // An empty access_token in the reply counts as failure, and the server's errmsg
                // becomes the exception message.
                if (pp.GetString("access_token") == String.Empty)
                    throw new Exception(pp.GetString("errmsg"));
                access_token = pp.GetString("access_token");
                // Storing the token in sys_config lets later Init calls skip the request.
                sys_config["access_token"] = access_token;
            }
        }

        public override void PostToServer(string as_lastdate)
        {
            string url = "";
            g.xdic pp = new g.xdic();
            string log = "";
            string parm = "";
            List<g.xdic> list = null;
            // Example: if the last accepted post was at 10:00:00, a call at 10:00:20 returns
            // without sending and a call at 10:00:31 proceeds.
            if (lastdate > DateTime.Now.AddSeconds(-30))
                return;
            url = "https://iotw.jalmevik.com.cn/api/update_stat?access_token=" + access_token;
            parm = string.Format(@"select organ,sum(sum_sell) as sum_sell,sum(nums) as nums from receive_repo where busdate='{0}' and payment in ('单品销售','退货') group by organ",
                DateTime.Today.ToString("yyyy-MM-dd"),organ);
            // First source: per-organ totals for today from receive_repo, limited to the two
            // listed payment types.
            list = sqlconn.GetSQLJSon(parm);
            // 线下
            parm = string.Format(@"select 
						sys_depart.organ,
						sum(sell_waste_day.sum_sell) as sum_sell,
						count(distinct concat(date_format(sell_waste_day.selldate,'%Y-%m-%d'),',', sell_waste_day.posid,',', sell_waste_day.receipt)) as nums 
					from sell_waste_day inner join sys_depart on sys_depart.code=sell_waste_day.depart
					where 
						sell_waste_day.selldate>='{0}' 
						and sell_waste_day.selldate<date_add('{0}',interval 1 day) 
						and sell_waste_day.type in ('单品销售','退货')
					group by sys_depart.organ",
                      DateTime.Today.ToString("yyyy-MM-dd")
                      , organ);
            // Second source counts distinct receipts, keyed by sale date, posid and receipt,
            // rather than summing a stored count.
            List<g.xdic> list_x = sqlconn.GetSQLJSon(parm);
            list.AddRange(list_x);
            // Only rows of the configured organ count, and others add 0. Example: 120.5 from
            // receive_repo plus 80 from the second query gives amount 200.5.
            pp["amount"] = list.Sum(row => row.GetString("organ") == organ ? row.GetDecimal("sum_sell") : 0);
            pp["number"] = list.Sum(row => row.GetString("organ") == organ ? row.GetDecimal("nums") : 0);
            log = n_httpobject.GetWebMethodResult(url, "POST"
            , (string)null, xjson.to_string(pp));
            g.xdic dicret = xjson.to_object(log) as g.xdic;
            // Any errmsg other than "ok", in any letter case, throws before lastdate is updated,
            // so the next call is not held back.
            if (dicret.GetString("errmsg").ToLower() != "ok")
                throw new Exception(dicret.GetString("errmsg"));
            lastdate = DateTime.Now;
        }

        public override void ReceiveFromServer(string as_lastdate, string as_nowdate)
        {
        }
    }
}
