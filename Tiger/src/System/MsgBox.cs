/*
 * Static wrappers around MessageBox, placed in the System namespace, that give every dialog the
 * same Caption. It also shows toasts through g.Toast and saves exceptions through a legacy method.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace System
{
    /// <summary>
    /// 简化提示框的使用。
    /// </summary>
    public static class MsgBox
    {
        private static w_progressx __form;
        /// <summary>
        /// 消息框的标题栏文本。
        /// </summary>
        public static string Caption { get; set; }

        #region ""
        public static void Show(string text)
        {
            // Each dialog has only an OK button, and the icon marks its severity: information
            // here, warning and error below.
            MessageBox.Show(text, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// 方便对象debug
        /// </summary>
        /// <param name="obj"></param>
        public static void Show(object obj)
        {
            // Prefixes the runtime type name, e.g. an int 5 shows as "[System.Int32] 5".
            Show(String.Format("[{0}] {1}", obj.GetType(), obj));
        }

        /// <summary>
        /// String.Format throws FormatException when the text has unmatched braces, so text with
        /// literal braces belongs in Show(string).
        /// </summary>
        public static void Show(string format, params object[] args)
        {
            Show(String.Format(format, args));
        }
        #endregion

        #region ""
        public static void ShowWarning(string format, params object[] args)
        {
            MessageBox.Show(String.Format(format, args), Caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        #endregion

        #region ""
        public static void ShowError(string format, params object[] args)
        {
            MessageBox.Show(String.Format(format, args), Caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        #endregion

        public static void ShowToast(string text, string type = "")
        {
            // (-9999, -9999) is the point Toast treats as "center on screen"; any non-empty type
            // instead places the toast 20 pixels below the mouse cursor.
            Point pt = new Point(-9999, -9999);
            if (type != string.Empty)
                pt = new Point(Cursor.Position.X, Cursor.Position.Y + 20);
            g.Toast.show(text, pt);
        }

        public static void ShowProgress(string ss, int index)
        {
        }
        /// <summary>
        /// Borderless form with a label and a progress bar docked to the bottom.
        /// </summary>
        private class w_progressx : Form
        {
            delegate void showg(string text, int progress);
            private showg showd;
            private Label sInfo = null;
            private ProgressBar pBar1 = null;
            public w_progressx()
            {
                this.ControlBox = false;
                this.FormBorderStyle = FormBorderStyle.None;
                this.BackColor = Color.Silver;

                sInfo = new Label();
                sInfo.Dock = DockStyle.Bottom;
                this.Controls.Add(sInfo);

                pBar1 = new ProgressBar();
                pBar1.Dock = DockStyle.Bottom;
                pBar1.ForeColor = Color.Green;
                this.Controls.Add(pBar1);

                this.StartPosition = FormStartPosition.CenterScreen;
                // The delegate lets showprogress run showf again on the form's own thread through
                // Invoke.
                this.showd = new showg(showf);
            }
            public void showprogress(string text, int progress)
            {
                // Values above 100 are clamped to 100, the ProgressBar's default maximum.
                if (progress > 100) progress = 100;
                // Calls from another thread are marshalled with Invoke, because WinForms controls
                // may only be changed on the thread that created them.
                if (this.InvokeRequired) this.Invoke(showd, new object[] { text, progress });
                else showf(text, progress);
            }
            private void showf(string text, int progress)
            {
                this.sInfo.Text = text;
                pBar1.Value = progress;
            }
        }
        #region ""
        /// <summary>
        /// 让用户在对话框上选择“是”或“否”。
        /// </summary>
        /// <param name="format">提示的问题。</param>
        /// <returns>用户所做选择。</returns>
        public static DialogResult AnswerYesNo(string format, params object[] args)
        {
            return MessageBox.Show(string.Format(format, args), Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
        #endregion

        #region ""
        /// <summary>
        /// 让用户在对话框上选择“是”、“否”或“取消”。
        /// </summary>
        /// <param name="format">提示的问题。</param>
        /// <returns>用户所做选择。</returns>
        public static DialogResult AnswerYesNoCancel(string format, params object[] args)
        {
            return MessageBox.Show(string.Format(format, args), Caption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        }
        #endregion

        /// <summary>
        /// 保存异常信息
        /// </summary>
        /// <param name="ex"></param>
        [Obsolete("改用 xerr.save_exception")]
        public static void SaveException(Exception ex, string ExceptionType = "")
        {
            // Exceptions labelled WarningException or ServerWarningException are dropped; any
            // other type name, including the default empty string, saves the exception through
            // g.xerr.save_exception.
            switch (ExceptionType)
            {
                case "WarningException":
                case "ServerWarningException":
                    break;

                default:
                    g.xerr.save_exception(ex);
                    break;
            }
        }
    }
}
