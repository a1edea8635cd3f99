/*
 * Builds cloud API URLs from ServerInfo.ApiHost, encoding every query part with
 * n_httpobject.urlencode, and computes request check strings.
 */
using g;
using Jalmevik.Forest;

namespace Jalmevik
{
    /// <summary>
    /// 云端接口地址与校验串
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// 会员平台(v3)接口地址:ApiHost/v3/?Action=方法&amp;wxid=公众号,extra 中的键值追加到地址后
        /// </summary>
        public static string createapiurlv3(string wxid, string method, object extra)
        {
            // method and wxid are encoded, so a space in wxid becomes "+".
            string ls_url = ServerInfo.ApiHost + "/v3/?Action=" + n_httpobject.urlencode(method) + "&wxid=" + n_httpobject.urlencode(wxid);
            // An extra that is not an xdic is ignored. A null value becomes an empty parameter, so
            // {shop: null, n: 2} appends "&shop=&n=2".
            xdic ldc_extra = extra as xdic;
            if (ldc_extra != null)
            {
                foreach (var item in ldc_extra)
                    ls_url += "&" + n_httpobject.urlencode(item.Key) + "=" + n_httpobject.urlencode(item.Value?.ToString());
            }
            return ls_url;
        }

        /// <summary>
        /// 会员平台(v3)接口地址,同 createapiurlv3
        /// </summary>
        public static string createapiurlv3ex(string wxid, string method, object extra)
        {
            return createapiurlv3(wxid, method, extra);
        }

        /// <summary>
        /// 请求校验串:MD5(32位小写)
        /// </summary>
        public static string hash(string value)
        {
            return xapi.md5(value);
        }
    }
}
