using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Jalmevik;
using Jalmevik.Forest;
using MySql.Data.MySqlClient;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>
    /// Tiger.exe started the way its users start it (mono Tiger.exe, Tiger.ini beside it) on a loopback port, against the
    /// MariaDB named by TIGER_DB_HOST/PORT/USER/PASS, serving a company of its own (unpointx.system_config, db&lt;corpid&gt;).
    /// </summary>
    public class TigerProcess : IDisposable
    {
        static string env(string name, string def) => Environment.GetEnvironmentVariable(name) is string s && s != "" ? s : def;
        public string Corpid { get; private set; } = NewCorpid();
        static string NewCorpid() => "9" + new Random(Guid.NewGuid().GetHashCode()).Next(100000).ToString("D5");
        public readonly int Port = FreePort();
        readonly string host = env("TIGER_DB_HOST", "127.0.0.1"), dbport = env("TIGER_DB_PORT", "3306"), root;
        string user = env("TIGER_DB_USER", "root"), pass = env("TIGER_DB_PASS", "");
        readonly string dir = Path.Combine(Path.GetTempPath(), "tiger_s" + Guid.NewGuid().ToString("N"));
        /// <summary>The folder Tiger.exe runs in (Tiger.ini beside it).</summary>
        public string Folder => dir;
        Process proc;
        StandInProcess own;

        static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        readonly bool withDb;
        static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

        /// <summary>withDb: the schema unpointx from db/unpointx.sql, a company of its own in it, and db&lt;corpid&gt;.</summary>
        public TigerProcess(bool withDb = true)
        {
            this.withDb = withDb;
            root = $"Server={host};Port={dbport};User ID={user};Password={pass}";
            if (!withDb) return;
            if (pass == "")
            {
                // an empty LogPass in the ini means "the default password" to SQLDbConnection
                foreach (string h in new[] { "%", "localhost", "127.0.0.1" })
                    Run($"create user if not exists 'tiger_t'@'{h}' identified by 'tiger_t'; grant all privileges on *.* to 'tiger_t'@'{h}'");
                user = pass = "tiger_t";
            }
            Run(File.ReadAllText(Path.Combine(Path.GetDirectoryName(SourceFile()), "../../db/unpointx.sql")));
            for (; ; Corpid = NewCorpid())	// a company no other test has
                try { Run($"create database db{Corpid} default character set gbk collate gbk_chinese_ci"); break; }
                catch (MySqlException e) when (e.Number == 1007) { }
            var load = Process.Start(new ProcessStartInfo("bash", $"-c \"mariadb -h{host} -P{dbport} -u{user} --password={pass} db{Corpid} < ../../db/corp.sql\"")
                { WorkingDirectory = Path.GetDirectoryName(SourceFile()), UseShellExecute = false });
            load.WaitForExit();
            Run($@"insert into db{Corpid}.system_config(corpid,code,status,message) values('{Corpid}','MS',1,'0001');
insert into db{Corpid}.sys_organ(corpid,code,name,centerid,state) values('{Corpid}','0001','总店','','正常');
insert into unpointx.system_config(corpid,code,status,message) values('{Corpid}','CORPID',1,'{Corpid}');");	// served once its database is whole
        }

        /// <summary>temp beside Tiger.exe, and Temp a link to it: the code writes both Temp\ and temp\, one folder on
        /// Windows; MONO_IOMAP does not fold case.</summary>
        public static void MakeTemp(string dir)
        {
            Directory.CreateDirectory(Path.Combine(dir, "temp"));
            if (!Directory.Exists(Path.Combine(dir, "Temp"))) Process.Start("ln", $"-s temp {Path.Combine(dir, "Temp")}").WaitForExit();
        }

        /// <summary>Starts Tiger.exe in a folder of its own, its outside calls sent to standIn (else to a stand-in of its own);
        /// dbPort other than the server's gives a service that cannot connect.</summary>
        public void Start(string dbPort = null, string standIn = null)
        {
            MakeTemp(dir);
            foreach (string f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (f.EndsWith(".dll") || f.EndsWith(".so") || Path.GetFileName(f).StartsWith("Tiger.exe")) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(dir, "Tiger.ini"), $"[Main]\r\nDBMS=MariaDB\r\nServerName={host}\r\nPort={dbPort ?? dbport}\r\nLogid={user}\r\nLogPass={pass}\r\nDatabase=unpointx\r\ncorpid={Corpid}\r\nListenPort={Port}\r\n");
            var psi = new ProcessStartInfo("mono", "Tiger.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables[n_httpobject.StandInSetting] = standIn ?? (own = new StandInProcess()).Url;
            proc = Process.Start(psi);
            proc.OutputDataReceived += (s, e) => { };
            proc.BeginOutputReadLine();
            for (int i = 0; i < 120; i++)
            {
                try
                {
                    // up once the service list is read (or, without a database, once the refusal is answered)
                    var r = Post("/Server/Token/TestHome");
                    if (r.Item2.Contains("organ:0001") || dbPort != null && r.Item2.Contains("ServerWarningException")) return;
                }
                catch (WebException) { }
                Thread.Sleep(500);
            }
            proc.Kill();
            own?.Dispose();
            throw new TimeoutException("Tiger did not start");
        }

        /// <summary>Polls until the condition holds (e.g. the timer ReadServiceToken, 3 s after start, has read sys_token).</summary>
        public static void Until(Func<bool> done, string what, int seconds = 60)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !done(); Thread.Sleep(250))
                if (DateTime.Now > end) throw new TimeoutException(what);
        }

        public Tuple<int, string> Post(string path, string form = "")
        {
            var req = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{Port}{path}");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            byte[] b = Encoding.UTF8.GetBytes(form);
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            HttpWebResponse rsp;
            try { rsp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response is HttpWebResponse) { rsp = (HttpWebResponse)e.Response; }
            using (rsp)
            using (var sr = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
                return Tuple.Create((int)rsp.StatusCode, sr.ReadToEnd());
        }

        public void Run(string sql)
        {
            using (var c = new MySqlConnection(root))
            {
                c.Open();
                new MySqlCommand(sql, c).ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            try { proc?.Kill(); proc?.WaitForExit(5000); } catch { }
            own?.Dispose();
            if (withDb) Run($@"delete from unpointx.system_config where corpid='{Corpid}' or code='CORPID' and message='{Corpid}';
delete from unpointx.sys_token where corpid='{Corpid}'; delete from unpointx.sys_backup where corpid='{Corpid}'; drop database db{Corpid}");
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}
