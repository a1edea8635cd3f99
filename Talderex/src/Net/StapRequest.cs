/*
 * Request layout: seekable streams are emptied, then a method byte is written, followed by the
 * headers and body from StapContent.build.
 */
namespace Talderex.Net
{
    public class StapRequest : StapContent
    {
        public StapRequestMethodEnum Method { get; set; }

        protected internal override void Build()
        {
            base.Build();

            if (_rawStream.CanSeek)
            {
                _rawStream.SetLength(0);
            }

            _rawStream.WriteByte((byte)Method);

            base.build();
        }
    }
}
