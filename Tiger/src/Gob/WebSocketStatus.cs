namespace Gob
{
    /// <summary>
    /// websocket 连接状态
    /// </summary>
    public enum WebSocketStatus
    {
        Connecting,
        Open,
        Closing,
        Closed
    }
}
