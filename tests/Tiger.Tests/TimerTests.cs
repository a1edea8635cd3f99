using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Mass;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>
    /// A company of its own (TigerProcess, not started) whose timers run in this process against MariaDB: Tiger.ini beside
    /// the loaded Tiger.exe, the service connection and the service list set up as Service.InitService sets them.
    /// </summary>
    public class TimerCorp : TigerProcess, IDisposable
    {
        /// <summary>
        /// Returns the variable's value, falling back to def when it is unset or empty;
        /// TIGER_DB_HOST set to "" still yields 127.0.0.1.
        /// </summary>
        internal static string env(string name, string def) => Environment.GetEnvironmentVariable(name) is string s && s != "" ? s : def;
        /// <summary>
        /// Target for the instance timers bound in Timer and for the non-public methods invoked by
        /// reflection (InitSystemConfig, BackupByIncrement).
        /// </summary>
        public readonly object Service = Activator.CreateInstance(typeof(Server.Service));
        /// <summary>
        /// Overwritten by the constructor and temporarily by the upper-server test, which puts
        /// Main() back in its finally block.
        /// </summary>
        public readonly string Ini = Path.Combine(NoName.ApplicationPath, "Tiger.ini");
        public readonly StandInProcess StandIn = new StandInProcess();

        /// <summary>[Main] of an ini for this company's service (tiger_t when the server's password is empty, as TigerProcess does).</summary>
        public string Main(string extra = "")
        {
            // With the defaults, root and an empty password, the empty-password branch below turns
            // both into tiger_t.
            string user = env("TIGER_DB_USER", "root"), pass = env("TIGER_DB_PASS", "");
            if (pass == "") user = pass = "tiger_t";
            // Lines are joined with CRLF and extra goes after corpid, so callers can add keys to
            // [Main] or open another section such as [ServerConfig]. Database is fixed to
            // unpointx; the company's own data lives in db plus Corpid.
            return $"[Main]\r\nDBMS=MariaDB\r\nServerName={env("TIGER_DB_HOST", "127.0.0.1")}\r\nPort={env("TIGER_DB_PORT", "3306")}\r\nLogid={user}\r\nLogPass={pass}\r\nDatabase=unpointx\r\ncorpid={Corpid}\r\n{extra}";
        }

        public TimerCorp()
        {
            Environment.SetEnvironmentVariable(n_httpobject.StandInSetting, StandIn.Url);	// the timers' outside calls
            File.WriteAllText(Ini, Main());
            // OptionCarry reads the file just written, so the write must come first.
            Server.Service.Options = new OptionCarry(Ini);
            // InitSystemConfig is a non-public instance method reached by reflection; if it is
            // renamed, GetMethod returns null and Invoke throws NullReferenceException.
            typeof(Server.Service).GetMethod("InitSystemConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Service, null);
            Server.Service._sqlcnn = new SQLDbConnection { iniFile = Ini };
            Server.Service._sqlcnn.Open();
            // Loads the service list with no company row, so Cfg can find this company afterwards.
            Timer("ReadServiceConfigTimerWrapper", null);
        }

        /// <summary>This company's row of the service list: what MassTimer passes as cfg.</summary>
        public xdic Cfg => Server.Service.__ServiceList.First(row => row.GetString("corpid") == Corpid);

        /// <summary>Runs a timer method through the delegate MassTimer invokes.</summary>
        public void Timer(string name, xdic cfg)
        {
            // Looks the method up by name and a single xdic parameter across every visibility and
            // both static and instance. Static methods are bound without a target, instance ones
            // to Service. An unknown name gives null here and a NullReferenceException on
            // m.IsStatic; a signature that does not match TimerRouter makes CreateDelegate throw.
            MethodInfo m = typeof(Server.Service).GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(xdic) }, null);
            ((MassTimer.TimerRouter)(m.IsStatic ? Delegate.CreateDelegate(typeof(MassTimer.TimerRouter), m) : Delegate.CreateDelegate(typeof(MassTimer.TimerRouter), Service, m)))(cfg);
        }

        public string Get(string sql)
        {
            // Works on a clone, so switching Database never touches the service's own connection;
            // the using block closes the clone.
            using (var c = Server.Service.sqlcnn.Clone() as SQLDbConnection)
            {
                // Chosen before Open, so the SQL runs unqualified against db plus Corpid; Get
                // returns the first value of the result as a string.
                c.Database = "db" + Corpid;
                c.Open();
                return c.GetString(sql);
            }
        }

        public new void Dispose()
        {
            Environment.SetEnvironmentVariable(n_httpobject.StandInSetting, null);
            StandIn.Dispose();
            base.Dispose();
        }
    }

    [Collection("n_httpobject stand-in setting")]   // TimerCorp sets the process-wide TIGER_HTTP_STANDIN
    public class TimerTests : IClassFixture<TimerCorp>
    {
        readonly TimerCorp c;
        /// <summary>
        /// The company's own database name, used to qualify SQL run through Run.
        /// </summary>
        string db => "db" + c.Corpid;

        public TimerTests(TimerCorp corp) { c = corp; }

        [Fact]
        public void Config_timers_refresh_the_service_list_tokens_settings_and_database_type()
        {
            // Seeds one token row and one per-organ setting in the shared unpointx schema, plus a
            // SendSMS config row in the company database.
            c.Run($@"insert into unpointx.sys_token(corpid,organ,type,appid) values('{c.Corpid}','0001','胖柚','a1');
insert into unpointx.system_config_fd(corpid,organ,code,message) values('{c.Corpid}','0001','PlateProvider','P1');
replace into {db}.system_config(corpid,code,status,message) values('{c.Corpid}','SendSMS',1,'提货卡消费')");
            xdic cfg = c.Cfg;
            c.Timer("ReadServiceToken", cfg);
            // __sys_token is keyed by corpid and holds an object[] of xdic rows.
            Assert.Contains(Server.Service.__sys_token[c.Corpid] as object[], row => (row as xdic).GetString("appid") == "a1");
            c.Timer("ReadSystemMessageTimerWrapper", cfg);
            // The message timer writes the rows both into the cfg row and into the flat sys_config
            // dictionary keyed by code.
            Assert.Contains(cfg["system_config"] as List<xdic>, row => row.GetString("message") == "提货卡消费");
            Assert.Equal("提货卡消费", Server.Service.sys_config["SendSMS"]);
            c.Timer("ReadUnpointConfig", cfg);
            Assert.Equal("P1", cfg.GetString("PlateProvider"));
            // the list is read again; the company keeps its row and what the timers keep in it
            c.Timer("ReadServiceConfigTimerWrapper", null);
            // Reloading the list keeps the very same xdic instance, so values earlier timers
            // stored in cfg survive a reload.
            Assert.Same(cfg, c.Cfg);
            c.Timer("DBMSProcessTimerWrapper", null);
            Assert.Equal("MariaDB", Server.Service.sys_config["DBMS"]);
        }

        [Fact]
        public void Data_timers_write_their_rows()
        {
            // The service's organ, stamped into ms_updown below so the auto-process sees today's
            // posting as its own.
            string organ = Server.Service.sys_config["organ"];
            // Worked numbers for the checks below. C1 sells 2 for 10, which gives sum_sell 10.
            // Receipt R2 covers C2 at 4 and 6; with one point per unit it earns 10, as does R1.
            // The purchase bill line gives amount 12, and account_prov gives sum_price 12. S1
            // falls due one second ago. The AutoAcc stamp is today at 00:00:01, with SELL_ACC at
            // 23:59:59.
            c.Run($@"use {db};
insert into sys_depart(corpid,code,name,organ,organ_code,nature,state) values('{c.Corpid}','01','食品部','0001','0001','M1','正常');
insert into commodity(corpid,code,name,sort,price,state) values('{c.Corpid}','C1','苹果','01',5,'正常'),('{c.Corpid}','C2','梨','01',3,'正常');
insert into sell_waste_day(code,amount,sum_sell,depart,type,selldate,posid,receid,receipt,card_face,kd) values('C1',2,10,'01','单品销售',now(),'01','网上商城','R1','V1','k1'),
 ('C2',1,4,'01','单品销售',now(),'01','网上商城','R2','V1','k2'),('C2',1,6,'01','单品销售',now(),'01','网上商城','R2','V1','k3');
insert into vip_cards(book_id,card_id,card_face) values('B1','I1','V1');
insert into vip_integral_set(sort,integral_line,integral) values('0',1,1);
replace into system_config(corpid,code,status,message) values('{c.Corpid}','eShopIntegral',1,'YES');
insert into billdata_fath(id,bill_type,organ,verifier) values('A1','商品进货申请','0001','u1');
insert into billdata_chi(id,code,amount) values('A1','C1',12);
insert into adjust_susp(corpid,id,busdate,state,susp_proc,type,kd) values('{c.Corpid}','S1',date_add(now(),interval -1 second),0,'up_accept_verify','verify','s1');
insert into account_card(book_id,card_id,kd,nature,money,state) values('B1','I1','AC1','00',100,1);
insert into vip_card_jns(book_id,card_id,billid,kd,money) values('B1','I1','SU1','J1',100);
insert into datachange_fath(corpid,id,recdate) values('{c.Corpid}','DC1',now());
insert into account_prov(accountdate,occur_sum,sum_price,kd) values(now(),10,12,'p1');
replace into system_config(corpid,code,status,message) values('{c.Corpid}','SELL_ACC',1,'23:59:59');
replace into ms_updown(type,depart,tbname,moditime) values('AutoAcc','{organ}','AutoAcc',date_format(now(),'%Y-%m-%d 00:00:01'));");
            // A report template for bill A1 under bill_print/db/A1, which the print-style timer is
            // expected to record as FastReport.
            string print = Path.Combine(NoName.ApplicationPath, "bill_print", db, "A1");
            Directory.CreateDirectory(print);
            File.WriteAllText(Path.Combine(print, "bill.frx"), "<Report/>");
            xdic cfg = c.Cfg;
            // The timers run in list order on the same cfg. The message timer comes first, so the
            // config rows seeded above are loaded before the others run.
            foreach (string t in new[] { "ReadSystemMessageTimerWrapper", "SetSystemPrintStyle", "SetCommoditySpellWrapper", "SuspProcessTimerWrapper", "GenerateSmartDataTimerWrapper",
                "SendapplyPlanTimeWrapper", "SendVipIntegralTimerWrapper", "UpdateTableInfo", "CardInfoCalculateTimerWrapper", "MaxsyncTimerWrapper", "SystemAutoProcessTimerWrapper" })
                c.Timer(t, cfg);
            // ServiceProcess is public static, so the target is null; its arguments are cfg, the
            // procedure name and bill SU1, which matches the vip_card_jns row.
            typeof(Server.Service).GetMethod("ServiceProcess").Invoke(null, new object[] { cfg, "up_supply_verify", "SU1" });
            Assert.Equal("FastReport", c.Get("select bill_type from system_dws where id='A1'"));
            // The spell column holds the initials of the name seeded for C1.
            Assert.Equal("pg", c.Get("select spell from commodity where code='C1'"));
            Assert.Equal("1", c.Get("select state from adjust_susp where id='S1'"));
            // Decimal columns come back as text with four places, hence 10.0000.
            Assert.Equal("10.0000", c.Get("select sum_sell from sell_info where code='C1'"));
            Assert.Equal("12.0000", c.Get("select amount from sendapply_data where code='C1'"));
            Assert.Equal("10.0000", c.Get("select integral from account_integral where kd='R1'"));
            Assert.Equal("10.0000", c.Get("select integral from account_integral where kd='R2'"));
            // sales were posted today already: the stamp stays and nothing is posted again before ACC_TIME
            Assert.Equal("00:00:01", c.Get("select date_format(moditime,'%H:%i:%s') from ms_updown where type='AutoAcc'"));
            Assert.Equal("12.0000", c.Get("select sum_price from table_info where tbname='account_prov'"));
            // The auto-process flag must be back to NO once the run ends.
            Assert.Equal("NO", Server.Service.sys_config["IsSystemAutoProcessRunning"]);
        }

        [Fact]
        public void Platform_timers_reach_the_stand_in()
        {
            // Seeds three platforms in eShopType, the data host and app keys, departments 02 and
            // 03 in organs 0001 and 0002, one sale in each, and tokens that carry platform URLs.
            c.Run($@"use {db};
replace into system_config(corpid,code,status,message) values('{c.Corpid}','eShopType',1,'正禾软件,合汇世纪,爱买特'),('{c.Corpid}','MisType',1,'正禾软件'),
  ('{c.Corpid}','wxid',1,'wx1'),('{c.Corpid}','DataHost',1,'dc.example:7299'),('{c.Corpid}','AppSecrect',1,'s1');
insert into sys_depart(corpid,code,name,organ,organ_code,nature,state) values('{c.Corpid}','02','仓库','0001','0001','M1','正常'),('{c.Corpid}','03','分店','0002','0002','M1','正常');
insert into commodity(corpid,code,name,sort,price,state) values('{c.Corpid}','C2','梨','01',5,'正常');
insert into sell_waste_day(code,amount,sum_sell,depart,type,selldate,posid,receipt,kd) values('C2',1,5,'02','单品销售',now(),'01','AM1','am1'),('C2',1,5,'03','单品销售',now(),'01','AM2','am2');
insert into unpointx.sys_token(corpid,organ,type,parm) values('{c.Corpid}','0001','合汇世纪','http://wms.example/api/'),('{c.Corpid}','0001','jalmevik.cc',''),('{c.Corpid}','0001','爱买特','http://amt.example/api');");
            // Reloads the service list and the tokens so the rows just seeded are in cfg and
            // __sys_token before the platform timers run.
            c.Timer("ReadServiceConfigTimerWrapper", null);
            xdic cfg = c.Cfg;
            c.Timer("ReadServiceToken", cfg);
            // Called before the timers, so the Requests read below reflect this test's calls.
            c.StandIn.Reset();
            TigerProcess.MakeTemp(NoName.ApplicationPath);	// 爱买特 keeps its SQL in Temp
            foreach (string t in new[] { "SendCommodityPriceTag", "eShopSendData", "SendInfoToWms", "ReadWxRechargeTimerWrapper", "UploadProviderInfoTimerWapper", "UpdateDynamicDNSTimerWrapper" })
                c.Timer(t, cfg);
            // Record.Exception swallows whatever this timer throws; only the request it makes is
            // checked.
            Record.Exception(() => c.Timer("SetInternetTimeWrapper", null));	// asks the time; the clock is set through kernel32
            string r = c.StandIn.Requests();
            // Each fragment must appear somewhere in the recorded request text.
            foreach (string call in new[] { "/Server/Token/ReceiveShopData", "dc.example:7299", "/api/infosp", "Action=GetRechargeList", "/v4_1/Service/SetUpdateCommodityInfo", "Action=DDNSUpdateIP", "www.baidu.com" })
                Assert.Contains(call, r);
            Assert.NotEqual("", c.Get("select moditime from ms_updown where type='SendPriceTag' and tbname='正禾软件'"));
            // 爱买特 takes the sales of the service's organ only
            Assert.Contains("orgOrderNo\\\":\\\"AM1", r);
            Assert.DoesNotContain("orgOrderNo\\\":\\\"AM2", r);
            Assert.NotEqual("", c.Get("select moditime from ms_updown where type='ReadWxRecharge'"));
            // 赢智通 refuses a product sent on its own (a merchant it does not know): the upload fails with its answer
            var yzt = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace("赢智通");
            // A token with an unknown Partnerid, built directly rather than through the timers.
            yzt.sys_token = new xdic("Partnerid", "other");
            Assert.Contains("商户不存在", Assert.ThrowsAny<Exception>(() => yzt.StartProcess("commodity_addtive", new[] { new xdic("code", "C2", "name", "梨") })).Message);
        }

        [Fact]
        public void Upper_server_timers_fetch_scripts_and_packages_and_back_up_by_increment()
        {
            // no [ServerConfig]: no upper server to ask
            Assert.Equal("服务器地址为空!", Assert.ThrowsAny<Exception>(() => c.Timer("GetDBUpdateScript", null)).Message);
            // A second company, started as the upper server. U1 is seeded before Start, and the
            // script and package files are placed in its folder for the timers to fetch.
            using (var up = new TigerProcess())
            {
                up.Run($"insert into db{up.Corpid}.commodity(code,name) values('U1','桃')");
                up.Start();
                Directory.CreateDirectory(Path.Combine(up.Folder, "sqlupdate"));
                File.WriteAllText(Path.Combine(up.Folder, "sqlupdate", "update20260101.suf"), "select 1;");
                Directory.CreateDirectory(Path.Combine(up.Folder, "UpgradeFiles"));
                File.WriteAllText(Path.Combine(up.Folder, "UpgradeFiles", "Tiger.zip"), "zip");
                // Points [ServerConfig] at the upper server's port; the finally block writes the
                // plain ini back.
                File.WriteAllText(c.Ini, c.Main($"[ServerConfig]\r\nServer=127.0.0.1\r\nPort={up.Port}\r\n"));
                try
                {
                    c.Timer("GetDBUpdateScript", null);
                    // The fetched script lands under the same relative path beside this
                    // application.
                    Assert.Equal("select 1;", File.ReadAllText(Path.Combine(NoName.ApplicationPath, "sqlupdate", "update20260101.suf")));
                    c.Timer("GetUpdatePackage", null);
                    Assert.Equal("zip", File.ReadAllText(Path.Combine(NoName.ApplicationPath, "Update", "Tiger.zip")));
                    // the upper server (a Tiger) takes the registration: the timer throws when it is refused
                    c.Timer("RegisterServiceInfo", c.Cfg);
                    using (var tero = new TeroConnection())
                    {
                        // Open must yield an access token before the backup call uses the
                        // connection.
                        tero.Open("127.0.0.1", up.Port);
                        Assert.NotNull(tero.access_token);
                        tero.Database = "db" + up.Corpid;
                        // BackupByIncrement is a non-public instance method; it takes the open
                        // connection and the scope ALL.
                        typeof(Server.Service).GetMethod("BackupByIncrement", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c.Service, new object[] { tero, "ALL" });
                    }
                    // The backup is logged in the shared sys_backup table with the
                    // incremental-backup remark prefix.
                    Assert.StartsWith("增量备份:", c.Get($"select remark from unpointx.sys_backup where corpid='{up.Corpid}'"));
                    // Single requires exactly one commodity.* file under data/db plus the upper
                    // corpid, and that file must hold U1.
                    Assert.Contains("U1", File.ReadAllText(Directory.GetFiles(Path.Combine(NoName.ApplicationPath, "data", "db" + up.Corpid), "commodity.*", SearchOption.AllDirectories).Single()));
                }
                finally
                {
                    File.WriteAllText(c.Ini, c.Main());
                }
            }
        }

        [Fact]
        public void Backup_module_builds_its_plan_from_the_database()
        {
            // the same program named backup backs up at any hour (Service.cs): its plan is Temp\backup.bat
            string dir = Path.Combine(Path.GetTempPath(), "tiger_b" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Temp"));
            // The dlls and Tiger.exe are copied as backup.exe, so the same program starts under
            // the name backup and reads backup.ini.
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tiger.exe"), Path.Combine(dir, "backup.exe"));
            // A free listen port, the company database as the only backup target, and BackNum 2.
            File.WriteAllText(Path.Combine(dir, "backup.ini"), c.Main($"ListenPort={Peer.FreePort()}\r\nBackupList={db}\r\nBackNum=2\r\n"));
            var psi = new ProcessStartInfo("mono", "backup.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables[n_httpobject.StandInSetting] = c.StandIn.Url;
            string bat = Path.Combine(dir, "Temp", "backup.bat");
            using (Process p = Process.Start(psi))
            {
                // Output is redirected and drained, so the child never blocks on a full pipe.
                p.OutputDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                // the plan is written line by line after the file appears
                for (int i = 0; i < 120 && !(File.Exists(bat) && File.ReadAllText(bat).Contains("\"commodity\">") && File.ReadAllText(bat).Contains("\"system_config\">")); i++) Thread.Sleep(250);
                p.Kill();
            }
            string plan = File.ReadAllText(bat);
            // %1 and %2 are the batch parameters left for user and password.
            Assert.Contains($"mysqldump -h{TimerCorp.env("TIGER_DB_HOST", "127.0.0.1")} -P{TimerCorp.env("TIGER_DB_PORT", "3306")} -u%1 -p%2 \"{db}\" \"system_config\">", plan);
            Assert.Contains("\"commodity\">", plan);
            // Cleanup is best effort; a locked file only leaves the folder behind.
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
