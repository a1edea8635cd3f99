/*
 * Adapts an fresponse to BrokerResponse. Write, WriteFile and Headers all forward directly to the
 * wrapped object, which the constructor takes and never replaces.
 */
using System.Collections.Specialized;
using Jalmevik.FWS;

namespace Gob.Net
{
    public class HttpBrokerResponse : BrokerResponse
    {
        readonly fresponse _response;


        public override NameValueCollection Headers
        {
            get { return _response.Headers; }
        }

        public HttpBrokerResponse(fresponse response)
        {
            this._response = response;
        }

        public override void Write(string text)
        {
            _response.Write(text);
        }

        public override void WriteFile(string filename)
        {
            _response.WriteFile(filename);
        }
    }
}
