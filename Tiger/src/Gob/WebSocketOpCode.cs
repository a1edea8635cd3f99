/*
 * The values match the 4-bit opcode field of a frame, and the codes between them are left out.
 */
namespace Gob
{
    /// <summary>
    /// websocket 帧的操作码（RFC 6455）
    /// </summary>
    public enum WebSocketOpCode
    {
        Continue = 0,
        Text = 1,
        Binary = 2,
        Close = 8,
        Ping = 9,
        Pong = 10
    }
}
