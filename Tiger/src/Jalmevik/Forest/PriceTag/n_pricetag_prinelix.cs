/*
 * Pushes recently changed goods data from the central database straight into the local databases
 * of cash-register machines. PostCommodityInfo lists the active machines for the current organ and
 * pulls rows changed today since a cutoff time from six tables. It then starts one background
 * thread per machine that pings it, opens a MariaDB connection and replaces rows table by table.
 * The main thread polls the shared per-machine dictionaries until every thread has cleared
 * IsWorking. It then records the successful machines in ms_updown and writes one operator_log row
 * for each machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using g;
using Jalmevik.Forest;


namespace 	Jalmevik.Forest.PriceTag {
    class n_pricetag_prinelix : n_pricetag
    {
        internal static String __Url = string.Empty;
        public n_pricetag_prinelix(){
            ContentType = "application/json";
			items = "commodity";
            url = "127.0.0.1";
        }        

        public override bool PostCommodityInfo(string as_item, List<xdic> CommodityInfo, string as_lastdate)
        {
            string sql = string.Empty;
            string ls_lastdate = string.Empty;
            // Each name here is also the target table name on the machines, because it becomes the
            // dictionary key that the sender threads use as the table name.
            string items_ex = "commodity,pop_info,comm_barcode,commodity_chi,salefq_info,vip_bags"; //
            string[] arr_items = null;

            string ls_sql = string.Empty;

            g.xdic a_tbdataxdic = new xdic();
            List<xdic> a_poslist = null;

            //1、先获取所有收银机IP地址
            sql = string.Format("select * from poslist where serverid='{0}' and type='maxpos' and (statu='正常' or statu='')", organ);
            // organ comes from the base class. Only machines of type maxpos whose status is 正常 or
            // blank are sent to.
            a_poslist = hc.GetSQLJSon(sql);

            //2、获取最近传输时间
            ls_lastdate = as_lastdate;
            // A timestamp within the last 60 seconds or in the future is moved back to now minus
            // 60 seconds; an older as_lastdate is kept as it is.
            if (DateTime.Parse(ls_lastdate) > DateTime.Now.AddSeconds(-60)) //少于1分钟
            {
                // A blank or malformed as_lastdate makes DateTime.Parse above throw before any
                // thread starts.
                ls_lastdate = DateTime.Now.AddSeconds(-60).ToString("yyyy-MM-dd HH:mm:ss");
            }

            //4、获取数据集
            arr_items = items_ex.Split(',');
            foreach (string arr_item in arr_items)
            {
                // Skips empty or one-character names, such as those left by stray commas.
                if (arr_item.Length < 2) continue;  //不合法数据项

                switch (arr_item)
                {
                    case "commodity":
                        // Goods rows must be changed both today and since the cutoff. They are
                        // joined to sell_data for this organ, limited to departments whose nature
                        // is M1, M2 or M4, and capped at the 200 newest.
                        ls_sql = string.Format(@"select commodity.*,sell_data.depart,ifnull(commodity.spell,'') as spell,sell_data.sflag from commodity,sell_data 
											where commodity.moditime>=date_format(now(),'%Y-%m-%d') and commodity.moditime>='{1}'
												and sell_data.code=commodity.code and sell_data.organ='{0}'
												and exists(select 1 from sys_depart where sys_depart.code=sell_data.depart and sys_depart.nature in ('M1','M2','M4'))
											order by commodity.moditime desc limit 200", organ, ls_lastdate);
                        break;
                    case "pop_info":case "salefq_info"://取当天的数据+修改时间
                        // Here {1} is the organ and {2} the cutoff. These two tables are filtered
                        // by organ and capped at the 500 newest rows.
                        ls_sql = string.Format("select * from {0} where moditime>=date_format(now(),'%Y-%m-%d')  and moditime>='{2}' and organ='{1}' order by moditime desc limit 500", arr_item, organ, ls_lastdate);
                        break;
                    case "comm_barcode":case "commodity_chi":case "vip_bags":
                        // These three tables have no organ filter, so every organ's changes are
                        // sent.
                        ls_sql = string.Format("select * from {0} where moditime>=date_format(now(),'%Y-%m-%d')  and moditime>='{1}' order by moditime desc limit 500", arr_item, ls_lastdate);
                        break;
                    default:
                        continue;
                }

                // Every table gets a key even when its query returns no rows; the sender threads
                // skip empty lists.
                a_tbdataxdic[arr_item] = hc.GetSQLJSon(ls_sql);
            }


            //5、多线程传输到收银机(无需考虑价格标签是否传输成功)
            //5.0、多线程传输.
            foreach (var xd in a_poslist)
            {
                // Set before the thread starts, so the wait loop sees the machine as busy even if
                // its thread has not run yet.
                xd["IsWorking"] = "YES";
                var thd_SendMessage = new Thread(new ParameterizedThreadStart(obj1 =>
                {
                    object[] objs = obj1 as object[];
                    SQLDbConnection connection = (objs[0] as SQLDbConnection)?.Clone() as SQLDbConnection;
                    xdic a_poso = objs[1] as xdic;
                    xdic a_tbdatag = objs[2] as xdic;
                    // Stamped once per thread. It becomes both moditime and lastdate for this
                    // machine.
                    string ultime = string.Format("{0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
                    string ls_item = "";
                    string ls_cols = "";
                    string ls_possql = "";

                    try
                    {
                        // StatusInfo is preset to the unreachable message. A failed ping returns
                        // with that text and no ReturnCode, and finally still clears IsWorking.
                        a_poso["StatusInfo"] = "收银机网络不通"; if (!base_function.ping(a_poso.GetString("ipaddress"))) return;

                        //建立收银机Mariadb连接。
                        using (SQLDbConnection hc_pos = new SQLDbConnection())
                        {
                            hc_pos.DBMS = "MariaDB";
                            hc_pos.ConnectionType = "OLEDB";
                            hc_pos.ServerIP = a_poso.GetString("ipaddress");
                            hc_pos.Server = a_poso.GetString("ipaddress");
                            hc_pos.Port = "3306";
                            hc_pos.Database = "maxpos";
                            hc_pos.Logid = "root";
                            hc_pos.LogPass = "YOUR_DB_PASSWORD";
                            hc_pos.Open();

                            foreach (var kvp in a_tbdatag)
                            {
                                List<xdic> lx;
                                lx = kvp.Value as List<xdic>;
                                if (lx == null || lx.Count <= 0) continue;  //跳过空数据

                                // Reads the columns that really exist in the machine's table, so
                                // the column list given to to_sql matches that machine's schema.
                                ls_possql = string.Format("select column_name as name from information_schema.columns where table_schema='{0}' and table_name='{1}'", hc_pos.Database, kvp.Key);
                                List<xdic> a_col = hc_pos.GetSQLJSon(ls_possql);
                                ls_cols = string.Join(",", a_col.Select(row => row.GetString("name")));

                                //数据入库
                                ls_possql = ForestJson.to_sql(lx, kvp.Key, "replace", ls_cols, "nd,moditime", ";");
                                // A length above 10 is the test that to_sql produced a statement.
                                // A failed transaction is written to an error file, and the next
                                // table is still tried.
                                if (ls_possql.Length > 10)
                                {
                                    try
                                    {
                                        hc_pos.ExecuteTransaction(ls_possql);
                                    }
                                    catch (Exception ex)
                                    {
                                        File.WriteAllText(NoName.ApplicationPath + "\\Logs\\err\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt", ex.Message + "\r\n" + ex.StackTrace + "\r\n\r\n" + ls_possql);
                                    }
                                }
                            }

                            // Reached even when one table's transaction failed, because those
                            // errors are caught table by table.
                            a_poso["ReturnCode"] = "OK";
                            a_poso["StatusInfo"] = "传输成功!";
                        } //SQLDbConnection end      


                    }
                    catch (Exception ex)
                    {
                        // Errors from opening the connection or reading columns end up here and
                        // leave ReturnCode unset, so this machine is left out of ms_updown.
                        a_poso["ErrorMessage"] = ex.Message;
                    }
                    finally
                    {
                        // These fields form this machine's ms_updown row; depart is copied from
                        // posid.
                        a_poso["type"] = "SendPriceTag";
                        a_poso["depart"] = a_poso["posid"];
                        a_poso["tbname"] = "正禾软件";
                        a_poso["moditime"] = ultime;
                        // Clearing IsWorking is what lets the wait loop finish.
                        a_poso["IsWorking"] = "";
                        a_poso["lastdate"] = ultime;
                    }
                }
                  ));
                thd_SendMessage.IsBackground = true;
                // Each thread gets hc, its own machine dictionary and the shared table data, which
                // the threads only read.
                thd_SendMessage.Start(new object[] { hc, xd, a_tbdataxdic });
            }


            //线程传输结束
            List<xdic> w = a_poslist.FindAll(row => row.GetString("IsWorking") == "YES");
            // Polls every 500 ms until no machine dictionary still has IsWorking set to YES.
            while (w != null && w.Count > 0)
            {
                Thread.Sleep(500);
                w = a_poslist.FindAll(row => row.GetString("IsWorking") == "YES");
            }

            //5.1、执行收银机运营数据更新
            var ok = a_poslist.FindAll(row => row.GetString("ReturnCode") == "OK");
            if (ok != null && ok.Count > 0)
            {
                ls_sql = ForestJson.to_sql(ok, "ms_updown", "replace", "type,depart,tbname,moditime");
                // A failed write throws, so the operator log step below does not run.
                if (!hc.ExecuteSQLTransaction(ls_sql)) throw hc.ex != null ? hc.ex : new Exception(hc.ErrorMessage);
            }


            //6、多线程结束后将要记载上传历史日志
            foreach (xdic xd in a_poslist)
            {
                xd["corpid"] = corpid;
                xd["oprtime"] = DateTime.Now;
                xd["oprcode"] = NoName.ModuleFileName;
                xd["oprname"] = xd["posid"];
                xd["workstation"] = base_function.GetLocalComputerName();
                // Every machine is logged whether or not its transfer succeeded, with its final
                // StatusInfo as the text.
                xd["oprinfo"] = xd["StatusInfo"];
                sql = ForestJson.to_sql(xd, "operator_log", "", "corpid,oprtime,oprcode,oprname,workstation,oprinfo");
                // Throws on the first failed row, so later machines are not logged.
                if (!hc.ExecuteSQLTransaction(sql)) throw hc.ex;
            }



            return true;
        }

        public override object GetSendItemObject(IForestConnection sc, string as_item, string as_organ, string as_lastdate)
        {
            return new List<xdic> { new xdic() };
        }

    }
}
