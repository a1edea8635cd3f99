/*
 * Uploads batches of xdic records to the server database by building SQL text and running it
 * through the IForestConnection. UpdataToServer first resolves the corp id, points hc.Database at
 * "db" plus that id and reads the organ code, then branches on func: client sales, saving bills,
 * verifying bills, shelf-location rows and fresh markdown codes. Within a branch, records are
 * mutated in place: ids, defaults, ReturnCode, errmsg and the removal of "detail" are what the
 * caller reads back. UpCommodityToServer builds one commodity request bill with its lines in a
 * single transaction. EscapeSqlText prepares every value that is spliced into hand-written SQL
 * literals.
 */
using g;
using Sybase.DataWindow;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Jalmevik.Forest.Tools.ShopExchange
{
    public partial class ShopExchange_prinelix : ShopExchange
    {
        /// <summary>
        /// Doubles backslashes first and then single quotes, so the result can sit inside a
        /// single-quoted SQL literal, e.g. it's\x becomes it''s\\x. A null value gives an empty
        /// string through Convert.ToString.
        /// </summary>
        private static string EscapeSqlText(object value)
        {
            return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Returns true whenever it finishes; failures reach the caller as exceptions, except in
        /// the verify branch, which stores each record's error in errmsg. An unrecognised func does
        /// nothing and still returns true.
        /// </summary>
        public override bool UpdataToServer(IForestConnection hc, string func, object[] obj1)
        {
            // Collects the statements for one transaction: it is recreated per record in the
            // client-sale and save branches, but shared by all records in the shelf and markdown
            // branches, which run one transaction at the end.
            StringBuilder sb_bus = new StringBuilder();
            string sql = string.Empty;
            // Sequence name handed to GetServerBillid for new bill numbers; the save and markdown
            // branches overwrite it.
            string busname = "bill_" + "072";
            string sid = string.Empty;
            string rec = string.Empty;
            string corpid = string.Empty;
            string paymentcode = string.Empty;
            string organ_code = string.Empty;
            string bill_type = string.Empty;
            string fath = string.Empty;
            string chi = string.Empty;
            string field = string.Empty;
            string columns = string.Empty;

            // arr_chi holds a record's "detail" lines and arr_acc its "cAcc" lines; the as-casts
            // leave null when a key is missing or not an array.
            object[] arr_chi = null;
            object[] arr_acc = null;

            //取得企业账套编码
            sql = "select message from unpointx.system_config where code='CORPID'";
            // A non-empty this.corpid takes precedence, and the config table in the unpointx
            // schema is queried only when it is empty.
            corpid = this.corpid != string.Empty ? this.corpid : hc.GetString(sql);
            if (corpid == string.Empty) throw new ServerWarningException("获取系统配置失败!");

            // Must be set before the organ-code query, because that query and most later
            // statements qualify table names with hc.Database.
            hc.Database = "db" + corpid;
            sql = string.Format("select message from {0}.system_config where code='MS' ", hc.Database);
            organ_code = hc.GetString(sql);
            // rec comes from organ_code through xapi.right with 2 and is passed as the third
            // argument of every GetServerBillid call in this method.
            rec = xapi.right(organ_code, 2);
            if (func == "client_sell")
            {
                // Serialized before the loop changes anything, so the log written in the finally
                // block holds the input as received next to obj1 after it was modified.
                string commands = xjson.to_string(obj1);
                // Each sale gets its own bill number and its own transaction, so when a later sale
                // throws, the sales before it stay committed.
                foreach (xdic json in obj1)
                {
                    if (json == null) continue;

                    sb_bus = new StringBuilder();

                    // The number is drawn before the duplicate check below, so a sale that is
                    // skipped as already present has still taken one.
                    sid = hc.GetServerBillid(corpid, busname, rec);
                    if (sid == string.Empty) throw new ServerWarningException("获取票据号失败!");

                    // salesitems must be an object array; if it is missing, the as-cast yields
                    // null and foreach throws a NullReferenceException.
                    foreach (xdic item in (json["salesitems"] as object[]))
                    {
                        if (item == null) continue;
                        item["corpid"] = corpid;
                        item["id"] = sid;
                        // Cost fields are zeroed here and filled from commodity by the update
                        // statement that runs after these lines are inserted.
                        item["costprice"] = 0;
                        item["spec_costprice"] = 0;
                        item["amount"] = item.GetDecimal("amount");
                        item["sum_sell"] = item.GetDecimal("sum_sell");
                        // Unit price is sum_sell / amount rounded to 2 places with Math.Round's
                        // default to-even rule: 10 / 3 gives 3.33, and 4.69 / 2 = 2.345 gives
                        // 2.34; an amount of 0 gives 0 rather than dividing by zero.
                        item["client_price"] = item.GetDecimal("amount") == 0 ? 0m : Math.Round(item.GetDecimal("sum_sell") / item.GetDecimal("amount"), 2);
                        item["batch_price"] = item.GetDecimal("amount") == 0 ? 0m : Math.Round(item.GetDecimal("sum_sell") / item.GetDecimal("amount"), 2);
                        item["kd"] = base_function.GenerateGUID().ToLower();
                        item["tick"] = 100;
                        // A quantity and total of opposite sign, e.g. amount 2 with sum_sell -5,
                        // dumps the whole sale to a millisecond-stamped errsave_ file under logs;
                        // the line is still saved.
                        if ((item.GetDecimal("amount") > 0 && item.GetDecimal("sum_sell") < 0) || (
                            item.GetDecimal("amount") < 0 && item.GetDecimal("sum_sell") > 0))
                        {
                            System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + @"\logs\errsave_"
                            + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt", xjson.to_string(json));
                        }
                    }

                    // Builds the sell_chi statement from all sales lines, limited to the listed
                    // column names.
                    sql = ForestJson.to_sql(json["salesitems"], hc.Database + ".sell_chi", "", "corpid,id,code,barcode,amount,costprice,spec_costprice,price,client_price,batch_price,remark,kd,tick");
                    sb_bus.AppendLine(sql);

                    // Runs in the same batch after the line insert: natures starting with '联营'
                    // take commodity.rate as cost, all others take commodity.costprice, and nature
                    // is copied too; this matches on the bill id, so it needs sid already set on
                    // the lines.
                    sql = string.Format(@"update {0}.sell_chi inner join {0}.commodity commodity on commodity.code={0}.sell_chi.code
						set {0}.sell_chi.costprice=(case when commodity.nature like '联营%' then commodity.rate else commodity.costprice end),{0}.sell_chi.nature=commodity.nature
						where {0}.sell_chi.id='{1}';", hc.Database, sid);
                    sb_bus.AppendLine(sql);

                    json["corpid"] = corpid;
                    json["id"] = sid;
                    // busdate is the date part of selldate, and billid joins posid, selldate as
                    // yyMMdd and receipt with commas, e.g. posid 03 and receipt 1234 give
                    // "03,<yyMMdd>,1234".
                    json["busdate"] = json.GetDateTime("selldate").ToString("yyyy-MM-dd");
                    json["billid"] = json.GetString("posid") + "," + json.GetDateTime("selldate").ToString("yyMMdd") + "," + json.GetString("receipt");
                    json["export"] = "卖场";
                    // Substring(0, 4) throws ArgumentOutOfRangeException when client is shorter
                    // than four characters.
                    json["import"] = json.GetString("client").Substring(0, 4);
                    json["vipno"] = json.GetString("card_face") == string.Empty ? "" : "会员卡:" + json.GetString("card_face");
                    json["operator"] = "SYSTEM";
                    json["recdate"] = DateTime.Now;
                    json["verifier"] = "";
                    json["bill_type"] = "客户批发销售单";
                    json["organ_code"] = organ_code;

                    // If sell_fath already has this billid, the sale is skipped: the statements
                    // built so far are never run, because sb_bus is recreated for the next sale,
                    // and no log file is written.
                    sql = string.Format("select 1 from {0}.sell_fath where billid='{1}'", hc.Database, EscapeSqlText(json.GetString("billid")));
                    bill_type = hc.GetString(sql);
                    if (bill_type != string.Empty) continue;

                    sql = ForestJson.to_sql(json, hc.Database + ".sell_fath", "", "corpid,id,busdate,billid,organ,export,import,client,posid,receid,operator,vipno,verifier,recdate,ver_date,bill_type,organ_code");
                    sb_bus.AppendLine(sql);

                    //付款方式（支持金额通配符）
                    foreach (xdic pay in (json["salestender"] as object[]))
                    {
                        if (pay == null) continue;
                        // Maps the tender name to a sell_fath amount column; an unlisted name hits
                        // default, whose continue moves to the next tender without writing
                        // anything. A '赊销' tender also stores its original name in opayment.
                        switch (pay.GetString("payment"))
                        {
                            case "现金": paymentcode = "cash"; break;
                            case "支付宝": paymentcode = "alipay"; break;
                            case "微支付": paymentcode = "wxzf"; break;
                            case "代金券": paymentcode = "ticket"; break;
                            case "支票": paymentcode = "cheque"; break;
                            case "信用卡": paymentcode = "credit"; break;
                            case "折扣券": paymentcode = "rebate"; break;
                            case "提货卡": paymentcode = "debit"; break;
                            case "赊销":
                                paymentcode = "sum_other";
                                sql = string.Format("update {0}.sell_fath set opayment='{2}' where id='{1}';", hc.Database, sid, EscapeSqlText(pay["payment"]));
                                sb_bus.AppendLine(sql);
                                break;
                            default:
                                continue;
                        }
                        // ifnull(col,0)+amount makes tenders of the same kind add up, e.g. two
                        // cash tenders of 30 and 20 give cash = 50. The invariant culture keeps
                        // '.' as the decimal point. These updates follow the header insert in the
                        // batch, so they find the header row.
                        sql = string.Format("update {0}.sell_fath set {2}=ifnull({2},0) +{3} where id='{1}';", new object[] { hc.Database, sid, paymentcode, pay.GetDecimal("sum_sell").ToString(CultureInfo.InvariantCulture) });
                        sb_bus.AppendLine(sql);
                    }

                    try
                    {
                        // Header, lines, cost update and tender updates commit together; the
                        // verify procedure runs outside that transaction, so if it fails the sale
                        // stays saved and the method still throws.
                        if (!hc.ExecuteSQLTransaction(sb_bus.ToString()))
                            throw hc.ex ?? new Exception(hc.ErrorMessage);

                        sql = string.Format("call {0}.up_sell_verify('{1}','{2}','{3}')", new object[] { hc.Database, corpid, sid, "SYSTEM" });
                        if (hc.ExecuteSQL(sql) < 0)
                            throw hc.ex ?? new Exception(hc.ErrorMessage);
                    }
                    finally
                    {
                        // Written on success and on failure; the name has only second precision,
                        // so sales in the same second share one file and the last write wins. If
                        // logs\PayResult does not exist, File.WriteAllText throws and that
                        // exception replaces any exception raised in the try block.
                        System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + @"\logs\PayResult\clinet_sell_"
                            + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt", "\r\n\r\n" + commands + "\r\n\r\n" + xjson.to_string(obj1) + "\r\n\r\n" + sb_bus.ToString());
                    }
                }
            }
            else if (func == "保存票据")
            {
                // Records with more than three keys are treated as full bills with a header;
                // smaller ones skip the type switch and reuse the busname, fath and chi left by
                // the previous record, or empty strings for the first.
                foreach (xdic json in obj1)
                {

                    if (json == null) continue;

                    if (json.Keys.Count > 3)
                    {
                        // Chooses the number sequence and the header and detail tables: both price
                        // bills share the adjust tables, and three bill types share the billdata
                        // tables. Other types are marked FAIL and skipped without touching the
                        // database.
                        switch (json.GetString("bill_type"))
                        {
                            case "商品售价变更单": busname = "bill_041"; fath = "adjust_fath"; chi = "adjust_chi"; break;
                            case "建档申请单": busname = "bill_001"; fath = "commodity_req_fath"; chi = "commodity_req_chi"; break;
                            case "商品价格调整单": busname = "bill_092"; fath = "adjust_fath"; chi = "adjust_chi"; break;
                            case "商品验收单": busname = "bill_007"; fath = "billdata_fath"; chi = "billdata_chi"; break;
                            case "门店要货申请单": busname = "bill_019"; fath = "billdata_fath"; chi = "billdata_chi"; break;
                            case "商品采货单": busname = "bill_183"; fath = "billdata_fath"; chi = "billdata_chi"; break;
                            default:
                                json["ReturnCode"] = "FAIL";
                                json["errmsg"] = "该单据不允许在手机上修改";
                                json.Remove("detail");
                                continue;
                        }
                    }

                    sb_bus = new StringBuilder();
                    StringBuilder sb_other = new StringBuilder();

                    //单据ID
                    sid = json.GetString("id");
                    // A new number is drawn only for a full record with no id; an existing id
                    // means the bill is being edited.
                    if (sid == string.Empty && json.Keys.Count > 3)
                    {
                        sid = hc.GetServerBillid(corpid, busname, rec);
                        if (sid == string.Empty) throw new ServerWarningException("获取票据号失败!");

                        json["id"] = sid;
                    }

                    List<xdic> rs = null;
                    List<xdic> rsNull = null;

                    // 明细数据写入
                    arr_chi = json["detail"] as object[];
                    arr_acc = json["cAcc"] as object[];
                    // Lines with an empty id are new and receive corpid, the bill id, a lowercase
                    // GUID kd and tick 100; existing lines keep their keys so the replace below
                    // overwrites their rows.
                    if (arr_chi != null && arr_chi.Length > 0)
                    {
                        foreach (xdic item in arr_chi)
                        {
                            if (item == null) continue;

                            //如果是新数据
                            if (item.GetString("id") == string.Empty)
                            {
                                item["corpid"] = corpid;
                                item["id"] = sid;
                                item["kd"] = base_function.GenerateGUID().ToLower();
                                item["tick"] = 100;
                            }
                            if ((item.GetDecimal("amount") > 0 && item.GetDecimal("sum_sell") < 0) || (
                                item.GetDecimal("amount") < 0 && item.GetDecimal("sum_sell") > 0))
                            {
                                System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + @"\logs\errsave_"
                                + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt", xjson.to_string(json));
                            }
                        }

                        // Reads the detail table's columns from syscolumns. For bit columns, the
                        // 'b' and quote characters are stripped from the default, so b'1' becomes
                        // 1 and int.Parse can read it.
                        sql = string.Format("select syscolumns.*,(case when coltype='bit' then replace(replace(column_default,'b',''),'\\'','') else column_default end) as column_default from syscolumns where tbname='{0}' ", chi);
                        rs = hc.GetSQLJSon(sql);
                        // Only NOT NULL columns get defaults filled in, so the replace statement
                        // does not leave them empty.
                        rsNull = rs.FindAll(row => row.GetString("allow_null").ToUpper() == "NO");
                        foreach (xdic item in arr_chi)
                        {
                            foreach (xdic line in rsNull)
                            {
                                field = line.GetString("name");
                                // Contains checks whether the column type is a substring of the
                                // list, so "int" and "decimal" match but "bigint" does not; a
                                // matching column whose value is not numeric is set to 0.
                                if ("int,bit,decimal,double".Contains(line.GetString("coltype").ToLower()) && !xapi.IsNumber(item.GetString(field)))
                                {
                                    item[field] = 0;
                                }
                                if (line.GetString("coltype") == "bit")
                                {
                                    item[line.GetString("name")] = item[line.GetString("name")] ?? int.Parse(line.GetString("column_default"));
                                }
                                else if (line.GetString("column_default").ToUpper().StartsWith("CURRENT_TIMESTAMP"))
                                {
                                    item[line.GetString("name")] = DateTime.Now;
                                }
                                else
                                {
                                    // Other NOT NULL columns keep their value and only take the
                                    // table default when the value is null.
                                    item[line.GetString("name")] = item[line.GetString("name")] ?? line["column_default"];
                                }
                            }
                        }

                        // The column list covers every column of the table, not just the NOT NULL
                        // ones.
                        columns = string.Join(",", from row in rs select row.GetString("name"));
                        sql = ForestJson.to_sql(arr_chi, hc.Database + "." + chi, "replace", columns);
                        // Detail statements go into sb_other, which is appended after the header
                        // statements, so the header is written first within the transaction.
                        sb_other.AppendLine(sql);
                    }

                    //多库存信息
                    if (arr_acc != null && arr_acc.Length > 0)
                    {
                        foreach (xdic c in arr_acc)
                        {
                            if (c == null) continue;
                            //如果是新数据
                            if (c.GetString("id") == string.Empty)
                            {
                                c["corpid"] = corpid;
                                c["id"] = sid;
                                c["kd"] = base_function.GenerateGUID().ToLower();
                                c["tick"] = 100;
                            }
                            if ((c.GetDecimal("amount") > 0 && c.GetDecimal("sum_sell") < 0) || (
                                c.GetDecimal("amount") < 0 && c.GetDecimal("sum_sell") > 0))
                            {
                                System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + @"\logs\errsave_"
                                + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt", xjson.to_string(json));
                            }
                        }
                        // The stock table is named from the detail table, e.g. billdata_chi
                        // becomes billdata_acc; the defaults are filled in the same way as for the
                        // detail lines.
                        string tbacc = chi.Replace("_chi", "_acc");
                        sql = string.Format("select syscolumns.*,(case when coltype='bit' then replace(replace(column_default,'b',''),'\\'','') else column_default end) as column_default from syscolumns where tbname='{0}' ", tbacc);
                        rs = hc.GetSQLJSon(sql);
                        rsNull = rs.FindAll(row => row.GetString("allow_null").ToUpper() == "NO");
                        foreach (xdic c in arr_acc)
                        {
                            foreach (xdic line in rsNull)
                            {
                                field = line.GetString("name");
                                if ("int,bit,decimal,double".Contains(line.GetString("coltype").ToLower()) && !xapi.IsNumber(c.GetString(field)))
                                {
                                    c[field] = 0;
                                }
                                if (line.GetString("coltype") == "bit")
                                {
                                    c[line.GetString("name")] = c[line.GetString("name")] ?? int.Parse(line.GetString("column_default"));
                                }
                                else if (line.GetString("column_default").ToUpper().StartsWith("CURRENT_TIMESTAMP"))
                                {
                                    c[line.GetString("name")] = DateTime.Now;
                                }
                                else
                                {
                                    c[line.GetString("name")] = c[line.GetString("name")] ?? line["column_default"];
                                }
                            }
                        }

                        columns = string.Join(",", from row in rs select row.GetString("name"));
                        sql = ForestJson.to_sql(arr_acc, hc.Database + "." + tbacc, "replace", columns);
                        sb_other.AppendLine(sql);
                    }

                    // Only full records write a header, using the table picked by the type switch.
                    if (json.Keys.Count > 3)
                    {
                        // Unlike the detail lines, the header's numeric columns are not forced to
                        // 0; only null and timestamp defaults are applied.
                        sql = string.Format("select syscolumns.*,(case when coltype='bit' then replace(replace(column_default,'b',''),'\\'','') else column_default end) as column_default from syscolumns where tbname='{0}' ", fath);
                        rs = hc.GetSQLJSon(sql);
                        rsNull = rs.FindAll(row => row.GetString("allow_null").ToUpper() == "NO");
                        foreach (xdic line in rsNull)
                        {
                            if (line.GetString("coltype") == "bit")
                            {
                                json[line.GetString("name")] = json[line.GetString("name")] ?? int.Parse(line.GetString("column_default"));
                            }
                            else if (line.GetString("column_default").ToUpper().StartsWith("CURRENT_TIMESTAMP"))
                            {
                                json[line.GetString("name")] = DateTime.Now;
                            }
                            else
                            {
                                json[line.GetString("name")] = json[line.GetString("name")] ?? line["column_default"];
                            }
                        }

                        // The existence check uses the unqualified table name, while the insert
                        // path qualifies it with hc.Database.
                        sql = string.Format("select 1 from {0} where id='{1}'", fath, EscapeSqlText(json["id"]));
                        bill_type = hc.GetString(sql);
                        if (bill_type == string.Empty)
                        {
                            columns = string.Join(",", from row in rs select row.GetString("name"));
                            sql = ForestJson.to_sql(json, hc.Database + "." + fath, "replace", columns);
                            sb_bus.AppendLine(sql);
                        }
                        else
                        {
                            // Builds one UPDATE that assigns every column except blank names and
                            // corpid, id and nd (compared in lower case); a null value becomes
                            // =null and anything else becomes an escaped quoted string, e.g.
                            // "update adjust_fath set busdate='…',remark=null where id='X';".
                            sql = string.Format("update {0} set ", fath);
                            sb_bus.Append(sql);
                            //字段循环
                            foreach (xdic line in rs)
                            {
                                field = line.GetString("name");
                                if (field == string.Empty)
                                {
                                    continue;
                                }
                                if (field.ToLower() == "corpid" || field.ToLower() == "id" || field.ToLower() == "nd")
                                {
                                    continue;
                                }
                                else
                                {
                                    if (json[field] == null)
                                    {
                                        sql = string.Format("{0}=null,", field);
                                    }
                                    else
                                    {
                                        sql = string.Format("{0}='{1}',", line["name"], EscapeSqlText(json[field]));
                                    }
                                    sb_bus.Append(sql);
                                }
                            }
                            // Removes the trailing comma left by the last assignment before the
                            // WHERE clause is added.
                            sb_bus.Length--;
                            sql = string.Format(" where id='{0}';", EscapeSqlText(json["id"]));
                            sb_bus.AppendLine(sql);
                        }
                    }
                    // Appends the detail and stock statements after the header statement, so
                    // everything for this record runs in one transaction.
                    sb_bus.AppendLine(sb_other.ToString());

                    if (sb_bus.Length > 0)
                        if (!hc.ExecuteSQLTransaction(sb_bus.ToString()))
                            throw hc.ex ?? new Exception(hc.ErrorMessage);
                    // Set only after the commit, because a failed transaction throws first;
                    // "detail" is removed so the reply does not carry the lines back.
                    json["ReturnCode"] = "OK";
                    json.Remove("detail");
                }
            }
            else if (func == "审核票据")
            {
                foreach (xdic json in obj1)
                {

                    if (json == null)
                        continue;

                    #region 票据审核处理
                    // Reuses fath to hold the name of the verify procedure; '商品特价促销单' can be
                    // verified here but not saved by the branch above. An unlisted type or a
                    // missing id makes no call and leaves ReturnCode unset.
                    switch (json.GetString("bill_type"))
                    {
                        case "商品售价变更单": fath = "up_msadjust_verify"; break;
                        case "商品价格调整单": fath = "up_adjustcost_verify"; break;
                        case "商品验收单": fath = "up_accept_verify"; break;
                        case "商品特价促销单": fath = "up_agio_verify"; break;
                        case "门店要货申请单": fath = "up_sendapply_verify"; break;
                        case "商品采货单": fath = "up_itembuy_verify"; break;
                        default: fath = string.Empty; break;
                    }
                    sid = json.GetString("id");
                    if (sid != string.Empty && fath != string.Empty)
                    {
                        // Passes the corpid stored in the record, not the one resolved above,
                        // together with the bill id and verifier1, each escaped.
                        sql = string.Format("call {0}('{1}','{2}','{3}');", fath, EscapeSqlText(json.GetString("corpid")), EscapeSqlText(sid), EscapeSqlText(json["verifier1"]));
                        // Exceptions are caught per record, so later records are still verified; a
                        // failed record gets errmsg and no ReturnCode.
                        try
                        {
                            if (hc.ExecuteSQL(sql) < 0)
                                throw hc.ex ?? new Exception(hc.ErrorMessage);
                            json["ReturnCode"] = "OK";
                        }
                        catch (Exception ex)
                        {
                            json["errmsg"] = ex.Message;
                        }
                    }
                    #endregion
                    json.Remove("detail");
                }
            }
            else if (func == "商品货位信息")
            {
                // Every record's detail lines go into one batch of replace statements on
                // frame_comm, committed together after the loop.
                foreach (xdic bqs in obj1)
                {

                    if (bqs == null) continue;

                    arr_chi = bqs["detail"] as object[];

                    sql = ForestJson.to_sql(arr_chi, "frame_comm", "replace", "corpid,organ,depart,code,frame,num_row,num_column,no,amount,sum_cost,acceptid,manager,bill_type,remark,kd");
                    sb_bus.AppendLine(sql);
                }
                if (!hc.ExecuteSQLTransaction(sb_bus.ToString()))
                    throw hc.ex ?? new Exception(hc.ErrorMessage);
            }
            else if (func == "生鲜折价码打印")
            {
                // One bill number serves all the markdown items of a record; sid is cleared only
                // after a header is written.
                busname = "bill_141";
                foreach (xdic json in obj1)
                {
                    if (json == null) continue;

                    arr_chi = json["detail"] as object[];
                    // Records without lines or without an organ are skipped and get no ReturnCode.
                    if (arr_chi == null || arr_chi.Length == 0) continue;
                    if (json.GetString("organ") == string.Empty) continue;

                    // When every item of the previous record was disabled, that record skipped the
                    // reset of sid, so this record reuses the previous number.
                    if (sid == string.Empty)
                    {
                        sid = hc.GetServerBillid(corpid, busname, rec);
                        if (sid == string.Empty) throw new ServerWarningException("获取票据号失败!");
                        json["id"] = sid;
                    }

                    foreach (g.xdic item in arr_chi)
                    {
                        // Each item always gets a bar_print row, even when the promotion check
                        // below disables it.
                        item["organ"] = json["organ"];
                        item["price"] = 0;
                        item["recdate"] = DateTime.Now;
                        item["bar_type"] = "商品折价码";
                        item["provider"] = "";
                        item["contractid"] = "";
                        item["statu"] = 0;
                        item["workstation"] = json["operator"];
                        sql = ForestJson.to_sql(item, "bar_print", "", "organ,code,barcode,amount,price,agio,recdate,bar_type,provider,contractid,statu,workstation");
                        sb_bus.Append(sql);

                        //是否已存在自主打折促销及未结束的
                        sql = string.Format(@"select 1 from pop_info where code='{0}' and organ='{1}' and pop_info.bill_type='商品自主打折促销' and pop_info.enddate>=date_add(now(),interval 15 day) and pop_info.startdate<=date_format(now(),'%Y-%m-%d')  ", EscapeSqlText(item.GetString("code")), EscapeSqlText(json["organ"]));
                        fath = hc.GetString(sql);
                        if (fath != string.Empty)
                        {
                            item["state"] = "禁用";
                            continue;
                        }

                        //刷新adjust_chi
                        item["state"] = "正常";//默认生成折价码
                        item["corpid"] = json["corpid"];
                        item["id"] = sid;
                        item["organ"] = json["organ"];
                        item["depart"] = "";
                        item["billid"] = sid;
                        item["costprice"] = 0;
                        item["price"] = 0;
                        item["memprice"] = 0;
                        item["agio"] = 20;
                        item["tick"] = 100;
                        item["kd"] = base_function.GenerateGUID().ToLower();
                        sql = ForestJson.to_sql(item, "adjust_chi", "", "corpid,id,code,amount,costprice,price,memprice,agio,tick,kd");
                        sb_bus.AppendLine(sql);

                        //刷新pop_info
                        sql = string.Format(@"update pop_info set enddate=date_format(date_add(now(),interval -1 day),'%Y-%m-%d')
							where code='{0}' and organ='{1}' and bill_type='商品自主打折促销' and enddate>=date_format(now(),'%Y-%m-%d') and pop_info.startdate<=date_format(now(),'%Y-%m-%d');", EscapeSqlText(item["code"]), EscapeSqlText(item["organ"]), EscapeSqlText(sid));
                        sb_bus.AppendLine(sql);

                        // The new promotion runs from 00:00 today to 23:59 on the same day next
                        // month; AddMonths clamps the day, so a start on the 31st ends on the last
                        // day of a shorter following month.
                        item["startdate"] = DateTime.Today.ToString("yyyy-MM-dd");
                        item["starttime"] = "00:00";
                        item["enddate"] = DateTime.Today.AddMonths(1).ToString("yyyy-MM-dd");
                        item["endtime"] = "23:59";
                        item["bill_type"] = "商品自主打折促销";
                        // Prefixes the GUID with the organ for the pop_info row, e.g. organ S01
                        // gives "S01,<guid>"; the adjust_chi statement was built earlier with the
                        // bare GUID.
                        item["kd"] = item.GetString("organ") + "," + item.GetString("kd");
                        sql = ForestJson.to_sql(item, "pop_info", "", "corpid,billid,organ,depart,code,agio,startdate,starttime,enddate,endtime,bill_type,kd");
                        sb_bus.AppendLine(sql);
                        // Copies depart from sell_data onto the new pop_info row, matched by code,
                        // organ and this bill id.
                        sql = string.Format(@"update pop_info inner join sell_data on sell_data.code='{0}' and sell_data.organ='{1}'
							set pop_info.depart=sell_data.depart
							where pop_info.code='{0}' and pop_info.billid='{2}' and pop_info.organ='{1}';", EscapeSqlText(item["code"]), EscapeSqlText(item["organ"]), EscapeSqlText(sid));
                        sb_bus.AppendLine(sql);
                    }

                    //刷新adjust_fath
                    if (arr_chi.Where(row => (row as g.xdic).GetString("state") == "正常").Count() == 0) continue;
                    json["id"] = sid;
                    json["bill_type"] = "商品自主打折促销";
                    json["busdate"] = DateTime.Today;
                    json["startdate"] = DateTime.Today;
                    json["starttime"] = "00:00";
                    json["enddate"] = DateTime.Today.AddMonths(1);
                    json["moreitem"] = json["organ"];
                    json["verifier"] = json["operator"];
                    json["recdate"] = DateTime.Now;
                    json["ver_date"] = DateTime.Now;
                    // Uses the instance field organ_code, not the value read from system_config at
                    // the start of the method.
                    json["organ_code"] = this.organ_code;
                    sql = ForestJson.to_sql(json, "adjust_fath", "", "corpid,id,busdate,startdate,starttime,enddate,endtime,moreitem,operator,verifier,recdate,ver_date,bill_type,organ_code,remark");
                    sb_bus.AppendLine(sql);

                    sid = string.Empty;
                    json["ReturnCode"] = "OK";
                }
                //最后事务提交
                if (sb_bus.Length > 10)
                {
                    // All records commit in one transaction after the loop, and only when more
                    // than 10 characters were collected; ReturnCode was already set to OK before
                    // this runs.
                    hc.ExecuteTransaction(sb_bus.ToString());
                }
            }
            return true;
        }
        /// <summary>
        /// Turns one xdic into a commodity request bill with its lines and saves them in one
        /// transaction; it returns false when obj is not an xdic, returns true on success and
        /// throws on failure.
        /// </summary>
        public override bool UpCommodityToServer(IForestConnection hc, object obj)
        {
            string corpid = string.Empty;
            xdic obj1 = obj as xdic;
            string sql = string.Empty;
            string serverid = string.Empty;
            string provider = string.Empty;
            string jyfs = string.Empty;
            string organ_code = string.Empty;
            // Derived from the provider's jyfs: '经销' gives 1 and any other value, including no
            // provider row, gives 0.
            int ifstock = 1;//是否联营 1直营单品,0联营号
            StringBuilder sb_bus = new StringBuilder();

            if (obj1 == null) return false;
            object[] arr1 = obj1["detail"] as object[];

            sql = "select message from unpointx.system_config where code='CORPID'";
            // Unlike UpdataToServer, an empty corp id is not rejected here.
            corpid = this.corpid != string.Empty ? this.corpid : hc.GetString(sql);
            hc.Database = "db" + corpid;
            sql = string.Format("select message from {0}.system_config where code='MS'", hc.Database);
            organ_code = hc.GetString(sql);
            // Drops the first two characters of the organ code and adds "DJ", e.g. 0105 becomes
            // 05DJ; Substring throws when the code is shorter than two characters.
            string rec = organ_code.Substring(2) + "DJ";
            serverid = hc.GetServerBillid(corpid, "bill_001", rec);
            // Keeps the incoming id in the remark before the server number replaces it, e.g. M123
            // becomes "M123自动生成!".
            obj1["remark"] = obj1.GetString("id") + "自动生成!";
            obj1["id"] = serverid;
            obj1["bill_type"] = "建档申请单";
            obj1["organ_code"] = organ_code;
            provider = obj1.GetString("provider");
            // The provider code must be at least three characters long, or the save is refused
            // before anything is written.
            if (provider == string.Empty || provider == null || provider.Length < 3) throw new Exception("保存失败:主表供应商不能为空！");
            sql = string.Format("select jyfs from provider where code='{0}'", EscapeSqlText(provider));
            jyfs = hc.GetString(sql);
            if (jyfs == "经销") ifstock = 1; else ifstock = 0;

            sql = ForestJson.to_sql(obj1, hc.Database + ".commodity_req_fath", "", "corpid,id,busdate,provider,organ,contractid,sort,billid,manager,operator,recdate,remark,acctype,jyfs,hea_date,type,bill_type,organ_code");
            sb_bus.AppendLine(sql);
            if (arr1 != null)
            {
                // Every line is tied to the new bill and given fixed flags: on sale, the ifstock
                // value, a nature of '单品' or '联营号' to match it, FIFO cost checking, normal state,
                // tick 100 and a GUID kd that, unlike the other branches, is not lowercased.
                foreach (g.xdic item in arr1)
                {
                    item["id"] = serverid;
                    item["corpid"] = corpid;
                    item["ifsale"] = 1;
                    item["ifstock"] = ifstock;
                    item["nature"] = ifstock == 1 ? "单品" : "联营号";
                    item["state"] = "正常";
                    item["costcheck"] = "先进先出";
                    item["tick"] = 100;
                    item["kd"] = base_function.GenerateGUID();
                }
                sql = ForestJson.to_sql(arr1, hc.Database + ".commodity_req_chi", "", "corpid,id,code,code_title,drugcode,main_barcode,name,prepntype,spec,sort,package,unit,pkgnum,conversion,costprice,price,memprice,minprice,batchprice,invoice,tradeprice,incometax,saletax,spectax,provider,producer,keepday,grade,nature,costcheck,operator,recdate,pricedate,state,balance,style,otherrate,spell,invaliddate,minsend,ifsale,ifstock,cxfs,moditime,loseprice,moditime_fd,rate,mark,factory,sendage,season,in_date,length,width,height,weight,test_market,comm_type,jjfs,sdate_type,sale_start,sale_end,remark,authorizedno,productcode,pack_code,pack_barcode,pack_price,doseage,storage,eating,plu,kd,tick");
                sb_bus.AppendLine(sql);
            }
            // If hc.ex is null, the error message falls back to hc.ErrorMessage and then to
            // "保存失败".
            if (sb_bus.Length > 10)
                if (!hc.ExecuteSQLTransaction(sb_bus.ToString())) throw hc.ex ?? new Exception((hc != null ? hc.ErrorMessage : null) ?? "保存失败");
            return true;
        }
    }
}
