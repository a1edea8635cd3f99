/*
 * Accepts an authorized file upload over HTTP, verifies it and installs it under the application
 * folder. It also keeps an in-memory list of expiring API tokens issued against a fixed table of
 * app credentials. UpgradeFile reads a JSON header describing the file and checks the application
 * key and both the server's and the client's MAC. It streams the body to a temp file, checks its
 * md5, then moves it into the target folder. Targets containing "package" go into the shared
 * upgrade registry, which is saved as JSON. Targets containing "upgradefiles" are added to a
 * per-app zip under a lock.
 */
using Gob;
using Gob.Net;
using g;
using System;
using System.IO;
using Jalmevik.Forest;
using System.Collections.Generic;
using System.Threading;
using System.Data;
using System.Reflection;
using Jalmevik;
using System.Web;
using System.Collections.Concurrent;
using Ionic.Zip;

partial class Action : Broker
{
    public static Object __Locker__ = new object();

    internal static ConcurrentDictionary<string, object> __Heartbeat = new ConcurrentDictionary<string, object>();

    public string corpid = string.Empty;
    public string organ = string.Empty;

    public Jalmevik.FWS.fsession Session { get; } = new Jalmevik.FWS.fsession();
    public xdicstring sys_config = new xdicstring();
    public string uuid = string.Empty;
    public xdic cfg = null;
    private apitoken ApiToken = null;

    private static readonly Dictionary<string, MethodInfo> __api_methods = new Dictionary<string, MethodInfo>();
    private static object __uLocker = new object();
    internal static ConcurrentDictionary<string, object> __PayResult = new ConcurrentDictionary<string, object>();
    public static object __UpdataLocker = new object();
    private static object __UpgradeLocker = new object();

    [PublicCommand]
    public void UpgradeFile()
    {
        string ls_serverpath = string.Empty;
        string path = string.Empty;
        string mb = Request.Headers["X-File-Type"];  //ex: application/octet-stream
        string filedic = Request.Headers["X-File-Name"];  //ex: test.py, path
        //建立一个以路径和文件名组成的 xdic, 通过header传过来, 传过来的服务器会过滤大小写, 所以建议不要使用大小写混杂, 或者只用大写
        //linux客户端传过来的是中文会有乱码,建议使用json.loads(urllib.parse.unquote(r.headers["X-Filedic"])) 如果还是有乱码 则使用一个定长 头尾使用标志 中间base64可解决
        xdic dic = filedic.to_object() as xdic;
        string filepath = string.Empty;
        string appname = string.Empty;
        string ls_mac = string.Empty;
        string Client = string.Empty;
        // 检查授权
        Client = ",D8-5E-D3-7B-3B-04,18-31-BF-6D-35-30,4C-CC-6A-B4-A3-B4,E8-BF-B8-F0-58-CA,E8-BF-B8-F0-58-CE,";
        //授权认证
        if (dic.GetString("ApplicationKey") != Jalmevik.Forest.BaseConnection.ApplicationKey) throw new Jalmevik.ServerWarningException("未经授权的访问!");
        if (Client.IndexOf(Jalmevik.Forest.base_function.GetMac()) < 0) throw new Jalmevik.ServerWarningException("当前服务器不支持本项操作");

        ls_mac = dic.GetString("mac");
        ls_serverpath = dic.GetString("ServerPath");
        if (ls_serverpath == string.Empty) throw new Jalmevik.ServerWarningException("服务器目录未正确指定!");
        // The client MAC is wrapped in commas before the search, so it has to match a whole entry
        // of the list, and an empty mac is rejected before any search.
        if (ls_mac == string.Empty || Client.IndexOf("," + ls_mac + ",") < 0) throw new Exception("未授权的客户机访问");

        filepath = dic.GetString("path");
        if (filepath == string.Empty)
        {
            // Without a "path" value the target name falls back to the file-name part of "File",
            // so "C:\\a\\b\\test.py" gives "test.py".
            filepath = new System.IO.FileInfo(dic.GetString("File")).Name;
        }

        //检查应用程序名
        if (dic.GetString("appname") == string.Empty) throw new Exception("应用程序不能为空");
        ls_serverpath = Jalmevik.NoName.ApplicationPath + "\\" + ls_serverpath;
        // ServerPath is taken relative to the application folder, and IsWithinFolder resolves ".."
        // segments. A value such as "..\\x" therefore lands outside and is rejected before any
        // directory is created.
        if (!IsWithinFolder(Jalmevik.NoName.ApplicationPath, ls_serverpath)) throw new Jalmevik.ServerWarningException("服务器目录未正确指定!");
        if (!Directory.Exists(ls_serverpath)) Directory.CreateDirectory(ls_serverpath);

        //获取输入流（来自客户端上传的文件）
        filepath = ls_serverpath + "\\" + base_function.GetFileInfo(filepath).FileName;
        // The upload first lands in temp under the target name plus the current time to the
        // millisecond. The real target is only replaced after verification. OpenWrite does not
        // create the temp folder, so that folder must already exist.
        path = Jalmevik.NoName.ApplicationPath + "\\temp\\" + base_function.GetFileInfo(filepath).FileName + "." + DateTime.Now.ToString("yyyyMMddHHmmssfff");
        using (var fileStream = File.OpenWrite(path))
        {
            Request.InputStream.CopyTo(fileStream);
        }
        // The temp path is kept here because path is reassigned to the zip location further down,
        // and the outer catch must delete the temp file.
        string tmpfile = path;
        try
        {
            // The client's modification time is applied only when present and not earlier than the
            // fixed cutoff; older values are ignored.
            if (dic.ContainsKey("moditime") && dic.GetDateTime("moditime") >= new DateTime(2024, 1, 1))
                File.SetLastWriteTime(path, dic.GetDateTime("moditime"));

            //对客户端计算md5签名文件，用md5校验文件完整性
            string md5 = dic.GetString("md5");
            // The md5 is taken after the write time is set, so it covers content only. A mismatch
            // throws into the outer catch, which removes the temp file and rethrows it.
            if (md5 != xapi.md5_file(path))
            {
                throw new System.Exception("文件签名验证失败!");
            }
            // An existing target is deleted first because File.Move fails when the destination
            // already exists.
            if (System.IO.File.Exists(filepath)) System.IO.File.Delete(filepath);
            System.IO.File.Move(path, filepath);
            // The final location is written back into dic so that SaveUpgradeInfo records where
            // the file now is.
            dic["File"] = filepath;
            // 升级文件列表
            // temp 目的路径不在code内, 但是临时存到应用程序下
            // package 当Zoogoo.NoName.exe独立运行时, 文件即Zoogoo.NoName.exe所在目录的相对路径
            if (ls_serverpath.ToLower().IndexOf("package") >= 0)
            {
                // 程序压缩包, 目的目录必须在指定的Package目录中! 程序更新待启动后直接更新
                SaveUpgradeInfo(dic);
            }
            else if (ls_serverpath.ToLower().IndexOf("upgradefiles") >= 0)
            {
                // Applications更新 
                lock (__UpgradeLocker)
                {
                    try
                    {
                        appname = dic.GetString("appname");
                        // Every file for one app accumulates in UpgradeFiles\\<appname>.zip. The
                        // static lock lets only one upload at a time open any of these zips.
                        path = Jalmevik.NoName.ApplicationPath + "\\UpgradeFiles\\" + appname + ".zip";
                        if (!IsWithinFolder(Jalmevik.NoName.ApplicationPath + "\\UpgradeFiles", path)) throw new Jalmevik.ServerWarningException("应用程序名不正确");
                        // 先存入zip, 然后让application的服务进程处理升级包, 就不至于在更新的时候, 相关的文件被使用而不能更新鸟
                        using (var zip = new Ionic.Zip.ZipFile(path))
                        {
                            // The entry is looked up under appname\\filename, the folder that
                            // AddFile is given below. A found entry is removed before the new copy
                            // is added, and lookup errors are ignored.
                            path = appname + "\\" + base_function.GetFileInfo(filepath).FileName;
                            try
                            {
                                ZipEntry x = zip[path];
                                if (x != null) zip.RemoveEntry(x);
                            }
                            catch { }
                            zip.AddFile(filepath, appname);
                            zip.Save();
                        }
                        Thread.Sleep(80);    // 休息一下子, 反正又没有高并发, 稳妥就好
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
        }
        catch
        {
            // Any failure, including a bad md5 or a rejected app name, removes the temp file and
            // rethrows. After a successful move the temp path no longer exists, so File.Delete
            // does nothing and the moved file stays.
            try { System.IO.File.Delete(tmpfile); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Both paths are made absolute with GetFullPath, which collapses "..", and both get a trailing
    /// separator before a case-insensitive prefix test. For example, "C:\\app\\..\\x" becomes
    /// "C:\\x\\" and fails against "C:\\app\\". A trailing separator also stops "C:\\appdata" from
    /// passing as inside "C:\\app". A candidate equal to the base folder counts as within it.
    /// </summary>
    private static bool IsWithinFolder(string baseFolder, string candidate)
    {
        string root = Path.GetFullPath(baseFolder + "\\");
        if (!root.EndsWith("\\") && !root.EndsWith("/")) root += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(candidate) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The shared Server.Service.UpgradeInfo registry is keyed by lower-cased appname. The method
    /// replaces this file's record and then rewrites data\\UpgradeInfo.json with the whole
    /// registry. Write errors are swallowed, so the in-memory change stands even if the file is not
    /// updated.
    /// </summary>
    private static void SaveUpgradeInfo(xdic dic)
    {
        string appname = string.Empty;
        List<xdic> list = null;

        appname = dic.GetString("appname").ToLower();
        if (appname == string.Empty) throw new System.Exception("appname不能为空");
        if (!Server.Service.UpgradeInfo.ContainsKey(appname)) Server.Service.UpgradeInfo[appname] = new List<xdic>();
        list = Server.Service.UpgradeInfo[appname];
        // Names are compared ignoring case, so uploading "A.zip" after "a.zip" leaves a single
        // record holding the newer File and md5.
        list.RemoveAll(new Predicate<xdic>(row => row.GetString("name").ToLower() == dic.GetString("name").ToLower()));
        list.Add(new xdic("name", dic.GetString("name"),
                                "File", dic.GetString("File"),
                                "md5", dic.GetString("md5")));
        Console.WriteLine("abc");
        string path = Jalmevik.NoName.ApplicationPath + "\\data\\";
        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        path = path + @"UpgradeInfo.json";
        try
        {
            System.IO.File.WriteAllText(path, Server.Service.UpgradeInfo.to_string());
        }
        catch { }
    }

    private string __AppSecrect = string.Empty;
    private SQLDbConnection __cnn = null;
    public List<xdic> system_config = null;
    public Object[] sys_token = null;

    #region 支付平台上传信息处理

    private static readonly object IsExchangeCouponRunning = new object();
    private static string IsExchangeRunning = string.Empty;

    #endregion 支付平台上传信息处理


    #region 小微vip会员登记

    private static readonly object __RegisterWeixinVip = new object();

    #endregion 小微vip会员登记
}
//===================================================
class ProviderApiException : Exception
{
    public xdic dicmsg { get; } = new xdic();

    /// <summary>
    /// The extra args are read as alternating key/value pairs. For example, ("code", 40001) sets
    /// dicmsg["code"] to 40001. An odd count makes the last read run past the array and throw
    /// IndexOutOfRangeException.
    /// </summary>
    public ProviderApiException(string errmsg, params Object[] args)
    {
        this.dicmsg["errmsg"] = errmsg;
        for (int i = 0; i < args.Length; i += 2)
        {
            this.dicmsg[args[i] as string] = args[i + 1];
        }
    }
}
//======================
#region 应用平台上的key123

class key123
{
    public string id { get; set; }
    public string token { get; set; }
    public string name { get; set; }
    public bool sys { get; set; } = false;
}
//===================================
#endregion 应用平台上的key123

#region 应用平台上的appapi

class apiidkey
{
    /// <summary>
    /// Fixed table of app credentials; sys marks the entry whose tokens carry the sys flag.
    /// </summary>
    private static List<key123> __ids = new List<key123> {
        new key123 { id = "APP_ID_1", token = "APP_TOKEN_1",sys=true,name="CONTOSO" },
        new key123 { id = "APP_ID_2", token = "APP_TOKEN_2",name="Fabrikam" },
        new key123 { id = "APP_ID_3",  token = "APP_TOKEN_3",name="Tailspin" }
    };

    public static key123 check(string appid, string appkey)
    {
        // Both id and token must match exactly; with no match Find returns null.
        return __ids.Find(k => k.id == appid && k.token == appkey);
    }
}


#endregion 应用平台上的appapi

#region apitoken

class apitoken
{
    public string token { get; set; }
    public DateTime expire { get; set; }
    public string name { get; set; }
    public bool sys { get; set; }
    /// <summary>
    /// Tokens live only in this process's memory, shared by every instance through this static
    /// list.
    /// </summary>
    private static readonly List<apitoken> __tokens = new List<apitoken>();

    public static apitoken check(string token)
    {
        // A token passes only while its expire is still in the future. Expired tokens stay in the
        // list until the next add purges them.
        return __tokens.Find(item => item.token == token && item.expire > DateTime.Now);
    }

    public static string add(Action t, key123 k)
    {
        // The token is the md5 of a fresh GUID plus the current tick count, so two calls give
        // different tokens.
        string token = xapi.md5($"{"api/"}{Guid.NewGuid()}:{DateTime.Now.Ticks}");
        // The lifetime is two hours and five minutes: a token issued at 10:00 expires at 12:05.
        // Its name and sys are copied from the matched credential.
        apitoken tmp = new apitoken { token = token, expire = DateTime.Now.AddHours(2).AddMinutes(5) ,name=k.name,sys=k.sys};
        var rms = new List<apitoken>();
        DateTime t1 = DateTime.Now;
        lock (__tokens)
        {
            // Expired tokens are collected first and removed afterwards, because removing from a
            // List inside its foreach would throw.
            foreach (var q in __tokens)
            {
                if (t1 > q.expire)
                {
                    rms.Add(q);
                }
            }
            foreach (var t2 in rms) __tokens.Remove(t2);

            __tokens.Add(tmp);
        }
        return token;
    }
}
#endregion apitoken

#region apitoken的管理


#region admin模块下APIAttribute相关

/// <summary>
/// 用于标记webapi方法
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
class APIAttribute : Attribute
{
    public string Action { get; set; } = null;
}

#endregion admin模块下APIAttribute相关
#endregion apitoken的管理


#pragma warning restore 1591
