/*
 * Checks OptionCarry and Zip against real files, each test working in fresh temp folders.
 * OptionCarry is written and read back, and a pre-existing tiger.ini must survive a Save. A
 * two-file folder is packed and unpacked, and its contents are compared.
 */
using System;
using System.IO;
using Jalmevik;
using Jalmevik.Forest;
using Xunit;

namespace Tiger.Tests
{
    public class ToolsTests
    {
        static string TempDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "tiger_t" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        [Fact]
        public void OptionCarry_writes_and_reads_back_an_ini()
        {
            string file = Path.Combine(TempDir(), "opt.ini");
            var o = new OptionCarry(file);
            o.SetString("Main", "ListenPort", "7295");
            o.SetString("Main", "Server", "127.0.0.1");
            o.Save();
            var back = new OptionCarry(file);
            // The key is read back as "listenport" after being written as "ListenPort", so this
            // needs key lookup to ignore case; the default 1 would fail the check.
            Assert.Equal(7295, back.GetInt32("Main", "listenport", 1));
            Assert.Equal("x", back.GetString("Main", "Missing", "x"));
        }

        [Fact]
        public void OptionCarry_does_not_overwrite_a_service_ini_unless_asked()
        {
            string file = Path.Combine(TempDir(), "tiger.ini");
            File.WriteAllText(file, "[Main]\r\nPort=1\r\n");
            var o = new OptionCarry(file);
            o.SetString("Main", "Port", "2");
            o.Save();
            // The file already existed with Port=1, and the test expects Save to leave it
            // unchanged.
            Assert.Equal("1", new OptionCarry(file).GetString("Main", "Port"));
        }

        [Fact]
        public void Zip_packs_a_folder_and_unpacks_it()
        {
            string src = TempDir(), dst = TempDir();
            File.WriteAllText(Path.Combine(src, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(src, "b.sql"), "select 1;");
            string zip = Path.Combine(TempDir(), "p.zip");
            // With TopDirectoryOnly, only a.txt and b.sql are packed, so Compress must return 2.
            Assert.Equal(2, Zip.Compress(src, zip, "", "", SearchOption.TopDirectoryOnly));
            Zip.Decompress(zip, dst);
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dst, "a.txt")));
            Assert.Equal("select 1;", File.ReadAllText(Path.Combine(dst, "b.sql")));
        }
    }
}
