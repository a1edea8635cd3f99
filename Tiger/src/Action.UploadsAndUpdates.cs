/*
 * Handles the upload-side requests for a store server: it sends commodity data and change
 * documents to a central or local database, forwards card, customer and coupon packages to
 * online-payment interfaces, stores uploaded files and prints price labels. Most methods read the
 * JSON request body, pick a connection, either a freshly opened one when the module is "puma" or
 * the shared this.cnn otherwise, and hand the data to a ShopExchange or n_onlinepay object chosen
 * by the configured MisType. UpdataToServer is the main path: it turns each change document into
 * delete-then-write SQL, runs it under a shared lock with retries, then calls DataExchangeProcess
 * and may start a PrintLabel thread. Per-package failures in the card and coupon methods are
 * written to the Temp folder and returned as ReturnCode "false" rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Text;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Forest.Tools;
using Jalmevik.Forest.Tools.ShopExchange;
using Jalmevik.OnlinePay;
using Server;
using g;

internal partial class Action : Gob.Net.Broker
{
    /// <summary>
    /// Passes each element of the "data" JSON array to ShopExchange.UpCommodityToServer. "data"
    /// must be an array; anything else leaves dtl null and the loop fails. For a "puma" module with
    /// a centerid configured, the target is the headquarters server whose address is stored in
    /// system_config under code 'zbserver'; without a centerid it is the local [ServerConfig]
    /// connection, and in any other module it is the shared this.cnn.
    /// </summary>
    public void UpCommodityToServer()
    {
        string sql = Request.Json.GetString("sql");
        string Sec = Request.Json.GetString("Sec");
        string Server = Request.Json.GetString("Server");
        string item = Request.Json.GetString("item");
        string Data = Request.Json.GetString("data");
        string errmsg = string.Empty;
        string MisType = UnimassService<ForestServer<Token>>.MisType;

        string ls_corpid = string.Empty;
        string ls_branch_id = "";
        string organ = "";
        string Json_Data = "";
        string ls_app = string.Empty;
        bool lb_flag = false;
        string returnstr = string.Empty;
        string retData = string.Empty;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        xdic dic = null;

        IForestConnection cnn = null;
        string inif = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

        IForestConnection cnn2 = new HttpConnection();
        try
        {

            dic = Request.Json;

            // Clients that send "zg-app"/"zg-token" instead of "App" are mapped onto the same
            // keys, so the rest of the method reads only "App" and "ApplicationKey".
            if (dic.GetString("App") == String.Empty)
            {
                dic["App"] = dic["zg-app"];
                dic["ApplicationKey"] = dic["zg-token"];
            }

            organ = dic.GetString("organ");
            Data = dic.GetString("data");
            ls_app = dic.GetString("App").ToLower();
            ls_branch_id = dic.GetString("branch_id");
            if (ls_branch_id == String.Empty) ls_branch_id = dic.GetString("organ_code");
            ls_corpid = dic.GetString("corpid");
        }
        catch
        {
        }

        try
        {
        if (NoName.ModuleFileName.ToLower() == "puma")
        {
            // The local connection is only opened in the "puma" module; its presence is what the
            // finally block checks before closing.
            cnn = BaseConnection.GetConnection("", "[ServerConfig]");
            cnn.Open();

            if (UnimassService<ForestServer<Token>>.sys_config["centerid"] != string.Empty)
            {
                sql = @"select message from system_config where code='zbserver'";

                retData = cnn.GetString(sql);
                // An empty result means the headquarters address was never configured, so the
                // upload stops here with a warning instead of writing to the wrong database.
                if (retData == string.Empty)
                    throw new WarningException("未正确设置总部服务器,不能进行本项操作!");

                cnn2.Open(retData);
            }
            else
            {
                // Without a centerid this server is itself the target, so both variables refer to
                // the same connection.
                cnn2 = cnn;
            }

        }
        else
        {
            // Outside "puma" the shared request connection is used and is not closed in finally,
            // because cnn stays null.
            cnn2 = this.cnn;
        }

        // The MisType setting in sys_config selects the concrete exchange implementation; corpid
        // and organ must be set before any upload call.
        ShopExchange exchange = ShopExchange.GetShopExchange(UnimassService<ForestServer<Token>>.sys_config["MisType"]) as ShopExchange;
        exchange.corpid = ls_corpid;
        exchange.organ = organ;

        Data = dic.GetString("data");
        object[] dtl = g.xjson.to_object(Data) as object[];
        foreach (object loop in dtl)
        {
            exchange.UpCommodityToServer(cnn2, loop);            
        }
        }
        finally
        {
            // Closes only when cnn was opened in the "puma" branch; this.cnn, used in other
            // modules, is left open for the rest of the request.
            if (cnn != null) { cnn2.Close(); cnn.Close(); }
        }
    }

    /// <summary>
    /// Runs one or more card-server packages from "parm" and returns an array with one result per
    /// package in the same order. "parm" may be a single object, an array or a list; each is
    /// normalised into pkgs. A package whose processing throws does not stop the others: it is
    /// marked ReturnCode "false" with the message, and its payload is dumped to a timestamped file
    /// in Temp.
    /// </summary>
    public void UpdataToCardServer()
    {
        string MisType = Jalmevik.Forest.UnimassService<ForestServer<Token>>.MisType;
        string parm = Request.Json.GetString("parm");

        n_onlinepay online = null;
        string Json_Data = string.Empty;
        IForestConnection cnn = null;
        string inif = string.Empty;
        string lsFunc = string.Empty;
        object[] pkgs = null;
        List<object> retvalue = new List<object>();
        inif = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

        // An empty MisType falls back to the "jalmevik" stored-value card interface.
        if (MisType == string.Empty) MisType = "jalmevik";
        online = n_onlinepay.GetInterFace("储值卡", MisType, null, null);
        // The interface only gets corpid and organ from this action, not the full sys_config.
        online.sys_config = new xdic { ["corpid"] = this.corpid, ["organ"] = this.organ };
        online.corpid = this.corpid;

        object dynParm = xjson.to_object(parm);
        if (dynParm is xdic)
        {
            pkgs = new object[] { dynParm };
        }
        else if (dynParm is object[])
        {
            pkgs = dynParm as object[];
        }
        else if (dynParm is List<object>)
        {
            pkgs = (dynParm as List<object>).ToArray();
        }
        else
        {
            // A scalar or any other JSON shape is rejected before any package is processed.
            throw new ServerWarningException("无效的传入参数1!");
        }

        foreach (object loop in pkgs)
        {
            xdic pkgDyn = loop as xdic;
            if (pkgDyn == null)
                throw new ServerWarningException("无效的传入参数2!");

            try
            {
                lsFunc = pkgDyn.GetString("Func");
                // Func is matched case-insensitively; an unknown Func leaves the package unchanged
                // and it is echoed back without "BillInfo".
                switch (lsFunc.ToLower())
                {
                    case "refundment":
                        pkgDyn = online.VipcardRefundment(this.cnn, pkgDyn) as xdic;
                        break;
                    case "account_wkq":
                        pkgDyn = online.WkqProcess(cnn, pkgDyn) as xdic;
                        break;
                    case "付款信息":
                        pkgDyn = online.PaymentProcess(cnn, pkgDyn) as xdic;
                        break;
                }
            }
            catch (Exception ex)
            {
                System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".sql", g.xjson.to_string(pkgDyn) + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace, Encoding.Default);
                pkgDyn["ReturnCode"] = "false";
                pkgDyn["ErrorMessage"] = ex.Message;
            }
            finally
            {
                // "BillInfo" is removed from every result, successful or not, so detail lines are
                // not sent back to the caller.
                pkgDyn.Remove("BillInfo");
            }

            retvalue.Add(pkgDyn);
        }


        Write(g.xjson.to_string(retvalue));
    }

    /// <summary>
    /// Returns organ rows as JSON. The query stacks sys_organ four times with union all and is run
    /// twice with the results joined, so each organ row appears eight times in the output; "parm"
    /// is read but not used.
    /// </summary>
    public void MobileRequest()
    {
        string Data = string.Empty;
        string sql = string.Empty;
        List<xdic> dt;

        string parm = Request.Json.GetString("parm");
        sql = "select * from sys_organ union all select * from sys_organ union all select * from sys_organ union all select * from sys_organ";

        dt = cnn.GetSQLJSon(sql, null, Data);
        List<xdic> dt2 = cnn.GetSQLJSon(sql, null, Data);
        dt.AddRange(dt2);
        Response.Write(g.xjson.to_string(dt));
    }

    /// <summary>
    /// Accepts change documents and applies them to the exchange database in one of three ways. If
    /// "data" parses into a list and either Sec is "json" or no sql was sent, each document is
    /// turned into SQL, applied and processed, and the annotated list is returned. Otherwise, if
    /// "Item" and "data" are both given, the rows go to the item-specific UpdataToServer overload.
    /// Otherwise a raw sql longer than 20 characters is executed as is.
    /// </summary>
    public void UpdataToServer()
    {
        string sql = Request.Json.GetString("sql");
        string Sec = Request.Json.GetString("Sec");
        string Server = Request.Json.GetString("Server");
        string item = Request.Json.GetString("Item");
        string Data = Request.Json.GetString("Data");
        string errmsg = string.Empty;
        string MisType = Jalmevik.Forest.UnimassService<ForestServer<Token>>.MisType;

        string ls_corpid = this.corpid;
        string ls_branch_id = "";
        string organ = this.organ;
        string Json_Data = "";
        string ls_app = string.Empty;
        bool lb_flag = false;
        string returnstr = string.Empty;
        string retData = string.Empty;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        xdic dic = null;

        try
        {

            errmsg = Request.Json.GetString("Sec");

        }
        catch { }

        try
        {
            dic = Request.Json;
            if (dic.GetString("App") == String.Empty)
            {
                // Some clients send the application name as "Appname" instead of "zg-app"; either
                // one fills "App".
                dic["App"] = dic["zg-app"] ?? dic["Appname"];
                dic["ApplicationKey"] = dic["zg-token"];
            }


            organ = dic.GetString("organ");
            Data = dic.GetString("data");
            ls_app = dic.GetString("App").ToLower();
            ls_branch_id = dic.GetString("branch_id");
            if (ls_branch_id == String.Empty) ls_branch_id = dic.GetString("organ_code");
            // The request's corpid replaces the session corpid only when it is non-empty.
            if (dic.GetString("corpid") != String.Empty) ls_corpid = dic.GetString("corpid");
        }
        catch { }

        IForestConnection cnn2 = null;

        // In the "puma" module a new connection to database "db"+corpid is opened, using the ini
        // section named by Sec or "ServerConfig" when Sec is empty; only that connection is closed
        // in finally.
        if (NoName.ModuleFileName.ToLower() == "puma")
        {
            string inif = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";
            cnn2 = BaseConnection.GetConnection("", "[ServerConfig]");
            cnn2.Database = "db" + this.corpid;
            cnn2.DBMS = UnimassService<ForestServer<Token>>.sqlcnn.DBMS;
            cnn2.Open(inif, string.IsNullOrEmpty(Sec) ? "ServerConfig" : Sec);
        }
        else
        {
            cnn2 = cnn;
        }

        try
        {
        ShopExchange exchange = ShopExchange.GetShopExchange(UnimassService<ForestServer<Token>>.sys_config["MisType"]) as ShopExchange;
        exchange.corpid = ls_corpid;
        exchange.organ = organ;
        Console.WriteLine("ls_type:" + Sec);
        Console.WriteLine("ls_app:" + ls_app);

        List<xdic> rd = null;
        try
        {
            // Quoted "null" strings become JSON nulls before parsing, so such fields are stored as
            // NULL and not as the text "null".
            Data = Data.Replace("\"null\"", "null");
            // Two shapes are accepted: an object wrapping the list under "data", or a bare list. A
            // parse error is swallowed and leaves rd null, which skips the per-document path.
            if (Data.StartsWith("{\"data\":"))
            {
                dic = g.xjson.to_object(Data) as xdic;
                rd = (dic["data"] as object[]).Cast<xdic>().ToList();
            }
            else
            {
                rd = ForestJson.to_xdiclist(Data);
            }
        }
        catch { }

        // Bill save and audit items never use the per-document path; they fall through to the item
        // or raw-SQL branch.
        if (item == "审核票据" || item == "保存票据") rd = null;
        // Setting a non-empty sql keeps these items out of the per-document path unless Sec is
        // "json", and at 4 characters it is too short for the raw-SQL branch, so they end up in
        // the item branch when Data is present.
        if (item == "client_sell") sql = "xxxx";

        if (item == "生鲜折价码打印")
        {
            sql = "xxxx";
        }

        if (item == "commodity_req_chi")
        {
            sql = "xxxx";
            throw new Exception("aaaaa");
        }

        if (rd != null && (Sec == "json" || string.IsNullOrEmpty(sql)))
        {
            sql = string.Empty;

            foreach (xdic data in rd)
            {
                sb = new System.Text.StringBuilder();
                sql = string.Empty;
                #region 数据准备
                // From here on Sec holds the current document's id, not the ini section; the
                // delete/replace SQL, log names and follow-up queries are all keyed by it.
                Sec = ForestJson.GetItem(data, "id");

                // Detail lines may arrive under "BillInfo" or "detail"; a document with neither
                // has no detail SQL.
                object[] details = (data["BillInfo"] ?? data["detail"]) as object[];
                #endregion
                try
                {
                    // A copy of each incoming document is logged under logs\exchange_process,
                    // named with a timestamp and the id, or the tick count when the id is empty.
                    string p = Jalmevik.NoName.ApplicationPath + "\\logs\\exchange_process\\";
                    if (!Directory.Exists(p)) Directory.CreateDirectory(p);
                    p = p + "\\" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + (Sec == string.Empty ? System.DateTime.Now.Ticks.ToString() : Sec) + ".txt";
                    System.IO.File.WriteAllText(p, g.xjson.to_string(data));
                }
                catch
                {
                }

                if (Sec == string.Empty)
                {

                }
                else
                {
                    #region dtdata

                    // billid is cut to its first 40 characters before the header row is built.
                    if (data.GetString("billid").Length > 40)
                        data["billid"] = data.GetString("billid").Substring(0, 40);
                    // The old header and detail rows for this id are deleted first, so sending the
                    // same document again replaces it rather than duplicating it. The detail
                    // delete only runs when the header still exists in the same batch.
                    sql = string.Format("delete from datachange_fath where id='{0}';\r\n", Sec.Replace("'", "''"));
                    sb.AppendLine(sql);
                    if (details != null && details.Length > 0)
                    {
                        sql = string.Format("delete from datachange_chi where id='{0}' and exists(select 1 from datachange_fath where datachange_fath.id='{0}');\r\n", Sec.Replace("'", "''"));
                        sb.AppendLine(sql);
                    }
                    // The ShopExchange_prinelix implementation writes the header with "replace",
                    // all others with "insert"; the nested detail keys and returncode are excluded
                    // from the header columns.
                    if (exchange.GetType().Name == "ShopExchange_prinelix")
                    {
                        data["moditime"] = System.DateTime.Now;
                        sql = ForestJson.to_sql(data, "datachange_fath", "replace", "", "BillInfo,detail,returncode");
                        sb.AppendLine(sql);
                    }
                    else
                    {
                        data["moditime"] = System.DateTime.Now;
                        sql = ForestJson.to_sql(data, "datachange_fath", "insert", "", "BillInfo,detail,returncode");
                        sb.AppendLine(sql);
                    }
                    #endregion
                }

                foreach (xdic row in details ?? new object[0])
                {
                    // A missing "kd" is built from id, acceptid (or "0000" when empty) and
                    // line_no; for example id "A1", no acceptid, line_no "3" gives "A1,0000,3".
                    if (!row.ContainsKey("kd") || row.GetString("kd") == string.Empty)
                        row["kd"] = row.GetString("id") + "," + (row.GetString("acceptid") == string.Empty ? "0000" : row.GetString("acceptid")) + "," + row.GetString("line_no");
                    // Dates are kept only when they parse and are exactly 10 characters, so a
                    // value with a time part is set to null; values containing "-." are also
                    // nulled.
                    if (!xapi.IsDateTime(row.GetString("makedate")) || row.GetString("makedate").Length != 10) row["makedate"] = null;
                    if (!xapi.IsDateTime(row.GetString("expiredate")) || row.GetString("expiredate").Length != 10) row["expiredate"] = null;
                    if (row.GetString("makedate").IndexOf("-.") >= 0) row["makedate"] = null;
                    if (row.GetString("expiredate").IndexOf("-.") >= 0) row["expiredate"] = null;
                    if (row.GetString("makedate").Length > 10) row["makedate"] = null;
                    // An empty sale_price becomes 0 and barcode is cut to its first 16 characters.
                    if (row.GetString("sale_price") == string.Empty) row["sale_price"] = 0;
                    if (row.GetString("barcode").Length > 16) row["barcode"] = row.GetString("barcode").Substring(0, 16);
                }

                // Any detail whose costprice is not numeric, including an empty one, gets
                // costprice 0 in the loop below.
                var badrows = details?.Where(row => !xapi.IsNumber((row as xdic).GetString("costprice")));

                foreach (xdic row in badrows ?? new object[0])
                {
                    row["costprice"] = 0;
                }

                if (exchange.GetType().Name == "ShopExchange_prinelix")
                {
                    // Only detail rows with a non-empty amount are written; rows without it carry
                    // no price data.
                    sql = details == null ? null : ForestJson.to_sql(details.Where(row => (row as xdic).GetString("amount") != string.Empty), "datachange_chi", "replace", "", "nd");//不出售的没有价格信息
                    sb.AppendLine(sql);
                }
                else
                {
                    sql = details == null ? null : ForestJson.to_sql(details.Where(row => (row as xdic).GetString("amount") != string.Empty), "datachange_chi", "insert", "", "nd");//不出售的没有价格信息
                    sb.AppendLine(sql);
                }

                // When the request has no organ, the document's own organ, app and branch fields
                // are used.
                organ = dic.GetString("organ");
                if (organ == string.Empty)
                {
                    organ = data.GetString("organ");
                    Data = data.GetString("data");
                    ls_app = data.GetString("App").ToLower();
                    ls_branch_id = data.GetString("branch_id");
                    if (ls_branch_id == String.Empty) ls_branch_id = data.GetString("organ_code");
                }

                // The lock makes sure only one document is applied at a time, across all requests
                // that use the same lock object.
                lock (__UpdataLocker)
                {
                    System.Exception fe = null;
                    try
                    {
                        int i = 0;
                        // Up to four attempts are made: attempts with i = 0, 1 and 2 each wait
                        // 1000 ms after failing, and the fourth failure is rethrown into the outer
                        // catch.
                        while (i <= 3)
                        {
                            try
                            {
                                lb_flag = exchange.UpdataToServer(cnn2, sb.ToString());
                                if (!lb_flag)
                                {
                                    // A failed batch is saved to Temp\<id>.sql before the
                                    // exchange's error message is thrown.
                                    System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\" + Sec + ".sql", sb.ToString(), System.Text.Encoding.Default);
                                    throw new ForestException(exchange.Errmsg);
                                }
                                break;
                            }
                            catch (System.Exception loop)
                            {
                                if (i >= 3)
                                {
                                    throw loop;
                                }
                                i++;
                                System.Threading.Thread.Sleep(1000);
                            }
                        }

                        #region process
                        if (Sec == string.Empty)
                        {

                        }
                        else
                        {
                            // The header row must exist after the write; if it does not, the
                            // document is reported as failed before DataExchangeProcess runs.
                            sql = string.Format("select 1 from datachange_fath where id='{0}'", Sec.Replace("'", "''"));
                            returnstr = cnn2.GetString(sql);
                            if (returnstr == string.Empty)
                                throw new System.Exception("数据上传失败(datachange_fath not exists)!");

                            lb_flag = exchange.DataExchangeProcess(cnn2, Sec);
                            if (!lb_flag) throw cnn2.ex ?? new System.Exception("数据上传失败(未知异常)!");

                            // targetid collects the bill ids produced for this document from the
                            // detail rows, from check_fath by sourceid, and from
                            // datachange_proclog.
                            sql = string.Format("select billid from datachange_chi where id='{0}' and ifnull(billid,'')<>'' group by billid\r\nunion all\r\nselect id as billid from check_fath where sourceid='{0}' group by id\r\nunion all\r\nselect id as billid from datachange_proclog where id='{0}' group by id\r\n", Sec.Replace("'", "''"));
                            List<xdic> r = cnn2.GetSQLJSon(sql);
                            returnstr = string.Join(",", r.Select(row => row.GetString("billid")));


                            // window_config is a shared cache loaded from the database once, the
                            // first time it is found empty; later calls reuse it.
                            if (Service.window_config == null || Service.window_config.Count <= 0)
                            {
                                sql = string.Format("select * from window_config where corpid='{0}'", corpid);
                                var tempr = cnn2.GetSQLJSon(sql);
                                Service.window_config.AddRange(tempr);
                            }

                            // Price-label documents ("价签") start a separate thread for PrintLabel
                            // when w_print_main has AutoPrintLabel set to "yes"; printing errors
                            // are only logged and do not change the upload result.
                            if (data.GetString("command").Contains("价签")
                                    && Service.window_config.Exists(row => row.GetString("window") == "w_print_main" && row.GetString("code").ToLower() == "AutoPrintLabel".ToLower() && row.GetString("message").ToLower() == "yes")
                                    )
                            {
                                new System.Threading.Thread(() =>
                                {
                                    try
                                    {
                                        PrintLabel(data);
                                    }
                                    catch (System.Exception ex)
                                    {
                                        xerr.save_exception(ex);
                                        Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
                                    }
                                }).Start();
                            }
                        }
                        #endregion
                        // Reached only after the write, the existence check and
                        // DataExchangeProcess all succeed; any failure is caught below and
                        // reported in the document instead of being thrown.
                        data["ReturnCode"] = "true";
                        data["targetid"] = returnstr;
                    }
                    catch (System.Exception e)
                    {
                        fe = e;
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);

                        data["ReturnCode"] = "false";
                        data["ErrorMessage"] = e.Message;
                    }
                    finally
                    {
                        try
                        {
                            // The document, the generated SQL and any error message are written to
                            // logs\<id>.sql whether the document succeeded or failed.
                            System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\logs\\" + Sec + ".sql", xjson.to_string(data) + "\r\n\r\n" + sb.ToString() + "\r\n\r\n" + (fe == null ? "" : fe.Message + "\r\n" + fe.Message), Encoding.Default);
                        }
                        catch (System.Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                        // BillInfo is cleared so the returned list does not carry the detail
                        // lines.
                        data["BillInfo"] = null;
                    }
                }
            }
            retData = xjson.to_string(rd);
            Console.WriteLine(retData);
            Write(retData);
        }
        else if (item != string.Empty && Data != string.Empty)
        {
            // Data may be one object or an array; a single object is wrapped in a one-element
            // array, any other shape passes null rows.
            object[] rows = null;
            object d0 = xjson.to_object(Data);
            if (d0 is xdic)
            {
                rows = new object[] { d0 };
            }
            else if (d0 is object[])
            {
                rows = (object[])d0;
            }

            lb_flag = exchange.UpdataToServer(cnn2, item, rows);
            if (!lb_flag) throw new ForestException(exchange.Errmsg);

            Write(xjson.to_string(rows));
        }
        else
        {
            // SQL of 20 characters or fewer, including the "xxxx" markers set above, is not
            // executed.
            if (sql.Length > 20)
            {
                lb_flag = exchange.UpdataToServer(cnn2, sql);
                if (!lb_flag) throw new ForestException(exchange.Errmsg);
            }
        }

        #region post process
        // After a discount-code print upload, the commodity price tags are sent on.
        if (item == "生鲜折价码打印")
        {
            Service.SendCommodityPriceTag(cfg);
        }
        #endregion
        }
        finally
        {
            if (NoName.ModuleFileName.ToLower() == "puma") cnn2.Close();
        }
    }

    /// <summary>
    /// Prints price labels for the commodities in one change document. It uses the cached
    /// w_print_main settings for this corpid and returns without printing if AutoPrintLabel is not
    /// "yes", the label style file or printer is not set or the file is missing, the command has no
    /// "价签", or the document id is empty. The label layout is loaded into a Sybase DataStore,
    /// filled with the matching commodity rows and printed on the configured printer.
    /// </summary>
    public void PrintLabel(xdic dic)
    {
        string reportpath = string.Empty;
        string printer = string.Empty;
        string sql = string.Empty;
        string label = string.Empty;

        var rs = Service.window_config.FindAll(row => row.GetString("corpid") == corpid && row.GetString("window") == "w_print_main");
        if (!rs.Exists(row => row.GetString("code").ToLower() == "AutoPrintLabel".ToLower() && row.GetString("message").ToLower() == "yes")) return;

        foreach (xdic row in rs)
        {
            // Setting codes are matched in two spellings, mixed case and all lowercase; the
            // style-file path has forward slashes turned into backslashes.
            switch (row.GetString("code"))
            {
                case "LabelStyleFile":
                case "labelstylefile":
                    reportpath = row.GetString("message").Replace("/", "\\");
                    break;
                case "DefaultLabelPrinter":
                case "defaultlabelprinter":
                    printer = row.GetString("message");
                    break;
            }
        }
        if (reportpath == string.Empty || !File.Exists(reportpath)) return;
        if (printer == string.Empty) return;

        if (!dic.GetString("command").Contains("价签")) return;
        if (dic.GetString("id") == string.Empty) return;

        label = reportpath.ReadAllFormatText();
        // A cloned connection is used because this method may run on its own thread while the
        // request connection is still in use.
        using (SQLDbConnection po = cnn.Clone() as SQLDbConnection)
        {
            po.Open();
            sql = @"select commodity.* from commodity inner join datachange_chi on datachange_chi.id='{0}' and datachange_chi.code=commodity.code";
            // The '{0}' placeholder is swapped for a "?" parameter and the document id is passed
            // as its value, so the id is not spliced into the SQL text.
            rs = po.GetSQLJSon(sql.Replace("'{0}'", "?"), dic.GetString("id"));

            Sybase.DataWindow.DataStore ds = new Sybase.DataWindow.DataStore();
            // The label syntax may refer to objects in bill_query.dll, so the library list must be
            // set before Create.
            ds.LibraryList = Jalmevik.NoName.ApplicationPath + "\\bill_query.dll";
            ds.Create(label);
            Sybase_ext.ImportJson(ds, rs);
            ds.Modify(string.Format("DataWindow.Printer='{0}'", printer));
            ds.Print();
        }
    }

    /// <summary>
    /// Forwards "parm" to the card interface's UpdateCustomerInfo and returns its result, as is if
    /// it is a string and as JSON otherwise. Unlike UpdateOrAddCustomerInfo, corpid and organ come
    /// from the global sys_config, not from this action's session.
    /// </summary>
    public void UpdateCustomerInfo()
    {
        string MisType = Jalmevik.Forest.UnimassService<ForestServer<Token>>.MisType;
        string parm = Request.Json.GetString("parm");

        n_onlinepay online = null;
        string Json_Data = string.Empty;
        string inif = string.Empty;
        object retvalue = null;
        inif = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

        if (MisType == string.Empty) MisType = "jalmevik";

        xdic dic = g.xjson.to_object(parm) as xdic;
        online = n_onlinepay.GetInterFace("储值卡", MisType, null, null);
        online.iniFile = UnimassService<ForestServer<Token>>.sys_config["iniFile"];
        online.corpid = UnimassService<ForestServer<Token>>.sys_config["corpid"];
        online.sys_config = new xdic { ["corpid"] = UnimassService<ForestServer<Token>>.sys_config["corpid"], ["organ"] = UnimassService<ForestServer<Token>>.sys_config["organ"] };

        retvalue = online.UpdateCustomerInfo(null, dic);

        Json_Data = retvalue is string ? retvalue as string : xjson.to_string(retvalue);
        Write(Json_Data);
    }

    /// <summary>
    /// Same flow as UpdateCustomerInfo but calls UpdateOrAddCustomerInfo, and corpid and organ come
    /// from this action's session.
    /// </summary>
    public void UpdateOrAddCustomerInfo()
    {
        string MisType = Jalmevik.Forest.UnimassService<ForestServer<Token>>.MisType;
        string parm = Request.Json.GetString("parm");

        n_onlinepay online = null;
        string Json_Data = string.Empty;
        string inif = string.Empty;
        object retvalue = null;
        inif = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

        if (MisType == string.Empty) MisType = "jalmevik";

        xdic dic = g.xjson.to_object(parm) as xdic;
        online = n_onlinepay.GetInterFace("储值卡", MisType, null, null);
        online.iniFile = UnimassService<ForestServer<Token>>.sys_config["iniFile"];
        online.corpid = this.corpid;
        online.sys_config = new xdic { ["corpid"] = this.corpid, ["organ"] = this.organ };

        retvalue = online.UpdateOrAddCustomerInfo(null, dic);

        Json_Data = retvalue is string ? retvalue as string : xjson.to_string(retvalue);
        Write(Json_Data);
    }

    /// <summary>
    /// Runs the posted sql in one transaction on a new connection to "db"+corpid; SQL of 5
    /// characters or fewer is skipped, and the connection is closed in every case. A failed
    /// transaction rethrows the connection's stored exception.
    /// </summary>
    public void UploadCardInfo()
    {
        string item = Request.Json.GetString("item");
        string sql = Request.Json.GetString("sql");
        string ini2File = UnimassService<ForestServer<Token>>.sys_config["iniFile"];
        SQLDbConnection cnn = null;
        cnn = new SQLDbConnection();

        cnn.Database = "db" + this.corpid;
        cnn.Open();
        try
        {
            string errmsg;
            string ls_card_type = item;
            if (sql.Length > 5 && !cnn.ExecuteSQLTransaction(sql))
                throw cnn.ex;
        }
        catch
        {
            throw;
        }
        finally
        {
            cnn.Close();
        }
    }

    [PublicCommand]
    public void UploadFile()
    {
        string path = string.Empty;
        // The file's metadata travels as JSON in the X-File-Name header; the body is the raw file
        // content.
        string Type = Request.Headers["X-File-Type"];
        string Name = Request.Headers["X-File-Name"];
        xdic Data = xjson.to_object(Name) as xdic;
        string ls_path = string.Empty;
        string ls_ext = string.Empty;

        // The ApplicationKey in the metadata must equal BaseConnection.ApplicationKey before
        // anything is written.
        if (Data.GetString("ApplicationKey") != BaseConnection.ApplicationKey)
            throw new ServerWarningException("未经授权的访问!");

        // Only "bill_print" and "picture" uploads are accepted; "provider" and any other type are
        // rejected.
        switch (Type)
        {
            case "bill_print":
                break;
            case "picture":
                break;
            case "provider":
            default:
                throw new ServerWarningException("未正确定义的请求!");
        }

        path = Data.GetString("ServerPath");
        if (path == string.Empty)
            throw new ServerWarningException("服务器目录未正确批定!");

        // The stored name comes from "path", or, when that is empty, from the file name part of
        // "File".
        ls_path = Data.GetString("path");
        if (ls_path == string.Empty)
        {
            ls_path = new System.IO.FileInfo(Data.GetString("File")).Name;
            System.Console.WriteLine("aaaa");
        }
        ls_ext = ls_path.ToLower();

        // Executable and binary extensions are refused, matched on the lowercased name.
        if (ls_ext.EndsWith(".exe") || ls_ext.EndsWith(".dll")
            || ls_ext.EndsWith(".bin") || ls_ext.EndsWith(".obj")
            || ls_ext.EndsWith(".com")
            )
            throw new ServerWarningException("不被接受的文件类型");

        // ServerPath is taken as relative to the application folder, and the combined path must
        // still lie inside that folder.
        path = Jalmevik.NoName.ApplicationPath + "\\" + path;
        if (!IsWithinFolder(Jalmevik.NoName.ApplicationPath, path))
            throw new ServerWarningException("服务器目录未正确批定!");
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        ls_path = path + "\\" + ls_path.GetFileInfo().FileName;
        // Any existing file is deleted first because File.OpenWrite does not truncate, so a
        // shorter upload would otherwise keep the old trailing bytes.
        if (File.Exists(ls_path))
            File.Delete(ls_path);

        using (var fileStream = File.OpenWrite(ls_path))
        {
            Request.InputStream.CopyTo(fileStream);
        }
    }

    public void UpPosProcess()
    {
    }

    public void UpProcessResult()
    {

    }


    /// <summary>
    /// 开卡流程、储值等会员登记时中途执行的会员资料上传
    /// </summary>
    public void VipInfoTraffic(xdic dic)
    {
        // Port starts as "0" so that a missing or non-numeric "Port" leaves Port_number at 0 and
        // triggers the configuration error below.
        string retstr = string.Empty; string Server = string.Empty; string Port = "0"; int Port_number = 0;
        string ls_retcode = string.Empty;

        SQLDbConnection delcnn = UnimassService<ForestServer<Token>>.sqlcnn.Clone() as SQLDbConnection;
        HttpConnection createsocket = new HttpConnection();

        try
        {
            delcnn.Database = "db" + this.corpid;
            delcnn.Open();
            // With a centerid set and VipDown "1", member data is pushed over a socket to the
            // Server/Port from dic, except when nature is "8" and SYS_JMFS is "自主模式", which skips
            // the push. Without those settings, the member-integral send is queued on the thread
            // pool, where errors are only logged.
            if (UnimassService<ForestServer<Token>>.sys_config["centerid"] != string.Empty
                && UnimassService<ForestServer<Token>>.sys_config["VipDown"] == "1")
            {
                if (UnimassService<ForestServer<Token>>.sys_config["nature"] != "8" || UnimassService<ForestServer<Token>>.sys_config["SYS_JMFS"] != "自主模式")
                {
                    Server = ForestJson.GetItem(dic, "Server");
                    Port = ForestJson.GetItem(dic, "Port");
                    if (base_function.IsNumber(Port)) Port_number = int.Parse(Port);
                    if (Port_number <= 0) throw new Exception("服务器Port配置错误!");
                    if (!createsocket.Connect(Server, Port_number)) throw new Exception("服务器连接失败!");

                    n_onlinepay_prinelix online_prinelix = new n_onlinepay_prinelix();
                    online_prinelix.VipInfoTraffic(delcnn, createsocket, "");
                }
            }
            else
            {
                ThreadPool.QueueUserWorkItem(state =>
               {
                   try
                   {
                       Service.SendVipIntegralTimerWrapper(cfg);
                   }
                   catch (Exception ex)
                   {
                       Console.WriteLine(ex.Message + "\r\n\r\n" + ex.StackTrace);
                       xerr.save_exception(ex);
                   }
               });
            }
        }
        finally
        {
            // Both the cloned database connection and the socket are closed on every path,
            // including the thread-pool path where the clone was opened but not used.
            delcnn?.Close();
            createsocket?.Close();
        }
    }

    public void WebAutoFxProcess()
    {
    }

    /// <summary>
    ///  微卡券流程处理
    /// </summary>
    public void WkqProcess()
    {
        // Only provider "联科快付" is sent to the 微卡券 interface; any other provider is answered with
        // ReturnCode "OK" without further processing. Errors are dumped to Temp and returned as
        // ReturnCode "false", and "BillInfo" is always removed from the reply.
        string parm = Request.Json.GetString("parm");

        n_onlinepay online = null;
        string Json_Data = string.Empty;
        string inif = string.Empty;
        string lsFunc = string.Empty;
        string lsProvider = string.Empty;
        System.Collections.Generic.List<object> retvalue = new System.Collections.Generic.List<object>();
        xdic pkgDyn = null;

        inif = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

        pkgDyn = g.xjson.to_object(parm) as xdic;
        if (pkgDyn == null) throw new WarningException("请求参数错误");
        try
        {
            lsProvider = pkgDyn.GetString("provider");
            switch (lsProvider)
            {
                case "联科快付":
                    online = n_onlinepay.GetInterFace("微卡券", lsProvider, null, null);
                    online.sys_config = new xdic { ["corpid"] = this.corpid, ["organ"] = this.organ };
                    online.corpid = this.corpid;
                    pkgDyn = online.WkqProcess(null, pkgDyn) as xdic;
                    break;
                default:
                    pkgDyn["ReturnCode"] = "OK";
                    break;
            }
        }
        catch (Exception ex)
        {
            System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".sql", g.xjson.to_string(pkgDyn) + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace, Encoding.Default);
            pkgDyn["ReturnCode"] = "false";
            pkgDyn["ErrorMessage"] = ex.Message;
        }
        finally
        {
            pkgDyn.Remove("BillInfo");
        }

        Write(g.xjson.to_string(pkgDyn));
    }

    public void Authen()
    {
        // Passes CheckAuthen the result of comparing the request's ApplicationKey with a fixed
        // literal, together with the message used when the check fails.
        CheckAuthen(Request.Json["ApplicationKey"]?.ToString() == "YOUR-APPLICATION-KEY", "访问令牌无效。");
    }

    [ActionConfig(NeedInit = false)]
    public void Hello()
    {
        // Replies with the current local time in the "R" (RFC 1123) format.
        Response.Write(DateTime.Now.ToString("R"));
    }
}
