namespace g
{
    /// <summary>
    /// 日志级别（error 与 Error 两种写法都在使用）
    /// </summary>
    public enum xloglevel
    {
        All,
        debug,
        info,
        warning,
        error,
        Error,
        critical
    }
}
