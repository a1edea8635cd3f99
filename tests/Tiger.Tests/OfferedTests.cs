/*
 * Covers three parts outside the Tiger service: a Tuno hub round trip, the xsec secure store, and
 * desktop message helpers. The hub test starts TunoHub.exe under mono on a free port and waits for
 * its first output line. It then points TunoSocket at that port, starts a worker, and sends a
 * request with a header through TunoClient to a route registered from this assembly. The store
 * test checks that a stored value comes back only with the same name and secret. The desktop test
 * closes modal dialogs from a timer so the blocking calls return.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Gob.Net;
using Jalmevik;
using Jalmevik.Forest;
using Tero;
using Tuno;
using Xunit;

namespace Tiger.Tests
{
    [Collection("Broker routes of the test assembly")]   // both fill Broker._methods with _catch_asm
    public class OfferedTests
    {
        [Fact]
        public void A_Tuno_worker_answers_a_TunoClient_through_the_hub()
        {
            // Registers this assembly's routes, including the Echo route called below.
            Broker._catch_asm(typeof(OfferedTests).Assembly);
            int port = Peer.FreePort();
            // Output must be redirected, which needs UseShellExecute off, so the hub's first line
            // can be read as a readiness signal.
            var hub = Process.Start(new ProcessStartInfo("mono", "TunoHub.exe " + port) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // ReadLine blocks until the hub prints, so the worker does not connect before the
                // hub listens.
                Assert.StartsWith("TunoHub listening", hub.StandardOutput.ReadLine());
                // Set before the worker starts, so the worker connects to this hub's port.
                TunoSocket.current_tuno_port = port;
                // The worker's 1001, 2 and "offered" must match the SetConnectionInfo values below
                // for the request to reach it.
                new WorkerSocket<TeroSocket>(1001, 2, "offered").Start();
                using (var c = new TunoClient { ReadTimeout = 10 })
                {
                    c.RequestHeaders["k"] = "v";
                    c.SetConnectionInfo(1001, 2, "offered");
                    var r = c.GetResponse("/Tiger/Tests/GobBroker/Echo", "你好");
                    Assert.Equal(TeroStatusCode.Success, r.StatusCode);
                    // The answer joins the body and the value of header k, which shows that both
                    // crossed the hub.
                    Assert.Equal("echo:你好:v", r.Body);
                }
            }
            finally { hub.Kill(); }
        }

        [Fact]
        public void The_secure_store_opens_only_with_its_secret()
        {
            Assert.True(xsec.setstore("Tiger.Tests", "jalmevik", "[\"a.b.c\"]"));
            Assert.Equal("[\"a.b.c\"]", xsec.getstore("Tiger.Tests", "jalmevik"));
            // A wrong secret returns null, and so does an unknown store name on the next line.
            Assert.Null(xsec.getstore("Tiger.Tests", "jalmevix"));
            Assert.Null(xsec.getstore("Tiger.Tests.none", "jalmevik"));
        }

        [Fact]
        public void Desktop_helpers_show_their_text()
        {
            string shown = null;
            // A Windows Forms timer ticks on the UI thread's message loop, which the modal dialog
            // keeps running, so it can close the dialog that keeps ShowError from returning.
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    // The private msgbox_text field is read by reflection; if the field is absent,
                    // only the caption and the separator remain.
                    shown = f.Text + "|" + f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f);
                    f.Close();
                }
            };
            t.Start();
            MsgBox.Caption = "提示";
            // The {0} placeholder is filled with 3.
            MsgBox.ShowError("卡 {0} 读取失败", 3);
            // The timer is disposed before the wait box opens, so it cannot close that box as
            // well.
            t.Dispose();
            Assert.Equal("提示|卡 3 读取失败", shown);
            // no MessageBox.dll beside the program: u_infobox shows F's wait box
            Assert.Equal(0, u_infobox.setinfo("正在处理"));
            // The most recently opened form is taken as the wait box.
            var box = Application.OpenForms.Cast<Form>().Last();
            Assert.True(box.Visible);
            Assert.Equal("正在处理", box.Controls[0].Text);
            // Empty text closes the box, and the next line checks that it was disposed.
            u_infobox.setinfo("");
            Assert.True(box.IsDisposed);
        }
    }
}
