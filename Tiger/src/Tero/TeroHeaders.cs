/*
 * Header name/value collection used in message heads; it adds nothing to NameValueCollection.
 */
using System.Collections.Specialized;
using Gob;

namespace Tero
{
    /// <summary>
    /// 含有头信息的集合
    /// </summary>
    public class TeroHeaders : NameValueCollection
    {
        public TeroHeaders()
        {
        }
    }
}
