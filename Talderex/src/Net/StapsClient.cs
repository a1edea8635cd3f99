/*
 * Adds a one-time hello exchange to the plain client that settles protocol version, security
 * schema and compression schema before the first request. GetResponse runs the handshake while
 * UseVersion is still 0 and then hands off to the base request flow. The agreed values are kept in
 * properties, used by Build when it encodes each outgoing packet, and copied into each response
 * that newResponse creates. The client offers version 3, no security and Ionic compression, and
 * throws unless the reply names exactly those.
 */
using System;
using System.IO;

namespace Talderex.Net
{
    public class StapsClient : StapClient
    {
        private int UseVersion { get; set; }
        private SpeSecuritySchemaEnum SecuritySchema { get; set; }
        private SpeCompressSchemaEnum CompressSchema { get; set; }

        MemoryStream _zipStream = null;
        public StapsClient(string host, int port)
            : base(host, port)
        {
        }
        public override StapResponse GetResponse()
        {
            // UseVersion stays 0 until a hello reply sets it, so later calls go straight to the
            // base request.
            if (UseVersion == 0)
            {
                var stream = new MemoryStream();
                stream.SetLength(0);
                // The packet is laid out as sync byte 0xaa, packet type, a two-byte length, then
                // entries of type byte, length byte and value byte, and finally an End marker.
                stream.WriteByte(0xaa);
                stream.WriteByte((byte)SpePacketTypeEnum.Hello);
                // The position of the length field is kept so it can be patched once the body size
                // is known.
                var p = stream.Position;
                stream.Write((short)0);

                stream.WriteByte((byte)SpeHelloEntryEnum.Version);
                stream.WriteByte((byte)1);
                stream.WriteByte((byte)3);

                stream.WriteByte((byte)SpeHelloEntryEnum.SecuritySchema);
                stream.WriteByte((byte)1);
                stream.WriteByte((byte)SpeSecuritySchemaEnum.None);

                stream.WriteByte((byte)SpeHelloEntryEnum.CompressSchema);
                stream.WriteByte((byte)1);
                stream.WriteByte((byte)SpeCompressSchemaEnum.Ionic);

                stream.WriteByte((byte)SpeHelloEntryEnum.End);

                // The length counts the bytes after the length field: three 3-byte entries plus
                // End make 10, that is Length 14 minus p 2 minus 2.
                stream.Position = p;
                stream.Write((short)(stream.Length - p - 2));

                this.CheckClient();
                var netstream = this.Client.BaseStream;
                // GetBuffer exposes the backing array, which can be larger than the data, so only
                // Length bytes are sent.
                netstream.Write(stream.GetBuffer(), 0, (int)stream.Length);

                if (netstream.ReadByte() != 0xaa)
                {
                    throw new Exception("同步字错误。");
                }
                if (netstream.ReadByte() != (int)SpePacketTypeEnum.Hello)
                {
                    throw new Exception("无效数据包类型。");
                }
                // A nonzero third byte marks an error reply: the next byte is skipped and a string
                // is read as the exception message.
                if (netstream.ReadByte() != 0)
                {
                    netstream.ReadByte();
                    throw new Exception(netstream.ReadString());
                }
                // The reply's length field is read and ignored, and entries are parsed until End
                // or Unknown appears.
                netstream.ReadInt16();
                while (true)
                {
                    // Unlike the request, each reply entry is read as a type byte followed
                    // directly by one value byte, with no length byte between them.
                    var titype = (SpeHelloEntryEnum)netstream.ReadByte();
                    if (titype == SpeHelloEntryEnum.End || titype == SpeHelloEntryEnum.Unknown)
                    {
                        break;
                    }
                    else if (titype == SpeHelloEntryEnum.Version)
                    {
                        UseVersion = netstream.ReadByte();
                        if (UseVersion != 3)
                            throw new SnowException("请求失败。协议版本协商失败。");
                    }
                    else if (titype == SpeHelloEntryEnum.SecuritySchema)
                    {
                        SecuritySchema = (SpeSecuritySchemaEnum)netstream.ReadByte();
                        if (SecuritySchema != SpeSecuritySchemaEnum.None)
                            throw new SnowException("请求失败。加密算法协商失败。");
                    }
                    else if (titype == SpeHelloEntryEnum.CompressSchema)
                    {
                        CompressSchema = (SpeCompressSchemaEnum)netstream.ReadByte();
                        if (CompressSchema != SpeCompressSchemaEnum.Ionic)
                            throw new SnowException("请求失败。压缩算法协商失败。");
                    }
                    else
                    {
                        throw new SpeServerException("请求失败。无效协商条目类型。");
                    }
                }
            }
            return base.GetResponse();
        }

        protected internal override void Build(Stream stream)
        {
            // The raw buffer is created once and emptied with SetLength(0) on later builds so it
            // is reused.
            if (_rawStream == null)
                _rawStream = new MemoryStream();
            else
                _rawStream.SetLength(0);

            base.Build();
            // Encoding uses the schemas stored by the hello exchange and writes its output to the
            // caller's stream.
            SpeToken.EncodePacket(SecuritySchema, CompressSchema, stream, _rawStream, _zipStream);
        }
        protected override StapResponse newResponse()
        {
            // Each response carries the negotiated version and schemas so it is read under the
            // same settings as the request.
            return new StapsResponse() { UseVersion = UseVersion, SecuritySchema = SecuritySchema, CompressSchema = CompressSchema };
        }
    }
}
