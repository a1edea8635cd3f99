// Stand-in for SMx.cqbank in the vendor library SMx.dll (重庆银行 open API): SM3withSM2 signature of
// the sorted parameter string, SM4 encryption of the business payload and decryption of the reply.
// cfg: PfxFile = file holding the SM2 private key (hex), sm4PrivateKey = SM4 key.
using System;
using System.Collections.Generic;
using System.IO;

namespace SMx
{
    public class cqbank
    {
        public static string GenerateSign(string content, IDictionary<string, object> cfg)
        {
            string ls_file = Gm.Str(cfg, "PfxFile");
            if (!File.Exists(ls_file)) throw new Exception("签名证书文件不存在!");
            return Gm.Sm2Sign(content, File.ReadAllText(ls_file));
        }

        /// <summary>业务报文(JSON)的 SM4 密文</summary>
        public static string Encrypt(IDictionary<string, object> request, IDictionary<string, object> cfg)
        {
            return Gm.Sm4Encrypt(Gm.Json(request), Gm.Str(cfg, "sm4PrivateKey"));
        }

        /// <summary>应答 payload 的明文(JSON)</summary>
        public static string Decrypt(IDictionary<string, object> response, IDictionary<string, object> cfg)
        {
            return Gm.Sm4Decrypt(Gm.Str(response, "payload"), Gm.Str(cfg, "sm4PrivateKey"));
        }
    }
}
