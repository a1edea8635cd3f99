/*
 * Copies data between a store back-office database and a target database over SQL, and provides
 * virtual hooks that subclasses fill in for each system. GetShopExchange turns a type label into a
 * subclass name in this namespace and creates it by reflection. The first StartShopExProcess walks
 * a comma-separated item list and asks GetShopExchangeSyntax for source SELECT statements. It
 * writes each result to REPLACE insert files, runs them on the target and stores the item's resume
 * point in wlface. The second StartShopExProcess runs behind a row in table_lock: it pulls chosen
 * items into the target, merges the staged exchange tables into db502276, copies sales rows back
 * to the source, and saves progress in ms_updown. Log and the delegate fields carry messages and
 * results to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;

using System.IO;

using g;

using System.Data.SqlClient;
using System.Data.OleDb;


using Jalmevik;
using Jalmevik.Forest;

namespace Jalmevik.Forest.Tools.ShopExchange
{
    /// <summary>
    /// The caller sets the public fields before a run. Most virtual members return null, an empty
    /// string or true here, so real behaviour comes from the subclass that GetShopExchange creates.
    /// </summary>
    public class ShopExchange
    {
        /// <summary>
        /// The parameterless StartShopExProcess overload passes sqlca as the source and zgRemote as
        /// the target.
        /// </summary>
        public SQLDbConnection sqlca = null;
        /// <summary>
        /// Used only as the target argument of the parameterless StartShopExProcess overload.
        /// </summary>
        public IForestConnection zgRemote = null;
        /// <summary>
        /// Methods below take their own parameter named hc, which hides this field inside them.
        /// </summary>
        public IForestConnection hc = null;

        /// <summary>
        /// ERP系统类型
        /// </summary>
        public string MisType = string.Empty;
        /// <summary>
        /// 系统公司代码
        /// </summary>
        public string corpid = string.Empty;
        /// <summary>
        /// organ_code, not organ, names the ini file used by GetPushApplicationDataTime and
        /// SetPushApplicationDataTime.
        /// </summary>
        public string organ = string.Empty;
        public string organ_code = string.Empty;
        public string centerid = string.Empty;
        /// <summary>
        /// When this parses as a date, the first StartShopExProcess overload uses it as the start
        /// time for every item, replacing the time stored in wlface.
        /// </summary>
        public string as_start = string.Empty;
        /// <summary>
        /// When false, the first StartShopExProcess overload still writes insert files but neither
        /// imports nor deletes them.
        /// </summary>
        public bool ab_import = true;
        /// <summary>
        /// Deletes each insert file after a successful import; a failed delete is ignored.
        /// </summary>
        public bool ab_delete = false;
        /// <summary>
        /// Chooses between a message box and a WarningException when the wlface progress update
        /// fails.
        /// </summary>
        public bool ab_showmsg = true;
        
        /// <summary>
        /// 需要的数据项
        /// </summary>
        public string ShopExchangeList = "门店信息" +
            ",部门信息" +
            ",供应商资料" +
            ",供应商合同" +
            ",产品目录" +
            ",批发客户" +
            ",商品资料" +
            ",整件组合商品" +
            ",商品条码" +
            ",商品部门" +
            ",商品类别" +
            ",商品特价" +
            ",商品特供价" +
            ",期初余额" +
            ",商品库存" +
            ",联营降扣" +
            ",收银机列表" +
            ",操作员列表" +
            ",收银员列表" +
            ",收银员权限" +
            ",收银功能" +
            ",收银机配置" +
            ",收银机键位图" +
            ",电子称资料" +
            ",PLU资料" +
            ",会员类型" +
            ",会员帐户" +
            ",会员卡信息" +
            ",储值卡余额" +
            ",会员积分规则" +
            ",顾客资料" +
            ",会员积分" +
            ",操作员权限" +
            ",会员消费记录" +
            ",费用参数" +
            ",合同费用" +
            ",";
        public string UpdataList = string.Empty;
        /// <summary>
        /// 如果需要跨域访问，这两个都要设，访问的限制条件是一个链路必须是同一个DBMS，
        /// 还要有远程权限
        /// </summary>
        public string DataBase = string.Empty;
        public string VipDataBase = string.Empty;
        /// <summary>
        /// Filled by the short-SQL branch of UpdataToServer with the connection's ErrorMessage
        /// after execution.
        /// </summary>
        public string Errmsg = string.Empty;

        /// <summary>
        /// 表达式下方设置项
        /// </summary>
        public xdicstring sys_config = null;
        /// <summary>
        /// 某些系统需要去除的列
        /// </summary>
        public string dropcolumn = "'nd','wokephone'";        
        /// <summary>
        /// 存储自建表的读取语句
        /// </summary>
        public string CommoditySql = string.Empty;

        public string is_where = string.Empty;
        
        /// <summary>
        /// The first StartShopExProcess overload declares a local of the same name, so that method
        /// does not touch this field.
        /// </summary>
        public List<g.xdic> ms_updown = null;
        #region Configure File
        /// <summary>
        /// 配置文件
        /// </summary>
        public string iniFile = string.Empty;
        /// <summary>
        /// Log appends to this path only when it is non-empty.
        /// </summary>
        public string LogFile = string.Empty;
        /// <summary>
        /// Set true for the whole lock-guarded StartShopExProcess run and reset in its finally
        /// block, including when the run returns early because another run holds the lock.
        /// </summary>
        public bool IsWorking = false;
        public Func<object, object> sFunc = null;
        /// <summary>
        /// Receives the updown list after each lock-guarded run; an exception thrown by it is
        /// recorded through xerr rather than passed on.
        /// </summary>
        public Func<object, object> DisplayResult = null;
        /// <summary>
        /// Receives every message passed to Log; an exception thrown by it is recorded through
        /// xerr.
        /// </summary>
        public Func<object, object> DisplayLog = null;
        /// <summary>
        /// Returns null when the type cannot be found, fails to construct or is not a ShopExchange,
        /// so callers must check the result.
        /// </summary>
        public static object GetShopExchange(string as_type)
        {
            ShopExchange lshopex = null;
            string ls_exchangetype = string.Empty;
            System.Runtime.Remoting.ObjectHandle objv = null;

            // Matching uses the upper-cased label, but as_type itself is not changed. An unmatched
            // label is used as the class name as given: "ShopExchange_km" creates
            // Jalmevik.Forest.Tools.ShopExchange.ShopExchange_km. "shopexchange_sx" upper-cases to
            // SHOPEXCHANGE_SX and maps to ShopExchange_sx.
            switch (as_type.ToUpper())
            {
                case "WUSOFT": as_type = "ShopExchange_Wusoft"; break;
                case "WUGENIUS": as_type = "ShopExchange_wugenius"; break;
                case "金和": as_type = "ShopExchange_jh"; break;
                case "思讯": case "斯讯": case "思迅": case "ShopExchange_sx": case "SHOPEXCHANGE_SX": as_type = "ShopExchange_sx"; break;
                case "思讯商慧": as_type = "ShopExchange_sxsh"; break;
                case "思讯商锐": case "ShopExchange_sxsr": case "SHOPEXCHANGE_SXSR": as_type = "ShopExchange_sxsr"; break;
                case "思讯秤心管家": case "思讯称心管家": case "ShopExchange_sxcxgj": case "SHOPEXCHANGE_SXCXGJ": as_type = "ShopExchange_sxcxgj"; break;
                case "思讯商旗": case "ShopExchange_sxsq": case "SHOPEXCHANGE_SXSQ": as_type = "ShopExchange_sxsq"; break;
                case "思讯商贸通": case "ShopExchange_sxsmt": case "SHOPEXCHANGE_SXSMT": as_type = "ShopExchange_sxsmt"; break;
                case "思讯商云": case "SHOPEXCHANGE_SXSY": case "ShopExchange_sxsy": as_type = "ShopExchange_sxsy"; break;
                case "易盛": as_type = "ShopExchange_ys"; break;
                case "百威": as_type = "ShopExchange_bw"; break;
                case "新雅图": as_type = "ShopExchange_xyt"; break;
                case "易商V8": as_type = "ShopExchange_ysv8"; break;
                case "朗翰扬天": as_type = "ShopExchange_lhyt"; break;
                case "科脉": as_type = "ShopExchange_km"; break;
                case "科脉V8": as_type = "ShopExchange_kmv8"; break;
                case "科脉V9": as_type = "ShopExchange_kmv9"; break;
                case "科脉御商": as_type = "ShopExchange_kmys"; break;
                case "科脉新瑞通":
                case "科脉欧易蒙": 
                case "欧易蒙": as_type = "ShopExchange_kmxrt"; break;
                case "科脉超鲜V9": as_type = "ShopExchange_kmcxv9"; break;
                case "科脉智赢V9": as_type = "ShopExchange_kmcxv9"; break;
                case "科脉启谋V7": case "启谋V7": as_type = "ShopExchange_kmqmv7"; break;
                case "科脉智海鲸": as_type = "ShopExchange_kmzhj"; break;
                case "九垠": as_type = "ShopExchange_jy"; break;
                case "九垠WRM": case "九垠wrm": as_type = "ShopExchange_jywrm"; break;
                case "河南超旺": as_type = "ShopExchange_hncw"; break;
                case "海地": as_type = "ShopExchange_hd"; break;
                case "银商通": as_type = "ShopExchange_yst"; break;
                case "赢通": case "赢通A5": as_type = "ShopExchange_yt"; break;
                case "熊猫": as_type = "ShopExchange_panda"; break;
                case "WINPOS": as_type = "ShopExchange_winpos"; break;
                case "正禾软件": as_type = "ShopExchange_prinelix"; break;
                case "经营圣手": case "武汉智盟": case "SHOPEXCHANGE_JYSS": case "ShopExchange_jyss": as_type = "ShopExchange_jyss"; break;
                case "方向": case "方向2000": as_type = "ShopExchange_fx"; break;
                case "佳为": as_type = "ShopExchange_jw"; break;
                case "海信": as_type = "ShopExchange_Hisense"; break;
                case "瑞博": as_type = "ShopExchange_rbmis"; break;
                case "智百威": as_type = "ShopExchange_zbw"; break;
                case "优讯龙腾": as_type = "ShopExchange_yxlt"; break;
                case "永脉商业": case "永脉": as_type = "ShopExchange_ymsy"; break;
                case "E家共享": as_type = "ShopExchange_ejgx"; break;
                case "硕天软件": as_type = "ShopExchange_strj"; break;
                case "商蒙": as_type = "ShopExchange_sm"; break;
                case "宝马": as_type = "ShopExchange_bm"; break;
                case "奥博": as_type = "ShopExchange_ab"; break;
                case "九鑫": case "九鑫软件": as_type = "ShopExchange_jx"; break;
                case "护航": as_type = "ShopExchange_hh"; break;
                case "惠商": as_type = "ShopExchange_hs"; break;
                case "深圳鸿商": as_type = "ShopExchange_szhs"; break;
                case "易通商锐": case "奥博易通商锐": as_type = "ShopExchange_ytsr"; break;
                case "WUMIS+": case "WUMISPLUS": case "wumis+": as_type = "ShopExchange_wumisplus"; break;
                case "WUERP": as_type = "ShopExchange_wuerp"; break;
                case "WUCRM": as_type = "ShopExchange_wucrm"; break;
                case "wu_posmis": case "posmis": case "WU_POSMIS": case "POSMIS": as_type = "ShopExchange_posmis"; break;
                case "JALMEVIK": as_type = "ShopExchange_prinelix"; break;
                case "红一": case "红一软件": as_type = "ShopExchange_hy"; break;
                case "蓝洲": case "蓝洲软件": as_type = "ShopExchange_lz"; break;
                case "了如指掌": as_type = "ShopExchange_lrzz"; break;
                case "博优": as_type = "ShopExchange_by"; break;
                case "晋业百货": as_type = "ShopExchange_jybh"; break;
                case "MAXPOS": case "maxpos": as_type = "ShopExchange_Maxpos"; break;
                case "ZCM": case "zcm": as_type="ShopExchange_zcm"; break;
                case "辛巴软件": as_type = "ShopExchange_xb"; break;
                case "奥凯": case "奥凯德慧": case "奥凯软件": case "ShopExchange_ak": case "SHOPEXCHANGE_AK": as_type = "ShopExchange_ak"; break;
                case "广州超赢": as_type = "ShopExchange_gzcy"; break;
                case "金碟K3": as_type = "ShopExchange_jdk3"; break;
                    
                default: break;

            }
            // lshopex is still null at this point, so the reflection lookup runs for every label.
            if (lshopex == null)
            {
                try
                {
                    // A null assembly name makes Activator search the executing assembly, so only
                    // subclasses compiled alongside this class can be found.
                    objv = Activator.CreateInstance(null, "Jalmevik.Forest.Tools.ShopExchange." + as_type);
                    var ss = objv.Unwrap();
                    // A type that exists but does not derive from ShopExchange leaves the result
                    // null.
                    if (ss is ShopExchange)
                    {
                        lshopex = ss as ShopExchange;
                    }
                }
                catch { }
            }
            return lshopex;
        }
        /// <summary>
        /// Empty hook for subclasses.
        /// </summary>
        public virtual void Init()
        {
        }
        /// <summary>
        /// A string CurrentItem selects the (object, object, string) overload, because a string
        /// cannot convert to the List&lt;xdic&gt; parameter of the other overload.
        /// </summary>
        public virtual void StartShopExProcess(string CurrentItem = "")
        {
            StartShopExProcess(sqlca, zgRemote, CurrentItem);
        }
        /// <summary>
        /// Runs item by item. For each item it reads the resume point, builds source SQL, runs any
        /// pre-SQL on the source, streams each SELECT into insert files, imports them into the
        /// target and records the new resume point. The first failure during reading or import
        /// throws and stops the remaining items.
        /// </summary>
        public virtual void StartShopExProcess(object sqls, object sqlt, string CurrentItem = "")
        {
            string __table = string.Empty;
            string ls_sql = string.Empty;
            string ls_str = string.Empty;
            string ls_sendsql = string.Empty;
            string ls_moditime = string.Empty;

            string ls_lastnd = string.Empty;
            string ls_sqlpre = string.Empty;

            IDataReader ldw_sellwast = null;

            string ls_postsql = string.Empty;
            string ls_depart = "0000";
            string ls_target_tbname = string.Empty;

            // The as casts give null for an argument of the wrong type, and the first call on it
            // then fails.
            SQLDbConnection sqlFrom = sqls as SQLDbConnection;
            IForestConnection sqlTo = sqlt as IForestConnection;

            // Replaced by the wlface query result; if that query throws, the list stays empty and
            // every item starts from the defaults.
            List<xdic> ms_updown = new List<xdic>();

            //从Wlface表中读取上次的运行記錄...
            ls_str = GetShopExchangeList();

            // Wrapping both the list and tbname in commas makes the match whole-name only. Item
            // 部门信息 tests ',...,部门信息,...,' against '%,部门信息,%', so a name that merely contains
            // another name does not match. concat is MySQL/MariaDB syntax.
            ls_sql = string.Format("select * from wlface where corpid='{1}' and ',{0},' like concat('%,',tbname,',%')", ls_str, SqlText(corpid));

            try
            {
                ms_updown = sqlTo.GetSQLJSon(ls_sql);
            }
            catch { }

            // The default list ends with a comma, so the split yields a trailing empty entry; the
            // loop skips it.
            string[] __lotm = ls_str.Split(',');

            // Checked after the wlface query, so that query has already run with an empty corpid
            // when this throws.
            if (corpid == string.Empty) throw new WarningException("用户代码读取失败!");

            foreach (string tbname in __lotm)
            {
                if (tbname.Trim() == string.Empty) continue;
                
                // A non-empty CurrentItem restricts the run to the single item whose name matches
                // exactly.
                if (CurrentItem != string.Empty && tbname != CurrentItem)
                {
                    continue;
                }
                ls_sqlpre = string.Empty;

                // Missing rows or values of the wrong kind are replaced just below: the time falls
                // back to 2000-01-01 and the code falls back to "0".
                ls_moditime = ForestJson.GetListValue(ms_updown, "tbname", tbname, "moditime") as string;
                ls_lastnd = ForestJson.GetListValue(ms_updown, "tbname", tbname, "code") as string;
                        
                if (!base_function.IsDateTime(ls_moditime)) ls_moditime = "2000-01-01";
                if (!base_function.IsNumber(ls_lastnd)) ls_lastnd = "0";
                if (base_function.IsDateTime(as_start)) ls_moditime = as_start;

                // The start time and code are passed by ref. Whatever the subclass leaves in them
                // is what gets written to wlface for this item at the end of its loop pass.
                ls_sendsql = GetShopExchangeSyntax(sqlFrom, corpid, tbname, ref ls_moditime, ref ls_lastnd, ref ls_sqlpre);

                // An item with no SQL is skipped without updating its wlface row.
                if (ls_sendsql == string.Empty) continue;

                if (ls_sqlpre != string.Empty)
                {
                    // Pre-SQL runs on the source in one transaction before any SELECT; failure
                    // throws the connection's stored exception.
                    if (!sqlFrom.ExecuteSQLTransaction(ls_sqlpre)) throw sqlFrom.ex;
                }

                // Statements must be separated by exactly ";\r\n"; a statement ending in ";\n"
                // stays joined to the next one.
                string[] __send = ls_sendsql.Split(new string[]{";\r\n"},StringSplitOptions.None);

                foreach (string ls_sentence in __send)
                {
                    // Fragments shorter than 10 characters, such as trailing whitespace after the
                    // last separator, are skipped.
                    if (ls_sentence.Length < 10) continue;
                    try
                    {
                        Console.WriteLine(ls_sentence);

                        using (DbDataReader reader = sqlFrom.GetReader(ls_sentence))
                        {
                            ldw_sellwast = reader;
                            //继续生成MySQLInsert语句，根据Item来确定
                            string ls_psmompath = NoName.ApplicationPath + "\\Result\\";
                            // Insert files go to a Result folder under the application path, which
                            // is created on first use.
                            if (!Directory.Exists(ls_psmompath)) Directory.CreateDirectory(ls_psmompath);
                            //从sql语句中去掉回车换行等，提取表名
                            __table = base_function.gf_get_sqltable(ls_sentence, 0).Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ","");

                            try
                            {
                                // ls_sqlpre is reused here as the file path prefix, since its
                                // pre-SQL has already run.
                                ls_sqlpre = ls_psmompath + __table;

                                // For example, item 收银功能 writes into key_function whatever the
                                // source table is called; an empty result keeps the source name.
                                ls_target_tbname = GetTargetTBName(tbname, __table);
                                if (ls_target_tbname != string.Empty) __table = ls_target_tbname;

                                // Returns the paths of the generated REPLACE insert files for this
                                // statement.
                                List<string> ls_postpath = sqlFrom.BuildMariaDBInsertFile(ldw_sellwast, __table, ls_sqlpre, "replace", 20000);

                                foreach (string ls_importPath in ls_postpath)
                                {
                                    if (!File.Exists(ls_importPath)) continue;

                                    if (ab_import)
                                    {
                                        ls_postsql = base_function.readFile(ls_importPath);
                                        if (ls_postsql != string.Empty)
                                        {
                                            // Each file is imported in its own transaction. A
                                            // failure throws with the item name, so files imported
                                            // before it stay applied while this item's wlface row
                                            // keeps its old value.
                                            if (!sqlTo.ExecuteSQLTransaction(ls_postsql))
                                                throw new Exception(tbname+":"+sqlTo.ErrorMessage);
                                        }

                                        if (ab_delete)
                                        {
                                            try
                                            {
                                                File.Delete(ls_importPath);
                                            }
                                            catch { }
                                        }
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // Adds the item name and stack trace to the message before passing
                                // it up.
                                throw new Exception(tbname+"\r\n"+ex.Message + "\r\n" + ex.StackTrace);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }

                // The delete and REPLACE together leave exactly one progress row per corpid and
                // item. depart is fixed at "0000".
                ls_sql = "delete from wlface where corpid='"+SqlText(corpid)+"' and tbname='" + SqlText(tbname) + "';\r\n" +
                        "REPLACE INTO wlface (CORPID, TBNAME, DEPART, CODE, MODITIME) VALUES ('" + SqlText(corpid) + "', '" + SqlText(tbname) + "', '" + ls_depart + "', '" + SqlText(ls_lastnd) + "', '" + SqlText(ls_moditime) + "');";
                        
                // If the progress write fails, either a message box is shown and break stops the
                // remaining items, or a WarningException is thrown.
                if(!sqlTo.ExecuteSQLTransaction(ls_sql))
                {
                    if (ab_showmsg)
                        MsgBox.ShowError(sqlTo.ErrorMessage);
                    else
                        throw new WarningException(sqlTo.ErrorMessage);

                    break;
                }
            }
        }
        /// <summary>
        /// Takes a table_lock row so that only one run proceeds within ten minutes. It then pulls
        /// the chosen down items from the source into the target, merges the staged data into
        /// db502276 and sends sales rows back into the source. The finally block always resets
        /// IsWorking, logs "exit" and hands the updown list to DisplayResult.
        /// </summary>
        public virtual void StartShopExProcess(SQLDbConnection sqlFrom, IForestConnection sqlTo, List<xdic> __updown = null)
        {
            string ls_sentence = string.Empty;
            // Replaced before use when __updown is null and not read otherwise.
            string[] __table = new string[] { "商品资料", "商品条码" };
            // During the down phase this flags that something may need merging and gates the
            // db502276 script. It is then reset and reused to flag imported sales files.
            bool ib_iskeep = false;
            string ls_moditime = "2000-01-01";

            string ls_sendsql = string.Empty;
            string ls_lastdate = string.Empty;
            string ls_lastnd = string.Empty;
            string ls_sqlpre = string.Empty;

            string ls_postpath = string.Empty;
            string ls_psmompath = string.Empty;

            string ls_query = string.Empty;
            string ls_print = string.Empty;
            string ls_returntbname = string.Empty;
            string ls_date = string.Empty;

            string ls_table_lock = string.Empty;
            try
            {
                IsWorking = true;
                // Removes locks older than ten minutes, so a run that died without releasing its
                // lock stops blocking after that time.
                ls_sentence = string.Format("delete from table_lock where recdate<date_add(now(),interval -10 minute) and name='ShopExProcess';");
                if (!sqlTo.ExecuteSQLTransaction(ls_sentence)) throw sqlTo.ex ?? new Exception(sqlTo.ErrorMessage);

                // A remaining fresh lock means another run is active. The return still passes
                // through finally, so IsWorking is reset and DisplayResult is called with the
                // unchanged list.
                ls_sentence = string.Format("select 1 from table_lock where recdate>=date_add(now(),interval -10 minute) and name='ShopExProcess';");
                ls_table_lock = sqlTo.GetString(ls_sentence);

                if (ls_table_lock != string.Empty)
                {
                    Console.WriteLine("table_lock exists");
                    return;
                }
                xdic rs = new xdic("name", "ShopExProcess", "recdate", DateTime.Now);
                ls_sentence = ForestJson.to_sql(rs, "table_lock", "replace", "name,recdate");
                // Writes the lock row stamped with the current time; the doing block deletes it at
                // the end.
                if (!sqlTo.ExecuteSQLTransaction(ls_sentence)) throw sqlTo.ex ?? new Exception(sqlTo.ErrorMessage);

                // Both queries produce the source's current time as text with the date first and
                // the time second. MySQL/MariaDB give dashes; the other branch uses convert style
                // 102, which gives a dotted date.
                switch (sqlFrom.DBMS.ToUpper())
                {
                    case "MARIADB":
                    case "MYSQL":
                        ls_sentence = "select date_format(now(),'%Y-%m-%d %H:%i:%s')";
                        break;
                    default:
                        ls_sentence = "select convert(char(10),getdate(),102) + ' ' + convert(char(10),getdate(),108)";
                        break;
                }

                // Captured before any reading, so rows changed while the run reads are still newer
                // than the time stored for the next run.
                ls_moditime = sqlFrom.GetString(ls_sentence);

                // With no list from the caller, the default is three chosen down items plus the
                // chosen up item 收银流水, each starting at 2000-01-01 and then given its stored time
                // from ms_updown.
                if (__updown == null)
                {
                    __updown = new List<g.xdic>();
                    __table = new string[] { "商品资料", "商品条码","商品库存" };

                    foreach (string item in __table)
                    {
                        // The list starts empty and the names are distinct, so all three are added
                        // and ib_iskeep becomes true. This means the db502276 merge script runs
                        // whenever the default list is built.
                        if (!__updown.Exists(row => row.GetString("tbname") == item))
                        {
                            xdic up = new xdic();
                            up["type"] = "ShopExchange";
                            up["depart"] = "down";
                            up["tbname"] = item;
                            up["moditime"] = "2000-01-01";
                            up["ifchoosed"] = 1;
                            __updown.Add(up);
                            ib_iskeep = true;
                        }
                    }
                    xdic pm = new xdic();
                    pm["type"] = "ShopExchange";
                    pm["depart"] = "up";
                    pm["tbname"] = "收银流水";
                    pm["moditime"] = "2000-01-01";
                    pm["ifchoosed"] = 1;
                    __updown.Add(pm);

                    ls_query = "select * from ms_updown where type='ShopExchange'";
                    List<g.xdic> __moditime = sqlTo.GetSQLJSon(ls_query);

                    // Items without a stored ms_updown row keep 2000-01-01.
                    foreach (xdic rs1 in __updown)
                    {
                        xdic rs2 = __moditime.FirstOrDefault(row => row.GetString("tbname") == rs1.GetString("tbname"));
                        if (rs2 == null) continue;

                        rs1["moditime"] = rs2["moditime"];
                    }
                }
                // Empties the barcode staging table so that only this run's imported barcodes are
                // merged later.
                ls_print = "delete from exchange.comm_barcode";
                if (!sqlTo.ExecuteSQLTransaction(ls_print)) throw sqlTo.ex ?? new Exception(sqlTo.ErrorMessage);

                List<xdic> __down = __updown.FindAll(row => row.GetString("depart") == "down");

                foreach (xdic rsd in __down)
                {
                    // Unchosen items are skipped and keep their moditime.
                    if ((rsd.GetInt32("ifchoosed") != 1))
                    {
                        continue;
                    }
                    string tbname = rsd.GetString("tbname");

                    DateTime d = rsd.GetDateTime("moditime");

                    // Stepping back ten minutes makes consecutive runs overlap; a stored 12:30:00
                    // reads from 12:20:00, and the REPLACE imports absorb the repeated rows.
                    d = d.AddMinutes(-10);
                    ls_lastdate = d.ToString("yyyy-MM-dd HH:mm:ss");

                    #region "产生Exchange的SQL语句"
                    //执行查询
                    ls_sqlpre = string.Empty;
                    // ls_lastnd is not reset between items, so each call sees whatever the
                    // previous call left in it.
                    ls_sendsql = GetShopExchangeSyntax(sqlFrom, corpid, tbname, ref ls_lastdate, ref ls_lastnd, ref ls_sqlpre);

                    if (ls_sendsql == string.Empty) continue;

                    if (ls_sqlpre != string.Empty)
                    {
                        // A failed pre-SQL is logged and jumps to doing. The remaining items and
                        // the sales step are skipped, but progress is saved and the lock is
                        // released.
                        if (!sqlFrom.ExecuteSQLTransaction(ls_sqlpre))
                        {
                            Log(sqlFrom.ErrorMessage);
                            goto doing;
                        }
                    }
                    //读取返回表并且写入SQL

                    ls_returntbname = base_function.gf_get_sqltable(ls_sendsql);
                    // The result table name comes from the generated SELECT; without one, the item
                    // is skipped and its moditime is not advanced.
                    if (ls_returntbname == string.Empty) continue;

                    Log("开始读取" + tbname + "......");

                    // Keeps a copy of the generated SQL under temp, named by item.
                    File.WriteAllText(NoName.ApplicationPath + "\\temp\\" + tbname + ".sql", ls_sendsql);

                    using (IDataReader reader = sqlFrom.GetReader(ls_sendsql))
                    {
                        ls_psmompath = NoName.ApplicationPath + "\\Result\\";
                        if (!Directory.Exists(ls_psmompath)) Directory.CreateDirectory(ls_psmompath);

                        //这里的文件名根据具体的select语句来确定，而不是tbname

                        try
                        {
                            // Files and the target table are named by the SELECT's table, not by
                            // the item name.
                            ls_postpath = ls_psmompath + ls_returntbname;
                            List<string> ls_postsqlFiles = sqlFrom.BuildMariaDBInsertFile(reader, ls_returntbname, ls_postpath, "replace", 20000);

                            Log("数据读取成功:" + xjson.to_string(ls_postsqlFiles));

                            foreach (string ls_importfile in ls_postsqlFiles)
                            {
                                string ls_importfilestr = base_function.ReadAllFormatText(ls_importfile);

                                // Each file is imported in its own transaction; the first failure
                                // is logged and jumps to doing, leaving this item's moditime
                                // unchanged.
                                if (!sqlTo.ExecuteSQLTransaction(ls_importfilestr))
                                    throw new Exception(sqlTo.ErrorMessage);

                                ib_iskeep = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex.Message);
                            goto doing;
                        }
                    }
                    #endregion
                    // The item's moditime advances to the source time captured at the start, and
                    // only after all its files have imported.
                    rsd["moditime"] = ls_moditime;
                }            
                //sync exchange.commodity to db502276.commodity;
                ls_print = @"delete from db502276.comm_barcode where 1<>1 and exists(select 1 from exchange.comm_barcode b1 where b1.code=db502276.comm_barcode.code);

insert INTO db502276.commodity (CORPID, CODE, MAIN_BARCODE, NAME, PrepnType, SPEC, CLASS, SORT, PACKAGE, UNIT, PkgNum, CONVERSION, COSTPRICE, PRICE, MEMPRICE, MINPRICE, BATCHPRICE, INVOICE, TRADEPRICE, INCOMETAX, SALETAX, SPECTAX, PROVIDER, PRODUCER, KEEPDAY, ValiDAY, GRADE, NATURE, COSTCHECK, OPERATOR, RECDATE, PRICEDATE, STATE, BALANCE, SEX, STYLE, OTHERRATE, SPELL, INVALIDDATE, MINSEND, IFPACK, IFSALE, IFSTOCK, IFSPLIT, CXFS, MODITIME, LOSEPRICE, MODITIME_FD, RATE, MARK, FACTORY, SENDAGE, SEASON, IN_DATE, LENGTH, WIDTH, HEIGHT, WEIGHT, TEST_MARKET, COMM_TYPE, JJFS, SDATE_TYPE, SALE_START, SALE_END, UPC, REMARK, AuthorizedNo, ProductCode, FItemID, FNumber)
	select CORPID, CODE, MAIN_BARCODE, NAME, PrepnType, SPEC, CLASS, SORT, PACKAGE, UNIT, PkgNum, CONVERSION, COSTPRICE, PRICE, MEMPRICE, MINPRICE, BATCHPRICE, INVOICE, TRADEPRICE, INCOMETAX, SALETAX, SPECTAX, PROVIDER, PRODUCER, KEEPDAY, ValiDAY, GRADE, NATURE, COSTCHECK, OPERATOR, RECDATE, PRICEDATE, STATE, BALANCE, SEX, STYLE, OTHERRATE, SPELL, INVALIDDATE, MINSEND, IFPACK, IFSALE, IFSTOCK, IFSPLIT, CXFS, MODITIME, LOSEPRICE, MODITIME_FD, RATE, MARK, FACTORY, SENDAGE, SEASON, IN_DATE, LENGTH, WIDTH, HEIGHT, WEIGHT, TEST_MARKET, COMM_TYPE, JJFS, SDATE_TYPE, SALE_START, SALE_END, UPC, REMARK, AuthorizedNo, ProductCode, FItemID, FNumber from exchange.commodity c1
		where not exists(select 1 from db502276.commodity c2 where c2.code=c1.code);

delete from exchange.comm_barcode
	where exists(select 1 from db502276.commodity_chi commodity_chi,db502276.comm_barcode comm_barcode 
		where commodity_chi.id=comm_barcode.code and comm_barcode.barcode=exchange.comm_barcode.barcode);

replace into db502276.comm_barcode(corpid,barcode,code,remark)
	select corpid,barcode,code,remark from exchange.comm_barcode b1
		where not exists(select 1 from db502276.comm_barcode b2 where b2.barcode=b1.barcode and b2.code=b1.code)
			and not exists(select 1 from db502276.commodity c1 where c1.code=b1.barcode)
			and code<>barcode;
		
UPDATE db502276.commodity INNER JOIN EXCHANGE.commodity c1 ON c1.code=db502276.commodity.code
	SET db502276.commodity.name=c1.name,
		db502276.commodity.spec=c1.spec,
		db502276.commodity.unit=c1.unit,
		db502276.commodity.costprice=c1.costprice,
		db502276.commodity.batchprice=c1.batchprice,
		db502276.commodity.producer=c1.producer,
		db502276.commodity.grade=c1.GRADE,
		db502276.commodity.state=c1.state,
		db502276.commodity.FItemID=c1.FItemID,
		db502276.commodity.FNumber=c1.FNumber;";
                // When ib_iskeep is set, the script adds new codes from exchange.commodity and
                // drops staged barcodes already held through commodity_chi. It then adds barcode
                // pairs not present where the barcode differs from the code and is not itself a
                // commodity code, and updates selected columns of existing commodities.
                if (ib_iskeep)
                {
                    if (!sqlTo.ExecuteSQLTransaction(ls_print)) throw sqlTo.ex ?? new Exception(sqlTo.ErrorMessage);
                }

                // From here on, the flag records whether any sales file was imported into the
                // source.
                ib_iskeep = false;

                // The up step runs only when 收银流水 is present in the list and chosen.
                xdic updown_sellwast = __updown.FirstOrDefault(row => row.GetString("tbname") == "收银流水");

                if (updown_sellwast != null && updown_sellwast.GetInt32("ifchoosed") == 1)
                {
                    string tbname = updown_sellwast.GetString("tbname");

                    Log("开始读取" + tbname + "......");

                    ls_moditime = updown_sellwast.GetString("moditime");

                    if (!base_function.IsDateTime(ls_moditime)) ls_moditime = "2000-01-01";

                    // Runs on the target. It stamps zero moditime rows, then copies sales rows
                    // modified from one day before moditime into exchange.sell_waste_day, skipping
                    // KD values already there. A code found as a commodity_chi ID becomes that
                    // child's code with its amount multiplied: code X, amount 2, child code Y,
                    // amount 6 gives code Y, amount 12. Unqualified names resolve in the
                    // connection's default database.
                    ls_sendsql = string.Format(@"-- 金碟k3,sqlserver不支持replace into
update db502276.sell_waste_day set moditime=now() where moditime='0000-00-00 00:00:00';
replace into exchange.sell_waste_day(CORPID,SELLDATE,POSID,RECEIPT,RECEID,CLASS,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,CARD_FACE,PAYMENT,STATE,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,CLIENT,BILLID,KD,SELLTIME,FItemID,FNumber,MODITIME)
	SELECT
		SELL_WASTE_DAY.CORPID,
		SELL_WASTE_DAY.SELLDATE,
		SELL_WASTE_DAY.POSID,
		SELL_WASTE_DAY.RECEIPT,
		SELL_WASTE_DAY.RECEID,
		SELL_WASTE_DAY.CLASS,
		(CASE WHEN IFNULL(COMMODITY_CHI.CODE,'')<>'' THEN COMMODITY_CHI.CODE ELSE  SELL_WASTE_DAY.CODE END) AS CODE,
		SELL_WASTE_DAY.AMOUNT * (CASE WHEN IFNULL(COMMODITY_CHI.CODE,'')='' THEN 1 ELSE COMMODITY_CHI.AMOUNT END) AS AMOUNT,
		SELL_WASTE_DAY.SUM_SELL,
		SELL_WASTE_DAY.DEPART,
		SELL_WASTE_DAY.DISCOUNT,
		SELL_WASTE_DAY.PRICE,
		SELL_WASTE_DAY.AGIO,
		SELL_WASTE_DAY.TYPE,
		SELL_WASTE_DAY.REGION,
		SELL_WASTE_DAY.SELLER,
		SELL_WASTE_DAY.CARDID,
		SELL_WASTE_DAY.CARD_FACE,
		SELL_WASTE_DAY.PAYMENT,
		SELL_WASTE_DAY.STATE,
		SELL_WASTE_DAY.BARCODE,
		SELL_WASTE_DAY.UNCODE,
		SELL_WASTE_DAY.ZG_AGIO,
		SELL_WASTE_DAY.SELLTYPE,
		SELL_WASTE_DAY.CLIENT,
		SELL_WASTE_DAY.BILLID,
		SELL_WASTE_DAY.KD,
		SELL_WASTE_DAY.SELLTIME,
		SELL_WASTE_DAY.FItemID,
		SELL_WASTE_DAY.FNumber,
		now()
	FROM db502276.SELL_WASTE_DAY SELL_WASTE_DAY LEFT JOIN db502276.COMMODITY_CHI COMMODITY_CHI ON COMMODITY_CHI.ID=SELL_WASTE_DAY.CODE
	WHERE SELL_WASTE_DAY.MODITIME>=date_add('{0}',interval -1 day)
		AND NOT EXISTS(SELECT 1 FROM SELL_WASTE_DAY S1 WHERE S1.KD=SELL_WASTE_DAY.KD);
	
UPDATE sell_waste_day INNER JOIN commodity ON commodity.code=sell_waste_day.code
	SET sell_waste_day.FItemID=commodity.FItemID,sell_waste_day.FNumber=commodity.FNumber;", ls_moditime);

                    if (!sqlTo.ExecuteSQLTransaction(ls_sendsql)) throw new Exception(sqlTo.ErrorMessage);
                    Console.WriteLine("ddddddddddddddddddd");
                    // Reads staged rows from moditime onward, leaving out rows typed 授权操作.
                    ls_query = string.Format(@"select CORPID,SELLDATE,POSID,RECEIPT,RECEID,CLASS,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,CARD_FACE,PAYMENT,STATE,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,CLIENT,BILLID,KD,SELLTIME,FItemID,FNumber from exchange.sell_waste_day sell_waste_day
						where sell_waste_day.moditime>='{0}' and type not in ('授权操作')", ls_moditime);
                    Console.WriteLine("eeeeeeeeeeeeeeeee");

                    ls_sentence = "select date_format(now(),'%Y-%m-%d %H:%i:%s') ";
                    // The target's current time is captured before reading and becomes the item's
                    // new moditime after a successful copy.
                    ls_date = sqlTo.GetString(ls_sentence);
                    Console.WriteLine("fffffffffff");
                    // The target connection must also be a SQLDbConnection for the reader and the
                    // file builder below.
                    using (IDataReader reader = (sqlTo as SQLDbConnection).GetReader(ls_query))
                    {
                        ls_psmompath = NoName.ApplicationPath + "\\Temp\\";
                        if (!Directory.Exists(ls_psmompath)) Directory.CreateDirectory(ls_psmompath);

                        try
                        {
                            ls_returntbname = "sell_waste_tmp";
                            ls_postpath = ls_psmompath + ls_returntbname;
                            // Writes the staged rows as insert files for table sell_waste_tmp
                            // under Temp.
                            List<string> ls_postsqlFiles = (sqlTo as SQLDbConnection).DataReaderBuildInsertFile(reader, "MSS", "sell_waste_tmp", ls_postpath, "", "", "", 2000, "NO") as List<string>;

                            Log("数据读取成功:" + xjson.to_string(ls_postsqlFiles));
                            
                            ls_sendsql = "delete from sell_waste_tmp;";
                            // Empties the source staging table first, so the final insert sees
                            // only this run's rows.
                            if (!sqlFrom.ExecuteSQLTransaction(ls_sendsql)) throw new Exception(sqlFrom.ErrorMessage);

                            foreach (string ls_importfile in ls_postsqlFiles)
                            {
                                string ls_importfilestr = base_function.ReadAllFormatText(ls_importfile);

                                if (!sqlFrom.ExecuteSQLTransaction(ls_importfilestr)) 
                                    throw new Exception(sqlFrom.ErrorMessage);
                                
                                ib_iskeep = true;                                
                            }

                            // Only KD values not yet present in the source's sell_waste_day are
                            // inserted, so the overlapping window does not duplicate sales.
                            ls_sendsql = "insert into sell_waste_day(CORPID,SELLDATE,POSID,RECEIPT,RECEID,CLASS,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,CARD_FACE,PAYMENT,STATE,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,CLIENT,BILLID,KD,SELLTIME,FItemID,FNumber)\r\n\t\t\t\t\t\t\t\tselect CORPID,SELLDATE,POSID,RECEIPT,RECEID,CLASS,CODE,AMOUNT,SUM_SELL,DEPART,DISCOUNT,PRICE,AGIO,TYPE,REGION,SELLER,CARDID,CARD_FACE,PAYMENT,STATE,BARCODE,UNCODE,ZG_AGIO,SELLTYPE,CLIENT,BILLID,KD,SELLTIME,FItemID,FNumber from sell_waste_tmp\r\n\t\t\t\t\t\t\t\t\twhere not exists(select 1 from sell_waste_day s1 where s1.kd=sell_waste_tmp.kd);";

                            // Skipped when no sales file was imported.
                            if (ib_iskeep)
                            {
                                if (!sqlFrom.ExecuteSQLTransaction(ls_sendsql)) throw new Exception(sqlFrom.ErrorMessage);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex.Message);
                            goto doing;
                        }
                    }
                    Console.WriteLine("gggggggggggggggg");
                    updown_sellwast["moditime"] = ls_date;
                }
            // Reached after normal completion or through goto. It writes every entry's type,
            // depart, tbname and moditime to ms_updown, releases the lock and empties the barcode
            // staging table; a failure here is only logged.
            doing:
                ls_query = ForestJson.to_sql(__updown, "ms_updown", "replace", "type,depart,tbname,moditime");
                ls_query += "delete from table_lock where name='ShopExProcess';delete from exchange.comm_barcode;";
                Console.WriteLine(ls_query);
                if (!sqlTo.ExecuteSQLTransaction(ls_query))
                {
                    Log(sqlTo.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                // Exceptions outside the goto paths land here without reaching doing. Progress is
                // then not saved, and the lock row remains until the ten-minute cleanup removes
                // it.
                Log(ex.Message + "\r\n" + ex.StackTrace);
            }
            finally
            {
                IsWorking = false;
                Log("exit");
                if (DisplayResult != null)
                {
                    try
                    {
                        DisplayResult(__updown);
                    }
                    catch (Exception ex)
                    {
                        g.xerr.save_exception(ex);
                    }
                }
            }
        }
        /// <summary>
        /// Subclasses may narrow the list; it must stay comma-separated with exact item names,
        /// since both the wlface query and the loop match on them.
        /// </summary>
        public virtual string GetShopExchangeList()
        {
            return ShopExchangeList;
        }
        /// <summary>
        /// Hook for a subclass filter; empty here.
        /// </summary>
        public virtual string GetExchangeWhere(IForestConnection sqlconn, string as_corpid, string as_name)
        {
            return string.Empty;
        }
        /// <summary>
        /// Forwards with an empty filter.
        /// </summary>
        public virtual string GetShopExchangeSyntax(IForestConnection sqlconn,string as_corpid, string as_name, ref string as_lastdate, ref string as_lastnd, ref string as_sqlpre)
        {
            return GetShopExchangeSyntax(sqlconn, as_corpid, as_name, ref as_lastdate, ref as_lastnd, ref as_sqlpre, "");
        }
        /// <summary>
        /// Returns empty here, so every item is skipped unless a subclass overrides it. Overrides
        /// return statements joined by ";\r\n" and may set pre-SQL and advance the start time and
        /// code through the ref parameters.
        /// </summary>
        public virtual string GetShopExchangeSyntax(IForestConnection sqlconn, string as_corpid, string as_name, ref string as_lastdate, ref string as_lastnd, ref string as_sqlpre, 
            string as_where= "")
        {
            return string.Empty;
        }
        /// <summary>
        /// Example: item 商品验收单 with source table orders_chi maps to billdata_chi, and with any
        /// other table to billdata_fath. An unlisted item returns empty, meaning keep the source
        /// name.
        /// </summary>
        public virtual string GetTargetTBName(string as_item, string as_tbname)
        {
            string ls_targettbname = string.Empty;
            switch (as_item)
            {
                //订貨單
                case "商品订货单":
                case "商品验收单":
                case "商品退货单":
                case "原料采购单":
                    ls_targettbname = "billdata_fath"; break;
                case "收银员权限":
                    ls_targettbname = "receiver_pur"; break;
                case "收银功能":
                    ls_targettbname = "key_function"; break;
                default: break;
            }
            //自创一个名字
            if (ls_targettbname.EndsWith("_fath") && as_tbname.EndsWith("_chi")) ls_targettbname = ls_targettbname.Replace("_fath","_chi");
            return ls_targettbname;
        }
        /// <summary>
        /// Doubles single quotes for use inside quoted SQL literals: a'b becomes a''b. Null stays
        /// null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion
        #region 前置机数据交缓
        #region Create Table
        /// <summary>
        /// Hook for creating extra tables; empty here.
        /// </summary>
        public virtual void CreateExtTable(IForestConnection sqlca)
        {
        }
        #endregion
        #region 后台
        /// <summary>
        /// This and the following server hooks return null or true here; callers must accept those
        /// defaults.
        /// </summary>
        public virtual List<xdic> GetServerList(IForestConnection hc)
        {
            return null;
        }
        public virtual bool UpdataToServer(IForestConnection hc,object[] obj1)
        {
            return true;
        }
        public virtual bool UpdataToServer(IForestConnection hc,string func,object[] obj1)
        {
            return true;
        }
        public virtual bool UpdataToServer(IForestConnection hc,xdic rs)
        {
            return true;
        }
        /// <summary>
        /// SQL over 100000 characters is split on ";\r\n" and sent in batches of 100 statements,
        /// skipping fragments under 10 characters. With 250 statements, two batches of 100 run
        /// inside the loop and the remaining 50 run after it. Shorter SQL runs as one transaction.
        /// </summary>
        public virtual bool UpdataToServer(IForestConnection hc, string as_sql)
        {
            string ls_sql = string.Empty;
            string[] __sqls = null;
            int li_num = 0;
            StringBuilder ls_sb = new StringBuilder();
            bool lb_return = false;
            if (as_sql.Length > 100000)
            {
                __sqls = as_sql.Split(new string[] { ";\r\n" }, StringSplitOptions.None);
                foreach (string s in __sqls)
                {
                    if (li_num % 100 == 0)
                    {
                        if (ls_sb.Length > 10 && !hc.ExecuteSQLTransaction(ls_sb.ToString())) throw new Exception(hc.ErrorMessage);
                        ls_sb = new StringBuilder();
                    }
                    if (s.Length < 10) continue;
                    // A semicolon separator is added after each statement except for DBMS SYC; it
                    // lands at the start of the next line because it follows AppendLine.
                    ls_sb.AppendLine(s).Append(hc.DBMS?.ToUpper() != "SYC" ? ";" : "");
                    li_num++;
                }
                // The remainder goes through ExecuteTransaction, and this branch returns true once
                // it finishes.
                if (ls_sb.Length > 5) hc.ExecuteTransaction(ls_sb.ToString());
                lb_return = true;
            }
            else
            {
                // For SYC and ASA, the semicolons before line breaks are removed so the batch is
                // separated by line breaks alone.
                switch (hc.DBMS?.ToUpper())
                {
                    case "SYC":
                    case "ASA":
                        as_sql = as_sql.Replace(";\r\n", "\r\n");
                        as_sql = as_sql.Replace(";\n", "\n");
                        break;
                }
                lb_return = hc.ExecuteSQLTransaction(as_sql);
                Errmsg = hc.ErrorMessage;
            }
            return lb_return;
        }
        public virtual bool UpCommodityToServer(IForestConnection hc,object obj)
        {
            return true;
        }
        public virtual List<xdic> GetBillFromServer(IForestConnection hc, xdic rs)
        {
            return null;
        }
        public virtual List<xdic> GetBillDetailFromServer(IForestConnection hc, xdic rs)
        {
            return null;
        }
        public virtual List<xdic> bill_treasurer(IForestConnection hc, xdic rs)
        {
            return null;
        }
        /// <summary>
        /// Runs stored procedure up_exchange_process for the bill id with an empty second argument;
        /// any result of zero or more counts as success.
        /// </summary>
        public virtual bool DataExchangeProcess(IForestConnection hc,string as_billid)
        {
            string ls_sql = string.Format("execute up_exchange_process '{0}',''", SqlText(as_billid));
            return hc.ExecuteProc(ls_sql) >= 0;
        }
        public virtual string GetUpDataToServerSyntax(string as_item, string as_lastdate)
        {
            string ls_sql = string.Empty;

            return ls_sql;
        }
        public virtual string GetSendSEItems()
        {
            return "";
        }
        public virtual List<xdic> GetSendSEObject(IForestConnection sc, string item,string lastdate)
        {
            return null;
        }
        /// <summary>
        /// Reads Lastdate from the section named by rs's organ value in ini/&lt;organ_code&gt;.ini
        /// and returns it together with the local current time. SetPushApplicationDataTime writes
        /// the same key.
        /// </summary>
        public virtual xdic GetPushApplicationDataTime(IForestConnection sc, xdic rs)
        {
            string ls_path = NoName.ApplicationPath + "\\ini\\";
            string ls_sql = string.Empty;

            if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
            ls_path = ls_path + organ_code + ".ini";
            OptionCarry __init = new OptionCarry(ls_path);
            ls_sql = __init.GetString(rs.GetString("organ"), "Lastdate");
            return new xdic("Lastdate", ls_sql, "nowdate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        /// <summary>
        /// Stores as_lastdate under section as_organ in the same ini file that
        /// GetPushApplicationDataTime reads, then saves it.
        /// </summary>
        public virtual void SetPushApplicationDataTime(IForestConnection sc, string as_organ,string as_type,string as_lastdate)
        {
            string ls_path = NoName.ApplicationPath + "\\ini\\";
            string ls_sql = string.Empty;

            if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
            ls_path = ls_path + organ_code + ".ini";
            OptionCarry __init = new OptionCarry(ls_path);
            __init.SetString(as_organ, "Lastdate", as_lastdate);
            __init.Save();
        }
        #endregion
        #region 表达式接口
        /// <summary>
        /// 读取系统基本信息
        /// </summary>
        public virtual xdic GetCurrentServerInfo(IForestConnection hc)
        {
            return null;
        }
        public virtual xdic GetDataWindowChildData(IForestConnection hc, object obj1)
        {
            return null;
        }
        /// <summary>
        /// 增加API接口
        /// </summary>
        public virtual List<xdic> GetPlatformAPIJson(IForestConnection hc, xdic rs, string func1 = "")
        {
            return null;
        }
        public virtual object GetProviderApiJson(IForestConnection hc, xdic rs)
        {
            return null;
        }
        public virtual List<xdic> GetProviderBillInfo(IForestConnection hc, xdic rs)
        {
            return null;
        }
        
        /// <summary>
        /// Expects a master statement and a detail statement joined by ";\r\n". A third part is
        /// allowed only if it is under 11 characters, as after a trailing separator. Each master
        /// row gets its detail rows, matched by id, under "Detail".
        /// </summary>
        public virtual List<xdic> GetExchangeBillInfo(IForestConnection hc, string as_sql)
        {
            List<xdic> __main = null;
            List<xdic> __detail = null;
            string ls_sql = string.Empty;
            string[] __return = as_sql.Split(new string[] { ";\r\n" }, StringSplitOptions.None);
            //取主表
            //取明细
            if (__return.Length < 2 || __return.Length > 3) return null;
            if (__return.Length == 3 && __return[2].Length > 10) return null;

            ls_sql = __return[0];
            if (ls_sql.Length > 10)
            {
                // On one specific local computer name, the statement loses its semicolons and is
                // capped at 10 rows.
                if (base_function.GetLocalComputerName().ToLower() == "devstation") ls_sql = ls_sql.Replace(";", "") + " limit 10";
                __main = hc.GetSQLJSon(ls_sql);
            }
            ls_sql = __return[1];
            if (ls_sql.Length > 10)
            {
                if (base_function.GetLocalComputerName().ToLower() == "devstation") ls_sql = ls_sql.Replace(";", "") + " limit 10";
                __detail = hc.GetSQLJSon(ls_sql);
            }
            foreach (xdic rs in __main)
            {
                List<xdic> __temp = __detail?.FindAll(row => row.GetString("id") == rs.GetString("id"));

                if (__detail != null && __temp != null)
                    rs["Detail"] = __temp;
            }
            return __main;
        }
        /// <summary>
        /// Uses sys_config as the configuration.
        /// </summary>
        public virtual xdic GetCommodityList(IForestConnection sc, xdic dic)
        {
            return GetCommodityList(sc, dic, sys_config);
        }
        /// <summary>
        /// Hook; returns null here.
        /// </summary>
        public virtual xdic GetCommodityList(IForestConnection sc, xdic dic, xdicstring __config = null)
        {
            return null;
        }
        public virtual List<xdic> GetBilldataAPIAcc(IForestConnection hc, xdic rs,string func1 = "")
        {
            return null;
        }
        #endregion
        #endregion
        #region 使用的基本工具属性
        /// <summary>
        /// Hook; returns null here.
        /// </summary>
        public virtual xdic ReadSystemConfig(IForestConnection hc)
        {
            return null;
        }
        #endregion
        #region 反馈信息
        /// <summary>
        /// Hook; empty here.
        /// </summary>
        public virtual void CheckDeviceInfo(string appname, string devid, int nums)
        {
        }
        /// <summary>
        /// Appends the message to LogFile in UTF-8 without a line break, so consecutive entries run
        /// together in the file. A file error is recorded through xerr and does not stop the
        /// console output or the DisplayLog call.
        /// </summary>
        public virtual void Log(string msg)
        {
			try
			{
                if (LogFile != string.Empty)
                {
                    using (FileStream fs = new FileStream(LogFile, FileMode.Append))
                    {
                        using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
                        {
                            sw.Write(msg);
                            sw.Flush();
                        }
                    }
                }
            }
			catch(Exception ex)
			{
                xerr.save_exception(ex);
			}
			Console.WriteLine(msg);
            Console.WriteLine(sFunc == null);
            if (DisplayLog != null)
            {
                try
                {
                    DisplayLog(msg);
                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(ex);
                }
            }        
        }
        #endregion
    }
}
