/*
 * Response message that carries a 16-bit status code in its head. On the client side, Read,
 * ReadFile and CheckStatus pull a received body off the socket; a non-success status becomes an
 * exception whose message is the body. On the server side, a handler either buffers text with
 * Write, which flush sends as one uncompressed UTF-8 body, or streams a file with WriteFile.
 * WriteFile sends head and body at once and marks the response ended, so flush sends nothing more.
 * Write and WriteFile cannot both be used on one response.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Gob;
using Gob.Logging;

namespace Tero
{
    /// <summary>
    /// 响应
    /// </summary>
    public class TeroResponse : TeroCommon
    {
        /// <summary>
        /// WriteFile only sends files under the application base directory, compared in lower case.
        /// When that directory is null, a fixed fallback path is used as the prefix instead.
        /// </summary>
        private static readonly string __base_path = AppDomain.CurrentDomain.BaseDirectory?.ToLower() ?? @"Z:\NotExists";
        /// <summary>
        /// Extensions that WriteFile refuses, reported as file not found.
        /// </summary>
        private static readonly string[] __no_ext_list = new[] { ".exe", ".dll", ".pdb", ".ini", ".cfg", ".config" };

        private StringBuilder _sb;
        /// <summary>
        /// Set by WriteFile so that flush sends no second head.
        /// </summary>
        private bool _end = false;

        /// <summary>
        /// 状态吗
        /// </summary>
        public TeroStatusCode StatusCode { get; set; } = TeroStatusCode.None;

        /// <summary> 主体是否压缩 </summary>
        public bool BodyZip { get { return _body_zip; } set { _body_zip = value; } }

        /// <summary>
        /// Created on the first Write. A null _sb is how flush and WriteFile tell that no text was
        /// written.
        /// </summary>
        private StringBuilder Writer { get { return _sb == null ? (_sb = new StringBuilder()) : _sb; } }


        protected override void onreadhead(BufferStream bs)
        {
            // The status code is the first head field after the prefix, read as a 16-bit value.
            StatusCode = (TeroStatusCode)bs.ReadInt16();
            Logger.Verbose($"status code: {StatusCode}");
        }

        protected override void onsendhead(BufferStream bs)
        {
            bs.Write((short)StatusCode);
        }

        /// <summary> 从连接读取响应主体 </summary>
        /// <returns></returns>
        public string Read()
        {
            // CheckStatus throws for any non-success status, so the body read below is the success
            // payload.
            CheckStatus();

            if (BodyLength == 0)
                return "";

            var buf = receivebody();
            if (buf == null)
                throw new Exception("读取数据失败");

            // receivebody returns the bytes as they arrived, and they are decoded here as UTF-8.
            return Encoding.UTF8.GetString(buf);
        }

        /// <summary> 读取文件并存到指定的文件名 </summary>
        /// <param name="outfilename"></param>
        public void ReadFile(string outfilename)
        {
            ReadFile(outfilename, null);
        }

        /// <summary> 读取文件并存到指定的文件名 </summary>
        /// <param name="outfilename"></param>
        /// <param name="progress">进度通知</param>
        public void ReadFile(string outfilename, Action<ProgressStage, long> progress)
        {
            CheckStatus();

            Logger.Debug("GetFile", "saving to file " + outfilename + "...");
            // A compressed body is first saved to a temp file and then inflated into outfilename.
            // Otherwise the bytes go straight to outfilename.
            var tempfilename = BodyZip ? Path.GetTempFileName() : outfilename;
            Logger.Debug("GetFile", "downloading to " + tempfilename + "...");

            progress?.Invoke(ProgressStage.Start, BodyLength);

            using (var o = File.Create(tempfilename))
            {
                var buf = new byte[4096];
                var alreadyread = 0;
                // Each Receive asks for at most the remaining bytes, so nothing past this body is
                // taken. A peer close ends the loop early, and the shortfall throws below.
                while (alreadyread < BodyLength)
                {
                    var acntinbuf = BaseSocket.Receive(buf, 0,
                        Math.Min(buf.Length, BodyLength - alreadyread),
                        SocketFlags.None);

                    if (acntinbuf == 0)
                        break;

                    o.Write(buf, 0, acntinbuf);
                    // Progress reports the count before the current chunk is added. When every
                    // Receive fills the 4096-byte buffer, a 10000-byte body reports 0, 4096 and
                    // 8192, then Completed with 10000.
                    progress?.Invoke(ProgressStage.Progress, alreadyread);
                    alreadyread += acntinbuf;
                }
                if (alreadyread == BodyLength)
                {
                    Logger.Debug("GetFile", "download OK");
                }
                else
                {
                    throw new Exception("uncompleted");
                }
            }
            progress?.Invoke(ProgressStage.Completed, BodyLength);

            if (BodyZip)
            {
                Logger.Debug("GetFile", "decompressing...");
                using (var outstream = File.Create(outfilename))
                {
                    using (var ins = File.OpenRead(tempfilename))
                    {
                        using (var deflate = new DeflateStream(ins, CompressionMode.Decompress))
                        {
                            deflate.CopyTo(outstream);
                        }
                    }
                }

                Logger.Debug("GetFile", "deleting temp file...");
                // A failed temp-file delete is only logged, since the output file is already
                // written.
                try
                {
                    File.Delete(tempfilename);
                }
                catch
                {
                    Logger.Debug("GetFile", "delete failed");
                }
            }

            Logger.Debug("GetFile", "ok");
        }

        /// <summary> 写入文本 </summary>
        /// <param name="text"></param>
        public void Write(string text)
        {
            Writer.Append(text);
        }

        /// <summary> 发送文件 </summary>
        /// <param name="filename">文件路径</param>
        public void WriteFile(string filename)
        {
            WriteFile(filename, true);
        }

        public void WriteFile(string filename, bool usezip)
        {
            Logger.Debug("WriteFile", $"Filename: {filename}, usezip: {usezip}");

            // Text already written with Write cannot be combined with a file body.
            if (_sb != null)
                throw new InvalidOperationException("124510819");

            // The checks run in order: the file exists, it lies under the base directory, and its
            // extension is not blocked. The last two throw FileNotFoundException.
            var fi = new FileInfo(filename);
            var fi_fullname = fi.FullName.ToLower();
            if (!File.Exists(fi.FullName))
                throw new Exception("文件不存在(" + filename + ")");

            // For example, with base c:\app\, the path C:\App\data\x.txt lowercases to a match and
            // passes.
            if (!fi_fullname.StartsWith(__base_path))
                throw new FileNotFoundException();
            if (__no_ext_list.Contains(Path.GetExtension(fi_fullname)))
                throw new FileNotFoundException();

            BodyZip = usezip;
            string fullfilename;

            // Compression goes to a temp file first, so BodyLength can hold the compressed size
            // before the head is sent.
            if (BodyZip)
            {
                var tempfilename = Path.GetTempFileName();
                Logger.Debug("WriteFile", "compressing to " + tempfilename + "...");

                using (var outstream = File.OpenWrite(tempfilename))
                {
                    using (var instream = File.OpenRead(fi.FullName))
                    {
                        using (var zip = new DeflateStream(outstream, CompressionMode.Compress))
                        {
                            instream.CopyTo(zip);
                        }
                    }
                }

                // Lengths are cast to int because BodyLength is an int in the head.
                var orilen = (int)fi.Length;
                var zippedlen = (int)new FileInfo(tempfilename).Length;
                BodyLength = zippedlen;
                Logger.Verbose($"length: {orilen:#,0}, zipped: {zippedlen:#,0}");

                fullfilename = tempfilename;
            }
            else
            {
                var orilen = (int)fi.Length;
                BodyLength = orilen;
                Logger.Verbose($"length: {orilen:#,0}");

                fullfilename = fi.FullName;
            }

            // The head is sent in one piece, then the file follows in reads of up to 80 KB.
            sendhead(false);

            Logger.Debug("WriteFile", "sending file...");
            using (var instream = File.OpenRead(fullfilename))
            {
                var buf = new byte[1024 * 80];
                while (true)
                {
                    var acntinbuff = instream.Read(buf, 0, buf.Length);
                    if (acntinbuff == 0)
                        break;
                    BaseSocket.Send(buf, 0, acntinbuff);
                }
            }

            if (BodyZip)
            {
                Logger.Debug("WriteFile", "deleting temp file...");
                try
                {
                    File.Delete(fullfilename);
                }
                catch (Exception ex)
                {
                    var bex = ex.GetBaseException();
                    Logger.Debug("WriteFile", "delete temp zip file failed: " + bex.Message);
                }
            }

            // Marks the response as sent, so flush will not send a second head.
            _end = true;
            Logger.Verbose("WriteFile", "OK");
        }

        /// <summary>
        /// 检查状态码
        /// </summary>
        public void CheckStatus()
        {
            // Returns only for Success. Otherwise it throws with the status name when the body is
            // empty, with the body text when it arrives in full, or with a fixed message if the
            // peer closes first.
            if (StatusCode == TeroStatusCode.Success)
                return;

            if (BodyLength == 0)
                throw new Exception(StatusCode.ToString());

            var buf = receivebody();
            if (buf == null)
                throw new Exception("无法获取错误信息 160410816");

            throw new Exception(Encoding.UTF8.GetString(buf));
        }

        private byte[] receivebody()
        {
            // Returns null when BodyLength is negative or the connection ends before the full body
            // arrives. Callers treat null as a failure.
            if (BodyLength < 0)
                return null;
            using (var ms = new MemoryStream())
            {
                var buf = new byte[Math.Max(1, Math.Min(BodyLength, 1024 * 80))];
                while (ms.Length < BodyLength)
                {
                    var n = BaseSocket.Receive(buf, 0, (int)Math.Min(buf.Length, BodyLength - ms.Length), SocketFlags.None);
                    if (n == 0)
                        return null;
                    ms.Write(buf, 0, n);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// 刷新
        /// </summary>
        internal void flush()
        {
            // After WriteFile, any buffered Write text is an error, and nothing else is sent.
            if (_end)
            {
                if (_sb != null)
                    throw new InvalidOperationException("124710819");
                return;
            }

            byte[] str;
            // Without any Write calls, a head with body length zero still goes out, so the request
            // gets a reply.
            if (_sb != null)
            {
                str = Encoding.UTF8.GetBytes(_sb.ToString());
                BodyLength = str.Length;
            }
            else
            {
                str = null;
                BodyLength = 0;
            }

            // The text body is sent uncompressed, whatever BodyZip was set to.
            BodyZip = false;

            Logger.Verbose($"string {BodyLength}-byte");
            sendhead(false);
            if (str != null)
            {
                BaseSocket.Send(str);
            }
        }

        /// <summary>
        /// Stages passed to the ReadFile progress callback: Start with the total length, Progress
        /// with the bytes so far, Completed with the total.
        /// </summary>
        public enum ProgressStage
        {
            Start, Progress, Completed
        }
    }
}
