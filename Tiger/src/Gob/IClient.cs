namespace Gob
{
    /// <summary>
    /// 访问客户端
    /// </summary>
    public interface IClient
    {
    }
}
