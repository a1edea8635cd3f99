/*
 * Base class for provider-specific online payment adapters. Each adapter is also a sorted
 * string-to-string map. A static factory turns a payment type and a provider label into a class
 * name through lookup tables. It creates that class from the Jalmevik.OnlinePay namespace by
 * reflection and returns it only if Authen passes. Assigning sys_config runs Init, which copies
 * credential fields into the concrete subclass, so set corpid and organ before sys_config, and
 * sys_config before store_config. Most members are virtual stubs that return null.
 * DllExecuteAlipay and DllExecuteOnlinePay parse text requests, call those virtuals and format
 * text replies. RSA, AES, 3DES and DES helpers follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;
using Jalmevik.Forest;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections.Concurrent;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Inherits SortedDictionary&lt;string, string&gt;, so every adapter can also hold sorted
    /// string pairs. The members of this class never read or write those entries themselves: config
    /// goes through the xdic properties and public fields, not through the map.
    /// </summary>
    public class n_onlinepay : SortedDictionary<string, string>
    {
        /// <summary>
        /// Backing field for sys_config. It is written in three places: by the property setter, by
        /// Init's default branch, and by the branches that store the whole config (two numbered
        /// variants of one provider family and the four labels mapped to n_onlinepay_wlk).
        /// Subclasses reach it through casts inside Init, so it must stay a field that those casts
        /// can assign.
        /// </summary>
        g.xdic __sys_config = null;
        /// <summary>
        /// Backing field for store_config. Its setter does not call Init; the only side effect is
        /// the store_id copy into __sys_config.
        /// </summary>
        g.xdic __store_config = null;

        /// <summary>
        /// 系统设置缓存
        /// </summary>
        public g.xdic sys_config
        {
            get
            {
                return __sys_config;
            }
            set
            {
                // The field is stored before Init runs, so Init and any subclass override see the
                // new value in __sys_config. The branches that assign __sys_config again leave it
                // unchanged. Assigning null stores null, and Init then returns at once without
                // touching subclass fields, so credentials from an earlier assignment stay in
                // place.
                __sys_config = value;
                this.Init(value);
            }
        }

        /// <summary>
        /// 门店设置缓存
        /// </summary>
        public g.xdic store_config
        {
            get
            {
                return __store_config;
            }
            set
            {
                // After storing, the store's AgentID is copied into sys_config under store_id, but
                // only when sys_config is already set. If store_config is assigned first, store_id
                // is never written, and a later sys_config assignment does not copy it. A null
                // store_config writes a null store_id because of the null-conditional call.
                __store_config = value;
                // 门店和系统设置都指代门店
                if (this.__sys_config != null) this.__sys_config["store_id"] = __store_config?.GetString("AgentID");
            }
        }

        /// <summary>正在禾创建的订单</summary>
        public static ConcurrentDictionary<string, object> __online_orders = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// 正在进行中的订单
        /// </summary>
        public static g.xdic OnlinePayTaskList { get; } = new g.xdic();

        /// <summary>接口类型</summary>
        public string InterFaceType = string.Empty;

        /// <summary>切片</summary>
        public OptionCarry Options = null;

        /// <summary>错误信息</summary>
        public string ErrorMessage = string.Empty;

        /// <summary>配置文件</summary>
        public string iniFile = string.Empty;

        /// <summary>Token</summary>
        public string Token = string.Empty;

        /// <summary>门店ID</summary>
        public string corpid = string.Empty;

        /// <summary>机构ID</summary>
        public string organ = string.Empty;

        /// <summary>机器ID</summary>
        public string wxid = string.Empty;

        /// <summary>微卡券列表</summary>
        public string wkq_list = string.Empty;

        /// <summary>数据库环境</summary>
        public IForestConnection hc = null;

        /// <summary>平台支持平安付时,需此字段</summary>
        public string sProvider = string.Empty;

        #region 接口工厂

        /// <summary>
        /// 工厂生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="cfg"></param>
        /// <param name="payment"></param>
        /// <returns></returns>
        public static string GetInterProvider(g.xdic<string> cfg, string payment)
        {
            // Stays empty for the stored-value, pickup-card, installment and points payment names
            // and for any name not listed, so callers receive an empty string for these rather
            // than a config value.
            string ls_provider = "";

            // Matching is exact and case-sensitive on the payment name, and each listed case reads
            // one fixed key from cfg. Two spellings of the WeChat payment name share the same
            // Weixin key.
            switch (payment)
            {
                case "储值卡":
                case "提货卡":
                case "分期到帐":
                    break;
                case "积分":
                    break;
                case "支付宝":
                    ls_provider = cfg["Alipay"];
                    break;
                case "微信":
                case "微支付":
                    ls_provider = cfg["Weixin"];
                    break;
                case "翼支付":
                    ls_provider = cfg["yzf"];
                    break;
                case "邮政支付":
                    ls_provider = cfg["yzzf"];
                    break;
                case "QQ钱包":
                    // The QQ wallet case falls back to the Weixin config entry when the qqpay
                    // entry equals the empty string, so a store that configured only Weixin still
                    // gets a provider for QQ wallet payments.
                    if (cfg["qqpay"] == string.Empty)
                    {
                        ls_provider = cfg["Weixin"];
                    }
                    else { ls_provider = cfg["qqpay"]; }
                    break;
                case "微卡券":
                    ls_provider = cfg["wkq"];
                    break;
                case "银联云闪付":
                    ls_provider = cfg["ysf"];
                    break;
                // This case returns a fixed label instead of reading cfg. GetInterFace recognises
                // the same label as a payment type and sends it straight to n_onlinepay_zhsk.
                case "正禾刷卡":
                    ls_provider = "正禾刷卡"; // 正禾刷卡
                    break;
            }

            return ls_provider;
        }

        /// <summary>
        /// 工厂生产 - 获取接口入口
        /// </summary>
        /// <param name="as_type">支付方式(支付宝/微信)</param>
        /// <param name="as_provider">第三方支付厂商</param>
        /// <returns>创建完成的接口</returns>
        public static n_onlinepay GetInterFace(string as_type, string as_provider, object[] sys_token = null, List<xdic> system_config = null)
        {
            // Stays null if any step inside the try block throws, so a failed lookup or creation
            // reaches callers as a null return rather than an exception.
            n_onlinepay obj = null;

            string ls_class = string.Empty;
            string ls_rspmsg = string.Empty;
            string service = string.Empty, ls_remark = string.Empty;
            // Holds the random pause used only in the bank-channel branch. It is unused when that
            // branch is skipped.
            int li_delay_time = 0; // 默认延迟时间
            System.Runtime.Remoting.ObjectHandle obj_handle = null;

            // Every exception from the token query, the class lookup, the reflection call or the
            // cast is swallowed by the empty catch below. Authen is called after the try block, so
            // exceptions thrown inside Authen do propagate.
            try
            {
                // 银行通道类型需使用银行通道类型的提供商
                if (as_provider == "银行通道" && sys_token != null && sys_token.Length > 0)
                {
                    // Only the listed payment types pick a concrete service from sys_token. For
                    // any other type, service stays empty, but the random pause below still runs
                    // whenever the bank-channel condition holds.
                    switch (as_type)
                    {
                        case "支付宝":
                        case "微支付":
                        case "微信":
                        case "云闪付":
                        case "银联云闪付":
                        case "数币":
                        case "数字货币":
                            // Keeps rows whose type does not start with either of the two excluded
                            // prefixes, is not one of the two excluded exact types, and does not
                            // contain the excluded substring. Consecutive orderby clauses in query
                            // syntax each start a new stable OrderBy, so the last clause is the
                            // primary key. Rows whose type contains the pay label after the first
                            // character come first. Ties are then ordered by remark equal to the
                            // bank-channel label, then AgentID equal to it, then AgentID equal to
                            // its WeChat form. The first row's type becomes service, or null if no
                            // row remains.
                            service = (from row in sys_token where (!((row as xdic).GetString("type").StartsWith("生活圈") || (row as xdic).GetString("type").StartsWith("付呗")) && (row as xdic).GetString("type") != "正禾云平台" && (row as xdic).GetString("type").IndexOf("海信") < 0 && (row as xdic).GetString("type") != "正禾支付") orderby (row as xdic).GetString("AgentID")  == "银行通道(微信)" ? 0 : 1
                                      orderby (row as xdic).GetString("AgentID") == "银行通道" ? 0 : 1 orderby (row as xdic).GetString("remark") == "银行通道" ? 0 : 1 orderby (row as xdic).GetString("type").IndexOf("支付") > 0 ? 0 : 1 select row as xdic).FirstOrDefault()?.GetString("type");
                            break;
                    }
                    // Random.Next(100, 800) excludes the upper bound, so the thread blocks for 100
                    // to 799 milliseconds. A new Random is seeded on each call.
                    li_delay_time = new Random().Next(100, 800);
                    System.Threading.Thread.Sleep(li_delay_time);
                }

                // For this payment type, service is taken from the first token row whose AgentID
                // equals the same label, with no ordering. The query runs even when sys_token is
                // null; the resulting exception is caught, and the method then returns null.
                if (as_type == "和信通")
                {
                    var first = (from row in sys_token where (row as xdic).GetString("AgentID") == "和信通" select row as xdic).FirstOrDefault();
                    service = first?.GetString("type");
                }

                // FirstOrDefault and the null-conditional above can leave service null;
                // normalising it to empty makes the next line's comparison reliable. A non-empty
                // service then replaces as_provider, so the back-office token choice wins over the
                // label the caller passed.
                if (service == null) service = string.Empty;
                // 切换为后台指定的类型
                if (service != string.Empty) as_provider = service;

                // The two card-swipe payment types skip the lookup tables and always map to
                // n_onlinepay_zhsk, whatever provider label was passed.
                if (as_type == "正禾刷卡" || as_type == "异地刷卡")
                {
                    ls_class = "n_onlinepay_zhsk";
                }
                else
                {
                    // GetInterClass returns an empty string when neither its provider overrides
                    // nor the matching per-type table knows the label.
                    ls_class = n_onlinepay.GetInterClass(as_type, as_provider);
                }
                // An unmatched label is tried verbatim as a class name under the namespace prefix
                // below. If no such type exists, CreateInstance throws, the catch swallows it, and
                // null is returned.
                if (ls_class == string.Empty) ls_class = as_provider; // 默认处理 (兼容目前市场支付方式与类名一致)

                // A null assembly name makes Activator load the type from the currently executing
                // assembly, so adapter classes must live in the same assembly as this base class.
                // The type name is case-sensitive and must be exact.
                obj_handle = Activator.CreateInstance(null, "Jalmevik.OnlinePay." + ls_class);
                // Unwrap yields an object, and the cast throws InvalidCastException if the created
                // type does not derive from n_onlinepay; that exception is also swallowed, leaving
                // obj null.
                obj = (n_onlinepay)obj_handle.Unwrap();
                // sProvider is overwritten only when the bank-channel or matched-label lookup
                // produced a service. Otherwise the value the subclass constructor set, or the
                // empty default, is kept.
                obj.sProvider = service == string.Empty ? obj.sProvider : service; // 处置可能存在银行通道为基础的第三方类型
            }
            catch
            { }

            // Authen runs on a freshly created instance before any caller has assigned sys_config,
            // so an Authen override can rely only on state its constructor sets. The base version
            // returns true, so adapters without an override always pass.
            if (obj != null && obj.Authen() == false)
            {
                Console.WriteLine(obj.ErrorMessage);
                // The provider's own ErrorMessage is echoed to the console and wrapped in the
                // thrown message, so callers get the adapter's reason text after the fixed
                // login-failure prefix.
                throw new ServerWarningException("服务器登录失败：" + obj.ErrorMessage);
            }

            // Null means no class could be created. A non-null value has passed Authen but has no
            // credentials yet: the caller must still assign sys_config (and optionally
            // store_config) so that Init fills the subclass fields.
            return obj;
        }

        public static string GetInterClass(string as_type, string as_provider)
        {
            // Resolution runs in two stages. A fixed set of provider families wins regardless of
            // payment type; only if none matches does the per-type table for as_type decide.
            string ls_class = string.Empty;
            // ToUpper changes only letters that have case, so the Chinese parts of a label are
            // untouched, while a lowercase v2 or sdk suffix is raised to match the uppercase case
            // labels. A null as_provider throws NullReferenceException here; through GetInterFace
            // that becomes a null return.
            switch (as_provider.ToUpper())
            {
                case "建行支付V2":
                case "建行支付V21":
                case "建行支付V22":
                case "建行支付V23":
                case "建行支付V24":
                case "建行支付V25":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                // Every numbered variant of this family maps to the base class in this first
                // stage. The per-type tables map the same variants to numbered classes, but
                // through GetInterClass those entries are never reached, because this stage
                // already filled ls_class.
                case "联拓富":
                case "联拓富1":
                case "联拓富2":
                case "联拓富3":
                case "联拓富4":
                case "联拓富5":
                case "联拓富6":
                case "联拓富7":
                case "联拓富8":
                case "联拓富9":
                    ls_class = "n_onlinepay_ltfu";
                    break;
                case "千帆科技":
                case "千帆科技1":
                    ls_class = "n_onlinepay_qfkj";
                    break;
                case "富必达":
                    ls_class = "n_onlinepay_fbd";
                    break;
                case "古彝公司":
                    ls_class = "n_onlinepay_ghkgy";
                    break;
            }
            // A non-empty result from the provider overrides ends resolution here, so the per-type
            // switch below runs only for labels the override list does not know.
            if (ls_class != string.Empty) { } //已完成
            else
            {
                // The payment type is matched exactly and case-sensitively. Types not listed,
                // including some that the bank-channel branch of GetInterFace accepts, leave
                // ls_class empty, and GetInterFace then tries the provider label as a class name.
                switch (as_type)
                {
                    case "支付宝":
                        ls_class = GetInterAlipayClass(as_provider);
                        break;
                    case "微支付":
                    case "微信":
                        ls_class = GetInterWeixinClass(as_provider);
                        break;
                    case "电子钱包":
                        ls_class = GetInterWalletClass(as_provider);
                        break;
                    case "翼支付":
                        ls_class = GetInterYzfClass(as_provider);
                        break;
                    case "邮政支付":
                        ls_class = GetInterYzzfClass(as_provider);
                        break;
                    case "QQ钱包":
                        ls_class = GetInterQQpayClass(as_provider);
                        break;
                    // The points, platform, stored-value, pickup-card and installment types all
                    // share the card table, which has a default branch, so these types always get
                    // a class name.
                    case "积分":
                    case "平台支付":
                    case "储值卡":
                    case "提货卡":
                    case "分期到帐":
                        ls_class = GetInterCardPayClass(as_provider);
                        break;
                    // The voucher and coupon types use the coupon table, which also has a default
                    // branch and so never returns empty.
                    case "代金券":
                    case "微卡券":
                        ls_class = GetInterWkqPayClass(as_provider);
                        break;
                    case "银联云闪付":
                        ls_class = GetInterYsfPayClass(as_provider);
                        break;
                    case "数币":
                        ls_class = GetInterSbPayClass(as_provider);
                        break;
                    // This table falls back to n_onlinepay_hxt for unknown labels, so this type
                    // never returns an empty name either.
                    case "和信通":
                        ls_class = GetInterHxtClass(as_provider);
                        break;
                }
            }

            return ls_class;
        }

        /// <summary>
        /// 获取和信通的类名
        /// </summary>
        /// <param name="as_provider"></param>
        /// <returns></returns>
        public static string GetInterHxtClass(string as_provider)
        {
            // Starts empty, but every path through the switch below assigns a value, so the result
            // is never empty.
            string ls_class = string.Empty;
            // No case folding is applied before matching. The explicit label before default maps
            // to the same class as the default, so only the first two labels change the result.
            switch (as_provider)
            {
                case "海狸宜卡通":
                case "三江汇海":
                    ls_class = "n_onlinepay_ykt";
                    break;
                case "商通支付":
                default:
                    ls_class = "n_onlinepay_hxt";
                    break;
            }

            return ls_class;
        }

        /// <summary>
        /// 工厂支支付宝生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterAlipayClass(string as_provider)
        {
            // Stays empty for labels the table does not list; GetInterFace then treats the label
            // itself as the class name.
            string ls_class = string.Empty;

            // Each case maps one upper-cased provider label to one adapter class name. Several
            // labels may share a class, and numbered variants usually map to numbered classes with
            // the same stem. Adding a provider for this payment type means adding a case here; the
            // other per-type tables are separate copies and need their own entries.
            switch (as_provider.ToUpper())
            {
                case "支付宝":
                    ls_class = "n_onlinepay_alipay";
                    break;
                case "杭州首展":
                case "首展支付宝":
                    ls_class = "n_onlinepay_szzfb";
                    break;
                case "河南立讯":
                case "立讯支付宝":
                    ls_class = "n_onlinepay_lxzfb";
                    break;
                case "立讯嗨付":
                case "立讯嗨支付":
                    ls_class = "n_onlinepay_lxhzf";
                    break;
                case "微付通":
                case "威富通":
                case "微付通支付宝":
                    ls_class = "n_onlinepay_wft";
                    break;
                case "移领支付":
                    ls_class = "n_onlinepay_ylzf";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                // The two account-type variants of this family exist only in this table. The other
                // per-type tables do not list them, so for other payment types these labels fall
                // through to the verbatim class-name fallback.
                case "生活圈(对公)":
                    ls_class = "n_onlinepay_shqdg";
                    break;
                case "生活圈(对私)":
                    ls_class = "n_onlinepay_shqzds";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                // For this payment type the base label maps to n_onlinepay_tlzfb, whereas the
                // WeChat, wallet, cloud-pay and digital-currency tables map the same label to
                // n_onlinepay_tlzf. GenerateSign handles both class names in the same branch.
                case "通联支付":
                    ls_class = "n_onlinepay_tlzfb";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
                case "优友宝聚合支付":
                    ls_class = "n_onlinepay_yybjh";
                    break;
                case "好码齐":
                case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":
                case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
                // Through GetInterClass, these numbered entries are shadowed by the provider
                // overrides there, which send all variants to n_onlinepay_ltfu. They take effect
                // only when this method is called directly.
                case "联拓富":
                    ls_class = "n_onlinepay_ltfu";
                    break;
                case "联拓富1":
                    ls_class = "n_onlinepay_ltfu1";
                    break;
                case "联拓富2":
                    ls_class = "n_onlinepay_ltfu2";
                    break;
                case "联拓富3":
                    ls_class = "n_onlinepay_ltfu3";
                    break;
                case "联拓富4":
                    ls_class = "n_onlinepay_ltfu4";
                    break;
                case "联拓富5":
                    ls_class = "n_onlinepay_ltfu5";
                    break;
                case "联拓富6":
                    ls_class = "n_onlinepay_ltfu6";
                    break;
                case "联拓富7":
                    ls_class = "n_onlinepay_ltfu7";
                    break;
                case "联拓富8":
                    ls_class = "n_onlinepay_ltfu8";
                    break;
                case "联拓富9":
                    ls_class = "n_onlinepay_ltfu9";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                // This label is likewise caught first by GetInterClass's provider overrides, which
                // map the same label and its numbered V2 variants to n_onlinepay_ccbv2.
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                // This label and the similar rural-bank label earlier in the table both resolve to
                // n_onlinepay_cqns. Init configures n_onlinepay_cqns only for the earlier label,
                // so a config whose type is this one falls to Init's default branch.
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_ynnx";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_torrero";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    ls_class = "n_onlinepay_wlk";
                    break;
                case "口袋零钱":
                    ls_class = "n_onlinepay_kdlq";
                    break;
                case "台州银行":
                    ls_class = "n_onlinepay_tzyh";
                    break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }

            // Returns the class name, or an empty string when the label is unknown to this table.
            return ls_class;
        }
        /// <summary>
        /// 工厂微信生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterWeixinClass(string as_provider)
        {
            // Stays empty when the upper-cased label is not listed below.
            string ls_class = string.Empty;

            // Largely the same provider list as the Alipay table, with a few differences. The two
            // WeChat spellings map to n_onlinepay_weixin, two shared labels map to WeChat-specific
            // classes, and the base label of the tlzf family maps to n_onlinepay_tlzf. The two
            // account-type variants present in the Alipay table are absent.
            switch (as_provider.ToUpper())
            {
                case "微信":
                case "微支付":
                    ls_class = "n_onlinepay_weixin";
                    break;
                // The same company label maps to a different class here than in the Alipay table,
                // so the chosen adapter depends on the payment type as well as the provider.
                case "杭州首展":
                case "首展微支付":
                    ls_class = "n_onlinepay_szwzf";
                    break;
                case "立讯微支付":
                    ls_class = "n_onlinepay_lxwzf";
                    break;
                case "立讯嗨付":
                case "立讯嗨微付":
                    ls_class = "n_onlinepay_lxhwf";
                    break;
                case "微付通":
                case "威富通":
                case "微付通微信":
                case "微付通微支付":
                    ls_class = "n_onlinepay_wft";
                    break;
                case "移领支付":
                    ls_class = "n_onlinepay_ylzf";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                // Unlike the Alipay table, this base label maps to n_onlinepay_tlzf. The numbered
                // variants map to the same numbered classes in both tables.
                case "通联支付":
                    ls_class = "n_onlinepay_tlzf";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
                case "优友宝聚合支付":
                    ls_class = "n_onlinepay_yybjh";
                    break;
                case "好码齐":
                case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":
                case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
                case "联拓富":
                    ls_class = "n_onlinepay_ltfu";
                    break;
                case "联拓富1":
                    ls_class = "n_onlinepay_ltfu1";
                    break;
                case "联拓富2":
                    ls_class = "n_onlinepay_ltfu2";
                    break;
                case "联拓富3":
                    ls_class = "n_onlinepay_ltfu3";
                    break;
                case "联拓富4":
                    ls_class = "n_onlinepay_ltfu4";
                    break;
                case "联拓富5":
                    ls_class = "n_onlinepay_ltfu5";
                    break;
                case "联拓富6":
                    ls_class = "n_onlinepay_ltfu6";
                    break;
                case "联拓富7":
                    ls_class = "n_onlinepay_ltfu7";
                    break;
                case "联拓富8":
                    ls_class = "n_onlinepay_ltfu8";
                    break;
                case "联拓富9":
                    ls_class = "n_onlinepay_ltfu9";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_ynnx";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_torrero";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    ls_class = "n_onlinepay_wlk";
                    break;
                case "口袋零钱":
                    ls_class = "n_onlinepay_kdlq";
                    break;
                case "台州银行":
                    ls_class = "n_onlinepay_tzyh";
                    break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }

            // Returns the matched class name, or empty for an unknown label.
            return ls_class;
        }
        /// <summary>
        /// 工厂电子钱包生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterWalletClass(string as_provider)
        {
            // Stays empty when no case matches, and GetInterFace then falls back to the raw label.
            string ls_class = string.Empty;
            // The electronic-wallet table. It lists no wallet-specific native provider, only
            // aggregators and banks, so every entry is a provider shared with other payment types.
            switch (as_provider.ToUpper())
            {
                case "立讯嗨付":
                case "立讯嗨微付":
                    ls_class = "n_onlinepay_lxhwf";
                    break;
                // For this payment type the label maps to n_onlinepay_ylwf, while the Alipay and
                // WeChat tables map the same label to n_onlinepay_ylzf.
                case "移领支付":
                    ls_class = "n_onlinepay_ylwf";
                    break;
                case "微付通":
                case "威富通":
                case "微付通微信":
                case "微付通微支付":
                    ls_class = "n_onlinepay_wft";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                case "通联支付":
                    ls_class = "n_onlinepay_tlzf";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
                case "优友宝聚合支付":
                    ls_class = "n_onlinepay_yybjh";
                    break;
                case "好码齐":
                case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":
                case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
                case "联拓富":
                    ls_class = "n_onlinepay_ltfu";
                    break;
                case "联拓富1":
                    ls_class = "n_onlinepay_ltfu1";
                    break;
                case "联拓富2":
                    ls_class = "n_onlinepay_ltfu2";
                    break;
                case "联拓富3":
                    ls_class = "n_onlinepay_ltfu3";
                    break;
                case "联拓富4":
                    ls_class = "n_onlinepay_ltfu4";
                    break;
                case "联拓富5":
                    ls_class = "n_onlinepay_ltfu5";
                    break;
                case "联拓富6":
                    ls_class = "n_onlinepay_ltfu6";
                    break;
                case "联拓富7":
                    ls_class = "n_onlinepay_ltfu7";
                    break;
                case "联拓富8":
                    ls_class = "n_onlinepay_ltfu8";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_ynnx";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_torrero";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    ls_class = "n_onlinepay_wlk";
                    break;
                case "口袋零钱":
                    ls_class = "n_onlinepay_kdlq";
                    break;
                case "台州银行":
                    ls_class = "n_onlinepay_tzyh";
                    break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }

            // Returns the matched class name, or empty when the label is unknown.
            return ls_class;
        }
        /// <summary>
        /// 工厂翼支付生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterYzfClass(string as_provider)
        {
            // Stays empty unless a case below matches.
            string ls_class = string.Empty;
            // The only table that maps the telecom wallet label to n_onlinepay_yzf. Other
            // telecom-related labels share the hmq family classes with the other tables.
            switch (as_provider.ToUpper())
            {
                case "电信翼支付":
                    ls_class = "n_onlinepay_yzf";
                    break;
                case "好码齐":
                case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":
                case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_ynnx";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_torrero";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    ls_class = "n_onlinepay_wlk";
                    break;
                case "口袋零钱":
                    ls_class = "n_onlinepay_kdlq";
                    break;
                case "台州银行":
                    ls_class = "n_onlinepay_tzyh";
                    break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }

            // Returns the matched class name, or empty for an unknown label.
            return ls_class;
        }

        /// <summary>
        /// 工厂邮政支付生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterYzzfClass(string as_provider)
        {
            // Stays empty unless a case below matches.
            string ls_class = string.Empty;
            // This table begins with two labels that resolve to n_onlinepay_yyb and
            // n_onlinepay_yybjh. The bank entries below mirror those in the other per-type tables.
            switch (as_provider.ToUpper())
            {
                case "优友宝":
                    ls_class = "n_onlinepay_yyb";
                    break;
                case "优友宝聚合支付":
                    ls_class = "n_onlinepay_yybjh";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_ynnx";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_torrero";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    ls_class = "n_onlinepay_wlk";
                    break;
                case "口袋零钱":
                    ls_class = "n_onlinepay_kdlq";
                    break;
                case "台州银行":
                    ls_class = "n_onlinepay_tzyh";
                    break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }

            // Returns the matched class name, or empty for an unknown label.
            return ls_class;
        }

        /// <summary>
        /// 工厂QQ钱包生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterQQpayClass(string as_provider)
        {
            // Stays empty unless a case below matches.
            string ls_class = string.Empty;
            // The QQ wallet table has no QQ-specific adapter; every label maps to an aggregator or
            // bank class that is also used for other payment types.
            switch (as_provider.ToUpper())
            {
                case "优友宝聚合支付":
                    ls_class = "n_onlinepay_yybjh";
                    break;
                case "莱米支付":
                    ls_class = "n_onlinepay_lamic";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_ynnx";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_torrero";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    ls_class = "n_onlinepay_wlk";
                    break;
                case "口袋零钱":
                    ls_class = "n_onlinepay_kdlq";
                    break;
                case "台州银行":
                    ls_class = "n_onlinepay_tzyh";
                    break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }

            // Returns the matched class name, or empty for an unknown label.
            return ls_class;
        }
        /// <summary>
        /// 工厂其它平台支付生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterCardPayClass(string as_provider)
        {
            // Always assigned below, because the switch has a default branch.
            string ls_class = string.Empty;
            // This table lowercases the label instead of uppercasing it, so mixed-case spellings
            // of the two ASCII labels still match. Any unlisted label, including the explicit one
            // before default, yields n_onlinepay_prinelix.
            switch (as_provider.ToLower())
            {
                case "每乐购":
                    ls_class = "n_onlinepay_mlg";
                    break;
                case "新时代":
                    ls_class = "n_onlinepay_xsd";
                    break;
                case "wusoft":
                    ls_class = "n_onlinepay_wusoft";
                    break;
                case "jalmevik":
                default:
                    ls_class = "n_onlinepay_prinelix";
                    break;
            }

            // Never empty, so for the card-style payment types GetInterFace never reaches its
            // verbatim class-name fallback.
            return ls_class;
        }

        /// <summary>
        /// 工厂其它微卡券生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterWkqPayClass(string as_provider)
        {
            // Always assigned below, because the switch has a default branch.
            string ls_class = string.Empty;
            // Lowercasing leaves the Chinese labels unchanged. Unknown labels go to
            // n_onlinepay_prinelix, the same default as the card table, so voucher payments with
            // an unlisted provider use that class.
            switch (as_provider.ToLower())
            {
                case "莱米支付":
                case "莱米":
                    ls_class = "n_onlinepay_lamic";
                    break;
                case "微信":
                    ls_class = "n_onlinepay_weixin";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                default:
                    ls_class = "n_onlinepay_prinelix";
                    break;
            }

            // Never empty, because of the default branch.
            return ls_class;
        }

        /// <summary>
        /// 工厂银联云闪付生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterYsfPayClass(string as_provider)
        {
            // Stays empty unless a case below matches.
            string ls_class = string.Empty;
            // Used for the UnionPay cloud-pay payment type. Its entries match GetInterSbPayClass
            // one for one, but the two tables are separate, so an edit to one is not reflected in
            // the other.
            switch (as_provider.ToUpper())
            {
                case "通联支付":
                    ls_class = "n_onlinepay_tlzf";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "优友宝聚合支付":
                    ls_class = "n_onlinepay_yybjh";
                    break;
                case "优友宝":
                    ls_class = "n_onlinepay_yyb";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                case "微付通":
                case "威富通":
                case "微付通微信":
                case "微付通微支付":
                    ls_class = "n_onlinepay_wft";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "好码齐":
                case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":
                case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_ynnx";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_torrero";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    ls_class = "n_onlinepay_wlk";
                    break;
                case "口袋零钱":
                    ls_class = "n_onlinepay_kdlq";
                    break;
                case "台州银行":
                    ls_class = "n_onlinepay_tzyh";
                    break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }

            // Returns the matched class name, or empty for an unknown label.
            return ls_class;
        }
       
        /// <summary>
        /// 工厂数币生产 - 根据第三支付名称分配具体的接口
        /// </summary>
        /// <param name="as_provider">第三方支付厂商</param>
        public static string GetInterSbPayClass(string as_provider)
        {
            // Stays empty unless a case below matches.
            string ls_class = string.Empty;
            // The digital-currency table. It currently holds the same entries as
            // GetInterYsfPayClass, and a provider added for digital currency must be added here
            // explicitly.
            switch (as_provider.ToUpper())
            {
                case "通联支付":
                    ls_class = "n_onlinepay_tlzf";
                    break;
                case "通联支付1":
                    ls_class = "n_onlinepay_tlzf1";
                    break;
                case "通联支付2":
                    ls_class = "n_onlinepay_tlzf2";
                    break;
                case "通联支付3":
                    ls_class = "n_onlinepay_tlzf3";
                    break;
                case "通联支付4":
                    ls_class = "n_onlinepay_tlzf4";
                    break;
                case "工行支付":
                    ls_class = "n_onlinepay_icbc";
                    break;
                case "工行支付V2":
                    ls_class = "n_onlinepay_icbcv2";
                    break;
                case "工行支付3":
                    ls_class = "n_onlinepay_icbc3";
                    break;
                case "工行支付4":
                    ls_class = "n_onlinepay_icbc4";
                    break;
                case "哆啦宝":
                    ls_class = "n_onlinepay_dlb";
                    break;
                case "京东支付":
                    ls_class = "n_onlinepay_jd";
                    break;
                case "优友宝聚合支付":
                    ls_class = "n_onlinepay_yybjh";
                    break;
                case "优友宝":
                    ls_class = "n_onlinepay_yyb";
                    break;
                case "惠支付":
                    ls_class = "n_onlinepay_hzf";
                    break;
                case "银联商务":
                    ls_class = "n_onlinepay_ylsw";
                    break;
                case "蜀信E":
                    ls_class = "n_onlinepay_sxe";
                    break;
                case "生活圈":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    ls_class = "n_onlinepay_shq";
                    break;
                case "生活圈(微信)":
                    ls_class = "n_onlinepay_shqwx";
                    break;
                case "生活圈(支付宝)":
                    ls_class = "n_onlinepay_shqzfb";
                    break;
                case "付呗支付":
                    ls_class = "n_onlinepay_fbpay";
                    break;
                case "微付通":
                case "威富通":
                case "微付通微信":
                case "微付通微支付":
                    ls_class = "n_onlinepay_wft";
                    break;
                case "正禾支付":
                    ls_class = "n_onlinepay_zg";
                    break;
                case "中国银联":
                    ls_class = "n_onlinepay_zgyl";
                    break;
                case "广电运通":
                    ls_class = "n_onlinepay_gdyt";
                    break;
                case "河南农信":
                    ls_class = "n_onlinepay_hnnx";
                    break;
                case "联科快付":
                    ls_class = "n_onlinepay_lkkf";
                    break;
                case "好码齐":
                case "翼商户":
                    ls_class = "n_onlinepay_ysh";
                    break;
                case "中国电信":
                case "电信好码齐":
                    ls_class = "n_onlinepay_hmq";
                    break;
                case "中国电信1":
                    ls_class = "n_onlinepay_hmq1";
                    break;
                case "中国电信2":
                    ls_class = "n_onlinepay_hmq2";
                    break;
                case "中国电信3":
                    ls_class = "n_onlinepay_hmq3";
                    break;
                case "中国电信4":
                    ls_class = "n_onlinepay_hmq4";
                    break;
                case "四川电信":
                    ls_class = "n_onlinepay_scdx";
                    break;
                case "自贡银行":
                    ls_class = "n_onlinepay_zgyh";
                    break;
                case "建行支付":
                    ls_class = "n_onlinepay_ccb";
                    break;
                case "建行支付1":
                    ls_class = "n_onlinepay_ccb1";
                    break;
                case "建行支付2":
                    ls_class = "n_onlinepay_ccb2";
                    break;
                case "建行支付3":
                    ls_class = "n_onlinepay_ccb3";
                    break;
                case "建行支付4":
                    ls_class = "n_onlinepay_ccb4";
                    break;
                case "建行支付V2":
                    ls_class = "n_onlinepay_ccbv2";
                    break;
                case "农行金网":
                case "农行支付":
                    ls_class = "n_onlinepay_abc";
                    break;
                case "陕西信合":
                    ls_class = "n_onlinepay_sxxh";
                    break;
                case "江西农信":
                    ls_class = "n_onlinepay_jxnx";
                    break;
                case "贵州农信":
                    ls_class = "n_onlinepay_gznx";
                    break;
                case "四川农信":
                case "四川农信SDK":
                    ls_class = "n_onlinepay_scnx";
                    break;
                case "四川农信SDK1":
                    ls_class = "n_onlinepay_scnx1";
                    break;
                case "四川农信SDK2":
                    ls_class = "n_onlinepay_scnx2";
                    break;
                case "四川农信SDK3":
                    ls_class = "n_onlinepay_scnx3";
                    break;
                case "四川农信SDK4":
                    ls_class = "n_onlinepay_scnx4";
                    break;
                case "重庆农信":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "成都农商":
                    ls_class = "n_onlinepay_cdns";
                    break;
                case "成都农商1":
                    ls_class = "n_onlinepay_cdns1";
                    break;
                case "成都农商2":
                    ls_class = "n_onlinepay_cdns2";
                    break;
                case "成都农商3":
                    ls_class = "n_onlinepay_cdns3";
                    break;
                case "成都农商4":
                    ls_class = "n_onlinepay_cdns4";
                    break;
                case "交通银行":
                case "交行支付":
                    ls_class = "n_onlinepay_jhzf";
                    break;
                case "交行新一代":
                    ls_class = "n_onlinepay_jhxyd";
                    break;
                case "金抖付":
                    ls_class = "n_onlinepay_jdf";
                    break;
                case "赣州银行":
                case "杭州信雅达":
                    ls_class = "n_onlinepay_xyd";
                    break;
                case "四川易生":
                    ls_class = "n_onlinepay_scys";
                    break;
                case "旺铺管家":
                case "旺铺管家1":
                case "旺铺管家2":
                case "旺铺管家3":
                case "旺铺管家4":
                case "旺铺管家5":
                case "旺铺管家6":
                    ls_class = "n_onlinepay_wp";
                    break;
                case "陕西邮政":
                    ls_class = "n_onlinepay_sxyz";
                    break;
                case "汇旺财":
                    ls_class = "n_onlinepay_hwc";
                    break;
                case "重庆农商":
                    ls_class = "n_onlinepay_cqns";
                    break;
                case "云南农信":
                    ls_class = "n_onlinepay_ynnx";
                    break;
                case "银盛支付":
                    ls_class = "n_onlinepay_yszf";
                    break;
                case "邮储银行":
                    ls_class = "n_onlinepay_ycyh";
                    break;
                case "邮储银行1":
                    ls_class = "n_onlinepay_ycyh1";
                    break;
                case "邮储银行2":
                    ls_class = "n_onlinepay_ycyh2";
                    break;
                case "邮储银行3":
                    ls_class = "n_onlinepay_ycyh3";
                    break;
                case "邮储银行4":
                    ls_class = "n_onlinepay_ycyh4";
                    break;
                case "赢商通":
                    ls_class = "n_onlinepay_yst";
                    break;
                case "扫呗支付":
                    ls_class = "n_onlinepay_sbpay";
                    break;
                case "扫呗支付1":
                    ls_class = "n_onlinepay_sbpay1";
                    break;
                case "扫呗支付2":
                    ls_class = "n_onlinepay_sbpay2";
                    break;
                case "扫呗支付3":
                    ls_class = "n_onlinepay_sbpay3";
                    break;
                case "扫呗支付4":
                    ls_class = "n_onlinepay_sbpay4";
                    break;
                case "上海富友":
                case "富友支付":
                    ls_class = "n_onlinepay_shfy";
                    break;
                case "上海杉昊":
                case "慧徕店":
                    ls_class = "n_onlinepay_shzf";
                    break;
                case "农行BMP":
                    ls_class = "n_onlinepay_bmp";
                    break;
                case "北京嘉利":
                    ls_class = "n_onlinepay_torrero";
                    break;
                case "掌优支付":
                    ls_class = "n_onlinepay_zyoo";
                    break;
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    ls_class = "n_onlinepay_wlk";
                    break;
                case "口袋零钱":
                    ls_class = "n_onlinepay_kdlq";
                    break;
                case "台州银行":
                    ls_class = "n_onlinepay_tzyh";
                    break;
                case "重庆银行":
                    ls_class = "n_onlinepay_cqyh";
                    break;
                case "泸州银行":
                    ls_class = "n_onlinepay_lzyh";
                    break;
                case "和信通":
                    ls_class = "n_onlinepay_hxt";
                    break;
                case "北京亚大":
                    ls_class = "n_onlinepay_bjyd";
                    break;
            }

            // Returns the matched class name, or empty for an unknown label.
            return ls_class;
        }
        #endregion

        #region 接口框架
        /// <summary>
        /// 初始化<see cref="n_onlinepay"/> class.
        /// </summary>
        public n_onlinepay()
        {
        }

        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="ji">进件</param>
        public virtual void Init(g.xdic ji)
        {
            // A null config leaves every subclass field untouched. When called through the
            // sys_config setter, __sys_config has already been set to null.
            if (ji == null) return;

            // Each case below casts this to the adapter class that config type belongs to and
            // copies named config entries into its fields. If the instance is not that class or a
            // subclass of it, the as-cast yields null, and the first assignment throws
            // NullReferenceException, which propagates out of the sys_config setter. The config's
            // type must therefore name the provider the factory actually created.
            switch (ji.GetString("type"))
            {
                // The certificate file name is taken from LogID and its password from LogPass. The
                // private-key entry is stored as AppSecret rather than in a separately named
                // field.
                case "农行支付":
                    (this as n_onlinepay_abc).MerchantID = ji.GetString("PartnerID");
                    (this as n_onlinepay_abc).AppSecret = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_abc).pfxFile = ji.GetString("LogID");
                    (this as n_onlinepay_abc).TerminalNo = ji.GetString("OpenID");
                    (this as n_onlinepay_abc).MerchantCertPassword = ji.GetString("LogPass");
                    break;
                // All five labels write into n_onlinepay_ccb fields. Through the factory, the
                // numbered labels create numbered classes, so this works only when those classes
                // are, or derive from, n_onlinepay_ccb.
                case "建行支付":
                case "建行支付1":
                case "建行支付2":
                case "建行支付3":
                case "建行支付4":
                    (this as n_onlinepay_ccb).MERCHANTID = ji.GetString("PartnerID");
                    (this as n_onlinepay_ccb).BRANCHID = ji.GetString("AppID");
                    (this as n_onlinepay_ccb).POSID = ji.GetString("AgentID");
                    (this as n_onlinepay_ccb).AppSecret = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_ccb).MD5Key = ji.GetString("SecretKey");
                    break;
                // LogPass holds an expiry date. When it does not parse as a date, ExpireDate falls
                // back to a fixed early date, so code comparing it with the current time treats
                // the credential as already expired. The parm entry becomes AddressInfo.
                case "建行支付V2":
                    (this as n_onlinepay_ccbv2).mchtNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_ccbv2).termNo = ji.GetString("OpenID");
                    (this as n_onlinepay_ccbv2).BRANCHID = ji.GetString("appid");
                    (this as n_onlinepay_ccbv2).public_key = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_ccbv2).private_key = ji.GetString("private_key");
                    (this as n_onlinepay_ccbv2).MD5Key = ji.GetString("SecretKey");
                    (this as n_onlinepay_ccbv2).authCode = ji.GetString("LogID");
                    (this as n_onlinepay_ccbv2).ExpireDate = ji.GetString("LogPass").IsDateTime() ? ji.GetDateTime("LogPass") : new DateTime(2000, 1, 1);
                    (this as n_onlinepay_ccbv2).AddressInfo = ji.GetString("parm");
                    break;
                // Only this label fills the n_onlinepay_cqns fields. The other label that the
                // factory maps to the same class is not listed and reaches the default branch
                // instead.
                case "重庆农信":
                    (this as n_onlinepay_cqns).appId = ji.GetString("AppID");
                    (this as n_onlinepay_cqns).loctnNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_cqns).private_Key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_cqns).feeUnitCd = ji.GetString("AgentID");
                    break;
                // The numbered labels create numbered cdns classes through the factory, so this
                // block assumes those classes derive from n_onlinepay_cdns. SecretKey holds the
                // client certificate and LogPass the address info.
                case "成都农商":
                case "成都农商1":
                case "成都农商2":
                case "成都农商3":
                case "成都农商4":
                    (this as n_onlinepay_cdns).appId = ji.GetString("AppID");
                    (this as n_onlinepay_cdns).MrchNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_cdns).public_Key = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_cdns).private_Key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_cdns).client_cert = ji.GetString("SecretKey");
                    (this as n_onlinepay_cdns).AddressInfo = ji.GetString("LogPass");
                    break;
                // Both labels write into n_onlinepay_dlb fields, although the factory maps the
                // second label to n_onlinepay_jd, which must therefore derive from
                // n_onlinepay_dlb.
                case "哆啦宝":
                case "京东支付":
                    (this as n_onlinepay_dlb).CustomerNum = ji.GetItem("AppID");
                    (this as n_onlinepay_dlb).MachineNum = ji.GetItem("Openid");
                    // These three entries are optional: each overrides the subclass field only
                    // when the config value is non-empty, so defaults the subclass constructor set
                    // survive a blank config entry.
                    if (ji.GetString("AgentID") != string.Empty) (this as n_onlinepay_dlb).agentNum = ji.GetItem("AgentID");
                    if (ji.GetString("PartnerID") != string.Empty) (this as n_onlinepay_dlb).AccessKey = ji.GetItem("PartnerID");
                    if (ji.GetString("SecretKey") != string.Empty) (this as n_onlinepay_dlb).SecretKey = ji.GetItem("SecretKey");
                    break;
                // Seven telecom labels, which the factory maps to the hmq, hmq1 to hmq4 and scdx
                // classes, are all configured through n_onlinepay_dx, so each of those classes
                // must derive from it. GenerateSign has a matching branch for these class names.
                case "中国电信":
                case "电信好码齐":
                case "中国电信1":
                case "中国电信2":
                case "中国电信3":
                case "中国电信4":
                case "四川电信":
                    (this as n_onlinepay_dx).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_dx).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_dx).OpenID = ji.GetItem("OpenID");
                    break;
                // Only the merchant id and the private key are read for this provider. The key is
                // stored as AppSecret.
                case "广电运通":
                    (this as n_onlinepay_gdyt).mch_id = ji.GetItem("AppID");
                    (this as n_onlinepay_gdyt).AppSecret = ji.GetItem("PRIVATE_KEY");
                    break;
                // Two entries are crossed between config keys and fields: the openid entry fills
                // sub_mercode and the appid entry fills open_id. The parm entry carries the
                // platform public key, and LogID and LogPass the certificate file and password.
                case "贵州农信":
                    (this as n_onlinepay_gznx).mercode = ji.GetString("PartnerID");
                    (this as n_onlinepay_gznx).sub_mercode = ji.GetString("openid");
                    (this as n_onlinepay_gznx).open_id = ji.GetString("appid");
                    (this as n_onlinepay_gznx).appPublicKey = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_gznx).appPrivateKey = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_gznx).siipPublicKey = ji.GetString("parm");
                    (this as n_onlinepay_gznx).PfxPass = ji.GetString("LogPass");
                    (this as n_onlinepay_gznx).PfxFile = ji.GetString("LogID");
                    break;
                // Eight fields come from seven config keys plus parm. The private key goes to
                // AppSecret, and LogID and LogPass hold the certificate file and password.
                case "河南农信":
                    (this as n_onlinepay_hnnx).appCode = ji.GetItem("AgentID");
                    (this as n_onlinepay_hnnx).branchId = ji.GetItem("OpenID");
                    (this as n_onlinepay_hnnx).MchtNo = ji.GetItem("AppID");
                    (this as n_onlinepay_hnnx).AppSecret = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_hnnx).SubMerchantId = ji.GetItem("PartnerID");
                    (this as n_onlinepay_hnnx).PfxFile = ji.GetItem("LogID");
                    (this as n_onlinepay_hnnx).Password = ji.GetItem("LogPass");
                    (this as n_onlinepay_hnnx).AreaInfo = ji.GetItem("Parm");
                    break;
                case "汇旺财":
                    (this as n_onlinepay_hwc).mch_id = ji.GetString("appid");
                    (this as n_onlinepay_hwc).AppSecret = ji.GetString("SecretKey");
                    break;
                // The base and V2 labels share the n_onlinepay_icbc field mapping, so the
                // factory's n_onlinepay_icbcv2 must derive from n_onlinepay_icbc.
                case "工行支付":
                case "工行支付V2":
                    (this as n_onlinepay_icbc).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_icbc).private_key = ji.GetItem("PRIVATE_KEY");
                    (this as n_onlinepay_icbc).mer_id = ji.GetItem("PartnerID");
                    (this as n_onlinepay_icbc).AppSecret = ji.GetItem("SecretKey");
                    break;
                // Instead of copying fields, these variants keep the whole config in __sys_config
                // and read what they need from it later. When called through the setter, this
                // assigns the same object again.
                case "工行支付3":
                    (this as n_onlinepay_icbc3).__sys_config = ji;
                    break;
                case "工行支付4":
                    (this as n_onlinepay_icbc4).__sys_config = ji;
                    break;
                case "金抖付":
                    (this as n_onlinepay_jdf).store_id = ji.GetString("AppID");
                    (this as n_onlinepay_jdf).merchant_id = ji.GetString("openid");
                    (this as n_onlinepay_jdf).device_id = ji.GetString("PartnerID");
                    (this as n_onlinepay_jdf).key = ji.GetString("SecretKey");
                    break;
                // Key names are passed in the casing shown (appid, public_key, private_Key).
                // Whether a config written with different casing still matches depends on xdic's
                // key comparison.
                case "交行新一代":
                    (this as n_onlinepay_jhxyd).MerPtcId = ji.GetString("PartnerID");
                    (this as n_onlinepay_jhxyd).app_id = ji.GetString("appid");
                    (this as n_onlinepay_jhxyd).public_key = ji.GetString("public_key");
                    (this as n_onlinepay_jhxyd).private_key = ji.GetString("private_Key");
                    break;
                // The trailing .pfx is removed from the LogID value to form PfxID, so "abc.pfx"
                // becomes "abc". Replace removes every occurrence, case-sensitively, so an
                // uppercase extension is kept.
                case "交行支付":
                case "交通银行":
                    (this as n_onlinepay_jhzf).MerPtcId = ji.GetItem("AppID");
                    (this as n_onlinepay_jhzf).PfxID = ji.GetItem("LogID").Replace(".pfx", "");
                    break;
                case "江西农信":
                    (this as n_onlinepay_jxnx).open_id = ji.GetString("AppID");
                    (this as n_onlinepay_jxnx).open_key = ji.GetString("SecretKey");
                    break;
                // Only the private key and LogID are read for this provider.
                case "莱米支付":
                    (this as n_onlinepay_lamic).AppSecret = ji.GetItem("PRIVATE_KEY");
                    (this as n_onlinepay_lamic).LogID = ji.GetItem("LogID");
                    break;
                // The store number comes from PartnerID, and the shopping-bag code from the
                // free-form parm entry.
                case "联科快付":
                    (this as n_onlinepay_lkkf).Store_no = ji.GetString("PartnerID");
                    (this as n_onlinepay_lkkf).ShoppingBagCode = ji.GetString("parm");
                    break;
                // The ten labels share the n_onlinepay_ltfu mapping. GetInterClass sends all of
                // them to n_onlinepay_ltfu, so the cast is satisfied on the factory path.
                case "联拓富":
                case "联拓富1":
                case "联拓富2":
                case "联拓富3":
                case "联拓富4":
                case "联拓富5":
                case "联拓富6":
                case "联拓富7":
                case "联拓富8":
                case "联拓富9":
                    (this as n_onlinepay_ltfu).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_ltfu).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_ltfu).MerchantCode = ji.GetItem("PartnerID");
                    break;
                // Each of these two providers reads the same three entries, LogID, LogPass and
                // AgentID, into same-named fields on its own class.
                case "立讯微支付":
                    (this as n_onlinepay_lxwzf).LogID = ji.GetItem("LogID");
                    (this as n_onlinepay_lxwzf).LogPass = ji.GetItem("LogPass");
                    (this as n_onlinepay_lxwzf).PosCode = ji.GetItem("AgentID");
                    break;
                case "立讯支付宝":
                    (this as n_onlinepay_lxzfb).LogID = ji.GetItem("LogID");
                    (this as n_onlinepay_lxzfb).LogPass = ji.GetItem("LogPass");
                    (this as n_onlinepay_lxzfb).PosCode = ji.GetItem("AgentID");
                    break;
                // The three labels write into n_onlinepay_lxhf, while the factory creates
                // n_onlinepay_lxhzf or n_onlinepay_lxhwf for them. GenerateSign lists all three
                // class names in one branch.
                case "立讯嗨支付":
                case "立讯嗨微付":
                case "立讯嗨付":
                    (this as n_onlinepay_lxhf).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_lxhf).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_lxhf).OpenId = ji.GetItem("OpenID");

                    break;
                // Besides the keys and ids, RequestType becomes sdk when the lowercased type
                // starts with the lowercase SDK-suffixed label. The plain label therefore leaves
                // it empty, while the SDK label and its numbered variants set sdk. The parm and
                // openid entries carry the signing key pair.
                case "四川农信":
                case "四川农信SDK":
                case "四川农信SDK1":
                case "四川农信SDK2":
                case "四川农信SDK3":
                case "四川农信SDK4":
                    (this as n_onlinepay_scnx).AppID = ji.GetString("AppID");
                    (this as n_onlinepay_scnx).MchtNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_scnx).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_scnx).userId = ji.GetString("Agentid");
                    (this as n_onlinepay_scnx).pub_key_str = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_scnx).pri_key_str = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_scnx).pub_key_sign_str = ji.GetString("parm");
                    (this as n_onlinepay_scnx).pri_key_sign_str = ji.GetString("openid");
                    (this as n_onlinepay_scnx).RequestType = ji.GetItem("type").ToLower().StartsWith("四川农信sdk") ? "sdk" : "";
                    break;
                // deviceNo is built from the instance's corpid and organ fields, joined by a
                // comma, so "C1" and "O9" give "C1,O9". Those fields must be assigned before
                // sys_config, or deviceNo is only a comma.
                case "四川易生":
                    (this as n_onlinepay_scys).mer_no = ji.GetString("PartnerID");
                    (this as n_onlinepay_scys).mer_code = ji.GetString("Appid");
                    (this as n_onlinepay_scys).term_code = ji.GetString("openid");
                    (this as n_onlinepay_scys).organiz_no = ji.GetString("agentid");
                    (this as n_onlinepay_scys).public_key = ji.GetString("public_key");
                    (this as n_onlinepay_scys).private_key = ji.GetString("private_key");
                    (this as n_onlinepay_scys).AppSecret = ji.GetString("parm");
                    (this as n_onlinepay_scys).deviceNo = corpid + "," + organ;
                    break;
                // Both labels of this provider read the same login pair into their own classes.
                case "首展支付宝":
                    (this as n_onlinepay_szzfb).LogID = ji.GetItem("LogID");
                    (this as n_onlinepay_szzfb).LogPass = ji.GetItem("LogPass");
                    break;
                case "首展微支付":
                    (this as n_onlinepay_szwzf).LogID = ji.GetItem("LogID");
                    (this as n_onlinepay_szwzf).LogPass = ji.GetItem("LogPass");
                    break;
                // Every label of this family, including both account-type variants and the WeChat
                // and Alipay variants, writes into n_onlinepay_sz fields. Each class the factory
                // chooses for them must derive from n_onlinepay_sz.
                case "生活圈":
                case "生活圈(微信)":
                case "生活圈(支付宝)":
                case "生活圈(对公)":
                case "生活圈(对私)":
                case "生活圈1":
                case "生活圈2":
                case "生活圈3":
                case "生活圈4":
                case "生活圈5":
                case "生活圈6":
                case "生活圈7":
                case "生活圈8":
                case "生活圈9":
                    (this as n_onlinepay_sz).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_sz).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_sz).Store_ID = ji.GetItem("OpenID");
                    break;
                case "付呗支付":
                    (this as n_onlinepay_fbpay).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_fbpay).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_fbpay).Store_ID = ji.GetItem("OpenID");
                    break;
                // Two spellings are listed because Init, unlike the factory tables, matches the
                // type without case folding.
                case "蜀信e":
                case "蜀信E":
                    (this as n_onlinepay_sxe).MchtNo = ji.GetItem("AppID");
                    (this as n_onlinepay_sxe).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_sxe).ClientId = ji.GetItem("PartnerID");
                    (this as n_onlinepay_sxe).PfxFile = ji.GetString("LogID");
                    (this as n_onlinepay_sxe).Password = ji.GetString("LogPass");
                    break;
                case "陕西信合":
                    (this as n_onlinepay_sxxh).open_id = ji.GetString("AppID");
                    (this as n_onlinepay_sxxh).open_key = ji.GetString("SecretKey");
                    break;
                // A second label shares this mapping into n_onlinepay_sxyz.
                case "陕西邮政":
                case "498科技":
                    (this as n_onlinepay_sxyz).mchtNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_sxyz).LogID = ji.GetString("LogID");
                    (this as n_onlinepay_sxyz).LogPass = ji.GetString("LogPass");
                    break;
                // Only the base label and the first two numbered labels are configured here. The
                // third and fourth variants reach the default branch, which only stores the
                // config.
                case "通联支付":
                case "通联支付1":
                case "通联支付2":
                    (this as n_onlinepay_tlzf).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_tlzf).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_tlzf).cusid = ji.GetItem("PartnerID");
                    break;
                // The OpenID entry becomes mch_id, and Subject is reset to empty on every Init.
                case "微信":
                    (this as n_onlinepay_weixin).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_weixin).mch_id = ji.GetItem("OpenID");
                    (this as n_onlinepay_weixin).AgentID = ji.GetItem("AgentID");
                    (this as n_onlinepay_weixin).AppSecrect = ji.GetItem("SecretKey");
                    (this as n_onlinepay_weixin).Subject = "";
                    break;
                // Four labels fill n_onlinepay_wft. The private key goes to AppSecret and
                // SecretKey is kept separately.
                case "威富通":
                case "微付通":
                case "微付通微信":
                case "微付通支付宝":
                    (this as n_onlinepay_wft).mch_id = ji.GetItem("AppID");
                    (this as n_onlinepay_wft).AppSecret = ji.GetItem("PRIVATE_KEY");
                    (this as n_onlinepay_wft).SecretKey = ji.GetItem("SecretKey");
                    break;
                // Two labels fill n_onlinepay_xyd, with the public key split across PUBLIC_KEY and
                // parm. The url field is read from AgentID, while deviceSn is read through the
                // lowercase agentid key.
                case "赣州银行":
                case "杭州信雅达":
                    (this as n_onlinepay_xyd).mchntCd = ji.GetString("PartnerID");
                    (this as n_onlinepay_xyd).keyId = ji.GetString("SecretKey");
                    (this as n_onlinepay_xyd).verificationCode = ji.GetString("Openid");
                    (this as n_onlinepay_xyd).deviceId = ji.GetString("appid");
                    (this as n_onlinepay_xyd).deviceSn = ji.GetString("agentid");
                    (this as n_onlinepay_xyd).pub_key_str_x = ji.GetString("PUBLIC_KEY");
                    (this as n_onlinepay_xyd).pub_key_str_y = ji.GetString("parm");
                    (this as n_onlinepay_xyd).private_key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_xyd).url = ji.GetString("AgentID");
                    break;
                // devicedId is organ left-padded with zeros to eight characters, so organ "123"
                // gives "00000123". A longer organ is kept as is, and organ must be set before
                // Init runs.
                case "邮储银行":
                    (this as n_onlinepay_ycyh).mchtNo = ji.GetString("PartnerID");
                    (this as n_onlinepay_ycyh).platformID = ji.GetString("AppID");
                    (this as n_onlinepay_ycyh).certNum = ji.GetString("LogID");
                    (this as n_onlinepay_ycyh).AddressInfo = ji.GetString("LogPass");
                    (this as n_onlinepay_ycyh).reqSysId = ji.GetString("AgentID");
                    (this as n_onlinepay_ycyh).termID = ji.GetString("OpenID");
                    (this as n_onlinepay_ycyh).private_key = ji.GetString("private_key");
                    (this as n_onlinepay_ycyh).public_key_x = ji.GetString("public_key");
                    (this as n_onlinepay_ycyh).public_key_y = ji.GetString("parm");
                    (this as n_onlinepay_ycyh).devicedId = organ.PadLeft(8, '0');
                    break;
                case "赢商通":
                    (this as n_onlinepay_yst).cusid = ji.GetString("PartnerID");
                    (this as n_onlinepay_yst).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_yst).LogPass = ji.GetString("LogPass");
                    break;
                // The five labels share the n_onlinepay_sbpay mapping, so the numbered classes the
                // factory creates must derive from n_onlinepay_sbpay. LogPass is used as the
                // terminal location.
                case "扫呗支付":
                case "扫呗支付1":
                case "扫呗支付2":
                case "扫呗支付3":
                case "扫呗支付4":
                    (this as n_onlinepay_sbpay).merchant_no = ji.GetString("PartnerID");
                    (this as n_onlinepay_sbpay).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_sbpay).terminal_id = ji.GetString("OpenID");
                    (this as n_onlinepay_sbpay).terminal_location = ji.GetString("LogPass");
                    (this as n_onlinepay_sbpay).sub_appid = ji.GetString("AppID");
                    break;
                // LogID supplies the terminal code for this provider.
                case "银联商务":
                    (this as n_onlinepay_ylsw).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_ylsw).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_ylsw).MerchantCode = ji.GetItem("PartnerID");
                    (this as n_onlinepay_ylsw).TerminalCode = ji.GetItem("LogID");
                    break;
                // The merchant number is read from AgentID and the secret from SecretKey.
                case "移领支付":
                    (this as n_onlinepay_ylzf).merchant_num = ji.GetItem("AgentID");
                    (this as n_onlinepay_ylzf).AppSecret = ji.GetItem("SecretKey");
                    break;
                // Six fields are read, and the parm entry supplies the client certificate.
                case "云南农信":
                    (this as n_onlinepay_ynnx).merId = ji.GetString("PartnerID");
                    (this as n_onlinepay_ynnx).termNo = ji.GetString("OpenID");
                    (this as n_onlinepay_ynnx).public_key = ji.GetString("public_key");
                    (this as n_onlinepay_ynnx).private_key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_ynnx).verify_key = ji.GetString("SecretKey");
                    (this as n_onlinepay_ynnx).client_cert = ji.GetString("parm");
                    break;
                // The certificate file comes from LogID, and its password from LogPass.
                case "银盛支付":
                    (this as n_onlinepay_yszf).partner_id = ji.GetString("appid");
                    (this as n_onlinepay_yszf).seller_id = ji.GetString("PartnerID");
                    (this as n_onlinepay_yszf).business_code = ji.GetString("agentid");
                    (this as n_onlinepay_yszf).public_key = ji.GetString("public_key");
                    (this as n_onlinepay_yszf).private_key = ji.GetString("PRIVATE_KEY");
                    (this as n_onlinepay_yszf).pfxFile = ji.GetString("LogID");
                    (this as n_onlinepay_yszf).LogPass = ji.GetString("LogPass");
                    break;
                // Here AppID is filled from the PartnerID entry, unlike the next provider, where
                // AppID comes from AppID and PartnerID fills Merno.
                case "优友宝聚合支付":
                    (this as n_onlinepay_yybjh).AppID = ji.GetItem("PartnerID");
                    (this as n_onlinepay_yybjh).AppSecret = ji.GetItem("SecretKey");
                    break;
                case "优友宝":
                    (this as n_onlinepay_yyb).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_yyb).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_yyb).Merno = ji.GetItem("PartnerID");
                    break;
                // Four entries map to the telecom wallet fields, and LogPass becomes the merchant
                // password.
                case "电信翼支付":
                    (this as n_onlinepay_yzf).MerchantId = ji.GetItem("PartnerID");
                    (this as n_onlinepay_yzf).subMerchantId = ji.GetItem("AppID");
                    (this as n_onlinepay_yzf).AppKey = ji.GetItem("SecretKey");
                    (this as n_onlinepay_yzf).MerchantPwd = ji.GetItem("LogPass");
                    break;
                // Subject is reset to empty on every Init.
                case "正禾支付":
                    (this as n_onlinepay_zg).AppID = ji.GetItem("AppID");
                    (this as n_onlinepay_zg).AppSecret = ji.GetItem("SecretKey");
                    (this as n_onlinepay_zg).Subject = "";
                    break;
                case "中国银联":
                    (this as n_onlinepay_zgyl).mch_id = ji.GetItem("AppID");
                    (this as n_onlinepay_zgyl).SecretKey = ji.GetItem("SecretKey");
                    break;
                // The appid entry is read as ins_cd and OpenID as the terminal id.
                case "上海富友":
                    (this as n_onlinepay_shfy).ins_cd = ji.GetString("appid");
                    (this as n_onlinepay_shfy).mchnt_cd = ji.GetString("PartnerID");
                    (this as n_onlinepay_shfy).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_shfy).term_id = ji.GetString("OpenID");
                    break;
                // Two labels fill n_onlinepay_shzf, and agentid supplies appConfigId.
                case "上海杉昊":
                case "慧徕店":
                    (this as n_onlinepay_shzf).merchantCode = ji.GetString("PartnerID");
                    (this as n_onlinepay_shzf).appId = ji.GetString("appId");
                    (this as n_onlinepay_shzf).terminalCode = ji.GetString("OpenID");
                    (this as n_onlinepay_shzf).AppSecret = ji.GetString("SecretKey");
                    (this as n_onlinepay_shzf).appConfigId = ji.GetString("agentid");
                    break;
                // The private key goes to AppSecret, LogPass supplies the address info, and parm
                // the url.
                case "农行BMP":
                    (this as n_onlinepay_bmp).mch_id = ji.GetString("PartnerID");
                    (this as n_onlinepay_bmp).mch_emp_id = ji.GetString("appid");
                    (this as n_onlinepay_bmp).terminal_id = ji.GetString("OpenID");
                    (this as n_onlinepay_bmp).AppSecret = ji.GetString("private_key");
                    (this as n_onlinepay_bmp).AddressInfo = ji.GetString("LogPass");
                    (this as n_onlinepay_bmp).url = ji.GetString("parm");
                    break;
                // The private key goes to AppSecret and parm supplies the url.
                case "北京嘉利":
                    (this as n_onlinepay_torrero).mid = ji.GetString("PartnerID");
                    (this as n_onlinepay_torrero).tid = ji.GetString("agentID");
                    (this as n_onlinepay_torrero).AppSecret = ji.GetString("private_key");
                    (this as n_onlinepay_torrero).url = ji.GetString("parm");
                    break;
                case "掌优支付":
                    (this as n_onlinepay_zyoo).merchantId = ji.GetString("PartnerID");
                    (this as n_onlinepay_zyoo).clientId = ji.GetString("AppID");
                    (this as n_onlinepay_zyoo).AppSecret = ji.GetString("SecretKey");
                    break;
                // Four labels keep the whole config in __sys_config instead of copying fields.
                case "网联客":
                case "易宝通":
                case "网联客支付":
                case "易宝通支付":
                    (this as n_onlinepay_wlk).__sys_config = ji;
                    break;
                // Config types without a dedicated branch only keep the dictionary in
                // __sys_config, so their adapters must read what they need from sys_config
                // themselves.
                default:
                    this.__sys_config = ji;
                    break;
            }
        }

        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="__system_config">系统进件</param>
        public virtual void Init(System.Collections.Generic.List<xdic> __system_config)
        {
        }

        /// <summary>
        /// 访问服务端方式
        /// </summary>
        /// <param name="ls_input">输入参数</param>
        /// <returns>服务器返回</returns>
        public virtual string ExecFunction(object ls_input)
        {
            // The base adapter has no server call and returns an empty string. Subclasses that
            // talk to a server override this.
            return string.Empty;
        }

        /// <summary>
        /// 客户端授权
        /// </summary>
        /// <returns>是否授权</returns>
        public virtual bool Authen()
        {
            // The default login check always succeeds, which GetInterFace reads as authenticated.
            return true;
        }

        /// <summary>
        /// 客户端授权
        /// </summary>
        /// <returns>是否授权</returns>
        public virtual object Authen(IForestConnection sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 浏览数据
        /// </summary>
        /// <returns>返回数据集</returns>
        public virtual object BrowserData(IForestConnection sqlca, object parm)
        {
            return null;
        }

        /// <summary>
        /// 浏览储值卡
        /// </summary>
        public virtual object BrowserVipReceiptList(IForestConnection sqlca, object parm)
        {
            return null;
        }

        /// <summary>
        /// 线上支付(支付完成后相应POS响应)
        /// </summary>
        /// <param name="js">请求值</param>
        /// <returns>服务器返回字符串</returns>
        public virtual object OnlinePay(g.xdic js)
        {
            // The base returns null. DllExecuteOnlinePay reads fields from this result without a
            // null check, so an adapter used through that path must override this and return an
            // xdic.
            return null;
        }

        /// <summary>
        /// 预存支付
        /// </summary>
        /// <param name="js">提交对象</param>
        /// <returns>支付结果</returns>
        public virtual object IntegralPay(g.xdic js)
        {
            return null;
        }

        /// <summary>
        /// 线上支付(二级代理)
        /// </summary>
        /// <param name="js">请求值</param>
        /// <returns>服务器返回字符串</returns>
        public virtual object OnlineSupply(g.xdic js)
        {
            return null;
        }

        /// <summary>
        /// 查询线上订单支付结果
        /// </summary>
        /// <param name="js">请求值</param>
        /// <returns>服务器返回字符串</returns>
        public virtual object GetOnlinePayResult(g.xdic js)
        {
            return null;
        }

        /// <summary>
        /// 请求服务端，插入待通知服务端打印小票
        /// </summary>
        /// <param name="js">发送参数</param>
        /// <returns>服务器返回字符串</returns>
        public virtual object PushReceiptInfo(g.xdic js)
        {
            return null;
        }

        /// <summary>
        /// 预存支付
        /// </summary>
        /// <param name="js">参数</param>
        /// <returns>支付结果</returns>
        public virtual object GetIntegralPayPay(g.xdic js)
        {
            return null;
        }

        /// <summary>
        /// 查询微卡券订单支付结果
        /// </summary>
        /// <param name="js">参数</param>
        /// <returns>结果</returns>
        public virtual object GetWkqOnlinePayResult(g.xdic js)
        {
            return null;
        }

        /// <summary>
        /// 获取预存结果
        /// </summary>
        /// <returns>结果</returns>
        public virtual object GetIntegralPayResult(IForestConnection sqlcn, g.xdic js)
        {
            return null;
        }

        /// <summary>
        /// 查询线上订单支付结果(二级代理)
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object GetOnlineSupplyResult(g.xdic js)
        {
            // Supply-order queries default to the ordinary payment-result query, so an adapter
            // that overrides only GetOnlinePayResult serves both.
            return GetOnlinePayResult(js);
        }

        /// <summary>
        /// 取消线上支付
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object OnlinePayCancel(g.xdic js)
        {
            return null;
        }

        /// <summary>
        /// 数据响应用于回调（无回调报文可追加回调地址）
        /// </summary>
        /// <returns>返回需响应的格式字符串</returns>
        public virtual string GetErrorReturnMessage(Exception ex)
        {
            // The base adapter sends no callback reply and returns an empty string.
            return string.Empty;
        }
        #endregion

        #region 接口共用

        /// <summary>
        /// 获取apb_nonce
        /// </summary>
        /// <param name="ls_str">该参数的含义视乎所对接的接口情况而定</param>
        /// <param name="as_type">接口类型</param>
        /// <returns>返回响应的内容</returns>
        public virtual string GetApbNonce(string ls_str, string as_type = "")
        {
            // Only one provider label produces a nonce; every other label gets an empty string.
            string ls_res = string.Empty;
            // An empty as_type falls back to InterFaceType, so callers may omit it once the
            // adapter has set that field.
            if (as_type == string.Empty) as_type = this.InterFaceType;
            switch (as_type)
            {
                case "杭州首展":
                    // The dashes are removed from a lowercased GUID and the first 32 characters
                    // are kept. Substring throws if fewer than 32 remain.
                    ls_res = base_function.GenerateGUID().ToLower().Replace("-", "").Substring(0, 32);
                    break;
            }

            return ls_res;
        }

        /// <summary>
        /// 生成sign
        /// </summary>
        /// <param name="ls_str">获取签名的前置字符串</param>
        /// <param name="as_apb_nonce">交易的唯一编号</param>
        /// <param name="as_type">链接类型</param>
        /// <param name="as_keepword">更改默认密钥</param>
        /// <returns>返回签名</returns>
        public virtual string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string v = string.Empty;
            int ls_pos = 0;
            string ls_res = string.Empty;
            string sub_name = string.Empty;
            // As in GetApbNonce, an empty as_type is replaced with InterFaceType.
            if (as_type == string.Empty) as_type = this.InterFaceType;

            // The signing scheme is chosen by the runtime class name, matched exactly. A subclass
            // with a name not listed gets an empty signature, even if it derives from a listed
            // class.
            sub_name = this.GetType().Name;
            switch (sub_name)
            {
                case "n_onlinepay_lxhf":
                case "n_onlinepay_lxhzf":
                case "n_onlinepay_lxhwf":
                    // The request template's sign placeholder is removed before signing, and the
                    // secret passed as as_apb_nonce is appended as an appsecret parameter. For
                    // example, "a=1&b=2&sign={sign}" with secret K is hashed as
                    // "a=1&b=2&appsecret=K", and the digest is uppercased.
                    ls_str = ls_str.Replace("&sign={sign}", "");
                    ls_str = ls_str + "&appsecret=" + as_apb_nonce;
                    ls_res = g.xapi.md5(ls_str).ToUpper();
                    break;
                case "n_onlinepay_shq":
                case "n_onlinepay_shqzfb":
                case "n_onlinepay_shqwx":
                    // The secret, passed as as_apb_nonce, is appended directly with no separator,
                    // and the digest is uppercased.
                    ls_res = g.xapi.md5(ls_str + as_apb_nonce).ToUpper();
                    break;
                case "n_onlinepay_szzfb":
                case "n_onlinepay_szwzf":
                    // Only the part before apb_nonce= is signed. Its ampersands are removed and it
                    // is lowercased, then the nonce and either as_keepword or the built-in default
                    // suffix are appended. "A=1&B=2&apb_nonce=x" becomes "a=1b=2" followed by
                    // nonce and suffix. If apb_nonce= is absent, IndexOf returns -1 and Substring
                    // throws. The digest keeps its original case.
                    ls_pos = ls_str.IndexOf("apb_nonce=");
                    v = ls_str.Substring(0, ls_pos).Replace("&", "").ToLower();
                    v = v + as_apb_nonce + (as_keepword == string.Empty ? "&SIGN_KEY_PLACEHOLDER" : as_keepword);
                    ls_res = g.xapi.md5(v);
                    break;
                case "n_onlinepay_tlzf":
                case "n_onlinepay_tlzfb":
                case "n_onlinepay_tlwf":
                    // Only the prepared string is hashed, and as_apb_nonce is ignored, so callers
                    // must already have built the secret into ls_str.
                    ls_res = g.xapi.md5(ls_str).ToUpper();
                    break;
                case "n_onlinepay_yyb":
                case "n_onlinepay_yybjh":
                    // The secret is appended without a separator, and unlike the similar branch
                    // above, the digest is not uppercased.
                    ls_res = g.xapi.md5(ls_str + as_apb_nonce);
                    break;
                case "n_onlinepay_yzf":
                    // As in the tlzf branch, as_apb_nonce is ignored and the uppercased digest of
                    // ls_str is returned.
                    ls_res = g.xapi.md5(ls_str).ToUpper();
                    break;
                case "n_onlinepay_hmq":
                case "n_onlinepay_dx":
                case "n_onlinepay_ysh":
                    // The same appsecret suffix scheme as the first branch, but the string is not
                    // searched for a sign placeholder first.
                    ls_str = ls_str + "&appsecret=" + as_apb_nonce;
                    ls_res = g.xapi.md5(ls_str).ToUpper();
                    break;
                // Any other class gets an empty signature, so adapters with their own scheme
                // override this method or one of the xdic overloads.
                default:
                    break;
            }

            return ls_res;
        }

        /// <summary>
        /// 生成sign
        /// </summary>
        /// <param name="rq">请求参数</param>
        /// <param name="as_apb_nonce">交易随机数</param>
        /// <returns>sign</returns>
        public virtual string GenerateSign(g.xdic rq, string as_apb_nonce)
        {
            // Dictionary-based overload for subclasses; the base class has no generic scheme and
            // returns null.
            return null;
        }

        /// <summary>
        /// 生成sign
        /// </summary>
        /// <param name="rq">请求参数</param>
        /// <param name="as_apb_nonce">交易随机数</param>
        /// <param name="as_password">私钥</param>
        /// <returns>sign</returns>
        public virtual string GenerateSign(g.xdic rq, string as_apb_nonce, string as_password)
        {
            // Dictionary-based overload with an explicit private key for subclasses; the base
            // returns null.
            return null;
        }

        /// <summary>
        /// 执行支付包返回
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual string DllExecuteAlipay(Object obj1)
        {
            string as_string = string.Empty, ls_ret = string.Empty;
            string[] als_printf = null;
            int li_pos = 0;
            string ls_value = string.Empty, ls_csql = string.Empty;
            string ls_data = string.Empty;
            string ls_subj = string.Empty, ls_req_msg = string.Empty;
            string ls_code = string.Empty, ls_submsg = string.Empty, ls_buyer = string.Empty, ls_amount = string.Empty;
            string ls_msg = string.Empty;
            object ds_me = null;
            string ls_sid = string.Empty;
            string ls_trade_status = string.Empty;
            string ls_filepath = string.Empty;

            // The input must be a string. Any other object becomes null here, and Split then
            // throws.
            as_string = obj1 as string;
            // The request is line-based: the first line names the operation and the later lines
            // are key=value pairs. Carriage returns are stripped from each value below.
            als_printf = as_string.Split('\n');

            //获取请求类型
            ls_filepath = NoName.ApplicationPath + "\\ResultFile\\Alipay\\";
            // The folder for per-order result files is created on first use under the application
            // path.
            if (!Directory.Exists(ls_filepath)) Directory.CreateDirectory(ls_filepath);

            // The first line, lowercased and without carriage return, selects createandpay, query
            // or cancel. Any other value leaves the result null.
            string ls_ret_type = als_printf[0].Replace("\r", "").ToLower();
            var me = new xdic();
            // The first line is parsed as a pair too if it contains an equals sign.
            foreach (var ls_pf in als_printf)
            {
                // The key is everything before the first equals sign, and the value is everything
                // after it. "a=b=c" gives key "a" and value "b=c". Lines with no equals sign, or
                // with one at position 0, are skipped.
                li_pos = ls_pf.IndexOf("=");
                if (li_pos < 1) continue;

                me.SetItem(ls_pf.Substring(0, li_pos), ls_pf.Substring(li_pos + 1).Replace("\r", ""));
            }

            // The order number doubles as bill id, order_sn and orderid. total_fee is copied to
            // both sum_pay and Total, so provider adapters can read whichever key they expect.
            ls_sid = me.GetItem("out_trade_no");
            me.SetItem("sum_pay", me.GetItem("total_fee"));
            me.SetItem("billid", ls_sid); // 流水号
            me.SetItem("order_sn", ls_sid);
            me.SetItem("orderid", ls_sid); //默认使用流水号生成
            me.SetItem("PayType", ls_ret_type);
            me.SetItem("Total", me.GetItem("total_fee"));

            // When extend_params holds a JSON object, its STORE_ID and MACHINE_ID fill organ and
            // posid. Otherwise those keys stay as sent or absent.
            ls_subj = me.GetItem("extend_params");
            if (ls_subj.StartsWith("{") && ls_subj.EndsWith("}"))
            {
                var ms = g.xjson.to_object(ls_subj) as xdic;
                me.SetItem("organ", ms.GetItem("STORE_ID")); //机构号
                me.SetItem("posid", ms.GetItem("MACHINE_ID")); //终端号
            }

            // Dispatches to the virtual payment, query or cancel method, so a subclass adapter
            // supplies the provider call while this method handles the text protocol.
            switch (ls_ret_type)
            {
                case "createandpay":
                    ds_me = this.OnlinePay(me);
                    break;
                case "query":
                    ds_me = this.GetOnlinePayResult(me);
                    break;
                case "cancel":
                    ds_me = this.OnlinePayCancel(me);
                    break;
            }

            // The provider result is serialised once, written to a file and read back below as an
            // xdic.
            ls_value = g.xjson.to_string(ds_me);
            // The result file is named after the order number and is written only when that number
            // has no characters invalid in file names, so an order number containing a slash is
            // processed but leaves no file.
            if ((ls_sid ?? string.Empty).IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
            {
                base_function.ue_writeFile(ls_filepath + "\\" + ls_sid + ".txt", ls_value);
            }


            // Round-tripping through JSON turns whatever object the virtual returned into an xdic
            // with string access for the fields read below.
            var n = g.xjson.to_object(ls_value) as xdic;

            ls_code = n.GetString("code");
            ls_submsg = n.GetString("sub_msg");
            ls_buyer = n.GetString("buyer_user_id");
            ls_amount = n.GetString("buyer_pay_amount");

            // Two success codes are accepted: the literal SUCCESS, and 10000, which is the Alipay
            // open-platform success code.
            switch (ls_code)
            {
                case "SUCCESS":
                case "10000":
                    ls_trade_status = n.GetItem("trade_status");
                    // A created order that still waits for the buyer reports TRADE_SUCCESS on the
                    // first line but WAIT_BUYER_PAY in trade_status, so callers must read the
                    // trade_status line to tell waiting from paid.
                    if (ls_trade_status.ToUpper() == "WAIT_BUYER_PAY")
                    {
                        ls_data = "TRADE_SUCCESS\r\n";
                        ls_data += string.Format("trade_status=WAIT_BUYER_PAY\r\n");
                    }
                    else if (ls_trade_status.ToUpper() == "TRADE_CLOSED")
                    {
                        // A closed trade is reported as a failure, through the same code as the
                        // failure codes.
                        goto default;
                    }
                    else
                    {
                        // Paid results carry the buyer logon id, a fixed extend_info_list of
                        // "0000", the current local time as the pay date, buyer_pay_amount as
                        // total_fee, and the request's own order number, not a provider
                        // transaction id, as trade_no.
                        ls_data = "SUCCESS\r\n";
                        ls_data += string.Format("buyer_logon_id={0}\r\n", ls_buyer);
                        ls_data += string.Format("extend_info_list={0}\r\n", "0000");
                        ls_data += string.Format("send_pay_date={0}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        ls_data += string.Format("total_fee={0}\r\n", ls_amount);
                        ls_data += string.Format("trade_no={0}\r\n", ls_sid);
                        ls_data += string.Format("trade_status=TRADE_SUCCESS\r\n");
                    }
                    ls_msg = ls_data;
                    break;
                // A top-level 10003 or WAIT_BUYER_PAY code gives the same waiting reply as the
                // waiting-trade branch above.
                case "10003":
                case "WAIT_BUYER_PAY":
                    ls_msg = "TRADE_SUCCESS\r\n";
                    ls_msg += string.Format("trade_status=WAIT_BUYER_PAY\r\n");
                    break;
                case "40004":
                default:
                    // A failed create returns ORDER_FAIL on the first line, and a failed query or
                    // cancel returns FAIL. retmsg carries sub_msg, or the code when sub_msg is
                    // empty. A query answered with code 40004 and an empty sub_msg yields "FAIL",
                    // "retmsg=40004", "trade_status=FAIL", each ending in CRLF.
                    if (ls_ret_type == "createandpay")
                    {

                        ls_data = "ORDER_FAIL";
                    }
                    else
                    {
                        ls_data = "FAIL";
                    }
                    ls_msg = ls_data + "\r\n";
                    ls_msg += string.Format("retmsg={0}\r\n", ls_submsg == string.Empty ? ls_code : ls_submsg);
                    ls_msg += string.Format("trade_status=FAIL\r\n");
                    break;
            }

            return ls_msg;
        }

        /// <summary>
        /// 执行微支付返回
        /// </summary>
        /// <param name="obj1">输入参数</param>
        /// <returns>执行的结果</returns>
        public virtual string DllExecuteOnlinePay(object obj1)
        {
            string as_string = string.Empty;
            string ls_return = string.Empty, ls_result = string.Empty;
            string ls_data = string.Empty, ls_value = string.Empty;
            string ls_msg = string.Empty, ls_spresult = string.Empty, ls_sp = string.Empty;
            string ls_sql = string.Empty, ls_csql = string.Empty, ls_name = string.Empty;
            string ls_sale = string.Empty, ls_ord = string.Empty, ls_recid = string.Empty, ls_posid = string.Empty;
            string ls_bargainid = string.Empty;
            string ls_filename = string.Empty, ls_path = string.Empty;
            string ls_filepath = string.Empty;
            string adorn_filename = string.Empty, adorn_value = string.Empty;
            string allowpush = string.Empty;
            string pos_code = string.Empty, result_content = string.Empty;
            string ls_pos = string.Empty;
            string ls_paytype = string.Empty;
            string ls_wms = string.Empty;

            string ls_payment = string.Empty;
            string ls_value1 = string.Empty;
            int li_pos = 0;
            // Result keys listed here are left out of the reply line. The list is matched
            // case-insensitively with a comma on each side, so a name must be surrounded by commas
            // in the combined list to take effect. More names are appended after the call.
            string sdata = "merchantId,send_pay_date,extend_info_list,buyer_logon_id,merchantId,orderNo,orderReqNo,orderDate,transStatus,transAmt,ourTransNo,encodeType,sign,payerAccount,payeeAccount,payChannel,productDesc,refundFlag,customerId,coupon,scValue,mchntTmNum,deviceTmNum,attach,respCode,respDesc,fund_bill_list,pay_time,open_sign,open_appid,";
            string ls_content = string.Empty;
            g.xdic js = null;
            StringBuilder sb = null;
            string filename = string.Empty;
            string ls_order_sn = string.Empty;
            string ls_path_print = string.Empty;
            string ls_printfile = string.Empty, ls_buf = string.Empty;
            bool ab_first = false;

            // A string input is rewritten into JSON. A dictionary input is used as is. Any other
            // type leaves js null, and the first GetItem below throws.
            if (obj1 is string)
            {
                as_string = obj1 as string;
                // Commas become line breaks and all spaces are removed, so "a:1, b:2" turns into
                // "a:1" and "b:2" on separate lines. Spaces inside values are lost too.
                as_string = as_string.Replace(",", "\n").Replace(" ", "");
                string[] als_txt = as_string.Split('\n');
                as_string = string.Empty;
                foreach (string temp in als_txt)
                {
                    // Lines without a colon are dropped. Lines that already start with a double
                    // quote are taken to be JSON-quoted and are appended unchanged.
                    if (temp.IndexOf(":") < 0) continue;
                    if (temp.StartsWith(",")) as_string += temp;
                    else if (temp.StartsWith("\"")) as_string += temp;
                    else
                    {
                        ls_buf = temp.Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace(",", "");
                        // The key is the text before the first colon and the value everything
                        // after it, so "t:12:30" gives key "t" and value "12:30".
                        li_pos = temp.IndexOf(":");
                        if (li_pos <= 0) continue;

                        // Each pair is written as a quoted JSON member followed by a comma and
                        // newline. The last two characters are cut off when the object is closed.
                        ls_buf = "\"" + temp.Substring(0, li_pos) + "\":\"" + temp.Substring(li_pos + 1) + "\",\n";
                        as_string += ls_buf;
                    }
                }

                js = new g.xdic();
                // For "a:1, b:2" the text so far is "\"a\":\"1\",\n\"b\":\"2\",\n". Removing the
                // final two characters and wrapping in braces gives {"a":"1","b":"2"} once the
                // newlines are stripped. Input with no key:value pair leaves the text empty, and
                // Substring then throws.
                ls_return = "{" + as_string.Substring(0, as_string.Length - 2) + "}";
                ls_return = ls_return.Replace("\r\n", "").Replace("\n", "");
                js = g.xjson.to_object(ls_return) as g.xdic;
                // String requests are tagged as WeChat payments, and a ScanPayNo below may
                // override this.
                js.SetItem("payment", "微信");
            }
            else if (obj1 is g.xdic)
            {
                // A dictionary request is used directly, so the payment fields and SetItem calls
                // below modify the caller's object.
                js = obj1 as g.xdic;
            }

            // The print file reference is the order number with a .txt extension.
            ls_order_sn = js.GetItem("order_sn");
            ls_path_print = ls_order_sn + ".txt";

            g.xdic result = null;
            ls_value = js.GetItem("posid");
            ls_recid = js.GetItem("receipt");

            // When a scanned payment code is present, its first two characters choose the payment
            // label. Unknown prefixes default to WeChat. The code must have at least two
            // characters, or Substring throws.
            ls_wms = js.GetItem("ScanPayNo");
            if (ls_wms != string.Empty)
            {
                switch (ls_wms.Substring(0, 2))
                {
                    case "28":
                        ls_payment = "支付宝";
                        break;
                    case "13":
                        ls_payment = "微信";
                        break;
                    case "51":
                        ls_payment = "翼支付";
                        break;
                    case "01":
                        ls_payment = "数币";
                        break;
                    default:
                        ls_payment = "微信";
                        break;
                }
                js.SetItem("payment", ls_payment);
            }

            // Builds the key for the shared in-flight order map from organ, posid, receipt and the
            // payment label, with SaleMoney appended to the label without a separator. Organ "01",
            // posid "3", receipt "88", label P and money "12.50" give "01,3,88,P12.50". The label
            // part is empty when no ScanPayNo was sent.
            ls_pos = js.GetItem("organ") + "," + ls_value + "," + ls_recid + "," + ls_payment + js.GetItem("SaleMoney");
            // For a create, the request is stamped with CreateTime and placed in the shared static
            // map before the provider call. It is removed only when the result code is SUCCESS, so
            // failed or pending creations stay in the map for other threads to find under the same
            // key.
            if (js.GetItem("PayType").ToLower() == "createandpay")
            {
                object ls_ord_info = null;
                js["CreateTime"] = DateTime.Now;
                n_onlinepay.__online_orders[ls_pos] = js;

                // The result must be an xdic: a null or other type makes the GetItem call throw.
                result = this.OnlinePay(js) as g.xdic;
                if (result.GetItem("code") == "SUCCESS") n_onlinepay.__online_orders.TryRemove(ls_pos, out ls_ord_info);
            }
            else
            {
                // Requests that are not creates also go through OnlinePay, and their key is
                // removed from the shared map whatever the result. For example, a follow-up on a
                // pending order clears the entry the create left behind.
                object obj = new object();
                result = this.OnlinePay(js) as g.xdic;
                n_onlinepay.__online_orders.TryRemove(ls_pos, out obj);
            }


            // retcode must be a string or null, or the as-cast yields null. It gates the receipt
            // printing below.
            ls_result = result["retcode"] as string;
            // The payment label is read from PayMent, the lowercase payment key is removed, and
            // the label is written back under PayMent, so the reply carries one payment field.
            ls_payment = result.GetItem("PayMent");
            result.Remove("payment");
            result["PayMent"] = ls_payment;

            //组织返回数据格式
            sb = new StringBuilder();
            // The reply's first line is the return code, and the fields follow on the second line.
            sb.Append(result.GetString("retcode"));
            sb.Append('\n');
            ab_first = true;
            // Further excluded names are appended. Each segment begins with a comma, so its first
            // name is also bounded by commas when matched.
            sdata += ",trans_type,code,order_status,trade_status,merchant_name,trans_time,merchant_num,trans_amount,discount_fee,discount_var,pay_direct,result_msg,totalAmount,input_fee,dynamic_type,check_code,total_fee,trans_card_num,trade_no,result_code,external_num,trace_num,terminal_num,trans_type,";
            sdata += ",errInfo,transactionTime,transactionDate,settlementDate,transactionDateWithYear,settlementDateWithYear,retrievalRefNum,transactionAmount,amount,orderId,thirdPartyDiscountInstrution,thirdPartyDiscountInstruction,thirdPartyName,userId,thirdPartyBuyerId,thirdPartyOrderId,thirdPartyPayInformation,cardAttr,";
            sdata += ",bussinessType,completeTime,customerName,openId,orderAmount,orderNum,payWayEnum,refundTime,requestNum,source,order_status,tradeFee,type,";
            sdata += ",activity_url,discountable_amount,";
            sdata += ",body,user_id,platform_order_no,trade_no,merchant_order_sn,user_logon_id,coupon_fee,no_cash_coupon_fee,cash_coupon_fee,device_no,discount_money,buyer_pay_amount,net_money";
            sdata += ",payment_list,finish_time,user_id,channel_order_sn,alipay_extend_params,cashier_id,attach,device_no,promotion_detail,sub_code,channel_tag,remark,finish_date_time,alipay_extend_params,sub_code,is_can_part_refund,channel_tag,remark,rate_fee,promotion_detail,finish_time,store_id,";

            // The alternate WeChat label is normalised so the reply and receipt always show the
            // same WeChat name.
            if (result.GetString("PayMent") == "微支付") result["PayMent"] = "微信";

            // The fields are copied in the dictionary's own enumeration order. Fixed keys, detail,
            // nested dictionaries or arrays, and names in the exclusion list are skipped. The
            // first kept field is written without a leading comma.
            foreach (var item in result)
            {
                if (item.Key == "discount" || item.Key == "msg" || item.Key == "errorcode" || item.Key == "transaction_id" || item.Key == "store_name" || item.Key == "pay_time" || item.Key == "order_sn")
                {
                    continue;
                }
                else if (item.Key == "detail")
                {
                    continue;
                }
                else if (item.Value is xdic || item.Value is object[])
                {
                    continue;
                }
                else if (sdata.ToLower().IndexOf("," + item.Key.ToLower() + ",") >= 0)
                {
                    continue;
                }
                if (ab_first)
                {
                    ab_first = false;
                }
                else
                {
                    sb.Append(',');
                }
                sb.Append('"');
                sb.Append(g.xjson.encode_string(item.Key));
                sb.Append("\":\"");
                try
                {
                    // Commas are removed from values because the comma separates fields in the
                    // reply. A null value makes ToString throw, and the catch writes an empty
                    // value instead.
                    sb.Append(g.xjson.encode_string(item.Value.ToString().Replace(",", "")));
                }
                catch
                {
                    sb.Append(string.Empty);
                }
                sb.Append('"');
            }
            // Every double quote is removed from the finished text, so the reply reads like "OK"
            // on the first line and "key1:val1,key2:val2" on the next, rather than JSON.
            ls_return = sb.ToString().Replace("\"", "");
            xlog.write(ls_return);

            // An optional receipt template is read from a fixed path under the application folder.
            ls_filepath = NoName.ApplicationPath + "\\PrintFile\\PrintFile.txt";

            // The template is filled only when the file exists and the return code is exactly OK.
            if (File.Exists(ls_filepath) && ls_result == "OK")
            {
                ls_printfile = base_function.readFile(ls_filepath);
                // Placeholders are replaced case-insensitively. Braces not followed by a digit
                // count are treated as literal characters by .NET regular expressions, so the
                // patterns match the placeholder text as written. Cashier, register and receipt
                // numbers come from the request, while the amount is read from the provider
                // result's SaleMoney.
                ls_printfile = System.Text.RegularExpressions.Regex.Replace(ls_printfile, "{收银机号}", js.GetItem("posid"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls_printfile = System.Text.RegularExpressions.Regex.Replace(ls_printfile, "{收银员号}", js.GetItem("receid"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls_printfile = System.Text.RegularExpressions.Regex.Replace(ls_printfile, "{收银流水}", js.GetItem("receipt"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls_printfile = System.Text.RegularExpressions.Regex.Replace(ls_printfile, "{订单号}", ls_order_sn, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls_printfile = System.Text.RegularExpressions.Regex.Replace(ls_printfile, "{付款方式}", ls_payment, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls_printfile = System.Text.RegularExpressions.Regex.Replace(ls_printfile, "{刷卡金额}", result.GetItem("SaleMoney"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls_printfile = System.Text.RegularExpressions.Regex.Replace(ls_printfile, "{刷卡时间}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The reply gains a PrintFile field naming the order's .txt file, followed by that
                // name again and the filled template on separate lines.
                ls_return = ls_return + ",PrintFile:" + ls_path_print + "\n" + ls_path_print + "\n" + ls_printfile;
            }

            return ls_return;
        }

        /// <summary>
        /// 执行微支付返回
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual string DllExecuteWeiPay(Object obj1)
        {
            // The micropay entry point shares the general online-pay handler, so both accept the
            // same string or dictionary requests.
            return this.DllExecuteOnlinePay(obj1);
        }

        /// <summary>
        /// 获取卡余额
        /// </summary>
        /// <returns></returns>
        public virtual object GetCardMoney(object obj)
        {
            return null;
        }

        /// <summary>
        /// 获取储值卡续卡规则
        /// </summary>
        /// <returns></returns>
        public virtual object GetSupplyRule(object obj)
        {
            return null;
        }

        /// <summary>
        /// 将执行结果返回的数据集合转化成现有DataTable
        /// </summary>
        /// <returns></returns>
        public virtual object ResultToTable(object obj)
        {
            return null;
        }

        /// <summary>
        /// 微卡券 - 激活
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object RegisterWeixinVip(object obj, bool ab_multiple = true)
        {
            return null;
        }

        /// <summary>
        /// 微卡券 - 绑定会员
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object BindWeixinVip(object obj)
        {
            return null;
        }

        /// <summary>
        /// 微卡券 - 激活
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object ActiveWeixinVip(object obj)
        {
            return null;
        }

        /// <summary>
        /// 通过卡券充值
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object RechargeFromCoupon(object obj)
        {
            return null;
        }

        /// <summary>
        /// 获取卡列表 - 根据手机号查询
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object GetCardListByMobile(object obj)
        {
            return null;
        }

        /// <summary>
        /// 获取卡列表 - 根据任何信息
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object GetCardListByAny(object obj)
        {
            return null;
        }

        /// <summary>
        /// 通过卡号查询积分列表
        /// </summary>
        /// <param name="sqlconn"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object PointDetail(SQLDbConnection sqlconn, object obj)
        {
            return null;
        }

        /// <summary>
        /// 补卡
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public virtual object ReplaceCard(object obj)
        {
            return null;
        }

        /// <summary>
        /// 会员资料处理
        /// </summary>
        /// <returns></returns>
        public virtual object VipInfoTraffic(object sqlca, object sqlra, string as_start = "")
        {
            return null;
        }

        /// <summary>
        /// 更新或提交会员信息
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object UpdateOrAddCustomerInfo(object sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 修改客户信息
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object UpdateCustomerInfo(object sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 会员卡退款
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object VipcardRefundment(object __sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 微卡券处理
        /// </summary>
        /// <returns></returns>
        public virtual object WkqProcess(object __sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 支付宝/微信/平台支付处理
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object PaymentProcess(object __sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 获取微卡券兑换规则
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object GetExchangeRules(object __sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 获取兑换规则详情
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object GetExchangeRuleInfo(object __sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 微卡券兑换
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object ExchangeCoupon(object __sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 获取微卡券列表
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <param name="as_type"></param>
        /// <returns></returns>
        public virtual object GetCouponList(object __sqlca, object as_parm, string as_type = "")
        {
            return null;
        }

        /// <summary>
        /// 获取微卡券类型
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object GetWkqTypeInfo(object __sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 获取微卡券详情
        /// </summary>
        /// <param name="__sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object GetCouponInfo(object __sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 员工登录
        /// </summary>
        /// <param name="sqlca"></param>
        /// <param name="as_parm"></param>
        /// <returns></returns>
        public virtual object Logon(object sqlca, object as_parm)
        {
            return null;
        }

        /// <summary>
        /// 微卡券线上支付
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object WkqOnlinePay(g.xdic js)
        {
            return null;
        }
        /// <summary>
        /// 创建微卡券
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object CreateWkqType(g.xdic rs)
        {
            return null;
        }
        /// <summary>
        /// 获取当前公司的微卡券列表
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object GetWkqTypeList(g.xdic rs)
        {
            return null;
        }


        /// <summary>
        /// 微会员 开通
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object WeixinVipKT(g.xdic rs)
        {
            return null;
        }

        /// <summary>
        /// 创建微会员
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object CreateWeixinVip(g.xdic rs)
        {
            return null;
        }

        /// <summary>
        /// 执行分期
        /// </summary>
        /// <param name="rs"></param>
        /// <returns></returns>
        public virtual object ExecuteFQ(g.xdic rs)
        {
            return null;
        }

        public virtual object AccountCardCalculate(object rs)
        {
            return null;
        }

        /// <summary>
        /// 变更卡密码
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object VipCardChangePwd(object obj1)
        {
            return null;
        }

        /// <summary>
        /// 查看卡积分
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object ModifyVipCardIntegral(object obj1)
        {
            return null;
        }

        /// <summary>
        /// 修改会员资料
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object ModifyVipInfo(object obj1)
        {
            return null;
        }

        /// <summary>
        /// 修改会员手机号
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object ModifyVipMobile(object obj1)
        {
            return null;
        }

        /// <summary>
        /// 会员卡支付
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public virtual object VipCardPay(object obj1)
        {
            return null;
        }

        /// <summary>
        /// 查询当前卡的相关信息
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public virtual object CardinfoSure(g.xdic js)
        {
            return null;
        }
        #endregion

        #region RSA加密部分

        /// <summary>
        /// Shared by every adapter instance: each call to DecodePemPrivateKey overwrites it, so it
        /// holds whichever private key any instance or thread decoded last.
        /// </summary>
        protected static RSACryptoServiceProvider _rsaCryptoServiceProvider;

        /// <summary>
        /// 解析PEM格式的公钥
        /// </summary>
        /// <param name="pemstr"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodePemPublicKey(string pemstr)
        {
            // Expects only the base64 body of the key. A PEM header or footer line contains
            // dashes, which makes FromBase64String throw a FormatException. The result is never
            // null, so the else branch is not taken.
            byte[] pkcs8publickkey = Convert.FromBase64String(pemstr);
            if (pkcs8publickkey != null)
            {
                RSACryptoServiceProvider rsa = DecodeRSAPublicKey(pkcs8publickkey);
                return rsa;
            }
            else
                return null;
        }

        /// <summary>
        /// 解析公钥
        /// </summary>
        /// <param name="publickey"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodeRSAPublicKey(byte[] publickey)
        {
            // encoded OID sequence for  PKCS #1 rsaEncryption szOID_RSA_RSA = "1.2.840.113549.1.1.1"
            byte[] SeqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };
            // Receives the 15 bytes read after the outer length, which must equal SeqOID for the
            // key to be accepted.
            byte[] seq = new byte[15];

            // The reader walks the DER bytes in order. Every structural mismatch returns null, and
            // the finally block closes the reader on all paths.
            MemoryStream mem = new MemoryStream(publickey);
            BinaryReader binr = new BinaryReader(mem);
            byte bt = 0;
            ushort twobytes = 0;

            try
            {
                // ReadUInt16 is little-endian, so 0x8130 means the bytes 30 81: a DER SEQUENCE
                // whose length takes one more byte. 0x8230 means a two-byte length. Those length
                // bytes are skipped, and short-form lengths are rejected.
                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130)
                    binr.ReadByte();
                else if (twobytes == 0x8230)
                    binr.ReadInt16();
                else
                    return null;

                seq = binr.ReadBytes(15);
                if (!this.CompareBytearrays(seq, SeqOID))
                    return null;

                // The key material is wrapped in a DER BIT STRING (tag 03), and its long-form
                // length is skipped in the same way.
                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8103)
                    binr.ReadByte();
                else if (twobytes == 0x8203)
                    binr.ReadInt16();
                else
                    return null;

                // The BIT STRING's unused-bits count must be zero.
                bt = binr.ReadByte();
                if (bt != 0x00)
                    return null;

                // The inner SEQUENCE holding modulus and exponent must again use a long-form
                // length.
                twobytes = binr.ReadUInt16();
                if (twobytes == 0x8130)
                    binr.ReadByte();
                else if (twobytes == 0x8230)
                    binr.ReadInt16();
                else
                    return null;

                // The modulus INTEGER (tag 02) must use a one- or two-byte length. For a 2048-bit
                // key the header is 02 82 01 01, giving highbyte 01 and lowbyte 01.
                twobytes = binr.ReadUInt16();
                byte lowbyte = 0x00;
                byte highbyte = 0x00;

                if (twobytes == 0x8102)
                    lowbyte = binr.ReadByte();
                else if (twobytes == 0x8202)
                {
                    highbyte = binr.ReadByte();
                    lowbyte = binr.ReadByte();
                }
                else
                    return null;

                // The length bytes are rearranged into little-endian order for BitConverter. For
                // the 2048-bit example, {01, 01, 00, 00} gives 257.
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };   //reverse byte order since asn.1 key uses big endian order
                int modsize = BitConverter.ToInt32(modint, 0);

                // The first modulus byte is checked without consuming it. A leading zero, present
                // when the top bit is set, is skipped, so 257 becomes 256 modulus bytes.
                byte firstbyte = binr.ReadByte();
                binr.BaseStream.Seek(-1, SeekOrigin.Current);

                if (firstbyte == 0x00)
                {   //if first byte (highest order) of modulus is zero, don't include it
                    binr.ReadByte();    //skip this null byte
                    modsize -= 1;   //reduce modulus buffer size by 1
                }

                byte[] modulus = binr.ReadBytes(modsize);   //read the modulus bytes

                // The exponent INTEGER must follow directly and is read with a one-byte short-form
                // length, as for common exponents of three bytes.
                if (binr.ReadByte() != 0x02)            //expect an Integer for the exponent data
                    return null;
                int expbytes = (int)binr.ReadByte();        // should only need one byte for actual exponent data (for all useful values)
                byte[] exponent = binr.ReadBytes(expbytes);

                // ------- create RSACryptoServiceProvider instance and initialize with public key -----
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                // Only modulus and exponent are imported, so the resulting provider can encrypt
                // and verify but not decrypt or sign.
                RSAParameters rsekeyinfo = new RSAParameters();
                rsekeyinfo.Modulus = modulus;
                rsekeyinfo.Exponent = exponent;
                rsa.ImportParameters(rsekeyinfo);

                return rsa;
            }
            catch (Exception)
            {
                // Reading past the end of a truncated key, or a failed import, also yields null
                // instead of an exception.
                return null;
            }
            finally { binr.Close(); }

        }

        /// <summary>
        /// Arrays of different length are unequal, otherwise bytes are compared position by
        /// position. Calls with two byte arrays bind to this overload, not the collection one
        /// below.
        /// </summary>
        protected virtual bool CompareBytearrays(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
                return false;
            int i = 0;
            foreach (byte c in a)
            {
                if (c != b[i])
                    return false;
                i++;
            }
            return true;
        }

        /// <summary>
        /// 解码pem私钥
        /// </summary>
        /// <param name="pemstr"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodePemPrivateKey(string pemstr)
        {
            // Expects the base64 body of a PKCS#8 key. Invalid base64 throws here, before any
            // parsing starts.
            byte[] pkcs8privatekey = Convert.FromBase64String(pemstr);
            RSACryptoServiceProvider rsa = DecodePrivateKeyInfo(pkcs8privatekey);
            // Stores the result, even a null one, in the shared static field.
            _rsaCryptoServiceProvider = rsa;
            return rsa;
        }

        /// <summary>
        /// 解码秘钥
        /// </summary>
        /// <param name="pkcs8"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodePrivateKeyInfo(byte[] pkcs8)
        {
            // The same algorithm block DecodeRSAPublicKey checks, which must appear after the
            // version field.
            byte[] seqOID = { 0x30, 0x0D, 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };
            MemoryStream mem = new MemoryStream(pkcs8);
            // The stream length fixes how many bytes remain for the inner key once the headers are
            // consumed.
            int lenstream = (int)mem.Length;
            BinaryReader binr = new BinaryReader(mem);

            // This method has no catch, so a truncated input throws out of it. Structural
            // mismatches return null, and the finally block closes the reader either way.
            try
            {
                // The outer PrivateKeyInfo SEQUENCE must use a long-form length, as in the
                // public-key parser.
                ushort twoBytes = binr.ReadUInt16();
                if (twoBytes == 0x8130)
                    binr.ReadByte();
                else if (twoBytes == 0x8230)
                    binr.ReadInt16();
                else
                    return null;

                // The version INTEGER (tag 02) comes next. Reading 0x0001 little-endian means
                // length 1 followed by value 0, the only version accepted.
                byte bt = binr.ReadByte();
                if (bt != 0x02)
                    return null;
                twoBytes = binr.ReadUInt16();

                if (twoBytes != 0x0001)
                    return null;
                byte[] seq = binr.ReadBytes(15);        //read the Sequence OID

                if (!this.CompareBytearrays(seq, seqOID))    //make sure Sequence for OID is correct
                    return null;

                // The private key is wrapped in a DER OCTET STRING (tag 04).
                bt = binr.ReadByte();
                if (bt != 0x04)	//expect an Octet string 
                    return null;
                // 0x81 and 0x82 mean one or two more length bytes, which are skipped. Any other
                // value is itself the short-form length and needs no further read.
                bt = binr.ReadByte();		//read next byte, or next 2 bytes is  0x81 or 0x82; otherwise bt is the byte count
                if (bt == 0x81)
                    binr.ReadByte();
                else
                    if (bt == 0x82)
                    binr.ReadUInt16();
                //------ at this stage, the remaining sequence should be the RSA private key

                byte[] rsaprivkey = binr.ReadBytes((int)(lenstream - mem.Position));
                RSACryptoServiceProvider rsacsp = DecodeRsaPrivateKey(rsaprivkey);
                return rsacsp;
            }
            finally { binr.Close(); }
        }

        /// <summary>
        /// Collection overload of the byte comparison, with the same rules: equal count, then
        /// element-by-element equality in enumeration order.
        /// </summary>
        protected virtual bool CompareBytearrays(ICollection<byte> a, IList<byte> b)
        {
            if (a.Count != b.Count)
                return false;
            int i = 0;
            foreach (byte c in a)
            {
                if (c != b[i])
                    return false;
                i++;
            }
            return true;
        }

        /// <summary>
        /// 解密rsa私钥
        /// </summary>
        /// <param name="privkey"></param>
        /// <returns></returns>
        protected virtual RSACryptoServiceProvider DecodeRsaPrivateKey(byte[] privkey)
        {
            // Parses a PKCS#1 RSAPrivateKey. Any exception, including a failed import, returns
            // null.
            MemoryStream mem = new MemoryStream(privkey);

            BinaryReader binr = new BinaryReader(mem);    //wrap Memory Stream with BinaryReader for easy reading
            try
            {
                // The outer SEQUENCE must use a long-form length, as in the other parsers.
                ushort twoBytes = binr.ReadUInt16();
                if (twoBytes == 0x8130)
                    binr.ReadByte();
                else if (twoBytes == 0x8230)
                    binr.ReadInt16();
                else
                    return null;

                // 0x0102 read little-endian is the bytes 02 01: an INTEGER of length 1, the
                // version field.
                twoBytes = binr.ReadUInt16();
                if (twoBytes != 0x0102)
                    return null;

                // The version value must be zero.
                byte bt = binr.ReadByte();
                if (bt != 0x00)
                    return null;

                // The eight INTEGERs follow in PKCS#1 order: modulus, public exponent, private
                // exponent, the two primes, the two CRT exponents and the CRT coefficient.
                // GetIntegerSize strips leading zeros before each read.
                int elems = GetIntegerSize(binr);
                byte[] modulus = binr.ReadBytes(elems);
                elems = GetIntegerSize(binr);
                byte[] e = binr.ReadBytes(elems);
                elems = GetIntegerSize(binr);
                byte[] d = binr.ReadBytes(elems);
                elems = GetIntegerSize(binr);
                byte[] p = binr.ReadBytes(elems);
                elems = GetIntegerSize(binr);
                byte[] q = binr.ReadBytes(elems);
                elems = GetIntegerSize(binr);
                byte[] dp = binr.ReadBytes(elems);
                elems = GetIntegerSize(binr);
                byte[] dq = binr.ReadBytes(elems);
                elems = GetIntegerSize(binr);
                byte[] iq = binr.ReadBytes(elems);

                var ao_rsacsp = new RSACryptoServiceProvider();    //create RSACryptoServiceProvider instance

                // All eight values are imported, so the provider can decrypt and sign.
                // ImportParameters rejects inconsistent lengths, which the catch turns into null.
                var rsaParams = new RSAParameters() { Modulus = modulus, Exponent = e, D = d, P = p, Q = q, DP = dp, DQ = dq, InverseQ = iq };
                ao_rsacsp.ImportParameters(rsaParams);
                return ao_rsacsp;
            }
            catch (Exception)
            {
                return null;
            }
            finally { binr.Close(); }
        }

        /// <summary>
        /// The text is encoded as UTF-8 before encryption, so multi-byte characters count as
        /// several bytes toward the block size.
        /// </summary>
        public virtual string RSAEncrypt(string content, string pemKey, Boolean isPrivateKey)
        {

            byte[] bytedata = Encoding.UTF8.GetBytes(content);
            return this.RSAEncrypt(bytedata, pemKey, isPrivateKey);
        }

        public virtual string RSAEncrypt(byte[] content, string pemKey, Boolean isPrivateKey)
        {

            // A new provider is replaced by the decoded key for PEM input and loaded from XML
            // otherwise. If PEM decoding returns null, the Encrypt call below throws.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();

            int blockNum = 0;//第几个数据块
            // PKCS#1 v1.5 padding adds 11 bytes, so 117 plaintext bytes fill one block of a
            // 1024-bit key. The same block size is used for larger keys.
            int blockSize = 117;

            string output = string.Empty;
            var list = new List<byte[]>();
            // A key starting with <RSA is treated as .NET XML key format. Anything else is read as
            // a base64 DER body, private or public according to isPrivateKey.
            if (!pemKey.StartsWith("<RSA"))
            {
                if (isPrivateKey)
                {
                    rsa = this.DecodePemPrivateKey(pemKey);
                }
                else
                {
                    rsa = this.DecodePemPublicKey(pemKey);
                }
            }
            else
                rsa.FromXmlString(pemKey);

            // Each block's ciphertext is base64-encoded separately and the strings are
            // concatenated. A 250-byte input under a 1024-bit key gives blocks of 117, 117 and 16
            // bytes, three 128-byte ciphertexts, and 3 × 172 = 516 characters of output. Empty
            // content returns an empty string.
            while (blockNum < content.Length)
            {
                blockSize = Math.Min(blockSize, content.Length - blockNum);
                byte[] block = new byte[blockSize];
                Array.Copy(content, blockNum, block, 0, blockSize);
                // false selects PKCS#1 v1.5 padding rather than OAEP.
                byte[] outdata = rsa.Encrypt(block, false);
                output += Convert.ToBase64String(outdata);
                blockNum += blockSize;
            }

            return output;
        }

        //利用私钥进行解密
        public string RSADecrypt(string privatekey, string content)
        {
            // Accepts the same key formats as RSAEncrypt, but always as a private key.
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            if (!privatekey.StartsWith("<RSA"))
            {
                rsa = this.DecodePemPrivateKey(privatekey);
            }
            else
                rsa.FromXmlString(privatekey);

            // The content is decoded as a single base64 block and decrypted once, so it must be
            // one ciphertext block. The concatenated multi-block output of RSAEncrypt cannot be
            // passed here whole.
            byte[] outdata = rsa.Decrypt(Convert.FromBase64String(content), false);

            return Encoding.UTF8.GetString(outdata);
        }

        /// <summary>
        /// Despite its name, as_apb_nonce must carry the base64 PKCS#8 private key, which is
        /// decoded on every call and also stored in the shared static field.
        /// </summary>
        public virtual string RSASign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string ls_res = string.Empty;

            RSACryptoServiceProvider rsa = this.DecodePemPrivateKey(as_apb_nonce);

            ls_res = this.RSASign(rsa, ls_str, as_type, as_keepword);

            return ls_res;
        }

        public virtual string RSASign(RSACryptoServiceProvider rsa, string ls_str, string as_type = "", string as_keepword = "")
        {
            string ls_res = string.Empty;

            // The data to sign is the UTF-8 encoding of ls_str.
            byte[] data = Encoding.GetEncoding("UTF-8").GetBytes(ls_str);

            // Only as_type "RSA" produces a signature, using SHA-256 with PKCS#1 v1.5 padding,
            // encoded in base64. The default empty as_type and any other value return an empty
            // string.
            switch (as_type)
            {
                case "RSA":
                    byte[] hashResult = rsa.SignData(data, "SHA256");
                    ls_res = Convert.ToBase64String(hashResult);
                    break;
            }

            return ls_res;
        }

        /// <summary>
        /// Aes加密
        /// </summary>
        /// <param name="str">明文(待加密)</param>
        /// <param name="key">密文</param>
        /// <returns></returns>
        public virtual string AesEncrypt(string str, string key)
        {

            // The key string's UTF-8 bytes become the AES key, so it must encode to exactly 16, 24
            // or 32 bytes, or setting the key throws.
            return this.AesEncrypt(str, Encoding.UTF8.GetBytes(key));
        }

        public virtual string AesEncrypt(string str, byte[] key)
        {
            // Null or empty text returns null instead of an encrypted empty string.
            if (string.IsNullOrEmpty(str)) return null;
            Byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);

            // ECB mode uses no IV, so equal plaintext blocks encrypt to equal ciphertext blocks.
            // PKCS7 padding rounds the output up to whole 16-byte blocks.
            RijndaelManaged rm = new RijndaelManaged
            {
                Key = key,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = rm.CreateEncryptor();
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            // The ciphertext is returned as base64, which is the form AesDecrypt expects.
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// Aes解密
        /// </summary>
        /// <param name="str"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public virtual string AesDecrypt(string str, string key)
        {
            // Null or empty input returns null. Non-base64 input throws, as there is no catch
            // here.
            if (string.IsNullOrEmpty(str)) return null;
            Byte[] toEncryptArray = Convert.FromBase64String(str);

            // Mirrors AesEncrypt: UTF-8 key bytes, ECB and PKCS7, so text encrypted there with the
            // same key string decrypts here.
            RijndaelManaged rm = new RijndaelManaged
            {
                Key = Encoding.UTF8.GetBytes(key),
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7
            };

            ICryptoTransform cTransform = rm.CreateDecryptor();
            Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Encoding.UTF8.GetString(resultArray);
        }

        /// <summary>
        /// Reads one DER INTEGER header and returns its content length, leaving the reader at the
        /// first significant content byte.
        /// </summary>
        protected virtual int GetIntegerSize(BinaryReader binr)
        {
            byte bt = 0;
            byte lowbyte = 0x00;
            byte highbyte = 0x00;
            int count = 0;
            bt = binr.ReadByte();
            // If the tag is not INTEGER, 0 is returned after that byte was consumed, so the caller
            // reads an empty value and the position is off by one.
            if (bt != 0x02)     //expect integer
                return 0;
            bt = binr.ReadByte();

            // 0x81 means the length is in the next byte, 0x82 means the next two bytes in
            // big-endian order, and any other value is the length itself.
            if (bt == 0x81)
                count = binr.ReadByte();    // data size in next byte
            else
                if (bt == 0x82)
            {
                highbyte = binr.ReadByte(); //  data size in next 2 bytes
                lowbyte = binr.ReadByte();
                byte[] modint = { lowbyte, highbyte, 0x00, 0x00 };
                count = BitConverter.ToInt32(modint, 0);
            }
            else
            {
                count = bt; // we already have the data size
            }

            // Leading zero bytes are consumed and subtracted from the count. For 02 81 81 00 C3…
            // the count starts at 129 and ends at 128. The loop always reads one non-zero byte too
            // many, which the seek then undoes.
            while (binr.ReadByte() == 0x00)
            {	//remove high order zeros in data
                count -= 1;
            }
            binr.BaseStream.Seek(-1, SeekOrigin.Current);       //last ReadByte wasn't a removed zero, so back up a byte
            return count;
        }

        /// <summary>
        /// Hex digit value: characters 0–9 give 0–9, and any other character c gives c − 'A' + 10,
        /// so 'F' gives 15. Only uppercase A–F map to 10–15.
        /// </summary>
        internal static int gh(char c) => (c >= '0' && c <= '9') ? (c - '0') : (c - 'A' + 10);

        /// <summary>
        /// Converts pairs of hex characters into bytes: "1F" gives (1 &lt;&lt; 4) + 15 = 31. The
        /// input must have even length, or str[i + 1] is out of range on the last character, and it
        /// must use uppercase letters.
        /// </summary>
        public byte[] hex2byte(string str)
        {
            int len = str.Length;
            byte[] bytes = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
            {
                bytes[i / 2] = (byte)((gh(str[i]) << 4) + gh(str[i + 1]));
            }
            return bytes;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits, so {31, 255} gives "1FFF", the form
        /// hex2byte reads back.
        /// </summary>
        public string byte2hex(byte[] bytes) => string.Join("", bytes.Select(x => x.ToString("X02")));

        public string ConvertPfxToString(String path, string as_pwd)
        {
            X509Certificate2 x509 = new X509Certificate2(path, as_pwd, X509KeyStorageFlags.Exportable);
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)x509.PrivateKey;
            RSAParameters rp = rsa.ExportParameters(true);
            return null;
        }

        /// <summary> 
        /// Encrypt3Des 
        /// </summary> 
        /// <param name="aStrString">需要加密的字符串</param> 
        /// <param name="aStrKey">密钥，长度不超过24</param> 
        /// <returns></returns> 
        public string Encrypt3Des(string aStrString, string aStrKey, CipherMode mode = CipherMode.ECB, string iv = "")
        {
            // Any failure, such as an invalid key length, is written to the console and an empty
            // string is returned instead of an exception.
            try
            {
                // Keys longer than 24 characters are cut to 24 characters, not bytes. The UTF-8
                // bytes must still be a valid TripleDES key length of 16 or 24, or setting Key
                // throws into the catch.
                if (aStrKey.Length > 24)
                    aStrKey = aStrKey.Substring(0, 24);

                var des = new TripleDESCryptoServiceProvider()
                {
                    Key = Encoding.UTF8.GetBytes(aStrKey),
                    Mode = mode
                };

                // An IV is applied only for CBC with a non-empty iv string, as UTF-8 bytes, which
                // must be 8 bytes long. In ECB mode no IV is used.
                if (mode == CipherMode.CBC && !string.IsNullOrEmpty(iv))
                {
                    des.IV = Encoding.UTF8.GetBytes(iv);
                }

                ICryptoTransform DESEncrypt = des.CreateEncryptor();
                byte[] Buffer = Encoding.UTF8.GetBytes(aStrString);
                // The default padding of the provider is PKCS7, matching the explicit setting in
                // Decrypt3Des, and the ciphertext is returned as base64.
                return Convert.ToBase64String(DESEncrypt.TransformFinalBlock(Buffer, 0, Buffer.Length));
            }
            catch (Exception ee)
            {
                Console.WriteLine(ee.Message);
                return string.Empty;
            }
        }

        ///   <summary>   
        ///   Decrytp3Des   
        ///   </summary>   
        ///   <param   name= "aStrString "> <tt> string </tt> Encrypted string </param>   
        ///   <param   name= "aStrKey "> <tt> string </tt> Decrypted key, not more than 24 characters in length </param>   
        ///   <returns> Decrypted string </returns>   
        public string Decrypt3Des(string aStrString, string aStrKey, CipherMode mode = CipherMode.ECB, string iv = "")
        {

            // Mirrors Encrypt3Des: the same key truncation, mode and IV rule. Errors are written
            // to the console and give an empty string.
            try
            {
                if (aStrKey.Length > 24)
                    aStrKey = aStrKey.Substring(0, 24);

                var des = new TripleDESCryptoServiceProvider()
                {
                    Key = Encoding.UTF8.GetBytes(aStrKey),
                    Mode = mode,
                    Padding = PaddingMode.PKCS7
                };

                if (mode == CipherMode.CBC && !string.IsNullOrEmpty(iv))
                {
                    des.IV = Encoding.UTF8.GetBytes(iv);
                }

                ICryptoTransform DESDecrypt = des.CreateDecryptor();

                string result = "";
                // The input must be the base64 string that Encrypt3Des produced. Invalid base64 or
                // a wrong key makes the catch return an empty string.
                byte[] Buffer = Convert.FromBase64String(aStrString);
                result = Encoding.UTF8.GetString(DESDecrypt.TransformFinalBlock(Buffer, 0, Buffer.Length));
                return result;
            }
            catch (Exception ee)
            {
                Console.WriteLine(ee.Message);
                return string.Empty;
            }

        }


        /// <summary>
        /// DES加密（密钥长度不能够小于8位）
        /// </summary>
        /// <param name="dataCharset"></param>
        /// <param name="data"></param>
        /// <param name="keyCharset"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public byte[] DESEncrypt(string dataCharset, string data, string keyCharset, string key)
        {
            // Returns raw ciphertext bytes, not base64, or null when any step throws.
            byte[] ret;

            try
            {
                // Key and data are encoded in separately named charsets. The key bytes must be
                // exactly 8 bytes long for DES, or the encryptor cannot be created and null is
                // returned.
                byte[] btkey = Encoding.GetEncoding(keyCharset).GetBytes(key);
                // The key bytes are also passed as the IV, which ECB mode does not use.
                byte[] btiv = btkey;

                byte[] dataByteArray = Encoding.GetEncoding(dataCharset).GetBytes(data);

                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                {
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.PKCS7;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(ms, des.CreateEncryptor(btkey, btiv), CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(dataByteArray, 0, dataByteArray.Length);
                            // FlushFinalBlock writes the PKCS7 padding block before the stream is
                            // read, so the returned bytes are a whole number of 8-byte blocks.
                            cryptoStream.FlushFinalBlock();
                            ret = ms.ToArray();
                        }
                    }
                }
            }
            catch
            {
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// DES解密（密钥长度不能够小于8位）
        /// </summary>
        /// <param name="dataCharset"></param>
        /// <param name="data"></param>
        /// <param name="keyCoding"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public string DESDecrypt(string dataCharset, string data, string keyCoding, string key)
        {
            // Returns the decrypted text, or null when decoding or decryption fails.
            string ret = null;

            try
            {
                byte[] btkey = Encoding.GetEncoding(keyCoding).GetBytes(key);
                byte[] btiv = btkey;

                // Unlike DESEncrypt, which returns raw bytes, this method takes a base64 string,
                // so callers must base64-encode DESEncrypt's output before passing it here.
                byte[] btDataIn = Convert.FromBase64String(data);

                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                {
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.PKCS7;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(ms, des.CreateDecryptor(btkey, btiv), CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(btDataIn, 0, btDataIn.Length);
                            cryptoStream.FlushFinalBlock();
                            // The decrypted bytes are decoded with dataCharset, which should be
                            // the charset used when encrypting, or the text comes out garbled.
                            ret = Encoding.GetEncoding(dataCharset).GetString(ms.ToArray());
                        }
                    }
                }
            }
            catch
            {
                ret = null;
            }

            return ret;
        }
        #endregion
    }
}
