/*
 * Unit tests for the Talderex helpers: the stream read/write extension methods,
 * SnowCompressStream's deflate, the named SnowLock, Log's level filter and Gtool. SnowLock and Log
 * keep static state shared across tests, so each test leaves that state as it found it.
 */
using System;
using System.IO;
using Talderex.IO;
using Talderex.Threading;
using Xunit;

namespace Talderex.Tests
{
    public class HelperTests
    {
        [Fact]
        public void Stream_helpers_round_trip()
        {
            // Each value is read back in the order it was written after rewinding, since the typed
            // reads depend on that order.
            var ms = new MemoryStream();
            ms.Write((short)-2);
            ms.Write(70000);
            ms.Write("héllo 你好");
            ms.Write(new byte[] { 1, 2 });
            ms.WriteLine("line1");
            // A line written raw with CRLF reads back without its terminator like the WriteLine
            // one; after both, ReadLine gives null and a typed read throws.
            ms.WriteRaw("line2\r\n");
            ms.Position = 0;
            Assert.Equal(-2, ms.ReadInt16());
            Assert.Equal(70000, ms.ReadInt32());
            Assert.Equal("héllo 你好", ms.ReadString());
            Assert.Equal(new byte[] { 1, 2 }, ms.Read());
            Assert.Equal("line1", ms.ReadLine());
            Assert.Equal("line2", ms.ReadLine());
            Assert.Null(ms.ReadLine());
            Assert.ThrowsAny<Exception>(() => ms.ReadInt32());   // end of stream
        }

        [Fact]
        public void Deflate_keeps_smaller_form()
        {
            byte[] buffer;
            // 1000 copies of 'x' compress well, so true is returned and the buffer is shorter than
            // the input.
            Assert.True(SnowCompressStream.DeflateCompress(new string('x', 1000), out buffer));
            Assert.True(buffer.Length < 1000);
            var packed = new MemoryStream();
            // The test puts a byte 1 ahead of the compressed data because DeflateDecompress reads
            // that leading byte first; a leading 2 on its own makes it throw.
            packed.WriteByte(1);
            packed.Write(buffer);
            packed.Position = 0;
            var unpacked = SnowCompressStream.DeflateDecompress(packed);
            Assert.Equal(new string('x', 1000), Snow.DefaultEncoding.GetString(unpacked.ToArray()));

            // A single byte does not get smaller, so false is returned and the buffer holds the
            // input unchanged.
            Assert.False(SnowCompressStream.DeflateCompress(new byte[] { 7 }, out buffer));
            Assert.Equal(new byte[] { 7 }, buffer);
            Assert.ThrowsAny<Exception>(() => SnowCompressStream.DeflateDecompress(new MemoryStream(new byte[] { 2 })));
        }

        [Fact]
        public void SnowLock_readers_share_writer_excludes()
        {
            // Two readers may hold "t1" at once; a writer is refused while any reader holds it,
            // and once a writer holds it both kinds of lock are refused.
            Assert.True(SnowLock.LockRead("t1"));
            Assert.True(SnowLock.LockRead("t1"));
            Assert.False(SnowLock.LockWrite("t1"));
            SnowLock.UnlockRead("t1");
            SnowLock.UnlockRead("t1");
            Assert.True(SnowLock.LockWrite("t1"));
            Assert.False(SnowLock.LockRead("t1"));
            Assert.False(SnowLock.LockWrite("t1"));
            SnowLock.UnlockWrite("t1");
            // Releasing a write lock that nobody holds throws SnowException, so "t1" ends the test
            // fully released.
            Assert.Throws<SnowException>(() => SnowLock.UnlockWrite("t1"));
        }

        [Fact]
        public void Log_writes_at_or_above_level()
        {
            // Console.Out and Log.WriteLevel are both static, so the finally block restores them
            // for the tests that follow.
            var old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                // With level L2, the L1 message is dropped and the L3 message is written; Print
                // writes the exception's message.
                Log.WriteLevel = LogLevel.L2;
                Log.Write(LogLevel.L1, "hidden");
                Log.Write(LogLevel.L3, "shown {0}", 1);
                Log.Print(new InvalidOperationException("boom"));
            }
            finally
            {
                Console.SetOut(old);
                Log.WriteLevel = LogLevel.L0;
            }
            var text = sw.ToString();
            Assert.DoesNotContain("hidden", text);
            Assert.Contains("shown 1", text);
            Assert.Contains("boom", text);
        }

        [Fact]
        public void Gtool_tells_dates_and_resolves_names()
        {
            Assert.True(Gtool.IsDateTime("2026-12-13 10:00:00"));
            Assert.False(Gtool.IsDateTime("2026-13-45"));
            // Names under .invalid never resolve, so the result is an empty string rather than an
            // exception.
            Assert.Equal(string.Empty, Gtool.GetIPAddressByName("no-such-host.invalid"));
            Assert.NotEqual(string.Empty, Gtool.GetIPAddressByName("localhost"));
        }
    }
}
