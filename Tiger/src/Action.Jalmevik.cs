/*
 * Serves API endpoints on the partial Action broker. Each endpoint reads a request xdic and writes
 * its reply into a caller-supplied result xdic. Most endpoints clone the shared
 * UnimassService.sqlcnn template, point the clone at database "db" plus the configured corpid,
 * open it, and dispose it in a finally block or a using block. Several endpoints accept reqData as
 * an object array, a List<object> or a single xdic and turn it into one object array before
 * looping over it. OpenAPIToken issues access tokens and fills the __api_methods map the first
 * time it finds that map empty.
 */
using System;
using System.IO;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using Jalmevik;
using g;
using Jalmevik.Forest;
using Jalmevik.Forest.Tools.ShopExchange;

using Jalmevik.Forest.n_eShop;
using UnimassService = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>;

partial class Action : Gob.Net.Broker
{
    /// <summary>
    /// 修改储值卡密码
    /// </summary>   
    [API]
    public void VipCardChangePwd(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        Jalmevik.OnlinePay.n_onlinepay pay = null;
        // The payment interface is chosen by a fixed card-type name and provider key. Copying
        // corpid and organ from the platform object makes the card call run under the caller's
        // company and store.
        pay = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
        pay.corpid = n_plat.corpid;
        pay.organ = n_plat.organ;
        // The raw result is wrapped by CreateResponse with empty type and tag arguments. Its
        // entries are then copied one key at a time into dicresult, because dicresult belongs to
        // the caller and is filled in place rather than replaced.
        object obj_reqData = pay.VipCardChangePwd(dicrequest);

        xdic response = n_plat.CreateResponse(obj_reqData, "", "") as xdic;

        foreach (var key in response)
        {
            dicresult[key.Key] = key.Value;

        }

    }


    /// <summary>
    /// 交易并修改储值卡积分
    /// </summary>   
    [API]
    public void ModifyVipCardIntegral(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        Jalmevik.OnlinePay.n_onlinepay pay = null;

        pay = Jalmevik.OnlinePay.n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
        pay.corpid = n_plat.corpid;
        pay.organ = n_plat.organ;

        // Cloning the template gives this request its own connection. The database name is "db"
        // plus the pay interface's corpid, so a corpid of 1001 opens db1001.
        SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection);
        cnn.Database = "db" + pay.corpid;
        cnn.Open();
        try
        {
        // The interface runs the integral change on this open connection. The finally block
        // disposes the connection right after, so pay.hc is only usable while this method runs.
        pay.hc = cnn;

        object obj_reqData = pay.ModifyVipCardIntegral(dicrequest);

        xdic response = n_plat.CreateResponse(obj_reqData, "", "") as xdic;
        foreach (var key in response)
        {
            dicresult[key.Key] = key.Value;

        }
        }
        finally
        {
            cnn.Dispose();
        }

    }

    /// <summary>
    /// 获取商品信息
    /// </summary> 
    [API]
    public void GetCommodityInfo(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        string cmdText = string.Empty;
        string barcode = string.Empty;
        object[] reqs = null;
        string organ = string.Empty;
        // scale marks an item that was resolved from a 13-digit weighed-goods barcode. It is reset
        // for each item, and when set it stops perprice from being overwritten by the item's
        // amount.
        int scale = 0;
        decimal perprice = 0;
        decimal amount;
        string code = string.Empty;
        SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection);
        cnn.Database = "db" + UnimassService.sys_config["corpid"];
        cnn.Open();
        try
        {

        // The request data is turned into an object array. Any other type, or a missing reqData,
        // leaves reqs null, and the loop below then throws.
        object obj_reqData = dicrequest["reqData"];
        if (obj_reqData is object[])
        {
            reqs = obj_reqData as object[];
        }
        else if (obj_reqData is List<object>)
        {
            reqs = (obj_reqData as List<object>).ToArray();
        }
        else if (obj_reqData is xdic)
        {
            reqs = new object[] { obj_reqData };
        }

        organ = (dicrequest.GetString("organ"));
        // The platform organ falls back to the configured store when the request gives none. The
        // organ passed to the lookup for each item is taken from the item or the request as is,
        // without this fallback.
        n_plat.organ = (organ == string.Empty ? UnimassService.sys_config["organ"] : organ);

        foreach (var req in reqs)
        {
            scale = 0;
            xdic dic = req as xdic;
            barcode = dic.GetString("barcode");
            // The input barcode is echoed back in every item so the caller can match each answer
            // to what it sent.
            dic["reqBarCode"] = barcode;
            organ = dic.ContainsKey("organ")
                ? dic.GetString("organ")
                : dicrequest.GetString("organ");

            // Codes are resolved in order: the barcode alias table, then a direct commodity code,
            // then the PLU table. The first non-empty answer wins, and SqlEscape is applied to the
            // quoted string lookups.
            cmdText = string.Format("select code from comm_barcode where barcode='{0}'", SqlEscape(barcode));
            code = cnn.GetString(cmdText);
            if (code != string.Empty)
            {
                dic["code"] = code;
            }
            else
            {
                cmdText = string.Format("select code from commodity where code='{0}'", SqlEscape(barcode));
                code = cnn.GetString(cmdText);
                if (code != string.Empty)
                {
                    dic["code"] = code;
                }
                else
                {
                    //商品条码或PLU
                    //5位PLU
                    if (barcode.Length <= 5 && barcode.IsNumber())
                    {
                        // A numeric barcode of at most five characters is tried as a PLU. On a
                        // hit, control jumps to label1 with scale still 0.
                        cmdText = string.Format("select code from sh_tld where plu={0}", barcode);
                        code = cnn.GetString(cmdText);
                        if (code != string.Empty)
                        {
                            dic["code"] = code;
                            //找到
                            goto label1;
                        }
                    }

                    //13位PLU
                    if (barcode.Length == 13 && barcode.IsNumber())
                    {
                        // In a 13-digit numeric barcode, characters 2 to 6 are the PLU and
                        // characters 7 to 11 give perprice. For 2800123004567, the PLU is 00123
                        // (read as plu=123) and perprice is 456 * 0.01 = 4.56. The last character
                        // is not read.
                        cmdText = string.Format("select code from sh_tld where plu={0}", barcode.Substring(2, 5));
                        code = cnn.GetString(cmdText);
                        if (code != string.Empty)
                        {
                            dic["code"] = code;
                            // Setting scale to 1 keeps the perprice just parsed from the barcode,
                            // because the check at label1 only copies the item's amount when scale
                            // is 0.
                            scale = 1;
                            perprice = Int32.Parse(barcode.Substring(7, 5)) * 0.01m;
                            //找到
                            goto label1;
                        }
                    }


                    // If nothing matched, the raw barcode itself is used as the code. The empty
                    // check below therefore only skips items whose barcode was empty.
                    code = barcode;

                    //如果还没有找到,就认为无行
                    if (code == string.Empty)
                    {
                        continue;
                    }


                }
            }

        // label1 is reached either by falling through after a table match or by a goto from a PLU
        // match.
        label1:
            if (scale == 0)
                perprice = dic.GetDecimal("amount");
            List<xdic> result = null;
            // Only the first returned row is kept. When nothing comes back, the item stays in reqs
            // but carries no CommodityInfo.
            result = n_plat.GetCommodityInfo(cnn, organ, code, barcode, perprice, scale) as List<xdic>;
            if (result == null || result.Count == 0)
                continue;
            dic["CommodityInfo"] = result[0];
        }

        // The reply is the same request items, changed in place with reqBarCode, code and
        // CommodityInfo.
        dicresult["Result"] = reqs;
        }
        finally
        {
            cnn.Dispose();
        }

    }


    /// <summary>
    /// 获取促销商品信息
    /// </summary> 
    [API]
    public void GetCommodityPopInfo(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        string cmdText = string.Empty;
        string barcode = string.Empty;
        string organ = string.Empty;

        SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection);
        cnn.Database = "db" + UnimassService.sys_config["corpid"];
        cnn.Open();
        try
        {

        // The store whose promotions are listed comes from the system_config row with code 'MS',
        // not from the request. It is an empty string when that row is missing.
        cmdText = "select message from system_config where code='MS'";
        organ = cnn.GetString(cmdText);

        // sale_price is the special price when it is positive, otherwise price * agio / 100
        // rounded to two places: price 10 and agio 85 give 8.50. Only rows are kept whose end date
        // is today or later, that belong to the two promotion bill types and that have a special
        // price or an agio strictly between 20 and 100. Rows are sorted by sale_price divided by
        // price, with a price of 0 treated as 1, and at most 100 are returned.
        cmdText = string.Format(@"select 
commodity.code,
commodity.name,
commodity.spec,
commodity.unit,
commodity.price,
round(case when pop_info.spec_price>0 then pop_info.spec_price else commodity.price * pop_info.agio * 0.01 end,2) as sale_price,
(case when pop_info.spec_price>0 and pop_info.spec_price < commodity.price then pop_info.spec_price else round(commodity.price * pop_info.agio * 0.01,2) end) as spec_price,
pop_info.agio,
pop_info.startdate,
pop_info.enddate
from commodity inner join pop_info on pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.organ='{0}' and pop_info.bill_type in ('商品特价促销','商品限时特价') and pop_info.code=commodity.code and (pop_info.spec_price>0 or (pop_info.agio>20 and pop_info.agio<100))
where commodity.code=pop_info.code
order by
	round(case when pop_info.spec_price>0 then pop_info.spec_price else commodity.price * pop_info.agio * 0.01 end,2) / (case when commodity.price>0 then commodity.price else 1 end) asc
limit 100
", organ);

        List<xdic> result = cnn.GetSQLJSon(cmdText);

        dicresult["Result"] = result;
        }
        finally
        {
            cnn.Dispose();
        }

    }



    /// <summary>
    /// 上传零售单
    /// </summary> 
    [API]
    public void UpOrderInfo(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        object[] reqs = null;
        string path = string.Empty;
        StringBuilder sb = new StringBuilder();
        xdic req = null;

        SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection);
        cnn.Database = "db" + UnimassService.sys_config["corpid"];
        cnn.Open();
        try
        {

        object obj_reqData = dicrequest["reqData"];
        if (obj_reqData is object[])
        {
            reqs = obj_reqData as object[];
        }
        else if (obj_reqData is xdic)
        {
            reqs = new object[] { obj_reqData };
        }
        else if (obj_reqData is List<object>)
        {
            reqs = (obj_reqData as List<object>).ToArray();
        }

        // CreateResponse with "sell_waste_day" turns the items into a SQL script. The script is
        // run as one transaction, and only when it is non-empty.
        sb = n_plat.CreateResponse(reqs, "sell_waste_day", "") as StringBuilder;
        if (sb.Length > 0)
        {
            cnn.ExecuteTransaction(sb.ToString());
        }

        req = new xdic();
        // The reply is built by a second CreateResponse call on an empty xdic with type
        // "UpOrderInfo". Its entries are copied into dicresult.
        xdic response = n_plat.CreateResponse(req, "UpOrderInfo", "") as xdic;
        foreach (var key in response)
        {
            dicresult[key.Key] = key.Value;

        }

        // The request, the script and the reply are logged to a temp file named with a millisecond
        // timestamp. This happens only after the transaction succeeds, since an exception skips
        // it.
        path = NoName.ApplicationPath + "\\temp\\" + DateTime.Now.ToString("yyyyMMddHHmmssfff")
            + ".txt";
        File.WriteAllText(path, dicrequest.to_string()+"\r\n\r\nsb:\r\n"+sb.ToString()+"\r\n\r\nres:\r\n"+dicresult.to_string());
        }
        finally
        {
            cnn.Dispose();
        }
    }


    /// <summary>
    /// 查询商品折算的销售数量
    /// </summary> 
    [API]
    public void CalculateSalesItems(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        string cmdText = string.Empty;
        string barcode = string.Empty;
        object[] reqs = null;
        string organ = string.Empty;

        SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection);
        cnn.Database = "db" + UnimassService.sys_config["corpid"];
        cnn.Open();
        try
        {

        object obj_reqData = dicrequest["reqData"];
        if (obj_reqData is object[])
        {
            reqs = obj_reqData as object[];
        }
        else if (obj_reqData is List<object>)
        {
            reqs = (obj_reqData as List<object>).ToArray();
        }
        else if (obj_reqData is xdic)
        {
            reqs = new object[] { obj_reqData };
        }

        // This value is overwritten for every item at the ternary below, so it only matters when
        // reqs is empty.
        organ = (dicrequest.GetString("organ"));

        foreach (var req in reqs)
        {
            xdic dic = req as xdic;
            barcode = dic.GetString("barcode");
            dic["reqBarCode"] = barcode;
            organ = dic.ContainsKey("organ")
                ? dic.GetString("organ")
                : dicrequest.GetString("organ");

            // Codes are resolved the same way as in GetCommodityInfo but without the 13-digit
            // weighed-barcode branch. A code that is still unmatched falls back to the raw
            // barcode.
            cmdText = string.Format("select code from comm_barcode where barcode='{0}'", SqlEscape(barcode));
            string code = cnn.GetString(cmdText);
            if (code != string.Empty)
            {
                dic["code"] = code;
            }
            else
            {
                cmdText = string.Format("select code from commodity where code='{0}'", SqlEscape(barcode));
                code = cnn.GetString(cmdText);
                if (code != string.Empty)
                {
                    dic["code"] = code;
                }
                else
                {
                    //商品条码或PLU
                    //5位PLU
                    if (barcode.Length <= 5 && barcode.IsNumber())
                    {
                        cmdText = string.Format("select code from sh_tld where plu={0}", barcode);
                        code = cnn.GetString(cmdText);
                        if (code != string.Empty)
                        {
                            dic["code"] = code;
                            //找到
                            goto label1;
                        }
                    }

                    code = barcode;

                    //如果还没有找到,就认为无行
                    if (code == string.Empty)
                    {
                        continue;
                    }


                }
            }
        label1:

            cmdText = string.Format(@"select 
						commodity.code,
						(case when ifnull(commodity.main_barcode,'')='' then commodity.code else commodity.main_barcode end) as main_barcode,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.costprice,
						(case when ifnull(sell_data.price,0)<=0 then commodity.price else sell_data.price end) as price,
						(case when ifnull(sell_data.memprice,0)<=0 then commodity.memprice else sell_data.memprice end) as memprice,
						(case when ifnull(sell_data.nature,'')='' then commodity.nature else sell_data.nature end) as nature,
						ifnull((select floor(sum(cur_stock.amount) / commodity_chi.amount) from cur_stock,commodity_chi where commodity_chi.id='{0}' and cur_stock.code=commodity_chi.code and cur_stock.organ='{1}' limit 1),0)
							+ ifnull((select sum(amount) from cur_stock where cur_stock.code='{0}' and cur_stock.organ='{1}'),0)
							- ifnull((select sum(sell_waste_day.amount) from sell_waste_day,sys_depart where sell_waste_day.code='{0}' and sys_depart.organ='{1}' and sys_depart.code=sell_waste_day.depart and sell_waste_day.type in ('单品销售','退货','更正','赠送') and commodity.nature in ('单品','散货','组装商品')),0)
							- ifnull((select sum(sell_waste_day.amount * commodity_chi.amount) from sell_waste_day,commodity_chi,sys_depart where commodity_chi.code='{0}' and sell_waste_day.code=commodity_chi.id and sys_depart.organ='{1}' and sell_waste_day.depart=sys_depart.code and sell_waste_day.type in ('单品销售','退货','更正','赠送')),0)  as stock_amou
					from commodity,sell_data
					where commodity.code='{0}'
						and sell_data.code='{0}'
						and sell_data.organ='{1}'", SqlEscape(code), SqlEscape(organ == string.Empty ? UnimassService.sys_config["organ"] : organ));

            List<xdic> result = cnn.GetSQLJSon(cmdText);
            if (result == null || result.Count == 0)
                continue;
            dic["CommodityInfo"] = result[0];
        }

        // The changed items are wrapped by CreateResponse with type "CommodityInfo", and the
        // reply's entries are copied into dicresult.
        xdic response = n_plat.CreateResponse(reqs, "CommodityInfo", "") as xdic;
        foreach (var key in response)
        {
            dicresult[key.Key] = key.Value;

        }
        }
        finally
        {
            cnn.Dispose();
        }
    }

    /// <summary>
    /// 每月经销存汇总表
    /// </summary>
    [API]
    public void w_repo_bmjxc(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection);
        cnn.Database = "db" + UnimassService.sys_config["corpid"];
        cnn.Open();
        try
        {

        // The configured corpid is written into the request before the request is passed as
        // parameters to the stored procedure up_repo_bmjxc.
        dicrequest["corpid"] = UnimassService.sys_config["corpid"];
        List<xdic> result = cnn.GetProcJson("up_repo_bmjxc", dicrequest);
        foreach (var data in result)
        {
            // The order of these lines matters. sum_xsje and sum_zhcb are stored before sum_zhml
            // reads them, and stzhcb before shv. For sales of 1000 and a combined cost of 800, the
            // margin is 200 and zhmlv is 0.2. Both ratios become 0 when their divisor is 0.
            data["sum_xsje"] = data.GetDecimal("sum_zyxs") + data.GetDecimal("sum_lyxs") + data.GetDecimal("sum_zlxs");//销售金额=自营销售+联营销售+赠送销售
            data["sum_zhcb"] = data.GetDecimal("sum_qc1") + data.GetDecimal("sum_gj1") - data.GetDecimal("sum_th1") + data.GetDecimal("sum_dr1") - data.GetDecimal("sum_dc1") + data.GetDecimal("sum_ccdz1") - data.GetDecimal("sum_qm1") + data.GetDecimal("sum_lycb") + data.GetDecimal("sum_zlcb");//综合成本=期初+购进-退货+调入-调出+存储调整-期末+联营成本+赠销成本
            data["sum_zhml"] = data.GetDecimal("sum_xsje") - data.GetDecimal("sum_zhcb");//综合毛利额=销售金额-综合成本
            data["zhmlv"] = data.GetDecimal("sum_xsje") == 0 ? 0 : data.GetDecimal("sum_zhml") / data.GetDecimal("sum_xsje");//综合毛利率=综合毛利额/销售金额。
            data["sum_sh"] = 0 - (data.GetDecimal("sum_kcdg1") - data.GetDecimal("sum_kcdd1") + data.GetDecimal("sum_by1") - data.GetDecimal("sum_bs1") + data.GetDecimal("sum_py1") - data.GetDecimal("sum_pk1") + data.GetDecimal("sum_cbcy1"));//损耗=0-(盘点盘盈-盘点盘亏+报溢-报损+盘盈-盘亏+成本差异)
            data["stzhcb"] = data.GetDecimal("sum_qc1") + data.GetDecimal("sum_gj1") - data.GetDecimal("sum_th1") + data.GetDecimal("sum_dr1") - data.GetDecimal("sum_dc1") + data.GetDecimal("sum_ccdz1") - data.GetDecimal("sum_qm1");//实体综合成本=期初+购进-退货+调入-调出+存储调整-期末
            data["shv"] = data.GetDecimal("stzhcb") == 0 ? 0 : data.GetDecimal("sum_sh") / data.GetDecimal("stzhcb");//损耗率=损耗/实体综合成本。	
        }
        dicresult["ReturnCode"] = "OK";
        dicresult["Result"] = result;
        }
        finally
        {
            cnn.Dispose();
        }
    }



    /// <summary>
    /// 获取平台的API列表
    /// </summary>
    [API]
    public void GetPlatformAPIJson(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        string cmdText = string.Empty;
        string path = string.Empty;

        using (SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection))
        {
            cnn.Database = "db" + UnimassService.sys_config["corpid"];
            cnn.Open();

            // The exchange is looked up by a fixed name. When it is not found, no query runs and
            // Result is an empty list instead of null.
            ShopExchange exchange = ShopExchange.GetShopExchange("正禾软件") as ShopExchange;
            if (exchange != null) exchange.sys_config = sys_config;
            List<xdic> reqs = (exchange != null ? exchange.GetPlatformAPIJson(cnn, dicrequest, string.Empty) : null);
            dicresult["Result"] = reqs ?? new List<xdic>();
        }
    }

    /// <summary>
    /// 获取门店数据库文件
    /// </summary>
    [API]
    public void GetSQLiteFile(object n_plat, xdic dicreq, xdic dicres)
    {
        string organ = string.Empty;
        string path = string.Empty;
        string filename = DateTime.Now.Ticks.ToString() + ".tmp";
        // The request's corpid must equal the server's configured corpid, and organ must be
        // non-empty.
        if (dicreq.GetString("corpid") != UnimassService.sys_config["corpid"])
            throw new ServerWarningException("用户代码错误!");

        if (dicreq.GetString("organ") == string.Empty)
            throw new ServerWarningException("无有效的请求门店");

        organ = dicreq.GetString("organ");

        // An organ containing invalid file-name characters or ".." is rejected, so the built path
        // always names one .sdb file directly inside the data folder.
        if (organ.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || organ.Contains(".."))
            throw new ServerWarningException("无有效的请求门店");

        //这里根据用户代码去门店数据库文件
         path = NoName.ApplicationPath + @"\..\Puma\data\" + organ + ".sdb";

        if (!System.IO.File.Exists(path))
            throw new ServerWarningException("数据库文件不存在!");

        // The database file is copied under a tick-based name, and the client is given the /Temp/
        // web path of that copy. SQLiteModitime is read from the source file, not from the copy.
        System.IO.File.Copy(path, NoName.ApplicationPath + @"\temp\" + filename);

        dicres["status"] = "OK";
        dicres["ReturnCode"] = "OK";
        dicres["ServerFile"] = @"/Temp/" + filename;
        dicres["SQLiteModitime"] = new FileInfo(path).LastWriteTime;

    }


    /// <summary>
    /// 获取服务器基本信息
    /// </summary>
    public void GetServiceBaseInfo(xdic dicreq, xdic dicres)
    {
        // The instance overload forwards to the static endpoint with a null platform argument.
        GetServiceBaseInfo(null, dicreq, dicres);
    }


    /// <summary>
    /// 获取数据字典
    /// </summary>
    [API]
    public static void GetServiceBaseInfo(object n_plat, xdic dicreq, xdic dicres)
    {
        string[] dws = null;
        xdic dic = new xdic();
        // item is a comma-separated list of names. An empty item leaves dws null, and null is then
        // passed to GetDataWindowChildData.
        string items = dicreq.GetString("item");
        if (items != string.Empty)
            dws = items.Split(',');

        using (SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection))
        {
            cnn.Database = "db" + UnimassService.sys_config["corpid"];
            cnn.Open();

            ShopExchange exchange = ShopExchange.GetShopExchange("正禾软件") as ShopExchange;
            dic = exchange.GetDataWindowChildData(cnn, dws);
        }

        dicres["ReturnCode"] = "OK";
        dicres["Result"] = dic;

    }

    /// <summary>
    /// 数据交换
    /// </summary>
    [API]
    public void DataExchange(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicrequest, xdic dicresult)
    {
        object[] reqs = null;
        string path = string.Empty;
        string datatype = string.Empty;
        string tmp = string.Empty;
        string wmslpath = string.Empty;

        StringBuilder sb = new StringBuilder();
        SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection);
        cnn.Database = "db" + UnimassService.sys_config["corpid"];
        cnn.Open();

        //添加WMS交换日志
        tmp = DateTime.Now.Ticks.ToString();
        // A log folder is made for each day. File.Exists returns false for a directory, so
        // CreateDirectory runs on every call, and it does nothing when the folder already exists.
        wmslpath = NoName.ApplicationPath + @"\wmslog\" + DateTime.Now.ToString("yyyy-MM-dd");
        if (!File.Exists(wmslpath))
            Directory.CreateDirectory(wmslpath);
        // The raw request is logged before any processing, so a failed exchange still leaves its
        // input on disk. The same tick value is later passed to CreateResponse as its tag.
        File.WriteAllText(wmslpath + @"\wms_data_" + tmp + ".txt", dicrequest.to_string());


        datatype = dicrequest.GetString("datatype");

        object obj_reqData = dicrequest["reqData"];
        if (obj_reqData is object[])
        {
            reqs = obj_reqData as object[];
        }
        else if (obj_reqData is xdic)
        {
            reqs = new object[] { obj_reqData };
        }
        else if (obj_reqData is List<object>)
        {
            reqs = (obj_reqData as List<object>).ToArray();
        }

        // The platform object is given this connection and the configured corpid and organ,
        // whatever the request contains.
        n_plat.sqlconn = cnn;
        n_plat.corpid = UnimassService.sys_config["corpid"];
        n_plat.organ = UnimassService.sys_config["organ"];

        // Calls that lock the same IsExchangeRunning object build and run their scripts one at a
        // time. The script runs as a single transaction only when it is non-null and non-empty.
        lock (IsExchangeRunning)
        {
            sb = n_plat.CreateResponse(reqs, datatype, tmp) as StringBuilder;

            if (sb != null && sb.Length > 0)
            {
                cnn.ExecuteTransaction(sb.ToString());
            }
        }

        dicresult["status"] = "OK";
        dicresult["ReturnCode"] = "OK";
    }


    /// <summary>
    /// 获取商品列表
    /// </summary>
    [API]
    public void GetCommodityList(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicreq, xdic dicres)
    {
        string cmdText = string.Empty;

        List<xdic> reqs = null;

        int startrow = dicreq.GetInt32("startrow");
        int rownum = dicreq.GetInt32("rownum");
        string organ = dicreq.GetString("organ");
        DateTime startdate = dicreq.GetDateTime("startdate");
        // enddate defaults to the current time when the request omits it.
        DateTime enddate = (dicreq.ContainsKey("enddate") ? dicreq.GetDateTime("enddate") : DateTime.Now);

        if (organ == string.Empty) organ = UnimassService.sys_config["organ"];

        // The placeholders are {0} organ, {1} start, {2} end, {3} row offset and {4} row count. A
        // row is selected when either table changed at or after the start and neither changed
        // after the end. Ordering by moditime and then nd keeps paging stable.
        cmdText = @"select
				sell_data.organ,
				sell_data.depart,
				commodity.code,
				commodity.main_barcode,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.sort,
				(case when ifnull(sell_data.costprice,0)<=0 then commodity.costprice else sell_data.costprice end) as costprice,
				(case when ifnull(sell_data.price,0)<=0 then commodity.price else sell_data.price end) as price,
				(case when ifnull(sell_data.memprice,0)<=0 then commodity.memprice else sell_data.memprice end) as memprice,
				(case when ifnull(sell_data.provider,'')='' then commodity.provider else sell_data.provider end) as provider,
				commodity.producer,
				commodity.nature,
				commodity.jjfs
			from commodity,sell_data
			where (commodity.moditime>='{1}' or sell_data.moditime>='{1}')
				and commodity.moditime<='{2}' and sell_data.moditime<='{2}'
				and sell_data.code=commodity.code and sell_data.organ='{0}'
			order by commodity.moditime,commodity.nd
			limit {3},{4};";

        // With a negative startrow or a rownum of 0 or less, no query runs and Result is null.
        if (startrow >= 0 && rownum > 0)
        {
            cmdText = string.Format(cmdText, SqlEscape(organ), startdate.ToString("yyyy-MM-dd HH:mm:ss"), enddate.ToString("yyyy-MM-dd HH:mm:ss"),
                startrow, rownum);

            using (SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection))
            {
                cnn.Database = "db" + UnimassService.sys_config["corpid"];
                cnn.Open();

                reqs = cnn.GetSQLJSon(cmdText);
            }
        }

        dicres["ReturnCode"] = "OK";
        dicres["Result"] = reqs;

    }


    /// <summary>
    /// 获取商品分类列表
    /// </summary>
    [API]
    public void GetSortList(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicreq, xdic dicres)
    {
        string cmdText = string.Empty;


        List<xdic> reqs = null;

        int startrow = dicreq.GetInt32("startrow");
        int rownum = dicreq.GetInt32("rownum");
        string organ = dicreq.GetString("organ");
        DateTime startdate = dicreq.GetDateTime("startdate");
        DateTime enddate = (dicreq.ContainsKey("enddate") ? dicreq.GetDateTime("enddate") : DateTime.Now);

        if (organ == string.Empty) organ = UnimassService.sys_config["organ"];

        // This template uses only {1}, {3} and {4}. string.Format ignores the extra organ and
        // end-date arguments, so only the start time filters the rows.
        cmdText = @"select
				corpid,
				code,
				name
			from comm_sort
			where comm_sort.moditime>='{1}'
			order by comm_sort.moditime,comm_sort.nd
			limit {3},{4};";

        if (startrow >= 0 && rownum > 0)
        {
            cmdText = string.Format(cmdText, organ, startdate.ToString("yyyy-MM-dd HH:mm:ss"), enddate.ToString("yyyy-MM-dd HH:mm:ss"),
                startrow, rownum);

            using (SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection))
            {
                cnn.Database = "db" + UnimassService.sys_config["corpid"];
                cnn.Open();

                reqs = cnn.GetSQLJSon(cmdText);
            }
        }

        dicres["ReturnCode"] = "OK";
        dicres["Result"] = reqs;

    }

    /// <summary>
    /// 获取储值卡列表
    /// </summary>
    [API]
    public void GetVipCardsList(Jalmevik.Forest.n_eShop.n_eShop n_plat, xdic dicreq, xdic dicres)
    {
        string cmdText = string.Empty;
        List<xdic> reqs = null;
        int startrow = dicreq.GetInt32("startrow");
        int rownum = dicreq.GetInt32("rownum");
        string mobile = dicreq.GetString("mobile");

        string organ = dicreq.GetString("organ");

        DateTime startdate = dicreq.GetDateTime("startdate");
        DateTime enddate = (dicreq.ContainsKey("enddate") ? dicreq.GetDateTime("enddate") : DateTime.Now);


        cmdText = @"select
	vip_cards.card_id,
	vip_cards.card_face,
	vip_cards.customer_id,
	vip_customers.name,
	vip_customers.sex,
	vip_customers.mobile,
	vip_customers.address,
	vip_cards.card_money,
	vip_cards.integral_all,
	vip_cards.state,
	vip_cards.card_type,
	vip_cards.vip_type,
	vip_cards.startdate,
	vip_cards.stopdate,
	ifnull((select sum(card_money) from vip_bags where vip_bags.book_id=vip_cards.book_id and vip_bags.nature='05'),0) as card_pre
from vip_cards left join vip_customers on vip_customers.id=vip_cards.customer_id
where (vip_cards.moditime>='{1}' or vip_customers.moditime>='{1}')
order by vip_cards.moditime,vip_cards.nd
limit {3},{4};";

        // A rownum of 0 or less becomes 9999. That makes the condition below true on every call,
        // so the query always runs.
        if (rownum <= 0)
        {
            rownum = 9999;
        }


        // A mobile number longer than five characters adds an exact mobile filter through
        // gf_add_where. This happens before string.Format, and the template uses only the start
        // time, offset and count.
        if (mobile.Length > 5)
            cmdText = cmdText.gf_add_where(" and vip_customers.mobile='" + SqlEscape(mobile) + "' ");

        if (startrow > 0 || rownum > 0)
        {
            cmdText = string.Format(cmdText, organ, startdate.ToString("yyyy-MM-dd HH:mm:ss"), enddate.ToString("yyyy-MM-dd HH:mm:ss"),
                startrow, rownum);

            using (SQLDbConnection cnn = (UnimassService.sqlcnn.Clone() as SQLDbConnection))
            {
                cnn.Database = "db" + UnimassService.sys_config["corpid"];
                cnn.Open();

                reqs = cnn.GetSQLJSon(cmdText);
            }
        }

        dicres["ReturnCode"] = "OK";
        dicres["Result"] = reqs;

    }



    /// <summary>
    /// 获取API访问令牌
    /// </summary>
    [PublicCommand]
    public void OpenAPIToken()
    {
        // The app id and key are read from the query string. apiidkey.check returns null when they
        // do not match.
        string appid = Request.QueryString["appid"];
        string appkey = Request.QueryString["appkey"];

        xdic dicres = new xdic();

        Response.Headers["Content-Type"] = "application/json; charset=utf-8";

        key123 apikey = apiidkey.check(appid, appkey);
        if (apikey != null)
        {
            dicres["token"] = apitoken.add(this, apikey);
        }
        else
        {
            dicres["errmsg"] = "appid is not match appkey.";
        }

        // The JSON reply is written before the method map is built, so the first caller gets its
        // token even while reflection is still running.
        Write(dicres.to_string());



        // The map is filled only while it is empty. It takes every public method marked with
        // APIAttribute, keyed by the attribute's Action or else the method name. Dictionary.Add
        // throws if two methods share a key.
        if (__api_methods.Count == 0)
        {
            Type t = this.GetType();

            MethodInfo[] ms = t.GetMethods();
            foreach (var pi in ms)
            {
                var attrs = pi.GetCustomAttributes(typeof(APIAttribute), false);
                if (attrs.Length == 0)
                {
                    continue;
                }

                APIAttribute attr = attrs[0] as APIAttribute;

                __api_methods.Add(attr.Action ?? pi.Name, pi);
            }
        }
    }


    public void ReadCustomerToken(object obj1)
    {
    }
}
