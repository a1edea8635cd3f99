/*
 * Wraps a stream in a zip archive holding a single entry, using SharpZipLib. Compress copies all
 * of sin into an entry named "0" and writes the zip to sout. Decompress reads the first entry of
 * sin back into sout. A non-empty password given at construction is applied in both directions, so
 * both sides must use the same password.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace Jalmevik.Forest {
    public class CCSharp : g.ContentCompress {
        private string __password;
        private const string __default_password = "<zip-password>";
        public static g.ContentCompress sharp1 { get; } = new CCSharp();
        public static g.ContentCompress sharp1p { get; } = new CCSharp("<zip-password>");
        public CCSharp() : this(string.Empty) {
        }
        public CCSharp(string password) {
            __password = password ?? string.Empty;
        }
        public override void Compress(Stream sin, Stream sout) {
            using (ZipOutputStream zout = new ZipOutputStream(sout)) {
                // sout stays open after the zip stream is disposed, so the caller can still rewind
                // or read it.
                zout.IsStreamOwner = false;
                if (__password.Length > 0) {
                    zout.Password = __password;
                }
                ZipEntry ze = new ZipEntry("0");
                zout.PutNextEntry(ze);
                sin.CopyTo(zout);
            }
            return;
        }
        public override void Decompress(Stream sin, Stream sout) {
            using (ZipInputStream zin = new ZipInputStream(sin)) {
                if (__password.Length > 0) {
                    zin.Password = __password;
                }
                zin.GetNextEntry();
                zin.CopyTo(sout);
            }
            return;
        }
    }
}
