/*
 * Converts VIP account and card numbers between their plain digit form and a 24-digit encoded
 * form, generates 16-digit book and card numbers, and packs 24-digit strings into 16-byte card
 * blocks. Each encode and decode pair uses two reversible steps. One is an XOR with a Random
 * sequence whose seed comes from a prefix stored in the result. The other is the nibble shuffle
 * exchangeDigit, which undoes itself, and decoders apply both steps in reverse order. Generated
 * numbers end with a check digit from GetDigitChecksum, and blocks end with a byte sum from
 * getCodecChecksum. Most public methods first call VipDevice.CheckHashValue, so VipDevice.Value
 * must be set before they are used.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Elvatix
{
    #region Schema
    /// <summary>
    /// VIP 卡信息编解码工具。
    /// </summary>
    public static class ElvatixSchema
    {
        /// <summary>
        /// 编码卡外号。
        /// <para>(生成卡内号) 内部函数。</para>
        /// </summary>
        public static string EncodeVipNumber(string vipnum)
        {
            VipDevice.CheckHashValue();

            // Input must be 1 to 19 digits and parse to a nonzero ulong; 19 digits always fit in a
            // ulong, and rejecting zero keeps the number positive.
            ulong num = 0;
            if (!Regex.IsMatch(vipnum, @"^\d{1,19}$") ||
                !ulong.TryParse(vipnum, out num) ||
                num == 0)
                throw new ArgumentOutOfRangeException();

            // The result is 24 digits: '1', the two-digit input length, 20 digits of scrambled
            // value, and a check digit.
            StringBuilder sb = new StringBuilder(24);

            // 首位数字；隐含 vipnum 为正整数；只要不是 '0' 即可
            sb.Append("1");

            // 2 到 3 位数字 = length(vipnum)
            sb.Append(vipnum.Length.ToString("d2"));

            // 账号加密
            byte[] num_bytes = BitConverter.GetBytes(num);
            // The seed is the three-digit prefix read as an integer, e.g. input "12345" gives
            // prefix "105" and seed 105; decoding rebuilds the same Random sequence from the
            // stored prefix.
            Random rand = new Random(int.Parse(sb.ToString()));

            // XOR each of the eight little-endian bytes with the next Random value; the same seed
            // gives the same values again when decoding.
            for (int ix = 0; ix < num_bytes.Length; ix++) num_bytes[ix] ^= (byte)rand.Next(0, 256);
            // Shuffle nibbles within bytes 0-3 and within bytes 4-7 separately.
            for (int ix = 0; ix < num_bytes.Length; ix += 4) exchangeDigit(num_bytes, ix);

            // "d20" pads to 20 digits, the width of the largest ulong, so the scrambled value
            // always fills the same field.
            sb.Append(BitConverter.ToUInt64(num_bytes, 0).ToString("d20"));

            // 下一位，校验位
            sb.Append(ElvatixSchema.GetDigitChecksum(sb.ToString()));

            string numstr = sb.ToString();
            // The new string is checked against the same format and check-digit rule that the
            // decoders use.
            if (!IsValidVipCardBoneNumber(numstr)) throw new ArgumentException("发生内部错误，联系软件公司。(1,2)");
            return numstr;
        }

        /// <summary>
        /// 解码卡内号。
        /// <para>(得到卡外号) 内部函数。</para>
        /// </summary>
        public static string DecodeVipNumber(string bonenum)
        {
            VipDevice.CheckHashValue();

            // The length test and the leading '1' test are separate, so each failure carries its
            // own error code in the message.
            if (!Regex.IsMatch(bonenum, @"^\d{24}$")) throw new ArgumentException("无效卡内号(12003E01:" + bonenum + ")");
            if (!bonenum.StartsWith("1")) throw new ArgumentException("无效卡内号(12003E02:" + bonenum + ")");

            if (!IsValidVipCardBoneNumber(bonenum)) throw new ArgumentException("无效卡内号(12003E03:" + bonenum + ")");

            // 编码时的逆过程
            byte[] num_bytes = BitConverter.GetBytes(ulong.Parse(bonenum.Substring(3, 20)));
            // Steps run in reverse: shuffle first (exchangeDigit is its own inverse), then XOR
            // with the sequence seeded from the first three digits.
            for (int ix = 0; ix < num_bytes.Length; ix += 4) exchangeDigit(num_bytes, ix);
            Random rand = new Random(int.Parse(bonenum.Substring(0, 3)));
            for (int ix = 0; ix < num_bytes.Length; ix++) num_bytes[ix] ^= (byte)rand.Next(0, 256);
            ulong num = BitConverter.ToUInt64(num_bytes, 0);

            // Digits 1-2 hold the original length, so leading zeros come back: "007" is encoded
            // from 7 with length 3 and decodes via "d3" to "007".
            return num.ToString("d" + int.Parse(bonenum.Substring(1, 2)).ToString());
        }

        /// <summary>
        /// 生成 16 位数字
        /// </summary>
        public static string NewDigit16()
        {
            // Built as '2', four digits of days since a fixed reference date, two five-digit
            // values from a new GUID, and a check digit: 16 digits in total.
            StringBuilder sb = new StringBuilder(16);

            // 1位类型
            sb.Append("2");

            // 4位账本编号; 与一个固定日期之差。
            DateTime now = DateTime.Now;
            TimeSpan span = now - new DateTime(2010, 7, 22);
            // "d4" pads with leading zeros, so a span of 42 days becomes "0042".
            sb.Append(span.Days.ToString("d4"));

            // 10位卡Id；两个5位数。
            byte[] seed = Guid.NewGuid().ToByteArray();
            // Bytes 2-3 and bytes 9-10 of the GUID each give a ushort; the largest ushort, 65535,
            // has five digits, so "d5" always yields exactly five.
            ushort ushort_val = BitConverter.ToUInt16(seed, 2);
            sb.Append(ushort_val.ToString("d5"));
            ushort ushort_last = BitConverter.ToUInt16(seed, 9);
            sb.Append(ushort_last.ToString("d5"));

            // 1位校验码
            sb.Append(ElvatixSchema.GetDigitChecksum(sb.ToString()));

            string booknum = sb.ToString();
            return booknum;
        }

        /// <summary>
        /// 创建VIP账本编号。
        /// </summary>
        public static string NewVipBookNumber()
        {
            VipDevice.CheckHashValue();

            // NewDigit16 starts with '2', which IsValidVipBookNumber accepts along with '1'.
            string booknum = NewDigit16();
            if (!IsValidVipBookNumber(booknum))
                throw new ArgumentException("发生内部错误，联系软件公司。(1,1)");
            return booknum;
        }

        /// <summary>
        /// 验证账本编号是否有效。
        /// </summary>
        public static bool IsValidVipBookNumber(string booknum)
        {
            // 格式错误
            if (!Regex.IsMatch(booknum, @"^(1|2)\d{15}$")) return false;
            // 校验不过
            char checksum = GetDigitChecksum(booknum.Substring(0, 15));
            // The check digit covers the first 15 digits and must equal the 16th.
            return checksum == booknum[15];
        }

        /// <summary>
        /// 创建卡内密码明文。
        /// <para>(生成加密的卡内密码) 内部函数。</para>
        /// </summary>
        public static string NewVipCardBoneNumber(string facenum)
        {
            VipDevice.CheckHashValue();

            ulong num = 0;
            // 隐含数字仅有0..9
            if (!Regex.IsMatch(facenum, @"^\d{1,19}$") ||
                !ulong.TryParse(facenum, out num) ||
                num == 0)
                throw new ArgumentOutOfRangeException();

            // Uses the same steps and layout as EncodeVipNumber, so DecodeVipNumber and
            // GetVipCardFaceNumber can read its results.
            StringBuilder sb = new StringBuilder(24);

            // 首位数字；隐含 vipnum 为正整数；只要不是 '0' 即可
            sb.Append("1");

            // 2 到 3 位数字 = length(vipnum)
            sb.Append(facenum.Length.ToString("d2"));

            // 卡号加密
            byte[] num_bytes = BitConverter.GetBytes(num);
            Random rand = new Random(int.Parse(sb.ToString())); // 用卡面卡号编码头作随机数种子

            for (int ix = 0; ix < num_bytes.Length; ix++) num_bytes[ix] ^= (byte)rand.Next(0, 256); // 随机异或
            for (int ix = 0; ix < num_bytes.Length; ix += 4) exchangeDigit(num_bytes, ix);          // 4位翻转

            sb.Append(BitConverter.ToUInt64(num_bytes, 0).ToString("d20")); // 加密的卡号数字化

            // 下一位，校验位
            sb.Append(ElvatixSchema.GetDigitChecksum(sb.ToString()));

            string numstr = sb.ToString();
            if (!IsValidVipCardBoneNumber(numstr)) throw new ArgumentException("发生内部错误，联系软件公司。(1,2)");

            return numstr;
        }

        /// <summary>
        /// 验证卡内号是否有效。
        /// <para>该函数不会验证卡内号的卡面信息。</para>
        /// </summary>
        public static bool IsValidVipCardBoneNumber(string bonenum)
        {
            // 格式错误
            if (!Regex.IsMatch(bonenum, @"^1\d{23}$")) return false;
            // 校验不过
            char checksum = GetDigitChecksum(bonenum.Substring(0, 23));
            return checksum == bonenum[23];
        }

        /// <summary>
        /// 从卡内号得到卡面信息。
        /// <para>解码卡内密码为明文，以得到 卡号。</para>
        /// </summary>
        public static string GetVipCardFaceNumber(string bonenum)
        {
            VipDevice.CheckHashValue();

            // 校验位不存在，长度不对；首位不是 '1'
            if (!Regex.IsMatch(bonenum, @"^\d{24}$") ||
                !bonenum.StartsWith("1"))
                throw new ArgumentOutOfRangeException();

            if (!IsValidVipCardBoneNumber(bonenum)) throw new ArgumentException("无效卡内号");

            // 编码时的逆过程
            byte[] num_bytes = BitConverter.GetBytes(ulong.Parse(bonenum.Substring(3, 20)));
            // Same reverse steps as DecodeVipNumber.
            for (int ix = 0; ix < num_bytes.Length; ix += 4) exchangeDigit(num_bytes, ix);
            Random rand = new Random(int.Parse(bonenum.Substring(0, 3)));
            for (int ix = 0; ix < num_bytes.Length; ix++) num_bytes[ix] ^= (byte)rand.Next(0, 256);
            ulong num = BitConverter.ToUInt64(num_bytes, 0);

            return num.ToString("d" + int.Parse(bonenum.Substring(1, 2)).ToString());
        }

        /// <summary>
        /// 得到 M1 S5 schema 加密区使用的 A 密钥值 (6 byte)。
        /// </summary>
        public static byte[] GetM1S5SchemaKeyA()
        {
            VipDevice.CheckHashValue();

            // 减少各种表现形式的一致性，隐藏设计，不可反查。
            byte[] x = new byte[6] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // Each of the six bytes is XORed with 0xA1 plus its index; a byte loop counter is
            // enough for six entries.
            for (byte ix = 0; ix < x.Length; ix++)
            {
                x[ix] ^= (byte)(0xA1 + ix);
            }
            return x;
        }

        /// <summary>
        /// 得到 M1 S5 schema 加密区使用的 B 密钥值 (6 byte)。
        /// </summary>
        public static byte[] GetM1S5SchemaKeyB()
        {
            VipDevice.CheckHashValue();

            // 减少各种表现形式的一致性，隐藏设计，不可反查。
            byte[] x = new byte[6] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            // Same scheme as GetM1S5SchemaKeyA, with 0xB1 as the base.
            for (byte ix = 0; ix < x.Length; ix++)
            {
                x[ix] ^= (byte)(0xB1 + ix);
            }
            return x;
        }

        /// <summary>
        /// M1 S5 schema 加密编码函数。
        /// </summary>
        public static byte[] EncodeM1S5Block(string data)
        {
            VipDevice.CheckHashValue();

            // Exactly 24 characters are required, because two digits pack into each of the 12 data
            // bytes.
            if (!(data.Length == 24)) throw new ArgumentOutOfRangeException();
            byte[] datanumbyte = System.Text.Encoding.Default.GetBytes(data);
            byte[] datacode = new byte[12];

            // 将 0<ASCII'9' 和 '0'==ASCII 的 0<BIN<9 混合
            for (int ix = 0; ix < datanumbyte.Length; ix++)
            {
                // Even positions fill the high nibble and odd positions add the low nibble, so
                // "12" becomes 0x12 (packed BCD).
                if (ix % 2 == 0)
                {
                    datacode[ix / 2] = (byte)((datanumbyte[ix] - 0x30) << 4);
                }
                else
                {
                    datacode[ix / 2] += (byte)(datanumbyte[ix] - 0x30);
                }
            }

            // 异或区 Checksum：为了与 FF(失效卡) 区别，结果不能等于 0。
            int xorsum = 0;

            // 置乱加密
            for (int ix = 0; ix < datacode.Length; ix += 4)
            {
                // The seed is read from the group's four bytes before exchangeDigit rearranges
                // them, and only the XOR of the three Random values is kept.
                int rndseed = BitConverter.ToInt32(datacode, ix);
                Random rnd = new Random(rndseed); // 密钥区在数据区之前完成计算
                // rnd.Next(0 到 65536 是左边开区间; 除了全，但考虑到 Checksum 为0的不可辨识问题。
                xorsum ^= rnd.Next(0, 65536);
                exchangeDigit(datacode, ix);
            }

            // The 16-byte block holds the flag byte 0x80, two mask bytes, 12 data bytes and a
            // checksum byte.
            byte[] x = new byte[16];
            // 标志保护，与 restore 卡区分。
            // 最高位为 '1' 为有效卡。
            x[0] = 0x80;
            // 异或区
            byte[] xors = BitConverter.GetBytes((Int16)(xorsum));
            // The low 16 bits of xorsum go into bytes 1-2 in little-endian order, which is where
            // DecodeM1S5Block reads the mask back.
            xors.CopyTo(x, 1);
            // 加密区异或保护
            for (int ix = 0; ix < datacode.Length; ix += 2)
            {
                // Even data bytes are XORed with the first mask byte and odd data bytes with the
                // second.
                datacode[ix] = (byte)(datacode[ix] ^ xors[0]);
                datacode[ix + 1] = (byte)(datacode[ix + 1] ^ xors[1]);
            }
            datacode.CopyTo(x, 3);
            // 校验区，以上异或结果的加权和。
            x[15] = getCodecChecksum(x);

            return x;
        }

        /// <summary>
        /// M1 S5 schema 加密解码函数。
        /// </summary>
        public static string DecodeM1S5Block(byte[] data)
        {
            VipDevice.CheckHashValue();

            // An all-zero block decodes to an empty string instead of raising an error.
            bool is_null = true;
            for (int ix = 0; ix < data.Length; ix++)
            {
                if (data[ix] != (byte)0)
                {
                    is_null = false;
                    break;
                }
            }
            if (is_null) return string.Empty;
            // Any nonzero block must carry the 0x80 flag and a matching checksum byte.
            if (!(data[0] == 0x80)) throw new ArgumentOutOfRangeException();
            if (!(data[15] == getCodecChecksum(data))) throw new ArgumentException("校验错误");

            // 保护区
            byte[] x = new byte[2];
            // Bytes 1-2 hold the mask written by EncodeM1S5Block; because the mask is stored,
            // decoding never repeats the Random step.
            Array.Copy(data, 1, x, 0, x.Length);
            // 数据区
            byte[] datacode = new byte[12];
            Array.Copy(data, 3, datacode, 0, datacode.Length);

            // 异或保护的解码
            for (int ix = 0; ix < datacode.Length; ix += 2)
            {
                // XOR with the same mask bytes restores the shuffled data.
                datacode[ix] = (byte)(datacode[ix] ^ x[0]);
                datacode[ix + 1] = (byte)(datacode[ix + 1] ^ x[1]);
            }

            // 置乱加密的解码
            for (int ix = 0; ix < datacode.Length; ix += 4)
            {
                // exchangeDigit undoes itself, so the same call restores the original byte order.
                exchangeDigit(datacode, ix);
            }
            byte[] datanumbyte = new byte[24];
            for (int ix = 0; ix < datanumbyte.Length; ix++)
            {
                // Each byte splits back into two ASCII digits, high nibble first: 0x12 gives "12".
                datanumbyte[ix] = (byte)(0x30 + (ix % 2 == 0 ? datacode[ix / 2] >> 4 : datacode[ix / 2] & 0x0F));
            }
            string code = System.Text.Encoding.Default.GetString(datanumbyte);
            return code;
        }

        /// <summary>
        /// 交换 number 32位的相邻4位（顺序为 76543210）。
        /// </summary>
        private static void exchangeDigit(byte[] numbytes, int startindex)
        {
            // Splits four bytes into eight nibbles, high nibble first. It then swaps bytes 0 and 3
            // with their nibbles reversed and swaps bytes 1 and 2, so 12 34 56 78 becomes 87 56 34
            // 21. Applying it twice returns the original bytes, and the decoders rely on this.
            byte[] digits = new byte[8];
            // 分离
            for (int ix = 0; ix < digits.Length; ix++) digits[ix] = ix % 2 == 0 ? (byte)(numbytes[startindex + ix / 2] >> 4) : (byte)(numbytes[startindex + ix / 2] & 0x0F);
            // 重组
            numbytes[startindex] = (byte)(digits[7] << 4); numbytes[startindex] += digits[6];
            numbytes[startindex + 1] = (byte)(digits[4] << 4); numbytes[startindex + 1] += digits[5];
            numbytes[startindex + 2] = (byte)(digits[2] << 4); numbytes[startindex + 2] += digits[3];
            numbytes[startindex + 3] = (byte)(digits[1] << 4); numbytes[startindex + 3] += digits[0];
        }

        /// <summary>
        /// 计算一个数字串的校验码。
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public static char GetDigitChecksum(string num)
        {
            // 隐含数字，实际上只有0..9
            if (!Regex.IsMatch(num, @"^\d+$")) throw new Exception(@"无效号码: " + num);

            // Each digit's value is its encoded byte minus 0x30.
            byte[] numbyte = Encoding.Default.GetBytes(num);
            int csuml = 0;
            // Digits at even positions count twice, and the sum modulo 10 is the check digit:
            // "123" gives 1*2+2+3*2=10, so '0'.
            for (int ix = 0; ix < numbyte.Length; ix++) csuml += ((int)numbyte[ix] - 0x30) * (ix % 2 == 0 ? 2 : 1);

            csuml %= 10;
            return csuml.ToString()[0];
        }

        /// <summary>
        /// Weighted sum of bytes 0-14 with even positions doubled, cut to its low eight bits; byte
        /// 15 is left out because it holds the result.
        /// </summary>
        private static byte getCodecChecksum(byte[] data)
        {
            int csuml = 0;
            for (int ix = 0; ix < 15; ix++)
                csuml += ((int)data[ix]) * (ix % 2 == 0 ? 2 : 1);
            return (byte)csuml;
        }
    }
    #endregion
}
