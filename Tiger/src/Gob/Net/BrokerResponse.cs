using System.Collections.Specialized;

namespace Gob.Net
{
    /// <summary>
    /// Headers is virtual with no setter, so it is null unless a subclass overrides it, as
    /// HttpBrokerResponse and TeroBrokerResponse do.
    /// </summary>
    public abstract class BrokerResponse
    {
        public abstract void Write(string text);
        public abstract void WriteFile(string filename);
        public virtual NameValueCollection Headers { get; }
    }
}
