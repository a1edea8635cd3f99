/*
 * Shows short messages in one borderless, topmost gray window without taking focus. Both static
 * show methods create that window on first use and keep it in a static field, then pass the text
 * to TheForm. TheForm sizes the window to its label, positions it, shows it through ShowWindow and
 * starts a three-second timer that hides it again. A mouse press on the window also hides it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace g
{
    /// <summary>
    /// Toast 框，用于显示短消息提示（淡显）
    /// </summary>
    public sealed class Toast
    {
        private static TheForm __form;
        /// <summary>
        /// 在屏幕中间显示 bpm
        /// </summary>
        /// <param name="text"></param>
        public static void show(string text)
        {
            // 首次使用时创建 Toast 专用的窗口
            if (__form == null)
            {
                // The window is shown and hidden once right after creation, so its native window
                // exists before the first message.
                __form = new TheForm();
                __form.Show();
                __form.Hide();

                // 鼠标按下事件
                __form.MouseDown += (s1, e1) => (s1 as Form).Hide();
            }

            // Unlike show(string, Point), this displays empty text instead of hiding the window.
            __form.Show(text);
        }

        /// <summary>
        /// 指定位置显示 bpm
        /// </summary>
        /// <param name="text"></param>
        /// <param name="pt">(-9999, -9999) 中间显示</param>
        public static void show(string text, Point pt)
        {
            // 首次使用时创建 Toast 专用的窗口
            if (__form == null)
            {
                __form = new TheForm();
                __form.Show();
                __form.Hide();

                // 鼠标按下事件
                __form.MouseDown += (s1, e1) => (s1 as Form).Hide();
            }

            // Null or empty text hides the current toast at once and starts no timer.
            if (string.IsNullOrEmpty(text))
            {
                __form.Hide();
                return;
            }
            
            __form.Show(text, pt);
        }

        /// <summary>
        /// Toast 窗口
        /// </summary>
        private class TheForm : Form
        {
            private const int __form_padding = 10;
            private Label __label;
            private System.Windows.Forms.Timer __timer;
            /// <summary>
            /// Bounds are read from the primary screen once, at construction, so centering always
            /// uses that screen.
            /// </summary>
            private readonly Rectangle __bound = Screen.PrimaryScreen.Bounds;

            public TheForm()
            {
                // 基本属性
                this.FormBorderStyle = FormBorderStyle.None;
                this.ControlBox = false;
                this.BackColor = Color.FromArgb(128, 128, 128);
                this.ShowInTaskbar = false;
                this.TopMost = true;
                this.StartPosition = FormStartPosition.Manual;
                this.Visible = false;

                // 标签
                __label = new Label
                {
                    ForeColor = Color.White,
                    BackColor = Color.Transparent,
                    AutoSize = true,
                    Location = new Point(__form_padding, __form_padding)
                };
                this.Controls.Add(__label);

                // 自动计时器
                __timer = new System.Windows.Forms.Timer { Interval = 3000 };
                __timer.Tick += (s1, e1) =>
                {
                    __timer.Stop();
                    this.Hide();
                };
            }

            /// <summary>
            /// 在屏幕中间显示 bpm
            /// </summary>
            /// <param name="text"></param>
            public void Show(string text)
            {
                // Stopping the timer before restarting it gives a new message its full three
                // seconds instead of what was left of the previous one.
                __timer.Stop();
                __label.Text = text;

                // 注意，这几个属性改变会造成 NativeMethods.ShowWindow 返回时窗口已经显示。
                // 也就是说 Show 事件已经触发，可能会因为各种处理上的冲突而出现问题。
                // 所以最后使用 NativeMethods.ShowWindow 显示。

                this.Width = __label.Width + 20;
                // Width and height add 20 pixels, the 10-pixel padding on each side of the label
                // placed at (10, 10).
                this.Height = __label.Height + 20;
                // Centered on the primary screen: with bounds 1920 wide and a 200-pixel window, x
                // = (1920 - 200) / 2 = 860.
                this.Location = new Point((__bound.Width - this.Width) / 2, (__bound.Height - this.Height) / 2);

                // SW_SHOWNOACTIVATE shows the window while focus stays with the active window.
                NativeMethods.ShowWindow(Handle, NativeMethods.SW_SHOWNOACTIVATE);
                __timer.Start();
            }

            /// <summary>
            /// 在指定位置显示 bpm
            /// </summary>
            /// <param name="text"></param>
            /// <param name="pt">相对整个屏幕</param>
            public void Show(string text, Point pt)
            {
                __timer.Stop();
                __label.Text = text;

                // 与 Show(string) 相同的顾虑

                this.Width = __label.Width + 20;
                this.Height = __label.Height + 20;

                // Both coordinates below -100 mean "center", which covers the (-9999, -9999) value
                // sent by MsgBox.ShowToast; otherwise pt is the top-left corner in screen
                // coordinates.
                if (pt.X < -100 && pt.Y < -100)
                {
                    // (-9999, -9999) 中间显示
                    this.Location = new Point((__bound.Width - this.Width) / 2, (__bound.Height - this.Height) / 2);
                }
                else
                {
                    this.Location = pt;
                }

                NativeMethods.ShowWindow(Handle, NativeMethods.SW_SHOWNOACTIVATE);
                __timer.Start();
            }
        }
    }
}
