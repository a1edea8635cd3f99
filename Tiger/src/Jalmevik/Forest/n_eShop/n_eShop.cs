/*
 * Defines the base class for online-shop interfaces. A static factory maps a shop-type name to a
 * subclass and creates it by reflection, and the subclass then overrides the many virtual hooks,
 * most of which do nothing by default. PostToServer uploads data: for each item in SendItems it
 * gets SQL from the exchange object chosen by MisType, rewrites column aliases, lets hooks add
 * columns and conditions, reads the rows and hands them to StartProcess in batches.
 * ReceiveFromServer downloads data: it turns each item's received objects into replace statements
 * and runs them in one transaction per item. Assigning sys_token runs Init, and sqlconn must be
 * set before either flow runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections;

using System.Data.SqlClient;
using System.Web;
using System.Runtime.Remoting.Lifetime;
using System.ServiceProcess;

using g;
using Sybase.DataWindow;
using System.Text.RegularExpressions;

namespace Jalmevik.Forest.n_eShop
{
    /// <summary>
    /// 网店接口对象
    /// </summary>
    public class n_eShop : HttpInterface, System.IDisposable ,ICommodityPriceTag
    {
        public String wxid { get; set; }
        public String ActionList { get; set; }
        /// <summary>
        /// The setter stores the value and then calls Init, so each assignment (even of the same
        /// dictionary) re-runs the subclass setup.
        /// </summary>
        public xdic sys_token
        {
            get { return this.__sys_token; }
            set { this.__sys_token = value; this.Init();  }
        }
        /// <summary>
        /// 公司代码
        /// </summary>
        public string corpid=string.Empty;
        /// <summary>
        /// 机构代码
        /// </summary>
        public string organ=string.Empty;
        /// <summary>
        /// 调用这台机器的收银机代码
        /// </summary>
        public string centerid=string.Empty;
        /// <summary>
        /// 上传数据字典
        /// </summary>
        public string SendItems=string.Empty;
        /// <summary>
        /// 下载对象集合
        /// </summary>
        public string ReceiveItems=string.Empty;        
        public string parm=string.Empty;
        /// <summary>
        /// upotp
        /// </summary>
        public xdic AddColumn = null;

        /// <summary>
        /// 网点类型,用以标示对应对象(集合)
        /// </summary>
        public string eShopType = string.Empty;
        /// <summary>
        /// 网点对外访问平台的地址
        /// </summary>
        public string eShopHost=string.Empty;
        /// <summary>
        /// 收银系统类型
        /// </summary>
        public string MisType=string.Empty;
        /// <summary>
        /// 交换服务器地址,请求报文调用的远程平台地址
        /// </summary>
        public string ServerHost = string.Empty;
        /// <summary>
        /// 批量传输时每次传输的记录数
        /// </summary>
        public int rows = 500;
        public string Appid = string.Empty;
        public string appSecret = string.Empty;
        public string Token = string.Empty;
        public string Store_ID = string.Empty;

        /// <summary>
        /// Used by PostToServer, ReceiveFromServer and the configuration read in uf_autointegral.
        /// In PostToServer, a SQLDbConnection combined with a null CreateDataJson result sends the
        /// item through the data-reader path instead of GetSQLJSon.
        /// </summary>
        public IForestConnection sqlconn = null;
        /// <summary>
        /// 上传下载配置
        /// </summary>
        public xdicstring sys_config = null;
        public xdic config = new xdic();

        private xdic __sys_token = null;
                
        /// <summary>
        /// Passed as the second argument to GetSQLJSon when PostToServer reads rows through a
        /// connection that is not a SQLDbConnection.
        /// </summary>
        public xdic cfg = null;

        /// <summary>
        /// sql中价格定义模式,只对上传商品规则有效
        /// </summary>
        public string eShopPriceMode=string.Empty;

        public n_eShop()
        {
        }

        /// <summary>
        /// 创建一个shoptype对应的接口类
        /// </summary>
        /// <param name="as_shoptype">与ZLY管理中的名称保持一致</param>
        /// <returns></returns>
        public static n_eShop CreateInterFace(string as_shoptype,string as_mis="")
        {
            // Several aliases can map to one class. A name with no case leaves className empty,
            // and the method returns null. Creation errors go to the console and also give null.
            // MisType is set only on an instance that was created.
            string className = string.Empty;
            n_eShop shop = null;
            System.Runtime.Remoting.ObjectHandle handle=null;

            // The name is lowercased before matching, so ASCII names such as "jalmevik" match in
            // any letter case. A null as_shoptype throws NullReferenceException here.
            switch (as_shoptype.ToLower())
            {
                case "jalmevik":
                case "正禾软件":
                case "正禾商城":
                case "正禾云平台":
                case "正禾开放平台":
                    className = "n_eShop_prinelix";
                    break;
                case "京东":
                    className = "n_eShop_jd";
                    break;
                case "中联园":
                case "微分金":
                case "世统":
                    className = "n_eShop_zly";
                    break;
                case "懒人屋":
                    className = "n_eShop_lrw";
                    break;
                case "大智企业":
                    className = "n_eShop_dzqy";
                    break;
                case "线上客":
                case "线上客信息":
                    className = "n_eShop_xsk";
                    break;
                case "淼迈云":
                    className = "n_eShop_mmy";
                    break;
                case "爱买特":
                    className = "n_eShop_amt";
                    break;
                case "三本信息":
                    className = "n_eShop_sbxx";
                    break;
                case "合汇世纪":
                case "合汇世纪推送":
                    className = "Jalmevik.Forest.wms.n_wms_hhsj";
                    break;
                case "会兴通":
                    className = "n_eShop_hxt";
                    break;
                case "赢智通":
                    className = "n_eShop_yzt";
                    break;
                case "麦生生":
                case "成都麦生生":
                    className = "n_eShop_lorrevex";
                    break;
                case "万福汇":
                    className = "n_eShop_wfh";
                    break;
                case "正禾fox":
                case "正禾Fox":
                    className = "n_eShop_fox";
                    break;
                case "上海富必达":
                case "富必达":
                    className = "n_eShop_fbd";
                    break;
                case "四川燃界科技":
                case "四川燃界":
                case "燃界科技":
                    className = "n_eShop_rjkj";
                    break;
                case "正禾点餐":
                    className = "n_eShop_zgcode";
                    break;
            }
            if (className != string.Empty)
            {
                try
                {
                    // Names that already contain the namespace root are used as given. Other names
                    // are resolved inside Jalmevik.Forest.n_eShop. A null assembly name makes
                    // Activator look in the calling assembly.
                    handle = Activator.CreateInstance(null, (className.IndexOf("Jalmevik")>=0?"":"Jalmevik.Forest.n_eShop.")+className);
                    object obj = handle.Unwrap();
                    // The type check returns null for a class that does not derive from n_eShop,
                    // instead of throwing a cast exception.
                    if (obj is n_eShop)
                    {
                        shop = obj as n_eShop;
                        shop.MisType = as_mis;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            return shop;
        }

        public virtual void Init()
        {
        }

        public virtual void Auth()
        {

        }

        public virtual string GetActionList()
        {
            return ActionList;
        }

        public virtual void BeforDataPost()
        {
        }

        /// <summary>
        /// 数据推送的主流程
        /// </summary>
        /// <param name="as_lastdate">上次推送的时间点</param>
        public virtual void PostToServer(string as_lastdate)
        {
            // Empty entries from doubled or trailing commas are skipped in the loop.
            string[] parr = SendItems.Split(',');
            string sql = string.Empty;
            xdic dicParm = new xdic();
            string sqlread = string.Empty;
            string column = string.Empty;
            string condition = string.Empty;
            int readrows = 0;
            int ai_from = 0;

            Jalmevik.Forest.Tools.ShopExchange.ShopExchange sw = Jalmevik.Forest.Tools.ShopExchange.ShopExchange.GetShopExchange(this.MisType)
                as Jalmevik.Forest.Tools.ShopExchange.ShopExchange;
            // With no exchange object for MisType the upload stops before BeforDataPost runs, and
            // no item is processed.
            if (sw == null) return;

            // Runs once per upload, before any item.
            this.BeforDataPost();

            sw.sys_config = this.sys_config;
            sw.corpid = this.corpid;
            sw.organ = this.organ;

            foreach (string ls_item in parr)
            {
                if (ls_item == string.Empty)
                {
                    continue;
                }
                sql = sw.
                    GetUpDataToServerSyntax(ls_item, as_lastdate);
                dicParm = this.CreateParmJson(ls_item);
                // Aliases are rewritten only when the subclass returns a mapping and the exchange
                // object returned SQL for the item.
                if (dicParm != null && sql != string.Empty)
                {
                    // Dots and asterisks are swapped out so that a qualified column such as
                    // "commodity.code" appears as "commodity#code" and can be matched by the
                    // "#key,\r\n" pattern below. Example with key "code" and value "goods_no":
                    // "commodity.code,\r\n" becomes "commodity#code as goods_no,\r\n" and is
                    // restored to "commodity.code as goods_no,\r\n". An existing " as code" alias
                    // is rewritten to " as goods_no".
                    sql=sql.Replace(".", "#");
                    sql=sql.Replace("*", "×");
                    foreach ( KeyValuePair<string,object> kp in dicParm)
                    {
                        sqlread = " as "+kp.Key;
                        column = " as "+kp.Value.ToString();
                        sql=Regex.Replace(sql, sqlread, column, RegexOptions.IgnoreCase);
                        sqlread = "#"+kp.Key+",\r\n";
                        column = "#"+kp.Key+" as "+kp.Value.ToString()+",\r\n";
                        sql=Regex.Replace(sql, sqlread, column, RegexOptions.IgnoreCase);
                    }
                    sql=sql.Replace("#",".").Replace("×","*");
                }                
                // upotp
                if (AddColumn != null)
                {
                    // Extra column text for this item is inserted before every line that starts
                    // with "from " (case-insensitive), so it becomes more select-list columns. The
                    // match only works when the SQL uses CRLF line breaks.
                    column = AddColumn.GetString(ls_item);
                    if (column != string.Empty)
                        sql=Regex.Replace(sql, "\r\nfrom ", ",\r\n"+column+"\r\nfrom ", RegexOptions.IgnoreCase);
                }

                // A non-empty condition from the subclass is merged into the statement by
                // base_function.gf_add_where.
                condition = this.GetOtherCondition(ls_item);
                if (condition != string.Empty)
                    sql = base_function.gf_add_where(sql, condition);
                // ReplaceSQL runs last, after aliases, extra columns and conditions, so it sees
                // the final text. Returning an empty string skips the item.
                sql=this.ReplaceSQL(ls_item, sql, as_lastdate);
                if (sql == string.Empty)
                {
                    Console.WriteLine(ls_item + "(" + as_lastdate + ")  ReplaceSQL返回sql为空！");
                    continue;
                }

                // Rows come from the CreateDataJson hook first. If that gives null on a connection
                // that is not a SQLDbConnection, they come from GetSQLJSon. If it is still null,
                // the reader branch below runs.
                List<xdic> listData = this.CreateDataJson(ls_item, sql);
                if (listData == null && !(this.sqlconn is SQLDbConnection))
                    listData = sqlconn.GetSQLJSon(sql, cfg);

                // A batch size of zero or less from the hook falls back to rows, which defaults to
                // 500.
                readrows = this.GetItemRowCount(ls_item);
                if (readrows <= 0) readrows = this.rows;

                if (listData != null)
                {
                    ai_from = 0;
                    // The loop condition never changes inside the loop, so the exit is the empty
                    // page. Example with 1200 rows and batches of 500: pages of 500, 500 and 200
                    // are processed, then the fourth page is empty and the loop breaks.
                    // StartProcess receives a deferred Skip/Take query over listData, not a copied
                    // list.
                    while (listData != null && listData.Count > 0)
                    {
                        IEnumerable<xdic> dataPortion = listData.Skip(ai_from).Take(readrows);
                        if (dataPortion == null || dataPortion.Count() == 0)
                        {
                            break;
                        }
                        if (dataPortion != null && dataPortion.Count() > 0)
                            this.StartProcess(ls_item, dataPortion);
                        ai_from += readrows;
                    }
                }
                else
                {
                    Console.WriteLine("GetReader....................");
                    // Each record is copied into a dictionary keyed by column name. After every
                    // readrows records the batch is sent and a new list is started, so a list
                    // already passed to StartProcess is never added to again. Example: 1200
                    // records with batches of 500 flush at 500 and 1000, and the last 200 flush
                    // after the loop.
                    using (System.Data.IDataReader dr = (this.sqlconn as SQLDbConnection).GetReader(sql))
                    {
                        ai_from = 0;
                        listData = new List<xdic>();
                        while (dr.Read())
                        {
                            xdic dic = new xdic();
                            for (int li = 0; li < dr.FieldCount; li++)
                            {
                                dic[dr.GetName(li)] = dr[li];
                            }
                            ai_from ++;
                            listData.Add(dic);
                            if (ai_from % readrows == 0)
                            {
                                this.StartProcess(ls_item, listData);
                                listData = new List<xdic>();
                            }
                        }
                        if (listData!=null && listData.Count>0)                        
                            this.StartProcess(ls_item, listData);
                    }
                }
            }
        }

        /// <summary>
        /// 从服务端接收并处理
        /// </summary>
        /// <param name="as_lastdate"></param>
        /// <param name="as_nowdate"></param>
        public virtual void ReceiveFromServer(string as_lastdate, string as_nowdate)
        {
            string sql = string.Empty;
            string results = string.Empty;
            string excpmessage = string.Empty;
            
            StringBuilder sqlcmd = new StringBuilder();

            xdic dicparm = new xdic();

            // These two dates are passed unchanged to StartReceive for every item.
            dicparm["startdate"] = as_lastdate;
            dicparm["enddate"] = as_nowdate;

            // For this one corpid value the item name is removed from the field itself, so the
            // change lasts for later calls. The empty entry it leaves is skipped by the loop.
            if(corpid=="501970") ReceiveItems = ReceiveItems.Replace("account_integral","");

            string[] parr = ReceiveItems.Split(',');
            foreach (string ls_item in parr)
            {
                excpmessage = string.Empty;
                if (ls_item == string.Empty)
                {
                    continue;
                }
                // Only a List<object> result is used. Any other type, including List<xdic>,
                // becomes null through the "as" cast, and the item is skipped.
                List<object> listrs = StartReceive(ls_item, dicparm) as List<object>;
                if (listrs == null || listrs.Count<1)
                {
                    continue;
                }
                sqlcmd = new StringBuilder();
                // The query collects the target table's column names as "name," pieces. For the
                // two sales items the FItemID and FNumber columns are left out. The item
                // sell_waste_wmdd reads and writes the sell_waste_day table.
                switch (ls_item)
                {
                    case "sell_waste_day":
                    case "sell_waste_wmdd":
                        sql = "select concat(name,',') from syscolumns where tbname='{0}' and name not in ('FItemID','FNumber')";
                        break;
                    default:
                        sql = "select concat(name,',') from syscolumns where tbname='{0}'";
                        break;
                }                
                sql = string.Format(sql, ls_item=="sell_waste_wmdd" ? "sell_waste_day" : ls_item);
                results = sqlconn.GetSQLResult(sql).Replace("\r\n","").Replace("\n","");

                // ForestJson.to_sql turns each received object into one statement, using the table
                // name, the "replace"/mariadb option string, the column list read above and ";" as
                // the separator.
                foreach (object obj in listrs)
                {
                    switch (ls_item)
                    {
                        case "sell_waste_wmdd":                            
                            sql = ForestJson.to_sql(obj, "sell_waste_day", "insertfs=replace&dbms=mariadb", results, "", ";", 0);
                            break;
                        default:
                            sql = ForestJson.to_sql(obj, ls_item, "insertfs=replace&dbms=mariadb", results, "", ";", 0);
                            break;
                    }
                    if (sql.Length > 10)    //有可能转换不成功
                        sqlcmd.AppendLine(sql);
                }
                //统一附加的数据
                sql = GetReceiveOtherResult(ls_item);
                if (sql != null && sql != string.Empty) sqlcmd.Append(sql);
                // Nothing is executed or logged when no usable statement was produced.
                if (sqlcmd.Length > 10)
                {
                    try
                    {
                        // A false result is turned into the connection's stored exception. It is
                        // rethrown from the catch, so a failing item stops all the items after it.
                        if (!sqlconn.ExecuteSQLTransaction(sqlcmd.ToString()))
                            throw sqlconn.ex;
                    }
                    catch (Exception ex)
                    {
                        excpmessage = ex.Message+"\r\n"+ex.StackTrace;
                        throw ex;                    
                    }
                    finally
                    {
                        // A log file under Temp, named after the item and a millisecond timestamp,
                        // records the received data, any error text and the SQL, whether or not
                        // the execution succeeded. Errors while writing the log are ignored.
                        try
                        {
                            File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\rec_" + ls_item + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt", 
                                g.xjson.to_string(listrs) + "\r\n\r\n" + excpmessage + "\r\n\r\n" + sqlcmd.ToString(), Encoding.Default);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Returning null leaves the exchange SQL's aliases unchanged.
        /// </summary>
        public virtual xdic CreateParmJson(string as_item)
        {
            return null;
        }

        /// <summary>
        /// Returning null makes PostToServer read the rows through sqlconn itself.
        /// </summary>
        public virtual List<xdic> CreateDataJson(string as_item, string as_sql)
        {
            return null;
        }

        /// <summary>
        /// Called once per batch during upload. The default ignores the data.
        /// </summary>
        public virtual object StartProcess(string as_item, object obj)
        {
            return null;
        }

        /// <summary>
        /// Returning null, or anything that is not a List&lt;object&gt;, makes ReceiveFromServer
        /// skip the item.
        /// </summary>
        public virtual object StartReceive(string as_item, object obj)
        {
            return null;
        }

        public virtual string GetInterUrl(string as_item)
        {
            return string.Empty;
        }

        public virtual string GenerateSign(xdic dic, string ls_appSecret)
        {
            return string.Empty;
        }

        /// <summary>
        /// An empty result adds no condition to the upload SQL.
        /// </summary>
        public virtual string GetOtherCondition(string as_item)
        {
            return string.Empty;
        }

        //sql执行前处理
        public virtual string ReplaceSQL(string as_item, string as_sql, string as_lastdate)
        {
            return as_sql;
        }

        /// <summary>
        /// Zero or less means the default batch size in rows is used.
        /// </summary>
        public virtual int GetItemRowCount(string as_item)
        {
            return 0;
        }

        /// <summary>
        /// An empty result appends nothing to the item's transaction.
        /// </summary>
        public virtual string GetReceiveOtherResult(string as_item)
        {
            return string.Empty;
        }



        /// <summary>
        /// 请求处理报文根据网店平台的格式转换成我方处理的json报文,如果不需要转换  可直接 return dicrequest,如果出现异常也可 以字典方式返回errcode信息
        /// </summary>
        /// <param name="dicrequest">原始请求报文<网店平台的格式></param>
        /// <returns>字典数据格式</returns>
        public virtual xdic CreateRequestParm(xdic dicrequest,string as_func="")
        {
            // The same instance is returned, so the caller's later changes also affect the
            // original request.
            xdic dicrs = dicrequest;
            return dicrs;
        }

        /// <summary>
        /// 返回处理对象
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object CreateResponse(object obj1,string as_type="",string as_ticks="")
        {
            // Wraps obj1 under "resData". The as_type and as_ticks arguments are not used.
            xdic dicrs = new xdic();
            dicrs["resData"] = obj1;
            return dicrs;
        }

        /// <summary>
        /// 推送消费记录
        /// </summary>
        /// <returns></returns>
        public virtual object PushIntegralInfo(object obj1)
        {
            return null;
        }
        public virtual object PushAccountCardInfo(object obj1)
        {
            return null;
        }
        public virtual object PushReceiptInfo(object obj1)
        {
            return null;
        }

        public virtual string GetCondition(string as_type)
        {
            return string.Empty;
        }

        public virtual void CheckSign(xdic rq, string as_appsecret, string as_sign)
        {

        }

        public virtual object CreateResponseSign(object rs, string as_appsecret="", string as_parm="")
        {
            return null;
        }

        public virtual object GetWebOrderInfo(IForestConnection sc, xdic rq)
        {
            return null;
        }

        public virtual object SaveTransLog(object obj)
        {
            return null;
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the value stays inside a single-quoted literal
        /// in the SQL below. Examples: O'Brien becomes O''Brien, and a\b becomes a\\b. A null value
        /// stays null, and string.Format then inserts it as an empty string.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            if (value == null) return null;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// 获取商品对接口所需的字典数据
        /// </summary>
        /// <param name="sqlca">连接</param>
        /// <param name="ls_organ"></param>
        /// <param name="ls_code"></param>
        /// <param name="ls_barcode"></param>
        /// <param name="ld_amount"></param>
        /// <param name="isPlu"></param>
        /// <returns></returns>
        public virtual object GetCommodityInfo(IForestConnection sqlca, string ls_organ, string ls_code, string ls_barcode, decimal ld_amount, int isPlu)
        {
            string ls_sql = string.Empty;

            // Returns one row for each sell_data record of the code in the organ, or in this.organ
            // when ls_organ is empty. A store price, member price or nature that is missing or not
            // positive falls back to the commodity's own value. stock_amou adds the floored stock
            // of codes linked through commodity_chi (divided by the link amount) to the code's own
            // stock. It then subtracts sell_waste_day amounts of the listed types for the code and
            // for linked ids (times the link amount). Each ifnull turns an empty subquery into 0,
            // so own stock 10 with 3 sold gives 7.
            ls_sql = string.Format(
                    @"select 
						sell_data.organ,
						commodity.code,
						(case when ifnull(commodity.main_barcode,'')='' then commodity.code else commodity.main_barcode end) as main_barcode,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.costprice,
						(case when ifnull(sell_data.price,0)<=0 then commodity.price else sell_data.price end) as price,
						(case when ifnull(sell_data.memprice,0)<=0 then commodity.memprice else sell_data.memprice end) as memprice,
						(case when ifnull(sell_data.nature,'')='' then commodity.nature else sell_data.nature end) as nature,
						ifnull((select floor(sum(cur_stock.amount) / commodity_chi.amount) from cur_stock,commodity_chi where commodity_chi.id='{0}' and cur_stock.code=commodity_chi.code and cur_stock.organ='{1}' limit 1),0)
							+ ifnull((select sum(amount) from cur_stock where cur_stock.code='{0}' and cur_stock.organ='{1}'),0)
							- ifnull((select sum(sell_waste_day.amount) from sell_waste_day,sys_depart where sell_waste_day.code='{0}' and sys_depart.organ='{1}' and sys_depart.code=sell_waste_day.depart and sell_waste_day.type in ('单品销售','退货','更正','赠送') and commodity.nature in ('单品','散货','组装商品')),0)
							- ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi,sys_depart where commodity_chi.code='{0}' and sell_waste_day.code=commodity_chi.id and sys_depart.organ='{1}' and sell_waste_day.depart=sys_depart.code and sell_waste_day.type in ('单品销售','退货','更正','赠送')),0)  as stock_amou
					from commodity,sell_data
					where commodity.code='{0}'
						and sell_data.code='{0}'
						and sell_data.organ='{1}'"
                , EscapeSqlValue(ls_code), EscapeSqlValue(ls_organ == string.Empty ? this.organ : ls_organ)
            );

            // Runs on the connection passed in, not on sqlconn.
            List<xdic> lstrs = sqlca.GetSQLJSon(ls_sql);

            return lstrs;
        }

        /// <summary>
        /// 可根据网店对接口的需求，把不在通用对象（例如commodityinfo,commodityplu,commodityclass）的对象数据添加
        /// </summary>
        /// <param name="ls_code"></param>
        /// <param name="ls_organ"></param>
        /// <returns></returns>
        public virtual object GetCommodityExInfo(IForestConnection sqlca , string ls_code, string ls_organ)
        {
            return null;
        }

        /// <summary>
        /// The configuration flag is read through this.sqlconn, while the sales query and the write
        /// use scc. A failed read leaves the flag empty, so only the two listed corpid values then
        /// enable the step.
        /// </summary>
        public virtual void uf_autointegral(SQLDbConnection scc)
        {
            string ls_sql = string.Empty;
            string ls_auto = string.Empty;

            // 自动积分，根据参数配置来实现
            ls_sql = @"select 1 from system_config where code='eShopIntegral' and message='YES'";

            try
            {
                ls_auto = this.sqlconn.GetString(ls_sql);
            }
            catch
            {
            }

            if (
                (
                ls_auto == "1" 
                || corpid == "502306"
                ) || corpid=="502322"
                )
            {
                ls_sql = @"select
	sell_waste_day.selldate as busdate,
	vip_cards.book_id,
	vip_cards.card_id,
	sell_waste_day.card_face,
	(select message from system_config where code='MS') as organ,
	'' as depart,
	sell_waste_day.receipt as orderid,
	sell_waste_day.receipt as billid,
	'' as code,
	sell_waste_day.nd as line_code,
	'自动积分' as resume,
	sell_waste_day.sum_sell as sum_price,
	(case when ifnull(vip_integral_set.integral_line,0)=0 then 0 else sell_waste_day.sum_sell / vip_integral_set.integral_line * vip_integral_set.integral end)  as integral,
	1 as state,
	sell_waste_day.posid,
	sell_waste_day.receid,
	sell_waste_day.receipt,
	(select message from system_config where code='MS') as organ_code,
	sell_waste_day.receipt as kd
from sell_waste_day inner join vip_cards on vip_cards.card_face=sell_waste_day.card_face
	INNER JOIN commodity ON commodity.code=sell_waste_day.code
	LEFT JOIN vip_integral_set ON commodity.sort LIKE CONCAT(vip_integral_set.sort,'%')
where 
	sell_waste_day.selldate>=date_add(now(),interval -3 day)
	and sell_waste_day.receid='网上商城'
	and sell_waste_day.type IN ('单品销售','退货')
	and not exists(select 1 from account_integral where account_integral.busdate>=date_add(now(),interval -4 day) and account_integral.kd=sell_waste_day.receipt)
ORDER BY sell_waste_day.posid,sell_waste_day.receipt,LENGTH(vip_integral_set.sort) desc
	;";

                List<xdic> data = scc.GetSQLJSon(ls_sql);
                // One group per till and receipt. The rows of each group are collected again
                // below, matching billid, which holds the same receipt value.
                var result = data
                                .GroupBy(row => new Tuple<string, string>(row.GetString("posid"), row.GetString("receipt")))
                                .ToList();
                List<xdic> list = new List<xdic>();

                foreach (var group in result)
                {
                    List<xdic> list1 = data.FindAll(row => row.GetString("posid") == group.Key.Item1 && row.GetString("billid") == group.Key.Item2);
                    List<xdic> session = new List<xdic>();
                    foreach (xdic item in list1)
                    {
                        // Only the first row for each article line is kept. Rows are ordered by
                        // rule length, so this keeps the row with the most specific rule.
                        if (session.Exists(row => row.GetString("line_code") == item.GetString("line_code")))
                        {
                            continue;
                        }
                        else
                            session.Add(item);
                    }

                    xdic row1 = session.FirstOrDefault();
                    // The first kept row is changed in place to become the receipt's record:
                    // earliest date, and sums over the kept lines only. Example: lines worth 5 and
                    // 3 points give 8.
                    row1["busdate"] = session.Min(row => row.GetDateTime("busdate"));
                    row1["sum_price"] = session.Sum(row => row.GetDecimal("sum_price"));
                    row1["integral"] = session.Sum(row => row.GetDecimal("integral"));
                    list.Add(row1);
                }

                if (list != null && list.Count > 0)
                {
                    // All receipt records are written to account_integral in one transaction with
                    // the listed columns. The kd value they store is what the NOT EXISTS check
                    // uses, so these receipts are not selected again during the four-day window.
                    ls_sql = ForestJson.to_sql(list, "account_integral", "replace"
                        , "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd"
                        , "", ";"
                        , 0
                        );
                    scc.ExecuteTransaction(ls_sql);
                }
            }
        }

        /// <summary>
        /// Default returns null.
        /// </summary>
        public virtual object GetCardMoney(object obj)
        {
            return null;
        }

        /// <summary>
        /// 回写订单状态(核销)。基类不对接平台，原样返回。
        /// </summary>
        public virtual List<xdic> UpdateOrderStatus(List<xdic> list)
        {
            return list;
        }

        #region IDisposable 成员

        /// <summary>
        /// Releases nothing. The interface is implemented so instances can be used in a using
        /// block.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }

    class n_eShop_elm : n_eShop
    {
        public n_eShop_elm()
        {

        }

        /// <summary>
        /// Builds a request dictionary with a command name, a version, a timestamp and a nonce from
        /// xapi, a source field and an empty body.
        /// </summary>
        void push_comm()
        {
            xdic dic = new xdic();
            dic["cmd"] = "me.ele.retail:batch.sku.create-3";
            dic["version"] = "2";
            dic["timestamp"] = xapi.timestamp();
            dic["ticket"] = xapi.nonce();
            dic["source"] = "YOUR_SOURCE_ID";
            dic["body"] = "";
        }
    }
}
