/*
 * Base for message handlers. TeroSocket calls OnInit with the request/response context, then
 * OnLoad when enabled, the action method, OnFlush to send the buffered response, and finally
 * OnUnload.
 */
using Gob;

namespace Tero
{
    /// <summary>
    /// Представляет обработчик пришедшего сообщения.
    /// </summary>
    public abstract class TeroHandler
    {
        public TeroContext Context { get; private set; }

        public TeroRequest Request { get { return Context.Request; } }

        public TeroResponse Response { get { return Context.Response; } }

        internal void OnInit(TeroContext context)
        {
            Context = context;
        }

        internal void OnFlush()
        {
            Response.flush();
        }

        protected internal virtual void OnLoad()
        { }

        protected internal virtual void OnUnload()
        { }
    }
}
