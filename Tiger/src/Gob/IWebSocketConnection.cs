/*
 * Contract for a disposable websocket connection that sends one opcode frame from a byte range,
 * either blocking or as a Task returning an int.
 */
using System;
using System.Threading.Tasks;

namespace Gob
{
    /// <summary>
    /// websocket 连接
    /// </summary>
    public interface IWebSocketConnection : IDisposable
    {
        int Send(WebSocketOpCode opcode, byte[] buffer, int offset, int count);

        Task<int> SendAsync(WebSocketOpCode opcode, byte[] buffer, int offset, int count);
    }
}
