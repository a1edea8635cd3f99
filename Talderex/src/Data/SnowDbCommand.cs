/*
 * Builds and runs one INSERT or UPDATE against a single table from the name/value pairs gathered
 * by AddParameter. Each execute path walks those pairs once. For each pair it writes a column name
 * and a positional ? placeholder, and adds a matching DbParameter to __Command, so the
 * placeholders and the parameters stay in the same order. __Command must be assigned before any
 * execute call, and it is disposed afterwards, so one instance runs one statement.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace Talderex.Data
{
    public class SnowDbCommand
    {
        internal DbCommand __Command = null;
        private string __TableName = null;
        private System.Collections.Generic.Dictionary<string, object> __Parameters = new System.Collections.Generic.Dictionary<string, object>() ;
        internal SnowDbCommand(string tablename)
        {
            __TableName = tablename;
        }
        public virtual void AddParameter(string name, object value)
        {
            // Dictionary.Add throws ArgumentException on a repeated name, so each column can be
            // given only once.
            __Parameters.Add(name, value);
        }
        public virtual int Execute(int pkid)
        {
            // A pkid of 0 means a new row; any other value, negatives included, is taken as the id
            // of an existing row.
            if (pkid == 0)
                return ExecuteInsert();
            else
                return ExecuteUpdate(pkid);
        }
        public virtual int ExecuteInsert()
        {
            return ExecuteInsert(false);
        }
        public virtual int ExecuteInsert(bool orreplace)
        {
            StringBuilder keys = new StringBuilder(256);
            StringBuilder values = new StringBuilder(256);
            DbParameter param;
            foreach (var item in __Parameters)
            {
                if (keys.Length != 0)
                    keys.Append(',');
                keys.Append(item.Key);
                if (values.Length != 0)
                    values.Append(',');
                values.Append('?');
                param = __Command.CreateParameter();
                param.ParameterName = item.Key;
                param.Value = item.Value ;
                __Command.Parameters.Add(param);
            }
            // With columns a and b on table t this yields "INSERT  INTO t(a,b) VALUES(?,?)"; with
            // orreplace it yields "INSERT  OR REPLACE INTO t(a,b) VALUES(?,?)".
            __Command.CommandText = string.Format("INSERT {3} INTO {0}({1}) VALUES({2})",
                __TableName, keys, values, orreplace ? " OR REPLACE" : "");
            var ret = __Command.ExecuteNonQuery();
            __Command.Dispose() ;
            return ret;
        }
        public virtual int ExecuteUpdate(int pkid)
        {
            StringBuilder keys = new StringBuilder(256);
            DbParameter param;
            foreach (var item in __Parameters)
            {
                if (keys.Length != 0)
                    keys.Append(',');
                keys.Append(item.Key);
                keys.Append("=?");
                param = __Command.CreateParameter();
                param.ParameterName = item.Key;
                param.Value = item.Value;
                __Command.Parameters.Add(param);
            }
            // With columns a and b and pkid 5 this yields "UPDATE t SET a=?,b=? WHERE id=5"; pkid
            // is written into the text, not bound as a parameter.
            __Command.CommandText = string.Format("UPDATE {0} SET {1} WHERE id={2}",
                __TableName,keys,pkid);
            var ret = __Command.ExecuteNonQuery();
            __Command.Dispose();
            return ret;
        }
    }
}
