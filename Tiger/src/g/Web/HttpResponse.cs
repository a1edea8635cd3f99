/*
 * Carries only the header collection of an HTTP response.
 */
using System.Collections.Specialized;

namespace g.Web
{
    /// <summary>
    /// HTTP 响应（只有响应头）
    /// </summary>
    public class HttpResponse
    {
        public NameValueCollection Headers { get; } = new NameValueCollection();
    }
}
