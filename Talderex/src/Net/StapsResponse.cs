/*
 * Frame-level response parsing. It checks the 0xAA sync byte and packet type 3, where ReadByte's
 * -1 at end of stream also fails. A nonzero status byte means a byte is skipped and the following
 * string is thrown as an Exception. Otherwise the payload from the Read extension is buffered in
 * _zipStream and decoded by SpeToken with the configured schemas into a reused _rawStream. That
 * result is then parsed as a plain StapResponse.
 */
using System;
using System.IO;
using Talderex.IO;

namespace Talderex.Net
{
    public class StapsResponse : StapResponse
    {
        private MemoryStream _zipStream = null;

        public int UseVersion { get; set; }

        public SpeSecuritySchemaEnum SecuritySchema { get; set; }

        public SpeCompressSchemaEnum CompressSchema { get; set; }

        protected internal override void Parse(Stream stream)
        {
            if (stream.ReadByte() != 0xAA) throw new Exception("同步字错误。");

            if (stream.ReadByte() != 3) throw new Exception("数据包类型错误。");

            if (stream.ReadByte() != 0)
            {
                stream.ReadByte();
                throw new Exception(stream.ReadString());
            }

            if (_zipStream == null)
            {
                _zipStream = new MemoryStream();
            }
            else
            {
                _zipStream.SetLength(0);
            }

            _zipStream.WriteRaw(stream.Read());

            if (_rawStream == null)
            {
                _rawStream = new MemoryStream();
            }
            else
            {
                _rawStream.SetLength(0);
            }

            // Rewinds the buffered payload so decoding starts from its first byte.
            _zipStream.Position = 0;

            SpeToken.DecodePacket(this.SecuritySchema, this.CompressSchema, _zipStream, _rawStream);
            base.Parse(_rawStream);
        }
    }
}
