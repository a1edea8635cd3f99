using System;
using System.Collections.Generic;
using System.Linq;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Mass;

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
        public struct bl
        {
            public string ls_result;
        }

        #region 系统配置
        /// <summary>
        /// 读程序的 ini：iniFile、Options，[Main] 的 corpid、organ
        /// </summary>
        protected void InitSystemConfig()
        {
            sys_config["iniFile"] = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
            if (Options == null) Options = new OptionCarry(sys_config["iniFile"]);
            sys_config["corpid"] = Options.GetString("Main", "corpid");
            sys_config["organ"] = Options.GetString("Main", "organ");
            if (!sys_config.ContainsKey("MisType")) sys_config["MisType"] = string.Empty;
        }

        /// <summary>
        /// 读所服务的企业：unpointx.system_config 中 code='CORPID' 的各行（企业库 db+corpid 须存在），
        /// 每个企业读其 system_config 与门店（organ、centerid）；本服务企业（ini 的 corpid，否则第一个）的 system_config 并入 sys_config。
        /// 所得列表即各定时器遍历的企业（MassTimer.HandleCorps）。
        /// </summary>
        protected void ReadServiceList()
        {
            List<xdic> services = new List<xdic>();
            string ls_corpid = string.Empty;
            string ls_organ = string.Empty;

            using (SQLDbConnection sql = sqlcnn.Clone() as SQLDbConnection)
            {
                sql.Open();
                List<xdic> corps = sql.GetSQLJSon("select corpid,message from unpointx.system_config where code=?", "CORPID");
                foreach (xdic corp in corps)
                {
                    ls_corpid = corp.GetString("message");
                    // 企业代码须为六位数字，它要拼进库名
                    if (ls_corpid.Length != 6 || !base_function.IsNumber(ls_corpid)) continue;
                    if (services.Exists(row => row.GetString("corpid") == ls_corpid)) continue;
                    if (!sql.exists("select schema_name from information_schema.SCHEMATA where schema_name=?", "db" + ls_corpid)) continue;

                    sql.Database = "db" + ls_corpid;
                    List<xdic> system_config = sql.GetSQLJSon("select * from system_config");
                    // 本服务所在的门店：ini 的 [Main] organ，否则企业的主营单位（system_config MS）
                    ls_organ = sys_config["organ"];
                    if (ls_organ == string.Empty)
                        ls_organ = system_config.FirstOrDefault(row => row.GetString("code") == "MS")?.GetString("message") ?? string.Empty;

                    xdic service = new xdic();
                    service["corpid"] = ls_corpid;
                    service["organ"] = ls_organ;
                    service["database"] = "db" + ls_corpid;
                    service["centerid"] = sql.GetString("select centerid from sys_organ where code=?", ls_organ);
                    service["AppSecrect"] = system_config.FirstOrDefault(row => row.GetString("code") == "AppSecrect")?.GetString("message") ?? string.Empty;
                    service["system_config"] = system_config;
                    services.Add(service);
                }
            }

            if (services.Count > 0)
            {
                xdic main = services.FirstOrDefault(row => row.GetString("corpid") == sys_config["corpid"]) ?? services[0];
                sys_config["corpid"] = main.GetString("corpid");
                sys_config["organ"] = main.GetString("organ");
                sys_config["centerid"] = main.GetString("centerid");
                foreach (xdic row in main["system_config"] as List<xdic>)
                {
                    if (row.GetString("code") == string.Empty) continue;
                    sys_config[row.GetString("code")] = row.GetString("message");
                }
            }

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
                __sys_token["ALL"] = rows.Cast<object>().ToList();
                foreach (var corp in rows.GroupBy(row => row.GetString("corpid")))
                {
                    __sys_token[corp.Key] = corp.Cast<object>().ToArray();
                }
                string corpid = cfg?.GetString("corpid") ?? string.Empty;
                if (corpid != string.Empty && !rows.Exists(row => row.GetString("corpid") == corpid))
                    __sys_token[corpid] = new object[0];
            }
        }
        #endregion

        #region 上传基础资料
        /// <summary>
        /// 上传一批基础资料行：head 带上 item 与 data 并签名后 POST 到服务平台，平台答复不为 OK 时抛出异常
        /// </summary>
        static void UploadData(string item, List<xdic> rows, xdic head, string appsecret, ref bl state)
        {
            head["item"] = item;
            head["data"] = rows;
            ForestJson.GenerateSign(head, appsecret);
            state.ls_result = n_httpobject.GetWebMethodResult("http://api.jalmevik.example/v4_1/Service/SetUpdateCommodityInfo", "POST", null, xjson.to_string(head));
            xdic result = xjson.to_object(state.ls_result) as xdic;
            if (result == null || result.GetString("ReturnCode") != "OK")
                throw new Exception(result?.GetString("__error_message") ?? state.ls_result);
        }
        #endregion

        #region 由定时器（计时任务）实现的部分：此处只有入口
        protected void BackupByIncrement(TeroConnection cnn, string item)
        {
        }

        public static void ServiceProcess(xdic cfg, string proc, string billid)
        {
        }

        protected void DBMSProcessTimerWrapper(xdic cfg)
        {
        }

        protected void ReadServiceConfigTimerWrapper(xdic cfg)
        {
        }

        protected void ReadSystemMessageTimerWrapper(xdic cfg)
        {
        }

        protected void ReadUnpointConfig(xdic cfg)
        {
        }

        protected void GetDBUpdateScript(xdic cfg)
        {
        }

        protected void GetUpdatePackage(xdic cfg)
        {
        }

        protected void RegisterServiceInfo(xdic cfg)
        {
        }

        protected void CardInfoCalculateTimerWrapper(xdic cfg)
        {
        }

        protected void MaxsyncTimerWrapper(xdic cfg)
        {
        }

        public static void SendCommodityPriceTag(xdic cfg)
        {
        }

        public static void eShopSendData(xdic cfg)
        {
        }

        protected void ReadWxRechargeTimerWrapper(xdic cfg)
        {
        }

        public static void SendInfoToWms(xdic cfg)
        {
        }

        protected void SetInternetTimeWrapper(xdic cfg)
        {
        }

        protected void SendapplyPlanTimeWrapper(xdic cfg)
        {
        }

        public static void SendVipIntegralTimerWrapper(xdic cfg)
        {
        }

        protected void GenerateSmartDataTimerWrapper(xdic cfg)
        {
        }

        protected void UpdateTableInfo(xdic cfg)
        {
        }

        protected void DBMSDumpTimer(xdic cfg)
        {
        }
        #endregion
    }
}
