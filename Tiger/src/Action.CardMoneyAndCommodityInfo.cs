/*
 * Answers two kinds of request on the Action broker. GetCardMoney picks a card or coupon interface
 * by the request's PayType, writes back its answer as text, and in its finally block writes a
 * dated file holding the request, the answer and any exception. GetCommodityInfo fills the request
 * xdic through a chain of SQL lookups: provider price, sale data, stock, special cost, promotion,
 * and optional extras chosen by the Items text. Each lookup adds keys to that same xdic, which is
 * then serialized and written. SqlEscape prepares request values for splicing into those SQL
 * strings, and GetCommodityExtInfo turns a reqData value into an object array.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

using System.IO;
using System.Web;

using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.OnlinePay;
using static Jalmevik.NoName;

using g;

partial class Action : Gob.Net.Broker
{
    /// <summary>
    /// Reads the jsstr field and chooses an interface from PayType. The chosen interface's answer
    /// is kept in rose, which is both the response and the logged return. An exception is rethrown
    /// after being kept for the log.
    /// </summary>
    public void GetCardMoney()
    {
        // The whole request is one JSON text in the jsstr field. The js built from it is also what
        // the log file records as the request.
        string txt = Request.Json.GetString("jsstr");
        string PayType = string.Empty, ls_sql = string.Empty, rose = string.Empty, ls_provider = string.Empty, base_path = string.Empty, path = string.Empty;
        // Taken before any work, so the log shows a start time and an end time around the call.
        DateTime dt = DateTime.Now;
        xdic sys_token_temp = null;
        object obj = null;

        xdic js = new xdic();
        js = g.xjson.to_object(txt) as g.xdic;
        PayType = js.GetItem("PayType");
        // A 储值卡 request whose item is cardlist goes to the 第三方会员卡 branch only when sys_config's
        // OtherVip entry differs from the empty string. That entry also names the provider used in
        // that branch.
        if (PayType == "储值卡" && js.GetString("item") == "cardlist" && sys_config["OtherVip"] != string.Empty)
            PayType = "第三方会员卡";

        // Kept so the finally block can log the message and stack trace. The catch still rethrows,
        // so the caller sees the same exception.
        Exception ex = null;
        try
        {
            // Every listed branch leaves its answer in rose. A PayType that matches no case falls
            // to default, and the empty rose is written and logged.
            switch (PayType)
            {
                // These three pay types share one interface fetched under the 储值卡 name. iniFile,
                // corpid and wxid are set before Init. wxid is the message of the system_config
                // row whose code is wxid, or null when there is no such row.
                case "储值卡": case "分期到帐": case "提货卡":
                    var on = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, system_config);
                    on.iniFile = UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"];
                    on.corpid = corpid;
                    on.wxid = system_config?.FirstOrDefault(row => row.GetString("code") == "wxid")?.GetString("message");
                    on.Init(system_config);


                    obj = on.GetCardMoney(js);
                    // A string answer passes through as is, and any other object is serialized.
                    // Most branches below repeat this pattern.
                    rose = obj is string ? obj as string : g.xjson.to_string(obj);


                    break;
                case "微卡券":
                    var on1 = n_onlinepay.GetInterFace("微卡券", "jalmevik", null, system_config);
                    on1.iniFile = UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"];
                    on1.corpid = corpid;
                    on1.Init(system_config);
                    // A single coupon lookup through the 微卡券 interface.
                    obj = on1.GetCouponInfo(null, js);
                    rose = obj is string ? obj as string : g.xjson.to_string(obj);


                    break;
                case "微卡券列表":
                    var on2 = n_onlinepay.GetInterFace("微卡券", "jalmevik", null, system_config);
                    on2.iniFile = UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"];
                    on2.corpid = corpid;
                    on2.Init(system_config);
                    // The list form of the coupon query, with an empty third argument.
                    obj = on2.GetCouponList(null, js, "");
                    rose = obj is string ? obj as string : g.xjson.to_string(obj);
                    break;
                // Unlike the other coupon branches, corpid comes from the service-wide sys_config
                // rather than the handler's corpid. PayType is passed on so the interface sees
                // which of the two kinds was asked for.
                case "代金券": case "代金券列表":
                    var on3 = n_onlinepay.GetInterFace("微卡券", "jalmevik", null, system_config);
                    on3.iniFile = UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"];
                    on3.corpid = UnimassService<ForestServer<Server.Token>>.sys_config["corpid"];
                    on3.Init(system_config);
                    obj = on3.GetCouponList(null, js, PayType);
                    rose = obj is string ? obj as string : g.xjson.to_string(obj);
                    break;
                // Built directly rather than through GetInterFace. Its config is the first
                // sys_token row whose type is 抖音.
                case "抖音":
                    var on4 = new n_onlinepay_dy();
                    on4.Options = UnimassService<ForestServer<Server.Token>>.Options;
                    on4.corpid = corpid;
                    on4.organ = organ;
                    
                    on4.sys_config = sys_token.FirstOrDefault(row => (row as g.xdic).GetString("type") == "抖音") as g.xdic;
                    // on4 comes from new and so is never null; the test that matters is the
                    // missing 抖音 row. The exception it throws is logged and rethrown like any
                    // other.
                    if (on4 == null || on4.sys_config == null)
                        throw new Exception("未申请抖音功能,请联系技术支持");

                    obj = on4.GetCouponInfo(null, js);
                    // Serialized without the string check the other branches use.
                    rose = g.xjson.to_string(obj);
                    break;
                case "正禾刷卡":
                    // ls_provider is still the empty string here, because only the 三方会员 branch
                    // assigns it. The config row is chosen by matching type to PayType.
                    var on5 = n_onlinepay.GetInterFace(PayType, ls_provider, sys_token, null);
                    on5.corpid = corpid;
                    on5.organ = organ;
                    on5.sys_config = sys_token.FirstOrDefault(row => (row as g.xdic).GetString("type") == PayType) as g.xdic;
                    obj = on5.GetCardMoney(js);
                    rose = obj is string ? obj as string : g.xjson.to_string(obj);
                    break;
                case "华西天府一卡通"://一卡通 选择项
                case "千帆科技": case "千帆科技1":case "一卡通":
                    // Takes the sys_token rows whose type starts with the request's debittype,
                    // with types ending in 1 sorted last. For example, with rows A1 and A and
                    // debittype A, A is tried first and A1 only if A does not answer OK.
                    var q1 = sys_token.Where(row => (row as g.xdic).GetString("type").StartsWith(js.GetString("debittype")))
                                      .OrderBy(row => (row as g.xdic).GetString("type").EndsWith("1") ? 1 : 0);
                    g.xdic g2 = new g.xdic();
                    foreach (g.xdic row in q1)
                    {
                        var on6 = n_onlinepay.GetInterFace(PayType, row.GetString("type"), sys_token, null);
                        on6.corpid = corpid;
                        on6.organ = organ;
                        on6.sys_config = sys_token.FirstOrDefault(row1 => (row1 as g.xdic).GetString("type") == row.GetString("type")) as g.xdic;
                        // g2 is replaced on every try. If no row answers OK, the last answer is
                        // what gets written. With no matching rows, g2 stays the empty xdic made
                        // above.
                        g2 = on6.GetCardMoney(js) as g.xdic;
                        if (g2.GetString("retcode") == "OK")
                        {
                            // Records which provider row gave the OK answer.
                            g2["debittype"] = row.GetString("type");
                            // Rows whose type ends in 1 also require the card's card_face to
                            // appear in campus_list with state 正常. Otherwise the OK answer is
                            // turned into FAIL with a message.
                            if (row.GetString("type").EndsWith("1"))
                            {
                                ls_sql = string.Format("select 1 from campus_list where card_face='{0}' and state='正常'", SqlEscape(g2.GetString("card_face")));
                                // A cloned connection is opened and disposed inside this using,
                                // separate from the handler's cnn.
                                using (SQLDbConnection cnn1 = UnimassService<ForestServer<Server.Token>>.sqlcnn.Clone() as SQLDbConnection)
                                {
                                    cnn1.Open();
                                    rose = cnn1.GetString(ls_sql);
                                    if (rose != "1")
                                    {
                                        g2["retcode"] = "FAIL";
                                        g2["message"] = "该卡不允许在本院使用!";
                                    }
                                }
                            }

                            // Stops at the first OK answer, so later rows are not queried.
                            break;
                        }
                    }
                    rose = g.xjson.to_string(g2);

                    break;
                case "三方会员":
                    ls_provider = js.GetString("debittype");
                    // Picks the row whose type equals debittype, or failing that a row with LogID
                    // 三方会员. Type matches sort first. For example, with rows {LogID 三方会员, type X}
                    // and {type Y} and debittype Y, the Y row is used.
                    sys_token_temp = sys_token.Where(row => (row as g.xdic).GetString("LogID") == "三方会员" || (row as g.xdic).GetString("type") == ls_provider)
                             .OrderBy(row => (row as g.xdic).GetString("type") == ls_provider ? 0 : 1).FirstOrDefault() as g.xdic;
                    var on7 = n_onlinepay.GetInterFace(PayType, sys_token_temp.GetString("type"), sys_token, null);
                    on7.corpid = corpid;
                    on7.organ = organ;
                    on7.sys_config = sys_token_temp;
                    obj = on7.GetCardMoney(js);
                    rose = obj is string ? obj as string : g.xjson.to_string(obj);
                    break;
                case "三方代金券":
                case "三方卡券":
                    // Both pay types use the first row carrying either LogID, whichever of the two
                    // was requested.
                    sys_token_temp = sys_token.FirstOrDefault(row => (row as g.xdic).GetString("LogID") == "三方卡券" || (row as g.xdic).GetString("LogID") == "三方代金券") as g.xdic;

                    var on8 = n_onlinepay.GetInterFace(PayType, sys_token_temp.GetString("type"), sys_token, null);
                    on8.corpid = corpid;
                    on8.organ = organ;
                    on8.sys_config = sys_token_temp;

                    obj = on8.GetCardMoney(js);
                    rose = obj is string ? obj as string : g.xjson.to_string(obj);
                    break;
                case "第三方会员卡":
                    // Reached by the redirect at the top or by a direct 第三方会员卡 request. The eShop
                    // interface is created from the OtherVip name, and its token is the sys_token
                    // row of that type.
                    var as45 = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace(sys_config["OtherVip"], "");
                    as45.sys_token = sys_token.FirstOrDefault(row => (row as g.xdic).GetString("type") == sys_config["OtherVip"]) as g.xdic;

                    if (as45 == null || as45.sys_token == null)
                        throw new Exception("未开通该功能,请联系技术支持");

                    obj = as45.GetCardMoney(js);
                    rose = obj is string ? obj as string : g.xjson.to_string(obj);
                    break;
                default:
                    break;
            }

            // Runs only when the chosen branch finishes without throwing.
            Write(rose);
        }
        catch (Exception e)
        {
            ex = e;
            throw;
        }
        finally
        {
            // This runs on success and on failure alike. Its own empty catch means a failed log
            // write never replaces the original exception or the written response.
            try
            {
                // One folder per day under ResultFiles in the application path, created on first
                // use.
                base_path = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Today.ToString("yyyy-MM-dd") + @"\";
                if (!Directory.Exists(base_path))
                    Directory.CreateDirectory(base_path);
                // The file name carries the finish time down to the second.
                path = base_path + @"\GetCardMoney_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt";
                // The layout is: start time, request, return text, error message and stack trace
                // (blank on success), then end time.
                File.WriteAllText(path, dt.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nRequest:\r\n" + g.xjson.to_string(js) + "\r\n\r\nReturn:\r\n" + rose + "\r\n\r\nErrormessage:\r\n" + (ex == null ? "" : (ex.Message + "\r\n" + ex.StackTrace)) + "\r\n\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Every call ends in an exception carrying the 淘汰功能 message; nothing is queried or written
    /// first.
    /// </summary>
    public void GetCommodityChi(object ls_code)
    {
        string code = ls_code as string;
        string ls_sql = string.Empty, ls_amount = string.Empty, data = string.Empty;
        double amount = 0;
        string state = string.Empty;

        throw new Exception("淘汰功能!");
    }

    /// <summary>
    /// Reads the data field as JSON. Anything that does not yield an xdic is rejected with a
    /// ServerWarningException before the overload runs. The overload's result is serialized and
    /// written.
    /// </summary>
    public void GetCommodityExtInfo()
    {
        xdic js = null;
        string ls_json = Request.Json.GetString("data");
        js = g.xjson.to_object(ls_json) as g.xdic;
        if (js == null)
            throw new ServerWarningException("请求参数不正确");

        object result = GetCommodityExtInfo(js);
        Write(g.xjson.to_string(result));

    }

    /// <summary>
    /// Turns reqData into an object array. Null or an empty string gives null. An array is returned
    /// as is, and a List is copied to an array, so a List of two xdics gives a length-2 array. A
    /// single xdic is wrapped in a one-item array. Any other value, such as a non-empty string,
    /// gives null.
    /// </summary>
    public object GetCommodityExtInfo(xdic rq)
    {
        object[] ls_code = null;

        object code = rq["reqData"];
        // For a non-string value, as string yields null, which never equals the empty string, so
        // only a true empty string is caught here.
        if (code == null || code as string == string.Empty)
            return null;

        if (code is object[])
        {
            ls_code = code as object[];
        }
        else if (code is List<object>)
        {
            ls_code = (code as List<object>).ToArray();
        }
        else if (code is xdic)
        {
            ls_code = new object[] { code };
        }
        else
        {
            return null;
        }

        return ls_code;
    }

    /// <summary>
    /// Builds one commodity record in the request xdic js. Each query below adds or overwrites
    /// keys, and a ServerWarningException stops the chain when the provider or depart checks fail.
    /// The checks apply only when provider_ctrl or depart_ctrl is YES.
    /// </summary>
    public void GetCommodityInfo()
    {
        string ls_sql = string.Empty, data = string.Empty, ls_code = string.Empty, ls_priceitem = string.Empty;
        string ls_filter = Request.Json.GetString("data");
        string ls_stock_amount = string.Empty, ls_stock_cost = string.Empty, ls_depart = string.Empty, ls_provider = string.Empty, ls_contractid = string.Empty;
        string ls_organ = string.Empty, ls_busdate = string.Empty, ls_state = string.Empty;
        string ls_daysel = string.Empty, ls_month = string.Empty;
        string ls_codein = string.Empty, ls_time = string.Empty;
        IDataReader DReader = null;
        string ls_sqlin = string.Empty, ls_nature = string.Empty, ls_provider_position = string.Empty;
        string show_prices = string.Empty, ls_depart_position = string.Empty, ls_filters = string.Empty, ls_items = string.Empty, ls_corpid = string.Empty, ls_moreorgan = string.Empty;
        string ls_acceptid = string.Empty, ls_filter0 = string.Empty, ls_filter1 = string.Empty, ls_comm_provider = string.Empty, ls_becomedate = string.Empty, ls_startdate = string.Empty;

        // js is both the input and the output: every value found below is stored back into it
        // before it is written.
        xdic js = g.xjson.to_object(ls_filter) as g.xdic;
        ls_codein = js.GetItem("txtInput");
        ls_filter = js.GetItem("ItemFilter");
        // Values spliced into quoted SQL literals pass through SqlEscape. Fields such as txtInput,
        // nature and the ctrl flags are only compared in C#.
        ls_provider = SqlEscape(js.GetItem("provider"));
        ls_contractid = SqlEscape(js.GetItem("contractid"));
        // A depart of 卖场 becomes %, which acts as a match-all in the LIKE filters below.
        ls_depart = SqlEscape(js.GetString("depart") == "卖场" ? "%" : js.GetString("depart"));
        ls_organ = SqlEscape(js.GetItem("organ"));
        ls_filter1 = SqlEscape(js.GetString("organ_code"));
        ls_provider_position = js.GetItem("provider_ctrl");
        ls_depart_position = js.GetItem("depart_ctrl");
        ls_code = SqlEscape(js.GetItem("code"));
        ls_sql = js.GetItem("sql");
        ls_items = js.GetItem("Items");
        ls_corpid = SqlEscape(js.GetItem("corpid"));
        ls_moreorgan = SqlEscape(js.GetItem("moreorgan"));
        ls_acceptid = SqlEscape(js.GetItem("acceptid"));
        ls_nature = js.GetItem("nature");
        ls_comm_provider = SqlEscape(js.GetItem("comm_provider"));
        ls_startdate = js.GetItem("startdate");
        ls_busdate = js.GetString("busdate");
        // An unparseable busdate becomes 2099-12-31, so the sales subqueries count every
        // sell_waste_day row up to that date.
        if (!ls_busdate.IsDateTime())
            ls_busdate = "2099-12-31";    //增加日期不为空，且不能判断时处理方法

        // The provider price check runs only for a real provider (not 主供应商 or 所有供应商) with a
        // non-empty contract id.
        if (ls_provider != string.Empty && ls_provider != "主供应商" && ls_provider != "所有供应商" && ls_contractid != string.Empty)
        {
            // For an assembled item, cost is a child's provider cost price times the child amount
            // from commodity_chi. The query keeps one joined row.
            if (ls_nature == "组装商品")
            {
                // The ordering puts organ-wide 禁用 rows first, then organs listed in moreorgan,
                // then organ, then organ_code, then organ-wide rows. For example, with moreorgan
                // 01,02, a row for organ 02 wins on the second key.
                ls_sql = string.Format("select provider_price.costprice*commodity_chi.amount,provider_price.rate,provider_price.state from provider_price,commodity_chi \r\n" +
                    "\t\t\t\t\twhere commodity_chi.id='{0}' and provider_price.code=commodity_chi.code \r\n" +
                    "\t\t\t\t\t\t\tand provider_price.provider='{1}' and provider_price.id like '{2}'\r\n" +
                    "\t\t\t\t\t\torder by\r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ='' and provider_price.state='禁用' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ<>'' and ',{5},' like concat('%,',provider_price.organ,',%') then 0 else 1 end), \r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ='{4}' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ='{3}' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ='' then 0 else 1 end) limit 1",
                    ls_code, ls_provider, ls_contractid, ls_filter1, ls_organ, ls_moreorgan);
            }
            else
            {
                // The same ranking as above, applied to the item's own provider_price rows.
                ls_sql = string.Format("select provider_price.costprice,provider_price.rate,provider_price.state from provider_price \r\n" +
                    "\t\t\t\t\twhere provider_price.code='{0}' and provider_price.provider='{1}' and provider_price.id like '{2}'\r\n" +
                    "\t\t\t\t\t\torder by \r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ='' and provider_price.state='禁用' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ<>'' and ',{5},' like concat('%,',provider_price.organ,',%') then 0 else 1 end), \r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ='{4}' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ='{3}' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t\t(case when provider_price.organ='' then 0 else 1 end) limit 1",
                    ls_code, ls_provider, ls_contractid, ls_filter1, ls_organ, ls_moreorgan);
            }

            using (var r1 = cnn.GetTableReader(ls_sql))
            {
                if (r1.Read())
                {
                    // A NULL cost or rate becomes 0, and client_price starts equal to costprice.
                    js["costprice"] = r1.IsDBNull(0) ? 0 : r1.GetDecimal(0);
                    js["client_price"] = js["costprice"];
                    js["rate"] = r1.IsDBNull(1) ? 0 : r1.GetDecimal(1);
                    ls_state = r1.IsDBNull(2) ? string.Empty : r1.GetString(2);
                    // Because the first ranking key lifts an organ-wide 禁用 row to the top, such a
                    // row rejects the item even when an organ-specific normal row exists.
                    if (ls_provider != string.Empty && ls_provider_position.ToUpper() == "YES" && ls_state == "禁用")
                    {
                        // The failing SQL is printed to the console before the warning is thrown.
                        Console.WriteLine(ls_sql);
                        throw new ServerWarningException("该商品不属于当前供应商！");
                    }
                }
                else
                {
                    // With provider_ctrl YES and no price row, an assembled item with no
                    // commodity_chi rows gets its own message. Every other case gets the generic
                    // one. Without YES, the chain continues with no costprice key.
                    if (ls_provider != string.Empty && ls_provider_position.ToUpper() == "YES")
                    {
                        ls_sql = string.Format("select 1 from commodity_chi where id='{0}'", ls_code);
                        if (ls_nature == "组装商品" && !cnn.Exists(ls_sql))
                            throw new ServerWarningException("组装商品未设置子码信息!");

                        throw new ServerWarningException("该商品不属于当前供应商！");
                    }
                }
            }
        }
        if ((ls_depart != string.Empty || ls_organ != string.Empty) || ls_moreorgan.Length >= 4)
        {
            // A sell_data price or memprice that is NULL or <=0 falls back to the commodity value.
            // style takes the larger of the two, and a NULL state reads as 正常.
            ls_sql = string.Format("select \r\n" +
                    "\t\t\t\t\t\tsell_data.depart,\r\n" +
                    "\t\t\t\t\t\t(case when ifnull(sell_data.price,0)<=0 then commodity.price else sell_data.price end) as price,\r\n" +
                    "\t\t\t\t\t\t(case when ifnull(sell_data.memprice,0)<=0 then commodity.memprice else sell_data.memprice end) as memprice,\r\n" +
                    "\t\t\t\t\t\tifnull(sell_data.state,'正常') as state,\r\n" +
                    "\t\t\t\t\t\t(case when ifnull(sell_data.style,0)>commodity.style then sell_data.style else commodity.style end) as style,\r\n" +
                    "\t\t\t\t\t\tsell_data.modiprice,\r\n" +
                    "\t\t\t\t\t\tsell_data.ordersite,\r\n" +
                    "\t\t\t\t\t\tsell_data.ordertype,\r\n" +
                    "\t\t\t\t\t\tsell_data.producer as producer_fd\r\n" +
                    "\t\t\t\t\tfrom sell_data,commodity,sys_depart \r\n" +
                    "\t\t\t\t\twhere sell_data.code='{0}' and commodity.code='{0}' and sell_data.depart like '{1}%' \r\n" +
                    "\t\t\t\t\t\t  and sell_data.organ like '{3}%' \r\n" +
                    "\t\t\t\t\t\t  and commodity.code=sell_data.code\r\n" +
                    "\t\t\t\t\t\t  and sell_data.depart=sys_depart.code\r\n" +
                    "\t\t\t\t\torder by\r\n" +
                    "\t\t\t\t\t\t(case when sell_data.depart='{1}' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t(case when length('{2}')=6 and sell_data.organ=substring('{2}',2,4) then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t(case when sell_data.organ='{3}' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t(case when sell_data.organ='{4}' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t(case when ',{2},' like concat('%,',sell_data.organ,',%') then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\tsell_data.organ,\r\n" +
                    "\t\t\t\t\t\t(case when sys_depart.nature in ('M1','M2','M4') then 0 else 1 end) limit 1",
                    ls_code, ls_depart.Trim(), ls_moreorgan, ls_organ, UnimassService<ForestServer<Server.Token>>.sys_config["organ"]);

            using (var r2 = cnn.GetReader(ls_sql))
            {
                if (r2.Read())
                {
                    ls_state = r2.IsDBNull(3) ? string.Empty : r2.GetString(3);
                    // With depart_ctrl YES, a 撤柜 or 禁用 state rejects the item, and the message
                    // names that state.
                    if ((ls_state == "撤柜" || ls_state == "禁用") && ls_depart_position.ToUpper() == "YES")
                        throw new ServerWarningException("该商品已" + ls_state);

                    // Every selected column is copied into js under its alias, overwriting any
                    // request value of the same name, such as state or depart.
                    for (int i = 0; i < r2.FieldCount; i++)
                    {
                        js[r2.GetName(i)] = r2[i];
                    }
                }
                else
                {
                    // With no sale row and depart_ctrl YES the item is rejected. Otherwise it
                    // continues without sale data.
                    if (ls_depart_position.ToUpper() == "YES")
                        throw new ServerWarningException("该商品不属于当前部门！");
                }
            }
        }
        else if (ls_moreorgan.Length >= 4)
        {
            ls_sql = string.Format("select \r\n" +
                    "\t\t\t\t\t\tsell_data.depart,\r\n" +
                    "\t\t\t\t\t\t(case when ifnull(sell_data.price,0)<=0 then commodity.price else sell_data.price end) as price,\r\n" +
                    "\t\t\t\t\t\t(case when ifnull(sell_data.memprice,0)<=0 then commodity.memprice else sell_data.memprice end) as memprice,\r\n" +
                    "\t\t\t\t\t\tifnull(sell_data.state,'正常') as state,\r\n" +
                    "\t\t\t\t\t\t(case when ifnull(sell_data.style,0)>commodity.style then sell_data.style else commodity.style end) as style,\r\n" +
                    "\t\t\t\t\t\tsell_data.modiprice,\r\n" +
                    "\t\t\t\t\t\tsell_data.ordersite,\r\n" +
                    "\t\t\t\t\t\tsell_data.ordertype\r\n" +
                    "\t\t\t\t\tfrom sell_data,commodity \r\n" +
                    "\t\t\t\t\twhere sell_data.code='{0}' and commodity.code='{0}' and commodity.code=sell_data.code\r\n" +
                    "\t\t\t\t\torder by\r\n" +
                    "\t\t\t\t\t\t(case when sell_data.depart='{1}' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t(case when ',{2},' like concat('%,',sell_data.organ,',%') then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\t(case when sell_data.organ='{3}' then 0 else 1 end),\r\n" +
                    "\t\t\t\t\t\tsell_data.organ limit 1",
                    ls_code, ls_depart, ls_moreorgan, UnimassService<ForestServer<Server.Token>>.sys_config["organ"]);

            using (var r3 = cnn.GetTableReader(ls_sql))
            {
                if (r3.Read())
                {
                    ls_state = r3.IsDBNull(3) ? string.Empty : r3.GetString(3);
                    // In this query 撤柜 or 禁用 rejects the item whatever depart_ctrl says.
                    if (ls_state == "撤柜" || ls_state == "禁用")
                        throw new ServerWarningException("该商品已" + ls_state);

                    for (int i = 0; i < r3.FieldCount; i++)
                    {
                        js[r3.GetName(i)] = r3[i];
                    }
                }
            }
        }

        // An acceptid containing a comma is treated as a list and matched by exact membership.
        // Otherwise it is a prefix: A1,A2 matches acceptid A2 exactly, while A1 matches any
        // acceptid starting with A1.
        if (ls_acceptid.IndexOf(",") >= 0)
        {
            // sale_amou adds this code's sales through busdate to its sales inside assembled
            // items, scaled by each child amount.
            ls_sql = string.Format("select \r\n" +
                "\t\t\t\t\tsum(cur_stock.amount),\r\n" +
                "\t\t\t\t\tsum(cur_stock.sum_cost), \r\n" +
                "\t\t\t\t\tsum(cur_stock.sum_cost) / sum(cur_stock.amount),\r\n" +
                "\t\t\t\t\tifnull((select sum(sell_waste_day.amount) from sell_waste_day where sell_waste_day.code='{0}' and sell_waste_day.selldate<date_add('{5}',interval 1 day) and sell_waste_day.depart=cur_stock.depart and sell_waste_day.type in ('单品销售','退货','更正','退货')),0)\r\n" +
                "\t\t\t\t\t\t+ ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi where commodity_chi.code='{0}' and sell_waste_day.selldate<date_add('{5}',interval 1 day) and sell_waste_day.code=commodity_chi.id and sell_waste_day.depart=cur_stock.depart and sell_waste_day.type in ('单品销售','退货','更正','退货')),0) as sale_amou\r\n" +
                "\t\t\t\tfrom cur_stock,sys_depart\r\n" +
                "\t\t\t\twhere cur_stock.code='{0}' and (cur_stock.depart like '{1}%' or ('{1}'='卖场' and sys_depart.nature in ('M1','M4'))) \r\n" +
                "\t\t\t\t\t\tand ',{4},' like concat('%,',cur_stock.acceptid,',%')  and cur_stock.depart=sys_depart.code and sys_depart.organ like '{2}%'\r\n" +
                "\t\t\t\t\t\tand (',{3},' like concat(',%',sys_depart.organ,',%') or '{3}'='') ",
                    ls_code, ls_depart, ls_organ, ls_moreorgan, ls_acceptid, ls_busdate);
        }
        else
        {
            ls_sql = string.Format("select \r\n" +
                "\t\t\t\t\tsum(cur_stock.amount) as stock_amou,\r\n" +
                "\t\t\t\t\tsum(cur_stock.sum_cost) as stock_cost, \r\n" +
                "\t\t\t\t\tsum(cur_stock.sum_cost) / sum(cur_stock.amount) as stock_costprice,\r\n" +
                "\t\t\t\t\tifnull((select sum(sell_waste_day.amount) from sell_waste_day where sell_waste_day.code='{0}' and sell_waste_day.selldate<date_add('{5}',interval 1 day) and sell_waste_day.depart=cur_stock.depart and sell_waste_day.type in ('单品销售','退货','更正','退货')),0)\r\n" +
                "\t\t\t\t\t\t+ ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi where commodity_chi.code='{0}' and sell_waste_day.code=commodity_chi.id and sell_waste_day.selldate<date_add('{5}',interval 1 day) and sell_waste_day.depart=cur_stock.depart and sell_waste_day.type in ('单品销售','退货','更正','退货')),0) as sale_amou\r\n" +
                "\t\t\t\tfrom cur_stock,sys_depart\r\n" +
                "\t\t\t\twhere cur_stock.code='{0}' and (cur_stock.depart like '{1}%' or ('{1}'='卖场' and sys_depart.nature in ('M1','M4'))) \r\n" +
                "\t\t\t\t\t\tand cur_stock.acceptid like '{4}%' and cur_stock.depart=sys_depart.code and sys_depart.organ like '{2}%'\r\n" +
                "\t\t\t\t\t\tand (',{3},' like concat(',%',sys_depart.organ,',%') or '{3}'='') ",
                ls_code, ls_depart, ls_organ, ls_moreorgan, ls_acceptid, ls_busdate);
        }
        // Columns are read by position, so the two query forms give the same keys whether or not
        // they carry aliases.
        using (var r4 = cnn.GetTableReader(ls_sql))
        {
            if (r4.Read())
            {
                // A NULL sum, from no stock rows, becomes 0.
                js["stock_amou"] = r4.IsDBNull(0) ? 0 : r4.GetDecimal(0);
                js["stock_cost"] = r4.IsDBNull(1) ? 0 : r4.GetDecimal(1);
                js["stock_costprice"] = r4.IsDBNull(2) ? 0 : r4.GetDecimal(2);
                js["sale_amou"] = r4.IsDBNull(3) ? 0 : r4.GetDecimal(3);

                //查询出的结果是 -0.0000和0.0000，想要他是0
                js["stock_amou"] = js.GetDecimal("stock_amou") - 0;
                // Stock cost is recomputed as amount times average cost. For example, amount 10
                // and sum_cost 25 give a costprice of 2.5 and a stock_cost of 25.
                js["stock_cost"] = js.GetDecimal("stock_amou") * js.GetDecimal("stock_costprice");
            }
        }
        // Special cost windows must end today or later and not before they start. Provider,
        // contract and organ are prefix filters. An exact comm_provider match wins first, then the
        // service organ, then the earliest end date.
        ls_sql = string.Format("select spec_costprice from specicost_info where specicost_info.code='{0}' \r\n" +
                "\t\t\t\t\tand specicost_info.enddate>=specicost_info.startdate and specicost_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n" +
                "\t\t\t\t\tand specicost_info.provider like '{1}%' and specicost_info.contractid like '{2}%' and specicost_info.organ like '{3}%' \r\n" +
                "\t\t\t\t\tand specicost_info.type in (0,1,2)\r\n" +
                "\t\t\t\t\torder by \r\n" +
                "\t\t\t\t\t\t(case when specicost_info.provider='{4}' then 0 else 1 end),\r\n" +
                "\t\t\t\t\t\t(case when specicost_info.organ='{5}' then 0 else 1 end),\r\n" +
                "\t\t\t\t\t\tenddate limit 1",
                ls_code, ls_provider, ls_contractid, ls_organ, ls_comm_provider, UnimassService<ForestServer<Server.Token>>.sys_config["organ"]);


        using (var r5 = cnn.GetTableReader(ls_sql))
        {
            if (r5.Read())
            {
                js["spec_costprice"] = r5.IsDBNull(0) ? 0 : r5.GetDecimal(0);
            }
        }
        if (ls_startdate == string.Empty || !ls_startdate.IsDateTime())
        {//没有促销时间传入，默认为当天
            // When startdate is missing or unparseable, the promotion lookup measures from today.
            ls_startdate = DateTime.Today.ToString("yyyy-MM-dd");
        }
        // Promotions must end on or after startdate, and their depart must belong to the
        // organ_code stored as MS in system_config. 商品特价促销 beats 商品会员特价, then promotions already
        // started, then the earliest end.
        ls_sql = string.Format("select spec_price,agio,startdate,enddate,starttime,endtime from pop_info,sys_depart \r\n" +
                "\t\t\t\t\twhere pop_info.code='{0}' and pop_info.enddate>=pop_info.startdate and pop_info.enddate>='{3}'\r\n" +
                "\t\t\t\t\t\tand pop_info.organ like '{1}%'\r\n" +
                "\t\t\t\t\t\tand pop_info.depart like '{2}%'\r\n" +
                "\t\t\t\t\t\tand pop_info.depart=sys_depart.code and sys_depart.organ_code=(select message from system_config where code='MS') \r\n" +
                "\t\t\t\t\t\tand pop_info.bill_type in ('商品特价促销','商品会员特价')\r\n" +
                "\t\t\t\t\t\torder by (case when pop_info.bill_type='商品特价促销' then 0 else 1 end),(case when pop_info.startdate<=date_format(now(),'%Y-%m-%d') then 0 else 1 end),pop_info.enddate limit 1",
                ls_code, ls_organ, ls_depart, ls_startdate);

        using (var r6 = cnn.GetTableReader(ls_sql))
        {
            if (r6.Read())
            {
                // Only spec_price is converted to a decimal. The discount, dates and times are
                // stored exactly as the reader returns them.
                js["spec_price"] = r6.IsDBNull(0) ? 0 : r6.GetDecimal(0);
                js["agio"] = r6[1];
                js["startdate"] = r6[2];
                js["enddate"] = r6[3];
                js["starttime"] = r6[4];
                js["endtime"] = r6[5];
            }
        }
        //获取上次进价
        if (ls_items.IndexOf("last_costprice") >= 0)
        {
            // Last cost is limited to organs whose branch_id is the MS value in system_config.
            ls_sql = string.Format("select costprice from comm_lastcost where comm_lastcost.code='{0}' \r\n" +
                "\t\t\t\t\tand comm_lastcost.organ in (select sys_organ.code from sys_organ,system_config where system_config.code='MS' and sys_organ.branch_id=system_config.message) ", ls_code);

            // A specific depart narrows the lookup to that depart's organ. The % produced from 卖场
            // is skipped.
            if (ls_depart != string.Empty && ls_depart != "%")
                ls_sql += string.Format(" and comm_lastcost.organ=(select organ from sys_depart where code='{0}') ", ls_depart);
            // Rows from the requested provider are tried first.
            if (ls_provider != string.Empty)
                ls_sql += string.Format(" order by (case when comm_lastcost.provider='{0}' then 0 else 1 end) ", ls_provider);
            ls_sql += " limit 1";

            using (var r7 = cnn.GetTableReader(ls_sql))
            {
                if (r7.Read())
                {
                    js["last_costprice"] = r7.IsDBNull(0) ? 0 : r7.GetDecimal(0);
                }
            }
        }
        // This key is matched case-insensitively, unlike the other Items checks, which are
        // case-sensitive substring tests.
        if (ls_items.ToLower().IndexOf("isplu") >= 0)
        {
            js["IsPLU"] = "0";  //返回结果IsPLU值为1是hotkey选菜单用，为0则为可输入的商品
            // The plu value from sh_tld replaces the default 0 only when it is non-empty; ls_time
            // is reused as scratch space.
            ls_sql = string.Format("select plu from sh_tld where code='{0}'", ls_code);
            ls_time = cnn.GetString(ls_sql);
            if (ls_time != string.Empty)
                js["IsPLU"] = ls_time;
        }
        if (ls_items.IndexOf("sell_amou") >= 0)
        {
            ls_daysel = js.GetItem("BillShowDays");
            // BillShowDays falls back to 7 when it is missing or not numeric.
            if (ls_daysel == string.Empty || !ls_daysel.IsNumber())
                ls_daysel = "7";

            // Sums sales and sales returns from today minus that many days through today. For
            // example, 30 covers the last 30 days plus today.
            ls_sql = string.Format("select sum(amount) from account where code='{0}' and busdate>=date_add(date_format(now(),'%Y-%m-%d'),interval -{1} day) \r\n" +
                "\t\t\t\t\t\tand organ like '{2}%' and depart like '{3}%' and corpid like '{4}%' and resume in ('销售','销售退货') ",
                    ls_code, ls_daysel, ls_organ, ls_depart, ls_corpid);

            js["sell_amou"] = cnn.GetDouble(ls_sql);
        }
        if (ls_items.IndexOf("deparxxxxxt") >= 0)
        {
            js["depart"] = "";
            ls_sql = string.Format("select sell_data.depart from sell_data,sys_depart where sell_data.code='{0}' \r\n" +
                    "\t\t\t\t\tand sell_data.organ='{1}' and sys_depart.organ='{1}' and sell_data.depart=sys_depart.code \r\n" +
                    "\t\t\t\t\t\torder by (case when sys_depart.nature in ('M1','M4') then 0 else 1 end) limit 1 ",
                    ls_code, ls_organ);
        }
        // The written JSON holds the request fields plus every key added above.
        data = g.xjson.to_string(js);
        Write(data);
    }

    /// <summary>
    /// Null passes through. Backslashes are doubled, then single quotes are doubled, so O'B\
    /// becomes O''B\\.
    /// </summary>
    static string SqlEscape(string value)
    {
        return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
    }

}
