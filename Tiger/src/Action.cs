using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;

using g;
using Gob.Net;
using Jalmevik;
using Jalmevik.Forest;

using System.Reflection;

partial class Action : Broker
{
    /// <summary>
    /// 开放接口 获取当前有权限的开放接口字典
    /// </summary>
    public void GetPlatformAPIJson()
    {
        var n_plat = Jalmevik.Forest.Tools.ShopExchange.ShopExchange.GetShopExchange(UnimassService<ForestServer<Server.Token>>.sys_config["MisType"]) as Jalmevik.Forest.Tools.ShopExchange.ShopExchange;
        if (n_plat != null)
        {
            n_plat.corpid = corpid;n_plat.organ = organ;
        }
        List<xdic> ds1 = null;
        List<xdic> ds2 = null;
        xdic dicrequest = null;
        xdic dicresult = new xdic();
        string parm = Request.Json.GetString("parm");
        string Func = Request.Json.GetString("Func");
        if (Request.Json["parm"] is xdic)
        {
            dicrequest = Request.Json["parm"] as xdic;
        }
        else
        {
            dicrequest = parm.to_object() as xdic;
        }
        if (dicrequest.GetString("ModuleName") == "正禾超供")
        {
            if (dicrequest.GetString("provider") == string.Empty) throw new Exception("错误的请求参数");
        }
        if (n_plat != null)
        {
            n_plat.sys_config = this.sys_config;
        }        
        //添加请求APP应用名称到请求参数
        dicrequest["appname"] = Request.Headers["appname"];

        ds1 = n_plat?.GetPlatformAPIJson(cnn, dicrequest, Func);
        
        ds2 = n_plat?.GetBilldataAPIAcc(cnn, dicrequest, "GetBilldataAPIAcc");

        dicresult["ReturnCode"] = "OK";
        dicresult["Result"] = ds1;
        dicresult["cAcc"] = ds2;

        parm=dicresult.to_string();
            
        Response.Write(parm);
    }

    /// <summary>
    /// 系统当前配置的系统信息
    /// </summary>
    public void GetServiceInfo()
    {
    }
    
    /// <summary>
    /// 配送管理专用 的申请入库单据相关入库的库存情况
    /// </summary>
    public void GetSendapplyInfo()
    {
        string param = Request.Json.GetString("data");
        xdic dic = param.to_object() as xdic;
        //校验REQUEST合法性
        dic["ReturnCode"] = "FAIL";

        string sql = string.Empty;

        string code = dic.GetString("code");//商品编号
        if (code == string.Empty)
        {
            dic["errmsg"] = "商品编号为空！";
        }
        else
        {
            string moreitem = dic.GetString("moreitem");
            if (moreitem == string.Empty)
            {
                dic["errmsg"] = "门店无效！";
            }
            else
            {
                var organs = moreitem.Replace("'", "").Split(',');
                var args = new List<object> { code };
                args.AddRange(organs);

                sql = string.Format("select organ,code,sum(amount) as amount from sendapply_data where code=? and organ in ({0}) group by organ,code", string.Join(",", organs.Select(s => "?")));

                List<xdic> ds = cnn.GetSQLJSon(sql, args.ToArray());

                dic["ReturnCode"] = "OK";
                dic["list"] = ds;
            }
        }
        param = dic.to_string();
        Write(param);
    }
    
    /// <summary>
    /// 获取系统基础信息
    /// </summary>
    public void GetApplicationBaseinfo()
    {
        string ls_sql = "";
        string[] lbtm_array = new string[] { "d_dddw_comm_sort", "d_dddw_sys_depart", "d_dddw_provider", "d_dddw_sys_organ", "d_dddw_receiver" };
        xdic req = new xdic();

        foreach (string lbtm in lbtm_array)
        {
            switch (lbtm)
            {
                case "d_dddw_comm_sort":
                    ls_sql = "select code,concat('[',code,']',name) as name from comm_sort where corpid<>'' and code<>'' and code is not null order by code";
                    break;

                case "d_dddw_sys_depart":
                    ls_sql = "select organ,code,concat('[',code,']',name) as name,nature,organ_code,state,grade from sys_depart where corpid<>'' and code<>'' and state='正常' order by organ,code";
                    break;

                case "d_dddw_provider":
                    ls_sql = "select code,concat('[',code,']',name) as name,jyfs,disc_type from provider where corpid<>'' and code<>'' and state='正常' order by code";
                    break;
                case "d_dddw_sys_organ":
                    ls_sql = "select corpid,code,concat('[',code,']',name) as name,nature from sys_organ where corpid<>'' and code<>'' and state='正常' order by code";
                    break;
                case "d_dddw_receiver":
                    ls_sql = "select code,concat('[',code,']',name) as name from personnel where corpid<>'' and code<>'' and state='正常' order by code";
                    break;
                default:
                    continue;
            }

            if (ls_sql == string.Empty)
            {
                continue;
            }

            List<xdic> ds = cnn.GetSQLJSon(ls_sql);
            req[lbtm] = ds;
        }
        string json = req.to_string();
        Write(json);
    }
    
    /// <summary>
    /// 获取服务器时间
    /// </summary>
    public void GetServiceStatus()
    {
        string ls_json = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        Response.Write(ls_json);
    }

    /// <summary>
    /// 根据交易查询交易商品
    /// </summary>
    public void GetOrderItems()
    {
        string parm = Request.Json.GetString("parm");

        string corpid = string.Empty;//获取服务器数据库的Database,该参数使用此此参数切换数据库
        string sql = string.Empty;

        xdic dicrequest = null;
        List<xdic> ds = null;
        IForestConnection cnn = this.cnn;
        dicrequest = parm.to_object() as xdic;
        if (NoName.ModuleFileName.ToLower() == "puma")
        {
            cnn = new HttpConnection();
            try
            {
                cnn.Open(UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"], "ServerConfig");
            }
            catch (Exception ex)
            {
                dicrequest["ReturnCode"] = "FAIL";
                dicrequest["errmsg"] = ex.Message;
                Write(dicrequest.to_string());
                return;
            }
            sql = "select message from unpointx.system_config where code='CORPID'";
            corpid = cnn.GetString(sql);
            if (corpid == string.Empty)
            {
                dicrequest["ReturnCode"] = "FAIL";
                dicrequest["errmsg"] = "系统配置读取失败！";
                Write(dicrequest.to_string());
                return;
            }
            cnn.Database = "db"+corpid;
        }

        if (!string.IsNullOrEmpty(dicrequest.GetString("card_id")))
        {
            //先从实时表获取入交易数据
            sql = "select * from vip_orders where busdate>=? and card_id=? and resume='退货' and status not in (100,-1) and parm=? ";

            ds = cnn.GetSQLJSon(sql
                , dicrequest.GetDateTime("busdate").ToString("yyyy-MM-dd HH:mm:ss")
                , dicrequest["card_id"]
                , dicrequest["billid"]);
            ds.Add(dicrequest);

            List<xdic> ds_fd = new List<xdic>();
            foreach (var mh in ds)
            {
                var selldate = mh.GetDateTime("busdate").ToString("yyyy-MM-dd");

                //实时
                sql = "select sell_waste_all.*,(case when type='退货' then -1 else 1 end) as state from sell_waste_all where selldate>=? and selldate<date_add(?,interval 1 day) and receipt=? and posid=? and type not in ('作废','删除','清除') ";

                var ls_fd = cnn.GetSQLJSon(sql, selldate, selldate, mh["receipt"], mh["posid"]);
                ds_fd.AddRange(ls_fd);

                //历史
                sql = sql.Replace("sell_waste_all", "sell_waste_day");

                ls_fd = cnn.GetSQLJSon(sql, selldate, selldate, mh["receipt"], mh["posid"]);
                ds_fd.AddRange(ls_fd);
            }

            dicrequest["ReturnCode"] = "OK";
            dicrequest["salesitems"] = ds_fd;
        }

        Write(dicrequest.to_string());
    }   
    //当前使用的顾客订单信息
    /// <summary>
    /// 根据顾客卡号查询该卡号的订单信息（提货显示，抵扣需求）
    /// </summary>
    public void GetOrderList()
    {
        string parm = Request.Json.GetString("parm");

        string corpid = string.Empty;//获取服务器数据库的Database,该参数使用此此参数切换数据库
        string sql = string.Empty;

        xdic dicrequest = parm.to_object() as xdic;
        IForestConnection cnn = this.cnn;

        List<xdic> ds = null;
        if(NoName.ModuleFileName.ToLower() == "puma")
        {
            cnn = new HttpConnection();
            try
            {
                cnn.Open(UnimassService<ForestServer<Server.Token>>.sys_config["iniFile"], "ServerConfig");
            }
            catch (Exception ex)
            {
                dicrequest["ReturnCode"] = "FAIL";
                dicrequest["errmsg"] = ex.Message;
                Write(dicrequest.to_string());
                return;
            }
            sql = "select message from unpointx.system_config where code='CORPID'";
            corpid = cnn.GetString(sql);
            if (corpid == string.Empty)
            {
                dicrequest["ReturnCode"] = "FAIL";
                dicrequest["errmsg"] = "系统配置读取失败！";
                Write(dicrequest.to_string());
                return;
            }
            cnn.Database = "db" + corpid;
        }

        //从实时表获取入交易数据
        sql = "select * from vip_orders where card_id=? ";
        var args = new List<object> { dicrequest["card_id"] };
        string where = string.Empty;

        if (dicrequest.GetString("card_id") != string.Empty)
        {
            //只获取一部分订单数据
            foreach (var it in dicrequest)
            {
                if (it.Value == null || it.Value.ToString() == string.Empty) continue;
                switch (it.Key.ToLower())
                {
                    case "startdate":
                        where += " and busdate>=? ";
                        args.Add(it.Value);
                        break;
                    case "resume":
                        where += string.Format(" and {0}=? ", it.Key);
                        args.Add(it.Value);
                        break;
                    case "status":
                        where += string.Format(" and {0}=? ", it.Key);
                        args.Add(it.Value);
                        break;                               
                    default:
                        break;
                }

            }
            sql += where;
            ds = cnn.GetSQLJSon(sql, args.ToArray());

            dicrequest["ReturnCode"] = "OK";
            dicrequest["Result"] = ds;
        }

        Write(dicrequest.to_string());
    }

    /// <summary>
    /// 查询交易或者退货的订单信息
    /// </summary>
    public void GetVipOrderInfo()
    {
        string parm = Request.Json.GetString("parm");

        string corpid = string.Empty;//获取服务器数据库的Database,该参数使用此此参数切换数据库
        string sql = string.Empty;

        xdic dicrequest = parm.to_object() as xdic;
        IForestConnection cnn = this.cnn;
        List<xdic> ds = null;
        if (NoName.ModuleFileName.ToLower() == "puma")
        {
            cnn = new HttpConnection();
            try
            {
                cnn.Open(NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini", "ServerConfig");
            }
            catch (Exception ex)
            {
                dicrequest["ReturnCode"] = "FAIL";
                dicrequest["errmsg"] = ex.Message;
                Write(dicrequest.to_string());
                return;
            }
            sql = "select message from unpointx.system_config where code='CORPID'";
            corpid = cnn.GetString(sql);
            if (corpid == string.Empty)
            {
                dicrequest["ReturnCode"] = "FAIL";
                dicrequest["errmsg"] = "系统配置读取失败！";
                Write(dicrequest.to_string());
                return;
            }
            cnn.Database = "db" + corpid;
        }

        if (dicrequest.GetString("refund_sn") != string.Empty)
        {
            //线上退单
            sql = "select * from vip_orders where busdate>=? and refund_sn=? ";
            ds = cnn.GetSQLJSon(sql, DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd"), dicrequest.GetString("refund_sn"));
        }
        else
        {
            //线下退单 selldate,posid,receipt
            sql = "select * from vip_orders where busdate>=? and busdate<=date_add(?,interval 1 day) and receipt=? and posid=? ";
            ds = cnn.GetSQLJSon(sql
                , dicrequest.GetString("selldate"), dicrequest.GetString("selldate"), dicrequest.GetString("receipt"), dicrequest.GetString("posid"));
        }

        dicrequest["ReturnCode"] = "OK";
        dicrequest["Result"] = ds;

        Write(dicrequest.to_string());
    }

    /// <summary>
    /// 执行外部网页请求(https访问)(核心网关层)
    /// </summary>
    [PublicCommand]
    public void PlatformAPI()
    {
        string ls_action = Request.QueryString["action"];//请求的方法名称
        string appid= Request.QueryString["appid"];//业务合作用户标识
        string sign = Request.QueryString["sign"];//签名串
        string ls_AppSecrect = string.Empty;
        string ls_secrect =string.Empty;
        string ls_corpid=string.Empty;
        string ls_organ = string.Empty;
        xdic dicrepose = new xdic();
        Response.Headers["Content-Type"] = "application/json; charset=utf-8";
        //{参数}
        string body = Request.Body;

        if (body.IndexOf("'") >= 0) throw new Jalmevik.WarningException("保留字不允许使用!");

        try
        { 
            xdic dicrequest = body.to_dic();

            //处理路径信息
            ls_action = ls_action.Replace('/','_');

            //验证签名
            Jalmevik.Forest.n_eShop.n_eShop n_plat = null;

            var token = Request.QueryString["access_token"];

            if (xapi.empty(token)) //未传access_token访问的话采用以前的签名方式
            {
                var t = Server.Service.__sys_token["ALL"] as List<object>;
                
                var dicToken = t.FindAll(row => (row as xdic).GetString("appid")==appid);

                if (dicToken == null || dicToken.Count == 0) throw new ServerWarningException("未正确配置开放开台方式1");
                if (!(dicToken.Count > 0)) throw new ServerWarningException("开放开台方式配置错误!");

                var dicT = dicToken.FirstOrDefault() as xdic;
                if(dicT==null) throw new ServerWarningException("未正确配置开放开台方式2");
                
                ls_corpid = dicT.GetString("corpid");

                var tmpList = Server.Service.__ServiceList;

                ls_organ = tmpList.FirstOrDefault(row => row.GetString("corpid") == ls_corpid)?.GetString("organ");

                ls_AppSecrect = dicT.GetString("name") == string.Empty ? dicT.GetString("type") : dicT.GetString("name");
                ls_secrect = dicT.GetString("appsecret") == string.Empty ? dicT.GetString("SecretKey") : dicT.GetString("appsecret");            

                n_plat = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace(ls_AppSecrect, "");
                if (n_plat == null || ls_secrect == string.Empty) throw new Jalmevik.WarningException("未正确配置开放开台方式3");

                n_plat.corpid = corpid = ls_corpid;n_plat.organ = organ = ls_organ;

                //校验测试环境正禾不需要校验
                if (ls_AppSecrect.ToLower() != "jalmevik" && ls_AppSecrect != "garrovio"
                    && ls_AppSecrect != "正禾开放平台" && ls_AppSecrect != "正禾云平台")
                {//权限验证,添加特殊的错误异常，在接口返回时给出友好提示
                    if (("," + n_plat.GetActionList() + ",").ToLower().IndexOf("," + ls_action.ToLower() + ",") < 0) throw new Jalmevik.WarningException("该开放平台无此接口访问权限!");
                }
            }
            else
            {
                //校验token  ---oauth2.o认证方式
                var jwtToken = xjwt.decode(token);

                n_plat = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace("jalmevik", "");
            }

            if (__api_methods.Count == 0)
            {
                Type t = GetType();
                var methods = t.GetMethods();
                foreach (var m in methods)
                {
                    var attrs = m.GetCustomAttributes(typeof(APIAttribute), false);
                    if (attrs.Length == 0)
                    {
                        continue;
                    }
                    var attr = attrs[0] as APIAttribute;
                    var name = attr.Action ?? m.Name;
                    if (__api_methods.ContainsKey(name)) throw new Exception("OpenAPI action " + name + " duplicated: " + __api_methods[name].Name + " vs " + m.Name);
                    __api_methods.Add(name, m);
                }
            }

            if (__api_methods.ContainsKey(ls_action))
            {
                dicrepose["status"] = "OK";
                n_plat.sqlconn = cnn;
                n_plat.corpid = corpid;
                n_plat.organ = organ;

                var rparm = n_plat.CreateRequestParm(dicrequest, ls_action);

                if (xapi.empty(token)) //未传access_token访问的话采用以前的签名方式
                {
                    if (string.IsNullOrEmpty(sign)) sign = dicrequest.GetString("sign");
                    n_plat.CheckSign(dicrequest, ls_secrect, sign);
                    if (!dicrequest.ContainsKey("corpid")) dicrequest["corpid"] = ls_corpid;
                }
                else
                {
                    if (token.Contains<char>('.'))
                    {
                        var jwtInfo = checkjwt(token);
                    }
                    else
                    {
                        throw new Exception("认证失败(125800629)");
                    }
                }
                
                __api_methods[ls_action].Invoke(this, new object[] { n_plat, rparm, dicrepose });
                n_plat.CreateResponseSign(dicrepose, ls_secrect, "");
            }
            else
            {
                dicrepose["status"] = "FAIL";
                dicrepose["errmsg"] = "invalid action.";
            }
        }
        catch (TargetInvocationException ex)
        {
            //处理反射异常
            Console.WriteLine(ex.InnerException.Message + "\r\n" + ex.InnerException.StackTrace);

            xerr.save(ex, true);
            dicrepose.Clear();
            dicrepose["status"] = "FAIL";
            dicrepose["errmsg"] = ex.InnerException.Message;

            try
            {
                File.WriteAllText(NoName.ApplicationPath + "\\logs\\err\\apierror_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".sql", body + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.GetBaseException().StackTrace);
            }
            catch { }
        }
        catch (Exception ex)
        {
            xerr.save(ex, true);

            Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace + "\r\n" + ex.GetBaseException().StackTrace);
            dicrepose.Clear();
            dicrepose["status"] = "FAIL";
            dicrepose["errmsg"] = ex.Message;
            if (ex is ProviderApiException) (ex as ProviderApiException).dicmsg.copyTo(dicrepose);

            try
            {
                File.WriteAllText(NoName.ApplicationPath + "\\logs\\err\\apierror_" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".sql", body + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.GetBaseException().StackTrace);
            }
            catch { }
        }

        string json = dicrepose.to_string();
        Write(json);
    }
    //个性化开发使用////////////////////////////////////
    /// <summary>
    /// 外部开放停车场系统调用正禾对接的接口
    /// </summary>
    [PublicCommand]
    public void PushPlateAPI()
    {//参数URL按照固定顺序传递
        var ls_sql = string.Empty;
        IForestConnection cnn = null;
        var ls_v = string.Empty;
        var ls_type = string.Empty;
        var ls_data = string.Empty;

        var dicResult = new xdic();

        string ls_inifile = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
        //处理HTTPS请求
        Response.Headers["Content-Type"] = "application/json; charset=utf-8";
        string bodytext = Request.Body;

        if (bodytext.IndexOf("'") >= 0) throw new Jalmevik.WarningException("保留字不允许使用!");
        xdic parms = bodytext.to_dic();
        try
        {
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                cnn = new HttpConnection();
                cnn.Open(ls_inifile, "ServerConfig");
                cnn.Database = "db" + UnimassService<ForestServer<Server.Token>>.sys_config["corpid"];
            }
            else
            {
                cnn = UnimassService<ForestServer<Server.Token>>.sqlcnn.Clone() as SQLDbConnection;
                cnn.Database = "db" + UnimassService<ForestServer<Server.Token>>.sys_config["corpid"];
                cnn.Open();
            }

            ls_data = parms.GetString("data");
            var array = ls_data.Split('|');
            if (array.Length != 9) throw new Exception("无效的请求(参数不对)");
            parms["corpid"] = array[0];
            parms["organ"] = array[1];
            parms["busdate"] = array[2];
            parms["posid"] = array[3];
            parms["receipt"] = array[4];
            parms["card_face"] = array[5];
            parms["sum_sell"] = array[6];
            parms["kd"] = array[7];
            parms["sign"] = array[8];

            parms["PLATE_NO"] = parms["carid"];
            
            var sign = parms.GetString("sign");
            ls_data = parms.GetString("corpid") + "_" + parms.GetString("organ") + "_" + parms.GetString("posid") + "_" + parms.GetString("receipt") + parms.GetString("kd");
            var sign_md5 = xapi.md5(ls_data);
            //校验签名
            if (sign_md5 != sign) throw new Exception("签名错误!");

            var dicPlate = new xdic();
            dicPlate["busdate"] = parms["busdate"];
            dicPlate["book_id"] = "";
            dicPlate["card_id"] = "";
            dicPlate["card_face"] = "";
            dicPlate["PLATE_NO"] = parms["PLATE_NO"];
            dicPlate["organ"] = parms["organ"];
            dicPlate["depart"] = "";
            dicPlate["orderid"] = "";
            dicPlate["billid"] = parms.GetString("posid") + "_" + parms.GetString("receipt");
            dicPlate["resume"] = "消费";
            dicPlate["code"] = "";
            dicPlate["sum_price"] = parms.GetDecimal("sum_sell");//这个金额是实际优惠前的金额
            dicPlate["integral"] = 0;
            dicPlate["state"] = "-1";
            dicPlate["posid"] = parms["posid"];
            dicPlate["receid"] = "";
            dicPlate["receipt"] = parms["receipt"];
            dicPlate["organ_code"] = parms["organ"];
            dicPlate["kd"] = parms["kd"];

            dicPlate["statu"] = 1;
            dicPlate["moditime"] = System.DateTime.Now;

            //检查该停车卷是否已经使用
            ls_sql = string.Format("select 1 from {0}.PushPlateInfo where kd=?", cnn.Database);
            ls_v = cnn.GetString(ls_sql, dicPlate["kd"]);
            if (ls_v !=string.Empty && parms.GetString("corpid") != "500936") throw new Exception("该张小票已经优惠过了!");


            if (parms.GetString("PLATE_NO").Length < 7) throw new Exception("错误的车牌信息");
            ls_type = parms.GetString("type");
            if (ls_type == string.Empty)
                throw new Exception("未正确配置的停车场系统!");
            var napi = Jalmevik.Forest.Plate_No.n_plate.Create(ls_type);
          
            if (napi == null) throw new Exception("未正确配置的停车场系统!");
                
            napi.sys_token = sys_token.FirstOrDefault(row => (row as xdic).GetString("type") == ls_type) as xdic;

            //最后再添加车牌优惠
            dicResult["ReturnCode"] = "FAIL";
            dicResult["PLATE_NO"] = parms["PLATE_NO"];
            var dicX = napi.DiscountPay(dicPlate);
            if (dicX?.GetString("ReturnCode") != "OK") throw new Exception(dicX?.GetString("errmsg") ?? "未知错误");

            ls_sql = ForestJson.to_sql(dicPlate, cnn.Database + ".PushPlateInfo", "replace",
                "busdate,book_id,card_id,card_face,PLATE_NO,organ,depart,orderid,billid,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd,moditime");
            cnn.ExecuteSQLTransaction(ls_sql);
            dicResult["ReturnCode"] = "OK";

            //是否同步当前会员车牌
            if (parms.GetString("sync").ToLower() == "true" && parms.GetString("PLATE_NO") != string.Empty && parms.GetString("card_face") != string.Empty)
            {
                var thd = new System.Threading.Thread(() =>
                {
                    IForestConnection cnn1 = null;
                    try
                    {
                        if (cfg.GetString("centerid") == string.Empty || sys_config["VIP_SYSTEM"] == "YES")
                        {
                            cnn1 = this.cnn;
                        }
                        else
                        {
                            var tero = sys_config["zb_server"];
                            cnn1 = new TeroConnection();
                            cnn1.Database = cfg.GetString("database");
                            cnn1.Open(tero);
                        }
                        ls_sql = string.Format("update {0}.vip_customers set PLATE_NO='{2}' where id=(select customer_id from {0}.vip_cards where card_face='{1}') and ifnull(PLATE_NO,'')='';", cnn1.Database, parms["card_face"], parms["PLATE_NO"]);
                        cnn1.Execute(ls_sql);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        try { if (cnn1 != null) cnn1.Close(); }
                        catch { }
                    }
                })
                {
                    IsBackground = true
                };
                thd.Start();
            }
        }
        catch (Exception ex) {
            dicResult["errmsg"] = ex.Message;
        }
        finally {
            if (cnn != null) cnn.Close();
        }
        string json = dicResult.to_string();
        Write(json);
    }
    /// <summary>
    /// 系统内部批量测试优惠不适用。
    /// </summary>
    private void aaaa()
    {
        string ls_data = string.Empty;
        string ls_reps = string.Empty;
        string ls_openid = string.Empty;
        string ls_provider = string.Empty;

        SQLDbConnection cnn = new SQLDbConnection();
        string[] array = ls_data.Split('|');
        if (array.Length != 8) throw new Exception("无效的请求");

        xdic parms = new xdic();

        parms["corpid"] = array[0];
        parms["organ"] = array[1];
        parms["busdate"] = array[2];
        parms["posid"] = array[3];
        parms["receipt"] = array[4];
        parms["sum_sell"] = array[5];
        parms["kd"] = array[6];
        parms["sign"] = array[7];

       
        parms["PLATE_NO"] = "川A12345";
        string sql = "select message from unpointx.system_config_fd where corpid=? and organ=? and code='PlateProvider'";
        ls_provider = cnn.GetString(sql, parms["corpid"], parms["organ"]);
        if (ls_provider == string.Empty)
            throw new Exception("未正确配置停车场系统!");

        parms["provider"] = ls_provider;

        sql = "select OpenID from unpointx.sys_token where corpid=? and organ=? and type=?";
        ls_openid = UnimassService<ForestServer<Server.Token>>.sqlcnn.GetString(sql, parms["corpid"], parms["organ"], ls_provider);

        if (ls_openid == string.Empty) throw new Exception("未正确配置停车场系统!");

        ls_openid += "/Server/Token/PushPlateAPI";

        string json = n_httpobject.GetWebMethodResult(ls_openid, "POST", null, parms.to_string());
       
        parms = json.to_object() as xdic;
        if (parms.GetString("ReturnCode") == "OK")
        {
            Console.WriteLine("停车费已优惠,可以直接出场!");
        }
        else
        {
            Console.WriteLine(parms.GetString("errmsg"));
        }
    }
    
    private static string GetBearerToken(Jalmevik.FWS.frequest request)
    {
        var auth = request.Headers["Authorization"];
        if (auth != null)
        {
            var i = auth.IndexOf(' ');
            if (i != -1)
            {
                var scheme = auth.Substring(0, i);
                if (scheme == "Bearer")
                {
                    auth = auth.Substring(i + 1);
                }
            }
        }
        return auth ?? string.Empty;
    }

    /// <summary>
    /// 3.0升级方案，采用access_token+appid验证机制
    /// </summary>
    [PublicCommand]
    public void OpenAPI()
    {
        var ls_action = Request.QueryString["action"];
        var token = Request.QueryString["token"];//APPID/token/appsecret方式
        var ls_access_token = Request.QueryString["access_token"];//uas统一身份认证
        var corpid = string.Empty;
        var dicresult = new xdic();
        Response.Headers["Content-Type"] = "application/json; charset=utf-8";
        
        if (xapi.valid(ls_access_token))
        {
            var dicInfo = xjwt.decode(ls_access_token);
            corpid = dicInfo.GetString("corpid");

            var tmp = Server.Service.__ServiceList.FirstOrDefault(row => row.GetString("corpid") == corpid);

            var appsecret = cfg?.GetString("AppSecrect");
            //用appsecret验证
            dicInfo = xjwt.decode(ls_access_token, appsecret);
            if (dicInfo == null) throw new Jalmevik.WarningException("...");
        }
        
        ApiToken = apitoken.check(token);
        if (ApiToken != null)
        {
            //{参数}
            string body = Request.Body;

            if (body.IndexOf("'") >= 0) throw new Jalmevik.WarningException("保留字不允许使用!");

            xdic dicrequest = body.to_dic();

            ls_action = ls_action.Replace('/', '_');

            try
            { 
                Jalmevik.Forest.n_eShop.n_eShop n_plat = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace(ApiToken.name, "");
                if (n_plat == null) throw new Jalmevik.WarningException("未正确配置开放开台方式");

                if (ApiToken.name.ToLower() != "jalmevik" && ApiToken.name != "garrovio")
                {//权限验证,添加特殊的错误异常，在接口返回时给出友好提示
                    if (UnimassService<ForestServer<Server.Token>>.sys_config["ApiList"].IndexOf(ApiToken.name) < 0) throw new Jalmevik.WarningException("该商户未开通此开放接口!");

                    var ls_func = CNSpell.GetSpellCode(ApiToken.name) + "_func";
                    var ls_funclist = UnimassService<ForestServer<Server.Token>>.sys_config[ls_func];
                    if (ls_funclist != string.Empty && ls_funclist != "%" && ("," + ls_funclist + ",").IndexOf("," + ls_action + ",") < 0)
                        throw new Jalmevik.WarningException("该商户未开放此接口!");

                    if (("," + n_plat.ActionList + ",").ToLower().IndexOf("," + ls_action.ToLower() + ",") < 0) throw new Jalmevik.WarningException("该开放平台无此接口访问权限!");
                }

                if(__api_methods.ContainsKey(ls_action))
                {
                    dicresult["status"] = "OK";

                    n_plat.corpid = corpid;n_plat.organ = Server.Service.__ServiceList.FirstOrDefault(row => row.GetString("corpid") == corpid)?.GetString("organ");

                    var dicParm = n_plat.CreateRequestParm(dicrequest, ls_action);

                    __api_methods[ls_action].Invoke(this, new object[] { n_plat, dicParm, dicresult });
                }
                else
                {
                    dicresult["status"] = "FAIL";
                    dicresult["errmsg"] = "invalid action.";
                }
            }
            catch (TargetInvocationException ex)
            {
                dicresult.Clear();
                xerr.save(ex,true);

                dicresult["status"] = "FAIL";
                dicresult["errmsg"] = ex.InnerException.Message;
            }
            catch (Exception ex)
            {
                dicresult.Clear();
                xerr.save(ex, true);
                dicresult["status"] = "FAIL";
                dicresult["errmsg"] = ex.Message;
            }
        }
        else
        {
            dicresult["errmsg"] = "invalid token.";
        }

        string parm = dicresult.to_string();

        Write(parm);
    }

    /// <summary>
    /// 【response层面的基础方法】JSON WEBTOKEN解码
    /// </summary>
    /// <param name="token"></param>
    /// <returns></returns>
    public static xdic checkjwt(string token)
    {
        var AppSecrect = UnimassService<ForestServer<Server.Token>>.sys_config["AppSecrect"];

        xdic payload = xjwt.decode(token, AppSecrect);

        if (payload == null) throw new ProviderApiException("invalid token");

        if (payload.GetString("provider") == string.Empty) throw new ProviderApiException("invalid provider request");

        if (xapi.unixtime(DateTime.Now) >= payload.int32("exp")) throw new ProviderApiException("token expired", "errcode", 1003);

        return payload;
    }

    /// <summary>
    /// 开放接口 储值卡信息查询
    /// </summary>
    [API]
    public void card_info(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        Jalmevik.OnlinePay.n_onlinepay n_pay = null;
        xdic dicCard = new xdic();

        n_pay = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
        n_pay.corpid = n_plat.corpid;
        n_pay.organ = n_plat.organ;

        dicrequest["nature"] = "'00','01','02'";
        object money = n_pay.GetCardMoney(dicrequest);
        if (money is string)
        {
            dicCard = (money as string).to_object() as xdic;
        }
        else if (money is xdic)
        {
            dicCard = money as xdic;
        }

        if (!"502017,502015,502349,".Contains(n_plat.corpid))
        {
            dicCard.Remove("card_pre");
        }

        dicCard = n_plat.CreateResponse(dicCard, "", "") as xdic;
        foreach (var it in dicCard)
        {
            dicresult[it.Key] = it.Value;
        }
    }
}
