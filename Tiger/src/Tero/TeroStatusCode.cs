namespace Tero
{
    /// <summary>
    /// Tero 响应状态码
    /// </summary>
    public enum TeroStatusCode : short
    {
        None = 0,
        Success = 200,
        NotFound = 404,
        ServerError = 500
    }
}
