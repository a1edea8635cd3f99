/*
 * Shared wire format for requests and responses. Each message starts with an 8-byte prefix: a
 * marker byte, a flags byte whose low bit marks a deflate-compressed body, a head length, and a
 * 4-byte body length. The head follows. Its subclass fields come first (written by onsendhead,
 * read by onreadhead), then key/value header strings ended by a zero byte; readhead stops at the
 * first empty key. readbody then takes exactly BodyLength bytes and inflates them when flagged,
 * and Body decodes them lazily as UTF-8. Head and body share BaseSocket, so a body is read only
 * after its head.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Gob;
using Gob.Logging;
using Tero;

namespace Tero
{
    public abstract class TeroCommon
    {
        string _body;
        byte[] _body_bytes;
        protected bool _body_zip = false;
        internal bool _redirect = false;

        /// <summary>
        /// 请求或响应的链接对象
        /// </summary>
        internal Socket BaseSocket { get; set; }

        /// <summary>
        /// 头信息
        /// </summary>
        public TeroHeaders Headers { get; } = new TeroHeaders();

        /// <summary>
        /// 主描述文本
        /// </summary>
        public string Body
        {
            get
            {
                // The body is decoded once and cached. On first access it is read from the socket
                // if readbody has not run yet.
                if (_body == null)
                {
                    if (_body_bytes == null)
                    {
                        readbody();
                    }
                    _body = BodyEncoding.GetString(_body_bytes);
                }
                return _body;
            }
        }

        /// <summary>
        /// 主体的大小（byte）
        /// </summary>
        public int BodyLength { get; protected internal set; } = 0;

        /// <summary> 等待读取头信息的时间（单位：秒）default=30 </summary>
        public int ReadTimeout { get; set; } = 30;

        /// <summary> .Body 编码 </summary>
        public Encoding BodyEncoding { get; } = Encoding.UTF8;

        protected abstract void onreadhead(BufferStream bs);
        protected abstract void onsendhead(BufferStream bs);

        protected internal bool readhead(bool timeout)
        {
            var buf = new byte[8];
            if (timeout)
            {
                BaseSocket.ReceiveTimeout = ReadTimeout * 1000;
            }

            // With _redirect set, the marker is filled in here instead of being read, and only the
            // other 7 prefix bytes come from the socket.
            if (_redirect)
            {
                buf[0] = (byte)' ';
                if (!BaseSocket.Read(buf, 1, 7))
                    return false;
            }
            else
            {
                if (!BaseSocket.Read(buf))
                    return false;
            }
            // The timeout covers only the wait for the prefix. Setting it back to 0 removes the
            // limit for the rest of the head and the body.
            if (timeout)
            {
                BaseSocket.ReceiveTimeout = 0;
            }

            // tag
            if (buf[0] != (byte)' ')
                return false;

            // Any flag bit other than bit 0 rejects the head.
            if ((buf[1] & 0xfe) != 0)
                return false;

            _body_zip = ((buf[1] & 1) != 0);

            // The head length uses the low 4 bits of byte 2 and all of byte 3, so it is at most
            // 4095. For example, bytes 0x01 and 0x2C give 300.
            var headlen = ((buf[2] & 0xf) << 8) + buf[3];
            Logger.Verbose($"head length: {headlen}");
            BodyLength = BitConverter.ToInt32(buf, 4);
            Logger.Verbose($"body length: {BodyLength}");
            // A negative body length rejects the head before any head bytes are read.
            if (BodyLength < 0)
                return false;
            buf = new byte[headlen];
            if (!BaseSocket.Read(buf))
                return false;

            var bs = BufferStream.Attach(buf);
            // Subclass fields are read first, before the header pairs.
            onreadhead(bs);

            while (true)
            {
                var key = bs.ReadString();
                if (key.Length == 0)
                    break;
                var val = bs.ReadString();
                Headers[key] = val;
            }

            Logger.Verbose($"header count: {Headers.Count}");

            return true;
        }

        protected internal void sendhead(bool segment)
        {
            var bs = new BufferStream(1024 * 4);

            bs.WriteByte((byte)' '); // 头标识

            bs.WriteByte((byte)(_body_zip ? 1 : 0));

            bs.Write((short)0); // head length 暂时占位

            bs.Write(BodyLength); // 主体大小

            onsendhead(bs);

            foreach (string k in Headers)
            {
                bs.Write(k);
                bs.Write(Headers[k]);
            }
            bs.WriteByte((byte)0);

            // The head length counts the bytes after the 8-byte prefix. It is patched into bytes
            // 2–3 high byte first, matching readhead. For example, 320 bytes in total give 312,
            // written as 0x01 and 0x38.
            var headlen = (short)(bs.Length - 8);
            bs.Position = 2;
            bs.WriteByte(headlen >> 8);
            bs.WriteByte(headlen & 0xff);

            Logger.Debug("sending head...");
            if (segment)
            {
                // In segmented form the 8-byte prefix is sent alone with NoDelay on, so it goes
                // out without waiting for the rest. The previous NoDelay setting is then restored
                // and the remaining head bytes follow.
                var nd = BaseSocket.NoDelay;
                BaseSocket.NoDelay = true;
                BaseSocket.Send(bs.Buffer, 8);
                BaseSocket.NoDelay = nd;

                BaseSocket.Send(bs.Buffer, 8, bs.Length - 8);
            }
            else
            {
                BaseSocket.Send(bs.Buffer, bs.Length);
            }

            Logger.Debug($"sent: {bs.Length}-byte ({Headers.Count}-header)");
        }

        protected internal void readbody()
        {
            // The body is taken from the socket at most once per message.
            if (_body_bytes != null) return;

            // receiveall stops early if the peer closes, so _body_bytes can be shorter than
            // BodyLength.
            _body_bytes = receiveall(BaseSocket, BodyLength);
            if (_body_zip)
            {
                using (var deflate = new DeflateStream(new MemoryStream(_body_bytes), CompressionMode.Decompress))
                {
                    // Twice the compressed size is only an initial capacity, and the stream grows
                    // as needed.
                    using (var ms = new MemoryStream(BodyLength * 2))
                    {
                        deflate.CopyTo(ms);
                        _body_bytes = ms.ToArray();
                    }
                }
            }
        }

        internal Stream readasstream()
        {
            readbody();
            return new MemoryStream(_body_bytes);
        }

        private static byte[] receiveall(Socket sck, int length)
        {
            using (var ms = new MemoryStream())
            {
                // The buffer is at least 1 byte and at most 80 KB. Each Receive asks only for the
                // bytes still missing, so nothing past this body is taken. A length of zero
                // returns an empty array.
                var buf = new byte[Math.Max(1, Math.Min(length, 1024 * 80))];
                while (ms.Length < length)
                {
                    var n = sck.Receive(buf, 0, (int)Math.Min(buf.Length, length - ms.Length), SocketFlags.None);
                    if (n == 0)
                        break;
                    ms.Write(buf, 0, n);
                }
                return ms.ToArray();
            }
        }
    }
}
