/*
 * Extension methods that read and write a simple binary format on any Stream: integers in
 * BitConverter's machine byte order, strings and byte arrays behind a 4-byte Int32 length prefix,
 * and newline-terminated text lines. Each reader has a matching writer: Write(string) and
 * Write(byte[]) emit the prefix that ReadString() and Read() consume, WriteRaw sends bytes with no
 * prefix, and WriteLine appends a "\n" that ReadLine accepts. Fixed-size reads go through
 * Read(Stream, byte[]), which loops until the buffer is full and throws if the stream ends first.
 */
using System.Data;

namespace System
{
    public static class SnowStreamExtensions
    {
        /// <summary>
        /// Default ReadLine buffer size in bytes; a longer line comes back in pieces of this size.
        /// </summary>
        const int max_line_length = 4096;
        // reading 
        public static byte[] Read(this System.IO.Stream s)
        {
            // A negative prefix is rejected by Read(s, int) with ArgumentOutOfRangeException.
            var l = ReadInt32(s);
            return Read(s, l);
        }

        public static byte[] Read(this System.IO.Stream s, int bytelen)
        {
            if (bytelen < 0) throw new ArgumentOutOfRangeException("bytelen");
            // A zero length returns an empty array without touching the stream.
            if (bytelen == 0) return new byte[0];

            return ReadBlock(s, bytelen);
        }

        // reads exactly bytelen bytes, growing the result only as data actually arrives.
        private static byte[] ReadBlock(System.IO.Stream s, int bytelen)
        {
            const int chunk_size = 81920;
            if (bytelen < 0) throw new ArgumentOutOfRangeException("bytelen");
            // Lengths up to 81920 are read straight into an exact-size array; larger ones grow a
            // MemoryStream chunk by chunk, so memory is committed only as data arrives. For 200000
            // bytes the reads ask for 81920, 81920 and 36160, and a short read simply continues
            // the loop.
            if (bytelen <= chunk_size)
            {
                byte[] small = new byte[bytelen];
                Read(s, small);
                return small;
            }

            using (var ms = new System.IO.MemoryStream())
            {
                byte[] chunk = new byte[chunk_size];
                int remaining = bytelen;
                while (remaining > 0)
                {
                    int tmp = s.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    // A read of 0 means the stream ended before bytelen bytes arrived; the partial
                    // data is discarded.
                    if (tmp == 0) throw new Exception();

                    ms.Write(chunk, 0, tmp);
                    remaining -= tmp;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Example: with a 4-byte buffer and a stream that delivers 1 byte and then 3, offset goes
        /// 0, 1, 4 and the loop stops; an empty buffer returns at once.
        /// </summary>
        public static void Read(this System.IO.Stream s, byte[] buffer)
        {
            int bytelen = buffer.Length;
            int offset = 0; // destination array index.
            int tmp = 0;
            // keep reading until the whole buffer is filled.
            while (!(offset == bytelen))
            {
                tmp = s.Read(buffer, offset, bytelen - offset);
                if (tmp == 0) throw new Exception();

                offset += tmp;
            }
        }

        public static short ReadInt16(this System.IO.Stream s)
        {
            byte[] result = new byte[2];
            Read(s, result);
            // BitConverter decodes in the machine's byte order, so the writer must use the same
            // order, as Write(short) and Write(int) do.
            return BitConverter.ToInt16(result, 0);
        }


        public static int ReadInt32(this System.IO.Stream s)
        {
            byte[] result = new byte[4];
            Read(s, result);
            return BitConverter.ToInt32(result, 0);
        }

        public static string ReadString(this System.IO.Stream s)
        {
            var l = ReadInt32(s);
            // The prefix counts encoded bytes, not characters.
            return ReadString(s, Snow.DefaultEncoding, l);
        }

        public static string ReadString(this System.IO.Stream s, int bytelen)
        {
            return ReadString(s, Snow.DefaultEncoding, bytelen);
        }

        public static string ReadString(this System.IO.Stream s, System.Text.Encoding encoding)
        {
            var l = ReadInt32(s);
            return ReadString(s, encoding, l);
        }

        public static string ReadString(this System.IO.Stream s, System.Text.Encoding encoding, int bytelen)
        {
            if (bytelen < 0) throw new ArgumentOutOfRangeException("bytelen");
            // An empty string written by Write reads back as "" rather than null.
            if (bytelen == 0) return string.Empty;

            byte[] result = ReadBlock(s, bytelen);
            return encoding.GetString(result);
        }

        public static string ReadLine(this System.IO.Stream s)
        {
            return ReadLine(s, Snow.DefaultEncoding, max_line_length);
        }

        public static string ReadLine(this System.IO.Stream s, System.Text.Encoding encoding)
        {
            return ReadLine(s, encoding, max_line_length);
        }

        /// <summary>
        /// Reads one byte at a time, so nothing past the line end is consumed. Returns null only
        /// when the stream ends before any byte; "\n", "\r\n" and a "\r" at end of stream end the
        /// line and are left out, while a "\r" followed by another byte is kept, so "a\rb\n" yields
        /// "a\rb".
        /// </summary>
        public static string ReadLine(this System.IO.Stream s, System.Text.Encoding encoding, int buffersize)
        {
            byte[] buffer = new byte[buffersize];
            int i = 0;
            while (i < buffer.Length)
            {
                int c = s.ReadByte();
                if (c == -1 && i == 0)
                    return null;
                if (c == -1)
                    break;
                if (c == '\n')
                {
                    break;
                }
                if (c == '\r')
                {
                    c = s.ReadByte();
                    if (c == -1 || c == '\n')
                    {
                        break;
                    }
                    else
                    {
                        // Only when two slots remain are the 13 and the next byte both stored;
                        // otherwise the 13 is dropped. With buffersize 4 and input "abc\rd", i is
                        // 3, so only 'd' is stored and the result is "abcd".
                        if (i + 1 < buffer.Length)
                        {
                            buffer[i++] = 13;
                        }
                    }
                }
                buffer[i++] = (byte)c;
            }
            return encoding.GetString(buffer, 0, i);
        }

        // writing 
        public static void Write(this System.IO.Stream s, short value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            s.Write(bytes, 0, 2);
        }

        public static void Write(this System.IO.Stream s, int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            s.Write(bytes, 0, 4);
        }
        
        public static void Write(this System.IO.Stream s, string value)
        {
            Write(s, Snow.DefaultEncoding, value);
        }

        /// <summary>
        /// A call with only a string binds to Write(string), because the normal form wins over the
        /// params expansion, so braces in plain text are not parsed as format items.
        /// </summary>
        public static void Write(this System.IO.Stream s, string format, params object[] args)
        {
            Write(s, Snow.DefaultEncoding, string.Format(format, args));
        }

        public static void Write(this System.IO.Stream s, System.Text.Encoding encoding, string value)
        {
            var bytes = encoding.GetBytes(value);
            // The prefix is the encoded byte count, not the string length: "é" in UTF-8 writes a
            // prefix of 2.
            Write(s, bytes.Length);
            s.Write(bytes, 0, bytes.Length);
        }

        public static void Write(this System.IO.Stream s, System.Text.Encoding encoding, string format, params object[] args)
        {
            Write(s, encoding, string.Format(format, args));
        }

        public static void Write(this System.IO.Stream s, byte[] buffer)
        {
            Write(s, buffer.Length);
            s.Write(buffer, 0, buffer.Length);
        }


        /// <summary>
        /// No prefix is written, so the reader must know the length or rely on a line terminator.
        /// </summary>
        public static void WriteRaw(this System.IO.Stream s, string value)
        {
            WriteRaw(s, Snow.DefaultEncoding, value);
        }

        public static void WriteRaw(this System.IO.Stream s, string format, params object[] args)
        {
            WriteRaw(s, Snow.DefaultEncoding, string.Format(format, args));
        }
        
        public static void WriteRaw(this System.IO.Stream s, System.Text.Encoding encoding, string value)
        {
            var bytes = encoding.GetBytes(value);
            s.Write(bytes, 0, bytes.Length);
        }

        public static void WriteRaw(this System.IO.Stream s, System.Text.Encoding encoding, string format, params object[] args)
        {
            WriteRaw(s, encoding, string.Format(format, args));
        }

        public static void WriteRaw(this System.IO.Stream s, byte[] buffer)
        {
            s.Write(buffer, 0, buffer.Length);
        }

        public static void WriteLine(this System.IO.Stream s)
        {
            // Only "\n" is written, never "\r\n".
            WriteRaw(s, Snow.DefaultEncoding, "\n");
        }

        public static void WriteLine(this System.IO.Stream s, System.Text.Encoding encoding)
        {
            WriteRaw(s, encoding, "\n");
        }

        public static void WriteLine(this System.IO.Stream s, string value)
        {
            WriteLine(s, Snow.DefaultEncoding, value);
        }

        public static void WriteLine(this System.IO.Stream s, string format, params object[] args)
        {
            WriteLine(s, Snow.DefaultEncoding, string.Format(format, args));
        }

        public static void WriteLine(this System.IO.Stream s, System.Text.Encoding encoding, string value)
        {
            WriteRaw(s, encoding, value);
            WriteRaw(s, encoding, "\n");
        }

        public static void WriteLine(this System.IO.Stream s, System.Text.Encoding encoding, string format, params object[] args)
        {
            WriteLine(s, encoding, string.Format(format, args));
        }

        /// <summary>
        /// The cast keeps the low 8 bits in an unchecked context, so 300 is written as 44.
        /// </summary>
        public static void WriteByte(this System.IO.Stream s, int value)
        {
            s.WriteByte((byte)value);
        }

        public static void SaveAs(this System.IO.MemoryStream ms, string filename)
        {
            // ToArray takes the whole contents regardless of Position, and WriteAllBytes
            // overwrites an existing file.
            System.IO.File.WriteAllBytes(filename, ms.ToArray());
        }
    }
}
