/*
 * Worker side of a long-lived link to the hub given by hubhost and hubport. Start runs Authen in
 * the background. Authen connects, retrying after 180 seconds on a SocketException, then authentcp
 * sends a Report frame with authentication data that DestServ writes from the ids and
 * TunoServer._secret. On status 0 it logs the endpoint from the reply, and handle passes the
 * socket to a new T, which serves requests marked as coming from TUNO until it returns, after
 * which the socket is closed. authen_ws performs the same exchange over a WebSocket handshake.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Gob;
using Gob.Logging;

namespace Tuno
{
    /// <summary>
    /// 建立 worker socket
    /// </summary>
    /// <typeparam name="T">消息处理句柄</typeparam>
    public class WorkerSocket<T> : TunoSocket where T : IWorkerHandler, new()
    {
        /// <summary>
        /// Identify the service this worker offers and are passed to DestServ in both
        /// authentication paths.
        /// </summary>
        protected int _corpid, _branchid;
        protected string _servid;

        public WorkerSocket(int corpid, int branchid, string servid,
            string hubhost = null, int hubport = 0)
            : base(hubhost, hubport)
        {
            _corpid = corpid;
            _branchid = branchid;
            _servid = servid;
        }

        /// <summary>
        /// 启动
        /// </summary>
        public void Start()
        {
            // Start returns at once. An exception escaping Authen (anything other than a
            // SocketException from Connect) faults the task and is logged with a note that no
            // further attempt follows.
            TaskEx.Run(Authen)
                .ContinueWith(t =>
                              {
                                  t.ShowResult(@"WORKER-AUTHEN");
                                  if (t.IsFaulted)
                                  {
                                      var bex = t.Exception.GetBaseException();
                                      Logger.Error("Authen ERROR: " + bex.Message + " 。后续不会再尝试连接路由站，需要连接请重启程序。");
                                  }
                              });
        }

        /// <summary>
        /// 授权当期woker目的服务，与tuno服务端保持连接。
        /// </summary>
        public void Authen()
        {
            try
            {
                Connect();
            }
            catch (SocketException sex)
            {
                // 30*6 gives 180 seconds. The retry is only scheduled and Authen returns at once,
                // so each failure queues one later attempt whose task result is not observed.
                var retrywaitsec = 30*6;
                Logger.Debug(string.Format("Connect status: {0}, retry in {1} second(s)", sex.SocketErrorCode,
                    retrywaitsec));
                TaskEx.Delay(retrywaitsec*1000).ContinueWith(t => Authen());
                return;
            }

            Logger.Verbose("Worker authenticating...");
            authentcp();
        }

        void authen_ws()
        {
            // A failed WebSocket handshake schedules Authen again after 15 seconds.
            if (!WebSocket.ClientShake(BaseSocket,
                TunoHelper.BuildWsUri(TunoSocket.current_tuno_host, TunoSocket.current_tuno_port)))
            {
                var retrywaitsec = 15;
                Logger.Warning(string.Format("ws shake failed, retry in {0} second(s)", retrywaitsec));
                TaskEx.Delay(retrywaitsec*1000).ContinueWith(t => Authen());
                return;
            }

            var dest = new DestServ(_corpid, _branchid, _servid);
            var bs = TunoHelper.CreateStream(TunoAction.Report, false, true, 300);
            dest.WriteAuthenTo(bs, TunoServer._secret);
            WebSocket.Send(BaseSocket, true, bs);
            var buff = WebSocket.Receive(BaseSocket);
            if (buff == null)
            {
                Logger.Warning("tuno report failed - no reply");
                return;
            }

            Logger.Information("PIPE Authenticated");
            Logger.Verbose(buff);
            // The reply is read as two bytes, a 16-bit size, a 32-bit IPv4 address and a 16-bit
            // port. Only the address and port are used, for logging.
            var dbs = BufferStream.Attach(buff);
            dbs.ReadByte();
            var v = dbs.ReadByte();
            var size = dbs.ReadInt16();
            var ip = dbs.ReadInt32();
            var port = dbs.ReadInt16();
            var tuno = new IPEndPoint((uint)ip, (ushort)port);
            var localep = BaseSocket.LocalEndPoint;
            Logger.Verbose(string.Format("PIPE: {0} <-> {1}", localep, tuno));
            handle();
        }

        private void authentcp()
        {
            var dest = new DestServ(_corpid, _branchid, _servid);

            // The frame holds the Report action, a zero byte, the authentication block and a zero
            // byte for an empty header list. TunoFrame.Finish completes it before it is sent.
            var bs = TunoFrame.Create(TunoAction.Report, false, 1024);
            bs.WriteByte(0);
            dest.WriteAuthenTo(bs, TunoServer._secret);

            bs.WriteByte(0); // headers

            TunoFrame.Finish(bs);

            BaseSocket.Send(bs.Buffer, 0, bs.Length);
            // A single Receive into the frame's own buffer takes the reply, and parsing covers
            // only the bytes received.
            var size = BaseSocket.Receive(bs.Buffer);
            if (size > 0)
            {
                var xbs = BufferStream.Attach(bs.Buffer, 0, size);
                xbs.Position += 4; // skip tag, action, format
                // Status 0 means success. Any other value is followed by a reason string, and
                // authentication ends without handling.
                var status_code = xbs.ReadInt16();
                if (status_code == 0)
                {
                    Logger.Information("PIPE Authenticated");
                    // One byte is skipped before the endpoint, whose address and port are only
                    // logged.
                    xbs.ReadByte();
                    var ip = xbs.ReadInt32();
                    var port = xbs.ReadInt16();
                    var tuno = new IPEndPoint((uint)ip, (ushort)port);
                    var localep = BaseSocket.LocalEndPoint;
                    Logger.Verbose(string.Format("PIPE: {0} <-> {1}", localep, tuno));
                }
                else
                {
                    var reason = xbs.ReadString();
                    Logger.Warning("tuno report failed", reason, status_code);
                    return;
                }
            }
            else
            {
                // No retry is scheduled after a missing reply or a rejected report.
                Logger.Warning("tuno report failed - no reply");
                return;
            }
            handle();
        }

        void handle()
        {
            // The handler runs on a background task. When Handle returns for any reason, the
            // continuation closes the socket.
            TaskEx.Run(() => new T().Handle(BaseSocket, RequestFrom.TUNO))
                .ContinueWith(t =>
                              {
                                  t.ShowResult("WORKER-HANDLER");
                                  Close();
                                  Logger.Verbose("worker socket closed");
                              });
        }
    }
}
