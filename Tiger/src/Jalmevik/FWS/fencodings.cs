/*
 * Stream and file codecs in three families: raw deflate via DeflateStream, single-entry zip
 * archives via DotNetZip, and the same zip protected by a password held in a static field that
 * init sets. Each family has a Stream form plus file and MemoryStream wrappers. The MemoryStream
 * wrappers rewind the input and empty the output before delegating. Archives written here hold one
 * entry named "0", and the unpacking side reads only the first entry.
 */
using System;
using System.IO;
using System.IO.Compression;
using Ionic.Zip;
using ZipFile = Ionic.Zip.ZipFile;

namespace Jalmevik.FWS
{
    public static class fencodings
    {
        public static void deflate_ms(MemoryStream msin, MemoryStream msout)
        {
            msin.Position = 0;
            msout.SetLength(0);
            // leaveOpen keeps msout usable afterwards. Disposing the DeflateStream flushes the
            // final compressed block, so msout is complete only after this block ends.
            using (var ds = new DeflateStream(msout, CompressionMode.Compress, true))
            {
                msin.CopyTo(ds);
            }
        }

        public static void deflate(string filein, string fileout)
        {

            using (var fsin = File.OpenRead(filein))
            using (var fsout = File.Create(fileout))
            using (var ds = new DeflateStream(fsout, CompressionMode.Compress, true))
            {
                fsin.CopyTo(ds);
            }
        }

        public static byte[] undeflate(byte[] array, int offset, int count)
        {
            using (var msin = new MemoryStream(array, offset, count))
            {
                // The wrapper covers only array[offset..offset+count), and undeflate(MemoryStream)
                // rewinds to the start of that slice.
                return fencodings.undeflate(msin);
            }
        }

        public static byte[] undeflate(MemoryStream msin)
        {
            using (var ms = new MemoryStream())
            {
                msin.Position = 0;
                // Without leaveOpen, finishing this DeflateStream also closes msin.
                using (var ds = new DeflateStream(msin, CompressionMode.Decompress))
                {
                    ds.CopyTo(ms);
                }
                return ms.ToArray();
            }
        }

        public static void undeflate(Stream sin, Stream sout)
        {
            // Reads from the current position of sin and closes sin when done; sout is left open.
            using (var ds = new DeflateStream(sin, CompressionMode.Decompress))
            {
                ds.CopyTo(sout);
            }
        }
        public static void undeflate(string filein, string fileout)
        {
            using (var fsin = File.OpenRead(filein))
            using (var fsout = File.Create(fileout))
            using (var ds = new DeflateStream(fsin, CompressionMode.Decompress, true))
            {
                ds.CopyTo(fsout);
            }
        }
        static string _ioniz1_password = string.Empty;
        /// <summary>
        /// Sets the shared password that both ioniz1 and unioniz1 use; a null argument selects a
        /// built-in default. Call it before either method so both sides agree.
        /// </summary>
        public static void init(string password = null)
        {
            _ioniz1_password = password ?? "<zip-password>";
        }
        public static void ioniz1(Stream sin, Stream sout)
        {
            using (ZipFile zipFile = new ZipFile())
            {
                zipFile.Password = (_ioniz1_password);
                // DotNetZip reads sin when Save runs, so the input must stay open until then,
                // which the enclosing using blocks ensure.
                zipFile.AddEntry("0", sin);
                zipFile.Save(sout);
            }
        }
        public static void ioniz1(string filein, string fileout)
        {
            using (Stream fsin = File.OpenRead(filein))
            using (Stream zipStream = File.Create(fileout))
            {
                ioniz1(fsin, zipStream);
            }
        }
        public static void ioniz1_ms(MemoryStream msin, MemoryStream msout)
        {
            msin.Position = 0;
            msout.SetLength(0);
            ioniz1(msin, msout);
        }


        public static void unioniz1(Stream sin, Stream sout)
        {
            using (ZipFile zipFile = ZipFile.Read(sin))
            {
                zipFile.Password = (_ioniz1_password);
                // Only the first entry is extracted; anything after it is ignored.
                ZipEntry zipEntry = zipFile[0];
                // Sizing sout first needs an output that supports SetLength, such as a
                // MemoryStream or FileStream.
                sout.SetLength(zipEntry.UncompressedSize);
                zipEntry.Extract(sout);
            }
        }
        public static void unioniz1(string filein, string fileout)
        {
            using (Stream fsin = File.OpenRead(filein))
            using (Stream zipStream = File.Create(fileout))
            {
                unioniz1(fsin, zipStream);
            }
        }
        public static void unioniz1_ms(MemoryStream msin, MemoryStream msout)
        {
            msin.Position = 0;
            msout.SetLength(0);
            unioniz1(msin, msout);
        }

        public static void zip1(System.IO.Stream sin, System.IO.Stream sout)
        {
            using (var zf = new Ionic.Zip.ZipFile())
            {
                zf.AddEntry("0", sin);
                zf.Save(sout);
            }
        }
        public static void zip1(string filein, string fileout)
        {
            using (Stream fsin = File.OpenRead(filein))
            using (Stream zipStream = File.Create(fileout))
            {
                zip1(fsin, zipStream);
            }
        }
        public static void zip1_ms(MemoryStream msin, MemoryStream msout)
        {
            msin.Position = 0;
            msout.SetLength(0);
            zip1(msin, msout);
        }
        public static void unzip1(Stream sin, Stream sout)
        {
            using (ZipFile zipFile = ZipFile.Read(sin))
            {
                ZipEntry zipEntry = zipFile[0];
                // File.OpenWrite in the file form does not truncate, so this SetLength is what
                // removes leftover bytes from a longer existing file.
                sout.SetLength(zipEntry.UncompressedSize);
                zipEntry.Extract(sout);
            }
        }
        public static void unzip1(string filein, string fileout)
        {
            using (Stream fsin = File.OpenRead(filein))
            using (Stream zipStream = File.OpenWrite(fileout))
            {
                unzip1(fsin, zipStream);
            }
        }



    }
}
