/*
 * Reads the JSON payload of a three-part JWT, either checking only its shape or first verifying an
 * HS256 HMAC against a shared secret. Segments are base64url-decoded with xapi and parsed with
 * xjson.dictify.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace g
{
    /// <summary>
    /// JWT（HS256）解码
    /// </summary>
    public static class xjwt
    {
        /// <summary>
        /// 取出 payload，不校验签名；格式错误时抛出异常
        /// </summary>
        public static xdic decode(string token)
        {
            string[] parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3) throw new FormatException("invalid token");
            return xjson.dictify(Encoding.UTF8.GetString(xapi.base64url_decode(parts[1])));
        }

        /// <summary>
        /// 以 secret 校验 HS256 签名后取出 payload；签名不符或格式错误时返回 null
        /// </summary>
        public static xdic decode(string token, string secret)
        {
            if (string.IsNullOrEmpty(token) || secret == null) return null;
            string[] parts = token.Split('.');
            if (parts.Length != 3) return null;
            try
            {
                xdic header = xjson.dictify(Encoding.UTF8.GetString(xapi.base64url_decode(parts[0])));
                // The header must name alg as exactly HS256; any other algorithm, including none,
                // returns null.
                if (header == null || header.GetString("alg") != "HS256") return null;
                byte[] sign;
                using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
                {
                    sign = h.ComputeHash(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
                }
                // The HMAC covers the ASCII bytes of header.payload, and the signature segment
                // must equal the text xapi.base64url_encode produces for it, character for
                // character.
                if (xapi.base64url_encode(sign) != parts[2]) return null;
                return xjson.dictify(Encoding.UTF8.GetString(xapi.base64url_decode(parts[1])));
            }
            catch (FormatException)
            {
                // Only format and JSON errors turn into null; other exceptions propagate to the
                // caller.
                return null;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }
    }
}
