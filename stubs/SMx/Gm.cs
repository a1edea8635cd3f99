// Stand-in for the vendor's national-crypto library (SMx.dll, SMx2.0.dll, SMxynrcc.dll): the shared
// SM2/SM3/SM4 helpers and the HTTP post used by the SMx.* classes, on BouncyCastle.
// Key formats of this stand-in: SM2 private key = hex of d (64 hex); SM2 public key = hex of the
// uncompressed point ("04"+X+Y, or X+Y); SM4 key = 32 hex, or 16 characters of text.
// Signatures are SM3withSM2, DER, base64. SM4 is ECB with PKCS#7 padding, base64.
// Outgoing HTTP honours the same setting as the program's n_httpobject: when the environment
// variable TIGER_HTTP_STANDIN is set, scheme://host[:port] is replaced by it and the original host
// goes in the header X-Original-Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.Encoders;

namespace SMx
{
    internal static class Gm
    {
        const string DefaultId = "1234567812345678";

        static readonly X9ECParameters __curve = GMNamedCurves.GetByName("sm2p256v1");
        static readonly ECDomainParameters __domain = new ECDomainParameters(__curve.Curve, __curve.G, __curve.N, __curve.H);

        /// <summary>字典取值,缺少或为 null 时返回空串</summary>
        public static string Str(IDictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return string.Empty;
            return v.ToString();
        }

        public static IDictionary<string, object> Dic(IDictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v)) return null;
            return v as IDictionary<string, object>;
        }

        /// <summary>JSON text; numbers written as the program's own values print (1234, not 1234.0)</summary>
        public static string Json(object o)
        {
            return JsonConvert.SerializeObject(o, new Number());
        }

        class Number : JsonConverter
        {
            public override bool CanRead { get { return false; } }
            public override bool CanConvert(Type t) { return t == typeof(decimal) || t == typeof(double) || t == typeof(float); }
            public override object ReadJson(JsonReader r, Type t, object v, JsonSerializer s) { throw new NotSupportedException(); }
            public override void WriteJson(JsonWriter w, object v, JsonSerializer s) { w.WriteRawValue(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); }
        }

        /// <summary>按键名(序数)排序的 k=v&amp;k=v,空值不参与</summary>
        public static string SortedQuery(IDictionary<string, object> d)
        {
            if (d == null) return string.Empty;
            return string.Join("&", d.Where(kv => kv.Value != null && kv.Value.ToString() != string.Empty)
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + (kv.Value is string || kv.Value.GetType().IsPrimitive || kv.Value is decimal ? kv.Value.ToString() : Json(kv.Value))));
        }

        public static string Sm3Hex(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
            SM3Digest d = new SM3Digest();
            byte[] o = new byte[d.GetDigestSize()];
            d.BlockUpdate(data, 0, data.Length);
            d.DoFinal(o, 0);
            return Hex.ToHexString(o);
        }

        static ECPrivateKeyParameters PrivateKey(string hex)
        {
            hex = (hex ?? string.Empty).Trim();
            if (hex == string.Empty) throw new Exception("SM2私钥为空!");
            return new ECPrivateKeyParameters(new BigInteger(hex, 16), __domain);
        }

        static ECPublicKeyParameters PublicKey(string hex)
        {
            hex = (hex ?? string.Empty).Trim();
            if (hex.Length == 128) hex = "04" + hex;
            return new ECPublicKeyParameters(__curve.Curve.DecodePoint(Hex.Decode(hex)), __domain);
        }

        public static string PublicKey(string x, string y)
        {
            return "04" + (x ?? string.Empty).Trim().PadLeft(64, '0') + (y ?? string.Empty).Trim().PadLeft(64, '0');
        }

        public static string Sm2Sign(string content, string privateKeyHex, string userId = null)
        {
            byte[] data = Encoding.UTF8.GetBytes(content ?? string.Empty);
            SM2Signer s = new SM2Signer();
            s.Init(true, new ParametersWithID(PrivateKey(privateKeyHex), Encoding.UTF8.GetBytes(string.IsNullOrEmpty(userId) ? DefaultId : userId)));
            s.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(s.GenerateSignature());
        }

        public static bool Sm2Verify(string content, string publicKeyHex, string sign, string userId = null)
        {
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(content ?? string.Empty);
                SM2Signer s = new SM2Signer();
                s.Init(false, new ParametersWithID(PublicKey(publicKeyHex), Encoding.UTF8.GetBytes(string.IsNullOrEmpty(userId) ? DefaultId : userId)));
                s.BlockUpdate(data, 0, data.Length);
                return s.VerifySignature(Convert.FromBase64String(sign ?? string.Empty));
            }
            catch (FormatException)
            {
                return false;
            }
        }

        static byte[] Sm4Key(string key)
        {
            key = (key ?? string.Empty).Trim();
            byte[] k = key.Length == 32 && key.All(Uri.IsHexDigit) ? Hex.Decode(key) : Encoding.UTF8.GetBytes(key);
            if (k.Length != 16) throw new Exception("SM4密钥长度错误!");
            return k;
        }

        static byte[] Sm4(bool encrypt, byte[] data, string key)
        {
            PaddedBufferedBlockCipher c = new PaddedBufferedBlockCipher(new SM4Engine(), new Pkcs7Padding());
            c.Init(encrypt, new KeyParameter(Sm4Key(key)));
            return c.DoFinal(data);
        }

        public static string Sm4Encrypt(string text, string key)
        {
            return Convert.ToBase64String(Sm4(true, Encoding.UTF8.GetBytes(text ?? string.Empty), key));
        }

        public static string Sm4Decrypt(string base64, string key)
        {
            return Encoding.UTF8.GetString(Sm4(false, Convert.FromBase64String(base64 ?? string.Empty), key));
        }

        /// <summary>POST JSON,返回应答文本(非 2xx 的应答也返回)</summary>
        public static string PostJson(string url, string body, IDictionary<string, string> headers = null)
        {
            string standin = Environment.GetEnvironmentVariable("TIGER_HTTP_STANDIN");
            string host = string.Empty;
            if (!string.IsNullOrEmpty(standin))
            {
                Uri uri = new Uri(url);
                host = uri.Authority;
                url = standin.TrimEnd('/') + uri.PathAndQuery;
            }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json;charset=UTF-8";
            if (host != string.Empty) req.Headers["X-Original-Host"] = host;
            if (headers != null)
                foreach (KeyValuePair<string, string> kv in headers) req.Headers[kv.Key] = kv.Value;
            byte[] buf = Encoding.UTF8.GetBytes(body ?? string.Empty);
            req.ContentLength = buf.Length;
            using (Stream rs = req.GetRequestStream()) rs.Write(buf, 0, buf.Length);
            HttpWebResponse rsp;
            try
            {
                rsp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                if (e.Response == null) throw;
                rsp = (HttpWebResponse)e.Response;
            }
            using (rsp)
            using (StreamReader sr = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }
}
