/*
 * Adapts a TeroRequest to BrokerRequest, forwarding source, action, headers and body. Unlike the
 * HTTP adapter it has no query string, and it parses Json from Body whatever the content type.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Tero;

namespace Gob.Net
{
    public class TeroBrokerRequest : BrokerRequest
    {
        readonly TeroRequest _request;

        public TeroBrokerRequest(TeroRequest request)
        {
            _request = request;
        }
        public override RequestFrom From
        {
            get { return _request.From; }
        }

        public override string Action
        {
            get { return _request.Action; }
        }

        public override NameValueCollection Headers
        {
            get { return _request.Headers; }
        }

        /// <summary>
        /// This is an empty collection, created once for each instance and never filled here.
        /// </summary>
        public override NameValueCollection QueryString { get; } = new NameValueCollection();

        public override string RemoteUserAddress
        {
            // Reports only the IP part of the socket's remote endpoint and drops the port.
            get { return (_request.BaseSocket.RemoteEndPoint as IPEndPoint).Address.ToString(); }
        }

        public override Stream InputStream
        {
            get { return _request.readasstream(); }
        }


        g.xdic _dic;
        public override g.xdic Json
        {
            get
            {
                if (_dic == null)
                {
                    // Any parse error leaves an empty dictionary, cached like a successful result,
                    // so the failure is neither retried nor reported.
                    try
                    {
                        _dic = g.xjson.dictify(this.Body);
                    }
                    catch
                    {
                        _dic = new g.xdic();
                    }
                }
                return _dic;
            }
        }

        public override string Body
        {
            get { return _request.Body; }
        }


    }
}
