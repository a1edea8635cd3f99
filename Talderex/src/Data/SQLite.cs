/*
 * Supplies the SQLite connection and data adapter objects to the shared connection base class, and
 * checks whether a named schema object exists by querying sqlite_master.
 */
using System.Data.Common;
using System.Data.SQLite;

namespace Talderex.Data
{
    public class SQLite : SnowDbConnection
    {

        protected override DbConnection GetConnection()
        {
            return new SQLiteConnection();
        }
        protected override DbDataAdapter GetDataAdapter(DbCommand command)
        {
            // The command is cast with as, so a command of any other provider type reaches the
            // adapter as null.
            return new SQLiteDataAdapter(command as SQLiteCommand);
        }
        /// <summary>指示<paramref name="type"/>类型的名为<paramref name="name"/>的数据库对象是否存在
        /// </summary>
        /// <param name="name">对象名</param>
        /// <param name="type">对象类型。table是表，view是视图</param>
        /// <returns>如果存在返回true，否则返回false</returns>
        public override bool ExistsObject(string name, string type)
        {
            // The type is lower-cased first because sqlite_master records types such as table and
            // view in lower case, so "TABLE" still matches.
            return this.Exists("SELECT name FROM sqlite_master WHERE name={0} AND type={1}", ET(name), ET(type.ToLower()));
        }
    }
}
