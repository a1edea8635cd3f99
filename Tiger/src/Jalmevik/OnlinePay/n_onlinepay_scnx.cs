/*
 * Runs a bank scan-to-pay channel. OnlinePay normalises the incoming order dictionary, builds a
 * request header and body, and passes them with merchant credentials to PostRequest, which calls a
 * reflectively loaded SMx assembly; it then maps the bank's order state onto the common status
 * fields. GetOnlinePayResult and OnlinePayCancel only rewrite the function keys before calling
 * OnlinePay. Credentials come from the instance properties, or from sys_config when it is set;
 * each numbered subclass fills sys_config from its own static __config. Every request and reply is
 * written to a dated text file with the secret fields masked.
 */
namespace Jalmevik.OnlinePay {
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using Jalmevik;
using Jalmevik.Forest;
using Gob;
using System.Text;
using g;

public class n_onlinepay_scnx : n_onlinepay {

/// <summary>
/// Created by a loader the first time that loader resolves its method. The methods are looked up as
/// static, so Invoke ignores this target.
/// </summary>
private static object sobj;

/// <summary>
/// The resolved MethodInfos are cached per process and shared by all instances. __post comes from
/// SMx2.0.dll, while __make and __Decrypt come from SMx.dll.
/// </summary>
private static System.Reflection.MethodInfo __make;

private static System.Reflection.MethodInfo __post;

private static System.Reflection.MethodInfo __Decrypt;

/// <summary>
/// These credential properties are used only when sys_config is null. In that case AppID, MchtNo
/// and AppSecret must be non-empty, or OnlinePay throws before any request is made.
/// </summary>
internal string AppID { get; set; }
   
internal string MchtNo { get; set; }   

internal string AppSecret { get; set; }   

internal string devFpId { get; set; }

internal string userId { get; set; }

internal string pub_key_str{get;set;}

internal string pri_key_str{get;set;}

internal string pub_key_sign_str{get;set;}

internal string pri_key_sign_str{get;set;}

/// <summary>
/// Order description. When it is null or empty, OnlinePay uses the WeiXin/subject option and then a
/// fixed default text.
/// </summary>
public string Subject { get; set; }

/// <summary>
/// Copied unchanged into the request body as "RequestType".
/// </summary>
public string RequestType { get; set; } = "";

    public n_onlinepay_scnx() {
        InterFaceType = "四川农信";
    }

    /// <summary>
    /// Handles every function: createandpay, query/refresh and cancel/close/return, chosen by
    /// "Func" or, failing that, "PayType". It writes defaults back into js, and it mutates
    /// salesitems in place. It returns the reply's body dictionary enriched with code,
    /// order_status, trade_status, retcode and the echoed money.
    /// </summary>
    public override object OnlinePay(xdic js) {
        string ls_func="";
        string ls_temp="";
        string ls_api="";
        string ls_subject="";
        string ls_3rdRetMessage="";
        string ls_paytypecode="";
        string ls_body_text="";
        string ls_money="";
        string ls_token="";
        string ls_retcode="";
        string ls_organ="";
        string ls_paytype=ForestJson.GetItem(js,"payment");
        string ls_org_tradeno="";
        string ls_cur_pay="";
        xdic js_hd=new xdic();
        xdic js_body=new xdic();
        double dec_money=0d;
        string ls_jsondata="";
        string ls_respMsg="";
        DateTime dt_requestTime=DateTime.Now;
        ls_subject=Subject??"";
        if(ls_subject==string.Empty&&Options!=null)ls_subject=Options.GetString("WeiXin","subject");
        if(ls_subject==string.Empty)ls_subject="微信支付付款";

        // The device fingerprint is taken from the MAC address once and then kept on the instance
        // for later calls.
        if(devFpId==null)devFpId=base_function.GetMac();
       
        ForestJson.SetItem(js, "subject", ls_subject);
        // A dash-free GUID is already 32 characters, so Substring(0,32) drops the appended ticks.
        // For example, 32 hex characters plus 18 tick digits make 50, and only the GUID part
        // remains.
        ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
        ls_money=ForestJson.GetItem(js, "SaleMoney");
        // ls_money is only echoed back as SaleMoney/total_amount in the result. The amount
        // actually charged comes from cur_pay.
        if(ls_money==string.Empty||!base_function.IsNumber(ls_money))ls_money=ForestJson.GetItem(js, "sum_pay");

        ls_org_tradeno=ForestJson.GetItem(js, "order_sn");
       
        // Order numbers longer than 20 characters are rejected. The same 20-character length is
        // what the padding below produces.
        if(ls_org_tradeno.Length>20)throw new Exception("订单号长度超长!");

        if(ls_org_tradeno==string.Empty)
        {
            ls_org_tradeno=ForestJson.GetItem(js, "billid");
            js["order_sn"]=ls_org_tradeno;
        }
                        
        ls_func = ForestJson.GetItem(js, "Func");
        if(ls_func==string.Empty)ls_func=ForestJson.GetItem(js, "PayType");

        // When cur_pay is empty it is filled from the first non-empty of total_fee, SaleMoney,
        // pay_total and Total, in that order.
        if(ForestJson.GetItem(js,"cur_pay")==string.Empty){
            js["cur_pay"]=js["total_fee"];
            if(ForestJson.GetItem(js,"cur_pay")==string.Empty)
            {
                js["cur_pay"]=js["SaleMoney"];
            }
            if(ForestJson.GetItem(js,"cur_pay")==string.Empty)
            {
                js["cur_pay"]=js["pay_total"];
            }
            if(ForestJson.GetItem(js,"cur_pay")==string.Empty)
            {
                js["cur_pay"]=js["Total"];
            }
        }

        // Numbers shorter than 10 characters are replaced by a 20-character one built from the
        // date prefix and the tick count. With an 18-digit tick count, Substring(0, 20-18) keeps
        // "20", giving "20" plus 18 digits.
        if(ls_org_tradeno.Length<10)
        {
            ls_org_tradeno=DateTime.Now.Ticks.ToString();
            ls_body_text=DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0,20-ls_org_tradeno.Length);
            ls_org_tradeno=ls_body_text+ls_org_tradeno;
            ForestJson.SetItem(js, "order_sn", ls_org_tradeno);
        }

        ls_organ=ForestJson.GetItem(js, "organ");
        if(ls_organ==string.Empty&&Options!=null)
        {
            ls_organ=Options.GetString("Main","Organ");
            ForestJson.SetItem(js, "organ", ls_organ);
        }
        // Ensures "organ" ends up as "0000" when neither js nor the Main/Organ option supplied a
        // value.
        if(string.IsNullOrEmpty(ls_organ))ForestJson.SetItem(js, "organ", "0000");

        ls_token=ForestJson.GetItem(js, "ScanPayNo");
        if(ls_token != string.Empty)
        {
            // The first two characters of the scanned code choose the payment label returned as
            // PayMent. Three prefixes also set js["pay_type"] to "1", "2" or "3".
            switch(ls_token.Substring(0,2))
            {
                case "28":
                    ls_paytype="支付宝";
                    js["pay_type"] = "2";
                    break;
                case "13":
                    ls_paytype="微信";
                    js["pay_type"] = "1";
                    break;
                case "51":
                    ls_paytype="翼支付";
                    break;
                case "62":
                    ls_paytype="银联云闪付";
                    break;
                case "01":
                    ls_paytype="数币";
                    break;
                case "xx":
                    ls_paytype="百度";
                    js["pay_type"] = "3";
                    break;
                default:
                    break;
            }
        }

        if((AppID==null||AppID==string.Empty)&&sys_config==null)throw new ServerWarningException("未能获取AppID，不能完成支付！");
        if((MchtNo==null||MchtNo==string.Empty)&&sys_config==null)throw new ServerWarningException("未能获取mchtNo，不能完成支付！");
        if((AppSecret==null||AppSecret==string.Empty)&&sys_config==null)throw new ServerWarningException("未能获取AppSecret，不能完成支付！");

        xdic sp_acc = null;
        // A createandpay pass changes ls_func to "query" and loops once more. Every other function
        // breaks after its single request.
        while(true){
        switch(ls_func)
		{
			case "createandpay":
		    // Create-and-pay requires a numeric cur_pay greater than zero. The order number itself
		    // becomes reqSsn.
		    if(ForestJson.GetItem(js,"cur_pay")==string.Empty||!base_function.IsNumber(ForestJson.GetItem(js,"cur_pay"))){
                throw new Exception("微支付不允许空刷！");
            }
            dec_money=double.Parse(ForestJson.GetItem(js,"cur_pay"));
            if(dec_money<=0)throw new Exception("收银金额错误！");
            ls_cur_pay=ForestJson.GetItem(js,"cur_pay");
            if(base_function.IsNumber(ls_cur_pay))js["Total"]=ls_cur_pay;
            js["reqSsn"]=ls_org_tradeno;
            ls_body_text="reqSsn,reqTime,mchtNo,token,mchtSecId,mchtSecName,mchtSaffId,mchtTermId,notifyUrl,validTime,orderAmt,orderDesc,goodsDetail,mobileNo,isDevice,longitude,latitude,baseStationInfo";
            ls_api="https://open.scrcu.com/open-gate/qrcodepay/OPC321560202000100000000";
			 break;
			case "query":
			case "refresh":
            // Query and cancel requests get a fresh 32-character lowercase reqSsn. The order being
            // acted on is sent as origReqSsn.
            js["reqSsn"]=base_function.GenerateGUID().ToLower().Replace("-","");
			    ls_body_text="reqSsn,reqTime,mchtNo,origReqSsn,origReqTime,mobileNo,isDevice,longitude,latitude,baseStationInfo,pagyPayTxnSsn";
                ls_api="https://open.scrcu.com/open-gate/qrcodepay/OPC321560202000100000300";
			 break;
			case "cancel":
			case "close":
			case "return":
            js["reqSsn"]=base_function.GenerateGUID().ToLower().Replace("-","");
			    ls_body_text="reqSsn,reqTime,mchtNo,origReqSsn,origReqTime,isDevice,latitude,longitude,baseStationInfo";
                ls_api="https://open.scrcu.com/open-gate/qrcodepay/OPC321560202000100001000";
			 break;
		}
        try{
                // Renames sales item fields to the bank's goods names and removes the originals.
                // goodsPrice is sum_sell/amount rounded to two places, so 10.00/3 gives 3.33. Any
                // exception, such as a zero amount, abandons the remaining items silently, and
                // items already rewritten keep their new keys.
                if(js["salesitems"]!=null&&js["salesitems"] is object[])
                {
                    object[] dear = js["salesitems"] as object[];
                    foreach(var des in dear)
                    {
                        xdic dess = des as xdic;
                        dess["goodsNo"]=dess["barcode"];
                        dess["goodsName"]=dess.GetString("name")==string.Empty?"无名":dess.GetString("name").Replace("\"","#").Replace("&","").Replace("=","");       
                        dess["goodsNum"]=dess["amount"];
                        dess["goodsPrice"]=Math.Round(dess.GetDecimal("sum_sell")/dess.GetDecimal("amount"),2);
                        dess.Remove("barcode");
                        dess.Remove("name");
                        dess.Remove("amount");
                        dess.Remove("sum_sell");
                        dess.Remove("code");
                    }
                }
        }catch{}

            xdic js_body_data = new xdic();
            if(sys_config==null){
                js_body_data["appId"] = AppID;
                js_body_data["AppSecret"] = AppSecret;
                js_body_data["devFpId"] = devFpId;
                js_body_data["userId"] = userId;
                js_body_data["MchtNo"] = MchtNo;
                js_body_data["pub_key_str"] = pub_key_str;
                js_body_data["pri_key_str"] = pri_key_str;
                js_body_data["pub_key_sign_str"] = pub_key_sign_str;
                js_body_data["pri_key_sign_str"] = pri_key_sign_str;
            }else{
                // With sys_config set, the credentials come from its generic keys: SecretKey,
                // Agentid, PartnerID, PUBLIC_KEY, PRIVATE_KEY, parm and openid.
                js_body_data["appId"] = sys_config["AppID"];
                js_body_data["AppSecret"] = sys_config["SecretKey"];
                js_body_data["devFpId"] = devFpId;
                js_body_data["userId"] = sys_config["Agentid"];
                js_body_data["MchtNo"] = sys_config["PartnerID"];
                js_body_data["pub_key_str"] = sys_config["PUBLIC_KEY"];
                js_body_data["pri_key_str"] = sys_config["PRIVATE_KEY"];
                js_body_data["pub_key_sign_str"] = sys_config["parm"];
                js_body_data["pri_key_sign_str"] = sys_config["openid"];
            }

            js_hd["appId"] = js_body_data["AppID"];
            js_hd["version"] = "1.0.0";
            js_hd["charset"] = "UTF-8";
            // The 17-digit timestamp is followed by Random.Next(100,999), which yields 100 to 998,
            // so requestId is always 20 digits.
            js_hd["requestId"] = DateTime.Now.ToString("yyyyMMddHHmmssfff") + (new Random()).Next(100,999).ToString();
            js_hd["appSecret"] = js_body_data["AppSecret"];
            js_hd["requestTime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            js_hd["fmKey"] = "";
            js_hd["devFpId"] = devFpId;
            js_hd["signData"] = "";
            js_hd["accessToken"] = "";
            js_hd["userId"] = js_body_data["userId"];
            js_hd["userDevIp"] = "";
            js_hd["srcSysIp"] = "";
            js_hd["reserve"] = "";
            js_hd["reqChanType"] = "";
            js_hd["reqChan"] = "";
            js_hd["srcSysId"] = "";
            js_hd["srcSysDevId"] = "";
            js_hd["devDataId"] = "";
            js_hd["devDataAppVersion"] = "";
            js_hd["devDataDevType"] = "";
            js_hd["devDataOsVersion"] = "";
            js_hd["devDataIsCrack"] = "";
            js_hd["devDataPosX"] = "";
            js_hd["devDataPosY"] = "";
            js_hd["devDataPhoneNo"] = "";
            js_hd["devDataIsWifi"] = "";
            js_hd["devDataBrand"] = "";
            js_hd["devDataClientInfo"] = "";
            js_body["reqSsn"] = js["reqSsn"];
            // Both reqTime and origReqTime are taken from the order's busdate, not from the
            // current time.
            js_body["reqTime"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
            js_body["mchtNo"] = js_body_data["MchtNo"];
            js_body["token"] = js["ScanPayNo"];
            js_body["mchtSecId"]="";
            js_body["mchtSecName"]="";
            js_body["mchtSaffId"]="";
            js_body["mchtTermId"]="00000000";
            js_body["notifyUrl"]="";
            js_body["validTime"]=60;
            js_body["orderAmt"]=js["cur_pay"];
            js_body["orderDesc"]=ls_subject;
            js_body["goodsDetail"]=js["Detail"];
            js_body["mobileNo"] = "";
            js_body["isDevice"] = "";
            js_body["longitude"] = "";
            js_body["latitude"] = "";
            js_body["baseStationInfo"] = "";
            js_body["origReqSsn"] = ls_org_tradeno;
            js_body["origReqTime"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
            js_body["RequestType"] = RequestType;
            // Bundles the credentials with the header under "h" and the body under "p". This
            // bundle is the single argument PostRequest forwards to the SMx library along with the
            // function name.
            xdic jsondata = new xdic("appId", js_body_data.GetString("AppID"), "appSecret", js_body_data.GetString("AppSecret"), "userId", js_body_data.GetString("userId"), "pub_key_str", js_body_data.GetString("pub_key_str"), "pri_key_str", js_body_data.GetString("pri_key_str"), "pub_key_sign_str", js_body_data.GetString("pub_key_sign_str"), "pri_key_sign_str", js_body_data.GetString("pri_key_sign_str"), "h", js_hd, "p", js_body);
            // Logs go to ApplicationPath\ResultFiles\yyyy-MM-dd\, one file per request, named by
            // order number and tick count.
            ls_respMsg=NoName.ApplicationPath+"\\ResultFiles\\"+DateTime.Now.ToString("yyyy-MM-dd")+"\\";
            if(!Directory.Exists(ls_respMsg))Directory.CreateDirectory(ls_respMsg);
            sp_acc = null;
            try{
                ls_respMsg = ls_respMsg+ls_org_tradeno+"_"+DateTime.Now.Ticks.ToString()+".txt";
                ls_temp = PostRequest(jsondata,ls_func);
                xdic tmp_body = xjson.to_object(ls_temp) as xdic;
                // The result keeps only the reply's "body" plus every credential entry of the
                // request. The "h" and "p" entries are skipped.
                sp_acc = new xdic("body",tmp_body["body"]);
                foreach(var item in jsondata){
                    if(item.Key=="p"||item.Key=="h")continue;
                    else
                    sp_acc[item.Key] = item.Value;
                }
            }catch(Exception lnv_e){
                ls_temp=lnv_e.Message+"\r\n"+lnv_e.StackTrace;
                // On createandpay, a name-resolution failure is turned into a "DNS Error!" result.
                // Every other exception is rethrown, after the finally block has written the log.
                if(ls_func=="createandpay" && (lnv_e.Message.StartsWith("未能解析此远程名称:")|| lnv_e.Message.StartsWith("The remote name could not be resolve"))){
					sp_acc = new xdic();
                    sp_acc["code"]="DNS Error!";
                    sp_acc["err_msg"]=lnv_e.Message.Replace("'","");
                }else{
					throw lnv_e;
				}
            }finally{
                // Failures while writing the log are ignored, so logging never changes the payment
                // outcome. Secret keys are masked in both the header and the result.
                try{
                    File.WriteAllText(ls_respMsg, ls_api + "\r\n\r\nRequestTime:\r\n" + dt_requestTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nbody:\r\n" + xjson.to_string(js_body) + "\r\n\r\nheader:\r\n" + xjson.to_string(MaskSecrets(js_hd)) + "\r\n\r\ndata:\r\n" + ls_jsondata + "\r\n\r\n银行返回Result:\r\n" + ls_temp + "\r\n\r\n解析Return:\r\n" + xjson.to_string(MaskSecrets(sp_acc))+"\r\n\r\nReturnTime:\r\n"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }catch{}
            }
                    
            ls_paytypecode = sp_acc.GetString("errorCode"); 
            sp_acc = sp_acc["body"] as xdic;
            if(ls_func!="createandpay"){
                break;
            }
            if(ls_paytypecode=="EBAP001071"){
                sp_acc["orderState"]="09";
                break;
            }
            // After create-and-pay, waits 800 ms and runs the loop again as a query; that pass
            // leaves through the break above.
            System.Threading.Thread.Sleep(800);
            ls_func="query";
           

        }
        // These bank response codes force orderState "09", which the switch below treats as a
        // closed order.
        ls_paytypecode = sp_acc.GetString("respCode");
        switch(ls_paytypecode){
            case "EBAP001006":
            case "EBAP001026":
            case "EBAP001071":
                sp_acc["orderState"]="09";
                break;
        }

        // "00" means success, and "01"-"03" and "09" mean a closed, failed order. "13" fails
        // without being marked closed. Any other state counts as a wait, unless busdate parses and
        // is more than two minutes old. For example, busdate 10:00 checked at 10:03 gives
        // ORDER_FAIL.
        ls_paytypecode=sp_acc.GetString("orderState");
        switch(ls_paytypecode)
        {
            case "00":
                ls_retcode="OK";
                sp_acc["code"]="SUCCESS";
                sp_acc["Status"]="00";
                sp_acc["order_status"]="SUCCESS";
                sp_acc["trade_status"]="TRADE_SUCCESS";
                break;
            case "01":
            case "02":
            case "03":
            case "09":
                ls_retcode="ORDER_FAIL";
                sp_acc["code"]="ORDER_FAIL";
                sp_acc["order_status"]="ORDER_FAIL";
                sp_acc["trade_status"]="ORDER_FAIL";
                sp_acc["trade_status"]="TRADE_CLOSED";
                sp_acc["result_message"]=sp_acc["respMsg"]==null?"订单已撤销":sp_acc["respMsg"];
                break;
            case "13":
                ls_retcode="ORDER_FAIL";
                sp_acc["code"]="ORDER_FAIL";
                sp_acc["order_status"]="ORDER_FAIL";
                sp_acc["trade_status"]="ORDER_FAIL";
                break;
            case "10":
            case "11":
            case "12":
            default:
                if(base_function.IsDateTime(js.GetString("busdate")) && js.GetDateTime("busdate") < DateTime.Now.AddMinutes(-2)){
                    ls_retcode="ORDER_FAIL";
                    sp_acc["code"]="ORDER_FAIL";
                    sp_acc["order_status"]="ORDER_FAIL";
                    sp_acc["trade_status"]="ORDER_FAIL";
                    sp_acc["trade_status"]="TRADE_CLOSED";
                    sp_acc["result_message"]=sp_acc["respMsg"]==null?"订单已撤销":sp_acc["respMsg"];
                }else{
                    ls_retcode="WAIT";
                    sp_acc["code"]="WAIT_BUYER_PAY";
                    sp_acc["order_status"]="TRADE_SUCCESS";
                    sp_acc["trade_status"]="WAIT_BUYER_PAY";
                }
                break;
        }
        sp_acc["retcode"]=ls_retcode;

        sp_acc["SaleMoney"]=ls_money;
        sp_acc["total_amount"]=ls_money;
        ls_3rdRetMessage=sp_acc.GetString("respMsg");
        sp_acc["Message"]=ls_3rdRetMessage;
        sp_acc["sub_msg"]=ls_3rdRetMessage;
        sp_acc["PayMent"]=ls_paytype;
       
    
        // A successful cancel is reported with Status "09" and a cancellation message.
        if(ls_func=="cancel")
        {
            if(ls_retcode=="OK"){
                sp_acc["Status"]="09";
                sp_acc["Message"]="订单已取消!";
            }
        }
        return sp_acc;

    }

    /// <summary>
    /// Returns a copy with appSecret, pri_key_str and pri_key_sign_str replaced by "***", and
    /// returns null for null input. The source dictionary is left unchanged, so the request itself
    /// still carries the real values.
    /// </summary>
    private static xdic MaskSecrets(xdic src){
        if(src==null)return null;
        xdic ret=new xdic();
        foreach(var item in src){
            switch(item.Key){
                case "appSecret":
                case "pri_key_str":
                case "pri_key_sign_str":
                    ret[item.Key]="***";
                    break;
                default:
                    ret[item.Key]=item.Value;
                    break;
            }
        }
        return ret;
    }

    /// <summary>
    /// Checks that SMx.dll exists on every call. It loads the assembly and resolves the public
    /// static BuildRequest only on the first call. A non-string return value comes back as null.
    /// </summary>
    public string BuildRequest(xdic rq){
        string path = "";
        path = NoName.ApplicationPath+"\\SMx.dll";
        if(!File.Exists(path))throw new Exception("系统运行库文件不存在!");
        if(__make==null){
            System.Reflection.Assembly ass=System.Reflection.Assembly.LoadFile(path);
            Type t=ass.GetType("SMx.scrcu");
            sobj=Activator.CreateInstance(t);
            __make=t.GetMethod("BuildRequest",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.InvokeMethod);
        }
        if(__make==null)throw new Exception("系统运行库加载失败!");
        return __make.Invoke(sobj,new object[]{rq}) as string;
    }
    /// <summary>
    /// Works like BuildRequest, but resolves and invokes the library's static DecryptData with the
    /// given dictionary.
    /// </summary>
    public string DecryptData(xdic rq){
        string path = "";
        path = NoName.ApplicationPath+"\\SMx.dll";
        if(!File.Exists(path))throw new Exception("系统运行库文件不存在!");
        if(__Decrypt==null){
            System.Reflection.Assembly ass=System.Reflection.Assembly.LoadFile(path);
            Type t=ass.GetType("SMx.scrcu");
            sobj=Activator.CreateInstance(t);
            __Decrypt=t.GetMethod("DecryptData",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.InvokeMethod);
        }
        if(__Decrypt==null)throw new Exception("系统运行库加载失败!");
        return __Decrypt.Invoke(sobj,new object[]{rq}) as string;
    }
    /// <summary>
    /// This is OnlinePay's only network path. It loads SMx2.0.dll rather than SMx.dll and passes
    /// both the request bundle and the function name.
    /// </summary>
    public string PostRequest(xdic rq, string ls_func){
        string path = "";
        path = NoName.ApplicationPath+"\\SMx2.0.dll";
        if(!File.Exists(path))throw new Exception("系统运行库文件不存在!");
        if(__post==null){
            System.Reflection.Assembly ass=System.Reflection.Assembly.LoadFile(path);
            Type t=ass.GetType("SMx.scrcu");
            sobj=Activator.CreateInstance(t);
            __post=t.GetMethod("PostRequest",System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.InvokeMethod);
        }
        if(__post==null)throw new Exception("系统运行库加载失败!");
        return __post.Invoke(sobj,new object[]{rq, ls_func}) as string;
    }

    /// <summary>
    /// Turns the call into a query on the order in "billid". A Func of "return_query" is kept, and
    /// any other Func becomes "query".
    /// </summary>
    public override object GetOnlinePayResult(xdic js)
    {
        ForestJson.SetItem(js, "PayType", "query");
        js["Func"]=js.GetString("Func")=="return_query"?"return_query":"query";
        ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js,"billid"));
        object o = OnlinePay(js);
        return o;
    }

    /// <summary>
    /// Forces both Func and PayType to "cancel" and targets the order in "billid". The returned
    /// Status is "09" when the bank reports the order closed.
    /// </summary>
    public override object OnlinePayCancel(xdic js)
    {

        ForestJson.SetItem(js, "PayType", "cancel");
        ForestJson.SetItem(js, "Func", "cancel");
        ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js,"billid"));
        object o = OnlinePay(js);
        return o;
    }

    /// <summary>
    /// Error replies take the form "FAIL", a newline, then "Status:01,Message:" followed by the
    /// exception message.
    /// </summary>
    public override string GetErrorReturnMessage(Exception ex)
    {
        string ls_message = string.Empty;
        ls_message = "FAIL\n";
        ls_message += "Status:01,Message:" + ex.Message;
        return ls_message;
    }
 
    public override string ExecFunction(object ls_input)
    {
        return DllExecuteOnlinePay(ls_input);
    }
}

/// <summary>
/// Each numbered subclass has its own static __config, so four separate channel configurations can
/// coexist. The reference is copied at construction, so assigning a new __config affects only
/// instances created afterwards.
/// </summary>
public class n_onlinepay_scnx1 : n_onlinepay_scnx{ 
    internal static xdic __config{get;set;}
    public n_onlinepay_scnx1(){
        sys_config = __config;
    }
}
public class n_onlinepay_scnx2 : n_onlinepay_scnx{ 
    internal static xdic __config{get;set;}
    public n_onlinepay_scnx2(){
        sys_config = __config;
    }
}
public class n_onlinepay_scnx3 : n_onlinepay_scnx{ 
    internal static xdic __config{get;set;}
    public n_onlinepay_scnx3(){
        sys_config = __config;
    }
}
public class n_onlinepay_scnx4 : n_onlinepay_scnx{ 
    internal static xdic __config{get;set;}
    public n_onlinepay_scnx4(){
        sys_config = __config;
    }
}

}
