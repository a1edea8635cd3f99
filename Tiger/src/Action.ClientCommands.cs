/*
 * Handles client commands on the Action class for one requesting company. OnLoad works out corpid
 * from headers or the request body, then fills cfg, organ, system_config, sys_config and
 * sys_token, which the commands below read. cnn opens a connection to that company's database the
 * first time it is used, and OnUnload closes it at the end of the request. Each public command
 * reads its parameters from Request.Json, does its work through cnn or a helper, and answers with
 * one text via Write. Files it produces are written under temp, and only their names are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

using g;
using Gob.Net;
using Jalmevik;
using Jalmevik.Forest;

using UnimassService = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>;

partial class Action : Broker
{
    #region 请求的企业、配置与数据库连接
    /// <summary>
    /// 按请求头 corpid（或 Database 头/参数 db+corpid）确定请求的企业，未给出时为本服务的企业；
    /// 取该企业在服务列表中的行、系统配置与 sys_token
    /// </summary>
    protected internal override void OnLoad()
    {
        string ls_database = string.Empty;
        base.OnLoad();

        // A missing header, or null Headers, gives an empty string.
        corpid = Request.Headers?["corpid"] ?? string.Empty;
        ls_database = Request.Headers?["Database"] ?? string.Empty;
        if (ls_database == string.Empty) ls_database = Request.Json.GetString("Database");
        // For example, Database "db1001" gives corpid "1001". A bare "db" fails the length check.
        if (corpid == string.Empty && ls_database.StartsWith("db") && ls_database.Length > 2) corpid = ls_database.Substring(2);
        // Falls back to this service's own company.
        if (corpid == string.Empty) corpid = UnimassService.sys_config["corpid"];

        // cfg is null when corpid is not in the service list. organ then falls back to the service
        // configuration, and system_config is empty.
        cfg = Server.Service.__ServiceList.FirstOrDefault(row => row.GetString("corpid") == corpid);
        organ = cfg?.GetString("organ") ?? UnimassService.sys_config["organ"];
        system_config = cfg?["system_config"] as List<xdic> ?? new List<xdic>();

        sys_config = new xdicstring();
        // The service-wide configuration is copied first, so company rows override the same codes.
        // Rows with an empty code are skipped.
        foreach (var kv in UnimassService.sys_config) sys_config[kv.Key] = kv.Value;
        foreach (xdic row in system_config)
        {
            if (row.GetString("code") == string.Empty) continue;
            sys_config[row.GetString("code")] = row.GetString("message");
        }

        object tokens = null;
        Server.Service.__sys_token.TryGetValue(corpid, out tokens);
        // A company without an entry, or with a value that is not an object array, gets an empty
        // array.
        sys_token = tokens as object[] ?? new object[0];
    }

    protected internal override void OnUnload()
    {
        base.OnUnload();
        // Only a request that touched cnn has a connection to close.
        if (__cnn != null)
        {
            __cnn.Close();
            __cnn = null;
        }
    }

    /// <summary>
    /// 请求企业的数据库（db+corpid）连接，第一次使用时打开，请求结束时关闭
    /// </summary>
    public SQLDbConnection cnn
    {
        get
        {
            if (__cnn == null)
            {
                // The service connection is cloned, then pointed at "db" + corpid. For example,
                // corpid 1001 gives db1001.
                SQLDbConnection sql = UnimassService.sqlcnn.Clone() as SQLDbConnection;
                sql.Database = "db" + corpid;
                sql.Open();
                __cnn = sql;
            }
            return __cnn;
        }
    }

    public void Write(string text)
    {
        Response.Write(text);
    }

    /// <summary>
    /// 认证不通过时以 msg 拒绝请求
    /// </summary>
    protected void CheckAuthen(bool ok, string msg)
    {
        // Throwing ends the command with msg.
        if (!ok) throw new ServerWarningException(msg);
    }

    /// <summary>
    /// 请求企业的 system_config 中 code 行的 column 列
    /// </summary>
    protected string GetSystemMessage(string code, string column)
    {
        // column is written into the SQL text, while code is bound to the ? parameter.
        return cnn.GetString(string.Format("select {0} from system_config where code=?", column), code);
    }

    /// <summary>
    /// 经本公司平台（jalmevik）推送储值卡消费信息，channel 为 短信/微信
    /// </summary>
    private void PushAccountCardInfo(string channel, object info)
    {
        Jalmevik.Forest.n_eShop.n_eShop n_plat = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace("jalmevik", "jalmevik");
        // Does nothing when no interface is created.
        if (n_plat == null) return;
        n_plat.corpid = corpid;
        n_plat.organ = organ;
        n_plat.sys_config = sys_config;
        n_plat.PushAccountCardInfo(new object[] { info });
    }
    #endregion

    #region PostToServer 调用的功能
    /// <summary>
    /// 程序升级包：UpgradeFiles\&lt;AppName&gt;.zip 比客户端的 LocalModitime 新时，复制到 temp 并返回其文件名，否则返回空
    /// </summary>
    public void GetUpdatePackage()
    {
        string ls_appname = Request.Json.GetString("AppName");
        string ls_moditime = Request.Json.GetString("LocalModitime");
        string ls_file = NoName.ApplicationPath + "\\UpgradeFiles\\" + ls_appname + ".zip";
        string ls_temp = string.Empty;

        // Answers empty when AppName is missing, when IsWithinFolder rejects the path, or when the
        // file does not exist.
        if (ls_appname == string.Empty || !IsWithinFolder(NoName.ApplicationPath + "\\UpgradeFiles", ls_file) || !File.Exists(ls_file))
        {
            Write("");
            return;
        }
        // Also answers empty when the package is not newer than the client's copy. An unparsable
        // LocalModitime skips this check, so the package is offered.
        if (base_function.IsDateTime(ls_moditime) && File.GetLastWriteTime(ls_file) <= DateTime.Parse(ls_moditime))
        {
            Write("");
            return;
        }
        // Ticks in the name keep copies from separate requests apart.
        ls_temp = ls_appname + "_" + DateTime.Now.Ticks.ToString() + ".zip";
        File.Copy(ls_file, NoName.ApplicationPath + "\\temp\\" + ls_temp, true);
        Write(ls_temp);
    }

    /// <summary>
    /// 本企业的门店服务器列表（按数据交换类型 MisType）
    /// </summary>
    public void GetServerList()
    {
        // n_plat is null when MisType has no exchange or it is not a ShopExchange. The answer is
        // then "[]".
        var n_plat = Jalmevik.Forest.Tools.ShopExchange.ShopExchange.GetShopExchange(UnimassService.MisType) as Jalmevik.Forest.Tools.ShopExchange.ShopExchange;
        List<xdic> ds = new List<xdic>();
        if (n_plat != null)
        {
            n_plat.corpid = corpid;
            n_plat.organ = organ;
            // A null result keeps the empty list.
            ds = n_plat.GetServerList(cnn) ?? ds;
        }
        Write(xjson.to_string(ds));
    }

    /// <summary>
    /// 门店 SQLite 数据文件：data 为 {corpid, organ}，答复 {ReturnCode, ServerFile, SQLiteModitime}
    /// </summary>
    public void GetSQLiteDataInfo()
    {
        xdic dicreq = Request.Json.GetString("data").to_object() as xdic ?? new xdic();
        xdic dicres = new xdic();
        GetSQLiteFile(null, dicreq, dicres);
        Write(dicres.to_string());
    }
    #endregion

    #region 客户端（BaseConnection）的数据命令
    /// <summary>
    /// 客户端连接认证：答复本服务所服务的企业（corpid、organ、database），请求所指的企业在前（客户端取第一个）
    /// </summary>
    [PublicCommand]
    public void sAuthen()
    {
        List<object> apps = new List<object>();
        xdic result = new xdic();
        // OrderBy is stable, so the requested company moves to the front and the others keep their
        // list order.
        foreach (xdic service in Server.Service.__ServiceList.OrderBy(row => row.GetString("corpid") == corpid ? 0 : 1))
        {
            apps.Add(new xdic("ReturnCode", "OK",
                "corpid", service.GetString("corpid"),
                "organ", service.GetString("organ"),
                "database", service.GetString("database"),
                "access_token", string.Empty));
        }
        result["ReturnCode"] = "OK";
        result["jwt"] = apps;
        result["Certificate"] = Request.Json.GetString("Certificate");
        result["ServiceToken"] = new List<object>();
        Write(result.to_string());
    }

    public void GetSQLJSon()
    {
        string ls_sql = Request.Json.GetString("sql");
        string ls_type = Request.Json.GetString("ReturnType");
        // An empty ReturnType selects the overload without a return type.
        List<xdic> ds = ls_type == string.Empty ? cnn.GetSQLJSon(ls_sql) : cnn.GetSQLJSon(ls_sql, null, ls_type);
        Write(xjson.to_string(ds));
    }

    public void GetString()
    {
        Write(cnn.GetString(Request.Json.GetString("sql")));
    }

    public void GetSQLResult()
    {
        Write(cnn.GetSQLResult(Request.Json.GetString("sql")));
    }

    public void Execute()
    {
        Write(cnn.Execute(Request.Json.GetString("sql")).ToString());
    }

    public void GetServerBillid()
    {
        string ls_db = Request.Json.GetString("db");
        int li_len = 0;
        // A missing or non-numeric bill_len leaves 0.
        int.TryParse(Request.Json.GetString("bill_len"), out li_len);
        // An empty db means the database of the request's own connection.
        Write(cnn.GetServerBillid(Request.Json.GetString("corpid"), Request.Json.GetString("bill_code"), Request.Json.GetString("bill_title"), li_len, ls_db == string.Empty ? cnn.Database : ls_db));
    }

    public void GetTableSyntax()
    {
        Write(cnn.GetTableSyntax(Request.Json.GetString("DB"), Request.Json.GetString("TNAME")));
    }

    public void GetQueryResult()
    {
        xdic rq = Request.Json.GetString("data").to_object() as xdic ?? new xdic();
        Write(cnn.GetQueryResult(rq));
    }

    public void GetSystemProperty()
    {
        Write(xjson.to_string(cnn.GetSystemProperty(Request.Json.GetString("corpid"), Request.Json.GetString("item"))));
    }

    public void SQLBuildInsertFile()
    {
        int li_rows = 0;
        int.TryParse(Request.Json.GetString("rows"), out li_rows);
        List<string> files = cnn.SQLBuildInsertFile(Request.Json.GetString("dbms"), Request.Json.GetString("sql"), Request.Json.GetString("table"), string.Empty, Request.Json.GetString("dropcolumn"), li_rows);
        // Only file names are returned, comma-joined. A null list gives an empty answer.
        Write(string.Join(",", (files ?? new List<string>()).Select(TempFileName)));
    }

    public void SQLBuildMariaDBInsertFile()
    {
        int li_rows = 0;
        int.TryParse(Request.Json.GetString("rows"), out li_rows);
        List<string> files = cnn.SQLBuildMariaDBInsertFile(Request.Json.GetString("sql"), Request.Json.GetString("tbname"), string.Empty, Request.Json.GetString("option"), li_rows, Request.Json.GetString("dropcolumn"));
        Write(string.Join(",", (files ?? new List<string>()).Select(TempFileName)));
    }

    public void SQLToInsertIntoTable()
    {
        string ls_db = Request.Json.GetString("db");
        Write(cnn.SQLToInsertIntoTable(Request.Json.GetString("sql"), Request.Json.GetString("dbms"), Request.Json.GetString("table"), Request.Json.GetString("keys"), ls_db == string.Empty ? cnn.Database : ls_db, Request.Json.GetString("type")));
    }

    public void SQLToXmlFile()
    {
        Write(TempFileName(cnn.SQLToXmlFile(Request.Json.GetString("sql"), Request.Json.GetString("id_column"), string.Empty)));
    }

    public void OnlinePay()
    {
        Write(ExecuteOnlinePay(Request.Json.GetString("parm").to_dic()));
    }

    public void GetSQLString()
    {
        Write(cnn.GetString(Request.Json.GetString("sql")));
    }

    public void GetSQLTable()
    {
        Write(xjson.to_string(cnn.GetSQLJSon(Request.Json.GetString("sql"))));
    }

    /// <summary>
    /// 下级服务登记（corpid、organ、appname、port、workstation、mac），记下其地址，答复该地址
    /// </summary>
    public void RegisterServiceInfo()
    {
        // Answers with the caller's address, as recorded by Heartbeat.
        Write(Heartbeat(Request.Json.GetString("parm").to_object() as xdic ?? new xdic()).GetString("ip"));
    }

    /// <summary>
    /// 客户端心跳：记下所报的各项与时间，答复服务器时间
    /// </summary>
    public void SendHeartbeat()
    {
        xdic info = new xdic();
        // Every request field is copied, so whatever the client reports is stored.
        foreach (var kv in Request.Json) info[kv.Key] = kv.Value;
        Write(Heartbeat(info).GetString("time"));
    }

    /// <summary>
    /// 按 corpid、organ、appname、uuid 记入 __Heartbeat，附来访地址与时间
    /// </summary>
    private xdic Heartbeat(xdic info)
    {
        info["ip"] = Request.RemoteUserAddress;
        info["time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        // The key looks like "1001/S01/POS/abc". A later report with the same four values replaces
        // the earlier one, and missing fields leave empty segments.
        __Heartbeat[string.Join("/", info.GetString("corpid"), info.GetString("organ"), info.GetString("appname"), info.GetString("uuid"))] = info;
        return info;
    }

    /// <summary>
    /// 服务属性：SERVERDATETIME 为服务器时间，其它为请求企业的系统配置项
    /// </summary>
    public void GetServiceProperty()
    {
        string ls_item = Request.Json.GetString("item");
        // Only SERVERDATETIME is matched ignoring case. Other items are looked up exactly as
        // given.
        Write(ls_item.ToUpper() == "SERVERDATETIME" ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : sys_config[ls_item]);
    }

    /// <summary>
    /// 调用本类以 xdic 为参数的公开方法 Func（如 VipInfoTraffic、Bankmis），parm 为其参数，答复其返回值
    /// </summary>
    public void ServiceInvoke()
    {
        string ls_func = Request.Json.GetString("Func");
        // The name is matched ignoring case, and the method must take exactly one xdic parameter.
        MethodInfo method = GetType().GetMethod(ls_func, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase, null, new Type[] { typeof(xdic) }, null);
        if (method == null) throw new ServerWarningException("无效的服务:" + ls_func);
        // A missing or non-object parm is passed as an empty xdic.
        object re = method.Invoke(this, new object[] { Request.Json.GetString("parm").to_object() as xdic ?? new xdic() });
        // A null result writes nothing. Strings are written as they are, and other values as JSON.
        if (re != null) Write(re as string ?? xjson.to_string(re));
    }

    /// <summary>
    /// 门店 ShopCode 自 lastdate 起变动的智能数据（sell_info）文件，总有文件
    /// </summary>
    public void GetSmartDataChange()
    {
        string ls_nowdate = string.Empty;
        Write(SmartDataFile(true, ref ls_nowdate));
    }

    /// <summary>
    /// 同上，答复 {ResultFile, NowDate}（NowDate 为下次的 lastdate）；没有变动时答复空
    /// </summary>
    public void GenerateSmartInfo()
    {
        string ls_nowdate = string.Empty;
        string ls_file = SmartDataFile(false, ref ls_nowdate);
        Write(ls_file == string.Empty ? string.Empty : new xdic("ResultFile", ls_file, "NowDate", ls_nowdate).to_string());
    }

    private string SmartDataFile(bool ab_always, ref string as_nowdate)
    {
        string ls_file = "smart_" + DateTime.Now.Ticks.ToString() + ".json";
        // The time comes from the database and is returned as NowDate, the lastdate for the next
        // call.
        as_nowdate = cnn.GetString("select date_format(now(),'%Y-%m-%d %H:%i:%s')");
        // moditime >= lastdate is inclusive, so a row changed exactly at lastdate appears in two
        // consecutive results.
        List<xdic> ds = cnn.GetSQLJSon("select organ,depart,code,amount,sum_sell,moditime from sell_info where organ=? and moditime>=?", Request.Json.GetString("ShopCode"), Request.Json.GetString("lastdate"));
        // With ab_always set, a file is written even for an empty result.
        if (ds.Count == 0 && !ab_always) return string.Empty;
        File.WriteAllText(NoName.ApplicationPath + "\\temp\\" + ls_file, xjson.to_string(ds));
        return ls_file;
    }

    /// <summary>
    /// 请求企业的数据库连接信息：[{DBMS, Database, CorpID}]
    /// </summary>
    public void GetDbConnectionInfo()
    {
        Write(xjson.to_string(new object[] { new xdic("DBMS", UnimassService.sqlcnn.DBMS, "Database", "db" + corpid, "CorpID", corpid) }));
    }

    /// <summary>
    /// temp 下文件的文件名（客户端按 TEMP 类型取回）
    /// </summary>
    private static string TempFileName(string path)
    {
        // For example, "C:\app\temp\x.sql" gives "x.sql". Without a separator LastIndexOfAny
        // returns -1, so the whole string is kept.
        return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
    }
    #endregion
}
