/*
 * Static entry points for card numbers that forward to ElvatixSchema, plus password hashing done
 * here.
 */
using System;
using System.Text;
using Jalmevik;

namespace Elvatix
{
    /// <summary>
    /// 代表一个卡片应具有的特性。
    /// </summary>
    public class VipCard
    {
        /// <summary>
        /// 返回一个表示账簿编号的字符串。
        /// </summary>
        /// <returns>表示账簿编号的字符串。</returns>
        public static string NewCardId()
        {
            // Unlike ElvatixSchema.NewVipBookNumber, this returns NewDigit16 directly, without the
            // VipDevice.Value check or format validation.
            return ElvatixSchema.NewDigit16();
        }

        /// <summary>
        /// 编码卡外号。
        /// <para>(生成卡内号)</para>
        /// </summary>
        public static string EncodeVipNumber(string cardid)
        {
            // Throws whatever ElvatixSchema.EncodeVipNumber throws, including when VipDevice.Value
            // is not set.
            return ElvatixSchema.EncodeVipNumber(cardid);
        }

        /// <summary>
        /// 解码卡内号。
        /// <para>(得到卡外号)</para>
        /// </summary>
        public static string DecodeVipNumber(string bonenum)
        {
            return ElvatixSchema.DecodeVipNumber(bonenum);
        }

        /// <summary>
        /// 编码卡密码。
        /// <para>(生成加密的卡内密码)</para>
        /// </summary>
        public static string EncodePassword(string password)
        {
            // The password is wrapped in '+' on both sides before UTF-8 encoding, so "abc" is
            // hashed as "+abc+".
            byte[] passmd5 = Encoding.UTF8.GetBytes("+" + password + "+");
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] result = md5.ComputeHash(passmd5);
            // BitConverter.ToString gives uppercase hex pairs joined by '-', e.g. "9F-0A".
            // Lowering the case and removing the dashes gives a 32-character lowercase hex string
            // for the 16-byte MD5 hash.
            return BitConverter.ToString(result).ToLower().Replace("-", "");
        }

        /// <summary>
        /// 创建卡内号。
        /// <para>(生成加密的卡内密码)</para>
        /// </summary>
        public static string NewCardBoneNumber(string facenum)
        {
            return ElvatixSchema.NewVipCardBoneNumber(facenum);
        }

        /// <summary>
        /// 从卡内号得到卡面信息。
        /// <para>解码卡内密码为明文，以得到 卡号。</para>
        /// </summary>
        public static string GetCardFaceNumber(string bonenum)
        {
            return ElvatixSchema.GetVipCardFaceNumber(bonenum);
        }
    }
}
