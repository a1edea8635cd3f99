/*
 * Builds and extracts zip archives with DotNetZip and offers raw Deflate helpers that work on
 * streams. The string-based Compress turns one path, or a semicolon-separated mix of files and
 * directories with optional wildcard patterns, into a file list. The list-based Compress writes
 * that list to a fresh archive and returns how many files were added. Decompress extracts
 * everything into a folder. The Deflate helpers leave the streams they are given open.
 */
using g;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jalmevik.Forest
{
    public class Zip
    {
        public static int Compress(string sourcename, string archivename)
        {
            return Compress(sourcename, archivename, "");
        }
        public static int Compress(string sourcename, string archivename, string password)
        {
            return Compress(sourcename, archivename, password, "", SearchOption.AllDirectories);
        }
        /// <summary>
        /// ao decides whether directory parts are searched recursively; zipOption is passed
        /// unchanged to the list overload, where only "fullpath" has an effect.
        /// </summary>
        public static int Compress(string sourcename, string archivename, string password, string zipOption, SearchOption ao= SearchOption.AllDirectories)
        {
            List<string> list = new List<string>();
            string pattern = "*.*";
            string as_path = string.Empty;
            // A single existing file is taken as it stands, even if its name contains a semicolon.
            if (File.Exists(sourcename))
            {
                list.Add(sourcename);
            }
            else
            {
                string[] parts = sourcename.Split(new char[] { ';' });
                foreach (string part in parts)
                {
                    if (part != string.Empty)
                    {
                        if (File.Exists(part))
                        {
                            list.Add(part);
                        }
                        else
                        {
                            List<string> dirFiles;
                            // A dot in the part is taken to mean a trailing wildcard pattern such
                            // as dir\*.txt. The path and pattern are then split from this part.
                            if (part.IndexOf(".") > 0)
                            {
                                // For C:\data\*.txt, slashPos is the last backslash, so pattern
                                // becomes *.txt and as_path becomes C:\data.
                                int slashPos = part.LastIndexOf('\\');
                                if ((slashPos > 0) && (slashPos < part.Length))
                                {
                                    pattern = part.Substring(slashPos + 1);
                                    if (pattern.IndexOf('.') < 0)
                                    {
                                        pattern = "*.*";
                                    }
                                }
                                // If part has no backslash, the whole part is taken as the path.
                                as_path = slashPos >= 0 ? part.Substring(0, slashPos) : part;
                            }
                            else
                            {
                                as_path = part;
                                pattern = "*.*";
                            }
                            dirFiles = base_function.GetDirectoryFileList(as_path, pattern, ao);
                            foreach (string dirFile in dirFiles)
                            {
                                // An entry that is not an existing file, such as a directory, is
                                // skipped.
                                if (File.Exists(dirFile))
                                {
                                    list.Add(dirFile);
                                }
                            }
                        }
                    }
                }
            }
            return Compress(list, archivename, password, zipOption);
        }
        public static int Compress(List<string> FileList, string archivename)
        {
            return Compress(FileList, archivename, "");
        }
        public static int Compress(List<string> FileList, string archivename, string password)
        {
            return Compress(FileList, archivename, password, "");
        }
        public static int Compress(List<string> FileList, string archivename, string password, string as_option)
        {
            int num = 0;
            string basePath = string.Empty;
            string directoryNameInZip = string.Empty;
            string rootPath = string.Empty;
            // The old archive is deleted first, so the result never holds entries from an earlier
            // run.
            if (File.Exists(archivename))
            {
                File.Delete(archivename);
            }
            // Entry names are encoded with the system default code page.
            ZipFile file = new ZipFile(archivename, Encoding.Default);
            if (password != string.Empty)
            {
                file.Password = password;
            }
            // With "fullpath", each entry keeps its folder relative to the archive's own folder.
            // Otherwise rootPath is the file's own folder, so every entry lands at the archive
            // root.
            if (as_option == "fullpath")
            {
                basePath = base_function.GetFileInfo(archivename).path;
            }
            foreach (string fileName in FileList)
            {
                zgFile fileInfo = base_function.GetFileInfo(fileName);
                directoryNameInZip = string.Empty;
                if (basePath == string.Empty)
                {
                    rootPath = fileInfo.path;
                }
                else
                {
                    rootPath = basePath;
                }
                // A file outside rootPath keeps an empty directoryNameInZip and is stored at the
                // archive root.
                if (!(fileInfo.path.ToLower().IndexOf(rootPath.ToLower()) < 0))
                {
                    directoryNameInZip = fileInfo.path.Replace(rootPath, "");
                }
                // A file that AddFile rejects is skipped silently and is not counted in the
                // returned num.
                try
                {
                    file.AddFile(fileName, directoryNameInZip);
                    num++;
                }
                catch
                {
                }
            }
            // Nothing is written to archivename until Save runs after the loop.
            file.Save();
            file.Dispose();
            return num;
        }
        public static int Decompress(string archivename, string targetpath)
        {
            return Decompress(archivename, targetpath, "");
        }
        public static int Decompress(string archivename, string targetpath, string password)
        {
            // An empty password is assigned too; existing files are overwritten without prompting,
            // and the method returns 0 however many files were extracted.
            using (ZipFile file = new ZipFile(archivename, Encoding.Default))
            {
                file.Password = password;
                file.ExtractAll(targetpath, ExtractExistingFileAction.OverwriteSilently);
            }
            return 0;
        }

        public static void DeflateCompress(Stream zip, Stream src) {
            // The final true keeps zip open when the DeflateStream is disposed, and that disposal
            // flushes the last compressed block into it.
            using (var deflate = new System.IO.Compression.DeflateStream(zip, System.IO.Compression.CompressionMode.Compress, true)) {
                byte[] buffer = new byte[4096];
                int len;
                // Copies in 4096-byte chunks until Read returns 0 at the end of src.
                while (0 < (len = src.Read(buffer, 0, buffer.Length))) {
                    deflate.Write(buffer, 0, len);
                }
            }
            return;
        }
        /// <summary>
        /// Text is encoded as UTF-8 before compression, so the DeflateDecompress output must be
        /// decoded as UTF-8 to recover it.
        /// </summary>
        public static void DeflateCompress(string text, Stream zip) {
            byte[] b = System.Text.Encoding.UTF8.GetBytes(text);
            DeflateCompress(b, zip);
            return;
        }
        public static void DeflateCompress(byte[] buffer, Stream zip)
        {
            using (var deflate = new System.IO.Compression.DeflateStream(zip, System.IO.Compression.CompressionMode.Compress, true))
            {
                deflate.Write(buffer, 0, buffer.Length);
            }
            return;
        }

        /// <summary>
        /// Reads raw Deflate data from zip, with no zip or gzip header, and writes the inflated
        /// bytes to dst; zip stays open afterwards.
        /// </summary>
        public static void DeflateDecompress(Stream zip, Stream dst)
        {
            using (var deflate = new System.IO.Compression.DeflateStream(zip, System.IO.Compression.CompressionMode.Decompress, true))
            {
                byte[] buffer = new byte[4096];
                int len;
                while (0 < (len = deflate.Read(buffer, 0, buffer.Length)))
                {
                    dst.Write(buffer, 0, len);
                }
            }
        }
    }
}
