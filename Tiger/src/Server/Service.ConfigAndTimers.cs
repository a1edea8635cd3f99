/*
 * Sets up the service's configuration and holds the timer jobs that run against each served
 * company. InitSystemConfig reads the ini into sys_config. ReadServiceList then scans unpointx for
 * companies, builds one row per company and publishes the list to MassTimer.HandleCorps; the timer
 * methods receive one of those rows as cfg. Each job opens the company's own database through
 * CorpConnection, builds its settings with CorpConfig and looks up platform tokens that
 * ReadServiceToken cached in __sys_token. Incremental jobs keep a per-type, per-store, per-target
 * timestamp in ms_updown through LastDate and SaveLastDate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Mass;
using Jalmevik.OnlinePay;

namespace Server
{
    partial class Service : UnimassService<ForestServer<Token>>
    {
        /// <summary>
        /// 本服务所服务的企业：每行 corpid、organ、database、centerid、AppSecrect、system_config(企业库的 system_config 行)
        /// </summary>
        public static List<xdic> __ServiceList = new List<xdic>();

        /// <summary>
        /// 上传过程中传回的结果
        /// </summary>
        public struct UploadResult
        {
            /// <summary>
            /// Holds the raw response text. UploadData sets it before it checks the reply, so with
            /// the struct passed by ref the caller still has the text after an exception.
            /// </summary>
            public string ls_result;
        }

        #region 系统配置
        /// <summary>
        /// 读程序的 ini：iniFile、Options，[Main] 的 corpid、organ
        /// </summary>
        protected void InitSystemConfig()
        {
            // Example: ApplicationPath "C:\app" with module "Server" gives "C:\app\Server.ini".
            sys_config["iniFile"] = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
            // Options is created only on the first call, so a later call keeps reading the same
            // ini object.
            if (Options == null) Options = new OptionCarry(sys_config["iniFile"]);
            // These may be empty here. ReadServiceList later overwrites both with the main
            // company's values.
            sys_config["corpid"] = Options.GetString("Main", "corpid");
            sys_config["organ"] = Options.GetString("Main", "organ");
            // A MisType that was already set is kept; the empty value is only a default so that
            // later lookups find the key.
            if (!sys_config.ContainsKey("MisType")) sys_config["MisType"] = string.Empty;
        }

        /// <summary>
        /// 读所服务的企业：unpointx.system_config 中 code='CORPID' 的各行（企业库 db+corpid 须存在），
        /// 每个企业读其 system_config 与门店（organ、centerid）；本服务企业（ini 的 corpid，否则第一个）的 system_config 并入 sys_config。
        /// 所得列表即各定时器遍历的企业（MassTimer.HandleCorps）。
        /// </summary>
        protected void ReadServiceList()
        {
            // The new list is built on the side, and __ServiceList keeps the previous list until
            // the whole scan has finished.
            List<xdic> services = new List<xdic>();
            string ls_corpid = string.Empty;
            string ls_organ = string.Empty;

            using (SQLDbConnection sql = sqlcnn.Clone() as SQLDbConnection)
            {
                sql.Open();
                // The company id is read from the message column of each CORPID row; the row's
                // corpid column is not used here.
                List<xdic> corps = sql.GetSQLJSon("select corpid,message from unpointx.system_config where code=?", "CORPID");
                foreach (xdic corp in corps)
                {
                    ls_corpid = corp.GetString("message");
                    // If a company id appears in several CORPID rows, only the first is used.
                    if (services.Exists(row => row.GetString("corpid") == ls_corpid)) continue;
                    // A company whose database schema db<corpid> does not exist is skipped without
                    // any message.
                    if (!sql.exists("select schema_name from information_schema.SCHEMATA where schema_name=?", "db" + ls_corpid)) continue;

                    // 读不了的企业（库还没有建好表等）跳过，不影响其它企业
                    try
                    {
                        // The same connection is switched to each company's database in turn. The
                        // schema check above uses information_schema, so it works whatever
                        // database is current.
                        sql.Database = "db" + ls_corpid;
                        List<xdic> system_config = sql.GetSQLJSon("select * from system_config");
                        // 本服务所在的门店：ini 的 [Main] organ，否则企业的主营单位（system_config MS）
                        ls_organ = Options.GetString("Main", "organ");
                        if (ls_organ == string.Empty)
                            ls_organ = system_config.FirstOrDefault(row => row.GetString("code") == "MS")?.GetString("message") ?? string.Empty;

                        // 已在列表中的企业沿用其行：各定时器记在行中的状态（如 SuspProcessTimerWrapperLoop）与云端配置保留
                        xdic service = __ServiceList.FirstOrDefault(row => row.GetString("corpid") == ls_corpid) ?? new xdic();
                        service["corpid"] = ls_corpid;
                        service["organ"] = ls_organ;
                        service["database"] = "db" + ls_corpid;
                        service["centerid"] = sql.GetString("select centerid from sys_organ where code=?", ls_organ);
                        // If no AppSecrect row exists, the ?. and ?? give an empty string instead
                        // of throwing.
                        service["AppSecrect"] = system_config.FirstOrDefault(row => row.GetString("code") == "AppSecrect")?.GetString("message") ?? string.Empty;
                        service["system_config"] = system_config;
                        // A row is added only if every read above succeeds. A company that throws
                        // is left out of this round's list and so drops out of HandleCorps until a
                        // later read succeeds.
                        services.Add(service);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("db" + ls_corpid + ":" + ex.Message);
                    }
                }
            }

            // When no company is found, sys_config keeps whatever corpid, organ and settings it
            // had before.
            if (services.Count > 0)
            {
                // The main company is the one matching sys_config["corpid"], otherwise the first
                // in the list. Because corpid is written back below, later rereads keep the same
                // main company while it is still listed.
                xdic main = services.FirstOrDefault(row => row.GetString("corpid") == sys_config["corpid"]) ?? services[0];
                sys_config["corpid"] = main.GetString("corpid");
                sys_config["organ"] = main.GetString("organ");
                sys_config["centerid"] = main.GetString("centerid");
                // Rows with an empty code are skipped. When several rows share a code, the last
                // one wins.
                foreach (xdic row in main["system_config"] as List<xdic>)
                {
                    if (row.GetString("code") == string.Empty) continue;
                    sys_config[row.GetString("code")] = row.GetString("message");
                }
            }

            // Both references are replaced together with the same list, so the timers and
            // __ServiceList walk the same company rows.
            __ServiceList = services;
            MassTimer.HandleCorps = services;
            Console.WriteLine("服务企业:" + string.Join(",", services.Select(row => row.GetString("corpid") + "/" + row.GetString("organ"))));
        }

        /// <summary>
        /// 读 unpointx.sys_token：__sys_token[corpid] 为该企业的行（object[]），__sys_token["ALL"] 为全部行（List&lt;object&gt;）
        /// </summary>
        public static void ReadServiceToken(xdic cfg)
        {
            using (SQLDbConnection sql = sqlcnn.Clone() as SQLDbConnection)
            {
                sql.Open();
                List<xdic> rows = sql.GetSQLJSon("select * from unpointx.sys_token");
                // All rows are stored once as a List<object> under "ALL", and each company's rows
                // are stored separately as an object[] below.
                __sys_token["ALL"] = rows.Cast<object>().ToList();
                // __sys_token is not cleared first, so the entry of a company whose rows have all
                // been deleted stays as it was.
                foreach (var corp in rows.GroupBy(row => row.GetString("corpid")))
                {
                    __sys_token[corp.Key] = corp.Cast<object>().ToArray();
                }
                string corpid = cfg?.GetString("corpid") ?? string.Empty;
                // A company with no rows gets an empty array, so lookups by its id find the key
                // and get no tokens.
                if (corpid != string.Empty && !rows.Exists(row => row.GetString("corpid") == corpid))
                    __sys_token[corpid] = new object[0];
            }
        }
        #endregion

        #region 上传基础资料
        /// <summary>
        /// 上传一批基础资料行：head 带上 item 与 data 并签名后 POST 到服务平台，平台答复不为 OK 时抛出异常
        /// </summary>
        static void UploadData(string item, List<xdic> rows, xdic head, string appsecret, ref UploadResult state)
        {
            // head is changed in place, so the caller's dictionary afterwards contains item, data
            // and the signature.
            head["item"] = item;
            head["data"] = rows;
            // The signature is generated after item and data are set, so it covers them. A key
            // added after this line would not be signed.
            ForestJson.GenerateSign(head, appsecret);
            state.ls_result = n_httpobject.GetWebMethodResult("http://api.jalmevik.example/v4_1/Service/SetUpdateCommodityInfo", "POST", null, xjson.to_string(head));
            xdic result = xjson.to_object(state.ls_result) as xdic;
            // result is null when the reply is not a JSON object. The exception then carries the
            // raw reply text, or the platform's __error_message when one is present.
            if (result == null || result.GetString("ReturnCode") != "OK")
                throw new Exception(result?.GetString("__error_message") ?? state.ls_result);
        }
        #endregion

        #region 由定时器（计时任务）实现的部分
        /// <summary>
        /// 企业的系统配置：该企业 system_config 的各行，另有服务的 iniFile 与数据交换类型 MisType（企业未设时）
        /// </summary>
        static xdicstring CorpConfig(xdic cfg)
        {
            // iniFile and MisType are written first, so a company's own system_config row with the
            // same code replaces them. This is how a company's MisType takes precedence over the
            // service's.
            xdicstring config = new xdicstring();
            config["iniFile"] = sys_config["iniFile"];
            config["MisType"] = MisType;
            // A row without a system_config list yields only the two service keys.
            foreach (xdic row in cfg["system_config"] as List<xdic> ?? new List<xdic>())
            {
                if (row.GetString("code") == string.Empty) continue;
                config[row.GetString("code")] = row.GetString("message");
            }
            return config;
        }

        /// <summary>
        /// 企业库（db+corpid）的连接，已打开
        /// </summary>
        static SQLDbConnection CorpConnection(xdic cfg)
        {
            // The caller owns the returned open connection and must dispose it; every caller here
            // wraps it in using.
            SQLDbConnection sql = sqlcnn.Clone() as SQLDbConnection;
            sql.Database = "db" + cfg.GetString("corpid");
            sql.Open();
            return sql;
        }

        /// <summary>
        /// 企业的 sys_token 中 type 的行（ReadServiceToken 读入），没有时为 null
        /// </summary>
        static xdic CorpToken(string corpid, string type)
        {
            object tokens = null;
            __sys_token.TryGetValue(corpid, out tokens);
            // If the id is missing, tokens stays null. The "ALL" entry is a list, not an array, so
            // both cases fall back to the empty array, and the result is null. Otherwise the first
            // row whose type matches is returned.
            return (tokens as object[] ?? new object[0]).FirstOrDefault(row => (row as xdic).GetString("type") == type) as xdic;
        }

        /// <summary>
        /// ms_updown 中记下的上次传输时间，没有时为 2000-01-01
        /// </summary>
        static string LastDate(SQLDbConnection sql, string type, string depart, string tbname)
        {
            // Rows are keyed by the three strings. A missing row gives a value that is not a date,
            // so the first transfer starts from 2000-01-01 and sends everything.
            string ls_date = sql.GetString("select date_format(moditime,'%Y-%m-%d %H:%i:%s') from ms_updown where type=? and depart=? and tbname=?", type, depart, tbname);
            return base_function.IsDateTime(ls_date) ? ls_date : "2000-01-01";
        }

        /// <summary>
        /// Callers pass the database "now" they read before transferring, so rows changed during
        /// the transfer fall into the next window.
        /// </summary>
        static void SaveLastDate(SQLDbConnection sql, string type, string depart, string tbname, string nowdate)
        {
            sql.exec("replace into ms_updown(type,depart,tbname,moditime) values(?,?,?,?)", type, depart, tbname, nowdate);
        }

        /// <summary>
        /// 上级服务器（ini 的 [ServerConfig]）的连接：升级脚本、升级包与服务注册经它取得
        /// </summary>
        static BaseConnection UpperConnection()
        {
            // The connection is returned already open; callers dispose it with using.
            BaseConnection conn = BaseConnection.GetConnection(sys_config["iniFile"], "ServerConfig");
            conn.Open();
            return conn;
        }

        /// <summary>
        /// 经 Tero/HTTP 连接的数据库的增量备份：item 为 ALL 时是该库有 moditime 的全部表，否则是 item 所列的表。
        /// 上次备份（sys_backup 中本程序该企业最近的一行）以来改过的行由服务器生成插入脚本，取回存到 data\库名\时间\，
        /// 再在服务器上记一行 sys_backup
        /// </summary>
        protected void BackupByIncrement(TeroConnection cnn, string item)
        {
            string ls_sql = string.Empty;
            string ls_last = string.Empty;
            string ls_path = string.Empty;
            // This assumes the database name is "db" plus the company id, e.g. "db1001" gives
            // "1001". It throws for names shorter than two characters.
            string ls_corpid = cnn.Database.Substring(2);
            int li_files = 0;

            // 服务器按请求头 corpid 取企业库：与要备份的库一致
            cnn.corpid = ls_corpid;

            // 远程连接（BaseConnection）只发送 SQL 文本，不带参数：值写进 SQL
            ls_sql = string.Format("select date_format(max(busdate),'%Y-%m-%d %H:%i:%s') from unpointx.sys_backup where corpid='{0}' and appname='{1}'", EscapeLiteral(ls_corpid), EscapeLiteral(NoName.ModuleFileName));
            ls_last = cnn.GetString(ls_sql);
            if (!base_function.IsDateTime(ls_last)) ls_last = "2000-01-01";

            // Each run gets its own folder named after the local time in yyyyMMddHHmmss, so
            // earlier backups are never overwritten.
            ls_path = NoName.ApplicationPath + @"\data\" + cnn.Database + @"\" + DateTime.Now.ToString("yyyyMMddHHmmss") + @"\";
            if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);

            ls_sql = "select table_name from information_schema.COLUMNS where table_schema=database() and column_name='moditime'";
            // Both the list and the table name are wrapped in commas to match whole names. For
            // item "goods,sell", ",goods,sell," matches "%,goods,%" but not "%,good,%".
            if (item != "ALL") ls_sql += string.Format(" and ',{0},' like concat('%,',table_name,',%')", EscapeLiteral(item));
            foreach (xdic row in cnn.GetSQLJSon(ls_sql))
            {
                string ls_table = row.GetString("table_name");
                // The filter uses >=, so rows stamped exactly at the last backup time are exported
                // again. li_files counts the files returned, not rows.
                li_files += cnn.SQLBuildMariaDBInsertFile(string.Format("select * from `{0}` where moditime>='{1}'", ls_table, ls_last), ls_table, ls_path + ls_table, "", 0).Count;
            }

            xdic record = new xdic();
            // The next run's lower bound is max(busdate) for this company and program, so this
            // record sets where the next backup starts.
            record["busdate"] = DateTime.Now;
            record["corpid"] = ls_corpid;
            record["organ"] = "";
            record["appname"] = NoName.ModuleFileName;
            record["workstation"] = base_function.GetLocalComputerName();
            record["path"] = ls_path.Replace(@"\", "/");
            record["dbms"] = cnn.DBMS;
            record["servername"] = cnn.Server;
            record["Logid"] = "";
            record["logpass"] = "";
            record["connectionstring"] = "";
            record["remark"] = "增量备份:" + li_files.ToString();
            ls_sql = ForestJson.to_sql(record, "unpointx.sys_backup", "", "busdate,corpid,organ,appname,workstation,path,dbms,servername,Logid,logpass,connectionstring,remark", "", ";", 0);
            // The record is written in one transaction. On failure the connection's own exception
            // is rethrown, or else a new one with its error message.
            if (!cnn.ExecuteSQLTransaction(ls_sql)) throw cnn.ex ?? new Exception(cnn.ErrorMessage);
            Console.WriteLine("BackupByIncrement:" + cnn.Database + " " + li_files.ToString());
        }

        /// <summary>
        /// 会员单据（折扣/发卡/卡券发放/余额/续款/退款）审核之后：该单的储值卡流水推送到本公司会员平台
        /// </summary>
        public static void ServiceProcess(xdic cfg, string proc, string billid)
        {
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                List<xdic> rows = sql.GetSQLJSon("select * from vip_card_jns where billid=?", billid);
                // Bills without card journal rows return before any platform interface is created.
                if (rows.Count == 0) return;
                // n_plat uses the open connection, which is disposed when the using block ends, so
                // it must not be kept beyond it.
                Jalmevik.Forest.n_eShop.n_eShop n_plat = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace("jalmevik", "jalmevik");
                n_plat.corpid = cfg.GetString("corpid");
                n_plat.organ = cfg.GetString("organ");
                n_plat.sys_config = CorpConfig(cfg);
                n_plat.sqlconn = sql;
                n_plat.PushAccountCardInfo(rows);
                // proc is only written to the log; it does not affect what is pushed.
                Console.WriteLine("ServiceProcess:" + proc + " " + billid + " " + rows.Count.ToString());
            }
        }

        /// <summary>
        /// 数据库服务检查：连不上时启动数据库服务（Windows 服务 MariaDB）；连上时由 version() 判断数据库类型，记入 sys_config["DBMS"]
        /// </summary>
        [MassTimer(TraverseCorp = false)]
        protected void DBMSProcessTimerWrapper(xdic cfg)
        {
            string ls_version = string.Empty;
            string ls_dbms = string.Empty;

            // A fresh clone is used on each call, so a failed connection is not reused in the next
            // round.
            using (SQLDbConnection sql = sqlcnn.Clone() as SQLDbConnection)
            {
                try
                {
                    sql.Open();
                    ls_version = sql.GetString("select version()");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("数据库服务未响应:" + ex.Message);
                    using (ServiceController sc = new ServiceController("MariaDB"))
                    {
                        // The service is only started if it is not running. The method then
                        // returns without setting DBMS, so the next round checks again.
                        if (sc.Status != ServiceControllerStatus.Running) sc.Start();
                    }
                    return;
                }
            }
            // The test ignores case. For example, a version string containing "MariaDB" gives
            // MariaDB, and any other string gives MySQL.
            ls_dbms = ls_version.ToLower().IndexOf("mariadb") >= 0 ? "MariaDB" : "MySQL";
            // A line is logged only when the type differs from the last recorded value.
            if (sys_config["DBMS"] != ls_dbms) Console.WriteLine("数据库类型:" + ls_dbms + " " + ls_version);
            sys_config["DBMS"] = ls_dbms;
        }

        /// <summary>
        /// 重读服务的企业列表（每轮一次）
        /// </summary>
        [MassTimer(TraverseCorp = false)]
        protected void ReadServiceConfigTimerWrapper(xdic cfg)
        {
            ReadServiceList();
        }

        /// <summary>
        /// 读取系统消息：企业的 system_config 重新读入其服务行（请求按 cfg["system_config"] 取配置），本服务企业的并入 sys_config
        /// </summary>
        protected void ReadSystemMessageTimerWrapper(xdic cfg)
        {
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                List<xdic> system_config = sql.GetSQLJSon("select * from system_config");
                // The list in the company row is replaced, so later CorpConfig calls for this
                // company see the fresh values.
                cfg["system_config"] = system_config;
                // Only the main company's settings are merged into sys_config; other companies
                // only update their own row.
                if (cfg.GetString("corpid") != sys_config["corpid"]) return;
                foreach (xdic row in system_config)
                {
                    if (row.GetString("code") == string.Empty) continue;
                    sys_config[row.GetString("code")] = row.GetString("message");
                }
            }
        }

        /// <summary>
        /// 读取云端配置（unpointx）：该企业在 system_config（CORPID 行除外）与本门店在 system_config_fd 中的设置，记入企业的服务行
        /// </summary>
        protected void ReadUnpointConfig(xdic cfg)
        {
            string ls_code = string.Empty;
            using (SQLDbConnection sql = sqlcnn.Clone() as SQLDbConnection)
            {
                sql.Open();
                // union all returns the company-wide rows first and the store rows after them. A
                // store row with the same code is therefore applied later and overrides the
                // company value.
                List<xdic> rows = sql.GetSQLJSon("select code,message from unpointx.system_config where corpid=? and code<>'CORPID' union all select code,message from unpointx.system_config_fd where corpid=? and organ=?",
                    cfg.GetString("corpid"), cfg.GetString("corpid"), cfg.GetString("organ"));
                foreach (xdic row in rows)
                {
                    ls_code = row.GetString("code");
                    // Keys that ReadServiceList and CorpConfig rely on are protected. The
                    // comparison is lower-case, so "CorpID" is also skipped, while stored keys
                    // keep their original case.
                    if (ls_code == string.Empty || "corpid,organ,database,system_config".Split(',').Contains(ls_code.ToLower())) continue;
                    cfg[ls_code] = row.GetString("message");
                }
                Console.WriteLine("ReadUnpointConfig:" + cfg.GetString("corpid") + " " + rows.Count.ToString());
            }
        }

        /// <summary>
        /// 从上级服务器取本地还没有的数据库升级脚本（sqlupdate\update*.suf）
        /// </summary>
        [MassTimer(TraverseCorp = false)]
        protected void GetDBUpdateScript(xdic cfg)
        {
            string ls_path = NoName.ApplicationPath + @"\sqlupdate\";
            string ls_version = string.Empty;
            string ls_apptime = "2000-01-01";

            // 本地最新的脚本：名字最大的版本，修改时间最晚的时间
            foreach (string fn in base_function.GetDirectoryFileList(ls_path, "update*.suf", SearchOption.AllDirectories))
            {
                zgFile file = base_function.GetFileInfo(fn);
                // Versions are compared as strings, not numbers. For example "9" sorts after "10",
                // so the highest name is not always the newest number.
                if (string.Compare(file.Name.Replace("update", ""), ls_version) > 0) ls_version = file.Name.Replace("update", "");
                // The fixed-width yyyy-MM-dd HH:mm:ss form makes string order the same as time
                // order.
                if (string.Compare(file.moditime.ToString("yyyy-MM-dd HH:mm:ss"), ls_apptime) > 0) ls_apptime = file.moditime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);

            using (BaseConnection conn = UpperConnection())
            {
                // 服务器答复脚本名（不带扩展名 .suf），以 ; 分隔
                foreach (string name in conn.GetDBUpdateScript(ls_apptime, ls_version).Split(';'))
                {
                    if (name == string.Empty) continue;
                    // The first failed download throws and stops the loop. Scripts fetched before
                    // it stay on disk.
                    if (!conn.GetFile("sqlupdate", name + ".suf", ls_path + name + ".suf")) throw conn.ex ?? new Exception(conn.ErrorMessage);
                    Console.WriteLine("GetDBUpdateScript:" + name);
                }
            }
        }

        /// <summary>
        /// 从上级服务器取本程序的升级包（Update\程序名.zip）
        /// </summary>
        [MassTimer(TraverseCorp = false)]
        protected void GetUpdatePackage(xdic cfg)
        {
            using (BaseConnection conn = UpperConnection())
            {
                // false together with IsCompleted 1 is treated as nothing to fetch. Any other
                // false throws.
                if (conn.GetUpdatePackage()) Console.WriteLine("GetUpdatePackage:" + NoName.ModuleFileName);
                else if (conn.IsCompleted != 1) throw conn.ex ?? new Exception(conn.ErrorMessage);
            }
        }

        /// <summary>
        /// 向上级服务器登记本服务（企业、门店、程序、端口、计算机），供其更新域名解析
        /// </summary>
        protected void RegisterServiceInfo(xdic cfg)
        {
            xdic dic = new xdic();
            dic["corpid"] = cfg.GetString("corpid");
            dic["organ"] = cfg.GetString("organ");
            dic["appname"] = NoName.ModuleFileName;
            dic["port"] = ListenPort;
            dic["workstation"] = base_function.GetLocalComputerName();
            dic["mac"] = base_function.GetMac();
            using (BaseConnection conn = UpperConnection())
            {
                string ls_result = conn.RegisterServiceInfo(dic);
                // Success is judged by IsCompleted, not by the returned text.
                if (conn.IsCompleted != 1) throw conn.ex ?? new Exception(conn.ErrorMessage);
                Console.WriteLine("RegisterServiceInfo:" + ls_result);
            }
        }

        /// <summary>
        /// 会员卡数计算：还没记入储值卡流水（vip_card_jns）的卡账（account_card）交储值卡接口计入
        /// </summary>
        protected void CardInfoCalculateTimerWrapper(xdic cfg)
        {
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                // This selects card account rows whose kd has no row in vip_card_jns yet.
                List<xdic> rows = sql.GetSQLJSon("select * from account_card where not exists(select 1 from vip_card_jns where vip_card_jns.kd=account_card.kd)");
                if (rows.Count == 0) return;
                // The interface is built from the company's own system_config list. It works
                // through the open connection passed in hc below.
                n_onlinepay card = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, cfg["system_config"] as List<xdic>);
                card.corpid = cfg.GetString("corpid");
                card.organ = cfg.GetString("organ");
                card.iniFile = sys_config["iniFile"];
                card.hc = sql;
                card.AccountCardCalculate(rows);
                Console.WriteLine("CardInfoCalculate:" + cfg.GetString("corpid") + " " + rows.Count.ToString());
            }
        }

        /// <summary>
        /// 云维护异常单：上传来的交换单（datachange_fath）处理后没有生成单据的，再交数据交换处理一次
        /// </summary>
        protected void MaxsyncTimerWrapper(xdic cfg)
        {
            xdicstring config = CorpConfig(cfg);
            // MisType comes from CorpConfig, so the company's setting wins over the service's. An
            // unknown type gives null and the job does nothing.
            var exchange = Jalmevik.Forest.Tools.ShopExchange.ShopExchange.GetShopExchange(config["MisType"]) as Jalmevik.Forest.Tools.ShopExchange.ShopExchange;
            if (exchange == null) return;
            exchange.corpid = cfg.GetString("corpid");
            exchange.organ = cfg.GetString("organ");
            exchange.sys_config = config;
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                // This selects exchange headers with no child row carrying a bill id, no check
                // bill sourced from them and no processing log entry.
                List<xdic> rows = sql.GetSQLJSon(@"select id from datachange_fath
where not exists(select 1 from datachange_chi where datachange_chi.id=datachange_fath.id and ifnull(datachange_chi.billid,'')<>'')
	and not exists(select 1 from check_fath where check_fath.sourceid=datachange_fath.id)
	and not exists(select 1 from datachange_proclog where datachange_proclog.id=datachange_fath.id)");
                foreach (xdic row in rows)
                {
                    // A failed header is logged with the connection's last error, and the loop
                    // continues with the rest.
                    if (!exchange.DataExchangeProcess(sql, row.GetString("id"))) Console.WriteLine("Maxsync:" + row.GetString("id") + " " + sql.ex?.Message);
                }
                if (rows.Count > 0) Console.WriteLine("Maxsync:" + cfg.GetString("corpid") + " " + rows.Count.ToString());
            }
        }

        /// <summary>
        /// 电子价签：企业对接的平台（eShopType）中的价签厂商，上次传输以来变动的商品送到价签服务器
        /// </summary>
        public static void SendCommodityPriceTag(xdic cfg)
        {
            xdicstring config = CorpConfig(cfg);
            string corpid = cfg.GetString("corpid");
            string organ = cfg.GetString("organ");
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                // One eShopType list serves price tags, e-shops and WMS. Each job skips the types
                // its factory does not return.
                foreach (string type in config["eShopType"].Split(','))
                {
                    if (type == string.Empty) continue;
                    Jalmevik.Forest.PriceTag.n_pricetag pricetag = Jalmevik.Forest.PriceTag.n_pricetag.GetInterFace(corpid, type);
                    if (pricetag == null) continue;
                    pricetag.corpid = corpid;
                    pricetag.organ = organ;
                    pricetag.hc = sql;
                    pricetag.Init(pricetag.sys_token);
                    string ls_last = LastDate(sql, "SendPriceTag", organ, type);
                    // "now" is read from the database server before sending, so the saved window
                    // ends where this run's reads began.
                    string ls_now = sql.GetString("select date_format(now(),'%Y-%m-%d %H:%i:%s')");
                    foreach (string item in pricetag.items.Split(','))
                    {
                        List<xdic> list = pricetag.GetSendItemObject(sql, item, organ, ls_last) as List<xdic>;
                        if (list == null || list.Count == 0) continue;
                        // A failure throws before SaveLastDate for this type, so its next run
                        // resends from the same point. Types handled earlier in the loop keep
                        // their saved time.
                        if (!pricetag.PostCommodityInfo(item, list, ls_last)) throw pricetag.ex ?? new Exception("电子价签传输失败:" + type);
                        Console.WriteLine("SendCommodityPriceTag:" + type + " " + item + " " + list.Count.ToString());
                    }
                    SaveLastDate(sql, "SendPriceTag", organ, type, ls_now);
                }
            }
        }

        /// <summary>
        /// 电商：企业对接的平台（eShopType）逐个推送上次以来的数据、接收订单；交换服务器为企业的数据中心 DataHost
        /// </summary>
        public static void eShopSendData(xdic cfg)
        {
            xdicstring config = CorpConfig(cfg);
            string corpid = cfg.GetString("corpid");
            string organ = cfg.GetString("organ");
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                foreach (string type in config["eShopType"].Split(','))
                {
                    if (type == string.Empty) continue;
                    Jalmevik.Forest.n_eShop.n_eShop shop = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace(type, config["MisType"]);
                    // WMS types are left to SendInfoToWms.
                    if (shop == null || shop is Jalmevik.Forest.wms.n_wms) continue;
                    shop.corpid = corpid;
                    shop.organ = organ;
                    shop.centerid = cfg.GetString("centerid");
                    shop.cfg = cfg;
                    shop.sys_config = config;
                    shop.sqlconn = sql;
                    shop.eShopType = type;
                    shop.ServerHost = config["DataHost"];
                    xdic token = CorpToken(corpid, type);
                    // The interface's own sys_token is replaced only when a row for this type
                    // exists.
                    if (token != null) shop.sys_token = token;
                    string ls_last = LastDate(sql, "eShopSendData", organ, type);
                    string ls_now = sql.GetString("select date_format(now(),'%Y-%m-%d %H:%i:%s')");
                    // Data is pushed first and orders are then received for the same window. If
                    // either call throws, the timestamp is not saved.
                    shop.PostToServer(ls_last);
                    shop.ReceiveFromServer(ls_last, ls_now);
                    SaveLastDate(sql, "eShopSendData", organ, type, ls_now);
                    Console.WriteLine("eShopSendData:" + corpid + " " + type);
                }
            }
        }

        /// <summary>
        /// 仓储：企业对接的平台（eShopType）中的 WMS，逐项发送上次以来的资料与单据，再接收 WMS 的单据
        /// </summary>
        public static void SendInfoToWms(xdic cfg)
        {
            xdicstring config = CorpConfig(cfg);
            string corpid = cfg.GetString("corpid");
            string organ = cfg.GetString("organ");
            string ls_bill = string.Empty;
            string ls_pre = string.Empty;
            // The exchange is fixed to this type whatever MisType is. It is only used to produce
            // the SQL statements for each item.
            var exchange = Jalmevik.Forest.Tools.ShopExchange.ShopExchange.GetShopExchange("正禾软件") as Jalmevik.Forest.Tools.ShopExchange.ShopExchange;
            exchange.corpid = corpid;
            exchange.organ = organ;
            exchange.sys_config = config;
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                foreach (string type in config["eShopType"].Split(','))
                {
                    if (type == string.Empty) continue;
                    Jalmevik.Forest.wms.n_wms wms = Jalmevik.Forest.wms.n_wms.CreateInterFace(type, config["MisType"]);
                    if (wms == null) continue;
                    wms.corpid = corpid;
                    wms.organ = organ;
                    wms.cfg = cfg;
                    wms.sys_config = config;
                    wms.sqlconn = sql;
                    xdic token = CorpToken(corpid, type);
                    if (token != null) wms.sys_token = token;
                    string ls_last = LastDate(sql, "SendInfoToWms", organ, type);
                    string ls_now = sql.GetString("select date_format(now(),'%Y-%m-%d %H:%i:%s')");
                    foreach (string item in wms.Items.Split(','))
                    {
                        // 资料与单据按数据交换的语句读出：单据是表头、表体两句，表体行挂在表头的 Detail 下
                        string ls_date = ls_last;
                        string[] ls_sqls = exchange.GetShopExchangeSyntax(sql, corpid, item, ref ls_date, ref ls_bill, ref ls_pre).Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                        // The first statement gives the header rows and the second the detail
                        // lines. A missing or blank statement gives an empty list.
                        List<xdic> rows = ls_sqls.Length > 0 && ls_sqls[0].Trim() != string.Empty ? sql.GetSQLJSon(ls_sqls[0]) : new List<xdic>();
                        List<xdic> lines = ls_sqls.Length > 1 && ls_sqls[1].Trim() != string.Empty ? sql.GetSQLJSon(ls_sqls[1]) : new List<xdic>();
                        // Every header gets a Detail list, which is empty when no line shares its
                        // id.
                        foreach (xdic row in rows) row["Detail"] = lines.FindAll(line => line.GetString("id") == row.GetString("id"));
                        // This is called even when no rows were read for the item.
                        wms.PostToServer(item, rows, ls_last);
                    }
                    wms.ReceiveFromServer(ls_last, ls_now);
                    SaveLastDate(sql, "SendInfoToWms", organ, type, ls_now);
                    Console.WriteLine("SendInfoToWms:" + corpid + " " + type);
                }
            }
        }

        /// <summary>
        /// 微信充值：从会员平台读取上次以来的充值订单，逐单按 WxRecharge 记入储值卡（已记的订单它会跳过）
        /// </summary>
        protected void ReadWxRechargeTimerWrapper(xdic cfg)
        {
            xdicstring config = CorpConfig(cfg);
            string corpid = cfg.GetString("corpid");
            string organ = cfg.GetString("organ");
            // Companies without wxid are skipped.
            if (config["wxid"] == string.Empty) return;
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                string ls_last = LastDate(sql, "ReadWxRecharge", organ, "WxRecharge");
                string ls_now = sql.GetString("select date_format(now(),'%Y-%m-%d %H:%i:%s')");
                string ls_json = n_httpobject.GetWebMethodResult(Helper.createapiurlv3(config["wxid"], "GetRechargeList", new xdic("corpid", corpid, "organ", organ, "startdate", ls_last, "enddate", ls_now)), "GET");
                xdic ret = xjson.to_object(ls_json) as xdic;
                // On failure the window is not saved, so the next run asks for the same start time
                // again.
                if (ret == null || ret.GetString("result_code") != "SUCCESS")
                {
                    Console.WriteLine("ReadWxRecharge:" + ls_json);
                    return;
                }
                Jalmevik.Forest.n_eShop.n_eShop n_plat = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace("jalmevik", "jalmevik");
                n_plat.corpid = corpid;
                n_plat.organ = organ;
                n_plat.sys_config = config;
                n_plat.sqlconn = sql;
                // Orders are only read when data is an object array; any other shape processes
                // nothing.
                foreach (object order in ret["data"] as object[] ?? new object[0])
                {
                    try
                    {
                        // An order that throws is logged and skipped. The window is still saved
                        // below, so that order is not fetched again by a later run.
                        new Action().WxRecharge(n_plat, order as xdic, new xdic());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("ReadWxRecharge:" + (order as xdic)?.GetString("orderid") + " " + ex.Message);
                    }
                }
                SaveLastDate(sql, "ReadWxRecharge", organ, "WxRecharge", ls_now);
            }
        }

        /// <summary>
        /// Sequential layout keeps the eight 16-bit fields in this order, which the native
        /// SetLocalTime call reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SystemTime
        {
            public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
        }

        /// <summary>
        /// This calls kernel32, so the job works on Windows only.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool SetLocalTime(ref SystemTime time);

        /// <summary>
        /// 设置互联网时间：取互联网服务器应答的 Date，设为本机时间
        /// </summary>
        [MassTimer(TraverseCorp = false)]
        protected void SetInternetTimeWrapper(xdic cfg)
        {
            string ls_date = string.Empty;
            DateTime ldt_now;
            SystemTime st = new SystemTime();

            // Only the response's Date header is used; the page body is ignored.
            n_httpobject.GetWebMethodResult("http://www.baidu.com/", "GET", null, null, null, null, 0, null, null, "Date", out ls_date);
            if (!DateTime.TryParse(ls_date, out ldt_now)) throw new Exception("互联网时间读取失败:" + ls_date);
            Console.WriteLine("SetInternetTime:" + ldt_now.ToString("yyyy-MM-dd HH:mm:ss"));
            // wDayOfWeek and wMilliseconds are left at zero.
            st.wYear = (ushort)ldt_now.Year;
            st.wMonth = (ushort)ldt_now.Month;
            st.wDay = (ushort)ldt_now.Day;
            st.wHour = (ushort)ldt_now.Hour;
            st.wMinute = (ushort)ldt_now.Minute;
            st.wSecond = (ushort)ldt_now.Second;
            SetLocalTime(ref st);
        }

        /// <summary>
        /// 发送计划：待配送的申请（已审核、还没有生成目标单的商品进货申请）按门店、商品汇总到 sendapply_data，供扫描时查申请数量
        /// </summary>
        protected void SendapplyPlanTimeWrapper(xdic cfg)
        {
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                // The delete and insert run in one transaction, and the table is rebuilt from
                // scratch each run. Only applications with a verifier and no targetid are counted.
                if (!sql.ExecuteSQLTransaction(@"delete from sendapply_data;
insert into sendapply_data(organ,code,amount)
	select billdata_fath.organ,billdata_chi.code,sum(billdata_chi.amount)
	from billdata_fath inner join billdata_chi on billdata_chi.id=billdata_fath.id
	where billdata_fath.bill_type='商品进货申请' and ifnull(billdata_fath.verifier,'')<>'' and ifnull(billdata_fath.targetid,'')=''
	group by billdata_fath.organ,billdata_chi.code;"))
                    throw sql.ex ?? new Exception(sql.ErrorMessage);
            }
        }

        /// <summary>
        /// 自动发放会员积分：网上商城的销售按积分设置记入会员积分（n_eShop.uf_autointegral，system_config eShopIntegral 为 YES 时）
        /// </summary>
        public static void SendVipIntegralTimerWrapper(xdic cfg)
        {
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                Jalmevik.Forest.n_eShop.n_eShop n_plat = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace("jalmevik", "jalmevik");
                n_plat.corpid = cfg.GetString("corpid");
                n_plat.organ = cfg.GetString("organ");
                n_plat.sys_config = CorpConfig(cfg);
                n_plat.sqlconn = sql;
                // The open connection is also passed as an argument, not only through sqlconn.
                n_plat.uf_autointegral(sql);
            }
        }

        /// <summary>
        /// 智能数据生成：当天各门店、部门、商品的销售汇总（sell_info，网店的销量按它上传）
        /// </summary>
        protected void GenerateSmartDataTimerWrapper(xdic cfg)
        {
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                // The table is rebuilt each run from midnight today. Only the four listed sale
                // types count, and amounts are summed per store, department and item.
                if (!sql.ExecuteSQLTransaction(@"delete from sell_info;
insert into sell_info(organ,depart,code,amount,sum_sell)
	select sys_depart.organ,sell_waste_day.depart,sell_waste_day.code,sum(sell_waste_day.amount),sum(sell_waste_day.sum_sell)
	from sell_waste_day inner join sys_depart on sys_depart.code=sell_waste_day.depart
	where sell_waste_day.selldate>=date_format(now(),'%Y-%m-%d') and sell_waste_day.type in ('单品销售','退货','更正','赠送')
	group by sys_depart.organ,sell_waste_day.depart,sell_waste_day.code;"))
                    throw sql.ex ?? new Exception(sql.ErrorMessage);
            }
        }

        /// <summary>
        /// 更新表信息：SQLDbConnection.UpdateTableInfo 汇总的各表（企业库中有的）按日记入 table_info
        /// </summary>
        protected void UpdateTableInfo(xdic cfg)
        {
            using (SQLDbConnection sql = CorpConnection(cfg))
            {
                // Only listed tables that exist in this database are passed. If none exist, an
                // empty list is passed.
                sql.UpdateTableInfo("SYSTEM", string.Join(",", "account_prov,balance_chi,balance_fath,pay_record".Split(',').Where(table => sql.ExistsTable(table))));
            }
        }

        /// <summary>
        /// 企业库的整库转储（mysqldump，[Main] ProgramHome 为其所在目录），存到 BackupHome（默认程序目录）\data\dump\
        /// </summary>
        protected void DBMSDumpTimer(xdic cfg)
        {
            // The ini is read again on each run, so changes to BackupHome and ProgramHome take
            // effect without a restart.
            OptionCarry op = new OptionCarry(sys_config["iniFile"]);
            string ls_db = "db" + cfg.GetString("corpid");
            string ls_path = op.GetString("Main", "BackupHome");
            if (ls_path == string.Empty) ls_path = NoName.ApplicationPath;
            ls_path += @"\data\dump";
            if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
            // int.Parse throws when the port is not numeric. The millisecond timestamp in the file
            // name keeps each dump in its own file, e.g. db1001-<yyyyMMddHHmmssfff>.sql.
            dump_mysql_database(op.GetString("Main", "ProgramHome"), sqlcnn.Server, int.Parse(sqlcnn.Port), sqlcnn.Logid, sqlcnn.LogPass, ls_db, ls_path, ls_db + "-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".sql");
            Console.WriteLine("DBMSDump:" + ls_db);
        }
        #endregion
    }
}
