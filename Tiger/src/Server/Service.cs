/*
 * Schedules and runs database backups for this service. BackupTimer reads an interval from
 * Backup.ini and registers BackupTimerWrapper, plus a DBMS dump timer for the "tiger" module;
 * neither is registered on a computer listed in DevelopmentComputer. BackupTimerWrapper reads the
 * module's own .ini to choose a path. For Tero/HTTP connections it hands the whole job to an
 * incremental backup. Otherwise, for each organ, it rotates numbered backup folders, builds a
 * batch of bcp or mysqldump commands (or dumps directly through dump_mysql_database), runs that
 * batch, and records the result in unpointx.sys_backup. The small static helpers escape values for
 * SQL literals and quote them for batch-file arguments.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using Jalmevik.Forest;
using Jalmevik.Mass;

namespace Server
{
    internal partial class Service : UnimassService<ForestServer<Token>>
    {

        /// <summary>
        /// Binds to the Win32 SetThreadExecutionState export in kernel32, taking the ExecutionFlag
        /// set and returning the previous state as a uint.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
        static extern uint SetThreadExecutionState(ExecutionFlag flags);

        /// <summary>
        /// Registers the backup timers. The computer check is a case-insensitive substring test, so
        /// any machine whose name appears anywhere inside DevelopmentComputer gets no timers at
        /// all.
        /// </summary>
        protected void BackupTimer()
        {
            string iniFile = string.Empty;
            int timer = 30;
            var op = null as OptionCarry;
            iniFile = Jalmevik.NoName.ApplicationPath + @"\Backup.ini";
            op = new OptionCarry(iniFile);
            // Timer is multiplied by 60 when it is passed to StartTimer, so the default 360
            // becomes 21600.
            timer = op.GetInt32(@"Main", "Timer", 360);
            if (((base_function.DevelopmentComputer.ToLower().IndexOf(base_function.GetLocalComputerName().ToLower()) < 0)))
            {
                MassTimer.StartTimer(new MassTimer.TimerRouter(this.BackupTimerWrapper), 60 * timer, 0);
            }
            // The DBMS dump timer needs both conditions: a non-development machine and a module
            // file named "tiger", compared case-insensitively.
            if ((base_function.DevelopmentComputer.ToLower().IndexOf(base_function.GetLocalComputerName().ToLower()) < 0) && (Jalmevik.NoName.ModuleFileName.ToLower() == "tiger"))
            {
                MassTimer.StartTimer(new MassTimer.TimerRouter(this.DBMSDumpTimer), 10800, 0);
            }
        }

        private void send(string text)
        {
        }

        /// <summary>
        /// Makes a value usable inside a single-quoted SQL literal by doubling backslashes and
        /// single quotes. For example O'Brien\x becomes O''Brien\\x, and null becomes an empty
        /// string.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? string.Empty : value.Replace(@"\", @"\\").Replace("'", "''");
        }

        /// <summary>
        /// Wraps a value in double quotes for a batch file and doubles each % so cmd does not
        /// expand it as a variable, e.g. 50%off becomes "50%%off". Callers check
        /// CanQuoteBatchArgument first, and a null value throws here.
        /// </summary>
        private static string QuoteBatchArgument(string value)
        {
            return "\"" + value.Replace("%", "%%") + "\"";
        }

        /// <summary>
        /// Returns false when the value contains a double quote, CR or LF. Any of these would end
        /// the quoted argument or split the batch line, so such databases and tables are skipped.
        /// </summary>
        private static bool CanQuoteBatchArgument(string value)
        {
            return value.IndexOfAny(new char[] { '"', '\r', '\n' }) < 0;
        }

        /// <summary>
        /// Timer callback that does the real backup work. Outside the "backup" module it returns at
        /// once from 03:00 to 21:59, so only the night hours produce backups. All settings come
        /// from the .ini file named after the module, and the sys_config values DataHost, Organ and
        /// CorpID are also read.
        /// </summary>
        [MassTimer(TraverseCorp = false)]
        protected void BackupTimerWrapper(g.xdic cfg)
        {
            string iniFile = string.Empty;
            string organ = string.Empty;
            string dbms = string.Empty;
            int backNum = 30;//最多备份的天数
            var op = null as OptionCarry;
            SQLDbConnection con = new SQLDbConnection();
            TeroConnection httpCon = new TeroConnection();
            string[] array;
            string sql = string.Empty;
            System.Data.IDataReader tbl = null;
            string builder = string.Empty;
            string builder1 = string.Empty;
            string synItem = string.Empty;
            int index = 0;
            Int64 freeSize = 0;
            string driver = @"D";
            string syntax = string.Empty;

            string organName = string.Empty;
            string pathItem = string.Empty;
            string programHome = string.Empty;
            string backupList = string.Empty;
            string backupHome = string.Empty;
            string excludeTables = string.Empty;
            string condition = string.Empty;
            string computerName = base_function.GetLocalComputerName();
            string batchProgram = string.Empty;
            string batchFile = string.Empty;
            string tableName = string.Empty;
            System.Text.StringBuilder cmd = new System.Text.StringBuilder();
            System.Diagnostics.Process process = null;

            string server = string.Empty;
            int port = 7299;
            int colon = 0;
            string portText = "";

            Console.WriteLine("start backup........");

            // 凌晨执行备份数据,其他时间直接退出
            if (Jalmevik.NoName.ModuleFileName.ToLower() != ("backup") && DateTime.Now.Hour >= 3 && DateTime.Now.Hour < 22)
                return;

            // This is the module-specific .ini, not the Backup.ini read by BackupTimer. The
            // fallback branch in the organ loop rebuilds the same path.
            iniFile = Jalmevik.NoName.ApplicationPath + @"\" + Jalmevik.NoName.ModuleFileName + ".ini";
            op = new OptionCarry(iniFile);
            dbms = op.GetString(@"Main", "DBMS");
            syntax = op.GetString(@"Main", "Syntax");
            organ = op.GetString(@"Main", "ServerList");
            backNum = op.GetInt32(@"Main", "BackNum", 30);
            backupHome = op.GetString(@"Main", "BackupHome");
            programHome = op.GetString("Main", "ProgramHome");
            backupList = op.GetString("Main", "BackupList");
            excludeTables = op.GetString("Main", "ExcludeTable");
            // An empty BackupHome puts the data folders under the application directory.
            if (backupHome == string.Empty)
                backupHome = Jalmevik.NoName.ApplicationPath;

            // The Tero/HTTP branch ignores BackNum, ServerList and folder rotation. It maps port
            // 3306 to 7295, reads CORPID, selects database "db" plus that value, and passes "ALL"
            // to BackupByIncrement. A failure is logged and then rethrown to the timer.
            if ((dbms == "HttpConnection") || ((dbms.ToLower()) == "httpconnection") || (dbms == "TeroConnection") || ((dbms.ToLower()) == "teroconnection"))
            {
                TeroConnection httpCon1 = new TeroConnection();
                httpCon1.Connect(op.GetString(@"Main", "Server") + ":" + (op.GetString(@"Main", "Port") == @"3306" ? @"7295" : op.GetString(@"Main", "Port")));
                sql = @"select message from unpointx.system_config where code='CORPID'";
                var corp_label = httpCon1.GetString(sql);
                httpCon1.Database = @"db" + corp_label;
                httpCon1.Open();

                try
                {
                    BackupByIncrement(httpCon1, @"ALL");
                }
                catch (System.Exception ex)
                {
                    g.xerr.save_exception(ex);
                    throw ex;
                }
            }
            else
            {
                // A BackNum of zero or less disables the folder-based backup entirely.
                if (backNum <= 0)
                    return;
                // The drive letter is the first character of the application path; it is only used
                // for the free-space check during rotation.
                driver = Jalmevik.NoName.ApplicationPath.Substring(0, 1);
                array = organ.Split(new char[] { ',' });
                server = sys_config["DataHost"];
                if (server.IndexOf(":") > 0)
                {
                    colon = server.IndexOf(":");
                    portText = server.Substring(colon + 1);
                    server = server.Substring(0, colon);
                    if (base_function.IsNumber(portText))
                        port = int.Parse(portText);
                }
                // A failed connection to the data host is ignored; the record is only sent there
                // when IsConnected reports true.
                try
                {
                    httpCon.Open(server, port.ToString());
                }
                catch
                {
                }

                // One pass per entry of ServerList. An empty list still splits into one empty
                // item, so the loop runs once and uses the fallback below.
                foreach (string organItem in array)
                {
                    try
                    {
                        // Without a usable ServerList or .ini file, the organ comes from
                        // sys_config and the connection uses the Main section. An empty organ
                        // there ends the whole loop, while an empty list entry in the else branch
                        // only skips that entry.
                        if (organ == string.Empty || !File.Exists(iniFile) || organ == ",")
                        {
                            iniFile = Jalmevik.NoName.ApplicationPath + @"\" + Jalmevik.NoName.ModuleFileName + ".ini";
                            organName = sys_config["Organ"];
                            if (organName == string.Empty)
                                break;
                            con.Close();
                            con.Open(iniFile, "Main");
                        }
                        else
                        {
                            organName = organItem;
                            if (organName == string.Empty)
                                continue;
                            con.Close();
                            con.Open(iniFile, organName);
                        }

                        // Picks the query that lists the databases to back up. "syc" takes every
                        // non-system database from master..sysdatabases. Every other DBMS filters
                        // sysdatabases by exclusion or by the BackupList.
                        switch (dbms.ToLower())
                        {
                            case "syc":
                                {
                                    sql = "select name from master..sysdatabases where name not in ('master','model','sybsystemdb','sybsystemprocs','tempdb')";
                                    break;
                                }
                            default:
                                {
                                    // If the server's process list shows a running statement
                                    // containing "* from `", this organ is skipped. The continue
                                    // still passes through the finally block, so the connection is
                                    // closed.
                                    sql = "select * from `information_schema`.`PROCESSLIST` where info like '%* from `%' and info not like '%select * from `infor%';";
                                    if (con.Exists(sql))
                                        continue;
                                    // BackupList membership is tested by wrapping both sides in
                                    // commas. For example, BackupList "a,b" gives ',a,b,' like
                                    // '%,a,%', so "a" matches but "ab" does not.
                                    if (backupList == string.Empty)
                                        condition = " name not in ('information_schema','mysql','performance_schema','test') ";
                                    else
                                        condition = string.Format(" ',{0},' like concat('%,', name ,',%') ", EscapeLiteral(backupList));
                                    sql = "select name from sysdatabases where" + condition;
                                    break;
                                }
                        }

                        send(backupHome + " " + organName);

                        // Rotates the folders data1..dataN, where N = BackNum, walking from the
                        // top down. For BackNum 3: index 2 deletes data3 and moves data2 to data3,
                        // then index 1 deletes data2 and moves data1 to data2. This leaves data1
                        // free for tonight's backup.
                        index = backNum - 1;
                        while (index >= 1)
                        {
                            builder = backupHome + @"\data\{organ}\data" + (index + 1).ToString();
                            // The {organ} placeholder is replaced case-insensitively with the
                            // organ name to give that organ's own folder tree.
                            builder = Regex.Replace(builder, @"{organ}", organName, RegexOptions.IgnoreCase);
                            if (Directory.Exists(builder))
                                base_function.DeleteDirectory(builder);

                            builder1 = backupHome + @"\data\{organ}\data" + index.ToString();
                            builder1 = Regex.Replace(builder1, @"{organ}", organName, RegexOptions.IgnoreCase);
                            if (Directory.Exists(builder1))
                            {
                                freeSize = base_function.GetHardDiskFreeSpace(driver); //获取磁盘大小
                                send("disk is " + driver + @":" + freeSize.ToString());

                                // When free space on the drive is below 30000 (in whatever unit
                                // GetHardDiskFreeSpace returns), the folder being shifted is
                                // deleted instead of kept. A failed move is ignored and rotation
                                // continues.
                                if (freeSize < 30000)
                                {
                                    base_function.DeleteFile(builder1, "*.*");
                                    base_function.DeleteDirectory(builder1);
                                }
                                else
                                {
                                    try
                                    {
                                        Directory.Move(builder1, builder);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            index--;
                        }

                        // builder keeps this data1 path after the loop. The "aaa" case uses it as
                        // its output folder, and the sys_backup record stores it as the path.
                        builder = backupHome + @"\data\{organ}\data1";
                        builder = Regex.Replace(builder, @"{organ}", organName, RegexOptions.IgnoreCase);
                        if (!Directory.Exists(builder))
                            Directory.CreateDirectory(builder);

                        // The command buffer is cleared for each organ, so each batch file only
                        // holds commands for the current organ's databases.
                        cmd.Clear();
                        tbl = con.GetTableReader(sql);
                        while (tbl.Read())
                        {
                            synItem = tbl.GetString(0);

                            switch (dbms.ToLower())
                            {
                                case "syc":
                                    {
                                        if (!CanQuoteBatchArgument(synItem))
                                            break;
                                        // Lets the server generate one bcp out command per user
                                        // table, writing to data1\<database>\<table>.txt. Tables
                                        // whose names contain a double quote or %, or start with
                                        // "pb", are left out, and % in the database name is
                                        // doubled for the batch file.
                                        sql = string.Format(@"select '{6}bcp ""{7}..' + rtrim(name) + '"" out ""{0}\data\{5}\data1\{7}\' + rtrim(name) + '.txt"" -U {2} -P {3} -S {4} -c' from {1}..sysobjects where type='U' and name not like 'pb%' and charindex('""', name) = 0 and charindex('%', name) = 0 order by name asc"
                                            , backupHome, synItem, con.Logid, con.LogPass, con.Server, organName, programHome, synItem.Replace("%", "%%"));

                                        batchProgram = con.GetSQLResult(sql);
                                        // Prepends an md command for the database folder. Bare LF
                                        // line breaks become CRLF, and the collapse of \r\r\n
                                        // keeps lines that already ended in CRLF from gaining a
                                        // second CR.
                                        batchProgram = @"md " + QuoteBatchArgument(string.Format(@"{0}\data\{1}\data1\{2}", backupHome, organName, synItem)) + "\r\n" + batchProgram.Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");

                                        batchFile = Jalmevik.NoName.ApplicationPath + @"\Temp\backup.bat";

                                        cmd.AppendLine(batchProgram);
                                        break;
                                    }
                                // The "aaa" DBMS dumps each database straight to data1 as
                                // <database>-<yyyyMMddHHmmssfff>.sql, without a batch file, and
                                // prints the elapsed seconds.
                                case "aaa":
                                    {
                                        Stopwatch sw = new Stopwatch();
                                        sw.Start();
                                        dump_mysql_database(programHome, con.Server, int.Parse(con.Port), con.Logid, con.LogPass, synItem, builder, synItem + @"-" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + @".sql");
                                        sw.Stop();
                                        Console.WriteLine("completed @ {0} (s).", sw.ElapsedMilliseconds / 1000.0);
                                        break;
                                    }
                                default:
                                    {
                                        if (!CanQuoteBatchArgument(synItem))
                                            break;
                                        // Uses D:\MariaDB\bin when no ProgramHome is set. If
                                        // mysqldump.exe is not there, it switches to the
                                        // application's bin folder without checking that folder.
                                        if (programHome == string.Empty)
                                            programHome = @"D:\MariaDB\bin";
                                        pathItem = backupHome + @"\data\" + organName + @"\data1\" + synItem + @"\";
                                        if (!Directory.Exists(pathItem))
                                            Directory.CreateDirectory(pathItem);
                                        batchFile = programHome + @"\mysqldump.exe";
                                        if (!File.Exists(batchFile))
                                            programHome = Jalmevik.NoName.ApplicationPath + @"\bin";

                                        // Lists the database's base tables, leaving out those
                                        // named in ExcludeTable (matched with the same
                                        // comma-wrapping test). From 06:00 on, operator_log is
                                        // left out as well; before 06:00 the list only excludes an
                                        // empty name.
                                        sql = string.Format("select table_name from information_schema.TABLES sysobjects where table_schema='{0}' and table_type='BASE TABLE' and table_name not in ({1}) and ',{2},' not like concat('%,',table_name,',%') order by table_name", EscapeLiteral(synItem), DateTime.Now.Hour < 6 ? "''" : "'operator_log'", EscapeLiteral(excludeTables));
                                        using (var sqlList = con.GetTableReader(sql))
                                        {
                                            while (sqlList.Read())
                                            {
                                                tableName = sqlList.IsDBNull(0) ? string.Empty : sqlList.GetString(0);
                                                if (tableName == string.Empty || !CanQuoteBatchArgument(tableName)) continue;
                                                // The user and password are written as %1 and %2, so
                                                // they are not stored in the batch file. They are
                                                // supplied as the batch arguments when the process
                                                // starts below.
                                                batchProgram = string.Format(@"{0}\\mysqldump -h{2} -P{3} -u%1 -p%2 {1} {6}>{7}", programHome, QuoteBatchArgument(synItem), con.Server, con.Port, con.Logid, con.LogPass, QuoteBatchArgument(tableName), QuoteBatchArgument(pathItem + @"\" + tableName + ".sql"));
                                                cmd.AppendLine(batchProgram);
                                            }
                                        }
                                        batchFile = Jalmevik.NoName.ApplicationPath + @"\Temp\backup.bat";

                                        break;
                                    }
                            }
                        }
                        tbl.Close();

                        // The batch only runs when commands were added. The file is rewritten each
                        // time in Encoding.Default, then run hidden, and the loop waits for it to
                        // finish before moving on.
                        if (cmd.Length > 10)
                        {
                            if (File.Exists(batchFile))
                                File.Delete(batchFile);
                            File.WriteAllText(batchFile, cmd.ToString(), Encoding.Default);
                            process = new Process();
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            process.StartInfo.FileName = batchFile;
                            // These two arguments fill %1 and %2 in the mysqldump lines.
                            process.StartInfo.Arguments = con.Logid + @" " + con.LogPass;
                            process.Start();
                            process.WaitForExit();
                        }

                        // The path is stored with forward slashes in the backup record.
                        builder = builder.Replace(@"\", "/");

                        // Builds one backup record for the organ. The login, password and
                        // connection-string fields are deliberately written as empty strings.
                        g.xdic record = new g.xdic();
                        record["busdate"] = DateTime.Now;
                        record["corpid"] = sys_config["CorpID"];
                        record["organ"] = organName;
                        record["appname"] = Jalmevik.NoName.ModuleFileName;
                        record["workstation"] = computerName;
                        record["path"] = builder;
                        record["dbms"] = con.DBMS;
                        record["servername"] = con.Server;
                        record["Logid"] = "";
                        record["logpass"] = "";
                        record["connectionstring"] = "";
                        record["remark"] = "";
                        // The same statement goes to the data host first, if it connected, and
                        // then to the organ's own server. For "syc" that second copy has any now()
                        // replaced with getdate().
                        sql = ForestJson.to_sql(record, "unpointx.sys_backup", "", "busdate,corpid,organ,appname,workstation,path,dbms,servername,Logid,logpass,connectionstring,remark", "", ";", 0);
                        if (httpCon.IsConnected)
                            httpCon.ExecuteSQLTransaction(sql);
                        switch (dbms.ToLower())
                        {
                            case "syc":
                                sql = sql.Replace("now()", "getdate()");
                                break;
                        }
                        con.Execute(sql);
                    }
                    catch (System.Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        continue;
                    }
                    finally
                    {
                        if (tbl != null)
                        {
                            if (!tbl.IsClosed)
                            {
                                tbl.Close();
                                tbl = null;
                            }
                        }
                        con.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Dumps one whole database, including routines (-R) and events (-E), into a single UTF-8
        /// file. If the given folder does not exist, it tries D:\MariaDB\Bin, then the folder of a
        /// running mysqld process, and throws if neither is found. A given folder that exists is
        /// used without checking for mysqldump.exe.
        /// </summary>
        private static void dump_mysql_database(string MariaDBHome, string host, int port, string username, string password, string dbname, string outputdirpath, string outputfilename)
        {
            //MariaDbHome hack, any better/valid way to locate the binary
            String execHome = String.Empty;
            if (MariaDBHome == String.Empty || !Directory.Exists(MariaDBHome))
            {
                MariaDBHome = @"D:\MariaDB\Bin";
                String mysqldump = MariaDBHome + @"\mysqldump.exe";
                if (!File.Exists(mysqldump))
                {
                    Process[] AllProcess = Process.GetProcesses();
                    var proc = AllProcess.FirstOrDefault(px => px.ProcessName == "mysqld");
                    if (proc == null)
                        throw new Exception("mysql not found");

                    Console.WriteLine(proc.MainModule);
                    execHome = Path.GetDirectoryName(proc.MainModule.FileName);
                }
                else
                {
                    execHome = MariaDBHome;
                }
            }
            else
            {
                execHome = MariaDBHome;
            }

            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = Path.Combine(execHome, "mysqldump.exe");
            // The password is passed directly on the command line; no batch parameters are
            // involved here.
            psi.Arguments = "-h" + host + " -P" + port + " -u" + username + " -p" + password + " -R -E --skip-comments " + dbname;
            psi.UseShellExecute = false;

            // Standard output is read as UTF-8 and copied line by line into the file. The file is
            // opened with new UTF8Encoding(), which writes no byte-order mark.
            psi.RedirectStandardOutput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;

            System.Diagnostics.Process proc2 = new System.Diagnostics.Process();
            proc2.StartInfo = psi;
            proc2.Start();

            //创建数据库备份文件
            StreamWriter fout = new StreamWriter(Path.Combine(outputdirpath, outputfilename), false, new UTF8Encoding());
            string line = null;
            // ReadLine returns null only once mysqldump closes its output, so the loop ends when
            // the dump is complete. Standard error is not redirected.
            while ((line = proc2.StandardOutput.ReadLine()) != null)
            {
                fout.WriteLine(line);
            }
            fout.Close();
            proc2.Close();
        }
    }
}
