/*
 * Abstract view of an incoming request that the HTTP and Tero adapters implement. Every property
 * is a get-only virtual, so it returns null unless a subclass overrides it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using Tero;

namespace Gob.Net
{
    public abstract class BrokerRequest
    {
        public virtual RequestFrom From { get; }
        public virtual string Action { get; }
        public virtual NameValueCollection Headers { get; }
        public virtual NameValueCollection QueryString { get; }
        public virtual string RemoteUserAddress { get; }
        public virtual Stream InputStream { get; }
        public virtual g.xdic Json { get; }
        public virtual string Body { get; }
 


    }
}
