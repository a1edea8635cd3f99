/*
 * One shared borderless, topmost wait window is created on demand and reused while it is still
 * alive. Its single label shows the current text. The window is shown modelessly, so the caller
 * keeps running, and it is closed and dropped by HideWaitBox. The style argument is accepted but
 * not read.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Jalmevik.Forest
{
    /// <summary>
    /// 桌面端的公共界面功能
    /// </summary>
    public static partial class F
    {
        static Form __waitbox = null;

        /// <summary>
        /// 显示等待提示窗（置顶、无边框、屏幕居中）；已显示时只更新文字。style 为样式名，目前只有普通样式。
        /// </summary>
        public static void ShowWaitBox(string text, string style)
        {
            if (__waitbox == null || __waitbox.IsDisposed)
            {
                __waitbox = new Form();
                __waitbox.FormBorderStyle = FormBorderStyle.None;
                __waitbox.StartPosition = FormStartPosition.CenterScreen;
                __waitbox.TopMost = true;
                __waitbox.ShowInTaskbar = false;
                __waitbox.Size = new Size(320, 80);
                __waitbox.Controls.Add(new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle });
            }
            // Controls[0] is always the filling label added at creation. DoEvents lets the window
            // paint at once, even though the caller is about to block the UI thread with long
            // work.
            __waitbox.Controls[0].Text = text;
            __waitbox.Show();
            Application.DoEvents();
        }

        /// <summary>
        /// 关闭等待提示窗
        /// </summary>
        public static void HideWaitBox()
        {
            if (__waitbox == null) return;
            // Closing a modeless form disposes it. Clearing the field makes the next ShowWaitBox
            // build a fresh window.
            __waitbox.Close();
            __waitbox = null;
        }
    }
}
