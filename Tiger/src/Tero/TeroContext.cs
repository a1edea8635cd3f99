using Gob;

namespace Tero
{
    /// <summary>
    /// 提供请求的上下文信息
    /// </summary>
    public class TeroContext
    {
        /// <summary> 请求 </summary>
        public TeroRequest Request { get; private set; }

        /// <summary> 响应 </summary>
        public TeroResponse Response { get; private set; }

        /// <summary>
        /// Pairs one request with its response. Neither can be replaced from outside the class.
        /// </summary>
        internal TeroContext(TeroRequest req, TeroResponse res)
        {
            Request = req;
            Response = res;
        }
    }
}
