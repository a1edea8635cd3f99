/*
 * Builds the hub websocket address and frames that are sent without calling TunoFrame.Finish.
 */
using System;
using Gob;

namespace Tuno
{
    /// <summary>
    /// 经 websocket 连接路由站时用的帮助方法
    /// </summary>
    public static class TunoHelper
    {
        public static Uri BuildWsUri(string host, int port)
            => new Uri("ws://" + host + ":" + port + "/");

        /// <summary> 建立一帧（websocket 自带长度，帧头的长度字段留 0） </summary>
        public static BufferStream CreateStream(TunoAction action, bool zip, bool ws, int capacity)
        {
            // Finish is not called, so the length field stays zero; one extra zero byte follows
            // the four-byte head.
            var bs = TunoFrame.Create(action, zip, capacity);
            bs.WriteByte(0);
            return bs;
        }
    }
}
