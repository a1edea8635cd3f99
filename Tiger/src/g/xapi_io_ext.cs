/*
 * Stream helpers for encoded text and exact-length reads. read keeps calling Read until the buffer
 * is full, and read_line reads single bytes so nothing past the line is consumed.
 */
using System;
using System.IO;
using System.Text;

namespace g
{
    /// <summary>
    /// 流的读写
    /// </summary>
    public static class xapi_io_ext
    {
        /// <summary>
        /// 以指定编码写入文本
        /// </summary>
        public static void write(this Stream s, string text, Encoding enc)
        {
            byte[] data = enc.GetBytes(text ?? string.Empty);
            s.Write(data, 0, data.Length);
        }

        /// <summary>
        /// 读满 buffer；流提前结束时抛 EndOfStreamException
        /// </summary>
        public static void read(this Stream s, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                // Read may return fewer bytes than asked for, hence the loop; 0 means the stream
                // ended early.
                int n = s.Read(buffer, offset, buffer.Length - offset);
                if (n <= 0) throw new EndOfStreamException();
                offset += n;
            }
        }

        /// <summary>
        /// 读一行（到 \n 为止，去掉行尾的 \r\n）；流已结束且没有读到内容时返回 null
        /// </summary>
        public static string read_line(this Stream s, Encoding enc)
        {
            MemoryStream ms = new MemoryStream();
            int b;
            while ((b = s.ReadByte()) != -1)
            {
                // Splitting on the byte before decoding works for UTF-8, because 0x0A never occurs
                // inside a multibyte sequence.
                if (b == '\n') break;
                ms.WriteByte((byte)b);
            }
            // An empty line returns "" and only end of stream with nothing read returns null; a
            // last line without '\n' is still returned.
            if (b == -1 && ms.Length == 0) return null;
            byte[] data = ms.ToArray();
            int len = data.Length;
            // Only one trailing '\r' is removed.
            if (len > 0 && data[len - 1] == '\r') len--;
            return enc.GetString(data, 0, len);
        }
    }
}
