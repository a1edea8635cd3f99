using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tiger.Tests
{
    /// <summary>The platform stand-in (stubs/Platforms) started on a loopback port; Url is what TIGER_HTTP_STANDIN takes.</summary>
    public class StandInProcess : IDisposable
    {
        public readonly int Port;
        public string Url => "http://127.0.0.1:" + Port;
        readonly Process proc;

        public StandInProcess()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var psi = new ProcessStartInfo("mono", "Platforms.exe " + Port) { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true };
            proc = Process.Start(psi);
            proc.OutputDataReceived += (s, e) => { };
            proc.BeginOutputReadLine();
            for (int i = 0; i < 40; i++)
            {
                try { Requests(); return; } catch (WebException) { Thread.Sleep(250); }
            }
            throw new TimeoutException("the platform stand-in did not start");
        }

        /// <summary>Every request the stand-in recorded, as JSON (method, host, path, query, headers, body).</summary>
        public string Requests() { using (var w = new WebClient()) return w.DownloadString(Url + "/__standin/requests"); }

        /// <summary>Puts rows (JSON) a platform holds under kind: orders, sales, points, stock checks, balances (a test's own call).</summary>
        public void Put(string kind, string json) { using (var w = new WebClient { Encoding = System.Text.Encoding.UTF8 }) w.UploadString(Url + "/__standin/put?kind=" + Uri.EscapeDataString(kind), json); }

        /// <summary>Forgets the recorded requests, the paid orders and the rows put in.</summary>
        public void Reset() { using (var w = new WebClient()) w.UploadString(Url + "/__standin/reset", ""); }

        /// <summary>Marks an order paid at the stand-in (a test's own call).</summary>
        public void MarkPaid(string order) { using (var w = new WebClient()) w.UploadString(Url + "/__standin/paid?order=" + Uri.EscapeDataString(order), ""); }

        public void Dispose()
        {
            try { proc.Kill(); proc.WaitForExit(5000); } catch { }
        }
    }
}
