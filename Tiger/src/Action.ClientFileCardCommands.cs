/*
 * More client commands on Action, covering files under the application directory, stored-value
 * cards, receipts and commodity lookup. The file commands build paths from request fields and
 * check them with IsWithinFolder before touching the disk. Generated archives go to temp, and only
 * their names are returned. The card and receipt commands parse a JSON field into an xdic,
 * delegate to GetVipCardsList, WxGetReceiptList or the payment interface, and write the result as
 * JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using g;
using Gob.Net;
using Ionic.Zip;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.OnlinePay;

partial class Action : Broker
{
    #region 客户端（BaseConnection）的数据命令：文件、会员卡、销售
    /// <summary>
    /// Tiger 目录下的文件 FileName 是否存在：答复 true / false
    /// </summary>
    public void ServerFileExists()
    {
        string ls_file = NoName.ApplicationPath + "\\" + Request.Json.GetString("FileName");
        // A path outside the application folder answers "false", the same as a missing file.
        Write(IsWithinFolder(NoName.ApplicationPath, ls_file) && File.Exists(ls_file) ? "true" : "false");
    }

    /// <summary>
    /// 文件信息：filetype 目录（TEMP 为 temp，空为 Tiger 目录）下 RemoteFile 的 item 项（zgFile 的成员，如 moditime、FileSize）；
    /// 文件不存在时答复空
    /// </summary>
    public void GetServerFileInfo()
    {
        string ls_type = Request.Json.GetString("filetype");
        // "TEMP" in any case maps to temp, empty maps to the application folder, and any other
        // value is used as a subfolder. For example, filetype "Log" with RemoteFile "a.txt" gives
        // <app>\Log\a.txt.
        string ls_file = NoName.ApplicationPath + "\\" + (ls_type.ToUpper() == "TEMP" ? "temp\\" : ls_type == string.Empty ? string.Empty : ls_type + "\\") + Request.Json.GetString("RemoteFile");
        if (!IsWithinFolder(NoName.ApplicationPath, ls_file) || !File.Exists(ls_file))
        {
            Write("");
            return;
        }
        // item is matched ignoring case against zgFile's public instance fields. An unknown item
        // gives an empty answer.
        FieldInfo field = typeof(zgFile).GetField(Request.Json.GetString("item"), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        object value = field?.GetValue(base_function.GetFileInfo(ls_file));
        // Dates are written as yyyy-MM-dd HH:mm:ss, other values with ToString.
        Write(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : value?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Tiger 目录下 ini 文件 iniFile 的 [sec] item，无值时为 defval
    /// </summary>
    public void ServerProFileString()
    {
        string ls_ini = NoName.ApplicationPath + "\\" + Request.Json.GetString("iniFile");
        // A path outside the application folder throws, naming the requested file.
        if (!IsWithinFolder(NoName.ApplicationPath, ls_ini)) throw new ServerWarningException("未被授权的文件！(" + Request.Json.GetString("iniFile") + ")");
        Write(new OptionCarry(ls_ini).GetString(Request.Json.GetString("sec"), Request.Json.GetString("item"), Request.Json.GetString("defval")));
    }

    /// <summary>
    /// 程序安装包：Package\&lt;Program&gt; 整个目录压缩到 temp，答复其文件名；无此目录时答复空
    /// </summary>
    public void GetSetupPackage()
    {
        string ls_program = Request.Json.GetString("Program");
        string ls_path = NoName.ApplicationPath + "\\Package\\" + ls_program;
        // Ticks in the name keep archives from separate requests apart.
        string ls_temp = ls_program + "_" + DateTime.Now.Ticks.ToString() + ".zip";
        if (ls_program == string.Empty || !IsWithinFolder(NoName.ApplicationPath + "\\Package", ls_path) || !Directory.Exists(ls_path))
        {
            Write("");
            return;
        }
        // The archive uses the GBK encoding for its entries.
        using (ZipFile zip = new ZipFile(NoName.ApplicationPath + "\\temp\\" + ls_temp, Encoding.GetEncoding("gbk")))
        {
            // The entries are placed under a folder named after Program.
            zip.AddDirectory(ls_path, ls_program);
            zip.Save();
        }
        Write(ls_temp);
    }

    /// <summary>
    /// 储值卡续卡规则（n_onlinepay.GetSupplyRule），jsstr 为 {organ}
    /// </summary>
    public void GetSupplyRule()
    {
        xdic js = Request.Json.GetString("jsstr").to_object() as xdic ?? new xdic();
        n_onlinepay online = n_onlinepay.GetInterFace("储值卡", "jalmevik", null, null);
        online.iniFile = sys_config["iniFile"];
        online.corpid = corpid;
        object re = online.GetSupplyRule(js);
        // A string result is written as it is, anything else as JSON.
        Write(re is string ? re as string : xjson.to_string(re));
    }

    /// <summary>
    /// 储值卡列表（[API] GetVipCardsList），data 为其请求
    /// </summary>
    public void GetVipCardsList()
    {
        xdic dicreq = Request.Json.GetString("data").to_object() as xdic ?? new xdic();
        xdic dicres = new xdic();
        GetVipCardsList(null, dicreq, dicres);
        Write(dicres.to_string());
    }

    /// <summary>
    /// 小票的开票明细（[API] WxGetReceiptList），parm 为 {selldate, posid, receipt, organ}，未给 corpid 时为请求的企业
    /// </summary>
    public void GetReceiptList()
    {
        xdic dicreq = Request.Json.GetString("parm").to_object() as xdic ?? new xdic();
        xdic dicres = new xdic();
        // A request without corpid uses the requesting company.
        if (dicreq.GetString("corpid") == string.Empty) dicreq["corpid"] = corpid;
        WxGetReceiptList(null, dicreq, dicres);
        Write(dicres.to_string());
    }

    /// <summary>
    /// 按条码读取商品：BARLIST 为逗号分隔的条码（主条码或 comm_barcode 的条码），答复商品行
    /// </summary>
    public void ReadCommodityInfo()
    {
        // Empty entries are dropped, so "A,,B," gives A and B.
        string[] bars = Request.Json.GetString("BARLIST").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        // One ? placeholder per barcode.
        string ls_in = string.Join(",", bars.Select(bar => "?"));
        if (bars.Length == 0)
        {
            Write("[]");
            return;
        }
        // The barcodes are passed twice because the placeholder list appears twice, once for
        // main_barcode and once for comm_barcode. For example, "A,B" binds A, B, A, B.
        Write(xjson.to_string(cnn.GetSQLJSon(string.Format("select commodity.* from commodity where commodity.main_barcode in ({0}) or commodity.code in (select code from comm_barcode where barcode in ({0}))", ls_in), bars.Concat(bars).ToArray<object>())));
    }
    #endregion
}
