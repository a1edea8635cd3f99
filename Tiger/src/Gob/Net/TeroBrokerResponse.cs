/*
 * Adapts a TeroResponse to BrokerResponse by forwarding Headers and Write unchanged. WriteFile
 * passes the filename along with a fixed true argument that callers of this adapter cannot change.
 */
using System.Collections.Specialized;
using Tero;

namespace Gob.Net
{
    public class TeroBrokerResponse : BrokerResponse
    {
        readonly TeroResponse _response;
        public TeroBrokerResponse(TeroResponse response)
        {
            this._response = response;
        }

        public override NameValueCollection Headers
        {
            get { return _response.Headers; }
        }

        public override void Write(string text)
        {
            _response.Write(text);
        }

        public override void WriteFile(string filename)
        {
            _response.WriteFile(filename, true);
        }
    }
}
