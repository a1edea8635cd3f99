/*
 * Stores a payload behind a one-byte flag: 1 means the bytes that follow are Deflate-compressed,
 * and 0 means they are stored as given. WriteCompress takes the flag from DeflateCompress, which
 * keeps the compressed form only when it is no longer than the input. Strings are encoded first,
 * with UTF-8 by default. ReadCompress and DeflateDecompress read the flag and then everything up
 * to the end of the stream, so a compressed payload has to be the last thing in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.IO.Compression;

namespace Talderex.IO
{
    /// <summary>
    /// 表示二进制流中的压缩数据的方法。
    /// </summary>
    public abstract class SnowCompressStream : Stream
    {
        /// <summary>
        /// Decodes from the stream's current position, which must sit at the flag byte that
        /// WriteCompress wrote.
        /// </summary>
        public MemoryStream ReadCompress()
        {
            return DeflateDecompress(this);
        }

        public void WriteCompress(string text)
        {
            WriteCompress(Snow.DefaultEncoding.GetBytes(text));
        }

        public void WriteCompress(string text, Encoding encoding)
        {
            WriteCompress(encoding.GetBytes(text));
        }

        public void WriteCompress(byte[] bytes)
        {
            byte[] buffer;
            if (DeflateCompress(bytes, out buffer))
            {
                WriteByte(1);
                this.Write(buffer);
            }
            else
            {
                WriteByte(0);
                this.Write(buffer);
            }
        }

        public static bool DeflateCompress(string text, out byte[] buffer)
        {
            return DeflateCompress(Snow.DefaultEncoding.GetBytes(text), out buffer);
        }

        public static bool DeflateCompress(string text, Encoding encoding, out byte[] buffer)
        {
            return DeflateCompress(encoding.GetBytes(text), out buffer);
        }

        /// <summary>
        /// Disposing the DeflateStream before ToArray flushes its final block into the
        /// MemoryStream, and ToArray still works on a closed MemoryStream. When both lengths are
        /// equal, the compressed bytes are kept.
        /// </summary>
        public static bool DeflateCompress(byte[] bytes, out byte[] buffer)
        {
            byte[] compbuffer;
            using (MemoryStream ms = new MemoryStream())
            {
                using (Stream cs = new DeflateStream(ms, CompressionMode.Compress))
                {
                    cs.Write(bytes, 0, bytes.Length);
                }
                compbuffer = ms.ToArray();
            }
            if (compbuffer.Length <= bytes.Length)
            {
                buffer = compbuffer;
                return true;
            }
            else
            {
                buffer = bytes;
                return false;
            }
        }

        /// <summary>
        /// Reads from the current position. An empty stream, or a first byte other than 0 or 1,
        /// raises a plain Exception.
        /// </summary>
        public static MemoryStream DeflateDecompress(Stream s)
        {
            int first_byte = s.ReadByte();
            if (first_byte == -1)
                throw new Exception();
            if (first_byte != 0 && first_byte != 1)
                throw new Exception();

            byte[] nextbytes = s.Read();
            if (first_byte == 0)
            {
                // 无压缩。
                return new MemoryStream(nextbytes);
            }
            else
            {
                // 解压缩。
                MemoryStream ms = new MemoryStream();
                using (Stream m = new MemoryStream(nextbytes))
                using (Stream df = new DeflateStream(m, CompressionMode.Decompress))
                {
                    df.CopyTo(ms);
                }
                // The returned stream's position is at its start, as on the uncompressed path.
                ms.Position = 0;
                return ms;
            }
        }
    }
}
