/*
 * Runs this service's scheduled background jobs. One job recomputes the spell column of kd_facct,
 * provider and commodity rows changed since its last run. A timer runs queued adjust_susp
 * procedures and sends queued member mobile-number changes to a remote API. A system timer,
 * guarded by a running flag, posts sales, builds a daily integral exchange bill, refreshes
 * commodity data and generates contract fees. Jobs share state through sys_config (running flags,
 * SELL_ACC, ACC_TIME and last-run stamps) and through ms_updown rows that record when each daily
 * step last ran; every value placed in SQL text is meant to go through SqlText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;
using Jalmevik;
using Jalmevik.Forest;

namespace Server
{
    partial class Service : UnimassService<ForestServer<Token>>
    {
        #region set_commodity_spell_wrapper
        //设置商品拼音 SetCommoditySpellWrapper
        protected void SetCommoditySpellWrapper(xdic cfg)
        {
            // Recomputes spell codes incrementally: it reads rows whose moditime is at or after
            // the stored last-run time and batches an update for each row whose computed code
            // differs from its stored spell.
            string sql = string.Empty;
            string factcode = string.Empty;
            string newspell = string.Empty;
            string codecode = string.Empty;
            string codecodedate = string.Empty;
            string oldspell = string.Empty;
            string fact = string.Empty;
            string oldcode = string.Empty;
            string nowdate = string.Empty;
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            System.Data.IDataReader dr = null;

            SQLDbConnection dbcon = new SQLDbConnection();
            dbcon.Open();

            // An empty corpid returns before any query runs.
            string corpid = cfg.GetString("corpid");
            if (corpid == string.Empty) return;
            try
            {
                dbcon.Database = "db" + corpid;
                string organ = cfg.GetString("organ");
                // Returns without work when the organ's sys_organ row gives a non-empty centerid.
                sql = string.Format("select centerid from sys_organ where code='{0}'", SqlText(organ));
                string opencentral = dbcon.GetString(sql);
                if (opencentral != string.Empty) return;
                sql = "select message from system_config where code='SetCommoditySpell' limit 1";
                codecodedate = dbcon.GetString(sql);
                // Any stored value that is not a date falls back to 2000-01-01, so every row of
                // the three tables qualifies on a first run.
                if (!base_function.IsDateTime(codecodedate)) codecode = "2000-01-01"; else codecode = codecodedate;
                // The database clock is read before the rows are, so a row changed while the job
                // runs has a moditime at or after the stamp saved below and is picked up again
                // next run.
                sql = "select date_format(now(),'%Y-%m-%d %H:%i:%s')";
                nowdate = dbcon.GetString(sql);

                // Each branch tags its rows with the source table name, which later becomes the
                // target of that row's update statement.
                sql = string.Format(@"select code,name,spell,'kd_facct' as table1 from kd_facct where moditime>='{0}'
union all
select code,name,spell,'provider' as table1 from provider where moditime>='{0}'
union all
select code,name,spell,'commodity' as table1 from commodity where moditime>='{0}'
", codecode);
                using (dr = dbcon.GetReader(sql))
                {
                    while (dr.Read())
                    {
                        // Null columns become empty strings; column 1 is the name and column 2 the
                        // stored spell.
                        factcode = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
                        newspell = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
                        oldspell = dr.IsDBNull(2) ? string.Empty : dr.GetString(2);
                        fact = dr.IsDBNull(3) ? string.Empty : dr.GetString(3);
                        if (factcode == string.Empty) continue;
                        // A name containing a backslash or quote has them stripped and is written
                        // back, e.g. O'Neil becomes ONeil in the name column.
                        if (newspell.IndexOf("\\") >= 0 || newspell.IndexOf("'") >= 0)
                        {
                            newspell = newspell.Replace("\\", "").Replace("'", "");
                            sql = string.Format("update {0} set name='{2}' where code='{1}';", fact, SqlText(factcode), newspell);
                            builder.AppendLine(sql);
                        }
                        // An empty name yields an empty code, which matches an empty stored spell
                        // and is skipped.
                        if (newspell == string.Empty) oldcode = string.Empty;
                        else
                        {
                            // Punctuation, ASCII and full-width, is removed before conversion so
                            // it cannot reach the spell code, e.g. "Cola (500ml)" becomes
                            // "Cola500ml".
                            newspell = newspell.Replace("(", "").Replace(")", "").Replace("[", "").Replace("]", "").Replace("'", "")
                                .Replace("\"", "").Replace("?", "").Replace("#", "").Replace("{", "").Replace("}", "");
                            newspell = newspell.Replace("~", "").Replace("`", "").Replace("!", "").Replace("@", "").Replace("$", "")
                                .Replace("%", "").Replace("^", "").Replace("&", "").Replace("*", "");
                            newspell = newspell.Replace(">", "").Replace("<", "").Replace(",", "").Replace(".", "").Replace("?", "")
                                .Replace("|", "").Replace("/", "");
                            newspell = newspell.Replace("（", "").Replace("）", "").Replace(" 。", "").Replace("，", "").Replace("……", "")
                                .Replace("《","").Replace("》","").Replace("·","").Replace("【","").Replace("】","");
                            newspell = newspell.Replace("\a","");
                            oldcode = CNSpell.GetSpellCode(newspell).ToLower();
                        }
                        // Codes are capped at 30 characters before comparing, so a long name
                        // compares equal once its truncated code is stored.
                        if (oldcode.Length > 30) oldcode = oldcode.Substring(0, 30);
                        // Only rows whose code changed produce an update.
                        if (oldcode == oldspell)
                        {
                            continue;
                        }
                        else
                        {
                            // Appended without a newline; the trailing semicolon separates
                            // statements in the batch.
                            sql = string.Format("update {0} set spell='{2}' where code='{1}';", fact, SqlText(factcode), oldcode);
                            builder.Append(sql);
                        }
                    }
                }
                // A null spell is read as empty, so setting nulls to '' makes the stored value
                // match what the comparison above assumed.
                sql = "update kd_facct set spell='' where spell is null;update provider set spell='' where spell is null;update commodity set spell='' where spell is null;";
                builder.AppendLine(sql);
                if (builder.Length > 10)
                {
                    // The new run stamp goes into the same batch, so the stored time advances only
                    // when every update commits.
                    sql = string.Format(@"replace into system_config(corpid,code,status,message,title) values('{0}','SetCommoditySpell',1,'{1}','上次设置商品拼音的时间');", SqlText(corpid), nowdate);
                    builder.Append(sql);
                    // On a failed transaction the whole batch is saved to
                    // Temp\SetCommoditySpellWrapper.sql under the application path and the
                    // connection's exception is thrown.
                    if(!dbcon.ExecuteSQLTransaction(builder.ToString()))
                    {
                        System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + @"\Temp\SetCommoditySpellWrapper.sql", builder.ToString(), Encoding.Default);
                        throw dbcon.ex;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so the caller sees the failure.
                Console.WriteLine(ex.Message + "\r\n" + ex.Message);
                throw;
            }
            finally
            {
                // The reader is closed if still open, and the connection is closed on every path
                // past the try.
                if ((dr != null) && (!dr.IsClosed)) dr.Close();
                dbcon.Close();
            }
        }
        #endregion

        /// <summary>
        /// Escapes a value for a single-quoted SQL literal: backslashes are doubled first, then
        /// quotes, so O'B\ becomes O''B\\; Convert.ToString turns null into an empty string.
        /// </summary>
        private static string SqlText(object value)
        {
            return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
        }

    #region suspprocess
    //自动挂帐处理定时器 SuspProcessTimerWrapper
    public void SuspProcessTimerWrapper(xdic cfg)
    {
      // The loop counter lives in cfg between ticks; a missing or non-numeric value counts as 0,
      // which makes SuspProcess run its first-pass refresh.
      string tickStr = string.Empty;
      int i_tick = 0;

      // The cloned connection is disposed when the using block ends.
      using (SQLDbConnection dbconn = Service.sqlcnn.Clone() as SQLDbConnection)
      {
        dbconn.Open();
        dbconn.Database = "db" + cfg.GetString("corpid");
        tickStr = cfg.GetString("SuspProcessTimerWrapperLoop");
        if (!base_function.IsNumber(tickStr))
        {
          i_tick = 0;
        }
        else
        {
          i_tick = int.Parse(tickStr);
        }
        // Exceptions are saved and printed but not rethrown, so the counter still advances and
        // later ticks keep running.
        try
        {
          SuspProcess(dbconn,null,i_tick);
        }
        catch (Exception ex) {
          xerr.save_exception(ex);
          System.Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
        }
        finally {
          // Incremented even after a failure, e.g. an empty value runs as 0 and stores "1", and
          // the next tick runs as 1 and stores "2".
          i_tick++;
          cfg["SuspProcessTimerWrapperLoop"] = i_tick.ToString();
        }
      }
    }
    #endregion

    #region suspprocess
    //自动挂帐处理
    public static void SuspProcess(SQLDbConnection sqlca,object obj = null,int li_loop = 0)
    {
      string cmd = string.Empty;
      string proc = string.Empty;
      string id = string.Empty;
      string corpid = string.Empty;
      string kd = string.Empty;
      string verifier = string.Empty;
      string type = string.Empty;
  
      // On the first loop, or any tick before 07:00, commodities whose promotion ended yesterday
      // or starts today get moditime=now when older than the pop_info row, so jobs selecting by
      // moditime, such as the spell job, see them again.
      if (li_loop == 0 || DateTime.Now.Hour < 7)
      {
        cmd = "update commodity inner join pop_info on (pop_info.enddate=date_format(date_add(now(),interval -1 day),'%Y-%m-%d') or pop_info.startdate=date_format(now(),'%Y-%m-%d')) and commodity.code=pop_info.code\r\n\t\t\t\t\t\t\t set commodity.moditime=now() \r\n\t\t\t\t\t\t\twhere commodity.moditime<pop_info.moditime;";
        sqlca.ExecuteTransaction(cmd);
      }
      // Selects unprocessed rows (state 0) whose busdate falls between today's midnight and the
      // current time.
      cmd = "select * from adjust_susp where busdate>=date_format(now(),'%Y-%m-%d') and busdate<now() and state=0";
      List<xdic> list = sqlca.GetSQLJSon(cmd);

      // Rows of type api go to ModifyVipMobile first; any error there is swallowed so the
      // procedure rows below still run.
      List<xdic> api_list = list.FindAll(row => row.GetString("type") == "api");
      try
      {
        ModifyVipMobile(sqlca, api_list);  
      }
      catch { }
      //循环处理
      
      foreach (xdic row in list)
      {
        proc = ForestJson.GetItem(row, "susp_proc");
        id = ForestJson.GetItem(row, "id");
        corpid = ForestJson.GetItem(row, "corpid");
        verifier = ForestJson.GetItem(row, "verifier");
        type = ForestJson.GetItem(row, "type");
        kd = ForestJson.GetItem(row, "kd");
        // Rows lacking id, susp_proc or corpid are skipped; an empty verifier defaults to
        // ADJUST_SUSP.
        if ((id == string.Empty || proc == string.Empty) || corpid == string.Empty) continue;
        if (verifier == string.Empty) verifier = "ADJUST_SUSP";
        cmd = string.Empty;
        // Only verify and treasurer rows build a command; every other type, api included, is
        // skipped by the loop.
        switch (type)
        {
          case "verify":
          case "treasurer":
            // The procedure name is taken from the row as is, while its three arguments are
            // escaped.
            cmd = string.Format("execute {0} '{1}','{2}','{3}';", proc, SqlText(corpid), SqlText(id), SqlText(verifier));
            break;
        }
        if (cmd == string.Empty) continue; //type如果不等于审核或会计审核
        try
        {
          // State is set to 1 by kd only after the procedure runs, so a failing row stays at state
          // 0 and is retried on later ticks while its busdate is still today.
          sqlca.ExecuteProc(cmd);
          cmd = string.Format("update adjust_susp set state=1 where kd='{0}';", SqlText(kd));
          if (!sqlca.ExecuteSQLTransaction(cmd)) continue;
        }
       catch (Exception ex)
       {
         // A failure is printed and the loop moves on to the next row.
         System.Console.WriteLine("票据自动处理失败:" + ex.Message);
       }
      }
    }
    #endregion

    /// <summary>
    /// Sends queued member mobile-number changes to the remote ChangeMobile API and deletes the
    /// queue rows of customers the API accepted.
    /// </summary>
    public static void ModifyVipMobile(SQLDbConnection sqlca,List<xdic> list)
    {
      string cmd = string.Empty;
      string queryIDS = string.Empty;
      string curl = string.Empty;
      string content = string.Empty;
      string ClientIP = string.Empty;
      string jsonstr = string.Empty;
      string wxid = string.Empty;
      string AppSecrect = string.Empty;
      List<xdic> filter_list = null;
      xdic resultInfo = null;

      // wxid and AppSecrect are read from system_config before the list is checked, and an empty
      // value of either decides the early-delete branch below.
      cmd = string.Format("select message from system_config where code='wxid'");
      jsonstr = sqlca.GetString(cmd);
      wxid = jsonstr;
      cmd = string.Format("select message from system_config where code='AppSecrect'");
      AppSecrect= sqlca.GetString(cmd);

      // A null or empty list returns without further work.
      if (list == null || !(list.Count > 0)) return;
      // Rows are grouped by bill_type; only the group whose key equals the literal checked below
      // is handled, and other bill types stay queued.
      var group = list.GroupBy(row => new Tuple<string>(row.GetString("bill_type")));

      foreach (var item in group)
      {
        if (item.Key.Item1 == "会员手机号变更")
        {
          filter_list = list.FindAll(row => row.GetString("bill_type") == "会员手机号变更"); 
          // Builds a quoted IN list, e.g. ids 12 and 15 become '12','15'.
          queryIDS = "'" + string.Join("','", filter_list.Select(row => SqlText(row.GetString("id")))) + "'";
          // Without both configuration values the queued rows are deleted without any call, and
          // the method returns.
          if (string.IsNullOrEmpty(jsonstr) || string.IsNullOrEmpty(AppSecrect))
          {
            cmd = string.Format("delete from adjust_susp where id in ({0}) and type='api'", queryIDS);
            sqlca.ExecuteTransaction(cmd);
            return;
          }
          // The queued ids are matched against vip_cards.customer_id, and only customers with a
          // non-empty mobile come back, one row per card.
          cmd = string.Format(@"select 
				vip_cards.book_id,
				vip_cards.card_id,
				vip_cards.card_face,
				vip_customers.id,
				vip_customers.mobile,
				vip_customers.openid
			from vip_cards inner join vip_customers on vip_customers.id=vip_cards.customer_id and ifnull(vip_customers.mobile,'')<>''
			where vip_cards.customer_id in ({0});", queryIDS);
          list = sqlca.GetSQLJSon(cmd);
          // The ChangeMobile URL is built once and used for every card row.
          curl = Jalmevik.Helper.createapiurlv3(wxid, "ChangeMobile", null);
          foreach (xdic row in list)
          {
            if (row.GetString("mobile") == string.Empty) continue;
            // openid is sent when present; otherwise the card face number identifies the member.
            if (row.GetString("openid") == string.Empty)
            {
              content = string.Format("card_num={0}&mobile={1}", row["card_face"], row["mobile"]);
            }
            else
            {
              content = string.Format("openid={0}&mobile={1}", row["openid"], row["mobile"]);
            }
            queryIDS = n_httpobject.GetWebMethodResult(curl, "POST", null, content, resultInfo);

            xdic ret = xjson.to_object(queryIDS) as xdic;
            // A row counts as done only when the response parses to an object whose result_code is
            // SUCCESS.
            if (ret != null && ret.GetString("result_code") == "SUCCESS")
            {
              row["ReturnCode"] = "OK";
            }
          }

          filter_list = list.FindAll(row => row.GetString("ReturnCode") == "OK");
          // The customer ids of accepted rows are deleted from the queue; when none was accepted
          // the list is '' and no queue row is expected to match, so all stay queued for the next
          // tick.
          queryIDS = "'" + string.Join("','", filter_list.Select(row => SqlText(row.GetString("id")))) + "'";
          cmd = string.Format("delete from adjust_susp where id in ({0}) and type='api' and bill_type='会员手机号变更'", queryIDS);
          sqlca.ExecuteTransaction(cmd);
        }
      }
    }

    #region suspprocess
    //系统自动处理
    public void SystemAutoProcessTimerWrapper(xdic cfg)
    {
      // The sys_config flag stops a tick while a previous run is still active; finally resets it
      // even when SystemAutoProcess throws.
      if(sys_config["IsSystemAutoProcessRunning"] == "YES")
        return;

      try
      {
        sys_config["IsSystemAutoProcessRunning"] = "YES";
        SystemAutoProcess(cfg);
      }
      catch
      {
        throw;
      }
      finally
      {
        sys_config["IsSystemAutoProcessRunning"] = "NO";
      }
    }

    /// <summary>
    /// Runs the daily system steps in order on one freshly cloned connection, which the outer
    /// finally closes.
    /// </summary>
    protected void SystemAutoProcess(xdic cfg)
    {
      string cmd = string.Empty;
      SQLDbConnection dbconn = null;
      List<xdic> rows = null;
      xdic info = new xdic();
      int rowsAffacted = 0;
      string last = string.Empty;
      string ret = string.Empty;
      string corpid = string.Empty;
      string vip_ticket_rule = string.Empty;
      string vip_withdrawal_rate = string.Empty;
      StringBuilder sqlBuilder = new StringBuilder();
      if (dbconn == null)
      {
        // A new clone is made each run, using the database named in cfg.
        dbconn = Service.sqlcnn.Clone() as SQLDbConnection;//连接池可能出问题
        dbconn.Database = cfg.GetString("database");
      }
      // Only an unconnected clone opens here, loads SELL_ACC and ACC_TIME into sys_config and runs
      // up_system_process; a failure closes it and rethrows.
      if (!dbconn.IsConnected)
      {
        try
        {
          dbconn.Open();
          // Reads the window_config setting, where a message of YES gives status 1, and the
          // system_config setting; only the first row returned is used.
          cmd = @"select 
								(case when message='YES' then 1 else 0 end) as status,
								(select message from window_config w1 where w1.`window`='w_sell_acc' and w1.code='ACC_TIME' limit 1) as message 
							from window_config where `window`='w_sell_acc' and code='sell_acc'
union all
select status,message from system_config where code='SELL_ACC' limit 1";
          rows = dbconn.GetSQLJSon(cmd);
          if (rows!=null&&rows.Count > 0)
          {
            sys_config["SELL_ACC"] = rows[0].GetString("status");
            sys_config["ACC_TIME"] = rows[0].GetString("message");
          }
          else sys_config["SELL_ACC"] = "0";
          
          cmd = "execute up_system_process ''";
          dbconn.ExecuteProc(cmd);
        }
        catch
        {
          dbconn.Close();
          throw;
        }
      }
      try
      {
      if (sys_config["SELL_ACC"] == "1")
      {
        try
        {
          // The date of this organ's last posting (written by AutoSellAccTimer) is read. A missing
          // date falls back to 2000-01-01, so the first branch is taken.
          cmd = string.Format("select date_format(moditime,'%Y-%m-%d') from ms_updown where type='AutoAcc' and depart='{0}'", sys_config["organ"]);
          last = dbconn.GetString(cmd);
          if (!base_function.IsDateTime(last)) last = "2000-01-01";
          // Dates in yyyy-MM-dd form compare as strings in date order; if the last posting is
          // before today it runs at once, otherwise it runs again whenever the clock is at or past
          // ACC_TIME, e.g. ACC_TIME "22:00:00" at 22:30.
          if (string.Compare(DateTime.Now.ToString("yyyy-MM-dd"), last) > 0)
          {
            AutoSellAccTimer(cfg);
          }
          else if (string.Compare(DateTime.Now.ToString("HH:mm:ss"), sys_config["ACC_TIME"]) >= 0)
          {
            AutoSellAccTimer(cfg);
          }
        }
        finally
        {
          // The attempt time is stored even when posting throws.
          sys_config["AutoAccLastTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
      }
      #region 系统自动积分兑换
      // The rule is read only when its status is 1, and the exchange runs only during hour 4
      // (04:00 to 04:59).
      cmd = "select message from system_config where code='IntegralAutoExchange' and status=1";
      ret = dbconn.GetString(cmd);
      if (DateTime.Now.Hour > 3 && DateTime.Now.Hour < 5 && ret != string.Empty)
      {
        try
        {
          // The rule must be exactly two non-empty parts, ticket rule and withdrawal rate, e.g.
          // "a;b"; otherwise a warning is thrown and printed below.
          string[] rules = ret.Split(';');
          if (rules.Length != 2) throw new ServerWarningException("积分兑换规则无效！");
          vip_ticket_rule = rules[0];
          vip_withdrawal_rate = rules[1];
          if (vip_ticket_rule == string.Empty || vip_withdrawal_rate == string.Empty) throw new ServerWarningException("积分兑换规则无效！");
          cmd = string.Format("select date_format(moditime,'%Y-%m-%d %h:%i:%s') from ms_updown where tbname='IntegralAutoExchange' and depart='{0}' ", sys_config["organ"]);
          ret = dbconn.GetString(cmd);
          // A missing or invalid stamp falls back to 2000-01-01, so the exchange runs once per
          // day.
          if (ret == string.Empty || (!base_function.IsDateTime(ret))) ret = "2000-01-01";
          if (DateTime.Parse(ret) < DateTime.Today)
          {
              // Both rule parts are pasted as SQL expressions; the ticket rule also forms the
              // WHERE test, and ID is filled with corpid, still empty at this point.
              cmd = string.Format(@"select 
	'{0}' as ID,
	vip_cards.card_id as CARD_ID,
	vip_cards.card_face as CARD_FACE,
	vip_cards.customer_id as CUSTOMER_ID,
	vip_customers.ID_CARD,
	vip_customers.NAME,
	vip_cards.integral_all as INTEGRAL_ALL,
	vip_cards.integral_all as INTEGRAL,
	{1} as INTEGRAL_PRE,
	0 as AMOUNT,
	0 as WKQ_PRICE,
	{2} as MONEY_PRE,
	'' as REMARK,
	0 as STATE,
	uuid() as KD,
	0 as TICK
from vip_cards left join vip_customers on vip_cards.customer_id=vip_customers.id
where
	{1}>0", corpid, vip_ticket_rule, vip_withdrawal_rate);
              rows = dbconn.GetSQLJSon(cmd);
              if (rows.Count > 0)
              {
                info = new xdic();
                // corpid is reused to hold the new bill id, which replaces the empty ID on every
                // child row.
                corpid = dbconn.GetServerBillid(sys_config["corpid"], "bill_316");
                info["ID"] = corpid;
                info["BUSDATE"] = DateTime.Today;
                info["ORGAN"] = sys_config["organ"];
                info["VIP_TYPE"] = "";
                info["TYPE"] = "提货卡返利";
                info["RULE"] = "";
                info["CARD_TYPE"] = "";
                info["RESUME"] = "";
                info["OPERATOR"] = "SYSTEM";
                info["VERIFIER"] = "";
                info["TREASUERE"] = "";
                info["RECDATE"] = DateTime.Now;
                info["REMARK"] = "";
                info["ORGAN_CODE"] = sys_config["organ"];
                info["BILL_TYPE"] = "积分返利单";

                foreach (xdic item in rows)
                {
                  item["id"] = corpid;
                }
                // Child rows and the parent row are written in one transaction before
                // verification.
                cmd = ForestJson.to_sql(rows, "vip_integral_pre_chi", "mariadb", "", "", ";", 0);
                sqlBuilder.AppendLine(cmd);

                cmd = ForestJson.to_sql(info, "vip_integral_pre_fath", "mariadb", "", "", ";", 0);
                sqlBuilder.AppendLine(cmd);

                dbconn.ExecuteTransaction(sqlBuilder.ToString());

                // If the verify procedure throws, the parent row is deleted and any error from
                // that delete is ignored.
                cmd = string.Format(@"call up_vip_integral_pre_verify ('{0}','{1}','SYSTEM');", sys_config["corpid"], corpid);
                try
                {
                  dbconn.ExecuteSQL(cmd);
                }
                catch
                {
                  cmd = string.Format(@"delete from vip_integral_pre_fath where id='{0}'", corpid);
                  try
                  {
                    dbconn.ExecuteTransaction(cmd);
                  }
                  catch { }
                }
                // The day's stamp is written whether or not verification succeeded, so the
                // exchange is not retried the same day.
                cmd = string.Format("replace into ms_updown(type,depart,tbname,moditime) values('IntegralAutoExchange','{0}','IntegralAutoExchange',now());", sys_config["organ"]);
                dbconn.ExecuteTransaction(cmd);
              }
          }
        }
        catch (Exception ex)
        {
          System.Console.WriteLine(ex.Message);
        }
      }
      #endregion

      // A yyyy-MM-dd date is a prefix of a stamp from the same day and so compares smaller; the
      // block runs once per day before 04:00, and also when no stamp is stored.
      if (
        (string.Compare(DateTime.Now.ToString("yyyy-MM-dd"), sys_config["SetCommodityData"]) > 0)
        &&
        (DateTime.Now.Hour<4)
      )
      {
        // Selects the organ itself plus its active branches with nature 9.
        cmd = string.Format(@"select code from sys_organ where state='正常' and ((branch_id='{0}' and nature=9) or code='{0}');", sys_config["Organ"]);
        rows = dbconn.GetSQLJSon(cmd);
        if (rows.Count > 0)
        {
          foreach (xdic item in rows)
          {
            cmd = string.Format("select count(*) from check_stock_cur where organ='{0}';", SqlText(item.GetString("code")));
            rowsAffacted = dbconn.GetInt32(cmd);
            // Organs with more than 100 check_stock_cur rows are skipped.
            if (rowsAffacted > 100) continue;
            cmd = string.Format("execute up_set_commodity_data '{0}','{1}','system',null,null", sys_config["CorpID"], SqlText(item.GetString("code")));
            // A negative result throws, ending the run before the stamp is set, so the step is
            // retried on the next tick.
            if (dbconn.ExecuteProc(cmd) < 0)
              throw dbconn.ex;
          }
        }
        sys_config["SetCommodityData"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
      }
      //自动缴费
      ContractFeeMakeTimer(dbconn, "PaymentFeeMake");//PaymentFeeMake物业费用生成 WaterFeeMake自来水费生成 ElectricFeeMake电费生成 RentFeeMake房租费生成
      }
      finally
      {
        // The clone is closed whichever step fails.
        dbconn.Close();
      }
    }

    /// <summary>
    /// Posts daily sales for each (date, organ) pair not yet posted and stamps ms_updown; its own
    /// flag keeps two runs from overlapping.
    /// </summary>
    protected void AutoSellAccTimer(xdic cfg)
    {
      string cmd = string.Empty;
      List<xdic> list = new List<xdic>();
      String yyyyMMdd = DateTime.Today.ToString("yyyy-MM-dd");
      if (sys_config["IsAutoSellAccTimerRunning"] == "YES")
        return;
      SQLDbConnection dbconn = new SQLDbConnection();//连接池可能出问题
      try
      {
        sys_config["IsAutoSellAccTimerRunning"] = "YES";
        dbconn.Database = cfg.GetString("database");
        dbconn.Open();
        // Picks the cutoff date: with ACC_TIME 21:00, at 21:30 the cutoff is tomorrow so today's
        // sales post, while at 20:00 only earlier days do; ACC_TIME at or before 06:00 keeps today
        // as the cutoff.
        if (string.Compare(sys_config["ACC_TIME"], "19:00:00") >= 0)
        {
          if (string.Compare(DateTime.Now.ToString("HH:mm:ss"), sys_config["ACC_TIME"]) >= 0)
          {
            yyyyMMdd = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
          }
        }
        else if (string.Compare(sys_config["ACC_TIME"], "06:00:00") <= 0)
        {
          yyyyMMdd = DateTime.Today.ToString("yyyy-MM-dd");
        }

        // Pairs come from the last 7 days, before the day after the earliest check_stock_cur
        // busdate (2098-12-31 when none), limited to departments of the MS organ and before the
        // cutoff.
        cmd = string.Format(@"select 
							date_format(sell_waste_day.selldate,'%Y-%m-%d') as busdate,
							sys_depart.organ 
						from sell_waste_day,sys_depart
						where 
							sell_waste_day.selldate>date_add(now(),interval -7 day)
							and sell_waste_day.selldate<date_add(ifnull((select min(busdate) from check_stock_cur),'2098-12-31'),interval 1 day)
							and sell_waste_day.depart=sys_depart.code
							and sell_waste_day.depart in (select sys_depart.code from sys_depart,system_config where system_config.code='MS' and system_config.message=sys_depart.organ_code)
							and sell_waste_day.selldate<'{0}'
						group by 
							date_format(sell_waste_day.selldate,'%Y-%m-%d'),
							sys_depart.organ",yyyyMMdd);
        list = dbconn.GetSQLJSon(cmd);
        foreach (xdic row in list)
        {
          // up_sell_reced then up_sell_acc run with the same arguments; a negative result throws
          // and stops the remaining pairs.
          cmd = string.Format("execute up_sell_reced '{0}','{1}','{2}',''", sys_config["CorpID"], SqlText(row.GetString("busdate")), SqlText(row.GetString("organ")));
          if (dbconn.ExecuteProc(cmd) < 0)
            throw dbconn.ex;
          cmd = cmd.Replace("up_sell_reced", "up_sell_acc");
          Console.WriteLine(cmd);
          if (dbconn.ExecuteProc(cmd) < 0)
            throw dbconn.ex;
        }
        // The AutoAcc stamp, which SystemAutoProcess reads as the last posting date, is written
        // whether or not any pair was posted.
        if (list.Count > 0 || true)
        {
          xdic info = new xdic();
          info["type"] = "AutoAcc";
          info["depart"] = sys_config["organ"];
          info["tbname"] = "AutoAcc";
          info["moditime"] = DateTime.Now;
          cmd = ForestJson.to_sql(info, "ms_updown", "replace", "type,depart,tbname,moditime");
          dbconn.ExecuteTransaction(cmd);
        }
      }
      finally
      {
        sys_config["IsAutoSellAccTimerRunning"] = "NO";
        dbconn.Close();
        // Stores only today's date; when called from SystemAutoProcess, its finally then
        // overwrites this with a full timestamp.
        sys_config["AutoAccLastTime"] = DateTime.Today.ToString("yyyy-MM-dd");
      }
    }
    #endregion
    }

}
