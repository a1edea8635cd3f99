namespace g
{
    /// <summary>
    /// 程序的运行方式
    /// </summary>
    public enum app_run_type_enum
    {
        Debug,
        Publish,
        service
    }
}
