/*
 * Holds a table name, its create statement and its key column.
 */
namespace Jalmevik.Forest
{
	public class DbTable
	{
		public string name = string.Empty;
		public string CreateSQL = string.Empty;
		public string KeyColumn = string.Empty;
	}
}
