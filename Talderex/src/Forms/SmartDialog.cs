/*
 * Base dialog form assembled in code. It has a white ClientPanel, exposed to subclasses for their
 * content, above a grey bottom toolbar holding OK and Cancel. Button clicks and the Enter and
 * Escape keys, caught at form level through KeyPreview, all route to the virtual OnOK and
 * OnCancel. These set DialogResult, which closes a modal dialog, so an override can decide whether
 * and how the dialog closes.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Talderex.Forms
{
    public class SmartDialog : Form
    {
        protected Panel ClientPanel;

        public SmartDialog()
        {
		FlowLayoutPanel ToolBarPanel = new FlowLayoutPanel();
		Button ButtonOK = new Button();
		Button ButtonCancel = new Button();
		ClientPanel = new Panel();

		ToolBarPanel.SuspendLayout();
		ClientPanel.SuspendLayout();
		SuspendLayout();

		//
		//ToolBarPanel
		//
		ToolBarPanel.BackColor = Color.WhiteSmoke;
		ToolBarPanel.Dock = DockStyle.Bottom;
		ToolBarPanel.FlowDirection = FlowDirection.RightToLeft;
		ToolBarPanel.Padding = new Padding(0, 10, 5, 0);
		ToolBarPanel.Size = new Size(451, 50);
		// With RightToLeft flow the first control added lands at the right edge, so Cancel is
		// added first and sits rightmost with OK to its left.
		ToolBarPanel.Controls.Add(ButtonCancel);
		ToolBarPanel.Controls.Add(ButtonOK);
		//
		//ButtonOK
		//
		ButtonOK.Margin = new Padding(0, 0, 10, 0);
		ButtonOK.Size = new Size(80, 30);
		// The high TabIndex values keep both buttons after any content controls in the tab order.
		ButtonOK.TabIndex = 998;
		ButtonOK.Text = "确定";
		ButtonOK.UseVisualStyleBackColor = true;
		ButtonOK.Click += (sender, e) => OnOK();
		//
		//ButtonCancel
		//
		ButtonCancel.Margin = new Padding(0, 0, 10, 0);
		ButtonCancel.Size = new Size(80, 30);
		ButtonCancel.TabIndex = 999;
		ButtonCancel.Text = "取消";
		ButtonCancel.UseVisualStyleBackColor = true;
		ButtonCancel.Click += (sender, e) => OnCancel();
		//
		//ClientPanel
		//
		ClientPanel.Dock = DockStyle.Fill;
		ClientPanel.BackColor = Color.White;
		//
		//SmartDialog
		//
		AutoScaleDimensions = new SizeF(8, 17);
		AutoScaleMode = AutoScaleMode.Font;
		ClientSize = new Size(451, 211);
		// The fill panel is added before the bottom toolbar, so the toolbar claims its strip first
		// during docking and ClientPanel fills only the remaining area.
		Controls.Add(ClientPanel);
		Controls.Add(ToolBarPanel);
		Font = new Font("Tahoma", 10.5F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
		KeyPreview = true;
		StartPosition = FormStartPosition.CenterScreen;
		KeyDown += SmartDialog_KeyDown;

		ToolBarPanel.ResumeLayout(false);
		ClientPanel.ResumeLayout(false);
		ClientPanel.PerformLayout();
		ResumeLayout(false);
        }

        private void SmartDialog_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.KeyCode == Keys.Return)
            {
                // Marking the key handled and suppressing its KeyPress keeps the focused child
                // control from also acting on Enter.
                e.SuppressKeyPress = true;
                e.Handled = true;
                OnOK();
            }
            else if(e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                e.Handled = true;
                OnCancel();
            }
        }

        protected virtual void OnOK()
        {
            DialogResult = DialogResult.OK;
        }

        protected virtual void OnCancel()
        {
            DialogResult = DialogResult.Cancel;
        }
    }
}
