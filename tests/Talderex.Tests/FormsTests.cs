using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Talderex.Forms;
using Xunit;

namespace Talderex.Tests
{
    // Needs a display: CI runs the tests under xvfb-run.
    public class FormsTests
    {
        // Runs press on a timer tick once the next dialog is up.
        static void OnShown(Action<Form> press)
        {
            var t = new Timer { Interval = 300 };
            t.Tick += delegate { t.Stop(); press(Application.OpenForms.Cast<Form>().Last()); };
            t.Start();
        }

        [Fact]
        public void Dialogs_show_status_and_return_results()
        {
            // SplashBox: the worker's status reaches the label; its exception comes back from Work.
            string shown = null;
            var ex = SplashBox.Work(sb =>
            {
                sb.SetStatus("步骤 {0}/{1}", 2, 3);
                shown = ((Form)sb).Controls[0].Text;
                throw new InvalidOperationException("stop");
            });
            Assert.Equal("步骤 2/3", shown);
            Assert.Equal("stop", ex.Message);

            // SmartDialog: its cancel button closes it with Cancel.
            var dlg = new SmartDialog();
            dlg.Shown += delegate { OnShown(f => f.Controls[1].Controls.Cast<Button>().First(b => b.Text == "取消").PerformClick()); };
            Assert.Equal(DialogResult.Cancel, dlg.ShowDialog());

            // MsgBox: caption and formatted text shown, answer returned.
            string caption = null, text = null;
            MsgBox.Title = "Talderex";
            OnShown(f =>
            {
                caption = f.Text;
                text = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                f.DialogResult = DialogResult.No;
            });
            Assert.Equal(DialogResult.No, MsgBox.ShowYesNo("保存 {0} 件货品?", 2));
            Assert.Equal("Talderex", caption);
            Assert.Equal("保存 2 件货品?", text);
        }

        [Fact]
        public void TreaView_moves_nodes_by_path()
        {
            TreeView left = new TreeView(), right = new TreeView();
            left.Nodes.Add("A").Nodes.Add("B").Nodes.Add("C");
            right.Nodes.Add("A").Nodes.Add("E");
            var tv = new TreaView();
            tv.Bind(left, right);
            tv.Move(left.Nodes[0].Nodes[0].Nodes[0]);
            Assert.Equal("A(E,B(C))", Show(right.Nodes));
            Assert.Empty(left.Nodes);    // A and B left empty are pruned
            tv.Move(right);
            Assert.Equal("A(E,B(C))", Show(left.Nodes));
            Assert.Empty(right.Nodes);
        }

        static string Show(TreeNodeCollection nodes)
        {
            return string.Join(",", nodes.Cast<TreeNode>().Select(n => n.Text + (n.Nodes.Count > 0 ? "(" + Show(n.Nodes) + ")" : "")));
        }
    }
}
