/*
 * Reads and writes integers and length-prefixed UTF-8 strings over one byte array, using a single
 * shared cursor. A writer wraps a given array at a fixed size, or starts from a capacity and grows
 * through ensure. Attach builds a reader over a slice by setting the cursor and Length. Every
 * write advances _position and raises Length to the furthest byte written. Every read is checked
 * against Length, so a reader never sees bytes past the attached range.
 */
using System;
using System.IO;
using System.Text;

namespace Gob
{
    /// <summary>
    /// 字节缓冲读写器：整数为小端，字符串为 7 位变长长度前缀 + UTF-8（空串即一个 0x00 字节）。
    /// 用 byte[] 构造时写入固定数组，用容量构造时自动扩容，Attach 则读取已有数据。
    /// </summary>
    public class BufferStream
    {
        /// <summary>
        /// Only the capacity constructor sets this. Streams made from an array or by Attach keep it
        /// false, so ensure never grows their buffer.
        /// </summary>
        readonly bool _expandable;
        int _position;

        /// <summary> 底层数组 </summary>
        public byte[] Buffer { get; private set; }

        /// <summary> 数据的结束位置（自数组开头计） </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Setting Position leaves Length alone and does no range check. Seeking back and rewriting
        /// keeps the later bytes counted in Length.
        /// </summary>
        public int Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary> 写入到固定数组 </summary>
        public BufferStream(byte[] buffer)
        {
            // Cursor and Length both start at 0, so writes fill the given array from its start and
            // fail once they pass its end.
            Buffer = buffer;
        }

        /// <summary> 写入到可扩容的数组 </summary>
        public BufferStream(int capacity)
        {
            Buffer = new byte[capacity];
            _expandable = true;
        }

        /// <summary> 读取整个数组 </summary>
        public static BufferStream Attach(byte[] buf)
            => Attach(buf, 0, buf.Length);

        /// <summary> 读取数组中的一段 </summary>
        public static BufferStream Attach(byte[] buf, int offset, int count)
            => new BufferStream(buf) { _position = offset, Length = offset + count };

        #region Write

        public void WriteByte(int value)
        {
            ensure(1);
            Buffer[_position++] = (byte)value;
            if (_position > Length) Length = _position;
        }

        void write(byte[] buffer, int offset, int count)
        {
            ensure(count);
            Array.Copy(buffer, offset, Buffer, _position, count);
            _position += count;
            if (_position > Length) Length = _position;
        }

        public void Write(short value)
            => write(BitConverter.GetBytes(value), 0, 2);

        public void Write(int value)
            => write(BitConverter.GetBytes(value), 0, 4);

        public void Write(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            uint len = (uint)bytes.Length;
            // The length goes out seven bits at a time, lowest group first, with the high bit set
            // on every byte but the last. For example, 300 (0x12C) becomes 0xAC then 0x02, while
            // lengths under 128 take a single byte.
            while (len >= 0x80)
            {
                WriteByte((int)(len | 0x80));
                len >>= 7;
            }
            WriteByte((int)len);
            write(bytes, 0, bytes.Length);
        }

        void ensure(int count)
        {
            if (!_expandable || _position + count <= Buffer.Length) return;

            // The new size is double the old one or exactly what is needed, whichever is larger.
            // With capacity 4, position 3 and a 4-byte write, that is max(8, 7) = 8. A capacity of
            // 0 still grows, because doubling gives 0 and the needed size wins. Only the first
            // Length bytes are copied across.
            var buf = new byte[Math.Max(Buffer.Length * 2, _position + count)];
            Array.Copy(Buffer, buf, Length);
            Buffer = buf;
        }

        #endregion

        #region Read

        /// <summary> 读取一个字节，已到结尾时返回 -1 </summary>
        public int ReadByte()
        {
            if (_position >= Length) return -1;
            return Buffer[_position++];
        }

        /// <summary>
        /// take advances the cursor first, and C# evaluates arguments left to right, so _position -
        /// 2 is the start of the two bytes just consumed. ReadInt32 works the same way with 4.
        /// </summary>
        public short ReadInt16()
            => BitConverter.ToInt16(take(2), _position - 2);

        public int ReadInt32()
            => BitConverter.ToInt32(take(4), _position - 4);

        public string ReadString()
        {
            int len = 0, shift = 0, b;
            do
            {
                b = ReadByte();
                if (b < 0) throw new EndOfStreamException();
                // This reverses Write(string). Reading 0xAC then 0x02 gives 0x2C | (2 << 7) = 300.
                // Running out of bytes inside the prefix throws instead of returning a partial
                // length.
                len |= (b & 0x7f) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);

            return Encoding.UTF8.GetString(take(len), _position - len, len);
        }

        byte[] take(int count)
        {
            // The check comes before the cursor moves, so a short read throws and leaves Position
            // where it was. On success it returns the whole backing array for the caller to index.
            if (_position + count > Length) throw new EndOfStreamException();
            _position += count;
            return Buffer;
        }

        #endregion
    }
}
