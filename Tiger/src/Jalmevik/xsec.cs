/*
 * Encrypts text with AES under a key built from a password string and returns base64url. It also
 * stores such encrypted strings as values under the SystemTrust key of HKEY_CLASSES_ROOT.
 * v3encrypt and v3decrypt build the same 16-byte key from the key string and use the same fixed
 * IV, so only the same key string reverses the encryption. setstore and getstore wrap them around
 * registry writes and reads.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Jalmevik
{
    /// <summary>
    /// 贵系统提供的加解密功能。
    /// </summary>
    /// <remarks>
    /// /// <para>v1.0 存储应用。</para>
    /// <para>v2.0 同时存储应用和数据，加密算法供明识码和对方解密使用。</para>
    /// <para>v3.0 采用 AES 算法加密。</para>
    /// </remarks>
    public static class xsec
    {
        /// <summary>
        /// Base bytes for the AES key and for the IV. Both are 16 bytes, the AES block size, and a
        /// 16-byte key selects AES-128.
        /// </summary>
        private static readonly byte[] __v3_key = new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private static readonly byte[] __v3_iv = new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        #region v3 加解密。
        /// <summary>
        /// 将加密规则加入到联网顾客的 hVipData.xField_v3 里。
        /// </summary>
        public static string v3encrypt(string text, string key)
        {
            byte[] hKEY = new byte[16];
            byte[] cKey = System.Text.Encoding.UTF8.GetBytes(key);

            // The first 16 UTF-8 bytes of key are XORed into the base bytes. Positions past the
            // end of a shorter key keep the base value, and extra bytes of a longer key are
            // ignored.
            for (int ix = 0; ix < 16; ix++)
            {
                if (cKey.Length > ix)
                {
                    hKEY[ix] = (byte)(__v3_key[ix] ^ cKey[ix]);
                }
                else
                {
                    hKEY[ix] = __v3_key[ix];
                }
            }

            // The IV is fixed, so the same text and key always give the same ciphertext.
            byte[] hIV = __v3_iv;
            byte[] data = Encoding.UTF8.GetBytes(text);

            // Aes.Create defaults to CBC mode with PKCS7 padding. Output is padded to the next
            // multiple of 16 bytes, with a full extra block when the length is already a multiple:
            // 5 bytes become 16, and 16 become 32.
            using (var aes = Aes.Create())
            {
                aes.Key = hKEY;
                aes.IV = hIV;
                using (var encryptor = aes.CreateEncryptor())
                {
                    var buff = encryptor.TransformFinalBlock(data, 0, data.Length);
                    return g.xapi.base64url_encode(buff);
                }
            }
        }

        /// <summary>
        /// 将加密规则加入到联网顾客的 hVipData.xField_v3 里。
        /// </summary>
        public static string v3decrypt(string text, string key)
        {
            byte[] hKEY = new byte[16];
            byte[] cKey = System.Text.Encoding.UTF8.GetBytes(key);

            for (int ix = 0; ix < 16; ix++)
            {
                if (cKey.Length > ix)
                {
                    hKEY[ix] = (byte)(__v3_key[ix] ^ cKey[ix]);
                }
                else
                {
                    hKEY[ix] = __v3_key[ix];
                }
            }

            byte[] hIV = __v3_iv;

            byte[] data = g.xapi.base64url_decode(text);

            using (var aes = Aes.Create())
            {
                aes.Key = hKEY;
                aes.IV = hIV;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var buff = decryptor.TransformFinalBlock(data, 0, data.Length);
                    return Encoding.UTF8.GetString(buff);
                }
            }
        }

        /// <summary>
        /// 保存数据。
        /// </summary>
        public static bool setstore(string name, string secret, string text)
        {
            // Encryption runs before the try block, so its exceptions reach the caller instead of
            // producing false.
            string data = v3encrypt(text, secret);

            try
            {
                // CreateSubKey opens or creates the key with write access; a null key or any
                // exception, such as denied access, gives false.
                using (var skey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey("SystemTrust", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (skey == null) return false;
                    skey.SetValue(name, data, Microsoft.Win32.RegistryValueKind.String);
                }
                return true;
            }
            catch
            {
                return false;
            }

        }

        public static string getstore(string name, string secret)
        {
            try
            {
                using (var skey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("SystemTrust"))
                {
                    if (skey == null) return null;
                    string t = skey.GetValue(name) as string;
                    if (t == null) return null;
                    // A missing key or value gives null, and so does any exception from reading or
                    // decrypting.
                    return v3decrypt(t, secret);
                }
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }
}
