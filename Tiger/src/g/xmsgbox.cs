/*
 * Shows text in an error box through System.MsgBox.ShowError.
 */
namespace g
{
    /// <summary>
    /// 消息框
    /// </summary>
    public static class xmsgbox
    {
        public static void error(string text)
        {
            System.MsgBox.ShowError("{0}", text);
        }
    }
}
