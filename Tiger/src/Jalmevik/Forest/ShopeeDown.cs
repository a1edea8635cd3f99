/*
 * Pairs a table name, set by the constructor, with an SQL string.
 */
namespace Jalmevik.Forest
{
    public class ShopeeDown
    {
        public string tbname = string.Empty;
        public string sql = string.Empty;
        public ShopeeDown(string name)
        {
            this.tbname = name;
        }
    }
}
