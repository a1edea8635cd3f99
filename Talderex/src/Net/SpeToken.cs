/*
 * Implements the Spe framing on top of the token's byte stream. BeforeLoad reads packets at
 * RecvStream.Position. A handshake is handled in place: the settings are stored, the reply is sent
 * immediately, and reading continues. A data frame is decoded into FrameRecvStream and handed to
 * OnLoad by returning true. OnBeforeSend wraps whatever OnLoad left in FrameSendStream as an
 * encoded reply frame, using the negotiated settings. OnClose clears those settings so the pooled
 * token can serve a new connection.
 */
using System;
using System.IO;

namespace Talderex.Net
{
    /// <summary>
    /// Spe 协议的服务端令牌。
    /// 握手包：0xAA 6 | Int16 长度 | { 类型 长度 值 }* 0，应答 0xAA 6 0 | Int16 长度 | { 类型 值 }* 0，失败时 0xAA 6 状态 0 字符串(错误)。
    /// 数据帧：0xAA 3 | Int32 长度 | 数据，应答 0xAA 3 0 | Int32 长度 | 数据，失败时 0xAA 3 状态 0 字符串(错误)。
    /// 数据先压缩后加密，由 EncodePacket/DecodePacket 处理。
    /// </summary>
    public abstract class SpeToken : SnowTcpServerToken
    {
        /// <summary>
        /// These stay 0 and None until a handshake succeeds, so frames sent before it are decoded
        /// with no compression.
        /// </summary>
        public int UseVersion { get; private set; }
        public SpeSecuritySchemaEnum SecuritySchema { get; private set; }
        public SpeCompressSchemaEnum CompressSchema { get; private set; }

        /// <summary>
        /// 解码后的请求数据。
        /// </summary>
        protected MemoryStream FrameRecvStream { get; private set; }

        /// <summary>
        /// 待编码发送的应答数据。
        /// </summary>
        protected MemoryStream FrameSendStream { get; private set; }

        /// <summary>
        /// Scratch buffer reused by every EncodePacket call on this token.
        /// </summary>
        MemoryStream _zipStream = new MemoryStream();

        protected SpeToken()
        {
            FrameRecvStream = new MemoryStream();
            FrameSendStream = new MemoryStream();
        }

        /// <summary>
        /// 处理握手包，取出一个数据帧解码到 FrameRecvStream 后返回 true。
        /// </summary>
        /// <exception cref="SpeServerException">同步字、包类型或协商条目无效。</exception>
        public override bool BeforeLoad()
        {
            // Loops so that handshakes and undecodable frames are consumed in one call until a
            // decodable frame or an incomplete packet is reached.
            while (true)
            {
                long start = RecvStream.Position;
                long left = RecvStream.Length - start;
                // The sync byte and the type byte must both be present before anything else is
                // read.
                if (left < 2) return false;
                // This exception comes out of Receive's loop condition, and the server closes the
                // connection.
                if (RecvStream.ReadByte() != 0xAA) throw new SpeServerException("同步字错误。");
                int type = RecvStream.ReadByte();
                // A Hello carries an Int16 length (2 bytes), a frame an Int32 length (4 bytes).
                int headlen = type == (int)SpePacketTypeEnum.Hello ? 2 : 4;
                if (left < 2 + headlen)
                {
                    // Rewinding to the sync byte lets the next call read the whole packet again
                    // once more data arrives.
                    RecvStream.Position = start;
                    return false;
                }
                if (type == (int)SpePacketTypeEnum.Hello)
                {
                    int len = RecvStream.ReadInt16();
                    // The whole packet is 2 + 2 + len bytes. For example, len 7 needs at least 11
                    // bytes buffered.
                    if (left < 4 + len)
                    {
                        RecvStream.Position = start;
                        return false;
                    }
                    Hello(RecvStream.Read(len));
                    // A handshake never reaches OnLoad, so its reply is sent here.
                    Send();
                }
                else if (type == (int)SpePacketTypeEnum.Frame)
                {
                    int len = RecvStream.ReadInt32();
                    // A frame needs 6 header bytes plus len. For example, len 100 needs 106 bytes
                    // buffered.
                    if (len < 0 || left < 6 + len)
                    {
                        RecvStream.Position = start;
                        return false;
                    }
                    var payload = new MemoryStream(RecvStream.Read(len));
                    // Both streams are cleared per frame, so OnLoad sees only this request and its
                    // reply starts empty.
                    FrameRecvStream.SetLength(0);
                    FrameSendStream.SetLength(0);
                    try
                    {
                        DecodePacket(SecuritySchema, CompressSchema, payload, FrameRecvStream);
                    }
                    catch (Exception ex)
                    {
                        // An undecodable frame gets an error reply and is skipped. The loop moves
                        // on to the next packet and the connection stays open.
                        SendError(SpePacketTypeEnum.Frame, ex.Message);
                        continue;
                    }
                    // Rewinds so OnLoad reads the decoded request from its start.
                    FrameRecvStream.Position = 0;
                    return true;
                }
                else
                {
                    throw new SpeServerException("无效数据包类型。");
                }
            }
        }

        void Hello(byte[] body)
        {
            var entries = new MemoryStream(body);
            int version = 0;
            var security = SpeSecuritySchemaEnum.None;
            var compress = SpeCompressSchemaEnum.None;
            while (true)
            {
                // Each entry is a type byte, a length byte and the value. End or Unknown stops the
                // loop, and any other unlisted type throws.
                var titype = (SpeHelloEntryEnum)entries.ReadByte();
                if (titype == SpeHelloEntryEnum.End || titype == SpeHelloEntryEnum.Unknown) break;
                // Only the first byte of each value is used.
                var value = entries.Read(entries.ReadByte());
                if (titype == SpeHelloEntryEnum.Version)
                    version = value[0];
                else if (titype == SpeHelloEntryEnum.SecuritySchema)
                    security = (SpeSecuritySchemaEnum)value[0];
                else if (titype == SpeHelloEntryEnum.CompressSchema)
                    compress = (SpeCompressSchemaEnum)value[0];
                else
                    throw new SpeServerException("无效协商条目类型。");
            }

            // The first failing check picks the error message. Success needs version 3, no
            // security, and compression between None and Ionic.
            if (version != 3)
                SendError(SpePacketTypeEnum.Hello, "协议版本协商失败。");
            else if (security != SpeSecuritySchemaEnum.None)
                SendError(SpePacketTypeEnum.Hello, "加密算法协商失败。");
            else if (compress < SpeCompressSchemaEnum.None || compress > SpeCompressSchemaEnum.Ionic)
                SendError(SpePacketTypeEnum.Hello, "压缩算法协商失败。");
            else
            {
                UseVersion = version;
                SecuritySchema = security;
                CompressSchema = compress;

                // Success reply: sync byte, type, status 0, Int16 length, then the entries.
                SendStream.WriteByte(0xAA);
                SendStream.WriteByte((int)SpePacketTypeEnum.Hello);
                SendStream.WriteByte(0);
                // 7 = three type/value pairs of 2 bytes each plus the End byte.
                SendStream.Write((short)7);
                SendStream.WriteByte((int)SpeHelloEntryEnum.Version);
                SendStream.WriteByte(UseVersion);
                SendStream.WriteByte((int)SpeHelloEntryEnum.SecuritySchema);
                SendStream.WriteByte((int)SecuritySchema);
                SendStream.WriteByte((int)SpeHelloEntryEnum.CompressSchema);
                SendStream.WriteByte((int)CompressSchema);
                SendStream.WriteByte((int)SpeHelloEntryEnum.End);
            }
        }

        void SendError(SpePacketTypeEnum type, string message)
        {
            SendStream.WriteByte(0xAA);
            SendStream.WriteByte((int)type);
            // Status 1 marks failure. The stored settings keep their previous values.
            SendStream.WriteByte(1);
            SendStream.WriteByte(0);
            SendStream.Write(message);
            Send();
        }

        /// <summary>
        /// 把 FrameSendStream 编码为数据帧写入发送流。
        /// </summary>
        protected override void OnBeforeSend(Exception ex)
        {
            // Runs after every OnLoad, including one that threw, so each request frame gets
            // exactly one reply frame.
            SendStream.WriteByte(0xAA);
            SendStream.WriteByte((int)SpePacketTypeEnum.Frame);
            SendStream.WriteByte(0);
            // Writes the Int32 length and the encoded bytes after the three-byte header.
            EncodePacket(SecuritySchema, CompressSchema, SendStream, FrameSendStream, _zipStream);
            base.OnBeforeSend(ex);
        }

        protected internal override void OnClose()
        {
            // Resets the settings so the next connection on this pooled token starts without
            // negotiated values.
            UseVersion = 0;
            SecuritySchema = SpeSecuritySchemaEnum.None;
            CompressSchema = SpeCompressSchemaEnum.None;
            base.OnClose();
        }

        /// <summary>
        /// 把 raw 的全部数据压缩、加密后以 Int32 长度 + 数据写入 dest。zip 为可重用的缓冲，可为 null。
        /// </summary>
        public static void EncodePacket(SpeSecuritySchemaEnum security, SpeCompressSchemaEnum compress, Stream dest, Stream raw, MemoryStream zip)
        {
            if (security != SpeSecuritySchemaEnum.None) throw new NotSupportedException("不支持的加密算法。");
            // A null zip gets a fresh buffer. A reused one is truncated first.
            if (zip == null) zip = new MemoryStream();
            zip.SetLength(0);
            // Encodes raw from its start. FrameSendStream, for example, sits at its end after
            // OnLoad writes to it.
            if (raw.CanSeek) raw.Position = 0;

            switch (compress)
            {
                case SpeCompressSchemaEnum.None:
                    raw.CopyTo(zip);
                    break;
                case SpeCompressSchemaEnum.Deflate:
                    // The using block must end before zip.Length is read, so the compressor
                    // flushes its last block. The true argument leaves zip open after the dispose.
                    using (var z = new System.IO.Compression.DeflateStream(zip, System.IO.Compression.CompressionMode.Compress, true))
                        raw.CopyTo(z);
                    break;
                case SpeCompressSchemaEnum.Ionic:
                    using (var z = new Ionic.Zlib.ZlibStream(zip, Ionic.Zlib.CompressionMode.Compress, true))
                        raw.CopyTo(z);
                    break;
                default:
                    throw new NotSupportedException("不支持的压缩算法。");
            }

            // The length prefix is the encoded size, not the raw size.
            dest.Write((int)zip.Length);
            dest.Write(zip.GetBuffer(), 0, (int)zip.Length);
        }

        /// <summary>
        /// 把 src 中（已去掉长度的）数据解密、解压缩后写入 dest。
        /// </summary>
        public static void DecodePacket(SpeSecuritySchemaEnum security, SpeCompressSchemaEnum compress, Stream src, Stream dest)
        {
            if (security != SpeSecuritySchemaEnum.None) throw new NotSupportedException("不支持的加密算法。");

            // src is read from its current position to its end. BeforeLoad passes a stream holding
            // exactly the payload.
            switch (compress)
            {
                case SpeCompressSchemaEnum.None:
                    src.CopyTo(dest);
                    break;
                case SpeCompressSchemaEnum.Deflate:
                    // The true argument keeps src open when the decompressor is disposed.
                    using (var z = new System.IO.Compression.DeflateStream(src, System.IO.Compression.CompressionMode.Decompress, true))
                        z.CopyTo(dest);
                    break;
                case SpeCompressSchemaEnum.Ionic:
                    using (var z = new Ionic.Zlib.ZlibStream(src, Ionic.Zlib.CompressionMode.Decompress, true))
                        z.CopyTo(dest);
                    break;
                default:
                    throw new NotSupportedException("不支持的压缩算法。");
            }
        }
    }
}
