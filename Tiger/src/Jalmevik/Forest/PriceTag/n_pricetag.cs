/*
 * Selects and configures an electronic shelf-label vendor adapter, builds commodity rows from the
 * database, and posts them to the vendor's HTTP endpoint. GetInterFace maps a vendor name to a
 * subclass. It creates that subclass by reflection and attaches the matching per-company config
 * row. Init copies credentials from a config row into vendor-specific fields and then calls
 * Authen. GetSendItemObject queries the rows to send. PostCommodityInfo passes them through
 * GetResultObject to form request bodies, posts each one, and judges each reply with
 * GetReturnCode. The virtual hooks here are defaults that subclasses replace to shape payloads and
 * read vendor replies.
 */
using System;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Data;
using System.IO;
using System.Runtime.Remoting;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

using g;
using Jalmevik;
using Jalmevik.Forest;

namespace Jalmevik.Forest.PriceTag
{
	public class n_pricetag : ICommodityPriceTag, IDisposable, HttpInterface
	{
		#region var declear
            /// <summary>
            /// Vendor config row that GetInterFace finds for this company and vendor type; it may
            /// be null only when the requested type is the literal "正禾软件".
            /// </summary>
            public g.xdic sys_token { get; set; }
                /// <summary>
                /// Company id that goes into the corpid filters of the commodity query, escaped by
                /// SqlLiteral first.
                /// </summary>
                public string corpid = string.Empty;
                /// <summary>
                /// Store code that n_pricetag_bz copies into each row as storeCode in its non-2.0
                /// layout.
                /// </summary>
                public string organ = string.Empty;
                /// <summary>
                /// Endpoint PostCommodityInfo posts to; Init fills it from the config row for
                /// several vendors.
                /// </summary>
                public string url = string.Empty;
                public string method = "POST";
                /// <summary>
                /// Last exception caught while posting, kept so a caller can read why
                /// PostCommodityInfo returned false.
                /// </summary>
                public Exception ex = null;
                /// <summary>
                /// GetInterFace sets this to PriceTag.ini under the application path.
                /// </summary>
                public string iniFile = string.Empty;
                /// <summary>
                /// Sent as the HTTP content type; subclasses set it in their constructors, for
                /// example application/json.
                /// </summary>
                public string ContentType = string.Empty;
                /// <summary>
                /// Data set name a subclass sets in its constructor; it matches the as_item key its
                /// GetSendItemObject accepts.
                /// </summary>
                public string items = string.Empty;
                /// <summary>
                /// Connection GetSendItemObject falls back to when it is called with a null
                /// connection.
                /// </summary>
                public IForestConnection hc = null;
                /// <summary>
                /// Client certificate that the base PostCommodityInfo hands to the HTTP helper.
                /// </summary>
                public X509Certificate cer = null;
                
            public g.xdic p = null;
        #endregion

        public n_pricetag()
		{
                    
        }
		
        /// <summary>
        /// Example: "思飞" selects class n_pricetag_sf and looks up its token under type "福建思飞";
        /// where a case sets no temp_type, as_type itself is the lookup key.
        /// </summary>
        public static n_pricetag GetInterFace(string corpid,string as_type)
        {
            n_pricetag pricetag = null;
            string ls_type = string.Empty;
            string ls_class_name = string.Empty;
            string temp_type  = string.Empty;
        
            temp_type = as_type;
            ObjectHandle handle  = null;
            g.xdic sys_token = null;
            
            try
            {		
                // The comparison uses the lowercased name, so "Pospal" and "pospal" both arrive
                // here as "pospal".
                switch (as_type.ToLower())
                {
                    case "海信":
                        ls_class_name = "n_pricetag_Hisense";temp_type = "海信电子价签";
                        break;		
                    case "思飞":
                    case "福建思飞":
                        ls_class_name = "n_pricetag_sf";temp_type = "福建思飞";
                        break;		
                    case "爱买特":
                        ls_class_name = "n_pricetag_amt";
                        break;		
                    case "保资":
                        ls_class_name = "n_pricetag_bz";temp_type = "保资电子价签";
                        break;		
                    case "福建小飞":
                    case "小飞智能":
                    case "小飞智能价签":
                    case "小飞电子价签":
                    case "Pospal":
                    case "pospal":
                        ls_class_name = "n_pricetag_Pospal";temp_type = "福建小飞";
                        break;		
                    case "Jalmevik":
                    case "jalmevik":
                    case "正禾软件":
                        ls_class_name = "n_pricetag_prinelix";
                        break;		
                    case "智控电子":
                    case "智控":
                        ls_class_name = "n_pricetag_zk";
                        break;		
                    case "胖柚":
                        ls_class_name = "n_pricetag_py";
                        break;		
                    case "京东ERP":
                    case "京东erp":
                        ls_class_name = "n_pricetag_jderp";
                        break;		
                    // Unknown vendor names return null before any token lookup or instance
                    // creation.
                    default:
                        return null;
                }

                // Takes the company's entry as an object array and picks the first row whose
                // corpid and type equal corpid and temp_type; if the entry is not an object array,
                // sys_token stays null.
                sys_token = (Server.Service.__sys_token[corpid] as object[])?.FirstOrDefault(row => (row as g.xdic).GetString("corpid") == corpid && (row as g.xdic).GetString("type") == temp_type) as g.xdic;
                
                // A null assembly name makes Activator search the executing assembly, so each
                // class name above must exist in this namespace there.
                handle  = Activator.CreateInstance(null,"Jalmevik.Forest.PriceTag."+ls_class_name);
                pricetag = (n_pricetag)handle.Unwrap();
                // Apart from the literal "正禾软件", every vendor needs a config row; "Jalmevik" maps
                // to the same class but still requires a token.
                if(pricetag == null ||  ( as_type!="正禾软件" && sys_token == null ))
                    return null;
                    
                pricetag.iniFile = Jalmevik.NoName.ApplicationPath +"\\PriceTag.ini";
                pricetag.sys_token = sys_token;
            }
            catch (Exception ex)
            {
                // The error is only printed; the method then returns whatever pricetag holds,
                // which is null if creation had not completed.
                Console.WriteLine(ex.Message);
            }
           
            return pricetag;
        }

        /// <summary>
        /// A null row returns without authenticating. A type not listed below skips the copying but
        /// still reaches Authen.
        /// </summary>
        public virtual void Init(g.xdic ji)
        {
            if (ji == null)
                return;
                
            switch (ji.GetString("type"))
            {
                case "保资":
                case "保资电子价签":
                    // These credentials go into static fields of n_pricetag_bz, so every instance
                    // of that class shares the values from the most recent Init.
                    n_pricetag_bz.LoginID = ji.GetString("LogID");n_pricetag_bz.Token = ji.GetString("SecretKey");n_pricetag_bz.version = ji.GetString("AppID");n_pricetag_bz.__Url = ji.GetString("Parm");
                                    url = n_pricetag_bz.__Url;
                                    break;
                // These cases cast this to a vendor subclass, so the row's type must match the
                // class GetInterFace created.
                case "海信电子价签":
                                    (this as n_pricetag_Hisense).__corpid = ji.GetString("AppID");
									(this as n_pricetag_Hisense).__organ = ji.GetString("OpenID");
									(this as n_pricetag_Hisense).__PfxPass = ji.GetString("LogPass");
									(this as n_pricetag_Hisense).__PfxFile = ji.GetString("LogID");
									(this as n_pricetag_Hisense).__private_key = ji.GetString("private_Key");
									(this as n_pricetag_Hisense).url = ji.GetString("parm");
									break;
                case "思飞":
                case "福建思飞":
                                    (this as n_pricetag_sf).appid = ji.GetString("AppID");
									(this as n_pricetag_sf).merchant = ji.GetString("PartnerID");
									(this as n_pricetag_sf).store = ji.GetString("OpenID");
									(this as n_pricetag_sf).AppSecrect = ji.GetString("SecretKey");
									(this as n_pricetag_sf).StoreKey = ji.GetString("PRIVATE_KEY");
									(this as n_pricetag_sf).url = ji.GetString("parm");
									break;
                // These vendors keep the whole row as sys_token rather than copying single fields.
                case "智控电子":
                case "智控":
                                    (this as n_pricetag_zk).sys_token = ji;
                                    break;
                case "福建小飞":
                case "小飞智能":
                case "小飞智能价签":
                case "Pospal":
                                    (this as n_pricetag_Pospal).sys_token = ji;
                                    break;
                case "爱买特":
                                    url = ji.GetString("parm");
                                    break;
                case "胖柚":
                                    (this as n_pricetag_py).sys_token = ji;
                                    (this as n_pricetag_py).url = ji.GetString("parm");
                                    break;
            }
            
            // Runs after the fields above are set, so an Authen override can rely on the
            // credentials.
            Authen();
        }
        
        /// <summary>
        /// Default does nothing; subclasses may override it to sign in.
        /// </summary>
        public virtual void Authen()
        {

        }
        
        /// <summary>
        /// Posts one body at a time and stops at the first reply whose ReturnCode is not "0". An
        /// empty list leaves lb_ret false, so having nothing to send counts as failure. A non-empty
        /// list returns true only if every post succeeded.
        /// </summary>
        public virtual bool PostCommodityInfo(string as_item ,List<g.xdic> CommodityInfo,string as_lastdate)
        {
            string sendstr = string.Empty;
            string as_soap = string.Empty;
            string url = string.Empty;
            bool lb_ret = false;
            string ls_fileName = string.Empty;
            
            g.xdic ret = null;
            
            // The base GetResultObject returns null, so a subclass must override it to supply the
            // bodies.
            List<g.xdic> list = GetResultObject(as_item,CommodityInfo) as List<g.xdic>;
            
            url = this.url;
            
            foreach (g.xdic dic in list)
            {
                as_soap = g.xjson.to_string(dic);
                try
                {
                    //保存文件名
                    ls_fileName = Jalmevik.NoName.ApplicationPath + "\\Temp\\PriceTag_"+this.GetType().ToString().ToLower()+"_"+System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    sendstr = n_httpobject.GetWebMethodResult(url, method, null, as_soap,"",ContentType,3072,Encoding.UTF8 ,cer);
                                    
                    //调用返回解析
                    ret = this.GetReturnCode(sendstr) as g.xdic;
                    
                    // GetReturnCode overrides turn the vendor reply into an xdic with a ReturnCode
                    // entry, where "0" means success.
                    lb_ret = (ret.GetString("ReturnCode") == "0");
                    if(!lb_ret ) return false;
                    
                  }
                  catch (Exception ex)
                  {
                      // Appends the error and stack trace so the log written in finally records
                      // them.
                      sendstr = sendstr + "\r\n\r\n"+ex.Message + "\r\n" + ex.StackTrace;
                      Console.WriteLine(ex.Message);
                      this.ex = ex;
                      
                      return false;
                  }
                  finally
                  {
                      try
                      {
                        // Runs on success, failure and early return alike, writing the url,
                        // request, result flag and reply; any write error is ignored so logging
                        // cannot change the result.
                        File.WriteAllText(ls_fileName,url + "\r\n\r\n" + as_soap + "\r\n\r\n"+lb_ret.ToString()+"\r\n\r\n" + sendstr);
                      }
                      catch{}
                  }
            }//end foreach dic
            return lb_ret;
        }
        
        public virtual object GetResultObject(string as_item ,List<g.xdic> list)
        {
            return null;
        }

        public virtual object GetReturnCode(string as_result)
        {
            return false;
        }
		
        public virtual object GetSendItemObject(IForestConnection sc,string as_item,string as_organ,string as_lastdate)
        {
            return GetSendItemObject(sc,as_item,as_organ,as_lastdate,0);
        }
        
        /// <summary>
        /// Returns commodity rows for as_organ changed since as_lastdate; the four-argument
        /// overload passes page 0, which means no limit.
        /// </summary>
        public virtual object GetSendItemObject(IForestConnection sc,string as_item,string as_organ,string as_lastdate,int li_page)
        {
            string sql = string.Empty;
            List<g.xdic> CommodityInfo = null;
            string ls_sql_czyh = string.Empty;
            string ls_czyh = string.Empty;
            int li_page_unit = 0;
        
            if(sc == null)
                sc = this.hc;
        
            // The w_sh_plu setting PriceTagSendFs chooses the scope: "全场商品" sends every item,
            // while any other value, including empty, limits the rows to codes listed in sh_tld.
            sql = "select message from window_config where `window`='w_sh_plu' and code='PriceTagSendFs'";
            ls_czyh = sc.GetString(sql);
            switch (ls_czyh)
            {
                case "全场商品":
                    break;
                
                case "生鲜商品":
                default:
					ls_sql_czyh = " and exists(select 1 from sh_tld where sh_tld.code=commodity.code)";
					break;
            }
            
            switch (as_item)
            {
                // Price and memprice fall back to the commodity values when the store value is
                // null or not positive. A promotion joins only if it is current today, is one of
                // the three bill types, needs no minimum purchase, has no member type, and has a
                // positive spec_price or an agio strictly between 20 and 100. Its spec_price and
                // agio are reported only while the current HH:mm is after starttime and not after
                // endtime.
                case "CommodityInfo":
                        // Rows qualify if the commodity, store data or promotion changed since
                        // as_lastdate, or if a limited-time promotion is still running, which
                        // resends those rows every time. Only digit-only sort codes and
                        // departments of nature M1, M2 or M4 are included. A code can yield one
                        // row per joined promotion. Within a code, a null in-window price sorts as
                        // 99999 and comes first; for example, null and 8.5 order as null, then
                        // 8.5.
                        sql = string.Format(@"select
					sell_data.organ,
					commodity.code,
					commodity.main_barcode,
					commodity.main_barcode as barcode,
					commodity.name,
					commodity.spec,
					commodity.unit,
					commodity.conversion,
					(case when ifnull(sell_data.price,0)<=0 then commodity.price else sell_data.price end) as price,
					(case when ifnull(sell_data.memprice,0)<=0 then commodity.memprice else sell_data.memprice end) as memprice,
					(case when pop_info.starttime<date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i') then pop_info.spec_price else null end) as spec_price,
					pop_info.startdate,
					pop_info.enddate,
					pop_info.starttime,
					pop_info.endtime,
					commodity.producer,
					commodity.provider,
					(case when sell_data.state in ('禁用','撤柜') then sell_data.state else commodity.state end) as state,
					commodity.mark,
					commodity.jjfs,
					commodity.sort,
					(select max(name) from comm_sort where comm_sort.code=commodity.sort) as sortname,
					(select max(plu) from sh_tld where sh_tld.code=commodity.code) as plu,
					commodity.keepday,
					(case when pop_info.starttime<date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i') then pop_info.agio else null end) as agio
				from commodity,sell_data left join pop_info 
					on pop_info.code=sell_data.code 
					and pop_info.depart=sell_data.depart
					and pop_info.enddate>=date_format(now(),'%Y-%m-%d') 
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d') 
					and pop_info.bill_type in ('商品特价促销','生鲜限时促销','商品限时特价') 
					and pop_info.minamou_buy=0
					and (pop_info.spec_price>0 or (pop_info.agio>20 and pop_info.agio<100))
					and ifnull(pop_info.vip_type,'')=''
				where (commodity.moditime>'{2}' or sell_data.moditime>'{2}' or pop_info.moditime>='{2}' or (pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.bill_type in ('商品限时特价','生鲜限时促销'))  )
					{3}
					and sell_data.organ='{1}' 
					and sell_data.depart in (select code from sys_depart where organ='{1}' and nature in ('M1','M2','M4'))
					and (commodity.sort not REGEXP '[^0-9]')
					and commodity.corpid='{0}' 
					and sell_data.corpid='{0}'
					and commodity.code=sell_data.code
				order by sell_data.organ asc,commodity.code asc,
						ifnull(case when pop_info.starttime<date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i') then pop_info.spec_price else null end,99999) desc,
						ifnull(case when pop_info.starttime<date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i') then pop_info.agio else null end, 99999) desc",
						SqlLiteral(this.corpid),SqlLiteral(as_organ),SqlLiteral(as_lastdate),ls_sql_czyh);
                        break;
            }
            
            // Page 1 gives offset 0 and page 3 gives offset 10000; page 0 or less adds no limit.
            li_page_unit = (li_page - 1) * 5000;
            if(li_page > 0)
                sql += string.Format(" limit {0}, 5000",li_page_unit);
                        
            if(sql != string.Empty)
                CommodityInfo = sc.GetSQLJSon(sql);
            return CommodityInfo;
        }

        /// <summary>
        /// Doubles backslashes and single quotes so a value stays inside its quoted SQL literal,
        /// e.g. a'b becomes a''b and a\b becomes a\\b; null passes through.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "''");
        }
		
        #region IDisposable 
        /// <summary>
        /// Releases nothing.
        /// </summary>
        public void Dispose()
        {

        }
		
        #endregion

	}
}
