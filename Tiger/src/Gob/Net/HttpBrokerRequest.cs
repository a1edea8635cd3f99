/*
 * Adapts an frequest to BrokerRequest, forwarding most properties straight to it. Body and Json
 * are computed on first access and cached for each instance, so repeated reads reuse the same
 * string and dictionary.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Tero;
using Jalmevik.FWS;

namespace Gob.Net
{
    public class HttpBrokerRequest : BrokerRequest
    {

        readonly frequest _request;
        public HttpBrokerRequest(frequest request)
        {
            _request = request;
        }
        public override RequestFrom From
        {
            get { return RequestFrom.HTTP; }
        }

        public override string Action
        {
            get { return _request.RawUrl; }
        }


        public override NameValueCollection Headers
        {
            get { return _request.Headers; }
        }

        public override NameValueCollection QueryString
        {
            get { return _request.QueryString; }
        }

        public override string RemoteUserAddress
        {
            get { return _request.UserHostAddress; }
        }

        public override Stream InputStream
        {
            get { return _request.InputStream; }
        }



        string _body;
        public override string Body
        {
            get
            {
                if (_body == null)
                {
                    // RawBody is decoded once as UTF-8; the JSON branch of Json parses this
                    // string.
                    _body = Encoding.UTF8.GetString(_request.RawBody);
                }
                return _body;
            }
        }

        g.xdic _dic;
        public override g.xdic Json
        {
            get
            {
                if (_dic == null)
                {
                    // A missing Content-Type becomes empty and falls to the unknown-content-type
                    // branch. Matching on the prefix lets parameters pass, so "application/json;
                    // charset=utf-8" still parses as JSON.
                    var ct = Headers["Content-Type"] ?? string.Empty;
                    if (ct.StartsWith("application/x-www-form-urlencoded"))
                    {
                        _dic = new g.xdic();
                        var nvc = _request.Form;
                        foreach (string k in nvc)
                        {
                            _dic[k] = nvc[k];
                        }
                    }
                    else if (ct.StartsWith("application/json"))
                    {
                        try
                        {
                            // A parse failure is not thrown. The error message is stored under
                            // ":error.message" and, because it is cached, every later read returns
                            // it.
                            _dic = g.xjson.dictify(Body);
                        }
                        catch (Exception x)
                        {
                            _dic = new g.xdic(":error.message", x.Message);
                        }
                    }
                    else
                    {
                        // Any other content type yields the same error-shaped dictionary rather
                        // than null.
                        _dic = new g.xdic(":error.message", "unknown content type");
                    }
                }
                return _dic;
            }

        }


    }
}
