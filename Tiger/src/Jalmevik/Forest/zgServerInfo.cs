/*
 * Holds a server host name and a port that defaults to 0.
 */
namespace Jalmevik.Forest
{
	public class zgServerInfo
	{
		public string Host=string.Empty;
		public int Port=0;
	}
}
