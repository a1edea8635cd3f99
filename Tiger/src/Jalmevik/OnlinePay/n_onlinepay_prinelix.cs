using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Data;
using g;

using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
	public partial class n_onlinepay_prinelix : n_onlinepay_mispay
	{
        /// <summary>
        /// 按卡号与账户类型扣减或退回卡账户余额，登记订单及卡流水
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(g.xdic js)
        {
            Forest.IForestConnection hc = null;
            string sql = string.Empty;
            string str1 = string.Empty;
            string where = string.Empty;
            string billid = string.Empty;
            StringBuilder ls_sql = new StringBuilder();
            string Result = string.Empty;
            decimal ld_sum_pay;
            decimal ld_card_money;
            decimal ld_real_money;
            string ls_card_id = string.Empty;
            string ls_payment = string.Empty;
            string str_book_id = string.Empty;
            int status = 0;

            string ls_nature = string.Empty;

            string ls_card_face = string.Empty;
            string ls_card_type = string.Empty;
            string ls_region = string.Empty;
            string ls_corpid = string.Empty;
            string ls_acceptid = string.Empty;
            string ls_okcode = string.Empty;
            string ls_id = string.Empty;
            string prm = string.Empty;

            object[] parm =  null;
            List<g.xdic> rows = new List<xdic>();
            

            if (js.GetString("payment") == "微卡券") return this.WkqOnlinePay(js);

            if (this.hc != null)
            {
                hc = this.hc;
            }
            else
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    hc = this.hc ?? new Forest.TeroConnection();
                    hc.Database = "db" + this.corpid;
                    hc.Certificate = AppSecrect;
                    (hc as Forest.TeroConnection).Open(iniFile, "CardServerInfo");
                }
                else
                {
                    hc = this.hc ?? new Forest.SQLDbConnection();
                    hc.Database = "db" + this.corpid;
                    hc.Certificate = AppSecrect;
                    hc.Open();
                }
            }
            using (hc)
            {
                lock (IsOnliePayRunning)
                {
                    if (hc.Database.Length < 6)
                    {
                        sql = "select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
                        Result = hc.GetString(sql);
                        this.corpid = Result;
                        hc.Database = "db" + this.corpid;
                    }
                    int state = js.GetInt32("ReturnGoods");
                    string card_id = ForestJson.GetItem(js, "card_id");
                    string _status = ForestJson.GetItem(js, "state");
                    string resume = ForestJson.GetItem(js, "resume");
                    string parm_ = ForestJson.GetItem(js, "parm");
                    string money_tj = "'00','01','02','08','09'";


                    status = js.GetInt32("state");
                    billid = ForestJson.GetItem(js, "billid");
                    try
                    {
                        where = string.Format("delete from {0}.vip_orders where billid='{1}' and status in (0,100,-1,404);"
                            , hc.Database, SqlValue(billid));
                        ls_sql.AppendLine(where);

                        sql = ForestJson.to_sql(js, hc.Database + ".vip_orders"
                            , ""
                            , "paytype,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume"
                            , ""
                            , ";");
                        ls_sql.AppendLine(sql);


                        if (state != 1 && state != -1) throw new ServerWarningException("无效的操作类方式!");
                        parm = js["parm"] as object[];
                        if (parm == null || parm.Length == 0)
                        {
                            if (js["parm"] is string && (js["parm"] as string).StartsWith("["))
                                parm = g.xjson.to_object(js["parm"] as string) as object[];
                        }
                        if (parm == null || parm.Length == 0)
                            throw new ServerWarningException("未能获取有效的卡数据!");

                        sql = string.Empty;
                        foreach (object arr in parm)
                        {
                            xdic row = arr as xdic;
                            if (row == null)
                                throw new ServerWarningException("参数无效!");
                            ls_nature = ForestJson.GetItem(row, "region");
                            ld_sum_pay = row.GetDecimal("sum_pay");
                            ls_card_id = ForestJson.GetItem(row, "card_id");
                            ls_acceptid = ForestJson.GetItem(row, "acceptid");

                            if (ls_card_id.Length == 18 && ls_card_id.StartsWith("16"))
                            {
                                ls_id = Helper.createapiurlv3ex(wxid, "GetCardNum", null);
                                prm = string.Format("code={0}"
                                        , ls_card_id);
                                Result = Forest.n_httpobject.GetWebMethodResult(ls_id, "POST", null, prm);
                                xdic return_array = g.xjson.to_object(Result) as xdic;
                                if (return_array.GetString("result_code") != "success")
                                {
                                    throw new Exception(return_array.GetString("errmsg"));
                                }
                                else
                                {
                                    ls_card_id = return_array.GetString("card_num");
                                }
                            }

                            if (ls_card_id == string.Empty && js.GetString("posid").ToLower().StartsWith("wx"))
                            {
                                sql = string.Format("select card_id from {0}.vip_cards where card_face='{1}'"
                                    , hc.Database, SqlValue(ForestJson.GetItem(row, "card_face")));
                                ls_card_id = hc.GetString(sql);
                            }

                            if (ls_nature == string.Empty) throw new ServerWarningException("参数支付类型不允为空!");
                            if (ld_sum_pay <= 0) throw new ServerWarningException("支付金额必须大于0!");
                            if (ls_card_id == string.Empty) throw new ServerWarningException("参数卡号不允许为空!");
                            if (state != 1 && state != -1) throw new ServerWarningException("无效的returngoods");
                            var book_rows = parm.Where(item => (item as xdic).GetString("card_id") == ls_card_id 
                                && (item as xdic).GetString("region") == ls_nature && (item as xdic).GetString("acceptid") == ls_acceptid);
                            if (book_rows.Count() > 1) throw new ServerWarningException("传入卡号存在重复!");
                            ld_sum_pay *= state;

                            if (ld_sum_pay < 0 && status==1) throw new ServerWarningException("支付金额不正确!");


                            sql = string.Format("select state from {0}.vip_cards where card_id='{1}'", hc.Database, SqlValue(ls_card_id));
                            _status = hc.GetString(sql);
                            if (_status != "正常")
                                throw new ServerWarningException(string.Format("当前卡状态为({0}),不能进行本项操作!", _status));

                            sql = string.Format(@"select
							            vip_bags.nd,
							            vip_bags.book_id,
							            vip_cards.card_id,
							            vip_cards.card_face,
							            vip_bags.nature,
							            vip_bags.card_money,
							            vip_bags.acceptid,
                                    	(case when vip_bags.nature in ('00','01','02','05') or (ifnull(vip_bags.startdate,'1970-01-01')<=now() and ifnull(vip_bags.losedate,'2099-12-31')>=date_format(now(),'%Y-%m-%d')) then vip_bags.card_money else 0 end) as vali_money
							        from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards 
							        where vip_cards.card_id='{1}' 
							            and vip_bags.book_id=vip_cards.book_id 
							            and vip_bags.acceptid='{3}'
							            and vip_bags.state='正常'
							            and vip_bags.nature='{2}'", hc.Database, SqlValue(ls_card_id)
                                                                     , SqlValue(ls_nature), SqlValue(ls_acceptid), money_tj);
                            List<xdic> rows1 = hc.GetSQLJSon(sql);
                            if (rows1 == null || !(rows1.Count > 0)) throw new ServerWarningException("读取卡信息失败!");
                            xdic row1 = rows1[0];
                            ld_card_money = row1.GetDecimal("card_money");
                            ld_real_money = row1.GetDecimal("vali_money");
                            if (ld_real_money > ld_card_money || ld_card_money < 0 || ld_real_money < 0) throw new ServerWarningException("卡状态异常1");
                            if (ld_real_money < ld_sum_pay) throw new ServerWarningException(string.Format("卡当前可用余额为:{0},不足完成本次交易!", ld_real_money));

                            row1["card_money"] = row1.GetDecimal("card_money") - ld_sum_pay;
                            row1["cur_pay"] = ld_sum_pay;
                            sql = ForestJson.to_updatesql(row1, hc.Database + ".vip_bags", "nd"
                                , "card_money"
                                , ""
                                , ";");
                            ls_sql.AppendLine(sql);

                            row["book_id"] = row1.GetString("book_id");
                            xdic item1 = ForestJson.Clone(row1);

                            item1["busdate"] = DateTime.Now;
                            item1["billid"] = ForestJson.GetItem(js, "posid") + " " + ForestJson.GetItem(js, "receipt");
                            item1["money"] = item1["cur_pay"];
                            item1["resume"] = resume;
                            item1["state"] = status;
                            item1["organ"] = js["organ"];
                            item1["depart"] = js["depart"];
                            item1["posid"] = js["posid"];
                            item1["receid"] = js["receid"];
                            item1["receipt"] = js["receipt"];
                            item1["orderid"] = billid;
                            item1["balance"] = item1["card_money"];
                            item1["kd"] = Forest.base_function.GenerateGUID().ToLower();

                            if (item1.GetString("billid").Length > 32)
                                item1["billid"] = g.xapi.right(item1.GetString("billid"), 32);
                            sql = ForestJson.to_sql(item1, hc.Database + ".vip_card_jns"
                                , ""
                                , "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,money,state,organ,depart,posid,receid,receipt,orderid,balance,kd"
                                , ""
                                , ";");
                            ls_sql.AppendLine(sql);
                            if (ls_nature == "00" || ls_nature == "01" || ls_nature == "02")
                            {
                                sql = string.Format("update {0}.vip_cards set card_money = card_money + ({2}) where card_id='{1}';"
                                , hc.Database, SqlValue(item1.GetString("card_id")), item1.GetDecimal("money") * item1.GetDecimal("state"));

                                ls_sql.AppendLine(sql);
                            }
                        }

                        //更新处理结果
                        Result = g.xjson.to_string(parm);
                        if (Result == string.Empty) throw new WarningException("支付失败(Result is null)!");

                        sql = string.Format("update {0}.vip_orders set status=1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}';"
                            , hc.Database, SqlValue(billid), SqlValue(Result));
                        ls_sql.AppendLine(sql);

                        //删除0元的帐户
                        sql = string.Format("delete from {0}.vip_bags where book_id='{1}' and card_money=0 and nature not in ('00','01','02');", hc.Database, str_book_id);
                        ls_sql.AppendLine(sql);

                        //查询订单状态
                        sql = string.Format("select status from {0}.vip_orders where billid='{1}'", hc.Database, SqlValue(billid));
                        Result = hc.GetString(sql);
                        if (Result != "0" && Result != "-1" && Result != "404" && Result != string.Empty)
                            throw new Exception("该订单已被其它用户修改！");


                        str_book_id = "'" + string.Join("','", parm.Select(d => SqlValue((d as xdic).GetString("book_id")))) + "'";
                        if (!hc.ExecuteSQLTransaction(ls_sql.ToString()))
                            throw new Exception(hc.ErrorMessage);
                        //更改订单中的信息T-SQL执行之后更改订单
                        sql = string.Format(
                        @"select vip_cards.card_id,vip_cards.card_face,vip_bags.* from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards where vip_bags.book_id in ({1}) and vip_cards.book_id=vip_bags.book_id"
                        , hc.Database, str_book_id);
                        Result = g.xjson.to_string(hc.GetSQLJSon(sql));
                        sql = string.Format("update {0}.vip_orders set money_info='{2}' where billid='{1}';", hc.Database, SqlValue(billid), SqlValue(Result));
                        if (!hc.ExecuteSQLTransaction(sql))
                            throw hc.ex ?? new Exception(hc.ErrorMessage);

                        //查询结果
                        sql = string.Format("select * from {0}.vip_orders where billid='{1}'", hc.Database, SqlValue(billid));
                        rows = hc.GetSQLJSon(sql);
                        if (rows.Count < 1) throw new Exception("订单读取失败!");
                        Result = g.xjson.to_string(rows[0]);
                    }
                    catch (ServerWarningException sw)
                    {
                        //更新订单为失败
                        sql = string.Format("update {0}.vip_orders set status=-1,PROCTIME=now(),PRORESULT = '{2}' where billid='{1}';", hc.Database, SqlValue(billid), sw.Message.Replace("'", "#"));
                        try { hc.ExecuteSQLTransaction(sql); }
                        catch { }
                        throw sw;
                    }
                    catch (Exception ex1)
                    {
                        Console.WriteLine(ex1.Message);
                        Console.WriteLine(ex1.StackTrace);
                        throw;
                    }
                }
            }

            return Result;
        }
        /// <summary>
        /// 按卡号或卡面号在卡账户间分摊支付金额，登记订单及卡流水
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public override object VipCardPay(object obj1)
        {
            Forest.IForestConnection hc = null;
            IEnumerable rows = null;
            decimal LongSumpay;
            decimal LongState;
            string sql = string.Empty;
            string card_id = string.Empty;
            string card_face = string.Empty;
            string ls_region = string.Empty;
            string ls_acceptid = string.Empty;
            string result = string.Empty;
            StringBuilder ls_sql = new StringBuilder();
            List<xdic> row_result = new List<xdic>();

            xdic js = obj1 as xdic;
            string Result = string.Empty;
            if (js == null) throw new ServerWarningException("请求参数错误");
            if (js["parm"] is xdic)
            {
                rows = new object[] { js["parm"] };
            }
            else if (js["parm"] is IEnumerable)
            {
                rows = js["parm"] as IEnumerable;
            }
            lock (IsOnliePayRunning)
            {
                if (this.hc != null)
                {
                    hc = this.hc;
                }
                else if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    hc = this.hc ?? new Forest.TeroConnection();
                    hc.Database = "db" + this.corpid;
                    hc.Certificate = AppSecrect;
                    (hc as Forest.TeroConnection).Open(iniFile, "CardServerInfo");
                }
                else
                {
                    hc = this.hc ?? new Forest.SQLDbConnection();
                    hc.Database = "db" + this.corpid;
                    hc.Certificate = AppSecrect;
                    hc.Open();
                }

                using (this.hc == null ? hc : null)
                {
                foreach (xdic row1 in rows)
                {
                    if (row1 == null) throw new ServerWarningException("请求参数错误!");
                    LongSumpay = row1.GetDecimal("sum_pay");
                    LongState = row1.GetDecimal("ReturnGoods");
                    if (LongSumpay <= 0) throw new ServerWarningException("支付金额错误");
                    if (LongState != 1 && LongState != -1) throw new ServerWarningException("支付方式错误!");
                    card_id = row1.GetString("card_id");
                    card_face = row1.GetString("card_face");
                    ls_region = row1.GetString("region");
                    ls_acceptid = row1.GetString("acceptid");
                    if (card_id == string.Empty && card_face == string.Empty) throw new ServerWarningException("卡号无效!");
                    sql = string.Format(
                    @"select
							            vip_bags.nd,
							            vip_bags.book_id,
							            vip_cards.card_id,
							            vip_cards.card_face,
							            vip_bags.nature,
							            vip_bags.card_money,
							            vip_bags.acceptid,
                                        (case when vip_bags.nature in ('00','01','02','05') or (ifnull(vip_bags.startdate,'1970-01-01')<=now() and ifnull(vip_bags.losedate,'2099-12-31')>=date_format(now(),'%Y-%m-%d')) then vip_bags.card_money else 0 end) as vali_money
							        from {0}.vip_bags vip_bags,{0}.vip_cards vip_cards 
							        where vip_cards.card_id like '{1}' 
							            and vip_cards.card_face like '{2}'
							            and vip_bags.book_id=vip_cards.book_id 
							            and vip_bags.acceptid like '{4}'
							            and vip_bags.state='正常'
							            and vip_bags.nature in ({3})"
                    , hc.Database, (card_id != string.Empty) ? SqlValue(card_id) : "%"
                    , (card_face != string.Empty) ? SqlValue(card_face) : "%"
                    , (ls_region != string.Empty) ? SqlInList(ls_region) : "'00','01','02'"
                    , (ls_acceptid != string.Empty) ? SqlValue(ls_acceptid) : "%");

                    List<xdic> rows1 = hc.GetSQLJSon(sql);
                    foreach (xdic item1 in rows1)
                    {
                        if (LongSumpay <= 0) break;
                        if (LongState == 1)
                        {
                            if (LongSumpay <= item1.GetDecimal("vali_money"))
                            {
                                item1["sum_pay"] = LongSumpay;
                                item1["card_money"] = item1.GetDecimal("card_money") - LongSumpay;
                                item1["state"] = "正常";
                                LongSumpay = 0;
                            }
                            else
                            {
                                item1["sum_pay"] = item1.GetString("vali_money");
                                item1["card_money"] = item1.GetDecimal("card_money") - item1.GetDecimal("vali_money");
                                item1["state"] = "正常";
                                LongSumpay = LongSumpay - item1.GetDecimal("sum_pay");
                            }
                        }
                        else
                        {
                            item1["sum_pay"] = LongSumpay;
                            item1["card_money"] = item1.GetDecimal("card_money") + LongSumpay;
                            item1["state"] = "正常";
                            LongSumpay = 0;
                        }
                    }
                    if (LongSumpay != 0) throw new ServerWarningException(card_face + "卡余额不足以完成支付!");
                    List<xdic> sel_result = rows1.FindAll(row => row.GetString("state") == "正常");
                    if (sel_result == null && !(sel_result.Count > 0)) throw new ServerWarningException(card_face + "卡余额不足以完成支付!");
                    row_result.AddRange(sel_result);
                }


                js["paytype"] = "储值卡";
                js["busdate"] = DateTime.Now;
                js["receid"] = "WX";
                js["receipt"] = js["billid"];
                js["debittype"] = "储值卡";
                js["payment"] = "现金";
                js["card_id"] = "";
                js["card_face"] = "";
                js["parm"] = g.xjson.to_string(row_result);
                js["proresult"] = g.xjson.to_string(row_result);
                js["sum_pay"] = row_result.Sum(row => row.GetDecimal("sum_pay"));
                js["resume"] = "消费";
                js["status"] = 0;
                sql = ForestJson.to_sql(js, hc.Database + ".vip_orders"
                    , ""
                    , ""
                    , "billid...."
                    , ";");
                ls_sql.AppendLine(sql);

                sql = ForestJson.to_updatesql(row_result, hc.Database + ".vip_bags", "nd"
                    , "card_money"
                    , ""
                    , ";");
                ls_sql.AppendLine(sql);

                foreach (g.xdic item1 in row_result)
                {
                    item1["busdate"] = js["busdate"];
                    item1["resume"] = js["resume"];
                    item1["sum_sell"] = 0;
                    item1["money"] = item1["sum_pay"];
                    item1["state"] = -1;//会员消费统一为-1
                    item1["organ"] = js["organ"];
                    item1["posid"] = js["posid"];
                    item1["receid"] = js["receid"];
                    item1["receipt"] = js["receipt"];
                    item1["orderid"] = js["billid"];
                    item1["kd"] = Forest.base_function.GenerateGUID().ToLower();
                }
                sql = ForestJson.to_sql(row_result, hc.Database + ".vip_card_jns"
                    , ""
                    , "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd"
                    , ""
                    , ";");
                ls_sql.AppendLine(sql);
                //注意行对象
                if (!hc.ExecuteSQLTransaction(ls_sql.ToString())) throw hc.ex;
                }
            }
            return js;
        }
        /// <summary>
        /// 微卡券核销
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object WkqOnlinePay(g.xdic js)
        {
            xdic row = new xdic();
            string cardnum = string.Empty;
            string sql = string.Empty;
            StringBuilder ls_sql = new StringBuilder();
            string where = string.Empty;
            decimal ld_sum_sell = 0;
            string nature = string.Empty;
            string ls_card_type = string.Empty;
            string ls_type = string.Empty;
            decimal ld_long_money;
            decimal ld_card_money;
            decimal ld_ContraintPrice = 0;
            decimal ld_sum_price;
            decimal ld_amount;

            if (hc == null)
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    hc = new Forest.TeroConnection();
                    hc.Database = "db" + this.corpid;
                    hc.Certificate = AppSecrect;
                    (hc as Forest.TeroConnection).Open(iniFile, "CardServerInfo");
                }
                else
                {
                    hc = new Forest.SQLDbConnection();
                    hc.Database = "db" + this.corpid;
                    hc.Certificate = AppSecrect;
                    hc.Open(iniFile, "Main");
                }
            }

            lock (IsOnliePayRunning) using (this.hc)
            {
                cardnum = js.GetString("coupon") == string.Empty ? js.GetString("ScanPayNo") : js.GetString("coupon");

                where = string.Format("select * from {0}.wkq_list where card_num='{1}'", hc.Database, SqlValue(cardnum));
                List<xdic> rows = hc.GetSQLJSon(where);

                if (rows == null || !(rows.Count > 0))
                {
                    row["sub_msg"] = "无效的微卡券号码!";
                }
                else if (rows[0].GetDateTime("enddate") < DateTime.Today)
                {
                    row["sub_msg"] = "该张卡券已过期!";
                }
                else if (rows[0].GetDateTime("startdate") > DateTime.Today)
                {
                    row["sub_msg"] = "该券未到使期!";
                }
                else if (rows[0].GetString("state") != "正常")
                {
                    row["sub_msg"] = "该券状态为:" + rows[0].GetString("state") + ",不允许继续!";
                }
                else
                {
                    //查询消费规制和消费规则&type:{"系统卡券","组合卡券"},&nature:"代金券,折扣券"
                    where = string.Format("select id,nature,ifnull(sum_sell,0) as sum_sell,type,card_money from {0}.wkq_type where id='{1}'", hc.Database, SqlValue(rows[0].GetString("card_type")));
                    List<xdic> rows1 = hc.GetSQLJSon(where);
                    if (rows1 == null || !(rows1.Count > 0))
                    {
                        row["sub_msg"] = "券类型无效!";
                    }
                    else
                    {
                        xdic row1 = rows1[0];
                        nature = row1.GetString("nature");
                        ld_sum_sell = row1.GetDecimal("sum_sell");
                        ls_type = row1.GetString("type");
                        ld_long_money = row1.GetDecimal("card_money");
                        if (ls_type != "系统卡券")
                        {
                            row["sub_msg"] = "该券为" + ls_type + ",请通过正确方式核销!";
                        }
                        else
                        {
                            if (js["salestender"] != null && js["salestender"] is object[] )
                            {
                                var array_stender = (js["salestender"] as object[]).Where(row2 => (row2 as xdic).GetString("payment") == "微卡券");
                                if (array_stender != null && array_stender.Count() > 0)
                                {
                                    var groups = array_stender.GroupBy(row2 => new Tuple<string>((row2 as xdic).GetString("cardtype")));
                                    ls_card_type = "'" + string.Join("','", groups.Select(row2 => SqlValue(row2.Key.Item1)))+"'";
                                    
                                    where = string.Format("select id,nature,ifnull(sum_sell,0) as sum_sell,type,card_money from {0}.wkq_type where id in ({1})", hc.Database, ls_card_type);
                                    rows1 = hc.GetSQLJSon(where);

                                    foreach (var group in groups)
                                    {
                                        xdic row2 = rows1.FirstOrDefault(row3 => row3.GetString("id") == group.Key.Item1);
                                        if (row2 == null || row2.GetDecimal("card_money") == 0) continue;
                                        ld_amount = array_stender.Sum(row3 => (row3 as xdic).GetString("cardtype") == row2.GetString("id") ? (row3 as xdic).GetDecimal("sum_sell") : 0);
                                        ld_card_money = ld_amount / row2.GetDecimal("card_money") * row2.GetDecimal("sum_sell");
                                        ld_ContraintPrice += ld_card_money;
                                    }
                                }
                                ld_amount = array_stender.Sum(row3 => (row3 as xdic).GetString("cardtype") == row1.GetString("id") ? (row3 as xdic).GetDecimal("sum_sell") : 0);
                            }
                            ld_sum_price = js.GetDecimal("pay_total");
                            if (ld_sum_price <= 0)
                            {
                                var items = js["salesitems"] as object[];
                                if (items != null && items.Length > 0)
                                    ld_sum_price = items.Sum((row2) => (row2 as xdic).GetDecimal("sum_sell"));
                            }
                            if (ld_sum_price <= 0)
                            {
                                ld_sum_price = js.GetDecimal("sum_sell") > 0 ? js.GetDecimal("sum_sell") : js.GetDecimal("total");
                            }
                            if (ld_sum_price < ld_sum_sell)
                            {
                                row["sub_msg"] = "该券需要满" + ld_sum_sell.ToString("0.00") + "才可使用!";
                                row["message"] = row["sub_msg"];
                            }
                            else if (ld_long_money > 0 && (ld_sum_price - ld_ContraintPrice < ld_sum_sell))
                            {
                                Console.WriteLine("ld_total:{0},ld_sum_price:{1},ld_sum_sell:{2}", ld_sum_price, ld_ContraintPrice, ld_sum_sell);
                                row["sub_msg"] = "该券每消费" + ld_sum_sell.ToString("0.00") + "才可使用1张券!";
                                row["message"] = row["sub_msg"];
                            }
                            else
                            {
                                //查询此票是否在account_wkq,if state!='正常', //state=-1
                                where = string.Format("select 1 from {0}.account_wkq where card_num='{1}' and state=-1", hc.Database, SqlValue(cardnum));
                                if (hc.GetString(where) == "1")
                                {
                                    row["sub_msg"] = "该券已使用,不允许重复使用!";
                                    row["message"] = row["sub_msg"];
                                }
                                else
                                {
                                    row = rows[0];
                                    row["busdate"] = DateTime.Now;
                                    row["billid"] = js.GetString("billid");
                                    row["resume"] = js.GetString("resume");
                                    row["nature"] = "";
                                    row["acceptid"] = "";
                                    row["sum_sell"] = 0;
                                    row["money"] = row["card_money"];
                                    row["state"] = -1;
                                    row["organ"] = js["organ"];
                                    row["depart"] = js["depart"];
                                    row["posid"] = js["posid"];
                                    row["receid"] = js["receid"];
                                    row["receipt"] = js["receipt"];
                                    row["orderid"] = js["billid"];
                                    row["kd"] = Forest.base_function.GenerateGUID().ToLower();
                                    row["total_amount"] = row["card_money"];
                                    sql = ForestJson.to_sql(row, hc.Database + ".account_wkq"
                                        , ""
                                        , "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd"
                                        , ""
                                        , ";");
                                    ls_sql.AppendLine(sql);

                                    sql = string.Format("update {0}.wkq_list set state='已核销',xfdate=now() where card_num='{1}';", hc.Database, SqlValue(cardnum));
                                    ls_sql.AppendLine(sql);

                                    if (!hc.ExecuteSQLTransaction(ls_sql.ToString()))
                                        throw new Exception(hc.ErrorMessage);

                                    row["code"] = "SUCCESS";
                                    row["Status"] = "00";
                                    row["order_status"] = "SUCCESS";
                                    row["trade_status"] = "TRADE_SUCCESS";
                                    row["cur_pay"] = row["card_money"];
                                    return row;
                                }
                            }
                        }
                    }
                }
                row["code"] = "ORDER_FAIL";
                row["order_status"] = "ORDER_FAIL";
                row["trade_status"] = "ORDER_FAIL";
                return row;
            }
        }

        private static string SqlValue(string value)
        {
            if (value == null) return string.Empty;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        private static string SqlInList(string value)
        {
            return "'" + string.Join("','", value.Split(',').Select(s => SqlValue(s.Trim().Trim('\'')))) + "'";
        }
    }
}
