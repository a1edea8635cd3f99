using System;
using System.IO;
using System.Linq;
using System.Net;
using g;
using Jalmevik.Forest;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Tiger.Tests
{
    /// <summary>Tiger sending the banks' calls (RSA and certificates, or SM2/SM4 through the SMx*.dll
    /// stand-ins) to the platform stand-in, with a sys_token row for each bank; the keys are made here, put in sys_token or
    /// in files beside Tiger.exe, and given to the bank stand-in (POST /__bank/keys).</summary>
    public class BankService : TigerProcess, IDisposable
    {
        public readonly StandInProcess Bank = new StandInProcess();
        public readonly string RsaPub, RsaPub2, SmPub, SmPub2, BankPriv, SmPriv2;

        public BankService()
        {
            AsymmetricCipherKeyPair rsa = Rsa(), rsa2 = Rsa(), sm = Sm2(), bank = Sm2();
            string rsaPriv = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(rsa.Private).GetDerEncoded());
            RsaPub = Pub(rsa); RsaPub2 = Pub(rsa2);
            string smPriv = Hex(sm, false), sm4 = Guid.NewGuid().ToString("N");
            SmPub = Hex(sm, true); SmPub2 = Hex(Sm2(), true); SmPriv2 = Hex(Sm2(), false); BankPriv = Hex(bank, false);
            string[] ccb = { "BR01", "MD5KEY01", "", "POS01", "CCB01", RsaPub, "", "", "", "" }, cdns = { "CD01", "cert", "", "", "CDM01", SmPub, smPriv, "", "104.06,30.67", "" },
                scnx = { "SC01", "S1", smPriv, "U01", "SCM01", "", "", "", "", SmPub };
            // type: appid, secretkey, openid, agentid, partnerid, public_key, private_key, logid, logpass, parm
            var rows = new[] {
                new[] { "农行支付", "", "", "T01", "", "ABC01", "", "cert", "abc.pfx", "pw", "" },
                new[] { "河南农信", "HNM01", "", "B01", "HN01", "SUB01", "", "cert", "hnnx.pfx", "pw", "410100" },
                new[] { "北京亚大", "BUS01", "", "", "YDT01", "YD01", "", rsaPriv, "", "", "" },
                new[] { "陕西邮政", "", "", "", "", "SX01", "", "", "u1", "pw", "" },
                new[] { "建行支付V2", "BR01", "K1", "T01", "", "CCBV01", "pub", "pri", "A1", "2099-12-31", "" },
                new[] { "重庆银行", "CQ01", "cqyh.key", "", "CQT01", "CQM01", "", sm4, "SN01", "", "" },
                new[] { "赣州银行", "D01", "K1", "V1", "https://iacs.bankgz.com", "GZM01", SmPub.Substring(2, 64), smPriv, "", "", SmPub.Substring(66) },
                new[] { "云南农信", "", Hex(bank, true), "T01", "", "YNM01", SmPub, smPriv, "", "", "cert" },
                new[] { "n_onlinepay_tfzf", "", "", "", "", "", "", "", "", "", "" } }
                .Concat(new[] { "", "1", "2", "3", "4" }.SelectMany(n => new[] { new[] { "建行支付" + n }.Concat(ccb).ToArray(),
                    new[] { "成都农商" + n }.Concat(cdns).ToArray(), new[] { n == "" ? "四川农信" : "四川农信SDK" + n }.Concat(scnx).ToArray() }));
            Run("insert into unpointx.sys_token(corpid,organ,type,appid,secretkey,openid,agentid,partnerid,public_key,private_key,logid,logpass,parm) values "
                + string.Join(",", rows.Select(r => $"('{Corpid}','0001','" + string.Join("','", r) + "')")));
            try { Start(standIn: Bank.Url); }
            catch { Dispose(); throw; }
            Directory.CreateDirectory(Path.Combine(Folder, "Certificate"));
            File.WriteAllBytes(Path.Combine(Folder, "Certificate", "abc.pfx"), Pfx(rsa));
            File.WriteAllBytes(Path.Combine(Folder, "hnnx.pfx"), Pfx(rsa));
            File.WriteAllText(Path.Combine(Folder, "cqyh.key"), smPriv);
            foreach (string id in new[] { "ABC01", "HN01", "YD01", "CCB01" }) Keys(id, "public", RsaPub, "md5", "MD5KEY01");
            Keys("SX01", "private", rsaPriv, "password", "pw");
            foreach (string id in new[] { "CD01", "CQ01", "SC01", "GZM01", "YNM01" }) Keys(id, "public", SmPub, "sm4", sm4, "bank_private", BankPriv);
            // the service reads sys_token 3 s after it starts
            Until(() => Pay("GetOnlinePayResult", "建行支付V2", "X0000000001").GetString("Message") != "未开通该功能", "sys_token read", 45);
        }

        static AsymmetricCipherKeyPair Rsa()
        {
            var g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return g.GenerateKeyPair();
        }

        static AsymmetricCipherKeyPair Sm2()
        {
            var c = GMNamedCurves.GetByName("sm2p256v1");
            var g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(new ECDomainParameters(c.Curve, c.G, c.N, c.H), new SecureRandom()));
            return g.GenerateKeyPair();
        }

        static string Pub(AsymmetricCipherKeyPair k) { return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(k.Public).GetDerEncoded()); }

        /// <summary>SM2 keys in hex: public "04"+X+Y, private d.</summary>
        static string Hex(AsymmetricCipherKeyPair k, bool pub)
        {
            return pub ? Org.BouncyCastle.Utilities.Encoders.Hex.ToHexString(((ECPublicKeyParameters)k.Public).Q.GetEncoded(false))
                : ((ECPrivateKeyParameters)k.Private).D.ToString(16).PadLeft(64, '0');
        }

        /// <summary>A merchant certificate with its key, as the bank hands it out (PFX, password "pw").</summary>
        static byte[] Pfx(AsymmetricCipherKeyPair k)
        {
            var cg = new X509V3CertificateGenerator();
            var dn = new X509Name("CN=merchant");
            cg.SetSerialNumber(BigInteger.One); cg.SetIssuerDN(dn); cg.SetSubjectDN(dn); cg.SetPublicKey(k.Public);
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1)); cg.SetNotAfter(DateTime.UtcNow.AddYears(1));
            var store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("merchant", new AsymmetricKeyEntry(k.Private), new[] { new X509CertificateEntry(cg.Generate(new Asn1SignatureFactory("SHA256WITHRSA", k.Private))) });
            using (var ms = new MemoryStream()) { store.Save(ms, "pw".ToCharArray(), new SecureRandom()); return ms.ToArray(); }
        }

        /// <summary>Gives the bank stand-in a merchant's keys (name, value, name, value ...).</summary>
        public void Keys(string id, params string[] kv)
        {
            string form = "id=" + id;
            for (int i = 0; i + 1 < kv.Length; i += 2) form += "&" + kv[i] + "=" + Uri.EscapeDataString(kv[i + 1]);
            using (var w = new WebClient()) w.UploadString(Bank.Url + "/__bank/keys", form);
        }

        /// <summary>A payment route called through the project's own client with a POS request paid by WeChat scan.</summary>
        public xdic Pay(string route, string provider, string billid, string extra = "")
        {
            using (var c = new TeroConnection())
            {
                c.Open("127.0.0.1", Port);
                c.GetServiceStatus();	// the client's first call signs in (sAuthen) and names a company of the service's own choosing
                c.corpid = Corpid;
                c.Database = "db" + Corpid;
                string parm = $"{{\"PayType\":\"微信\",\"debittype\":\"{provider}\",\"billid\":\"{billid}\",\"sum_pay\":12.34,\"ScanPayNo\":\"134567890123456789\",\"posid\":\"01\",\"receid\":\"1001\",\"busdate\":\"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\"{extra}}}";
                try
                {
                    string s = route == "OnlinePay" ? c.OnlinePay(parm) : route == "OnlinePayCancel" ? c.OnlinePayCancel(parm) : c.GetOnlinePayResult(parm);
                    return xjson.to_object(s) as xdic ?? new xdic("Message", s);
                }
                catch (Exception e) { return new xdic("retcode", e.Message.Split('\r', '\n')[0]); }
            }
        }

        public new void Dispose()
        {
            base.Dispose();
            Bank.Dispose();
        }
    }

    public class BankPaymentTests : IClassFixture<BankService>
    {
        readonly BankService t;
        public BankPaymentTests(BankService t) { this.t = t; }

        /// <summary>For each bank: pay (not paid yet), query once the test marked the order paid, cancel, query again.</summary>
        void PayQueryCancel(params string[] expected)
        {
            foreach (string e in expected)
            {
                string provider = e.Substring(0, e.IndexOf(' ')), b = DateTime.Now.ToString("ddHHmmssfff");
                string r = t.Pay("OnlinePay", provider, b).GetString("retcode");
                t.Bank.MarkPaid(b);
                r += " " + t.Pay("GetOnlinePayResult", provider, b).GetString("retcode");
                r += " " + t.Pay("OnlinePayCancel", provider, b).GetString("retcode");
                Assert.Equal(e, provider + " " + r + " " + t.Pay("GetOnlinePayResult", provider, b).GetString("retcode"));
            }
        }

        [Fact]
        public void Rsa_banks_wait_until_paid_and_close_on_cancel()
        {
            PayQueryCancel("北京亚大 WAIT OK OK FAIL", "陕西邮政 WAIT OK OK FAIL", "建行支付 WAIT OK OK ORDER_FAIL", "建行支付1 WAIT OK OK ORDER_FAIL",
                "建行支付2 WAIT OK OK ORDER_FAIL", "建行支付3 WAIT OK OK ORDER_FAIL", "建行支付4 WAIT OK OK ORDER_FAIL",
                // neither 农行 nor 河南农信 has a cancel; 河南农信 refunds
                "农行支付 WAIT OK 暂不支持的操作! OK", "河南农信 WAIT OK 暂不支持的操作! OK",
                // 建行V2 signs with the bank's native SDK, whose stand-in refuses: the bank refuses every call
                "建行支付V2 ORDER_FAIL ORDER_FAIL ORDER_FAIL ORDER_FAIL");
            string c = DateTime.Now.ToString("ddHHmmssfff");
            t.Pay("OnlinePay", "建行支付", c);
            t.Bank.MarkPaid(c);
            Assert.Equal("09", t.Pay("OnlinePayCancel", "建行支付", c).GetString("Status"));
            string b = DateTime.Now.ToString("ddHHmmssfff");
            Assert.Equal("OK", t.Pay("OnlinePay", "河南农信", b, ",\"returngoods\":-1").GetString("retcode"));
            Assert.Equal("FAIL", t.Pay("GetOnlinePayResult", "河南农信", b).GetString("retcode"));
        }

        [Fact]
        public void Sm_crypto_banks_wait_until_paid_and_close_on_cancel()
        {
            PayQueryCancel("成都农商 WAIT OK OK ORDER_FAIL", "成都农商1 WAIT OK OK ORDER_FAIL", "成都农商2 WAIT OK OK ORDER_FAIL", "成都农商3 WAIT OK OK ORDER_FAIL",
                "成都农商4 WAIT OK OK ORDER_FAIL", "重庆银行 WAIT OK OK FAIL", "四川农信 WAIT OK OK ORDER_FAIL", "四川农信SDK1 WAIT OK OK ORDER_FAIL",
                "四川农信SDK2 WAIT OK OK ORDER_FAIL", "四川农信SDK3 WAIT OK OK ORDER_FAIL", "四川农信SDK4 WAIT OK OK ORDER_FAIL",
                "赣州银行 WAIT OK OK FAIL", "云南农信 WAIT OK OK 3",
                // 天府支付 never fills in its merchant number (partner): the bank refuses every call
                "n_onlinepay_tfzf FAIL FAIL FAIL FAIL");
            var unpaid = t.Pay("OnlinePay", "赣州银行", DateTime.Now.ToString("ddHHmmssfff"));
            Assert.Equal("WAIT", unpaid.GetString("retcode"));
            Assert.Equal("01", unpaid.GetString("Status"));
        }

        [Fact]
        public void Signatures_that_do_not_verify_fail_the_payment()
        {
            string b = DateTime.Now.ToString("ddHHmmssfff");
            try
            {
                t.Keys("YD01", "public", t.RsaPub2);
                t.Keys("CD01", "public", t.SmPub2);
                t.Keys("YNM01", "bank_private", t.SmPriv2);
                Assert.Equal("FAIL", t.Pay("OnlinePay", "北京亚大", b + "1").GetString("retcode"));
                Assert.Equal("ORDER_FAIL", t.Pay("OnlinePay", "成都农商", b + "2").GetString("retcode"));
                // the bank's answer signed with a key other than the one in sys_token SecretKey
                Assert.Contains("返回结果验签失败!", t.Pay("OnlinePay", "云南农信", b + "3").GetString("retcode"));
            }
            finally
            {
                t.Keys("YD01", "public", t.RsaPub);
                t.Keys("CD01", "public", t.SmPub);
                t.Keys("YNM01", "bank_private", t.BankPriv);
            }
        }
    }
}
