/*
 * Builds an uppercase initial-letter code from mixed text. ASCII characters are uppercased and
 * kept, while other characters are encoded with code page 936. Each two-byte code is then matched
 * against the __start ranges to pick a letter from __letter. Characters that encode to one byte,
 * or whose code lies outside every range, add nothing.
 */
using System.Text;

namespace Jalmevik.Forest
{
    /// <summary>
    /// 汉字拼音首字母（简码）。按 GB2312 一级汉字的拼音分区取首字母，
    /// 英文字母转为大写，数字及其它单字节字符原样保留，不能识别的汉字（二级字库等）忽略。
    /// </summary>
    public static class CNSpell
    {
        static Encoding __gb2312 = null;

        // 各字母在 GB2312 一级汉字中的起始区位码（I、U、V 无汉字），最后一项为一级汉字结束位置
        static readonly int[] __start = { 0xB0A1, 0xB0C5, 0xB2C1, 0xB4EE, 0xB6EA, 0xB7A2, 0xB8C1, 0xB9FE, 0xBBF7, 0xBFA6, 0xC0AC, 0xC2E8, 0xC4C3, 0xC5B6, 0xC5BE, 0xC6DA, 0xC8BB, 0xC8F6, 0xCBFA, 0xCDDA, 0xCEF4, 0xD1B9, 0xD4D1, 0xD7FA };
        /// <summary>
        /// There are 23 letters and 24 starts. The extra last start is the upper bound, so the
        /// __start[i + 1] lookup stays in range.
        /// </summary>
        const string __letter = "ABCDEFGHJKLMNOPQRSTWXYZ";

        /// <summary>
        /// 取字符串的拼音首字母，如 "可口可乐500ml" 得 "KKKL500ML"
        /// </summary>
        public static string GetSpellCode(string as_text)
        {
            StringBuilder sb = new StringBuilder();
            if (string.IsNullOrEmpty(as_text)) return string.Empty;
            if (__gb2312 == null) __gb2312 = Encoding.GetEncoding(936);

            foreach (char c in as_text)
            {
                if (c < 0x80)
                {
                    sb.Append(char.ToUpper(c));
                    continue;
                }
                byte[] b = __gb2312.GetBytes(c.ToString());
                // Characters that come out as fewer than two bytes in this encoding are skipped.
                if (b.Length < 2) continue;
                // The two bytes form one big-endian number. For example, bytes 0xB0, 0xC5 give
                // 0xB0C5, which falls in [0xB0C5, 0xB2C1) at index 1 and appends 'B'.
                int code = b[0] * 256 + b[1];
                for (int i = 0; i < __letter.Length; i++)
                {
                    if (code >= __start[i] && code < __start[i + 1])
                    {
                        sb.Append(__letter[i]);
                        break;
                    }
                }
            }
            return sb.ToString();
        }
    }
}
