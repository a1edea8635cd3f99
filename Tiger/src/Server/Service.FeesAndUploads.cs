/*
 * Scheduled server jobs for one corporation's database, all in this part of Service: generating
 * monthly contract-fee or payment-fee bills, refreshing dynamic DNS, uploading base data in
 * batches, and starting the member-data exchange. ContractFeeMakeTimer passes a series of
 * configuration and data checks, calls a stored procedure, and turns its result rows into bill,
 * detail and provider-account SQL. All of that SQL runs in one ExecuteTransaction call, together
 * with an ms_updown row that stops a second run in the same month. The upload and member jobs each
 * open their own clone of the shared sqlcnn connection on database "db" + corpid, and close it in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.OnlinePay;
using g;
using System.IO;
using Gob;
using Jalmevik.Forest.Tools.ShopExchange;

namespace Server
{
    partial class Service : UnimassService<ForestServer<Token>>
    {
        /// <summary>
        /// Builds fee bills for the previous month. as_type selects the configuration window and
        /// the stored procedure. It returns without writing anything unless every guard passes: the
        /// hour is between 0 and 5, the job's window_config flag is YES, MakeDate is numeric and
        /// not later than today's day, no older month-end or stock-check rows remain, and this
        /// month has not yet been processed.
        /// </summary>
        protected void ContractFeeMakeTimer(SQLDbConnection sqlca, string as_type)
        {
            string ls_syntax = string.Empty;

            string ls_date = string.Empty;
            string ls_filter = string.Empty;
            string ls_busdate = string.Empty;
            xdic dic = new xdic();
            StringBuilder sb = new StringBuilder();
            List<xdic> appendRows = new List<xdic>();
            /// 业务单据类型
            string billtypecode = "bill_155";
            string billtype = "厂商费用登记单";
            // lastzb holds the bill id given to the previous group, so later groups can number
            // themselves without another server call.
            string lastzb = string.Empty, organ_num = string.Empty; ;
            string ls_error = string.Empty;
            string window = string.Empty;
            string ls_procedure = string.Empty;
            string enables = string.Empty;

            List<xdic> feeFeer;
            // Each group key is organ, provider, contract id, fee start and fee end; each distinct
            // key becomes one bill.
            IEnumerable<IGrouping<Tuple<string, string, string, DateTime, DateTime>, xdic>> fee_fees;

            if (DateTime.Now.Hour > 5)
                return;

            #region 查询合同费用参数

            // Any other as_type leaves window and ls_procedure empty, so the config lookups below
            // run with an empty window name.
            switch (as_type)
            {
                case "ContractFeeMake":
                    window = "w_contract_fee_make";
                    ls_procedure = "up_contract_fee_make";
                    break;

                case "PaymentFeeMake":     // 手续费自动生成
                    window = "w_payment_fee_make";
                    ls_procedure = "up_payment_fee_make";
                    break;
            }

            ls_syntax = "select message from window_config where `window`='" + window + "' and code='" + as_type + "'";
            ls_error = sqlca.GetString(ls_syntax);
            // The comparison ignores case, so "yes" also enables the job.
            if (ls_error.ToUpper() != "YES")
                return;

            ls_syntax = "select message from window_config where `window`='" + window + "' and code='MakeDate'";
            ls_error = sqlca.GetString(ls_syntax);

            ls_syntax = "select message from window_config where `window`='" + window + "' and code='payment'";
            enables = sqlca.GetString(ls_syntax);

            #endregion

            ///检测输入值
            if (!base_function.IsNumber(ls_error))
                return;

            // MakeDate is the earliest day of the month the job may run. With MakeDate 3 it
            // returns on the 1st and 2nd and proceeds from the 3rd on.
            int ii = int.Parse(ls_error);
            if (ii > DateTime.Today.Day)
                return;

            ///存在月末销售时：提示不允许自动做
            ls_syntax = "select 1 from sell_waste_day where selldate<'" + DateTime.Today.ToString("yyyy-MM-01") + "'";
            if (sqlca.Exists(ls_syntax))
                return;
            ///属于盘点前一个月：提示不允许自动做
            ls_syntax = "select 1 from check_stock_cur where busdate<'" + DateTime.Today.ToString("yyyy-MM-01") + "'";
            if (sqlca.Exists(ls_syntax))
                return;

            ///现在的日期格式存储为yyyy-mm-01 00:00:00
            ls_syntax = "select moditime from ms_updown where type='" + as_type + "'";
            // ms_updown.moditime is the marker of the last run. When it is missing or not a date,
            // the run falls back to one month before today, which always lies before the first of
            // this month and so lets the job proceed.
            ls_error = sqlca.GetString(ls_syntax);
            if (!base_function.IsDateTime(ls_error))
            {
                ls_error = DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd");
            }

            ls_busdate = ls_error;
            //获取本月月份
            if (DateTime.Parse(ls_busdate) >= new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1))
                return;

            ///存在本月销售的应该先月结。
            ls_syntax = "select 1 from sell_waste_payment where selldate>='" + DateTime.Today.AddDays(0 - DateTime.Today.Day).ToString("yyyy-MM-dd") + "'";
            // AddDays(-Day) is the last day of the previous month. Payment fees are made only when
            // sell_waste_payment has rows from that day onward, except on the machine named
            // devstation, which skips this check.
            if (as_type == "PaymentFeeMake" && !sqlca.Exists(ls_syntax) && base_function.GetLocalComputerName().ToLower() != "devstation")
                return;

            ////////////////获取  营运单季度费用查询存存储过程
            dic["corpid"] = sys_config["corpid"];
            // The period covers the whole previous month. On the 15th of March, enddate is the
            // last day of February and startdate is the first of February.
            dic["enddate"] = DateTime.Today.AddDays(0 - DateTime.Today.Day);
            dic["startdate"] = dic.GetDateTime("enddate").ToString("yyyy-MM-01");
            // The comma-separated payment setting is passed with "#" as separator.
            dic["payment"] = enables.Replace(",", "#");

            // Only positive fees paid by offsetting against goods payments (货款冲抵) that are not yet
            // generated (已生成) are used. Rows filtered out here never reach any bill.
            feeFeer = sqlca.GetProcJson(ls_procedure, dic)
                .FindAll(row => row.GetDecimal("sum_fee") > 0 && row.GetString("paystyle") == "货款冲抵" && row.GetString("state") != "已生成");

            fee_fees = feeFeer.GroupBy(row => new Tuple<string, string, string, DateTime, DateTime>(row.GetString("organ"), row.GetString("provider"), row.GetString("contractid"), row.GetDateTime("feestart"), row.GetDateTime("feeend")));

            foreach (var groups in fee_fees)
            {
                xdic dic_busi = new xdic();

                dic_busi["organ"] = groups.Key.Item1;
                dic_busi["provider"] = groups.Key.Item2;
                dic_busi["contractid"] = groups.Key.Item3;
                /// 此时必须存储为DateTime类型！否则出问题！
                dic_busi["feestart"] = groups.Key.Item4;
                dic_busi["feeend"] = groups.Key.Item5;
                // Only the first group asks the server for a bill id; the organ code's characters
                // at positions 2 and 3 are passed as organ_num.
                if (lastzb == string.Empty)
                {
                    organ_num = sys_config["organ"].Substring(2, 2);
                    lastzb = sqlca.GetServerBillid(sys_config["corpid"], billtypecode, organ_num);
                }
                else
                {
                    // Keeps the first four characters and adds one to the numeric rest, padded to
                    // six digits. A rest of 000041 becomes 000042. The id must be longer than four
                    // characters and numeric after them, or Substring or int.Parse throws and
                    // nothing is written.
                    ls_error = lastzb.Substring(0, 4) + (int.Parse(lastzb.Substring(4)) + 1).ToString().PadLeft(6, '0');
                    lastzb = ls_error;
                }

                dic_busi["corpid"] = sys_config["corpid"];
                dic_busi["id"] = lastzb;
                dic_busi["verifier"] = "SYSTEM";
                dic_busi["bill_type"] = billtype;
                dic_busi["remark"] = "合同费用自动生成!";
                dic_busi["busdate"] = DateTime.Today;
                dic_busi["feecode"] = "";
                dic_busi["recdate"] = DateTime.Now;
                dic_busi["ver_date"] = DateTime.Now;
                dic_busi["type"] = "合同费用";
                dic_busi["organ_code"] = sys_config["organ"];

                // Selects the group's rows again with the same five-part key. The xdic objects are
                // shared with feeFeer, so the edits below change those rows in place.
                var row = feeFeer.FindAll(rows =>
                    rows.GetString("provider") == dic_busi.GetString("provider")
                    && rows.GetString("contractid") == dic_busi.GetString("contractid")
                    && rows.GetString("organ") == dic_busi.GetString("organ")
                    && rows.GetDateTime("feestart") == dic_busi.GetDateTime("feestart")
                    && rows.GetDateTime("feeend") == dic_busi.GetDateTime("feeend"));

                foreach (var item in row)
                {
                    item["corpid"] = sys_config["corpid"];
                    item["id"] = lastzb;
                    item["busdate"] = DateTime.Today;
                    item["code"] = "0001";
                    // For payment fees the fee code is the payment name followed by 手续费; for
                    // contract fees it is the row's own item.
                    item["feecode"] = as_type == "PaymentFeeMake" ? item.GetString("payment") + "手续费" : item.GetString("item");
                    item["acckd"] = "";
                    item["kd"] = base_function.GenerateGUID().ToLower();
                    item["tick"] = 100;
                    item["traffic_fee"] = item["target_value"];
                    item["accountdate"] = DateTime.Today;
                    item["voucher"] = lastzb;
                    // This balance is overwritten by the update statement built further down once
                    // the batch runs.
                    item["balance"] = "经销";
                    item["resume"] = item["feecode"];
                    item["occur_sum"] = item["sum_fee"];
                    item["sum_cost"] = item["sum_fee"];
                    item["sum_price"] = item["sum_fee"];
                    item["state"] = -1;
                    item["sum_paid"] = 0;
                    item["reced_sum"] = 0;
                    item["resu"] = 0;
                    item["bill_type"] = billtype;
                    item["organ_code"] = sys_config["organ"];
                }

                // The detail rows go into fee_chi, restricted to the listed columns. The same rows
                // feed account_prov below, which is why the account fields were set on them above.
                ls_syntax = ForestJson.to_sql(row, "fee_chi", "", "id,code,feecode,no,amount,unit,counttarget,sum_paid,sum_fee,traffic_fee,mark,remark,startdate,enddate,contract_kd,acckd,kd,tick");
                sb.AppendLine(ls_syntax);

                // The bill header is built before accountdate, voucher, occur_sum and paydate are
                // added to dic_busi, so fee_fath never gets those fields.
                ls_syntax = ForestJson.to_sql(dic_busi, "fee_fath", "", "id,busdate,organ,provider,contractid,feestart,feeend,feecode,operator,verifier,recdate,ver_date,type,mark,bill_type,remark,organ_code");
                sb.AppendLine(ls_syntax);
                ///在account_prov表插入数据
                dic_busi["accountdate"] = dic_busi["busdate"];
                dic_busi["voucher"] = dic_busi["id"];
                // occur_sum on the header is the group total. For example, detail rows with
                // sum_fee 120 and 30 give 150.
                dic_busi["occur_sum"] = row.Sum(r => r.GetDecimal("sum_fee"));
                dic_busi["paydate"] = dic_busi["busdate"];

                ls_syntax = ForestJson.to_sql(row, "account_prov", "", "corpid,accountdate,voucher,provider,balance,paydate,resume,occur_sum,sum_cost,sum_price,state,sum_paid,reced_sum,resu,contractid,bill_type,organ,organ_code,remark,kd");
                sb.AppendLine(ls_syntax);

              //  更新供应商余额
              ls_syntax = "update account_prov inner join contract on contract.id='" + dic_busi["contractid"] + "'\r\n\t\t\t\t\t" +
                    "set account_prov.balance=contract.balance\r\n\t\t\t\t\t" +
                    "where account_prov.voucher='" + lastzb + "';";

                // The update relies on statement order: it runs after the account_prov insert in
                // the same batch and matches the new rows by voucher, which equals the bill id.
                sb.AppendLine(ls_syntax);
            }

            if (sb.Length > 10 ? true : true)
            {
                dic["moditime"] = DateTime.Now;
                dic["type"] = as_type;
                dic["depart"] = sys_config["organ"];
                dic["tbname"] = as_type;

                // Writes the month marker with replace, keyed by the type and depart columns. It
                // goes in the same batch as the bills, so the marker and the bills are sent to the
                // database in the same ExecuteTransaction call.
                ls_syntax = ForestJson.to_sql(dic, "ms_updown", "replace", "type,depart,tbname,moditime");
                sb.AppendLine(ls_syntax);

                sqlca.ExecuteTransaction(sb.ToString());
            }
        }

        /// <summary>
        /// Reports this server to the DDNS API for every matching entry in the corporation's
        /// __sys_token list. Each request is wrapped in its own try, so one failure only logs and
        /// the loop continues.
        /// </summary>
        protected void UpdateDynamicDNSTimerWrapper(xdic cfg)
        {
            string ls_syntax = string.Empty;
            string ls_json = string.Empty;
            string ls_msg = string.Empty;
            string ls_thisComputer = base_function.GetLocalComputerName().ToLower();

            // When the module file name is puma, no update is attempted.
            if (NoName.ModuleFileName.ToLower() == "puma")
                return;

            if (cfg.GetString("organ") == string.Empty)
                return;

            {
                {
                    var corpid = cfg.GetString("corpid");
                    object[] item = __sys_token[corpid] as object[];

                    var organ = cfg.GetString("organ");
                    // Because && binds tighter than ||, "jalmevik.cc" entries of any organ match,
                    // while "v6" entries must also match this organ.
                    var _servers = item.Where(row => (row as xdic).GetString("type").ToLower() == "jalmevik.cc" || (row as xdic).GetString("type").ToLower() == "v6" && (row as xdic).GetString("organ") == organ);

                    foreach (xdic svr in _servers)
                    {
                        switch (ForestJson.GetItem(svr, "type"))
                        {
                            case "jalmevik.v6":
                            case "v6":
                                // Entries whose CorpID or Organ differ from this server's
                                // sys_config are skipped. Matching entries switch corpid and organ
                                // to the sys_config values for the request.
                                if (ForestJson.GetItem(svr, "CorpID") != sys_config["CorpID"] || ForestJson.GetItem(svr, "Organ") != sys_config["Organ"])
                                    continue;

                                corpid = sys_config["CorpID"];
                                organ = sys_config["Organ"];
                                try
                                {
                                    // The IPv6 request is sent only when the host has an IPv6
                                    // address that is not link-local. The address itself is not
                                    // put in the URL.
                                    IPAddress ipAddress = Dns.GetHostAddresses(Dns.GetHostName()).Where(x => x.AddressFamily == AddressFamily.InterNetworkV6 && !x.IsIPv6LinkLocal).FirstOrDefault();
                                    if (ipAddress != null)
                                    {
                                        ls_json = n_httpobject.GetWebMethodResult("http://apiv6.jalmevik.example/v1/?Action=DDNSUpdateIP&corpid=" + corpid + "&organ=" + organ + "&hash=" + Helper.hash(corpid + organ), "GET");
                                        Console.WriteLine("UpdateDynamicDNS ipv6:" + ls_json);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    xlog.write("UpdateDynamicDNS (jalmevik.cc) Error: " + ex.Message);
                                }
                                break;

                            case "jalmevik.cc":
                                try
                                {
                                    IPAddress ipAddress = Dns.GetHostAddresses(Dns.GetHostName()).Where(x => x.AddressFamily == AddressFamily.InterNetworkV6 && !x.IsIPv6LinkLocal).FirstOrDefault();
                                    if (ipAddress != null)
                                    {
                                        ls_json = n_httpobject.GetWebMethodResult("http://apiv6.jalmevik.example/v1/?Action=DDNSUpdateIP&corpid=" + corpid + "&organ=" + organ + "&hash=" + Helper.hash(corpid + organ), "GET");
                                        Console.WriteLine("UpdateDynamicDNS ipv6:" + ls_json);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // On failure the ipv6 URL is saved without its hash part
                                    // before the error is logged.
                                    xerr.save_exception("http://apiv6.jalmevik.example/v1/?Action=DDNSUpdateIP&corpid=" + corpid + "&organ=" + organ);
                                    xlog.write("UpdateDynamicDNS (jalmevik.cc) Error ipv6: " + ex.Message);
                                }

                                try
                                {
                                    // The second request goes to ServerInfo.ApiHost with the same
                                    // parameters and is sent whether or not the IPv6 request ran
                                    // or failed.
                                    var url = ServerInfo.ApiHost + "/v1/?Action=DDNSUpdateIP&corpid=" + corpid + "&organ=" + organ + "&hash=" + Helper.hash(corpid + organ);
                                    ls_json = n_httpobject.GetWebMethodResult(url, "GET");
                                    Console.WriteLine("UpdateDynamicDNS:" + ls_json);
                                }
                                catch (Exception ex)
                                {
                                    xlog.write("UpdateDynamicDNS (jalmevik.cc) Error: " + ex.Message);
                                }

                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Default overload: an empty item list makes the main overload use its built-in list of
        /// tables.
        /// </summary>
        static public void UploadProviderInfoTimerWapper(xdic dic)
        {
            UploadProviderInfoTimerWapper(dic, "");
        }
        /// <summary>
        /// Uploads changed base data for one corporation. It asks GetUpdateCommodityInfo for the
        /// last upload date, streams each item's rows in batches through UploadData, and finally
        /// reports the new date with SetUpdateCommodityInfo. The final report is skipped when any
        /// batch throws, so the server's last date stays unchanged.
        /// </summary>
        static public void UploadProviderInfoTimerWapper(xdic dic, string as_item)
        {
            // UploadResult is a value type here: its field is assigned without construction.
            // UploadData receives it by ref, so changes it makes are visible to this method.
            UploadResult upload;
            string ls_syntax = string.Empty;
            string ls_centerid = string.Empty;
            string ls_date = string.Empty;
            string ls_now = string.Empty;
            upload.ls_result = string.Empty;
            string ls_filter = string.Empty;
            // Batch size: a batch is sent as soon as it holds 100 rows.
            int i_limits = 100;
            string ls_tablename = string.Empty;
            int rc = 0;
            string ls_organ = string.Empty;
            string appsecret = string.Empty;
            string items = string.Empty;

            items = string.IsNullOrEmpty(as_item) ? "provider,contract,sys_organ,sys_depart,personnel,operator_pur,poslist" : as_item;

            string _corpid = dic.GetString("corpid");
            if (_corpid == string.Empty)
                return;

            SQLDbConnection ll_sqlcnn = UnimassService<ForestServer<Token>>.sqlcnn.Clone() as SQLDbConnection;

            ll_sqlcnn.Database = "db" + _corpid;
            ll_sqlcnn.Open();
            try
            {
            ls_syntax = string.Format("select centerid from sys_organ where code='{0}'", dic.GetString("organ"));
            ls_centerid = ll_sqlcnn.GetString(ls_syntax);

            if (ls_centerid != string.Empty)
            {
                // An organ with a centerid uploads only these three items, replacing both the
                // default list and any as_item passed in.
                items = "personnel,operator_pur,poslist";
            }

            xdic xd = new xdic();
            xd["corpid"] = dic["corpid"];
            xd["organ"] = dic["organ"];

            appsecret = dic.GetString("AppSecrect");
            // This return and the one below still run the finally block, so the cloned connection
            // is closed.
            if (appsecret == string.Empty)
                return;

            ForestJson.GenerateSign(xd, appsecret);

            ls_syntax = "http://api.jalmevik.example/v4_1/Service/GetUpdateCommodityInfo";
            upload.ls_result = n_httpobject.GetWebMethodResult(ls_syntax, "POST", null, xjson.to_string(xd));
            xdic x = xjson.to_object(upload.ls_result) as xdic;
            if (x.GetString("ReturnCode") != "OK")
            {
                Console.WriteLine(upload.ls_result);
                return;
            }

            ls_date = x.GetString("lastdate");

            ls_syntax = "select date_format(now(),'%Y-%m-%d %H:%i:%s')";
            try
            {
                // The timestamp comes from the database clock, or from the local clock if the
                // query fails. It is taken before any item is read and is sent only after all
                // items upload.
                ls_now = ll_sqlcnn.GetString(ls_syntax);
            }
            catch
            {
                ls_now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }

            string[] achar = items.Split(',');
            // _shopExchange is static and created on first use, then reused by later calls.
            if (_shopExchange == null) _shopExchange = ShopExchange.GetShopExchange("正禾软件") as ShopExchange;

            foreach (string ls_id in achar)
            {
                // ls_date, ls_tablename and ls_organ are passed by ref, so a change made for one
                // item carries over to the next item's query. An empty statement skips that item.
                ls_syntax = _shopExchange.GetShopExchangeSyntax(ll_sqlcnn, _corpid, ls_id, ref ls_date, ref ls_tablename, ref ls_organ);

                if (ls_syntax == string.Empty)
                    continue;
                using (System.Data.Common.DbDataReader rs = ll_sqlcnn.GetReader(ls_syntax))
                {
                    rc = 0;
                    List<xdic> lsa_reader = new List<xdic>();

                    while (rs.Read())
                    {
                        ///转化
                        xdic xd_row = new xdic();
                        for (int j = 0; j < rs.FieldCount; j++)
                        {
                            xd_row[rs.GetName(j)] = rs[j];
                        }

                        lsa_reader.Add(xd_row);
                        // After a full batch is sent, the list and the counter are reset. A
                        // failure returns right away, leaving later rows and items unsent.
                        if (++rc >= i_limits)
                        {
                            try
                            {
                                UploadData(ls_id, lsa_reader, xd, appsecret, ref upload);
                                lsa_reader = new List<xdic>();
                                rc = 0;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                                return;
                            }
                        }
                    }
                    // Sends the remaining rows, fewer than 100. For 250 rows this sends 100, 100
                    // and then 50.
                    if (lsa_reader != null && lsa_reader.Count > 0)
                    {
                        try
                        {
                            UploadData(ls_id, lsa_reader, xd, appsecret, ref upload);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                            return;
                        }
                    }
                }
            }

            // 最后把最近更新时间 上传
            xd.Remove("data");
            xd["nowdate"] = ls_now;
            xd["moditime"] = ls_now;
            ForestJson.GenerateSign(xd, appsecret);

            ls_syntax = "http://api.jalmevik.example/v4_1/Service/SetUpdateCommodityInfo";
            try
            {
                upload.ls_result = n_httpobject.GetWebMethodResult(ls_syntax, "POST", null, xjson.to_string(xd));
                xdic doneReply = xjson.to_object(upload.ls_result) as xdic;
                // A reply other than OK is turned into an exception with the server's message and
                // only written to the console.
                if (doneReply.GetString("ReturnCode") != "OK")
                    throw new Exception(doneReply.GetString("__error_message"));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            }
            finally
            {
                ll_sqlcnn.Close();
            }
        }

        /// <summary>
        /// Runs the upload for the service configuration whose corpid matches. item is a
        /// comma-separated item list, and empty means the default list. It does nothing if no
        /// configuration has that corpid.
        /// </summary>
        static public void UploadBaseInfoToJalmevik(string __corpid, string item)
        {
            xdic a = __ServiceList.FirstOrDefault(row => row.GetString("corpid") == __corpid);
            if (a == null)
                return;

            UploadProviderInfoTimerWapper(a, item);
        }

        /// <summary>
        /// Finds the member-card server for this organ and hands both connections to
        /// n_onlinepay_prinelix.VipInfoTraffic. An organ with a centerid needs VIP_SYSTEM not
        /// active with status 1 and uses ZBSERVER. Other organs need VIP_SYSTEM with status 0 and
        /// an enabled RemoteCardServer entry.
        /// </summary>
        static public void VipInfoTrafficWrapper(xdic cfg)
        {
            string corpid = string.Empty, localserver = string.Empty, ls_CentralizedServerCode = string.Empty, ls_agent = string.Empty, ls_syntax = string.Empty;
            SQLDbConnection lo_sqlca = UnimassService<ForestServer<Token>>.sqlcnn.Clone() as SQLDbConnection;
            string remoteserver = string.Empty;
            string RemotePort = "7295";
            string remotecorp = string.Empty, crm_corp_id = string.Empty, ls_thisComputer = string.Empty;

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            corpid = cfg.GetString("corpid");
            localserver = cfg.GetString("organ");

            if (localserver == string.Empty)
                return;

            lo_sqlca.Database = "db" + corpid;
            lo_sqlca.Open();
            try
            {

            ls_syntax = string.Format("select centerid from sys_organ where code='{0}'", localserver);
            ls_CentralizedServerCode = lo_sqlca.GetString(ls_syntax);

            //总公司端
            if (ls_CentralizedServerCode != string.Empty)
            {
                // 是否开启会员系统集中式
                ls_syntax = "select 1 from system_config where code='VIP_SYSTEM' and status=1";
                crm_corp_id = lo_sqlca.GetString(ls_syntax);
                // A status 1 VIP_SYSTEM row stops the job on this side.
                if (crm_corp_id != string.Empty)
                    return;

                ls_syntax = "select message from system_config where code='ZBSERVER'";
                remoteserver = lo_sqlca.GetString(ls_syntax);
            }
            else
            {
                // 是否开启会员系统分布式
                ls_syntax = "select 1 from system_config where code='VIP_SYSTEM' and status=0";
                crm_corp_id = lo_sqlca.GetString(ls_syntax);
                if (crm_corp_id == string.Empty)
                    return;

                ls_syntax = "select TABLE_NAME,TABLE_COLUMN from system_config where code='RemoteCardServer' and status=1 and message='YES'";
                xdic aat = lo_sqlca.GetSQLJSon(ls_syntax).FirstOrDefault();
                if (aat == null)
                    return;

                // table_name holds the agent name and table_column holds the server address.
                ls_agent = aat.GetString("table_name");
                remoteserver = aat.GetString("table_column");
                ls_thisComputer = NoName.ApplicationPath + "\\prinelix.ini";

                if (remoteserver == string.Empty)
                {
                    // With no address configured, prinelix.ini in the application path supplies
                    // the server and port; the port defaults to 7295. Without the file,
                    // remoteserver stays empty.
                    if (File.Exists(ls_thisComputer))
                    {
                        OptionCarry option_carry = new OptionCarry(ls_thisComputer);
                        remoteserver = option_carry.GetString("RemoteCardServer", "Server");
                        RemotePort = option_carry.GetString("RemoteCardServer", "Port", "7295");
                    }
                }
            }

            // Any colon counts as a port already present. So "host" becomes "host:7295", while an
            // address that already contains a colon is left unchanged.
            if (remoteserver.IndexOf(":") < 0)
                remoteserver = remoteserver + ":" + RemotePort;

            using (BaseConnection vipConn = BaseConnection.GetConnection(""))
            {
                vipConn.Open(remoteserver);
                ls_syntax = "select message from unpointx.system_config where code='corpid'";
                remotecorp = vipConn.GetString(ls_syntax);
                // The exception leaves through the using and finally blocks, which dispose the
                // remote connection and close the local one.
                if (remotecorp == string.Empty)
                    throw new Exception("VipInfoTraffic系统配置错误!");

                vipConn.Database = "db" + remotecorp;

                switch (ls_agent)
                {
                    case "正禾软件":
                        break;
                }

                n_onlinepay_prinelix onlinePay = new n_onlinepay_prinelix();
                // The cast yields null if cfg's system_config entry is not a List<xdic>.
                onlinePay.Init(cfg["system_config"] as List<xdic>);
                onlinePay.VipInfoTraffic(lo_sqlca, vipConn, null);
            }
            }
            finally
            {
                lo_sqlca.Close();
            }
        }

    }
}
