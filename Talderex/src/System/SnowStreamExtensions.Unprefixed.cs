/*
 * Extension methods that read a stream's remaining bytes into an array and write a whole array.
 */
using System.IO;

namespace System
{
    public static partial class SnowStreamExtensions
    {
        public static byte[] Read(this Stream stream)
        {
            MemoryStream m = new MemoryStream();
            stream.CopyTo(m);
            return m.ToArray();
        }

        public static void Write(this Stream stream, byte[] buffer)
        {
            stream.Write(buffer, 0, buffer.Length);
        }
    }
}
