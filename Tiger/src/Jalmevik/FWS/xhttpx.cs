/*
 * Extension helpers that read and write HTTP text in Encoding.Default through the g library's
 * stream helpers, plus a dump of a MemoryStream's used bytes to a file.
 */
using System.Text;
using System.Net.Sockets;
using System.IO;
using g;

namespace Jalmevik.FWS
{
	static class xhttpx
	{
		public static string read_http(this NetworkStream s)
		{
			return s.read_line(Encoding.Default);
		}

		public static void write_http(this MemoryStream ms, string text)
		{
			ms.write(text, Encoding.Default);
		}

		public static void write_http(this MemoryStream ms, string format, params object[] args)
		{
			ms.write(string.Format(format, args), Encoding.Default);
		}

		public static void save_memory_stream_to_file(string path, MemoryStream ms)
		{
			using (var fs = File.Create(path))
			{
				// Only Length bytes are written, because GetBuffer can return a longer array than
				// the data.
				fs.Write(ms.GetBuffer(), 0, (int)ms.Length);
			}
		}
	}
}
