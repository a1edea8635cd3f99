// Stand-in for the vendor's Tuno relay hub (an outside server). Workers (Tuno.WorkerSocket) report in and stay
// connected; a client (Tuno.TunoClient) asks for a target and the hub then relays bytes between the client and the
// worker that reported as that target, so the client's Tero requests reach the worker. Plain stand-in: it listens
// on loopback only and does not check the worker's timestamp or signature.
//
// Wire format:
//   worker -> hub : Report frame (Tuno.TunoFrame): [0x20][action][body length, 2 bytes big-endian], body =
//                   byte 0, Int32 corpid, Int32 branchid, string servid, Int32 time, string sign, byte 0
//                   (little-endian; strings are a 7-bit length and UTF-8, as Gob.BufferStream writes them);
//   hub -> worker : frame head, Int16 status 0, byte 0, Int32 hub IPv4, Int16 hub port; then the connection
//                   carries Tero;
//   client -> hub : one line "TUNO <corpid> <branchid> <servid>\n";
//   hub -> client : "OK\n" and then the relay, or "ERR <reason>\n" and close.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TunoHub
{
	public class Hub
	{
		TcpListener _listener;
		readonly Dictionary<string, Queue<Socket>> _workers = new Dictionary<string, Queue<Socket>>();

		public int Port { get; private set; }

		/// <summary>在 127.0.0.1:port 上开始监听（port 为 0 时自动选择）</summary>
		public void Start(int port)
		{
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
			new Thread(accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			_listener.Stop();
			lock (_workers)
			{
				foreach (Queue<Socket> q in _workers.Values)
					foreach (Socket s in q) s.Close();
				_workers.Clear();
			}
		}

		void accept()
		{
			while (true)
			{
				Socket s;
				try { s = _listener.AcceptSocket(); }
				catch { return; }
				new Thread(() => { try { handle(s); } catch { s.Close(); } }) { IsBackground = true }.Start();
			}
		}

		void handle(Socket s)
		{
			byte[] buf = new byte[4096];
			int n = s.Receive(buf, 0, 5, SocketFlags.None);
			if (n == 5 && Encoding.ASCII.GetString(buf, 0, 5) == "TUNO ")
			{
				StringBuilder line = new StringBuilder();
				while (s.Receive(buf, 0, 1, SocketFlags.None) == 1 && buf[0] != (byte)'\n') line.Append((char)buf[0]);
				relay(s, line.ToString().Replace(' ', '-'));
				return;
			}
			int len = (buf[2] << 8) + buf[3];
			while (n < 4 + len) n += s.Receive(buf, n, 4 + len - n, SocketFlags.None);
			BinaryReader r = new BinaryReader(new MemoryStream(buf, 5, len - 1));
			string key = r.ReadInt32() + "-" + r.ReadInt32() + "-" + r.ReadString();
			MemoryStream ack = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ack);
			w.Write(buf, 0, 2); w.Write((short)0);
			w.Write((short)0); w.Write((byte)0);
			w.Write(BitConverter.ToInt32(IPAddress.Loopback.GetAddressBytes(), 0)); w.Write((short)Port);
			s.Send(ack.ToArray());
			put(key, s);
		}

		void put(string key, Socket worker)
		{
			lock (_workers)
			{
				if (!_workers.ContainsKey(key)) _workers[key] = new Queue<Socket>();
				_workers[key].Enqueue(worker);
				Monitor.PulseAll(_workers);
			}
		}

		void relay(Socket client, string key)
		{
			Socket worker = null;
			lock (_workers)
			{
				DateTime until = DateTime.Now.AddSeconds(10);
				while ((!_workers.ContainsKey(key) || _workers[key].Count == 0) && DateTime.Now < until) Monitor.Wait(_workers, 500);
				if (_workers.ContainsKey(key) && _workers[key].Count > 0) worker = _workers[key].Dequeue();
			}
			if (worker == null)
			{
				client.Send(Encoding.UTF8.GetBytes("ERR 目标服务不在线\n"));
				client.Close();
				return;
			}
			client.Send(Encoding.ASCII.GetBytes("OK\n"));
			byte[] buf = new byte[65536];
			while (true)
			{
				List<Socket> ready = new List<Socket> { client, worker };
				Socket.Select(ready, null, null, 1000000);
				foreach (Socket s in ready)
				{
					int n = 0;
					try { n = s.Receive(buf); } catch { }
					if (n == 0)
					{
						client.Close();
						if (s == client) put(key, worker);
						else worker.Close();
						return;
					}
					(s == client ? worker : client).Send(buf, 0, n, SocketFlags.None);
				}
			}
		}

		static void Main(string[] args)
		{
			Hub hub = new Hub();
			hub.Start(args.Length > 0 ? int.Parse(args[0]) : 7390);
			Console.WriteLine("TunoHub listening on 127.0.0.1:" + hub.Port);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
