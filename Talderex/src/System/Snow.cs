/*
 * Static helpers for exception chains, compact GUID strings, MD5 hashing, lenient parsing, regex
 * matching, splitting name/value lines and locating the running program's file. DefaultEncoding,
 * which is UTF-8, is used by the string hash here and by the compression stream's string
 * overloads.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace System
{
    public static class Snow
    {
        /// <summary>
        /// Follows InnerException links to the last one; an exception with no inner exception
        /// returns itself.
        /// </summary>
        public static Exception GetMostInnerException(Exception ex)
        {
            while (ex.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        /// <summary>
        /// Gives 32 lowercase hex digits with no hyphens.
        /// </summary>
        public static string NewGuid()
        {
            return Guid.NewGuid().ToString().ToLower().Replace("-", "");
        }

        public static byte[] Hash(byte[] bytes)
        {
            var md5 = new MD5CryptoServiceProvider();
            var buffer = md5.ComputeHash(bytes);
            return buffer;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and formats the 16-byte MD5 as 32 lowercase hex characters.
        /// </summary>
        public static string Hash(string text)
        {
            var bytes = DefaultEncoding.GetBytes(text);
            var md5 = new MD5CryptoServiceProvider();
            bytes = md5.ComputeHash(bytes);
            return BitConverter.ToString(bytes).ToLower().Replace("-", "");
        }

        public static string HashFile(string filename)
        {
            var bytes = File.ReadAllBytes(filename);
            var md5 = new MD5CryptoServiceProvider();
            bytes = md5.ComputeHash(bytes);
            return BitConverter.ToString(bytes).ToLower().Replace("-", "");
        }

        /// <summary>
        /// Text that int.Parse rejects yields 0, as null does: "42" gives 42, while "4.2" and "abc"
        /// give 0.
        /// </summary>
        public static int ParseInt32(object value)
        {
            if (value == null)
                return 0;
            var result = 0;
            try
            {
                result = int.Parse(value.ToString());
            }
            catch { }
            return result;
        }

        public static string ParseString(object value)
        {
            if (value == null)
                return string.Empty;
            return value.ToString();
        }

        public static bool RegexIsMatch(string input, string pattern)
        {
            return Regex.IsMatch(input, pattern);
        }

        public static bool RegexIsMatch(string input, string pattern, RegexOptions options)
        {
            return Regex.IsMatch(input, pattern, options);
        }

        /// <summary>
        /// Splits at the first occurrence of the splitter and trims both parts, so "key = a=b" with
        /// "=" gives key and a=b. Without the splitter it returns false and leaves both outputs
        /// null.
        /// </summary>
        public static bool SplitProperty(string line, string splitter, out string name, out string value)
        {
            name = null;
            value = null;
            int i = line.IndexOf(splitter);
            if (i == -1)
                return false;
            name = line.Substring(0, i).Trim();
            value = line.Substring(i + splitter.Length).Trim();
            return true;
        }

        public static string ApplicationFilePath
        {
            get { return MMFN; }
        }

        public static string ApplicationDirectoryPath
        {
            get { return Path.GetDirectoryName(MMFN); }
        }

        /// <summary>
        /// Replaces the program file's extension; for "ini", app.exe becomes app.ini.
        /// </summary>
        public static string GetApplicationFilePath(string extension)
        {
            return Path.ChangeExtension(ApplicationFilePath, extension);
        }

        public static readonly Encoding DefaultEncoding = Encoding.UTF8;
        /// <summary>
        /// Read once, when the class is initialized, from the main module of the current process.
        /// </summary>
        static readonly string MMFN = Process.GetCurrentProcess().MainModule.FileName;
    }
}
