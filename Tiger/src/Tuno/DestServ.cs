/*
 * Holds the fixed route target of a worker (corp, branch and service id) and writes its report
 * record into a buffer. The record ends with a signature that the receiver can recompute from the
 * four plain fields and the same secret.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Gob;

namespace Tuno
{
    /// <summary>
    /// 路由的目的服务：企业、门店与服务标识
    /// </summary>
    public class DestServ
    {
        readonly int _corpid, _branchid;
        readonly string _servid;

        public DestServ(int corpid, int branchid, string servid)
        {
            _corpid = corpid;
            _branchid = branchid;
            _servid = servid;
        }

        /// <summary>
        /// 写入报到信息：corpid、branchid、servid、时间戳（unix 秒）和以共享密钥对前四项所作的 HMAC-SHA256 签名（十六进制）
        /// </summary>
        public void WriteAuthenTo(BufferStream bs, string secret)
        {
            // Whole UTC seconds since 1970, truncated; the same value is written as a field and
            // used in the signature, so both must come from this one read.
            var ts = (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            bs.Write(_corpid);
            bs.Write(_branchid);
            bs.Write(_servid);
            bs.Write(ts);
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
            {
                // The signed text joins the four fields with '|', e.g. 3, 7, "pos", 100 gives
                // "3|7|pos|100"; 32 hash bytes become 64 lowercase hex characters once the dashes
                // are removed.
                var sign = hmac.ComputeHash(Encoding.UTF8.GetBytes(_corpid + "|" + _branchid + "|" + _servid + "|" + ts));
                bs.Write(BitConverter.ToString(sign).Replace("-", "").ToLower());
            }
        }
    }
}
