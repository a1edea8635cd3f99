/*
 * Describes one column: name, user type, type, length, precision, scale and whether nulls are
 * allowed (true by default).
 */
namespace Jalmevik.Forest
{
	public class str_column
	{
		public string name = string.Empty;
		public int usertype = 0;
		public string coltype = string.Empty;
		public int length = 0;
		public int prec = 0;
		public int scale = 0;
		public bool alow_null = true;
	}
}
