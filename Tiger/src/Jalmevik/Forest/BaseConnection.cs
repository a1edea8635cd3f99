/*
 * Client side of a request/response protocol. This partial class holds the connection settings and
 * the session token. It turns each business or SQL operation into a string-keyed request
 * dictionary and sends it to the server. Nearly every operation starts from NewRequestDic, which
 * adds the application key, database, program name and executable time; the operation then adds
 * its own fields and calls ForestGetString, PostRequest or a file download, and reads the reply
 * from the shared Result field. Authentication runs in sAuthen, either when a connection is opened
 * through the host/port overload or on the first read of access_token, and it picks a corporation,
 * database and token from the token list the server returns. The static GetConnection factories
 * choose the concrete connection subclass, optionally from an ini section, and fill in Server and
 * Port before Open is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using g;
using Tero;
using ForestJson = Jalmevik.Forest.ForestJson;
namespace Jalmevik.Forest
{
    /// <summary>	
    /// 客户端核心通讯模块
    /// </summary>
    public partial class BaseConnection : IDisposable, IForestConnection
    {

        public string iniFile { get; set; }
        /// <summary>
        /// 链接类型 TeroSocket TeroHttp WebServiceHttp　
        /// </summary>
        public string ConnectionType { get; set; }

        /// <summary>
        /// 关系数据库类型
        /// </summary>
        public string DBMS { get; set; }
        /// <summary>
        ///  这个链接目标服务器
        /// </summary>
        public string Server { get; set; }
        /// <summary>
        /// 通讯端口 （默认7295)
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// Database name that NewRequestDic sends with every request. sAuthen fills it from the
        /// chosen token entry and GetDbConnectionInfo can replace it. The SQL helpers use it as the
        /// default when no database argument is given.
        /// </summary>
        public string Database { get; set; }


        /// <summary>
        /// Corporation id. sAuthen sets it from the selected token entry, GetDbConnectionInfo may
        /// replace it, and GetSetupPackage and GetUpdatePackage send it with their requests.
        /// </summary>
        public string corpid { get; set; } = string.Empty;

        /// <summary>
        /// sAuthen matches token entries against the organ read from the ini Main section, not
        /// against this property.
        /// </summary>
        public string organ { get; set; } = string.Empty;

        public string ServerIP { get; set; }

        /// <summary>
        /// Set when the object is created and reset by Open(host, port) after the connection is
        /// opened.
        /// </summary>
        public DateTime ConnectTime { get; set; } = DateTime.Now;

        public bool IsConnected { get; set; } = false;

        /// <summary>
        /// Completion flag read as an int. SendHeartbeat counts only 1 as success, while the params
        /// overload of ExecuteSQL counts any positive value as success.
        /// </summary>
        public int IsCompleted { get; set; } = 0;

        /// <summary>
        /// Last captured exception. Connect stores open failures here. SQLBuildInsertFile,
        /// SQLBuildMariaDBInsertFile and SQLToXmlFile rethrow it when a download fails, and
        /// SendHeartbeat throws it in preference to a new exception built from ErrorMessage.
        /// </summary>
        public Exception ex { get; set; }

        public bool IsWorking { get; set; } = false;

        /// <summary>
        /// Sent to the server by sAuthen. If it is still empty after a successful authentication it
        /// is filled from the certificate in the reply; otherwise the existing value is kept.
        /// </summary>
        public string Certificate { get; set; } = string.Empty;

        public string AppSecrect { get; set; }

        /// <summary>
        /// Null means no authentication has been attempted yet; empty means one was attempted and
        /// produced no token. The access_token getter depends on this difference.
        /// </summary>
        protected string __access_token = null;
        public string access_token
        {
            get {
                // The first read triggers sAuthen with no app list, which loads the stored token
                // list. If that yields nothing, the field is pinned to empty so later reads don't
                // call the server again. When sAuthen gives up after its reconnect it resets the
                // field to null, so a later read retries. A host-resolution failure leaves the
                // field empty, so later reads return empty without retrying.
                if (__access_token == null) {
                    sAuthen(null);
                    if (__access_token == null) __access_token = string.Empty;
                }
                return __access_token;
            }
            set { __access_token = value; }
        }
        public bool IsBackground = true;


        /// <summary>
        /// Text of the last failure. PostToServer writes it, several wrappers return it or throw it
        /// when a request fails, and ExecuteSQL searches it for a syntax-error phrase.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Static, so it is computed once from the machine's MAC address when the type is first
        /// used and shared by every instance. sAuthen sends the per-instance devid instead.
        /// </summary>
        public static string deviceid { get; set;} = base_function.GetMac();

        /// <summary>
        /// Static and shared by all connections. NewRequestDic sends it with every request and
        /// UpgradeFile puts it into the upload metadata, so changing it affects every instance at
        /// once.
        /// </summary>
        public static string ApplicationKey { get; set; } = "YOUR-APPLICATION-KEY";

        public string Logid { get; set; }
        public string LogPass { get; set; }
        public bool DbRequired { get; set; }
        /// <summary>
        /// Reply text of the most recent request. Wrapper methods read it right after their call,
        /// so another request on the same instance before that read replaces it.
        /// </summary>
        public string Result = string.Empty;
        /// <summary>
        /// Created once per instance and never replaced; Clone doesn't copy it.
        /// </summary>
        public g.xdic RequestHeaders { get; } = new g.xdic();

        public string Version = "1.0";
        /// <summary>
        /// Sent as devid in the sAuthen request; empty by default.
        /// </summary>
        public string devid { get; set; } = "";
        #region 构建函数
        /// <summary>
        /// Creates an unconfigured connection. Settings are assigned afterwards, for example by
        /// GetConnection, and nothing talks to the server until Open or access_token is used.
        /// </summary>
        public BaseConnection()
        {
        }
        /// <summary>
        /// Closes the underlying client when the object is collected without Dispose having been
        /// called.
        /// </summary>
        ~BaseConnection()
        {
            Close();
        }

        #endregion
        #region 数据协议命令1 方式连接数据库　

        /// <summary>
        /// The null-conditional call makes Close a no-op when no client exists yet.
        /// </summary>
        public virtual void Close()
        {
            _fclient?.Close();
        }

        /// <summary>
        /// Opens with the stored Server and Port. int.Parse throws when Port is null, empty or not
        /// a number, so Port must be set first; GetConnection defaults it to 7295 when it reads an
        /// ini section.
        /// </summary>
        public void Open()
        {
            int li_post = 0;
            li_post = int.Parse(this.Port);

            Open(this.Server, li_post);
        }
        public virtual void Open(string constr)
        {
            int post = -1;

            // A string starting with "tuno:" (in any case) is passed whole, prefix included, with
            // port 7295. Any other string is split at the first colon: "srv01:7300" becomes host
            // "srv01" and port "7300" and goes through the string overload, which also
            // authenticates. A string with no colon makes Substring(0, -1) throw
            // ArgumentOutOfRangeException.
            post = constr.IndexOf(":");
            if (constr.ToLower().StartsWith("tuno:")) {
                Open(constr, 7295);
            } else {
                Open(constr.Substring(0, post), constr.Substring(post + 1));
            }
        }
        public virtual void Open(string host, string port)
        {
            int li_port = 0;
            // If host names an existing file, it is read as an ini file and port is used as the
            // section name, so Open("app.ini", "Main") reads Server and Port from [Main], with
            // this.Port as the fallback port. Otherwise the port string is used only when it is
            // numeric, and any other value leaves the port at 0.
            if (File.Exists(host)) {
                OptionCarry o = new OptionCarry(host);
                host = o.GetString(port, "Server");
                port = o.GetString(port, "Port", this.Port);
                // Throws when the section has no numeric Port and this.Port is not a number
                // either.
                li_port = int.Parse(port);
            } else {
                if (g.xapi.IsNumber(port))
                    li_port = int.Parse(port);
            }
            // Rewrites one fixed host-name suffix into another before connecting; hosts without
            // that suffix pass through unchanged.
            host = host.Replace(".3322.org", ".jalmevik.example");
            Open(host, li_port);
            // The timestamp and the authentication both follow the integer overload. Every open
            // through this overload therefore makes an sAuthen round trip and refreshes corpid,
            // Database and access_token.
            ConnectTime = DateTime.Now;
            sAuthen(null);
        }

        /// <summary>
        /// Non-throwing form of opening by "host:port". Any failure, including a missing colon or a
        /// failed authentication inside Open, is stored in ex and reported as false. A "tuno:"
        /// string gets no special handling here; it is split at its colon.
        /// </summary>
        public virtual bool Connect(string constr)
        {
            try {
                int post = -1;
                post = constr.IndexOf(":");
                this.Open(constr.Substring(0, post), constr.Substring(post + 1));
            } catch (Exception e) {
                ex = e;
                return false;
            }
            return true;
        }

        #endregion

        #region IDisable
        /// <summary>
        /// Same effect as Close.
        /// </summary>
        public virtual void Dispose()
        {
            Close();
        }
        #endregion

        #region 克隆
        /// <summary>
        /// Copies the settings and the raw token field directly, so the copy doesn't trigger the
        /// lazy sAuthen call in the access_token getter. The result is always a plain
        /// BaseConnection, whatever the runtime type of this instance. Members not listed here,
        /// such as organ, devid, Logid, LogPass, RequestHeaders, Result and the state flags, keep
        /// their defaults on the copy.
        /// </summary>
        public virtual object Clone()
        {
            BaseConnection o = new BaseConnection();
            o.corpid = this.corpid;
            o.ConnectionType = this.ConnectionType;
            o.DBMS = this.DBMS;
            o.Server = this.Server;
            o.Port = this.Port;
            o.Database = this.Database;
            o.AppSecrect = this.AppSecrect;
            o.__access_token = this.__access_token;
            o.Certificate = this.Certificate;
            o.Version = this.Version;
            return o;
        }
        #endregion

        /// <summary>
        /// 授权认证
        /// </summary>
        /// <param name="apps">授权服务</param>
        public virtual void sAuthen(List<object> apps)
        {
            string jwt = string.Empty;
            string ls_corpid = string.Empty;
            string ls_organ = string.Empty;
            int gi_open = 0;
            g.xdic et = null;
            // The request dictionary is built first, so the common fields (application key,
            // database, program name) go out together with the token list.
            g.xdicstring dic = NewRequestDic();
            // With no list supplied, the previously stored token list is loaded from the local
            // secure store. A null argument is replaced by the parsed list, while an empty list
            // passed by the caller is filled in place, so the caller sees the added entries. A
            // read or parse error, or an empty store, falls back to an empty list.
            if (apps == null || apps.Count <= 0) {
                try {
                    jwt = xsec.getstore("jwt", "jalmevik");
                    if (!string.IsNullOrEmpty(jwt)) {
                        if (apps == null) {
                            apps = ((object[])g.xjson.to_object(jwt)).ToList();
                        } else {
                            apps.AddRange(((object[])g.xjson.to_object(jwt)).ToList());
                        }
                    } else {
                        apps = new List<object>();
                    }
                } catch {
                    apps = new List<object>();
                }
            }
            dic["devid"] = devid;
            dic["Certificate"] = Certificate;
            // The whole list is sent as one JSON string under jwt, alongside devid and
            // Certificate.
            dic["jwt"] = g.xjson.to_string(apps ?? new List<object>());
            // Setting the token to empty rather than null here means a read of access_token during
            // the request won't re-enter sAuthen through the getter.
            this.access_token = string.Empty;
            // Sends the authentication request with at most one reconnect between attempts; the
            // loop exits only through a reply or an exception.
            while (true) {
                try {
                    jwt = PostRequest("sAuthen", dic);
                    break;
                } catch (Exception e) {
                    // These message checks catch "server offline" and "host name can't be
                    // resolved" errors, in both Chinese and English wording. They are rethrown at
                    // once without reconnecting.
                    if (e.Message.IndexOf("服务器不在线") >= 0 || e.Message.IndexOf("不知道这样的主机") >= 0 || e.Message.IndexOf("未能解析此远程名称") >= 0 || e.Message.IndexOf("The remote name could not be resolve") >= 0) throw e;
                    // gi_open counts failures. On the first failure the method closes, reopens
                    // with the stored Server and Port and loops again. On the second it resets the
                    // token to null, so the next access_token read retries, and rethrows.
                    if (gi_open == 0) {
                        Close();
                        Open();
                    } else {
                        access_token = null;
                        throw;
                    }
                    ++gi_open;
                }
            }
            // An empty reply counts as a connection failure, and the exception message names the
            // server and port.
            if (jwt == string.Empty) throw new Exception("服务器连接失败:" + Server + ":" + Port);
            et = g.xjson.to_object(jwt) as g.xdic;
            // Only a reply whose ReturnCode is OK changes state; otherwise the token stays empty
            // from the reset above. The reply's jwt array replaces the contents of apps, which is
            // the caller's own list when one was passed in.
            if (et.GetString("ReturnCode") == "OK") {
                apps.Clear();
                apps.AddRange(((object[])et["jwt"]).ToList());
                g.xdic js = null;
                // The preferred corpid and organ come from the Main section of the program's own
                // ini file (application path plus module name plus .ini). A missing file or a read
                // error leaves both empty.
                try {
                    string iniFile = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
                    if (File.Exists(iniFile)) {
                        OptionCarry oc = new OptionCarry(iniFile);
                        ls_corpid = oc.GetString("Main", "corpid");
                        ls_organ = oc.GetString("Main", "organ");
                    }
                } catch { }
                this.Certificate = this.Certificate == string.Empty ? et.GetString("Certificate") : this.Certificate;
                // Picks one entry. Only entries whose own ReturnCode is OK are candidates; those
                // matching both the ini corpid and organ come first, then those matching corpid
                // alone, and the stable sort keeps server order among ties. Example: with ini
                // corpid A and organ X and entries (A,Y), (A,X), (B,X), the choice is (A,X); with
                // organ Z instead, it is (A,Y).
                object os = apps?.FindAll(row => (row as g.xdic).GetString("ReturnCode") == "OK")?.OrderBy(row => (row as g.xdic).GetString("corpid") == ls_corpid && (row as g.xdic).GetString("organ") == ls_organ ? 0 : 1)?.ThenBy(row => (row as g.xdic).GetString("corpid") == ls_corpid ? 0 : 1)?.FirstOrDefault();
                js = os as g.xdic;
                // The chosen entry supplies corpid, Database and the token. With no OK entry the
                // token becomes empty, and corpid and Database keep their previous values.
                if (js != null) {
                    this.corpid = js.GetString("corpid");
                    this.Database = js.GetString("database");
                    access_token = js.GetString("access_token");
                } else {
                    this.access_token = string.Empty;
                }
                // Rebuilds the stored list: the reply's ServiceToken entries come first, then each
                // received entry whose corpid and organ pair isn't already there, so service
                // tokens win over duplicates. The merged list is saved for the next call without a
                // list. Errors here are ignored and don't undo the token already set.
                try {
                    List<object> svs = new List<object>();
                    object[] objs = et["ServiceToken"] as object[];
                    svs = objs?.ToList() ?? new List<object>();
                    foreach (g.xdic __rs in apps.ToArray()) {
                        if (svs.Exists(row => (row as g.xdic).GetString("corpid") == __rs.GetString("corpid") && (row as g.xdic).GetString("organ") == __rs.GetString("organ"))) continue;
                        svs.Add(__rs);
                    }
                    jwt = g.xjson.to_string(svs);
                    xsec.setstore("jwt", "jalmevik", jwt);
                } catch {
                }
            }
        }
        #region 扩展新方法
        /// <summary>
        /// 创建请求容器
        /// </summary>
        /// <returns></returns>
        public virtual g.xdicstring NewRequestDic()
        {
            // Every request starts from this dictionary. ApplicationModifyDate is the last-write
            // time of the executable at application path plus module name plus .exe, formatted to
            // the second. Database is taken at call time. The method is virtual, so a derived
            // class can add fields to every request.
            g.xdicstring dic = new g.xdicstring();
            dic["ApplicationKey"] = BaseConnection.ApplicationKey;
            dic["Database"] = this.Database;
            dic["Appname"] = NoName.ModuleFileName;
            dic["ApplicationModifyDate"] = new FileInfo(NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".exe").LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
            return dic;
        }
        #endregion

        #region 连接工厂
        public static BaseConnection GetConnection(string iniFile, string cType)
        {
            // The original argument is kept in section because cType may be overwritten below by
            // the ConnectionType read from the ini file.
            string section = cType;
            OptionCarry oc = null;
            string server = string.Empty;
            string lower = cType.ToLower();
            bool bracketed = cType.StartsWith("[") && cType.EndsWith("]");
            // cType names an ini section when it is bracketed, such as "[Shop]", or is
            // cardserverinfo, serverconfig or main in any case. Only then is an ini file read; an
            // empty or missing path falls back to the program's own ini beside the executable.
            if (bracketed || lower == "cardserverinfo" || lower == "serverconfig" || lower == "main") {
                if (iniFile == string.Empty || !File.Exists(iniFile)) iniFile = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
                if (File.Exists(iniFile)) {
                    try {
                        oc = new OptionCarry(iniFile);
                        string name = cType.Replace("[", "").Replace("]", "");
                        server = oc.GetString(name, "Server");
                        // The section's ConnectionType replaces cType, except that a Server
                        // starting with "tuno:" forces TunoConnection. If reading throws, cType
                        // stays the section name, which the factory maps to its default
                        // TeroConnection.
                        cType = oc.GetString(name, "ConnectionType");
                        if (server.ToLower().StartsWith("tuno:")) cType = "TunoConnection";
                    } catch {
                    }
                }
            }
            BaseConnection conn = GetConnection(cType);
            // Strips the brackets, so "[Shop]" reads section Shop.
            if (section.StartsWith("[") && section.EndsWith("]")) section = section.Substring(1, section.Length - 2);
            // Server and Port are filled only when the ini file was actually opened; for a plain
            // type name such as "http" both come back unset. A missing or non-numeric Port becomes
            // 7295.
            if (File.Exists(iniFile) && oc != null) {
                conn.Server = oc.GetString(section, "Server");
                conn.Port = oc.GetString(section, "Port");
                if (conn.Port == string.Empty || !base_function.IsNumber(conn.Port)) conn.Port = "7295";
            }
            return conn;
        }

        /// <summary>
        /// Maps a type name, ignoring case, to a concrete class: http or httpconnection gives
        /// HttpConnection, tuno or tunoconnection gives TunoConnection, and anything else,
        /// including the empty default, gives TeroConnection. Nothing is opened here.
        /// </summary>
        public static BaseConnection GetConnection(string cType = "")
        {
            BaseConnection conn = null;
            switch (cType.ToLower()) {
            case "http":
            case "httpconnection":
                conn = new HttpConnection();
                break;
            case "tuno":
            case "tunoconnection":
                conn = new TunoConnection();
                break;
            default:
                conn = new TeroConnection();
                break;
            }
            return conn;
        }
        #endregion

        #region 业务接口
        /// <summary>
        /// Sends the query object as JSON under data and returns Result whether or not the call
        /// succeeded.
        /// </summary>
        public virtual string GetApplicationBaseinfo(g.xdic js)
        {
            g.xdicstring dic = NewRequestDic();
            dic["data"] = g.xjson.to_string(js);
            ForestGetString("GetApplicationBaseinfo", dic);
            return Result;
        }

        /// <summary>
        /// A string argument is sent as raw SQL under sql and an xdic as JSON under parm; any other
        /// type sends neither field. Returns empty text on failure.
        /// </summary>
        public string GetHmcxInfo(object obj)
        {
            g.xdicstring dic = NewRequestDic();
            if (obj is string) {
                dic["sql"] = obj as string;
            } else if (obj is g.xdic) {
                dic["parm"] = g.xjson.to_string(obj);
            }
            bool ok = ForestGetString("GetHmcxInfo", dic);
            return ok ? Result : "";
        }

        /// <summary>
        /// A string argument is passed through as parm unchanged and an xdic is serialised to JSON.
        /// On failure the method returns the literal "Error", so callers test for that text rather
        /// than for an empty string.
        /// </summary>
        public string GetOrderItems(object obj)
        {
            g.xdicstring dic = NewRequestDic();
            if (obj is string) {
                dic["parm"] = obj as string;
            } else if (obj is g.xdic) {
                dic["parm"] = g.xjson.to_string(obj);
            }
            bool ok = ForestGetString("GetOrderItems", dic);
            return ok ? Result : "Error";
        }

        /// <summary>
        /// Same argument handling and "Error" result as GetOrderItems.
        /// </summary>
        public string GetOrderList(object obj)
        {
            g.xdicstring dic = NewRequestDic();
            if (obj is string) {
                dic["parm"] = obj as string;
            } else if (obj is g.xdic) {
                dic["parm"] = g.xjson.to_string(obj);
            }
            bool ok = ForestGetString("GetOrderList", dic);
            return ok ? Result : "Error";
        }

        /// <summary>
        /// Returns Result whether or not the call succeeded.
        /// </summary>
        public virtual string GetSendapplyInfo(g.xdic js)
        {
            g.xdicstring dic = NewRequestDic();
            dic["data"] = g.xjson.to_string(js);
            ForestGetString("GetSendapplyInfo", dic);
            return Result;
        }

        /// <summary>
        /// Unlike most wrappers, this returns the PostRequest reply directly instead of reading
        /// Result. Func is added only when a non-empty function name is given.
        /// </summary>
        public virtual string GetPlatformAPIJson(IEnumerable rq, string func1 = "")
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = g.xjson.to_string(rq);
            if (func1 != string.Empty) dic["Func"] = func1;
            return PostRequest("GetPlatformAPIJson", dic);
        }

        /// <summary>
        /// All arguments are serialised together as one JSON array under parm.
        /// </summary>
        public string GetServiceStatus(params object[] args)
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = g.xjson.to_string(args);
            return PostRequest("GetServiceStatus", dic);
        }

        /// <summary>
        /// Same argument handling and "Error" result as GetOrderList.
        /// </summary>
        public string GetVipOrderInfo(object obj)
        {
            g.xdicstring dic = NewRequestDic();
            if (obj is string) {
                dic["parm"] = obj as string;
            } else if (obj is g.xdic) {
                dic["parm"] = g.xjson.to_string(obj);
            }
            bool ok = ForestGetString("GetVipOrderInfo", dic);
            return ok ? Result : "Error";
        }

        /// <summary>
        /// Sends the whole request as JSON and returns the PostRequest reply directly.
        /// </summary>
        public virtual string MobileRequest(g.xdic rq)
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = g.xjson.to_string(rq);
            return PostRequest("MobileRequest", dic);
        }

        public bool CardinfoSure(g.xdic js)
        {
            g.xdicstring dic = NewRequestDic();
            dic["jsstr"] = g.xjson.to_string(js);
            return ForestGetString("CardinfoSure", dic);
        }

        /// <summary>
        /// Sends the old and new passwords as separate request fields; only the success flag comes
        /// back.
        /// </summary>
        public bool ChangePassword(string ls_item, string ls_code, string ls_pwd, string ls_newpwd)
        {
            g.xdicstring dic = NewRequestDic();
            dic["item"] = ls_item;
            dic["code"] = ls_code;
            dic["pwd"] = ls_pwd;
            dic["newpwd"] = ls_newpwd;
            return ForestGetString("ChangePassword", dic);
        }

        /// <summary>
        /// A string is sent as a bill id. An xdic is flattened: each non-null value is converted
        /// with ToString and null values are dropped, so nested objects are sent as their type's
        /// ToString text, not as JSON.
        /// </summary>
        public virtual bool DataExchangeProcess(object obj)
        {
            g.xdicstring dic = NewRequestDic();
            if (obj is string) {
                dic["billid"] = obj as string;
            } else if (obj is g.xdic) {
                g.xdic rs = obj as g.xdic;
                foreach (KeyValuePair<string, object> kv in rs) {
                    if (kv.Value != null) dic[kv.Key] = kv.Value.ToString();
                }
            }
            return ForestGetString("DataExchangeProcess", dic);
        }

        /// <summary>
        /// Uses the connection's DBMS, which GetDbConnectionInfo sets. The overload calls ToUpper
        /// on it, so it must not be null here.
        /// </summary>
        public string DbDateAddString(string colname, string ls_unit, int li_value)
        {
            return DbDateAddString(DBMS, colname, ls_unit, li_value);
        }

        public string DbDateAddString(string as_dbms, string colname, string ls_unit, int li_value)
        {
            string expr = string.Empty;
            // Builds only the expression text; nothing is sent. With column d, unit day and value
            // 3, MariaDB or MySQL give "date_add(d,INTERVAL 3 day)" and any other DBMS gives
            // "dateadd(day,3,d)". The format indexes reorder the same three values for each
            // dialect, and the column and unit are inserted as given.
            switch (as_dbms.ToUpper()) {
            case "MARIADB":
            case "MYSQL":
                expr = string.Format("date_add({0},INTERVAL {2} {1})", colname, ls_unit, li_value.ToString());
                break;
            default:
                expr = string.Format("dateadd({1},{2},{0})", colname, ls_unit, li_value.ToString());
                break;
            }
            return expr;
        }

        /// <summary>
        /// Returns null when the request fails, and also when the parsed Result isn't a JSON
        /// object.
        /// </summary>
        public virtual object ExecuteFQ(object obj)
        {
            g.xdicstring dic = NewRequestDic();
            dic["data"] = g.xjson.to_string(obj);
            if (!ForestGetString("ExecuteFQ", dic)) return null;
            return g.xjson.to_object(Result) as g.xdic;
        }

        /// <summary>
        /// This chain fills in Database and an empty window name and ends in ExecuteSQL with
        /// transaction set to YES.
        /// </summary>
        public bool ExecuteSQLTransaction(string ls_sql)
        {
            return ExecuteSQLTransaction(ls_sql, Database);
        }

        public bool ExecuteSQLTransaction(string as_sql, string as_database)
        {
            return ExecuteSQLTransaction(as_sql, as_database, string.Empty);
        }

        public bool ExecuteSQLTransaction(string as_sql, string as_database, string as_window_name)
        {
            return ExecuteSQL(as_sql, as_database, as_window_name, "YES");
        }

        /// <summary>
        /// Formats sql with args through string.Format, so literal braces in the SQL must be
        /// doubled. Any non-empty GetString reply counts as existence.
        /// </summary>
        public bool Exists(string sql, params object[] args)
        {
            string query = string.Format(sql, args);
            string value = GetString(query);
            return !string.IsNullOrEmpty(value);
        }

        public virtual bool GenerateSmartInfo(string ShopCode, string ls_lastdate, string TmpFile, ref string as_nowdate)
        {
            g.xdicstring dic = NewRequestDic();
            dic["ShopCode"] = ShopCode;
            dic["lastdate"] = ls_lastdate;
            g.xdic js = null;
            if (!ForestGetString("GenerateSmartInfo", dic)) return false;
            string response = Result;
            // A reply shorter than 10 characters means there is nothing to download: the method
            // returns true and as_nowdate keeps its incoming value.
            if (response.Length < 10) return true;
            try {
                // Otherwise the reply must be a JSON object with ResultFile and NowDate. A parse
                // failure or a non-object returns false before as_nowdate is touched.
                js = g.xjson.to_object(response) as g.xdic;
                if (js == null) return false;
            } catch {
                return false;
            }
            string resultFile = js.GetString("ResultFile");
            as_nowdate = js.GetString("NowDate");
            // as_nowdate is updated before the download, so it holds the server's date even when
            // GetFile then fails.
            return GetFile("TEMP", resultFile, TmpFile);
        }

        /// <summary>
        /// The success flag is ignored; Result is parsed as a list of rows either way and returned
        /// as an object.
        /// </summary>
        public object GetAlertNum(string op_code, object obj1)
        {
            g.xdicstring dic = NewRequestDic();
            dic["op_code"] = op_code;
            dic["parm"] = g.xjson.to_string(obj1);
            ForestGetString("GetAlertNum", dic);
            List<g.xdic> list = ForestJson.to_xdiclist(Result);
            return list;
        }

        /// <summary>
        /// Returns "Error" on failure.
        /// </summary>
        public virtual string GetCardMoney(string jsstr)
        {
            g.xdicstring dic = NewRequestDic();
            dic["jsstr"] = jsstr;
            bool ok = ForestGetString("GetCardMoney", dic);
            return ok ? Result : "Error";
        }

        public virtual string GetCommodityInfo(g.xdic js)
        {
            g.xdicstring dic = NewRequestDic();
            dic["data"] = g.xjson.to_string(js);
            ForestGetString("GetCommodityInfo", dic);
            return Result;
        }

        public virtual string GetCommodityList(g.xdic js)
        {
            g.xdicstring dic = NewRequestDic();
            dic["data"] = g.xjson.to_string(js);
            ForestGetString("GetCommodityList", dic);
            return Result;
        }

        public string GetCouponList(g.xdic rq)
        {
            g.xdicstring dic = NewRequestDic();
            dic["jsstr"] = g.xjson.to_string(rq);
            bool ok = ForestGetString("GetCouponList", dic);
            return ok ? Result : "Error";
        }

        /// <summary>
        /// Server clock as text, through GetServiceProperty with item SERVERDATETIME; empty text on
        /// failure.
        /// </summary>
        public string GetDateTimeFromServer()
        {
            return GetServiceProperty("SERVERDATETIME");
        }

        public virtual int GetDbConnectionInfo()
        {
            // Returns -1 when no usable answer arrives, 0 when the server says this machine's MAC
            // must be bound, and 1 otherwise.
            int result = -1;
            int tries = 0;
            g.xdicstring dic = NewRequestDic();
            dic["mac"] = base_function.GetMac();
            dic["Database"] = Database == null ? string.Empty : Database;
            // Up to 5 attempts, with a 200 ms pause after each one that isn't accepted, so a
            // complete failure adds about one second of sleeping to the request time.
            while (tries < 5) {
                if (ForestGetString("GetDbConnectionInfo", dic)) {
                    object[] rows = g.xjson.to_object(Result) as object[];
                    if (rows.Length != 0) {
                        g.xdic row = rows[0] as g.xdic;
                        DBMS = row.GetString("DBMS");
                        // A reply is accepted only when its Database name is 4 to 9 characters
                        // long; otherwise the loop retries. DBMS is assigned before this check, so
                        // it can change even when the reply is rejected. An empty CorpID keeps the
                        // current corpid.
                        if (row.GetString("Database").Length >= 4 && row.GetString("Database").Length < 10) {
                            Database = row.GetString("Database");
                            corpid = row.GetString("CorpID") == string.Empty ? corpid : row.GetString("CorpID");
                            result = row.GetString("NeedBindMac") == "YES" ? 0 : 1;
                            break;
                        }
                    }
                }
                tries++;
                Thread.Sleep(200);
            }
            return result;
        }

        /// <summary>
        /// Returns Result whether or not the call succeeded.
        /// </summary>
        public string GetDBUpdateScript(string ls_apptime, string ls_local_version)
        {
            g.xdicstring dic = NewRequestDic();
            dic["apptime"] = ls_apptime;
            dic["version"] = ls_local_version;
            ForestGetString("GetDBUpdateScript", dic);
            return Result;
        }

        public bool GetDirectoryFileList(string as_path)
        {
            return GetDirectoryFileList(as_path, "*.*");
        }

        public bool GetDirectoryFileList(string as_path, string as_filter)
        {
            return GetDirectoryFileList(as_path, as_filter, "1970-01-01");
        }

        /// <summary>
        /// Only the success flag is returned. The listing itself stays in Result, which
        /// GetExcelTemplate reads as comma-separated file names.
        /// </summary>
        public bool GetDirectoryFileList(string as_path, string as_filter, string as_lastdate)
        {
            g.xdicstring dic = NewRequestDic();
            dic["path"] = as_path;
            dic["filter"] = as_filter;
            dic["lastdate"] = as_lastdate;
            return ForestGetString("GetDirectoryFileList", dic);
        }

        /// <summary>
        /// These shorter overloads pass an empty lastdate, which makes GetExcelTemplate derive one
        /// from local files, and an empty subfolder.
        /// </summary>
        public virtual bool GetExcelTemplate(string as_corpid)
        {
            return GetExcelTemplate(as_corpid, "");
        }

        public bool GetExcelTemplate(string as_corpid, string as_lastdate)
        {
            return GetExcelTemplate(as_corpid, as_lastdate, "");
        }

        public bool GetExcelTemplate(string as_corpid, string as_lastdate, string as_path)
        {
            bool result = false;
            // Both template sets share one temporary path. It is deleted after each extraction
            // attempt, so the second download doesn't find the first archive there.
            string tmpFile = NoName.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + ".tmp";
            string folder;
            bool ok = false;
            string serverFiles = string.Empty;
            // The two template sets are refreshed in turn, each in its own folder under the
            // application path.
            List<string> items = new List<string>();
            items.Add("bill_print");
            items.Add("bill_excel");
            foreach (string item in items) {
                string lastdate = as_lastdate;
                DateTime lastTime = new DateTime(1990, 1, 1);
                folder = NoName.ApplicationPath + "\\" + item + "\\";
                // The server's file list is wrapped in commas so a name matches only as a whole:
                // "a.xls,b.xls" becomes ",a.xls,b.xls,", in which ",a.xls," is found and
                // ",xa.xls," is not. When the listing fails, ok is false, so no local file is
                // deleted below.
                ok = GetDirectoryFileList(folder, "*.xls");
                if (ok) serverFiles = "," + Result + ",";
                // Without a usable lastdate, the newest modification time among local .xls files
                // (searched recursively, starting from the code's fixed floor) becomes lastdate.
                // While scanning, local files the server no longer lists are deleted, and delete
                // errors are ignored.
                if (lastdate == string.Empty || !base_function.IsDateTime(lastdate)) {
                    List<string> files = base_function.GetDirectoryFileList(folder, "*.xls", SearchOption.AllDirectories);
                    foreach (string file in files) {
                        zgFile info = base_function.GetFileInfo(file);
                        if (info.moditime > lastTime) lastTime = info.moditime;
                        if (ok && serverFiles.IndexOf("," + info.FileName + ",") < 0) {
                            try {
                                File.Delete(file);
                            } catch {
                            }
                        }
                    }
                    lastdate = lastTime.ToString("yyyy-MM-dd HH:mm:ss");
                }
                g.xdicstring dic = NewRequestDic();
                dic["Lastdate"] = lastdate;
                dic["CORPID"] = as_corpid;
                dic["item"] = item;
                // An empty Result means the server has nothing for this set.
                ok = ForestGetString("GetExcelTemplate", dic);
                if (!ok) continue;
                string remoteFile = Result;
                if (remoteFile == string.Empty) continue;
                // The optional subpath is added only now, after the local scan, and the folder is
                // created if it doesn't exist.
                folder += as_path;
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                // result follows the latest download attempt, so the return value reflects the
                // last template set that got as far as a download.
                result = GetFile(remoteFile, tmpFile);
                if (!result) continue;
                try {
                    // Leftover *.tmp and *.PendingOverwrite files in the target folder are cleared
                    // before extraction; errors are ignored.
                    base_function.DeleteFile(folder, "*.tmp");
                    base_function.DeleteFile(folder, "*.PendingOverwrite");
                } catch {
                }
                // Extraction errors are swallowed, and the finally block still removes the
                // downloaded archive.
                try {
                    try {
                        Zip.Decompress(tmpFile, folder);
                    } catch {
                    }
                } finally {
                    try {
                        File.Delete(tmpFile);
                    } catch {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Shorthand for a TEMP-type download without progress reporting.
        /// </summary>
        public virtual bool GetFile(string filename, string localfilename)
        {
            return GetFile("TEMP", filename, localfilename, null);
        }

        /// <summary>
        /// Both GetFile overloads lead into ForestGetFile; each is virtual, so derived classes can
        /// override either.
        /// </summary>
        public virtual bool GetFile(string filetype, string filename, string localfilename, Action<TeroResponse.ProgressStage, long> progress = null)
        {
            return ForestGetFile(filetype, filename, localfilename, progress);
        }

        /// <summary>
        /// Parses Result only when the call succeeded and the text is longer than 10 characters.
        /// Otherwise, or when parsing or the cast to xdic rows fails, it returns null rather than
        /// an empty list.
        /// </summary>
        public List<g.xdic> GetSupplyRule(g.xdic rs)
        {
            g.xdicstring dic = NewRequestDic();
            dic["jsstr"] = g.xjson.to_string(rs);
            List<g.xdic> list = null;
            bool ok = ForestGetString("GetSupplyRule", dic);
            if (ok && Result.Length > 10) {
                try {
                    object[] rows = g.xjson.to_object(Result) as object[];
                    list = rows.Cast<g.xdic>().ToList();
                } catch {
                }
            }
            return list;
        }

        /// <summary>
        /// Passes the payment text unchanged under parm and returns Result whether or not the call
        /// succeeded.
        /// </summary>
        public virtual string GetOnlinePayResult(string jsstr)
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = jsstr;
            ForestGetString("GetOnlinePayResult", dic);
            return Result;
        }

        public string GetOnlineSupplyResult(string jsstr)
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = jsstr;
            ForestGetString("GetOnlineSupplyResult", dic);
            return Result;
        }

        public bool GetPackageFolder(string ls_path)
        {
            string lastdate = string.Empty;
            // Accepts only a bare name: a backslash or colon returns false before any request is
            // made, so the target is always <name>.dll directly in the application folder.
            if (ls_path.IndexOf("\\") >= 0 || ls_path.IndexOf(":") >= 0) return false;
            string targetFile = NoName.ApplicationPath + "\\" + ls_path + ".dll";
            // lastdate is the installed DLL's modification time, or the code's fixed early date
            // when the DLL isn't there yet.
            if (File.Exists(targetFile)) lastdate = base_function.GetFileInfo(targetFile).moditime.ToString("yyyy-MM-dd HH:mm:ss");
            else lastdate = "2000-01-01";
            return GetPackageFolder(NoName.ModuleFileName, ls_path, lastdate, targetFile);
        }

        public bool GetPackageFolder(string ls_appname, string ls_path, string ls_lastdate, string TargetFile)
        {
            bool ok = false;
            g.xdicstring dic = NewRequestDic();
            dic["appname"] = ls_appname;
            dic["path"] = ls_path;
            dic["lastdate"] = ls_lastdate;
            ok = ForestGetString("GetPackageFolder", dic);
            if (!ok) return false;
            // The download goes to a tick-stamped .tmp file in the temp folder, which is created
            // if needed, and replaces TargetFile only after GetFile succeeds.
            string tempPath = NoName.ApplicationPath + "\\temp\\";
            string tmpFile = tempPath + DateTime.Now.Ticks.ToString() + ".tmp";
            if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);
            if (File.Exists(tmpFile)) File.Delete(tmpFile);
            ok = false;
            string remoteFile = Result;
            if (remoteFile != string.Empty) {
                ok = GetFile(remoteFile, tmpFile);
                if (ok) {
                    // A local file at the path the server returned is deleted if it exists. The
                    // old target is then removed because File.Move fails when the destination
                    // exists. Errors from these steps propagate to the caller.
                    if (File.Exists(remoteFile)) File.Delete(remoteFile);
                    if (File.Exists(TargetFile)) File.Delete(TargetFile);
                    File.Move(tmpFile, TargetFile);
                }
            }
            return ok;
        }

        /// <summary>
        /// Same argument handling and "Error" result as GetOrderList.
        /// </summary>
        public string GetReceiptList(object obj)
        {
            g.xdicstring dic = NewRequestDic();
            if (obj is string) {
                dic["parm"] = obj as string;
            } else if (obj is g.xdic) {
                dic["parm"] = g.xjson.to_string(obj);
            }
            bool ok = ForestGetString("GetReceiptList", dic);
            return ok ? Result : "Error";
        }

        /// <summary>
        /// Sends no data through PostToServer; the result is "Error" or the raw reply text.
        /// </summary>
        public string GetRequestMac()
        {
            return PostToServer("GetRequestMac", null);
        }

        /// <summary>
        /// Returns null, not empty text, when the request fails.
        /// </summary>
        public string GetServerFileInfo(string filetype, string RemoteFile, string as_item)
        {
            g.xdicstring dic = NewRequestDic();
            dic["filetype"] = filetype;
            dic["RemoteFile"] = RemoteFile;
            dic["item"] = as_item;
            if (!ForestGetString("GetServerFileInfo", dic)) return null;
            return Result;
        }

        /// <summary>
        /// The request's Database field is replaced by dic's own Database entry, and the whole dic
        /// is also sent as JSON under parm. Empty text on failure.
        /// </summary>
        public string GetServiceResult(g.xdic dic)
        {
            g.xdicstring rq = NewRequestDic();
            rq["Database"] = dic.GetString("Database");
            rq["parm"] = g.xjson.to_string(dic);
            bool ok = ForestGetString("GetServiceResult", rq);
            return ok ? Result : string.Empty;
        }

        public bool GetSetupPackage(string ls_appname, string TargetFile)
        {
            g.xdicstring dic = NewRequestDic();
            bool downloaded = false;
            // The target's directory is created before the request, even if nothing is downloaded
            // afterwards.
            zgFile info = base_function.GetFileInfo(TargetFile);
            if (!Directory.Exists(info.path)) Directory.CreateDirectory(info.path);
            dic["CORPID"] = corpid;
            dic["Program"] = ls_appname;
            if (!ForestGetString("GetSetupPackage", dic)) return false;
            if (Result == string.Empty) return false;
            // Downloads to a tick-suffixed sibling of TargetFile and swaps it in only after
            // success. A failed swap is logged and returns false.
            string tmpFile = TargetFile + "." + DateTime.Now.Ticks.ToString();
            if (File.Exists(tmpFile)) File.Delete(tmpFile);
            string remoteFile = Result;
            downloaded = GetFile(remoteFile, tmpFile);
            if (downloaded) {
                try {
                    if (File.Exists(TargetFile)) File.Delete(TargetFile);
                    if (!File.Exists(TargetFile)) File.Move(tmpFile, TargetFile);
                } catch (Exception err) {
                    g.xerr.save_exception(err);
                    return false;
                }
            }
            return downloaded;
        }

        /// <summary>
        /// After success, Result is used directly as the remote file name for a TEMP download.
        /// </summary>
        public virtual bool GetSmartDataChange(string ShopCode, string ls_lastdate, string TmpFile)
        {
            g.xdicstring dic = NewRequestDic();
            dic["corpid"] = corpid;
            dic["ShopCode"] = ShopCode;
            dic["lastdate"] = ls_lastdate;
            if (!ForestGetString("GetSmartDataChange", dic)) return false;
            string remoteFile = Result;
            return GetFile("TEMP", remoteFile, TmpFile);
        }

        public string GetSpecsVipInfo(string as_param)
        {
            g.xdicstring dic = NewRequestDic();
            dic["param"] = as_param;
            ForestGetString("GetSpecsVipInfo", dic);
            return Result;
        }

        /// <summary>
        /// These shorter overloads end in the five-argument version with the connection's Database,
        /// an empty window and quick-search value, and the return type, which defaults to JSon.
        /// </summary>
        public List<string> GetSQLJSonFile(string as_sql)
        {
            return GetSQLJSonFile(as_sql, null, "JSon");
        }

        public List<string> GetSQLJSonFile(string as_sql, object cfg)
        {
            return GetSQLJSonFile(as_sql, cfg, "JSon");
        }

        public List<string> GetSQLJSonFile(string as_sql, object cfg, string retType)
        {
            return GetSQLJSonFile(as_sql, Database, "", "", retType);
        }

        public List<string> GetSQLJSonFile(string as_sql, string as_database, string as_window_name, string as_quick, string retType)
        {
            bool ok = false;
            int offset = 0;
            // Results are fetched 2000 rows at a time. Each page is written to its own numbered
            // file under temp, named after the table the SQL reads from plus a tick stamp, for
            // example <table>_<ticks>.00001.
            int pageSize = 2000;
            int pos = 0;
            int page = 0;
            int fileCount = 0;
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = as_sql;
            dic["db"] = string.IsNullOrEmpty(as_database) ? Database : as_database;
            dic["window"] = as_window_name;
            dic["quick"] = as_quick;
            dic["ReturnType"] = retType;
            List<string> files = new List<string>();
            string table = base_function.gf_get_sqltable(as_sql);
            string prefix = NoName.ApplicationPath + "\\temp\\" + table + "_" + DateTime.Now.Ticks.ToString();
            // page drives the loop: it counts pages sent with a generated limit clause, and -1
            // marks a query sent once as written.
            while (page >= 0) {
                // If the lower-cased SQL has " limit " at or after position Length-15, the
                // caller's own limit is kept and the query is sent once; SQL of 14 characters or
                // fewer also takes this path, because the not-found value -1 passes the test.
                // Otherwise " limit offset,2000 " is appended, replacing a semicolon in the last
                // four characters. Example: "select * from t;" becomes "select * from t limit
                // 0,2000 ", then "... limit 2000,2000 ".
                pos = as_sql.ToLower().IndexOf(" limit ");
                if (pos >= as_sql.Length - 15) {
                    page = -1;
                } else {
                    pos = as_sql.LastIndexOf(";");
                    string limit = string.Format(" limit {0},{1} ", offset, pageSize);
                    if (pos >= as_sql.Length - 4) {
                        dic["sql"] = as_sql.Substring(0, pos) + limit;
                    } else {
                        dic["sql"] = as_sql + limit;
                    }
                    offset += pageSize;
                    page++;
                }
                fileCount++;
                ok = ForestGetString("GetSQLJSon", dic);
                string json = Result;
                // Paging stops at the first failed or empty reply, and the files written so far
                // are returned.
                if (!ok || json == string.Empty) break;
                string file = prefix + "." + fileCount.ToString().PadLeft(5, '0');
                File.WriteAllText(file, json);
                files.Add(file);
            }
            return files;
        }

        /// <summary>
        /// Empty text on failure.
        /// </summary>
        public virtual string GetSQLString(string as_sql)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = as_sql;
            bool ok = ForestGetString("GetSQLString", dic);
            return ok ? Result : string.Empty;
        }

        public List<g.xdic> GetSQLTable(string ls_sql)
        {
            return GetSQLTable(ls_sql, Database, "");
        }

        public List<g.xdic> GetSQLTable(string as_sql, string as_database)
        {
            return GetSQLTable(as_sql, as_database, string.Empty);
        }

        public List<g.xdic> GetSQLTable(string ls_sql, string ls_database, string ls_window_name)
        {
            return GetSQLTable(ls_sql, ls_database, ls_window_name, string.Empty);
        }

        /// <summary>
        /// Returns null when the request fails; on success Result is converted to a list of rows.
        /// The quick-search value is sent as parm.
        /// </summary>
        public List<g.xdic> GetSQLTable(string ls_sql, string ls_database, string ls_window_name, string ls_QuickSearch)
        {
            List<g.xdic> list = null;
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = ls_sql;
            dic["db"] = ls_database;
            dic["window"] = ls_window_name;
            dic["parm"] = ls_QuickSearch;
            if (ForestGetString("GetSQLTable", dic)) list = ForestJson.to_xdiclist(Result);
            return list;
        }

        /// <summary>
        /// On success with non-empty text, the parsed JSON value is returned; otherwise the raw
        /// Result string comes back. Callers must therefore check the runtime type of the result.
        /// </summary>
        public virtual object GetSystemProperty(string as_corpid, string as_item)
        {
            g.xdicstring dic = NewRequestDic();
            dic["item"] = as_item;
            dic["corpid"] = as_corpid;
            bool ok = ForestGetString("GetSystemProperty", dic);
            if (ok && Result != string.Empty) {
                return g.xjson.to_object(Result);
            }
            return Result;
        }

        public string GetTableColumns(string as_tbname)
        {
            return GetTableColumns(Database, as_tbname, "");
        }

        public string GetTableColumns(string as_tbname, string as_without)
        {
            return GetTableColumns(Database, as_tbname, as_without);
        }

        public string GetTableColumns(string as_dbname, string as_tbname, string as_without)
        {
            // The exclusion list is wrapped in commas and matched as whole names by the SQL. For
            // example, "id,nd" becomes ",id,nd,", so column nd is excluded because ",nd," occurs
            // in it, while a column named n is kept.
            as_without = "," + as_without + ",";
            // Schema, table and exclusion list are escaped by SqlText and embedded in the query
            // text. rtrim removes trailing spaces from column names before matching.
            string sql = string.Format("select column_name as name from information_schema.columns\r\n\t\t\t\twhere table_schema='{0}' and table_name='{1}' and '{2}' not like concat('%,',rtrim(column_name),',%');", SqlText(as_dbname), SqlText(as_tbname), SqlText(as_without));
            // The result comes back one name per line. Line breaks become commas, runs of commas
            // collapse and a trailing comma is dropped, giving text such as "id,name,price".
            string columns = GetSQLResult(sql).Replace("\r\n", ",").Replace("\n", ",");
            while (columns.IndexOf(",,") >= 0) {
                columns = columns.Replace(",,", ",");
            }
            if (columns.EndsWith(",")) columns = columns.Substring(0, columns.Length - 1);
            return columns;
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, so O'Neil becomes O''Neil;
        /// null becomes empty text.
        /// </summary>
        private static string SqlText(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        public string GetTableSyntax(string as_tbname)
        {
            return GetTableSyntax(Database, as_tbname);
        }

        /// <summary>
        /// Sends the names under DB and TNAME; empty text on failure.
        /// </summary>
        public string GetTableSyntax(string as_database, string as_tbname)
        {
            g.xdicstring dic = NewRequestDic();
            dic["DB"] = as_database;
            dic["TNAME"] = as_tbname;
            bool ok = ForestGetString("GetTableSyntax", dic);
            return ok ? Result : string.Empty;
        }

        public virtual string GetVipCardsList(g.xdic js)
        {
            g.xdicstring dic = NewRequestDic();
            dic["data"] = g.xjson.to_string(js);
            ForestGetString("GetVipCardsList", dic);
            return Result;
        }

        /// <summary>
        /// Copies only value types and strings, as text. Nested objects, lists and null values are
        /// left out of the request.
        /// </summary>
        public virtual string GetWalletInterface(g.xdic rs)
        {
            g.xdicstring dic = NewRequestDic();
            foreach (KeyValuePair<string, object> kv in rs) {
                if (kv.Value is ValueType || kv.Value is string || kv.Value is DateTime) dic[kv.Key] = kv.Value.ToString();
            }
            bool ok = ForestGetString("GetWalletInterface", dic);
            return ok ? Result : "Error";
        }

        public virtual string OneCardAlliance(g.xdic js)
        {
            g.xdicstring dic = NewRequestDic();
            dic["data"] = g.xjson.to_string(js);
            ForestGetString("OneCardAlliance", dic);
            return Result;
        }

        /// <summary>
        /// Does nothing here; derived classes may override it.
        /// </summary>
        protected virtual void OnError(EventArgs e)
        {
        }

        /// <summary>
        /// Returns "Error" on failure, as does OnlinePayCancel.
        /// </summary>
        public virtual string OnlinePay(string jsstr)
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = jsstr;
            bool ok = ForestGetString("OnlinePay", dic);
            return ok ? Result : "Error";
        }

        public virtual string OnlinePayCancel(string jsstr)
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = jsstr;
            bool ok = ForestGetString("OnlinePayCancel", dic);
            return ok ? Result : "Error";
        }

        /// <summary>
        /// On failure it returns ErrorMessage instead of "Error", unlike the payment methods above,
        /// so the caller gets the error text itself.
        /// </summary>
        public string OnlineSupply(string jsstr)
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = jsstr;
            bool ok = ForestGetString("OnlineSupply", dic);
            return ok ? Result : ErrorMessage;
        }

        public virtual string PostToServer(string Func, object data)
        {
            string url = string.Empty;
            string response = string.Empty;
            string body = string.Empty;
            try {
                // A GET to the same url comes first. A reply under 10 characters sets a connection
                // error message and returns "Error" without posting.
                response = n_httpobject.GetWebMethodResult(url, "GET", null, null);
                if (response.Length < 10) {
                    ErrorMessage = "服务无法连接,请检查网络连接及配置";
                    return "Error";
                }
                // The body depends on data: a string is sent as is, an xdic as JSON, and an
                // xdicstring as URL-encoded form pairs with a trailing ampersand, such as
                // "a=1&b=2&". Null or any other type sends an empty body.
                if (data is string) {
                    body = data as string;
                } else if (data is g.xdic) {
                    body = g.xjson.to_string(data);
                } else if (data is g.xdicstring) {
                    foreach (KeyValuePair<string, string> kv in (data as g.xdicstring)) {
                        body = body + n_httpobject.urlencode(kv.Key) + "=" + n_httpobject.urlencode(kv.Value) + "&";
                    }
                }
                response = n_httpobject.GetWebMethodResult(url, "POST", null, body);
                // A reply containing OnPostToServer.cs anywhere after position 0 counts as an
                // error page. Its second line becomes ErrorMessage when there are at least three
                // lines, and "Error" is returned.
                if (response.IndexOf("OnPostToServer.cs") > 0) {
                    string[] lines = response.Split('\n');
                    if (lines.Length >= 3) {
                        ErrorMessage = lines[1];
                    }
                    return "Error";
                }
                // Only a successful POST updates Result. Every exception is caught and turned into
                // ErrorMessage plus "Error".
                Result = response;
            } catch (Exception e) {
                ErrorMessage = e.Message;
                return "Error";
            }
            return response;
        }

        /// <summary>
        /// Defaults to this connection's corpid.
        /// </summary>
        public string ReadCommodityInfo(string barlist)
        {
            return ReadCommodityInfo(corpid, barlist);
        }

        public string ReadCommodityInfo(string as_corpid, string barlist)
        {
            g.xdicstring dic = NewRequestDic();
            dic["CORPID"] = as_corpid;
            dic["BARLIST"] = barlist;
            bool ok = ForestGetString("ReadCommodityInfo", dic);
            return ok ? Result : string.Empty;
        }

        /// <summary>
        /// Returns Result whether or not the call succeeded, as does RegisterServiceInfo.
        /// </summary>
        public string RegisterCorpInfo(g.xdic dic)
        {
            string parm = g.xjson.to_string(dic);
            g.xdicstring rq = NewRequestDic();
            rq["parm"] = parm;
            ForestGetString("RegisterCorpInfo", rq);
            return Result;
        }

        public string RegisterServiceInfo(g.xdic dic)
        {
            string parm = g.xjson.to_string(dic);
            g.xdicstring rq = NewRequestDic();
            rq["parm"] = parm;
            ForestGetString("RegisterServiceInfo", rq);
            return Result;
        }

        public string SendHeartbeat(g.xdic rq)
        {
            g.xdicstring dic = NewRequestDic();
            // Every value is converted with ToString, so a null value throws
            // NullReferenceException before anything is sent.
            foreach (KeyValuePair<string, object> kv in rq) {
                dic[kv.Key] = kv.Value.ToString();
            }
            ForestGetString("SendHeartbeat", dic);
            // Success here means IsCompleted is exactly 1 after the call, not the boolean result.
            // Otherwise the stored exception, or a new one carrying ErrorMessage, is thrown.
            if (IsCompleted != 1) throw ex ?? new Exception(ErrorMessage);
            return Result;
        }

        /// <summary>
        /// The command name in the request is ReceiveSEData.
        /// </summary>
        public bool SendSEData(List<g.xdic> dlist)
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = g.xjson.to_string(dlist);
            return ForestGetString("ReceiveSEData", dic);
        }

        public bool SendSMS(string ls_mobile, string ls_content)
        {
            g.xdicstring dic = NewRequestDic();
            dic["mobile"] = ls_mobile;
            dic["content"] = ls_content;
            return ForestGetString("SendSMS", dic);
        }

        /// <summary>
        /// Throws with ErrorMessage on failure. On success it returns Result parsed as an object,
        /// or null if the reply isn't one.
        /// </summary>
        public g.xdic SendWebSocketEvent(string as_corpid, string as_organ, string as_appname, string as_uuid, string as_command, g.xdic rs)
        {
            g.xdicstring dic = NewRequestDic();
            dic["corpid"] = as_corpid;
            dic["organ"] = as_organ;
            dic["appname"] = as_appname;
            dic["uuid"] = as_uuid;
            dic["command"] = as_command;
            dic["parm"] = g.xjson.to_string(rs);
            if (!ForestGetString("SendWebSocketEvent", dic)) throw new Exception(ErrorMessage);
            return g.xjson.to_object(Result) as g.xdic;
        }

        /// <summary>
        /// True only when the reply is exactly the lower-case text true.
        /// </summary>
        public bool ServerFileExists(string FileName)
        {
            g.xdicstring dic = NewRequestDic();
            dic["FileName"] = FileName;
            if (!ForestGetString("ServerFileExists", dic)) return false;
            return Result == "true";
        }

        /// <summary>
        /// Passes the file, section, key and default as separate fields; returns "Error" on
        /// failure.
        /// </summary>
        public virtual string ServerProFileString(string iniFile, string sec, string item, string defval)
        {
            g.xdicstring dic = NewRequestDic();
            dic["iniFile"] = iniFile;
            dic["sec"] = sec;
            dic["item"] = item;
            dic["defval"] = defval;
            bool ok = ForestGetString("ServerProFileString", dic);
            return ok ? Result : "Error";
        }

        /// <summary>
        /// Func names the target. parm is a raw string, or JSON for an xdic or a list of xdic;
        /// other types are sent without parm. Returns empty text on failure, so an empty successful
        /// reply looks the same as a failure.
        /// </summary>
        public object ServiceInvoke(string func, object obj = null)
        {
            string value = string.Empty;
            g.xdicstring dic = NewRequestDic();
            dic["Func"] = func;
            if (obj != null) {
                if (obj is string) {
                    dic["parm"] = obj as string;
                } else if (obj is g.xdic) {
                    dic["parm"] = g.xjson.to_string(obj);
                } else if (obj is List<g.xdic>) {
                    dic["parm"] = g.xjson.to_string(obj);
                }
            }
            if (ForestGetString("ServiceInvoke", dic)) {
                value = Result;
            }
            return value;
        }

        public virtual List<string> SQLBuildInsertFile(string as_dbms, string sql, string tbname, string filename, string as_dropcolumn, int ai_rows)
        {
            int count = 0;
            List<string> files = new List<string>();
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = sql;
            dic["dbms"] = as_dbms;
            dic["table"] = tbname;
            dic["dropcolumn"] = as_dropcolumn;
            dic["rows"] = ai_rows.ToString();
            bool ok = ForestGetString("SQLBuildInsertFile", dic);
            // Without a filename, local files go under temp, named by tick stamp and table, such
            // as <ticks>-orders.00001, then .00002 and so on.
            if (filename == string.Empty) filename = NoName.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + "-" + tbname;
            if (ok) {
                // Result is a comma-separated list of remote files; empty entries are skipped and
                // each file is downloaded in order. The first failed download throws, and files
                // already written stay on disk. A failed request returns an empty list without
                // throwing.
                string[] remoteFiles = Result.Split(',');
                foreach (string remoteFile in remoteFiles) {
                    if (remoteFile == string.Empty) continue;
                    count++;
                    string localFile = filename + "." + count.ToString().PadLeft(5, '0');
                    if (!GetFile(remoteFile, localFile)) {
                        if (ex == null) throw new Exception("数据读取失败!");
                        throw ex;
                    }
                    files.Add(localFile);
                }
            }
            return files;
        }

        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows)
        {
            return SQLBuildMariaDBInsertFile(sql, tbname, filename, as_option, ai_rows, "", "");
        }

        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn)
        {
            return SQLBuildMariaDBInsertFile(sql, tbname, filename, as_option, ai_rows, as_dropcolumn, "");
        }

        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn, string as_includeND)
        {
            int count = 0;
            List<string> files = new List<string>();
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = sql;
            dic["tbname"] = tbname;
            dic["table"] = tbname;
            dic["option"] = as_option;
            dic["rows"] = ai_rows.ToString();
            dic["dropcolumn"] = as_dropcolumn;
            // Unless as_includeND is YES in any case, ",nd," is appended to the drop list: "a"
            // becomes "a,nd,", and an empty list becomes ",nd,".
            if (as_includeND.ToUpper() != "YES") dic["dropcolumn"] += ",nd,";
            bool ok = ForestGetString("SQLBuildMariaDBInsertFile", dic);
            // The default name has a random six-digit part between the tick stamp and the table,
            // such as <ticks>_004217_orders.
            if (filename == string.Empty) filename = NoName.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + "_" + new Random().Next(999999).ToString().PadLeft(6, '0') + "_" + tbname;
            if (ok) {
                string[] remoteFiles = Result.Split(',');
                foreach (string remoteFile in remoteFiles) {
                    if (remoteFile == string.Empty) continue;
                    count++;
                    string localFile = filename + "." + count.ToString().PadLeft(5, '0');
                    if (!GetFile(remoteFile, localFile)) {
                        if (ex == null) throw new Exception("数据读取失败!");
                        throw ex;
                    }
                    files.Add(localFile);
                }
            } else {
                // Unlike SQLBuildInsertFile, a failed request throws instead of returning an empty
                // list.
                throw ex ?? new Exception(ErrorMessage);
            }
            return files;
        }

        /// <summary>
        /// Empty key by default; the full overload returns empty text on failure.
        /// </summary>
        public virtual string GetServiceProperty(string as_item)
        {
            return GetServiceProperty(as_item, "");
        }

        public virtual string GetServiceProperty(string as_item, string as_key)
        {
            g.xdicstring dic = NewRequestDic();
            dic["item"] = as_item;
            dic["key"] = as_key;
            bool ok = ForestGetString("GetServiceProperty", dic);
            return ok ? Result : string.Empty;
        }

        /// <summary>
        /// Sends GetSQLJSon with only the common fields and no SQL, and expects a JSON array of
        /// objects; any other reply makes the conversion throw.
        /// </summary>
        public List<g.xdic> GetServiceList()
        {
            g.xdicstring dic = NewRequestDic();
            string json = PostRequest("GetSQLJSon", dic);
            return (g.xjson.to_object(json) as object[]).Cast<g.xdic>().ToList();
        }

        public virtual bool GetUpdatePackage()
        {
            return GetUpdatePackage(NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".exe");
        }

        /// <summary>
        /// The default archive sits in an Update folder beside the program, named after the
        /// executable without its extension: &lt;dir&gt;\pos.exe gives &lt;dir&gt;\Update\pos.zip.
        /// </summary>
        public virtual bool GetUpdatePackage(string ls_Program_File)
        {
            FileInfo info = new FileInfo(ls_Program_File);
            string saveFile = info.Directory?.ToString() + "\\Update\\" + info.Name.Replace(".exe", "").Replace(".EXE", "") + ".zip";
            return GetUpdatePackage(ls_Program_File, saveFile);
        }

        /// <summary>
        /// The timestamp sent is the archive's last-write time when the archive exists, and the
        /// program's otherwise. The local version is always sent as 0.0.
        /// </summary>
        public virtual bool GetUpdatePackage(string ls_Program_File, string ls_SaveFile)
        {
            FileInfo info = null;
            if (File.Exists(ls_SaveFile)) {
                info = new FileInfo(ls_SaveFile);
            } else {
                info = new FileInfo(ls_Program_File);
            }
            return GetUpdatePackage(ls_Program_File, ls_SaveFile, "0.0", info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public virtual bool GetUpdatePackage(string ls_Program_File, string TargetFile, string LocalVersion, string LocalModitime)
        {
            g.xdicstring dic = NewRequestDic();
            string runFile = string.Empty;
            string md5 = string.Empty;
            bool downloaded = false;
            FileInfo info = new FileInfo(ls_Program_File);
            // The program path is reduced to its file name, so the MD5 and the Program field refer
            // to that name resolved against the current directory.
            if (info.Name != ls_Program_File) ls_Program_File = info.Name;
            if (File.Exists(ls_Program_File)) {
                try {
                    // A hashing error leaves md5 empty, and the request is still sent.
                    md5 = g.xapi.md5_file(ls_Program_File);
                } catch {
                }
            }
            info = new FileInfo(TargetFile);
            if (!Directory.Exists(info.DirectoryName)) Directory.CreateDirectory(info.DirectoryName);
            dic["CORPID"] = corpid;
            dic["AppName"] = NoName.ModuleFileName;
            dic["Workstation"] = g.xapi.host_name;
            dic["Program"] = ls_Program_File;
            dic["LocalVersion"] = LocalVersion;
            dic["LocalModitime"] = LocalModitime;
            dic["MD5"] = md5;
            // The Mac field is optional: if reading the address throws, the field is left out.
            try {
                dic["Mac"] = g.xapi.mac_addr;
            } catch {
            }
            if (!ForestGetString("GetUpdatePackage", dic)) return false;
            if (Result == string.Empty) return false;
            // When the archive already exists locally, a program not running as a service hands
            // over to base_function.AutoUpdate between 1:00 and 5:59 and returns false. If
            // AutoUpdate reports false, the process kills itself after 200 ms. A service, or any
            // run outside those hours, goes on to download.
            if (File.Exists(TargetFile)) {
                bool isService = g.xapiwin.app_run_type == g.app_run_type_enum.service;
                if (isService) {
                    runFile = ls_Program_File;
                }
                bool autoUpdate = DateTime.Now.Hour >= 1 && DateTime.Now.Hour <= 5 && !isService;
                if (autoUpdate) {
                    if (!base_function.AutoUpdate(runFile)) {
                        Thread.Sleep(200);
                        Process.GetCurrentProcess().Kill();
                    }
                    return false;
                }
            }
            string tmpFile = TargetFile + "." + DateTime.Now.Ticks.ToString();
            if (File.Exists(tmpFile)) File.Delete(tmpFile);
            string remoteFile = Result;
            try {
                // The reply may be a plain remote file name or a JSON object whose FileName entry
                // holds it. A parse error keeps the raw reply as the name.
                if (remoteFile.IndexOf("{") >= 0) {
                    g.xdic js = g.xjson.to_object(remoteFile) as g.xdic;
                    if (js != null) remoteFile = ForestJson.GetItem(js, "FileName");
                }
            } catch {
            }
            downloaded = GetFile(remoteFile, tmpFile);
            // The new archive replaces the target only after a successful download. An error
            // during the swap is logged and returns false.
            if (downloaded) {
                try {
                    if (File.Exists(TargetFile) && File.Exists(tmpFile)) File.Delete(TargetFile);
                    if (!File.Exists(TargetFile)) File.Move(tmpFile, TargetFile);
                } catch (Exception err) {
                    g.xerr.save(err, true);
                    return false;
                }
            }
            return downloaded;
        }

        public virtual string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys)
        {
            // The DBMS parameter hides the DBMS property, so the caller's value is what gets sent.
            return SQLToDeleteAndInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, Database);
        }

        public virtual string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys, string as_database)
        {
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, as_database, "SQLToDeleteAndInsertIntoTable");
        }

        public virtual string SQLToInsertIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, Database);
        }

        public virtual string SQLToInsertIntoTable(string ls_sql, string as_dbms, string ls_table, string as_keys, string as_database)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, as_database, "SQLToInsertIntoTable");
        }

        /// <summary>
        /// Every insert variant posts the same command and differs only in type:
        /// SQLToInsertIntoTable, SQLToDeleteAndInsertIntoTable, or the upper-case
        /// SQLTODELETEANDINSERTINTOTABLE used by the replace helpers. Returns Result whether or not
        /// the call succeeded.
        /// </summary>
        public virtual string SQLToInsertIntoTable(string as_sql, string as_dbms, string ls_table, string as_keys, string as_database, string as_type)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = as_sql;
            dic["dbms"] = as_dbms;
            dic["table"] = ls_table;
            dic["keys"] = as_keys;
            dic["db"] = as_database;
            dic["type"] = as_type;
            ForestGetString("SQLToInsertIntoTable", dic);
            return Result;
        }

        /// <summary>
        /// The replace helpers use the connection's DBMS unless the five-argument form supplies
        /// one.
        /// </summary>
        public string SQLToReplaceIntoTable(string ls_sql, string ls_table, string as_keys)
        {
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, Database, "SQLTODELETEANDINSERTINTOTABLE");
        }

        public string SQLToReplaceIntoTable(string ls_sql, string ls_table, string as_keys, string as_database)
        {
            return SQLToInsertIntoTable(ls_sql, DBMS, ls_table, as_keys, as_database, "SQLTODELETEANDINSERTINTOTABLE");
        }

        public string SQLToReplaceIntoTable(string ls_sql, string ls_table, string as_keys, string as_database, string as_dbms)
        {
            return SQLToInsertIntoTable(ls_sql, as_dbms, ls_table, as_keys, as_database, "SQLTODELETEANDINSERTINTOTABLE");
        }

        /// <summary>
        /// Returns the local file name even when the request fails, in which case nothing is
        /// downloaded. A failed download rethrows ex.
        /// </summary>
        public virtual string SQLToXmlFile(string sql, string id_column, string filename)
        {
            if (filename == string.Empty) filename = NoName.ApplicationPath + "\\temp\\" + DateTime.Now.Ticks.ToString() + ".tmp";
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = sql;
            dic["id_column"] = id_column;
            if (ForestGetString("SQLToXmlFile", dic)) {
                string remoteFile = Result;
                if (!GetFile(remoteFile, filename)) throw ex;
            }
            return filename;
        }

        /// <summary>
        /// Only an xdic argument adds fields. Nested xdic values, lists of xdic and xdic arrays are
        /// serialised as JSON, other values are converted with ToString, and nulls are skipped. Any
        /// other argument sends only the common fields.
        /// </summary>
        public virtual bool UpCommodityToServer(object obj)
        {
            g.xdicstring dic = NewRequestDic();
            if (obj is g.xdic) {
                g.xdic rs = obj as g.xdic;
                foreach (KeyValuePair<string, object> kv in rs) {
                    if (kv.Value == null) continue;
                    if (kv.Value is g.xdic || kv.Value is List<g.xdic> || kv.Value is g.xdic[]) {
                        dic[kv.Key] = g.xjson.to_string(kv.Value);
                    } else {
                        dic[kv.Key] = kv.Value.ToString();
                    }
                }
            }
            return ForestGetString("UpCommodityToServer", dic);
        }

        public virtual bool UpdataToServer(object obj)
        {
            return UpdataToServer(obj, "");
        }

        /// <summary>
        /// The types are tested in order, so a string is sent as SQL before the enumerable test,
        /// which would also match it. Other enumerables go as JSON data together with item.
        /// </summary>
        public virtual bool UpdataToServer(object obj, string item)
        {
            g.xdicstring dic = NewRequestDic();
            if (obj is string) {
                dic["sql"] = obj as string;
            } else if (obj is IEnumerable) {
                dic["item"] = item;
                dic["data"] = g.xjson.to_string(obj);
            } else if (obj is g.xdic) {
                g.xdic rs = obj as g.xdic;
                foreach (KeyValuePair<string, object> kv in rs) {
                    if (kv.Value == null) continue;
                    if (kv.Value is g.xdic || kv.Value is List<g.xdic> || kv.Value is g.xdic[]) {
                        dic[kv.Key] = g.xjson.to_string(kv.Value);
                    } else {
                        dic[kv.Key] = kv.Value.ToString();
                    }
                }
            }
            return ForestGetString("UpdataToServer", dic);
        }

        /// <summary>
        /// Returns Result as an object whether or not the call succeeded.
        /// </summary>
        public object UpdateOrderStatus(g.xdic vip_order)
        {
            g.xdicstring dic = NewRequestDic();
            dic["vip_order"] = g.xjson.to_string(vip_order);
            ForestGetString("UpdateOrderStatus", dic);
            return Result;
        }

        /// <summary>
        /// The upload metadata starts from parm (an xdic as given, or JSON text parsed into one)
        /// and gains ApplicationKey and File, so an xdic passed in is modified in place. Returns
        /// true once UploadFile returns; exceptions from UploadFile propagate.
        /// </summary>
        public bool UpgradeFile(string LocalFile, string as_type, object parm)
        {
            g.xdic js = new g.xdic();
            if (parm is g.xdic) {
                js = parm as g.xdic;
            } else if (parm is string) {
                js = g.xjson.to_object(parm as string) as g.xdic;
            }
            js["ApplicationKey"] = ApplicationKey;
            js["File"] = LocalFile;
            string json = g.xjson.to_string(js);
            UploadFile(as_type, json, LocalFile, "UpgradeFile");
            return true;
        }

        public bool UploadCardInfo(string as_item, string as_sql)
        {
            g.xdicstring dic = NewRequestDic();
            dic["item"] = as_item;
            dic["sql"] = as_sql;
            return ForestGetString("UploadCardInfo", dic);
        }

        /// <summary>
        /// Sends an empty bill id.
        /// </summary>
        public bool WebAutoFxProcess()
        {
            g.xdicstring dic = NewRequestDic();
            dic["billid"] = "";
            return ForestGetString("WebAutoFxProcess", dic);
        }

        public bool WebOrderProcess(string ls_billid)
        {
            g.xdicstring dic = NewRequestDic();
            dic["billid"] = ls_billid;
            return ForestGetString("WebOrderProcess", dic);
        }

        public bool WebOrderSure(string ls_billid)
        {
            g.xdicstring dic = NewRequestDic();
            dic["billid"] = ls_billid;
            return ForestGetString("WebOrderSure", dic);
        }

        public string WkqProcess(g.xdic rs)
        {
            g.xdicstring dic = NewRequestDic();
            dic["parm"] = g.xjson.to_string(rs);
            bool ok = ForestGetString("WkqProcess", dic);
            return ok ? Result : "Error";
        }
        #endregion

        #region 数据协议命令2 执行SQL
        /// <summary>
        /// args are applied with string.Format only when present, so SQL without args may contain
        /// literal braces. Example: Execute("delete from t where id={0}", 5) sends "delete from t
        /// where id=5". On success Result is parsed with int.Parse, which throws on non-numeric
        /// text; on failure the method returns -1.
        /// </summary>
        public int Execute(string format, params object[] args)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = args != null && args.Length > 0 ? string.Format(format, args) : format;
            return ForestGetString("Execute", dic) ? int.Parse(Result) : -1;
        }

        /// <summary>
        /// Maps the boolean result to 0 for success and -1 for failure.
        /// </summary>
        public int ExecuteProc(string ls_sql)
        {
            bool ok = ExecuteProc(ls_sql, Database);
            return ok ? 0 : -1;
        }

        public bool ExecuteProc(string ls_sql, string as_database)
        {
            return ExecuteProc(ls_sql, as_database, string.Empty);
        }

        public bool ExecuteProc(string ls_sql, string as_database, string window_name)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = ls_sql;
            dic["db"] = as_database;
            dic["window_name"] = window_name;
            return ForestGetString("ExecuteProc", dic);
        }

        /// <summary>
        /// The procedure parameters are sent as JSON under parm, against the connection's Database,
        /// and the result is 0 or -1.
        /// </summary>
        public int ExecuteProc(string proc, g.xdic rq)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = proc;
            dic["db"] = Database;
            dic["parm"] = g.xjson.to_string(rq);
            bool ok = ForestGetString("ExecuteProc", dic);
            return ok ? 0 : -1;
        }

        /// <summary>
        /// With one string argument, C# picks this overload over the params version.
        /// ExecuteSQL(sql, "x") with two strings picks the database overload, so formatting through
        /// the params version needs a non-string or an extra argument.
        /// </summary>
        public bool ExecuteSQL(string ls_sql)
        {
            return ExecuteSQL(ls_sql, Database);
        }

        /// <summary>
        /// Uses PostRequest and judges success by IsCompleted being positive, returning 0 or -1;
        /// the reply text is discarded.
        /// </summary>
        public int ExecuteSQL(string format, params object[] args)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = args != null && args.Length > 0 ? string.Format(format, args) : format;
            PostRequest("ExecuteSQL", dic);
            return IsCompleted > 0 ? 0 : -1;
        }

        public bool ExecuteSQL(string as_sql, string as_database)
        {
            return ExecuteSQL(as_sql, as_database, string.Empty);
        }

        public bool ExecuteSQL(string ls_sql, string as_database, string ls_window_name)
        {
            return ExecuteSQL(ls_sql, as_database, ls_window_name, "NO");
        }

        public bool ExecuteSQL(string ls_sql, string as_database, string ls_window_name, string as_trans)
        {
            g.xdicstring dic = NewRequestDic();
            string trace = string.Empty;
            dic["sql"] = ls_sql;
            // An empty database falls back to the connection's Database. transaction is YES when
            // called through ExecuteSQLTransaction and NO otherwise.
            dic["db"] = string.IsNullOrEmpty(as_database) ? Database : as_database;
            dic["window"] = ls_window_name;
            dic["transaction"] = as_trans;
            bool ok = ForestGetString("ExecuteSQL", dic);
            // SQL syntax errors, found by the phrase in ErrorMessage at a position after 0, get
            // extra diagnostics. The current call stack is formatted frame by frame, a timestamped
            // file under logs receives the ex details plus the SQL, and the SQL and stack are
            // saved through xerr. Errors while writing the log file are ignored.
            if (!ok && ErrorMessage.IndexOf("your SQL syntax") > 0) {
                StackFrame[] frames = new StackTrace().GetFrames();
                foreach (StackFrame frame in frames) {
                    trace += string.Format("{0} {1} {2} {3}\r\n", frame.GetFileName(), frame.GetFileLineNumber(), frame.GetFileColumnNumber(), frame.GetMethod().ToString());
                }
                try {
                    File.WriteAllText(NoName.ApplicationPath + "\\logs\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt", ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.GetBaseException().Message + "\r\n\r\n" + ex.GetBaseException().StackTrace + "\r\n\r\n" + ls_sql);
                } catch {
                }
                g.xerr.save_exception(new Exception("sqlerr:\r\n" + ls_sql + "\r\n" + trace));
            }
            return ok;
        }

        /// <summary>
        /// Returns the PostRequest reply parsed as an int; non-numeric text makes int.Parse throw.
        /// </summary>
        public int ExecuteTransaction(string sql)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = sql;
            string response = PostRequest("ExecuteTransaction", dic);
            return int.Parse(response);
        }

        public List<g.xdic> GetProcJson(string ls_sql)
        {
            return GetProcJson(ls_sql, string.Empty);
        }

        public List<g.xdic> GetProcJson(string ls_sql, string ls_window_name)
        {
            return GetProcJson(ls_sql, ls_window_name, Database);
        }

        public List<g.xdic> GetProcJson(string ls_sql, string ls_window_name, string as_database)
        {
            List<g.xdic> list = new List<g.xdic>();
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = ls_sql;
            dic["db"] = string.IsNullOrEmpty(as_database) ? Database : as_database;
            dic["window"] = ls_window_name;
            // Throws with ErrorMessage on failure instead of returning an empty list.
            if (!ForestGetString("GetProcJson", dic)) throw new Exception(ErrorMessage);
            string json = Result;
            if (json != string.Empty) {
                // A single-object reply is wrapped into an array, so {"a":1} becomes [{"a":1}] and
                // one row is read the same way as many. Elements that aren't objects are added as
                // null.
                if (!json.StartsWith("[")) json = "[" + json + "]";
                foreach (object row in g.xjson.to_list(json)) {
                    list.Add(row as g.xdic);
                }
            }
            return list;
        }

        /// <summary>
        /// Prefixes execute when it is missing, so "p_list" becomes "execute p_list ". parm is sent
        /// as JSON with ParmType none, and querytype is copied from parm.
        /// </summary>
        public List<g.xdic> GetProcJson(string ls_proc, g.xdic parm)
        {
            List<g.xdic> list = new List<g.xdic>();
            g.xdicstring dic = NewRequestDic();
            if (!ls_proc.StartsWith("execute ")) dic["sql"] = "execute " + ls_proc + " ";
            else dic["sql"] = ls_proc + " ";
            dic["querytype"] = parm.GetString("querytype");
            dic["ParmType"] = "none";
            dic["parm"] = g.xjson.to_string(parm);
            if (!ForestGetString("GetProcJson", dic)) throw new Exception(ErrorMessage);
            string json = Result;
            if (json != string.Empty) {
                if (!json.StartsWith("[")) json = "[" + json + "]";
                foreach (object row in g.xjson.to_list(json)) {
                    list.Add(row as g.xdic);
                }
            }
            return list;
        }

        public string GetProcResult(string ls_sql)
        {
            return GetProcResult(ls_sql, Database, "");
        }

        public string GetProcResult(string ls_sql, string as_database)
        {
            return GetProcResult(ls_sql, as_database, "");
        }

        /// <summary>
        /// An empty database falls back to Database. Returns Result whether or not the call
        /// succeeded.
        /// </summary>
        public string GetProcResult(string ls_sql, string as_database, string as_window)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = ls_sql;
            dic["db"] = string.IsNullOrEmpty(as_database) ? Database : as_database;
            dic["window"] = as_window;
            ForestGetString("GetProcResult", dic);
            return Result;
        }

        /// <summary>
        /// Always adds the execute prefix, so a name that already starts with execute gets it
        /// twice. Throws with ErrorMessage on failure.
        /// </summary>
        public string GetProcResult(string ls_proc, g.xdic parm)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = "execute " + ls_proc + " ";
            dic["parmType"] = "json";
            dic["parm"] = g.xjson.to_string(parm);
            if (!ForestGetString("GetProcResult", dic)) throw new Exception(ErrorMessage);
            return Result;
        }

        public string GetQueryResult(g.xdic rq)
        {
            g.xdicstring dic = NewRequestDic();
            dic["data"] = g.xjson.to_string(rq);
            ForestGetString("GetQueryResult", dic);
            return Result;
        }

        public string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm)
        {
            return GetRetrieveFile(as_window_name, as_Library, as_dwname, as_database, as_parm, "");
        }

        /// <summary>
        /// The fields are built in a full request dictionary of their own and nested as JSON under
        /// data in the outer one, so the common fields appear twice. The default target is a
        /// tick-stamped .psr file under RepoPrint, and that path is returned even if the request or
        /// download failed.
        /// </summary>
        public string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm, string as_target_file = "")
        {
            if (as_target_file == string.Empty) as_target_file = NoName.ApplicationPath + "\\RepoPrint\\" + DateTime.Now.Ticks.ToString() + ".psr";
            string printPath = NoName.ApplicationPath + "\\RepoPrint";
            if (!Directory.Exists(printPath)) Directory.CreateDirectory(printPath);
            g.xdicstring data = NewRequestDic();
            data["window"] = as_window_name;
            data["Library"] = as_Library;
            data["dwobject"] = as_dwname;
            data["db"] = string.IsNullOrEmpty(as_database) ? Database : as_database;
            data["corpid"] = corpid;
            data["Parm"] = as_parm;
            g.xdicstring dic = NewRequestDic();
            dic["data"] = g.xjson.to_string(data);
            if (ForestGetString("GetRetrieveFile", dic)) GetFile(Result, as_target_file);
            return as_target_file;
        }

        /// <summary>
        /// Same target handling, but the fields go directly into the request and rq is serialised
        /// as Parm.
        /// </summary>
        public string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, g.xdic rq)
        {
            string targetFile = NoName.ApplicationPath + "\\RepoPrint\\" + DateTime.Now.Ticks.ToString() + ".psr";
            string printPath = NoName.ApplicationPath + "\\RepoPrint";
            if (!Directory.Exists(printPath)) Directory.CreateDirectory(printPath);
            g.xdicstring dic = NewRequestDic();
            dic["window"] = as_window_name;
            dic["Library"] = as_Library;
            dic["dwobject"] = as_dwname;
            dic["db"] = string.IsNullOrEmpty(as_database) ? Database : as_database;
            dic["corpid"] = corpid;
            dic["Parm"] = g.xjson.to_string(rq);
            if (ForestGetString("GetRetrieveFile", dic)) GetFile(Result, targetFile);
            return targetFile;
        }

        /// <summary>
        /// These defaults pass an empty title, length 0 and the connection's Database; the full
        /// overload returns empty text on failure.
        /// </summary>
        public string GetServerBillid(string ls_Corpid, string ls_bill_code)
        {
            return GetServerBillid(ls_Corpid, ls_bill_code, "", 0, Database);
        }

        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title)
        {
            return GetServerBillid(ls_Corpid, ls_bill_code, ls_code_title, 0, Database);
        }

        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len)
        {
            return GetServerBillid(ls_Corpid, ls_bill_code, ls_code_title, li_bill_len, Database);
        }

        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len, string as_database)
        {
            g.xdicstring dic = NewRequestDic();
            dic["corpid"] = ls_Corpid;
            dic["bill_code"] = ls_bill_code;
            dic["bill_title"] = ls_code_title;
            dic["bill_len"] = li_bill_len.ToString();
            dic["db"] = as_database;
            bool ok = ForestGetString("GetServerBillid", dic);
            return ok ? Result : string.Empty;
        }

        /// <summary>
        /// ReturnType comes from the second extra argument when at least two are given. The reply
        /// must be a JSON array of objects, or the conversion throws.
        /// </summary>
        public List<g.xdic> GetSQLJSon(string sql, params object[] args)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = sql;
            dic["ReturnType"] = args.Length >= 2 ? args[1] as string : "";
            string json = PostRequest("GetSQLJSon", dic);
            return (g.xjson.to_object(json) as object[]).Cast<g.xdic>().ToList();
        }

        /// <summary>
        /// Only sql is sent, and the PostRequest reply text is returned directly.
        /// </summary>
        public string GetSQLResult(string sql, params object[] args)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = sql;
            return PostRequest("GetSQLResult", dic);
        }

        public string GetString(string sql, params object[] args)
        {
            g.xdicstring dic = NewRequestDic();
            dic["sql"] = sql;
            return PostRequest("GetString", dic);
        }

        public bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_billid)
        {
            return PrintBill(ls_window_name, ls_tbname, ls_dataobjects, "", ls_billid);
        }

        public bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_corpid, string ls_billid)
        {
            return PrintBill(ls_window_name, ls_tbname, ls_dataobjects, ls_corpid, ls_billid, Database);
        }

        /// <summary>
        /// The local file is named after the bill id under RepoPrint, so printing the same bill
        /// again uses the same path. Returns true only when both the request and the download
        /// succeed.
        /// </summary>
        public bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_corpid, string ls_billid, string as_database)
        {
            string targetFile = NoName.ApplicationPath + "\\RepoPrint\\" + ls_billid + ".psr";
            string printPath = NoName.ApplicationPath + "\\RepoPrint";
            if (!Directory.Exists(printPath)) Directory.CreateDirectory(printPath);
            g.xdicstring dic = NewRequestDic();
            dic["window"] = ls_window_name;
            dic["tbname"] = ls_tbname;
            dic["dwobject"] = ls_dataobjects;
            dic["db"] = string.IsNullOrEmpty(as_database) ? Database : as_database;
            dic["corpid"] = ls_corpid;
            dic["billid"] = ls_billid;
            bool ok = ForestGetString("PrintBill", dic);
            if (ok) ok = GetFile(Result, targetFile);
            return ok;
        }
        #endregion

        #region 通讯

        /// <summary>
        /// Uploads through the three-argument overload, with an empty second argument and a null
        /// third.
        /// </summary>
        public bool UploadFile(string filename)
        {
            return this.UploadFile(filename, string.Empty, null);
        }

        #endregion
    }
}
