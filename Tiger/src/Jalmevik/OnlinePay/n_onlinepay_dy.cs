/*
 * Links the online-pay layer to Douyin's local-life voucher API. A scanned short link is resolved
 * and prepared, voucher codes are verified, queried or cancelled, and each call writes a log file.
 * Init must run first: it fetches the client token that GetCouponInfo and OnlinePay send in the
 * access-token header. The token and its expiry are static, so every instance shares them.
 * GetOnlinePayResult and the return path both reuse OnlinePay in query mode, which maps the
 * certificate status onto order_status and trade_status.
 */
using g;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay {
    public class n_onlinepay_dy : n_onlinepay {
        /// <summary>
        /// Shared by all instances; Init fills it and MaskToken hides it in the logs.
        /// </summary>
        static string access_token = null;
        /// <summary>
        /// Moment the cached token runs out; DateTime.MinValue makes the first Init fetch one.
        /// </summary>
        static DateTime expires_date = DateTime.MinValue;
        /// <summary>
        /// Init skips the token request only when this is non-empty as well.
        /// </summary>
        static string poi_id { get; set; }
        public n_onlinepay_dy() {
            this.InterFaceType = "抖音";
        }
        /// <summary>
        /// Only obj2 is read, as a dictionary that must carry ScanPayNo (the short link) and billid
        /// for the log name. Returns the parsed prepare response, or null when the request or
        /// parsing throws.
        /// </summary>
        public override object GetCouponInfo(object obj1, object obj2) {
            g.xdic js = null;
            g.xdic js1 = null;
            g.xdic js2 = null;

            string str = string.Empty, result = string.Empty, logfile = string.Empty, url, billid = string.Empty;
            System.DateTime dt = System.DateTime.Today;
            int idx = 0;

            g.xdic request = obj2 as g.xdic;
            // gf returns an empty string on any failure, which the length check then rejects.
            result = gf(request.GetString("ScanPayNo"));
            if (result.Length < 10) throw new Exception("短链接解析失败!");
            // If there is no '?', IndexOf gives -1 and the whole link is split as the query.
            idx = result.IndexOf("?");
            str = result.Substring(idx + 1);
            string[] t = str.Split('&');
            // Only the first object_id parameter is kept; e.g. ...?a=1&object_id=XYZ&b=2 stores
            // XYZ as LongUrl.
            foreach (string v in t) {
                if (v.StartsWith("object_id=")) {
                    request["LongUrl"] = v.Replace("object_id=", "");
                    break;
                }
            }
            if (request.GetString("LongUrl").Length < 10) throw new Exception("短链接解析失败1!");

            // Headers carry the cached token plus the account id from PartnerID.
            js1 = new g.xdic();
            js1["access-token"] = access_token;
            js1["Rpc-Transit-Life-Account"] = this.sys_config["PartnerID"];

            js2 = new g.xdic();
            js2["account_id"] = this.sys_config["PartnerID"];
            // Only this value is URL-encoded; the ids are sent as they are.
            js2["encrypted_data"] = Jalmevik.Forest.n_httpobject.urlencode(request.GetString("LongUrl"));
            js2["poi_id"] = this.sys_config["OpenID"];


            //签名
            str = string.Empty;
            // Builds key=value& pairs in insertion order, skipping null or empty values, e.g.
            // account_id=A&encrypted_data=E&poi_id=P.
            foreach (var v2 in js2) {
                if (v2.Value == null) continue;
                if (v2.Value.ToString() == string.Empty) continue;
                str += v2.Key + "=" + v2.Value.ToString() + "&";

            }
            // Drops the trailing '&'. If every value was empty, str is empty and Substring throws
            // before any request.
            str = str.Substring(0, str.Length - 1);

            url = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/prepare/";
            try {
                billid = request.GetString("billid");
                // Log path is ResultFiles\<today>\<billid>_prepare_<ticks>.txt under the
                // application path; the ticks keep repeated calls apart.
                logfile = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(logfile)) System.IO.Directory.CreateDirectory(logfile);
                logfile = logfile + billid + "_prepare_" + DateTime.Now.Ticks + ".txt";

                dt = DateTime.Now;
                result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "GET", str, null, js1, "application/json");
                js = g.xjson.to_object(result) as g.xdic;
            } catch (Exception err) {
                result = err.Message + "\r\n" + err.StackTrace;
            } finally {
                // Runs even on failure so every attempt is recorded; MaskToken replaces the token
                // in the header dump.
                File.WriteAllText(logfile, "url:\r\n" + url + "\r\n\r\nrequest:\r\n" + xjson.to_string(request) + "\r\n\r\nheader:\r\n" + MaskToken(xjson.to_string(js1)) + "\r\n\r\nparm:\r\n" + xjson.to_string(js2) + "\r\n\r\nstart:\r\n" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nResult:\r\n" + result + "\r\n\r\nEnd:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }

            return js;
        }

        /// <summary>
        /// Dispatches on func. query and return_query GET the certificate, return cancels only
        /// after a nested query confirms status 2, and anything else POSTs a verify. Returns the
        /// parsed response, with status fields added for queries.
        /// </summary>
        public override object OnlinePay(g.xdic js) {
            string url = string.Empty, str = string.Empty, result = string.Empty, logfile = string.Empty, method = "POST", order_sn = string.Empty, func = string.Empty, billid = string.Empty;
            StringBuilder Msg = new StringBuilder();
            System.DateTime dt = System.DateTime.Today;
            g.xdic js1 = null, js2 = null, js21 = null, js10 = null;

            js1 = new g.xdic();
            js1["access-token"] = access_token;

            order_sn = js.GetItem("order_sn");
            // Checked before the fallback, so a billid used in its place is not length-limited.
            if (order_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (order_sn == string.Empty) {
                order_sn = js.GetItem("billid");
                js["order_sn"] = order_sn;
            }

            func = js.GetString("func");
            js10 = js["data"] as g.xdic;
            js2 = new g.xdic();

            js2["verify_token"] = js.query("data.verify_token") as string;
            js2["poi_id"] = this.sys_config["openid"];
            js2["account_id"] = this.sys_config["PartnerID"];
            // parm holds comma-separated codes, e.g. "c1,c2" becomes ["c1","c2"] for a verify.
            js2["encrypted_codes"] = js.GetString("parm").Split(',');
            js2["out_order_id"] = order_sn;

            // Fractions are cut, not rounded: 12.90 becomes 12; zero or negative amounts are left
            // out.
            if (js.GetDecimal("consumption_amount") > 0) js2["consumption_amount"] = Math.Truncate(js.GetDecimal("consumption_amount"));
            url = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/verify/";
            switch (func) {
                case "query":
                case "return_query":
                    // A query uses only the first code of parm.
                    js2["encrypted_code"] = js.GetString("parm").Split(',').FirstOrDefault();

                    foreach (var v in "encrypted_code,account_id".Split(',')) {
                        if (string.IsNullOrEmpty(v))
                            continue;
                        Msg.Append(v).Append("=").Append(Jalmevik.Forest.n_httpobject.urlencode(js2.GetString(v))).Append("&");
                    }

                    // Removes the final '&'; the loop always appends two pairs, so the builder is
                    // never empty here.
                    Msg.Length--;
                    str = Msg.ToString();
                    method = "GET";
                    url = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/get/";
                    break;

                case "return":
                    // Rewrites func in the caller's dictionary so the nested call takes the query
                    // path. The local func stays return, so the status mapping below is skipped
                    // for the cancel response.
                    js["func"] = "query";
                    js21 = this.OnlinePay(js) as g.xdic;
                    str = js21.query("data.certificate.status") as string ?? "";
                    // Only status 2 allows a cancel; otherwise the query result is returned marked
                    // as closed and cancel is never called.
                    if (str != "2") {
                        js21["code"] = "FAIL";
                        js21["order_status"] = "FAIL";
                        js21["order_status"] = "ORDER_FAIL";
                        js21["trade_status"] = "TRADE_CLOSED";
                        return js21;
                    } else {
                        // The cancel body is js2 with these ids added to the verify fields already
                        // set.
                        js2["certificate_id"] = js21.query("data.certificate.certificate_id") as string;
                        js2["verify_id"] = js21.query("data.verify.verify_id");

                        url = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/cancel/";
                    }
                    break;

                default:
                    url = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/verify/";
                    break;
            }

            // The log name uses _verify_ for every func, including query and cancel.
            try {
                billid = js.GetString("billid");
                logfile = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(logfile)) System.IO.Directory.CreateDirectory(logfile);
                logfile = logfile + billid + "_verify_" + DateTime.Now.Ticks + ".txt";

                dt = DateTime.Now;
                // GET sends the query string built above; POST sends js2 as a JSON body.
                if (method == "POST")
                    result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "POST", null, xjson.to_string(js2), js1, "application/json");
                else
                    result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "GET", str, null, js1, "application/json");
                js21 = g.xjson.to_object(result) as g.xdic;
            } catch (Exception err) {
                result = err.Message + "\r\n" + err.StackTrace;
            } finally {
                File.WriteAllText(logfile, "url:\r\n" + url + "\r\n\r\nrequest:\r\n" + xjson.to_string(js) + "\r\n\r\nheader:\r\n" + MaskToken(xjson.to_string(js1)) + "\r\n\r\nparm:\r\n" + xjson.to_string(js2) + "\r\n\r\nstart:\r\n" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nResult:\r\n" + result + "\r\n\r\nEnd:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }

            // Maps certificate status to the order fields, e.g. status 4 gives Status 00, SUCCESS
            // and TRADE_SUCCESS. Status 1 ends with ORDER_FAIL, since the second order_status
            // write wins.
            if (func == "query" || func == "return_query") {
                str = js21.query("data.certificate.status") as string ?? "";
                switch (str) {
                    case "0":
                    case "3":
                    case "6":
                    case "10":
                    // An unknown or missing status falls here together with 0, 3, 6 and 10, so it
                    // counts as still waiting.
                    default:
                        str = "WAIT";
                        js21["order_status"] = "TRADE_SUCCESS";
                        js21["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "2":
                    case "4":
                        str = "OK";
                        js21["Status"] = "00";
                        js21["order_status"] = "SUCCESS";
                        js21["trade_status"] = "TRADE_SUCCESS";
                        break;
                    case "1":
                    case "5":
                        str = "FAIL";
                        js21["code"] = "FAIL";
                        js21["order_status"] = "FAIL";
                        js21["order_status"] = "ORDER_FAIL";
                        js21["trade_status"] = "TRADE_CLOSED";
                        break;
                }
            }

            result = string.Empty;
            return js21;
        }

        /// <summary>
        /// Forces a query: Func becomes return_query or query (any other value becomes query), and
        /// billid is used as order_sn before delegating to OnlinePay.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js) {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));

            object obj1 = this.OnlinePay(js);

            return obj1;
        }



        /// <summary>
        /// Fetches a client-credential token with appid and SecretKey and stores it with its expiry
        /// in the static fields; ji is not read.
        /// </summary>
        public override void Init(g.xdic ji) {
            string url = string.Empty, result = string.Empty;
            xdic js2 = null, request = new xdic(), result_js = null;

            // Returns without a request when a token is cached, unexpired and poi_id is set.
            // Without sys_config nothing happens.
            if (!string.IsNullOrEmpty(access_token) && expires_date > DateTime.Now && !string.IsNullOrEmpty(poi_id)) return;
            if (this.sys_config == null) return;

            url = "https://open.douyin.com/oauth/client_token/";

            request["client_key"] = this.sys_config["appid"];
            request["client_secret"] = this.sys_config["SecretKey"];

            js2 = new g.xdic();
            js2["client_key"] = request["client_key"];
            js2["client_secret"] = request["client_secret"];
            js2["grant_type"] = "client_credential";

            // No token header here, since this call is what produces the token.
            result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "POST", null, xjson.to_string(js2), "", "application/json");
            result_js = g.xjson.to_object(result) as g.xdic;
            {
                xdic data = result_js["data"] as xdic;
                // A non-zero error_code raises WarningException with the server's description and
                // leaves the cached values unchanged.
                if (data.GetString("error_code") != "0")
                    throw new WarningException(data.GetString("description"));
                access_token = data.GetString("access_token");
                // expires_in is in seconds, e.g. 7200 keeps the token valid for two hours from
                // now.
                expires_date = DateTime.Now.AddSeconds(data.GetInt32("expires_in"));
            }
        }

        /// <summary>
        /// Returns text unchanged when it or the token is empty; otherwise every copy of the token
        /// becomes ***.
        /// </summary>
        static string MaskToken(string text) {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(access_token)) return text;
            return text.Replace(access_token, "***");
        }


        #region 获取真实链接
        /// <summary>
        /// 获取长链接
        /// </summary>
        /// <param name="shortUrl"></param>
        /// <returns></returns>
        internal static string gf(string shortUrl) {
            // Reads a redirect without following it: on 301 or 302 the Location header is the long
            // link. Any other status or any exception yields an empty string.
            try {
                var request = (HttpWebRequest)HttpWebRequest.Create(shortUrl);
                request.AllowAutoRedirect = false; // 这里要设置为 false
                using (var response = (HttpWebResponse)request.GetResponse())

                if (response.StatusCode == HttpStatusCode.Found
                  || response.StatusCode == HttpStatusCode.MovedPermanently)
                    return response.Headers["Location"];
            }
            catch { }
            return string.Empty;
        }
        #endregion
    }
}
