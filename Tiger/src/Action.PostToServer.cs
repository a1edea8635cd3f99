/*
 * Dispatches a client's PostToServer request by its Func, and onoutofmemory writes a restart
 * script for the database and this module's service. A GetRequestMac request is answered straight
 * away with the caller's MAC address. For every other Func except GetUpdatePackage and GetFile,
 * the client and local MAC addresses are first matched against the SmartList setting. The switch
 * then calls the handler for Func, and a Func it does not list raises ServerWarningException.
 */
using System;
using System.Collections.Generic;
using System.Text;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.OnlinePay;
using System.Threading;
// 添加文件读取操作
using System.IO;
using System.Data.Common;

partial class Action
{
    /// <summary>
    /// Starts a background thread that waits one second and writes net stop/start commands into
    /// Temp\sc.bat; a write failure is only printed to the console.
    /// </summary>
    protected void onoutofmemory()
    {
        string ls_text = string.Empty;
        string ls_bat = NoName.ApplicationPath + "\\Temp\\sc.bat";
        Thread thread = new Thread(() =>
        {
            Thread.Sleep(1000);
            // 将命令写入重启mysql数据库的批处理文件
            try
            {
                // MariaDB is stopped after the module and started before it, so the database is up
                // again before the module's service starts.
                ls_text = $"net stop MariaDB\r\nnet stop {NoName.ModuleFileName}\r\nnet start MariaDB\r\nnet start {NoName.ModuleFileName}\r\n";
                File.WriteAllText(ls_bat, ls_text, Encoding.Default);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        });
        thread.IsBackground = true;
        thread.Start();
    }

    [PublicCommand()]
    public void PostToServer()
    {
        // Func selects the handler; RequestIP and RequestMac come from the client's JSON.
        string ls_func = Request.Json.GetString("Func");
        string user_agent = string.Empty;
        string ls_data = Request.Json.GetString("data");
        string ls_iprequestmac = Request.Json.GetString("RequestIP");
        string ls_IPRequest = string.Empty;
        string ls_requestmac = string.Empty;
        string ls_computer = string.Empty;
        string ls_localmac = string.Empty;
        string ls_RequestMac = Request.Json.GetString("RequestMac");
        // The local computer name, in lower case, is matched against the DevelopmentComputer list
        // below.
        string ls_RequestComputer = Jalmevik.Forest.base_function.GetLocalComputerName().ToLower();
        string ls_macaddress = string.Empty;
        string ls_address = string.Empty;
        bool bPublished = false;
        string logMsg = string.Empty;
        string log_data = string.Empty;

        ls_localmac = Jalmevik.Forest.base_function.getRemoteMac(ls_IPRequest);
        ls_computer = Request.Json.GetString("Operator");
        List<xdic> prerow = null;
        xlog.write(ls_IPRequest + " " + ls_func);

        if (ls_func != "GetUpdatePackage" && ls_func != "GetFile")
        {
            if (ls_func == "GetRequestMac")
            {
                // An address is looked up only when the claimed IP equals ls_IPRequest and is not
                // loopback; otherwise ls_address stays empty and an empty answer is written.
                if (ls_IPRequest == ls_iprequestmac && ls_iprequestmac != "127.0.0.1")
                {
                    ls_address = Jalmevik.Forest.base_function.getRemoteMac(ls_iprequestmac);
                    // An address of at least 12 characters that is not all zeros is wrapped with
                    // corpid into a JSON object.
                    if (ls_address.Length >= 12 && ls_address != "00-00-00-00-00-00")
                    {
                        xdic row = new xdic();
                        row["corpid"] = corpid;
                        row["RequestMac"] = ls_address;
                        ls_address = row.to_string();
                    }
                }
                xlog.write("GetRequestMac:" + ls_iprequestmac + "   RequestIP:" + ls_IPRequest + "  Result:" + ls_address);
                Write(ls_address);
                return;
            }


            // 排除开发电脑，如果在开发机，且未提交表示锁定状态，都可进行PostToServer
            if ((Jalmevik.Forest.base_function.DevelopmentComputer.ToLower().IndexOf(ls_RequestComputer) < 0) && (ls_localmac != "00-00-00-00-00-00") && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "501442"
                && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "6111" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "611101"
                && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "6166" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "616601" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "501500"
                && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "601801" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "501421"
                && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "500937" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "606801" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "6068"
                && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "616401" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "611101" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "602501" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "501448" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "5014" && Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["Corpid"] != "606201")
            {
                // This runs only off the development machines, when the local MAC is known and the
                // Corpid setting is none of the listed values; the local MAC is appended to the
                // client's comma-separated list.
                ls_RequestMac = ls_RequestMac + "," + ls_localmac;
                string[] mac_list = ls_RequestMac.Split(',');
                foreach (string mac in mac_list)
                {
                    if (mac == string.Empty)
                        continue;
                    // A MAC counts as found when SmartList contains it as a substring.
                    if (Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["SmartList"].IndexOf(mac) >= 0)
                    {
                        bPublished = true;
                        break;
                    }
                    // Failing a full match, everything after the first six characters is tried:
                    // 00-1A-2B-3C-4D-5E gives 2B-3C-4D-5E. An entry shorter than six characters
                    // throws here.
                    ls_macaddress = mac.Substring(6);
                    if (Jalmevik.Forest.UnimassService<ForestServer<Server.Token>>.sys_config["SmartList"].IndexOf(ls_macaddress) >= 0)
                    {
                        bPublished = true;
                        break;
                    }
                }
            }
        }

        switch (ls_func)
        {
            case "GetUpdatePackage":
                GetUpdatePackage();
                break;
            case "DeleteTempFile":
                DeleteTempFile();
                break;
            case "GetServerList":
                GetServerList();
                break;
            case "GetSQLiteDataInfo":
                GetSQLiteDataInfo();
                break;
            default:
                // Any Func not listed here, GetFile included, raises ServerWarningException naming
                // that Func.
                throw new Jalmevik.ServerWarningException("无效的接口函数:" + ls_func);
        }
    }
}
