/*
 * Response layout: seekable streams are rewound, then a status byte is read. OK proceeds to
 * headers and body. Any other status skips one byte and reads ErrorMessage, leaving Headers and
 * Body unparsed.
 */
using System;
using Talderex.IO;

namespace Talderex.Net
{
    public class StapResponse : StapContent
    {
        public StapResponseStatusEnum Status { get; set; }

        public string ErrorMessage { get; set; }

        protected internal override void Parse()
        {
            base.Parse();

            if (_rawStream.CanSeek)
            {
                _rawStream.Position = 0;
            }

            Status = (StapResponseStatusEnum)_rawStream.ReadByte();

            if (Status == StapResponseStatusEnum.OK)
            {
                base.parse();
            }
            else
            {
                _rawStream.ReadByte();
                ErrorMessage = _rawStream.ReadString();
            }
        }
    }
}
