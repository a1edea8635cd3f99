/*
 * Shows a borderless, centred splash window with a status line and an elapsed-time clock while a
 * startup delegate runs on its own thread. Work creates the window and blocks in ShowDialog. Once
 * the window is shown, a worker thread calls the delegate, which can call SetStatus to change the
 * status text. Status updates and the finish notification both go back to the UI thread through
 * Invoke, to handlers wired in the constructor. The finish handler stops the clock and sets
 * DialogResult, which closes the dialog, and Work then returns any exception the delegate threw.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
namespace Talderex.Forms
{
    public class SplashBox : Form, ISplashBox
    {
        Label label = new Label();
        Label time = new Label();
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        DateTime timestart = DateTime.Now;
        SplashBox(SplashBoxStart start)
        {
            this.start = start;
            this.SuspendLayout();

            label.Width = 360;
            label.Height = 40;
            label.Location = new System.Drawing.Point(20, 60);
            label.BackColor = Color.Transparent;
            label.ForeColor = Color.White;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            label.Text = "正在初始化系统...";

            time.Width = 100;
            time.Height = 20;
            time.BackColor = Color.Transparent;
            time.ForeColor = Color.White;
            time.TextAlign = System.Drawing.ContentAlignment.BottomRight;
            time.Text = "0:00";

            // The form keeps a margin equal to the label's offset on each side: 360 + 20*2 = 400
            // wide and 40 + 60*2 = 160 high.
            this.Width = label.Width + label.Left * 2;
            this.Height = label.Height + label.Top * 2;

            Font = new Font("Tahoma", 10, FontStyle.Bold);
            BackColor = Color.LightCoral;

            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowInTaskbar = false;

            this.Controls.Add(label);
            this.Controls.Add(time);

            // This runs after the form is sized so the clock sits 5 pixels in from the
            // bottom-right corner: (400-100-5, 160-20-5) = (295, 135).
            time.Location = new Point(Width - time.Width - 5, Height - time.Height - 5);

            this.ResumeLayout(false);

            timer.Interval = 1000;
            timer.Tick += delegate
            {
                // The custom format prints unpadded minutes and an escaped colon, so 75 seconds
                // shows as 1:15.
                time.Text = (DateTime.Now - timestart).ToString("m\\:ss");
                time.Update();
            };
            SetStatusEvent += (sender, e) =>
            {
                label.Text = e.Object as string;
                label.Update();
            };
            WorkFinishEvent += (sender, e) =>
            {
                timer.Enabled = false;
                // The worker thread sets exresult before it invokes this handler, so a thrown
                // exception yields Cancel.
                if (exresult == null)
                {
                    this.DialogResult = DialogResult.OK;
                }
                else
                {
                    this.DialogResult = DialogResult.Cancel;
                }
            };

            timer.Enabled = true;
            // The worker starts on Shown so the window handle exists before the worker calls
            // Invoke on it.
            this.Shown += delegate { new Thread(threadhelper).Start(this); };
        }

        static void threadhelper(object obj)
        {
            var sb = obj as SplashBox;
            try
            {
                // The delegate receives the splash box itself so it can report progress through
                // SetStatus.
                sb.start(sb);
            }
            catch (Exception ex)
            {
                // The exception is stored rather than left to end the thread, so the finish
                // notification below still runs.
                sb.exresult = ex;
            }
            // Invoke runs the finish handler on the UI thread and waits for it to return.
            sb.Invoke(sb.WorkFinishEvent, null, new SnowEventArgs());
        }
        SplashBoxStart start = null;
        Exception exresult = null;
        /// <summary>发生在进度改变时
        /// </summary>
        event EventHandler<SnowEventArgs> SetStatusEvent;
        /// <summary>刷新状态
        /// </summary>
        public void SetStatus(string format, params object[] args)
        {
            // The text is formatted on the calling thread, and the label change then runs on the
            // UI thread while the caller waits.
            Invoke(SetStatusEvent, null, new SnowEventArgs { Object = string.Format(format, args) });
        }
        /// <summary>发生在工作完成时
        /// </summary>
        event EventHandler<SnowEventArgs> WorkFinishEvent;
        /// <summary>程序启动器。启动动画
        /// </summary>
        /// <param name="start">指向启动动作的委托</param>
        /// <returns>出现过的异常，无异常发生返回null</returns>
        public static Exception Work(SplashBoxStart start)
        {
            SplashBox sb = new SplashBox(start);
            sb.ShowDialog();
            // ShowDialog returns only after the finish handler sets DialogResult, so exresult is
            // final here, and null means the delegate completed without throwing.
            return sb.exresult;
        }
    }
}
