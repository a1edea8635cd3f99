/*
 * Serves stored-value card balance lookups, card payments and order-result queries against a SQL
 * Server database configured in the Main section of xsd.ini, and syncs member and card data
 * between two connections. A card's balance lives in a text file whose path is stored in
 * tbc_card.filepath, and that file's value replaces the table amount in every balance read here.
 * OnlinePay builds one SQL batch from the caller's script plus per-card sales inserts, balance
 * updates and an order status update. It runs the batch in a single transaction, writes the new
 * balances to the card files, then commits. If anything fails before the commit, it rolls back and
 * rewrites the old balances. VipInfoTraffic moves watermark-bounded rows in both directions
 * between sqlca and sqlra, using the ms_updown table for upload and download timestamps.
 */
using g;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{


    /// <summary>
    /// NIT系统对接（提货卡交易）
    /// </summary>
    public class n_onlinepay_xsd : n_onlinepay_mispay
    {
        /// <summary>
        /// 转义sql字符串中的单引号
        /// </summary>
        private static string SqlEscape(string value)
        {
            // A null input comes back as null. Doubling single quotes keeps a value inside a
            // quoted SQL literal, e.g. O'Brien becomes O''Brien; every card id and bill id
            // embedded in SQL in this class passes through here.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 查询储值卡的余额
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object GetCardMoney(object obj)
        {
            // If obj is not an xdic, a is null, and the card id is read from that null.
            xdic a = obj as xdic;
            string ls_sql = string.Empty;
            string ls_where = string.Empty;
            SQLDbConnection o_sqlca = new SQLDbConnection();
            xdic r = null;
            string r_text = string.Empty;

            string ls_filepath = string.Empty;
            string ls_money = string.Empty;
            double ld_money = 0;
            try
            {

                // Maps tbc_card columns onto the card field names callers expect, filling the
                // fields the table lacks with constants. card_money taken from amount is replaced
                // below by the balance file value, and filepath is returned as otherinfo so the
                // file can be located.
                ls_sql = @"select 
	vip_cards.cardno as card_id,
	vip_cards.cardno as card_face,
	vip_cards.cardno as customer_id,
	vip_cards.sname as NAME,
	vip_cards.sname as disname,
	vip_cards.amount as card_money,
	'YES' as valistate,
	isnull(password,'') AS PASSWORD,
	'01' as vip_type,
	'' as LRC,
	'元' as unit,
	'03' as card_type,
	0.00 as sum_sell,
	0.00 as sum_cxje,
	0.00 as sum_skyh,
	0 as vali_money,
	filepath as otherinfo
from tbc_card vip_cards
where cardno<>'' ";
                // The card id from the request is escaped and appended by gf_add_where to the
                // fixed "cardno<>''" filter.
                ls_where = string.Format(" and vip_cards.cardno='{0}' ", SqlEscape(ForestJson.GetItem(a, "card_id")));
                ls_sql = base_function.gf_add_where(ls_sql, ls_where);
                // Each call opens its own connection from the Main section of xsd.ini; the finally
                // block closes it whether or not the lookup succeeds.
                o_sqlca.Open(NoName.ApplicationPath+"\\xsd.ini", "Main");
                List<xdic> res = o_sqlca.GetSQLJSon(ls_sql);
                // An unknown card raises a warning carrying the requested card id; when several
                // rows match, only the first is used.
                if (res.Count == 0) throw new ServerWarningException("读取卡信息失败3:" + ForestJson.GetItem(a, "card_id"));
                r = res[0];
                ls_filepath = ForestJson.GetItem(r, "otherinfo");
                // A row whose filepath is empty or points to a missing file fails here, so a card
                // cannot report a balance without its file.
                if (!File.Exists(ls_filepath)) throw new ServerWarningException("读取卡余额失败" + ls_filepath);
                ls_money = base_function.ReadAllFormatText(ls_filepath);
                try
                {
                    // double.Parse uses the current culture, so the file must hold a plain number
                    // in that format; any parse error becomes a warning quoting the raw text.
                    ld_money = double.Parse(ls_money);
                }
                catch
                {
                    throw new ServerWarningException("读取卡余额失败1:" + ls_money);
                }
                // All three balance fields get the file value, e.g. a file holding 120.50 gives
                // card_money, vali_money and card_all of 120.5.
                r["card_money"] = ld_money;
                r["vali_money"] = ld_money;
                r["card_all"] = ld_money;

                r_text = xjson.to_string(r);//返回参数



            }
            catch
            {
                // Rethrows unchanged; the finally block still closes the connection.
                throw;

            }
            finally
            {
                if (o_sqlca != null) o_sqlca.Close();
            }


            return r_text;
        }

        /// <summary>
        /// 储值卡在线支付
        /// </summary>
        /// <param name="js">{"returngoods":0,"billid":"TDJO1200525001012","icount":2,"parm":[{"sku":"380057","status":1,"price":3.00000000},{"sku":"380125","status":1,"price":988.00000000}],"cmdname":"OnlinePay","busdate":"2020-05-25","fdcode":"77","sql":"","messageid":"77_29515522","posid":"pos038","sender":"77_29515522"}</param>
        /// <returns></returns>

        public override object OnlinePay(xdic js)
        {
            string ls_sql = string.Empty;
            SQLDbConnection o_sqlca = new SQLDbConnection();

            string ls_book_id = string.Empty;  //台帐ID号
            string ls_card_id = string.Empty;
            DbDataReader ds = null;
            string ls_filepath = string.Empty;
            string ls_money = string.Empty;
            double ld_old_money = 0;
            double ld_currency_amount = 0;//本次消费金额
            List<xdic> orderItem = new List<xdic>();

            string sParm = ForestJson.GetItem(js, "parm");
            //本次要执行的sql脚本
            string allsql = string.Empty;
            string r_text = string.Empty;
            string sql = string.Empty;
            List<xdic> res = new List<xdic>();

            int li_retgoods = 0;
            // Without a parm array the whole request is treated as a single payment item, so
            // card_id, sum_pay, posid and receid must then sit at the top level of js.
            if (sParm == string.Empty)
            {
                orderItem.Add(js);
            }
            else
            {
                //将json字符串转成键值对集合
                orderItem = ForestJson.to_xdiclist(sParm);
            }
            try
            {
                o_sqlca.Open(NoName.ApplicationPath+"\\xsd.ini", "Main");
                // The caller's own SQL heads the batch, so it commits or rolls back together with
                // the payment statements.
                allsql = ForestJson.GetItem(js, "sql");
                // Rewrites a MySQL database-existence check into a SQL Server query on
                // master..sysdatabases, letting a script written for MySQL run here.
                allsql = allsql.Replace("information_schema.SCHEMATA where schema_name=database()", "master..sysdatabases where name='master'");//sql脚本转换为sqlserver语法，引用的是主数据库

                string ls_billid = ForestJson.GetItem(js, "billid");
                string ls_returngoods = ForestJson.GetItem(js, "returngoods");
                // Only "1" and "-1" pass this check; the next check then rejects -1, so as written
                // only returngoods = 1 continues.
                if (ls_returngoods != "1" && ls_returngoods != "-1")
                {
                    throw new ServerWarningException("无效的类型!");
                }
                li_retgoods = int.Parse(ls_returngoods);
                if (li_retgoods != 1)
                {
                    throw new ServerWarningException(string.Format("不支持的ReturnGoods类型!"));
                }

                // Template with {name} placeholders filled per item below. Selecting from
                // sysobjects where name='sysobjects' yields exactly one row in SQL Server, so each
                // insert...select adds a single row. Amounts are sum_pay multiplied by
                // returngoods.
                sql = @"insert into t_zjk_xfmx(shopid,cardno,saledate,sno,barcode,sname,sunit,standard,vender,vendorname,jypp,dept,deptname,addr,addrname,inprice,agiotype,agiorate,price,num,amount,op,ecr,reserved,clerk,saler,saletime,orgtotal,total,totaldis,opennum,cancelnum,disnum,discount,amountdis,pay1,pay2,pay3,pay4,pay5,pay6,bak1,bak2)
select
	'{organ}' as shopid,
	'{card_id}' as cardno,
	convert(char(10), getdate(), 111) as saledate,
	'{organ}' as sno,
	'{organ}' as barcode,
	'{organ_name}' as sname,
	'个' as sunit,
	'' as standard,
	'070' as vender,
	'' as vendorname,
	null as jypp,
	'070703' as dept,
	'青菜类' as deptname,
	null as addr,
	null as addrname,
	{sum_pay} * ({returngoods}) as inprice,
	0 as agiotype,
	0 as agiorate,
	{sum_pay} * ({returngoods}) as price,
	1 as num,
	1 as amount,
	'.' as op,
	'{posid}' as ecr,
	'1' as reserved,
	'{receid}' as clerk,
	'' as saler,
	convert(char(10), getdate(), 108) as saletime,
	0 as orgtotal,
	0 as total,
	0 as totaldis,
	0 as opennum,
	0 as cancelnum,
	0 as disnum,
	100 as discount,
	0 as amountdis,
	0 as pay1,
	{sum_pay} * ({returngoods}) as pay2,
	0 as pay3,
	0 as pay4,
	0 as pay5,
	0 as pay6,
	'' as bak1,
	0 as bak2
from sysobjects where name='sysobjects';";
                // Adds a matching sales-summary row with the same store, card and amount.
                sql = sql + @"insert into tbc_saleall(shopid,cardno,recdate,saledate,sno,saletime,ecr,clerk,payamount,total,bak1,bak2,bak3)
				select
	'{organ}' as shopid,
	'{card_id}' as cardno,
	getdate() as recdate,
	convert(char(10), getdate(), 111) as saledate,
	'{organ}' as sno,
	convert(char(10), getdate(), 108) as saletime,
	1 as ecr,
	'007' as clerk,
	{sum_pay} *({returngoods}) as payamount,
	{sum_pay} * ({returngoods}) as total,
	'' as bak1,
	'' as bak2,
	0 as bak3
from sysobjects where name = 'sysobjects';";
                // Adds the same summary row again to tbc_saleall_shangchuan; the template is
                // complete after this and is kept in ls_sql for reuse by every item.
                sql = sql + @"insert into tbc_saleall_shangchuan(shopid,cardno,recdate,saledate,sno,saletime,ecr,clerk,payamount,total,bak1,bak2,bak3)
				select
	'{organ}' as shopid,
	'{card_id}' as cardno,
	getdate() as recdate,
	convert(char(10), getdate(), 111) as saledate,	
	'{organ}' as sno,
	convert(char(10), getdate(), 108) as saletime,
	1 as ecr,
	'007' as clerk,
	{sum_pay} * ({returngoods}) as payamount,
	{sum_pay} * ({returngoods}) as total,
	'' as bak1,
	'' as bak2,
	0 as bak3
from sysobjects where name='sysobjects';
";
                ls_sql = sql;

                // Each item is one card charge; a failure on any item aborts the whole payment
                // before anything is executed.
                foreach (xdic item in orderItem)
                {
                    ls_book_id = ForestJson.GetItem(item, "card_id");
                    //根据card_id取文件名
                    sql = string.Format(@"select vip_cards.cardno as card_id,filepath as otherinfo from tbc_card vip_cards where cardno='{0}' ", SqlEscape(ls_book_id));
                    // The using block disposes the reader before the next statement runs on the
                    // same connection.
                    using (ds = o_sqlca.GetReader(sql))
                    {
                        if (ds.Read())
                        {
                            ls_card_id = ds.IsDBNull(0) ? string.Empty : ds.GetString(0);
                            ls_filepath = ds.IsDBNull(1) ? string.Empty : ds.GetString(1);
                        }
                        else
                        {
                            throw new ServerWarningException("无效的提货卡卡号!");
                        }
                    }

                    // A card row without a file path, a missing file or unparsable contents all
                    // stop the payment, because the file is the balance being debited.
                    if (ls_filepath == string.Empty) throw new ServerWarningException("无法读取卡余额1");
                    if (!File.Exists(ls_filepath)) throw new ServerWarningException("无法读取卡余额2");
                    ls_money = base_function.ReadAllFormatText(ls_filepath);
                    try
                    {
                        ld_old_money = double.Parse(ls_money);//原金额
                    }
                    catch
                    {
                        throw new ServerWarningException("无法读取卡余额3");
                    }

                    //获取此次应扣金额

                    ld_currency_amount = item.GetDouble("sum_pay");
                    // A zero or missing sum_pay is rejected, so every item must carry a non-zero
                    // amount.
                    if (ld_currency_amount == 0) throw new ServerWarningException("读取支付金额失败!");


                    // Store code and name are fixed constants, and busdate is overwritten with the
                    // server's current date regardless of the request.
                    item["organ"] = "08";
                    item["organ_name"] = "演示门店";
                    item["busdate"] = DateTime.Today.ToString("yyyy/MM/dd");
                    //键值处理，截取字符并大写
                    item["posid"] = ForestJson.GetItem(item, "posid").ToUpper().Replace("POS", "");
                    // Copies the order-level returngoods into the item so the {returngoods}
                    // placeholder can be filled from the item's keys.
                    item["returngoods"] = ForestJson.GetItem(js, "returngoods");
                    sql = ls_sql;
                    // Each item key is matched case-insensitively to a lowercase placeholder, and
                    // its escaped value replaces that placeholder. Keys that match no placeholder
                    // are skipped.
                    foreach (KeyValuePair<string, object> kvp in item)
                    {
                        if (sql.ToLower().IndexOf("{" + kvp.Key.ToLower() + "}") < 0) continue;
                        sql = sql.Replace("{" + kvp.Key.ToLower() + "}", SqlEscape(kvp.Value.ToString()));
                    }
                    // Any brace left over means a placeholder had no item value (for example a
                    // missing receid) or a value itself contained a brace; the payment is then
                    // refused rather than sending malformed SQL.
                    if (sql.IndexOf("{") >= 0 || sql.IndexOf("}") >= 0) throw new ServerWarningException("生成数据失败!");

                    // Appends this item's three inserts to the batch.
                    allsql += sql;
                    item["old_money"] = ld_old_money;
                    // Debits the amount (times returngoods, here 1) and rounds to cents. The 0.001
                    // nudges values lying just under a half cent upward, e.g. 10 - 3.335 = 6.665
                    // becomes 6.666 and rounds to 6.67.
                    ld_old_money = Math.Round(ld_old_money - (ld_currency_amount * li_retgoods) + 0.001, 2);
                    // A negative result rejects the payment, so a card can be spent to zero but
                    // not below.
                    if (ld_old_money < 0) throw new ServerWarningException("提货卡当前无法完成本次交易");
                    item["cur_money"] = ld_old_money;
                    item["book_id"] = ls_book_id;
                    item["card_id"] = ls_book_id;
                    item["card_face"] = ls_book_id;
                    item["nature"] = "00";//默认现金
                    item["returngoods"] = ForestJson.GetItem(js, "returngoods");
                    item["sum_pay"] = ld_currency_amount;
                    item["cur_pay"] = ld_currency_amount;
                    item["nature_name"] = "现金";
                    item["card_money"] = ld_old_money;
                    item["cur_money"] = ld_old_money;


                    // Clears the item's sql field so the item list serialised into PRORESULT and
                    // the reply does not carry SQL text.
                    item["sql"] = string.Empty;
                    //更新储值卡余额
                    allsql += string.Format("update tbc_card set amount={1} where cardno='{0}';", SqlEscape(ls_book_id), ld_old_money);
                    // Keeps each card's file path with its old and new balance, so the files can
                    // be written after the SQL runs and restored if it fails.
                    xdic tag = new xdic();
                    tag["filepath"] = ls_filepath;
                    tag["old_money"] = item["old_money"];
                    tag["card_money"] = item["card_money"];
                    tag["cur_money"] = item["cur_money"];
                    res.Add(tag);

                }

                //将json对象转换为标准字符串
                r_text = xjson.to_string(orderItem);

                //校验订单有效性
                if (o_sqlca.Exists("select 1 from vip_orders where billid='{0}' and status<>0;", ls_billid))
                {
                    throw new ServerWarningException("该订单已被其它用户修改！");
                }
                // Marks the order as processed (status 1) and stores the JSON of all processed
                // items in PRORESULT; this statement runs last in the batch.
                sql = string.Format("update vip_orders set status=1,PROCTIME=getdate(),PRORESULT = '{1}' where billid='{0}';", SqlEscape(ls_billid), SqlEscape(r_text));
                allsql += sql;
                // Set once the commit succeeds, so the catch block does not try to roll back or
                // restore files for a payment that is already committed.
                bool lb_committed = false;
                using (System.Data.Common.DbTransaction tans = o_sqlca.BaseConnection.BeginTransaction())
                {
                    try
                    {


                        // The whole batch runs as one command inside the transaction; a failing
                        // statement throws, and the catch block undoes everything.
                        DbCommand cmd = o_sqlca.BaseConnection.CreateCommand();
                        cmd.Transaction = tans;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = allsql;
                        cmd.CommandTimeout = 999999;
                        int iret = cmd.ExecuteNonQuery();
                        foreach (xdic item in res)
                        {

                            // Balance files are written after the SQL succeeds but before the
                            // commit, so a failed file write still lets the transaction roll back.
                            File.WriteAllText(ForestJson.GetItem(item, "filepath"), ForestJson.GetItem(item, "cur_money"));

                        }
                        //脚本执行成功，提交储值卡平台更新
                        tans.Commit();
                        lb_committed = true;
                        cmd.Dispose();

                        //获取上传的要返回内容
                        sql = string.Format("select * from vip_orders where billid='{0}'", SqlEscape(ls_billid));
                        List<xdic> orders = o_sqlca.GetSQLJSon(sql);
                        // The reply becomes the updated vip_orders row rather than the item list,
                        // which matches what GetOnlinePayResult later returns for this bill.
                        r_text = xjson.to_string(orders[0]);

                    }
                    catch
                    {
                        //撤销sql脚本语句


                        if (lb_committed) throw;
                        // Rolls back the whole batch, including the caller's SQL, then saves the
                        // attempted batch under Temp named by bill id.
                        tans.Rollback();
                        //保存已经执行的sql脚本
                        File.WriteAllText(NoName.ApplicationPath + "\\Temp\\" + ls_billid + ".sql", allsql, Encoding.Default);
                        //恢复储值卡金额
                        foreach (xdic item in res)
                        {
                            try
                            {
                                // Rewrites the old balance to every card file, including files not
                                // yet written; a failed write is ignored so the remaining files
                                // are still restored.
                                File.WriteAllText(ForestJson.GetItem(item, "filepath"), ForestJson.GetItem(item, "old_money"));
                            }
                            catch
                            {

                            }
                        }

                        // Rethrows after the rollback so the outer handler logs the error and
                        // passes it on.
                        throw;
                    }

                }
            }
            catch (Exception exc)
            {
                // Writes the message and stack trace to the console before the exception
                // propagates.
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
                throw exc;
            }
            finally
            {
                // Closes any open reader and the connection on both success and failure.
                if (ds != null && !ds.IsClosed) ds.Close();
                if (o_sqlca != null) o_sqlca.Close();
            }
            // Holds the vip_orders row JSON after a successful commit.
            return r_text;
        }
        /// <summary>
        /// 获取在线支付结果
        /// </summary>
        /// <param name="js">必须包括billid传入</param>
        /// <returns></returns>
        public override object GetOnlinePayResult(xdic js)
        {
            // Opens its own connection from xsd.ini and closes it straight after the single query.
            SQLDbConnection o_sqlca = new SQLDbConnection();
            string ls_billid = string.Empty;
            string sql = string.Empty;
            o_sqlca.Open(NoName.ApplicationPath+"\\xsd.ini", "Main");
            ls_billid = ForestJson.GetItem(js, "billid");
            sql = string.Format("select * from vip_orders where billid='{0}'", SqlEscape(ls_billid));
            List<xdic> orderItem = o_sqlca.GetSQLJSon(sql);
            o_sqlca.Close();
            xdic r = new xdic();
            // A missing bill, or a bill id matching more than one row, returns a 404 status object
            // instead of an order.
            if (orderItem == null || orderItem.Count != 1)
            {
                r["status"] = "404";
                r["retcode"] = "404";
                r["msg"] = "订单未找到!";
            }
            else
            {
                // On success the raw vip_orders row is returned as JSON, the same shape OnlinePay
                // returns after committing.
                r = orderItem[0];
            }

            string ls_r = xjson.to_string(r);
            return ls_r;
        }
        /// <summary>
        /// 会员及储值资料处理
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="sqlra"></param>
        /// <param name="ls_lastdate"></param>
        public void VipInfoTraffic(SQLDbConnection sqlca, SQLDbConnection sqlra = null, string ls_lastdate = "")
        {
            string ls_sql = string.Empty;//准备执行的sql语句
            string ls_sql1 = string.Empty;//准备拼的sql语句
            string ls_script = string.Empty;//准备交换数据
            string ls_curdate = string.Empty;
            List<string> files = null;


            // Without a caller connection, sqlra is opened from the Main section of xsd.ini; the
            // finally block at the end closes sqlra whether or not the caller supplied it.
            if (sqlra == null)
            {
                sqlra = new SQLDbConnection();

                sqlra.Open(NoName.ApplicationPath+"\\xsd.ini", "Main");

            }

            //首先更新本地上传日期
            ls_sql = string.Format(
                  "insert into ms_updown(type,depart,tbname,moditime) select  '{0}',message,'{2}','2000-01-01' from system_config " +
                "\r\n						where code='MS' and not exists(select 1 from ms_updown where type='{0}' and ms_updown.depart=system_config.message and tbname='{2}'); ", "up", "", "会员资料");
            // Seeds an "up" watermark of 2000-01-01 for each system_config row with code MS, but
            // only when none exists yet, so later runs keep their stored time.
            if (!sqlca.ExecuteSQLTransaction(ls_sql)) throw sqlca.ex;
            ls_sql = "select date_format(moditime,'%Y-%m-%d %H:%i:%s') from ms_updown where type='up' and tbname='会员资料' limit 1";
            // The ls_lastdate argument is overwritten here, so the value passed in has no effect.
            ls_lastdate = sqlca.GetString(ls_sql);//取得给前台库GET数据时最后一次的时间点
            ls_sql = "select date_format(now(),'%Y-%m-%d %H:%i:%s')";
            // Takes the current time from sqlca's server, so both watermarks use that server's
            // clock rather than the local one.
            ls_curdate = sqlca.GetString(ls_sql);  //以数据服务器作基准时间	



            //材料表数据送会员积分表替换				
            ls_sql = string.Format("select BUSDATE,BOOK_ID,CARD_ID,CARD_FACE,ORGAN,DEPART,ORDERID,BILLID,RESUME,SUM_PRICE,INTEGRAL,STATE,POSID,RECEID,RECEIPT,ORGAN_CODE,KD,MODITIME from account_integral where moditime>'{0}';", ls_lastdate);
            // Turns account_integral rows changed since the up watermark into SQL Server insert
            // statements for sqlra.
            ls_script = sqlca.SQLToInsertIntoTable(ls_sql, "sqlserver", "account_integral", "");
            // A script of five characters or fewer is skipped, and the integral procedure below
            // runs either way.
            if (ls_script.Length > 5)
            {
                if (!sqlra.ExecuteSQLTransaction(ls_script)) throw sqlra.ex;
            }
            ls_sql = "execute up_integral_proc";
            sqlra.Execute(ls_sql);
            ls_sql = string.Format(
                "replace into ms_updown(type,depart,tbname,moditime) " +
                "\r\n				select  '{0}',message,'{2}','{3}' from system_config where code='MS'; ", "up", "", "会员资料", ls_curdate);
            // Advances the up watermark to the time read before the upload, so rows changed during
            // the upload fall after it and are picked up on the next run.
            if (!sqlca.ExecuteSQLTransaction(ls_sql)) throw sqlca.ex;

            //获取后台数据表
            ls_sql = string.Format(
                  "insert into ms_updown(type,depart,tbname,moditime) select  '{0}',message,'{2}','2000-01-01' from system_config " +
                "\r\n						where code='MS' and not exists(select 1 from ms_updown where type='{0}' and ms_updown.depart=system_config.message and tbname='{2}'); ", "down", "", "会员资料");
            // The same seed-and-read sequence as above, now for the "down" watermark.
            if (!sqlca.ExecuteSQLTransaction(ls_sql)) throw sqlca.ex;
            ls_sql = "select date_format(moditime,'%Y-%m-%d %H:%i:%s') from ms_updown where type='down' and tbname='会员资料' limit 1";
            ls_lastdate = sqlca.GetString(ls_sql);//取得给前台库GET数据时最后一次的时间点
            ls_sql = "select date_format(now(),'%Y-%m-%d %H:%i:%s')";
            ls_curdate = sqlca.GetString(ls_sql);  //以数据服务器作基准时间	


            // An unparsable watermark falls back to 2000-01-01, which pulls every row, and an
            // unparsable server time falls back to the local clock.
            if (!base_function.IsDateTime(ls_lastdate)) ls_lastdate = "2000-01-01";
            if (!base_function.IsDateTime(ls_curdate)) ls_curdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            //连接储值卡服务器上传数据
            ls_sql = @"insert into vip_books(ID,MAIN_CARD,CARD_TYPE,CARD_STAT,vip_type,state,INTEGRAL_STATE,INTEGRAL_ALL,LOSEDATE,ORGAN,REMARK,moditime)
				select
	vip_books.cardno as ID,
	vip_books.cardno as MAIN_CARD,
	'01' as CARD_TYPE,
	'Y' as CARD_STAT,
	'01' as vip_type,
	'正常' as state,
	'Y' as INTEGRAL_STATE,
	null as INTEGRAL_ALL,
	null as LOSEDATE,
	null as ORGAN,
	'' as REMARK,
	getdate() as moditime
from tbc_card vip_books where not exists(select 1 from vip_books v where v.id=vip_books.cardno);";
            // Adds books from tc_card as well; the not exists and not in filters mean cards
            // already present in vip_books are not inserted again.
            ls_sql = ls_sql + @"insert into vip_books(ID,MAIN_CARD,CARD_TYPE,CARD_STAT,vip_type,state,INTEGRAL_STATE,INTEGRAL_ALL,LOSEDATE,ORGAN,REMARK,moditime)
select
	vip_books.cardno as ID,
	vip_books.cardno as MAIN_CARD,
	'01' as CARD_TYPE,
	'Y' as CARD_STAT,
	'01' as vip_type,
	'正常' as state,
	'Y' as INTEGRAL_STATE,
	null as INTEGRAL_ALL,
	null as LOSEDATE,
	null as ORGAN,
	'' as REMARK,
	getdate() as moditime
from tc_card vip_books
where cardno not in (select id from vip_books);";
            // customer_id is 不记名 when the name is empty, 无名 or 未知 and no identity number is
            // present; otherwise it is G plus the card number, e.g. card 1001 gives G1001.
            ls_sql = ls_sql + @"insert into vip_cards(book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,state,integral_state,valitime,organ,remark)
				select
	cardno as book_id,
    cardno as card_id,
    cardno as card_face,
    (case when(sname is null or sname = '' or sname = '无名' or sname = '未知') and isnull(cardidentity,'')= '' then '不记名' else 'G' + cardno end) as customer_id,
    '01' as card_type,
    'STR' as agent_type,
    '01' as vip_type,
    '正常' as state,
    'Y' as integral_state,
	getdate(),
    '0000' as organ,
    'tc_card导入' as remark
from tc_card vip_cards
where cardno not in (select card_id from vip_cards);";
            // Cards from tbc_card differ from tc_card imports in card_type 02 and in carrying the
            // amount as card_money.
            ls_sql = ls_sql + @"insert into vip_cards(book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,state,integral_state,card_money,valitime,organ,remark)
				select
    cardno as book_id,
    cardno as card_id,
    cardno as card_face,
    (case when (sname is null or sname='' or sname='无名' or sname='未知') and isnull(cardidentity,'')='' then '不记名' else 'G' + cardno end) as customer_id,
    '02' as card_type,
    'STR' as agent_type,
    '01' as vip_type,
    '正常' as state,
    'Y' as integral_state,
	amount as card_money,
	getdate(),
    '0000' as organ,
    'tbc_card导入' as remark
from tbc_card vip_cards where cardno not in (select card_id from vip_cards);";
            // Only cards with a name or identity number get a customer row, using the same G plus
            // card number id. The identity number is cut to 18 characters, and a birthday is kept
            // only if it matches the nnnn-nn-nn digit pattern.
            ls_sql1 = @"insert into vip_customers(ID,NAME,ID_TYPE,ID_CARD,OPERATOR,STATE,SEX,BIRTHDAY,MARRIED,MOBILE,HOMEPHONE,WORKPHONE,FAX,EMAIL,POSTCODE,PROVINCE,CITY,DISTRICT,ADDRESS,JOB,INCOME,MANAGER,RECDATE,VIP_CARD,ENGLISH_NAME,EMPLOYER,OCCUPATION,AGENTS_NAME,HOBBY,QUALIFICATION,QQ,WechatNo,ORGAN,DEPART,remark,moditime)
				select
	(case when(sname is null or sname = '' or sname = '无名' or sname = '未知') and isnull(cardidentity, '') = '' then null else 'G' + cardno end) as ID,
    sname as NAME,
    '身份证' as ID_TYPE,
    substring(cardidentity,1,18) as ID_CARD,
    'SYSTEM' as OPERATOR,
    '正常' as STATE,
    SEX,
    (case when BIRTHDAY like '[0-9][0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9]' then BIRTHDAY else null end) as BIRTHDAY,
    0 as MARRIED,
    null as MOBILE,
    null as HOMEPHONE,
    '' as WORKPHONE,
    null as FAX,
    null as EMAIL,
    null as POSTCODE,
    null as PROVINCE,
    null as CITY,
    null as DISTRICT,
    null as ADDRESS,
    null as JOB,
    null as INCOME,
    null as MANAGER,
    getdate() as RECDATE,
    cardno as VIP_CARD,
    null as ENGLISH_NAME,
    null as EMPLOYER,
    null as OCCUPATION,
    null as AGENTS_NAME,
    null as HOBBY,
    null as QUALIFICATION,
    '' as QQ,
    '' as WechatNo,
    '' as ORGAN,
    '' as DEPART,
    '' as remark,
    getdate() as moditime
from tc_card vip_customers1
where not((sname is null or sname = '' or sname = '无名' or sname = '未知') and isnull(cardidentity,'')= '')
	and (case when(sname is null or sname = '' or sname = '无名' or sname = '未知') and isnull(cardidentity, '') = '' then null else 'G' + cardno end) not in (select id from vip_customers);";
            // tbc_card customers additionally carry mobile and home phone numbers, while their
            // birthday is left null.
            ls_sql1 = ls_sql1 + @"insert into vip_customers(ID,NAME,ID_TYPE,ID_CARD,OPERATOR,STATE,SEX,BIRTHDAY,MARRIED,MOBILE,HOMEPHONE,WORKPHONE,FAX,EMAIL,POSTCODE,PROVINCE,CITY,DISTRICT,ADDRESS,JOB,INCOME,MANAGER,RECDATE,VIP_CARD,ENGLISH_NAME,EMPLOYER,OCCUPATION,AGENTS_NAME,HOBBY,QUALIFICATION,QQ,WechatNo,ORGAN,DEPART,remark,moditime)
				select
    (case when (sname is null or sname='' or sname='无名' or sname='未知') and isnull(cardidentity,'')='' then null else 'G' + cardno end) as ID,
    sname as NAME,
    '身份证' as ID_TYPE,
    cardidentity as ID_CARD,
    'SYSTEM' as OPERATOR,
    '正常' as STATE,
    SEX,
    null as BIRTHDAY,
    0 as MARRIED,
    handtel as MOBILE,
    tel as HOMEPHONE,
    '' as WORKPHONE,
    null as FAX,
    null as EMAIL,
    null as POSTCODE,
    null as PROVINCE,
    null as CITY,
    null as DISTRICT,
    null as ADDRESS,
    null as JOB,
    null as INCOME,
    null as MANAGER,
    getdate() as RECDATE,
    cardno as VIP_CARD,
    null as ENGLISH_NAME,
    null as EMPLOYER,
    null as OCCUPATION,
    null as AGENTS_NAME,
    null as HOBBY,
    null as QUALIFICATION,
    '' as QQ,
    '' as WechatNo,
    '' as ORGAN,
    '' as DEPART,
    '' as remark,
    getdate() as moditime
from tbc_card vip_customers
where not ((sname is null or sname='' or sname='无名' or sname='未知') and isnull(cardidentity,'')='')
	and (case when (sname is null or sname='' or sname='无名' or sname='未知') and isnull(cardidentity,'')='' then null else 'G' + cardno end) not in (select id from vip_customers);";
            ls_sql = ls_sql + ls_sql1;
            // Book, card and customer inserts run as one transaction on sqlra, so a failure leaves
            // none of them applied.
            if (!sqlra.ExecuteSQLTransaction(ls_sql)) throw sqlra.ex;
            ls_sql1 = "vip_books,vip_cards,vip_customers";
            string[] result = ls_sql1.Split(new char[]
            {
                ','
            });



            // For each table, rows changed since the down watermark are read from sqlra and
            // written back to sqlca.
            foreach (string tbname in result)// 建立本次上传文件数组
            {
                if (tbname == string.Empty)
                {
                    continue;
                }
                // The known tables use explicit column lists, and any other table name falls back
                // to select *.
                switch (tbname)
                {
                    case "vip_books":
                        ls_sql = string.Format("select ID,MAIN_CARD,CARD_TYPE,CARD_STAT,vip_type,state,INTEGRAL_STATE,INTEGRAL_ALL,LOSEDATE,ORGAN,REMARK from vip_books where moditime>='{0}'", ls_lastdate);
                        break;
                    case "vip_cards":
                        ls_sql = string.Format("select BOOK_ID,CARD_ID,CARD_FACE,customer_id,card_type,AGENT_TYPE,vip_type,PASSWORD,STARTDATE,ENDDATE,STOPDATE,OPERATOR,STATE,RECDATE,INTEGRAL_STATE,INTEGRAL,INTEGRAL_ALL,CARD_MONEY,ORGAN,REMARK,VALITIME,LRC from vip_cards where moditime>='{0}'", ls_lastdate);
                        break;
                    case "vip_customers":
                        ls_sql = string.Format("select ID,NAME,ID_TYPE,ID_CARD,OPERATOR,STATE,SEX,BIRTHDAY,MARRIED,MOBILE,HOMEPHONE,WORKPHONE,FAX,EMAIL,POSTCODE,PROVINCE,CITY,DISTRICT,ADDRESS,JOB,INCOME,MANAGER,RECDATE,VIP_CARD,ENGLISH_NAME,EMPLOYER,OCCUPATION,AGENTS_NAME,HOBBY,QUALIFICATION,QQ,WechatNo,ORGAN,DEPART,remark from vip_customers where moditime>='{0}'", ls_lastdate);
                        break;
                    default:
                        ls_sql = string.Format("select * from {0} where moditime>='{1}'", tbname, ls_lastdate);
                        break;
                }
                // Builds replace-style insert script files from sqlra for the table; each file is
                // then run on sqlca in its own transaction, so an error stops the run with earlier
                // files already applied.
                files = sqlra.SQLBuildMariaDBInsertFile(ls_sql, tbname, "", "replace", 5000, "nd,moditime");
                foreach (string file in files)
                {
                    ls_script = base_function.ReadAllFormatText(file);
                    if (ls_script.Length > 5)
                    {
                        if (!sqlca.ExecuteSQLTransaction(ls_script)) throw sqlca.ex;
                    }
                }
            }
            ls_sql = string.Format(
                "replace into ms_updown(type,depart,tbname,moditime) " +
                "\r\n				select  '{0}',message,'{2}','{3}' from system_config where code='MS'; ", "down", "", "会员资料", ls_curdate);
            // Advances the down watermark only after every table has been copied, so a failed run
            // repeats the same window next time.
            if (!sqlca.ExecuteSQLTransaction(ls_sql)) throw sqlca.ex;
            try
            {
            }
            catch
            {
                throw;
            }
            finally
            {
                // Statements above sit outside this try, so the close runs only once the whole
                // sync has finished.
                if (sqlra != null) sqlra.Close();
            }
        }
    }


}
