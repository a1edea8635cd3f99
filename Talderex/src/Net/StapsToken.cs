/*
 * Server token that parses each received frame into a request and builds the response into the
 * send frame, turning a handler exception into an error response. The Request and Response objects
 * are created once per token and reset for each frame.
 */
using System;
using System.Net.Sockets;

namespace Talderex.Net
{
    public abstract class StapsToken : SpeToken
    {
        public StapRequest Request { get; private set; }
        public StapResponse Response { get; private set; }
        public StapsToken()
        {
            this.Request = new StapRequestServer();
            this.Response = new StapResponseServer();
        }
        public override bool BeforeLoad()
        {
            // If the base check fails, the frame is not parsed and the response is not reset.
            if (!base.BeforeLoad()) return false;
            this.Request.Parse(this.FrameRecvStream);
            this.Response.Status = StapResponseStatusEnum.OK;
            // Headers and body are cleared because the same Response object serves every frame on
            // this token.
            this.Response.Headers.Clear();
            this.Response.Body.SetLength(0);
            return true;
        }
        protected override void OnBeforeSend(Exception ex)
        {
            if (ex != null)
            {
                // The exception message goes back to the client as the error text, so a failing
                // handler still produces a reply.
                this.Response.Status = StapResponseStatusEnum.Error;
                this.Response.ErrorMessage = ex.Message;
            }
            // The response is written into the send frame before the base send step runs.
            this.Response.Build(FrameSendStream);
            base.OnBeforeSend(ex);
        }
    }
}
