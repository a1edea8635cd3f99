/*
 * Server-side loop for one connection. Handle calls onhandle repeatedly, and each call reads one
 * request head and body, looks up the lower-cased action in Broker._methods, and creates an
 * instance of that method's declaring type. It then invokes the method and sends the response. The
 * loop ends when a head cannot be read, when a SocketException surfaces while sending an error
 * reply, or on any exception, which is logged. Requests on one socket are therefore served one at
 * a time, in order. onhandle_pure follows the same steps with TeroHandler types instead of Broker.
 */
using System;
using Gob;
using System.Net.Sockets;
using Gob.Logging;
using Tero;
using Gob.Net;
using System.Text;
using Tuno;
using Jalmevik;

namespace Tero
{
    /// <summary>
    /// 响应连接的句柄
    /// </summary>
    public class TeroSocket : IWorkerHandler
    {
        /// <summary>
        /// When set, the first request's marker byte is supplied rather than read from the socket.
        /// It is cleared after that first head.
        /// </summary>
        internal bool _redirect_from_http = false;
        private Socket _Socket;
        private RequestFrom _from;
        /// <summary> Broker 没有该路由时交给它（如连接令牌的命令），它已作答时返回 true </summary>
        internal Func<string, TeroRequest, bool> _unrouted = null;

        /// <summary> 处理指定的 Socket </summary>
        /// <param name="socket"></param>
        public void Handle(Socket socket, RequestFrom from)
        {
            _Socket = socket;
            _from = from;
            try
            {
                while (onhandle()) ;
            }
            catch (SocketException sex)
            {
                // Socket errors are logged at Debug level; any other exception is logged as a
                // warning. Either way the connection's loop is over.
                Logger.Debug($"{sex.SocketErrorCode} {sex.Message}", "T-SOCKET");
            }
            catch (Exception ex)
            {
                var bex = ex.GetBaseException();
                Logger.Warning($"{bex.GetType()} {bex.Message}", "T-SOCKET");
            }
            Logger.Debug("tero socket handler closed");
        }

        /// <summary>
        /// TeroHandler variant. It reads the body only after the route is found, and it writes
        /// errors as plain text with the stack trace.
        /// </summary>
        bool onhandle_pure()
        {
            var req = new TeroRequest { BaseSocket = _Socket, _redirect = _redirect_from_http };
            // 握手
            if (!req.readhead(false))
                return false;

            if (_redirect_from_http)
            {
                _redirect_from_http = false;
            }

            // Actions are matched in lower case. A name without a leading slash is looked up under
            // /server/token/, so "Ping" becomes "/server/token/ping". An empty action throws on
            // action[0], which ends Handle's loop.
            var action = req.Action.ToLower();
            if (action[0] != '/')
            {
                action = "/server/token/" + action;
            }
            if (!Broker._methods.ContainsKey(action))
            {
                // An unknown action gets a NotFound head with no body, and the connection stays
                // open for the next request.
                new TeroResponse
                {
                    StatusCode = TeroStatusCode.NotFound,
                    BaseSocket = req.BaseSocket
                }.sendhead(false);
                return true;
            }

            var method = Broker._methods[action];
            Logger.Debug("invoke initing");

            var handler =
                Activator.CreateInstance(method.DeclaringType) as TeroHandler;
            var rsp = new TeroResponse { BaseSocket = req.BaseSocket };
            req.readbody();
            handler.OnInit(new TeroContext(req, rsp));

            // With no ActionConfigAttribute on the method, OnLoad and OnUnload run; with one, its
            // NeedInit decides.
            var actcfg = g.xapi.attr<ActionConfigAttribute>(method, false);
            var needinit = actcfg == null || actcfg.NeedInit;
            try
            {
                // Any failure in OnLoad, the action or the flush becomes a ServerError reply with
                // the exception text as its body. Reflection wraps exceptions from the action, so
                // the base exception is the one reported. The connection continues unless that
                // base exception is a SocketException.
                try
                {
                    if (needinit)
                    {
                        handler.OnLoad();
                    }
                    Logger.Debug("invoking", action, "...");
                    method.Invoke(handler, null);
                    Logger.Debug("invoked");
                    handler.OnFlush();
                }
                catch (Exception ex)
                {
                    var bex = ex.GetBaseException();
                    rsp.StatusCode = TeroStatusCode.ServerError;
                    rsp.Headers.Clear();
                    var descrip = $"[{bex.GetType()}] {bex.Message}\r\n{bex.StackTrace}";
                    var buf = Encoding.UTF8.GetBytes(descrip);
                    rsp.BodyLength = buf.Length;
                    rsp.sendhead(false);
                    rsp.BaseSocket.Send(buf);
                    Logger.Error(bex.Message, "1659");
                    Logger.Debug(bex.StackTrace);
                    if (bex is SocketException)
                        return false;
                }
            }
            finally
            {
                // OnUnload runs even after an error, and its own failures are only logged.
                try
                {
                    if (needinit)
                    {
                        handler.OnUnload();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"1454 {ex.GetType()} {ex.Message}");
                    Logger.Warning(ex.StackTrace);
                }
            }
            Logger.Debug("invoke exit");
            return true;
        }


        /// <summary>
        /// Main request step used by Handle. It returns false to stop the loop when the head cannot
        /// be read or the error reply hit a SocketException.
        /// </summary>
        bool onhandle()
        {
            var req = new TeroRequest { BaseSocket = _Socket, From = _from, _redirect = _redirect_from_http };
            // 握手
            if (!req.readhead(false))
                return false;

            if (_redirect_from_http)
            {
                _redirect_from_http = false;
            }

            // The body is read before routing, so an unrouted or NotFound request leaves none of
            // its bytes on the socket.
            req.readbody();
            var action = req.Action.ToLower();
            if (action[0] != '/')
            {
                action = "/server/token/" + action;
            }
            if (!Broker._methods.ContainsKey(action))
            {
                // _unrouted gets the first chance at an unknown action. When it returns true it
                // has already replied, and NotFound is skipped.
                if (_unrouted != null && _unrouted(action, req))
                    return true;
                new TeroResponse
                {
                    StatusCode = TeroStatusCode.NotFound,
                    BaseSocket = req.BaseSocket
                }.sendhead(false);
                return true;
            }

            var method = Broker._methods[action];
            Logger.Debug("invoke initing");

            // A fresh Broker instance is created for each request, so instance fields do not carry
            // over between requests.
            var broker = Activator.CreateInstance(method.DeclaringType) as Broker;

            var rsp = new TeroResponse { BaseSocket = req.BaseSocket };
            var actcfg = g.xapi.attr<ActionConfigAttribute>(method, false);
            var needinit = actcfg == null || actcfg.NeedInit;

            try
            {
                try
                {
                    // The status starts as Success before the action runs, and the action may
                    // change it.
                    rsp.StatusCode = TeroStatusCode.Success;
                    broker.init(new TeroBrokerRequest(req), new TeroBrokerResponse(rsp));
                    if (needinit) broker.OnLoad();
                    Logger.Debug("invoking", action, "...");
                    method.Invoke(broker, null);
                    Logger.Debug("invoked");
                    rsp.flush();
                }
                catch (Exception ex)
                {
                    var bex = ex.GetBaseException();
                    rsp.StatusCode = TeroStatusCode.ServerError;
                    rsp.Headers.Clear();
                    // The error body holds the exception's full type name, message and stack under
                    // these keys, turned into a string and sent as UTF-8.
                    var body = new g.xdic
                    {
                        ["type"] = bex.GetType().FullName,
                        ["message"] = bex.Message,
                        ["stack"] = bex.StackTrace,
                    };
                    var descrip = g.xjson.stringify(body);
                    var buf = Encoding.UTF8.GetBytes(descrip);
                    rsp.BodyLength = buf.Length;
                    rsp.sendhead(false);
                    rsp.BaseSocket.Send(buf);
                    Logger.Error(bex.Message, "1659");
                    Logger.Debug(bex.StackTrace);
                    if (bex is SocketException)
                        return false;
                }
            }
            finally
            {
                try
                {
                    // As in the handler path, unload failures are logged and do not stop the loop.
                    if (needinit) broker.OnUnload();
                }
                catch (Exception ex)
                {
                    Logger.Error($"1454 {ex.GetType()} {ex.Message}");
                    Logger.Warning(ex.StackTrace);
                }
            }
            Logger.Debug("invoke exit");
            return true;
        }
    }
}
