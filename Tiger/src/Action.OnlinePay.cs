/*
 * Routes a point-of-sale payment, cancellation or top-up request to a payment interface chosen by
 * its PayType and provider, and returns or writes that interface's result as a string.
 * ExecuteOnlinePay either gets an interface from n_onlinepay.GetInterFace or builds one. It fills
 * corpid, organ and configuration from sys_config, sys_token or system_config, then calls
 * OnlinePay or IntegralPay; a setup that cannot be resolved falls through to a fixed FAIL object.
 * Card and 微卡券 payments leave a request/response text file under ResultFiles, and some paths start
 * background threads for notifications or for a per-provider monthly total kept in the shared
 * __PayResult map. OnlinePayCancel repeats the provider lookup for cancellations, and EscapeSql
 * and ToFileNamePart clean values before they go into SQL text and file names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;
using Jalmevik.Forest;
using System.Data;
using System.Threading;
using Jalmevik;
using System.IO;
using System.Collections.Concurrent;

partial class Action
{
    /// <summary>
    /// js is the parsed request and is changed in place: Func, PayType, Total, SaleMoney and
    /// payment may be set and salesitems removed before the interface sees it, and the same object
    /// is written to the result file. ls_return starts as "true" and keeps that value only if
    /// PayType matches no case.
    /// </summary>
    private string ExecuteOnlinePay(xdic js)
    {
        string ls_paytype = string.Empty;
        string ls_data = string.Empty;
        string ls_return = "true";
        string ls_provider = string.Empty;
        string ls_filename = string.Empty;
        object objResult = null;
        xdic xdic = null;
        Jalmevik.OnlinePay.n_onlinepay n_bank = null;
        int return_int = 0;
        // A returngoods of -1 or a resume of 退货 marks the request as a return by setting Func to
        // "return" before any interface receives it.
        if (js.GetInt32("returngoods") == -1 || js.GetString("resume") == "退货")
            js["Func"] = "return";
        // With 50 or more salesitems the whole list is dropped, not trimmed; the cast requires
        // salesitems to be an object array whenever the key is present.
        if (js.ContainsKey("salesitems") && (js["salesitems"] as object[]).Length >= 50)
            js.Remove("salesitems");
        // An empty PayType with debittype 正禾刷卡 is promoted to that pay type, so it reaches the
        // card-swipe group below.
        ls_paytype = ForestJson.GetItem(js, "PayType");
        if (ls_paytype == string.Empty && js.GetString("debittype") == "正禾刷卡")
        {
            ls_paytype = "正禾刷卡";
        }
        // A debittype sent by the client wins; only when it is empty is the provider looked up
        // from sys_config by pay type.
        ls_provider = js.GetString("debittype") == string.Empty ? Jalmevik.OnlinePay.n_onlinepay.GetInterProvider(sys_config, ls_paytype) : js.GetString("debittype");
        if (return_int != 0)
            ls_paytype = "收银机时间错误";
        // key names the __PayResult entry that marks the monthly reset; it is shared by all
        // providers, unlike the totals, which are keyed by debittype.
        const string key = "ResetTime";
        switch (ls_paytype)
        {
            // An empty PayType gets the same FAIL answer as a feature that is not enabled.
            case "":
                goto case "未开通该功能";
            case "提货卡":
            case "储值卡":
            case "分期到帐":
            case "折扣券":
                // All four card kinds go through the 储值卡 interface with provider "jalmevik",
                // whatever debittype says.
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("储值卡", "jalmevik");
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                n_bank.iniFile = UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"];
                // wxid is the message of the system_config row whose code is wxid; without such a
                // row it is null.
                n_bank.wxid = system_config.FirstOrDefault(row => row.GetString("code") == "wxid")?.GetString("message");
                n_bank.Init(system_config);
                // Because the log is written in finally, it is also written when OnlinePay throws;
                // the exception still propagates after the write.
                try
                {
                    objResult = n_bank.OnlinePay(js);
                    // A string result is kept as it is; any other result is serialized with
                    // to_string.
                    ls_return = objResult is string ? objResult as string : objResult.to_string();
                }
                finally
                {
                    // Any failure while writing the log is swallowed, so it cannot replace the
                    // payment result or the payment exception.
                    try
                    {
                        // billid is made safe for a file name, so "A/1" becomes "A_1".
                        string memberNo = ToFileNamePart(js.GetString("billid"));
                        // There is one folder per calendar day, named yyyy-MM-dd, under
                        // ResultFiles in the application path; it is created on first use.
                        ls_filename = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                        if (!Directory.Exists(ls_filename))
                            Directory.CreateDirectory(ls_filename);
                        // Appending Ticks keeps names apart when one bill is logged several times,
                        // giving billid_ticks.txt.
                        ls_filename += memberNo + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                        // The file holds the request after "req:", then ls_data, then "End:" with
                        // a millisecond timestamp.
                        File.WriteAllText(ls_filename, "req:\r\n" + js.to_string() + "\r\n\r\n" + ls_data + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                    }
                    catch { }
                }
                // && binds tighter than ||, so this reads: SendSMS contains 提货卡消费, or
                // SendWxMessage contains it and wxid is non-empty.
                if (sys_config["SendSMS"].IndexOf("提货卡消费") >= 0 || sys_config["SendWxMessage"].IndexOf("提货卡消费") >= 0 && sys_config["wxid"] != string.Empty)
                {
                    // The result is taken as an xdic, or parsed from its string form, so that
                    // status can be read.
                    var jsonobj = objResult is xdic ? objResult as xdic : (objResult as string).to_object() as xdic;
                    // Only status 1 starts the notification thread.
                    if (jsonobj.GetInt32("status") == 1)
                    {
                        // 提货卡消费后发送短信或微信消息通知持卡人
                        Thread thread = new Thread(new ParameterizedThreadStart((objx) =>
                        {
                            // The thread reads the service-wide sys_config. Each channel has its
                            // own try, so an SMS failure does not stop the WeChat push.
                            if (UnimassService<ForestServer<Server.Token>>.sys_config["SendSMS"].IndexOf("提货卡消费") >= 0)
                            {
                                try
                                {
                                    PushAccountCardInfo("短信", objx);
                                }
                                catch { }
                            }
                            // The WeChat push runs when either wxid or SendWxCardjns is set,
                            // whether or not SendWxMessage listed 提货卡消费.
                            if (UnimassService<ForestServer<Server.Token>>.sys_config["wxid"] != string.Empty || UnimassService<ForestServer<Server.Token>>.sys_config["SendWxCardjns"] != string.Empty)
                            {
                                try
                                {
                                    PushAccountCardInfo("微信", objx);
                                }
                                catch { }
                            }
                        }));
                        // As a background thread it does not keep the process alive; the payment
                        // result is returned without waiting for it.
                        thread.IsBackground = true;
                        // The thread receives PRORESULT parsed into an object, not the whole
                        // payment result.
                        thread.Start(jsonobj.GetString("PRORESULT").to_object());
                    }
                }
                break;
            case "积分":
                // Points use the 储值卡 interface of the provider named by the DebitType setting, and
                // they call IntegralPay rather than OnlinePay.
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("储值卡", UnimassService<ForestServer<Server.Token>>.sys_config["DebitType"]);
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                n_bank.iniFile = UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"];
                n_bank.Init(system_config);
                objResult = n_bank.IntegralPay(js);
                ls_return = objResult is string ? objResult as string : objResult.to_string();
                break;
            case "抖音":
                // 抖音 builds its interface directly; its configuration is the sys_token row whose
                // type equals the pay type itself.
                n_bank = new Jalmevik.OnlinePay.n_onlinepay_dy();
                n_bank.Options = UnimassService<ForestServer<Server.Token>>.Options;
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                n_bank.sys_config = sys_token.FirstOrDefault(row => (row as xdic).GetString("type") == ls_paytype) as xdic;
                // Without a matching sys_token row, the request gets the FAIL answer instead of
                // reaching OnlinePay.
                if (n_bank == null || n_bank.sys_config == null)
                {
                    Console.WriteLine("sys_config is null");
                    goto case "未开通该功能";
                }
                objResult = n_bank.OnlinePay(js);
                ls_return = objResult.to_string();
                break;
            case "支付宝":
            case "微支付":
            case "微信":
            case "翼支付":
            case "邮政支付":
            case "QQ钱包":
            case "数币":
            case "数字货币":
            case "银联云闪付":
            case "异地刷卡":
            case "正禾刷卡":
            case "一卡通":
            case "和信通":
                // The interface is chosen from the pay type plus the provider; null means that
                // pair is not supported, and the request gets the FAIL answer.
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace(ls_paytype, ls_provider, sys_token);
                if (n_bank == null)
                {
                    Console.WriteLine(ls_provider);
                    Console.WriteLine("n_bank is null");
                    goto case "未开通该功能";
                }
                n_bank.Options = UnimassService<ForestServer<Server.Token>>.Options;
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                // A non-empty sProvider on the interface overrides ls_provider as the sys_token
                // type key; that type plus 门店 selects the store-level row, which may be null.
                n_bank.sys_config = sys_token.FirstOrDefault(row => (row as xdic).GetString("type") == (n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider)) as xdic;
                n_bank.store_config = sys_token.FirstOrDefault(row => (row as xdic).GetString("type") == (n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider) + "门店") as xdic;
                // For providers starting with 四川农信, any type that begins with the provider name is
                // accepted, with an exact match sorted first. For provider X, rows X1 and X give
                // X; X1 alone gives X1.
                if (n_bank.sys_config == null && ls_provider.StartsWith("四川农信"))
                {
                    n_bank.sys_config = sys_token.Where(row => (row as xdic).GetString("type").StartsWith(ls_provider)).OrderBy(row => (row as xdic).GetString("type") == ls_provider ? 0 : 1).FirstOrDefault() as xdic;
                }
                if (n_bank.sys_config == null)
                {
                    Console.WriteLine("sys_config is null");
                    Console.WriteLine(ls_provider);
                    goto case "未开通该功能";
                }
                // The request is rewritten for one create-and-pay call, with both Total and
                // SaleMoney taken from sum_pay.
                ForestJson.SetItem(js, "PayType", "createandpay");
                ForestJson.SetItem(js, "Total", ForestJson.GetItem(js, "sum_pay"));
                ForestJson.SetItem(js, "SaleMoney", ForestJson.GetItem(js, "sum_pay"));
                objResult = n_bank.OnlinePay(js);
                // The monthly total of a provider is tracked only when depart is 随机通道 and the
                // module file name is puma, compared in lower case.
                if (js.GetString("depart") == "随机通道" && NoName.ModuleFileName.ToLower() == "puma")
                {
                    // The thread starts after OnlinePay has returned, whatever the result, and it
                    // updates the shared __PayResult map; its errors are saved through xerr and
                    // never reach the caller.
                    Thread thread5 = new Thread(() =>
                    {
                        try
                        {
                            ls_provider = js.GetString("debittype");
                            // Limits come from the code_list row of class WT in state 正常 whose
                            // option1_c names the provider.
                            var sql = $"select * from code_list where class='WT' and state='正常' and option1_c='{EscapeSql(ls_provider)}'";
                            StringBuilder sb = new StringBuilder();
                            // On the first day of a month, a statement reopening this organ's BR
                            // runninginfo rows that are not 禁用 is queued in sb. The ResetTime
                            // marker limits this to the first payment of that day.
                            if (DateTime.Today.Day == 1)
                            {


                                if (!__PayResult.ContainsKey(key))
                                {
                                    //每个月的1号(日期)
                                    sb.AppendLine($"update runninginfo set state='正常' where class='BR' and organ='{EscapeSql(organ)}' and state<>'禁用'");
                                    __PayResult[key] = DateTime.Now;
                                }

                            }
                            else
                            {
                                // On any other day the marker is dropped, so the next first of a
                                // month queues the reset again.
                                __PayResult.TryRemove(key, out var result);
                            }
                            // A provider's month-to-date total is loaded from the database once a
                            // month. After that it is only accumulated in memory in __PayResult.
                            if (!__PayResult.ContainsKey(ls_provider) || (__PayResult[ls_provider] as xdic).GetString("paidmonth") != DateTime.Today.ToString("yyyy-MM"))
                            {
                                using (var tero1 = new Jalmevik.Forest.TeroConnection())
                                {
                                    tero1.Open(NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini", "ServerConfig");
                                    var list = tero1.GetSQLJSon(sql);
                                    var row = list.FirstOrDefault();
                                    // Without a code_list row for the provider, a new row holding
                                    // only option1_c is cached instead.
                                    if (row == null)
                                    {
                                        row = new xdic();
                                        row["option1_c"] = ls_provider;
                                    }
                                    // This sums sum_pay for this provider and the request's organ
                                    // from the first of the current month onward.
                                    sql = $"select sum(sum_pay) from vip_orders where busdate>=date_format(now(),'%Y-%m-01') and debittype='{EscapeSql(ls_provider)}' and organ='{EscapeSql(js["organ"])}'";
                                    var paid = tero1.GetString(sql);
                                    // A result that is not numeric is stored as 0.
                                    if (paid.IsNumber())
                                        row["paid"] = decimal.Parse(paid);
                                    else
                                        row["paid"] = 0;
                                    // paidmonth stamps the cached row, so the first payment of a
                                    // new month reloads it from the database.
                                    row["paidmonth"] = DateTime.Today.ToString("yyyy-MM");
                                    __PayResult[ls_provider] = row;
                                }
                            }

                            var info = __PayResult[ls_provider] as xdic;
                            // The current payment is added in memory: paid 9,500 plus sum_pay 600
                            // gives 10,100.
                            info["paid"] = (info.GetDecimal("paid") + js.GetDecimal("sum_pay"));
                            // && binds before ||: the block runs when a positive limit option2 has
                            // been reached and code is set, or whenever a reset was queued in sb.
                            // With option2 10,000, paid 10,100 and a code, the provider is paused.
                            if (info.GetDecimal("option2") > 0
                                && info.GetDecimal("paid") >= info.GetDecimal("option2")
                                && info.GetString("code") != string.Empty || sb.Length > 10
                                )
                            {
                                using (var tero1 = new Jalmevik.Forest.TeroConnection())
                                {
                                    tero1.Open(NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini", "ServerConfig");
                                    info["corpid"] = corpid;
                                    info["class"] = "BR";
                                    info["state"] = "暂停";
                                    info["organ"] = organ;
                                    // A runninginfo row already set to 禁用 is left as it is.
                                    sql = $"select state from runninginfo where code='{EscapeSql(info["code"])}' and class='BR' and organ='{EscapeSql(organ)}'";
                                    var state = tero1.GetString(sql);
                                    if (state != "禁用")
                                    {
                                        // The cached row, now in state 暂停, is written with replace
                                        // over the listed columns.
                                        sql = ForestJson.to_sql(info, "runninginfo", "replace", "corpid,organ,class,code,name,unit,option1,option2,option1_c,option2_c,option3_c,option4_c,option5_c,state");
                                        // When a reset batch is queued it runs instead of the
                                        // pause statement, so a pause is not written by that same
                                        // call.
                                        if (sb.Length > 10)
                                        {
                                            tero1.ExecuteTransaction(sb.ToString());
                                        }
                                        else
                                        {
                                            tero1.ExecuteTransaction(sql);
                                        }
                                    }
                                }
                            }
                            // The updated total is stored back under the provider key, so the next
                            // payment adds to it.
                            __PayResult[ls_provider] = info;
                        }
                        catch (Exception e)
                        {
                            xerr.save_exception(e);
                        }
                    });
                    thread5.IsBackground = true;
                    thread5.Start();
                }
                ls_return = objResult.to_string();
                break;
            case "微卡券":
                // 微卡券 takes its provider from debittype or, when that is empty, from the wkq
                // setting.
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("微卡券", js.GetString("debittype") == string.Empty ? sys_config["wkq"] : js.GetString("debittype"));
                if (n_bank == null)
                {
                    goto case "未开通该功能";
                }
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                n_bank.wxid = sys_config["wxid"];
                n_bank.wkq_list = sys_config["wkq_list"];
                n_bank.Options = UnimassService<ForestServer<Server.Token>>.Options;
                n_bank.iniFile = UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"];
                n_bank.Init(system_config);
                ForestJson.SetItem(js, "PayType", "createandpay");
                ForestJson.SetItem(js, "Total", ForestJson.GetItem(js, "sum_pay"));
                ForestJson.SetItem(js, "SaleMoney", ForestJson.GetItem(js, "sum_pay"));
                js["payment"] = "微卡券";
                objResult = n_bank.OnlinePay(js);
                ls_return = objResult.to_string();
                // Unlike the card path, this log is written only after OnlinePay returns, and it
                // includes ls_return.
                try
                {
                    string memberNo = ToFileNamePart(js.GetString("billid"));
                    ls_filename = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                    if (!Directory.Exists(ls_filename))
                        Directory.CreateDirectory(ls_filename);
                    ls_filename += memberNo + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    File.WriteAllText(ls_filename, "req:\r\n" + js.to_string() + "\r\n\r\n" + ls_return + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch { }
                break;
            case "三方会员":
                ls_provider = js.GetString("debittype");
                // Picks the sys_token row whose type equals debittype, else any row with LogID
                // 三方会员, with exact type matches sorted first. sys_info is used directly, so at
                // least one such row must exist.
                var sys_info = sys_token.Where(row => (row as xdic).GetString("LogID") == "三方会员" || (row as xdic).GetString("type") == ls_provider).OrderBy(row => (row as xdic).GetString("type") == ls_provider ? 0 : 1).FirstOrDefault() as xdic;
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace(ls_paytype, sys_info.GetString("type"), sys_token);
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                n_bank.sys_config = sys_info;
                objResult = n_bank.OnlinePay(js);
                ls_return = objResult.to_string();
                break;
            // Every status field is set to FAIL or ORDER_FAIL, so a client checking any one of
            // them sees a failure.
            case "未开通该功能":
                xdic = new xdic();
                xdic["code"] = "FAIL";
                xdic["retcode"] = "FAIL"; 
                xdic["order_status"] = "FAIL";
                xdic["trade_status"] = "ORDER_FAIL";
                xdic["Message"] = "未开通该功能";
                xdic["sub_msg"] = "未开通该功能";
                ls_return = xdic.to_string();
                break;
            case "收银机时间错误":
                xdic = new xdic();
                xdic["code"] = "FAIL";
                xdic["retcode"] = "FAIL";
                xdic["order_status"] = "FAIL";
                xdic["trade_status"] = "ORDER_FAIL";
                xdic["Message"] = "收银机时间错误";
                xdic["sub_msg"] = "收银机时间错误";
                ls_return = xdic.to_string();
                break;
        }
        return ls_return;
    }

    [PublicCommand()]
    public void OnlinePayCancel()
    {
        // parm carries the request JSON; the result is written to the response rather than
        // returned.
        string ls_parm = Request.Json.GetString("parm");
        string ls_paytype = string.Empty;
        string ls_data = string.Empty;
        string ls_filename = string.Empty;
        string ls_provider = string.Empty;
        xdic xdic = null;
        object objResult = null;
        Jalmevik.OnlinePay.n_onlinepay n_bank = null;
        xdic js = new xdic();
        js = ls_parm.to_object() as xdic;
        ls_paytype = ForestJson.GetItem(js, "PayType");
        ls_provider = js.GetString("debittype") == string.Empty ? Jalmevik.OnlinePay.n_onlinepay.GetInterProvider(sys_config, ls_paytype) : js.GetString("debittype");
        switch (ls_paytype)
        {
            case "支付宝":
            case "微支付":
            case "微信":
            case "翼支付":
            case "邮政支付":
            case "QQ钱包":
            case "数币":
            case "数字货币":
            case "银联云闪付":
            case "和信通":
                // The provider and configuration lookup matches the wallet branch of
                // ExecuteOnlinePay, but js is passed to OnlinePayCancel without the createandpay
                // rewrite.
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace(ls_paytype, ls_provider, sys_token);
                if (n_bank == null)
                {
                    Console.WriteLine(ls_provider);
                    Console.WriteLine("n_bank is null");
                    goto case "未开通该功能";
                }
                n_bank.Options = UnimassService<ForestServer<Server.Token>>.Options;
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                n_bank.sys_config = sys_token.FirstOrDefault(row => (row as xdic).GetString("type") == (n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider)) as xdic;
                n_bank.store_config = sys_token.FirstOrDefault(row => (row as xdic).GetString("type") == (n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider) + "门店") as xdic;
                if (n_bank.sys_config == null && ls_provider.StartsWith("四川农信"))
                {
                    n_bank.sys_config = sys_token.Where(row => (row as xdic).GetString("type").StartsWith(ls_provider)).OrderBy(row => (row as xdic).GetString("type") == ls_provider ? 0 : 1).FirstOrDefault() as xdic;
                }
                if (n_bank.sys_config == null)
                {
                    Console.WriteLine("sys_config is null");
                    Console.WriteLine(ls_provider);
                    goto case "未开通该功能";
                }
                objResult = n_bank.OnlinePayCancel(js);
                Write(objResult.to_string());
                break;
            case "微卡券":
                // A 微卡券 cancellation always uses the configured wkq provider, ignores debittype,
                // and is refused when wkq is empty.
                if (UnimassService<ForestServer<Server.Token>>.sys_config["wkq"] == string.Empty)
                    goto case "未开通该功能";
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("微卡券", UnimassService<ForestServer<Server.Token>>.sys_config["wkq"]);
                if (n_bank == null)
                    goto case "未开通该功能";
                // corpid comes from the service-wide setting here, not from the instance field
                // used for payments.
                n_bank.corpid = UnimassService<ForestServer<Server.Token>>.sys_config["corpid"];
                n_bank.organ = organ;
                n_bank.wxid = UnimassService<ForestServer<Server.Token>>.sys_config["wxid"];
                n_bank.wkq_list = UnimassService<ForestServer<Server.Token>>.sys_config["wkq_list"];
                n_bank.Options = UnimassService<ForestServer<Server.Token>>.Options;
                n_bank.Init(system_config);
                objResult = n_bank.OnlinePayCancel(js);
                ls_data = objResult.to_string();
                Write(ls_data);
                break;
            case "三方会员":
                ls_provider = js.GetString("debittype");
                // The configuration row is selected the same way as for a 三方会员 payment.
                var sys_info = sys_token.Where(row => (row as xdic).GetString("LogID") == "三方会员" || (row as xdic).GetString("type") == ls_provider).OrderBy(row => (row as xdic).GetString("type") == ls_provider ? 0 : 1).FirstOrDefault() as xdic;
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace(ls_paytype, sys_info.GetString("type"), sys_token);
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                n_bank.sys_config = sys_info;
                objResult = n_bank.OnlinePayCancel(js);
                ls_data = objResult.to_string();
                Write(ls_data);
                break;
            case "未开通该功能":
                xdic = new xdic();
                xdic["code"] = "FAIL";
                xdic["retcode"] = "FAIL";
                xdic["order_status"] = "FAIL";
                xdic["trade_status"] = "ORDER_FAIL";
                xdic["Message"] = "未开通该功能";
                xdic["sub_msg"] = "未开通该功能";
                Write(xdic.to_string());
                break;
        }
    }

    /// <summary>
    /// Parses parm and writes the string result of ExecuteOnlineSupply.
    /// </summary>
    public void OnlineSupply()
    {
        string ls_parm = Request.Json.GetString("parm");
        string ls_data = string.Empty;
        xdic js = new xdic();
        js = ls_parm.to_object() as xdic;
        ls_data = ExecuteOnlineSupply(js);
        Write(ls_data);
    }

    /// <summary>
    /// Top-up for stored-value types; a PayType matching no case returns "true" without calling any
    /// interface.
    /// </summary>
    private string ExecuteOnlineSupply(xdic js)
    {
        string ls_paytype = string.Empty;
        string ls_data = string.Empty;
        string ls_return = "true";
        Jalmevik.OnlinePay.n_onlinepay n_bank = null;
        ls_paytype = ForestJson.GetItem(js, "PayType");
        object objResult = null;
        string ls_provider = string.Empty;
        // The provider falls back to the DebitType setting when debittype is empty.
        ls_provider = js.GetString("debittype") == string.Empty ? UnimassService<ForestServer<Server.Token>>.sys_config["DebitType"] : js.GetString("debittype");
        switch (ls_paytype)
        {
            case "提货卡xxxxx":
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("提货卡", UnimassService<ForestServer<Server.Token>>.sys_config["MagCardType"]);
                n_bank.iniFile = NoName.ApplicationPath + "\\fenlavel.ini";
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                objResult = n_bank.OnlineSupply(js);
                ls_return = objResult is string ? objResult as string : objResult.to_string();
                break;
            case "储值卡":
            case "分期到帐":
                // 储值卡 and 分期到帐 share one interface, and Init runs only after sys_config has been
                // set on it.
                n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("储值卡", ls_provider);
                n_bank.iniFile = UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"];
                n_bank.corpid = corpid;
                n_bank.organ = organ;
                n_bank.sys_config = sys_token.FirstOrDefault(row => (row as xdic).GetString("type") == (n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider)) as xdic;
                n_bank.Init(system_config);
                objResult = n_bank.OnlineSupply(js);
                ls_return = objResult is string ? objResult as string : objResult.to_string();
                break;
        }
        return ls_return;
    }

    /// <summary>
    /// Doubles backslashes and single quotes so that a\b'c becomes a\\b''c inside a quoted SQL
    /// literal; null gives an empty string.
    /// </summary>
    private static string EscapeSql(object value)
    {
        return value == null ? string.Empty : value.ToString().Replace("\\", "\\\\").Replace("'", "''");
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore; null becomes
    /// an empty string.
    /// </summary>
    private static string ToFileNamePart(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        StringBuilder sb = new StringBuilder(value ?? string.Empty);
        for (int i = 0; i < sb.Length; i++)
        {
            if (Array.IndexOf(invalid, sb[i]) >= 0)
                sb[i] = '_';
        }
        return sb.ToString();
    }
}
