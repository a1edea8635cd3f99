/*
 * Connects to a MySQL-compatible server through MySql.Data and builds its connection string from
 * parts that are set separately. It also moves result sets in bulk through text files. Each part's
 * setter clears the cached connection string, so the next read rebuilds it from the current
 * values. BulkSelectIntoOutFile writes rows in the quoted, comma-separated GBK format that
 * BulkLoadDataInFile's LOAD DATA INFILE statement reads back. Its fields output is the column list
 * that the load needs.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;

namespace Talderex.Data
{
    public class MariaDB : SnowDbConnection
    {
        /// <summary>
        /// Backing values for the properties. Null ones are left out of the built connection
        /// string, and server and port start at localhost and 3306.
        /// </summary>
        string __server = "localhost";
        int __port = 3306;
        string __username = null;
        string __password = null;
        string __database = null;
        string __option = null;


        protected override DbConnection GetConnection()
        {
            return new MySqlConnection();
        }

        protected override DbDataAdapter GetDataAdapter(DbCommand command)
        {
            return new MySqlDataAdapter(command as MySqlCommand);
        }

        public string Server
        {
            get
            {
                //SERVER[:PORT]
                return __server;
            }
            // Accepts either host or host:port. For example, db1:3307 sets server db1 and port
            // 3307, while db1:x or db1:70000 throws before anything changes.
            set
            {
                if (value == null) throw new ArgumentNullException();
                int i = value.IndexOf(':');
                if (i != -1)
                {
                    string s = value.Substring(0, i);
                    string p = value.Substring(i + 1);
                    int port;
                    if (!int.TryParse(p, out port) || port < 0 || port > 65535)
                        throw new ArgumentOutOfRangeException();
                    __server = s;
                    __port = port;
                }
                else
                {
                    __server = value;
                }
                // Assigning null goes through the override setter into the base value, which makes
                // the getter rebuild the string on its next read.
                ConnectionString = null;
            }
        }

        public int Port
        {
            get
            {
                return __port;
            }
            set
            {
                if (value < 0 || value > 65535)
                    throw new ArgumentOutOfRangeException();
                __port = value;
                ConnectionString = null;
            }
        }

        public string Username
        {
            get
            {
                return __username;
            }
            set
            {
                __username = value;
                ConnectionString = null;
            }
        }

        public string Password
        {
            get
            {
                return __password;
            }
            set
            {
                __password = value;
                ConnectionString = null;
            }
        }

        public string Database
        {
            get
            {
                return __database;
            }
            set
            {
                __database = value;
                ConnectionString = null;
            }
        }

        public string Option
        {
            get
            {
                return __option;
            }
            set
            {
                __option = value;
                ConnectionString = null;
            }
        }

        public override string ConnectionString
        {
            get
            {
                // Example: server localhost, port 3306 and user u, with nothing else set, give
                // Data Source=localhost;Port=3306;User ID=u; and Option is appended verbatim, so
                // it must carry its own separators.
                if (base.ConnectionString == null)
                {
                    string cs = "Data Source=" + Server + ";";
                    cs += "Port=" + Port + ";";
                    if (Username != null) cs += "User ID=" + Username + ";";
                    if (Password != null) cs += "Password=" + Password + ";";
                    if (Database != null) cs += "Database=" + Database + ";";
                    if (Option != null) cs += Option;
                    base.ConnectionString = cs;
                }
                return base.ConnectionString;
            }
            set
            {
                // A string assigned directly stays in use until any part property is set, which
                // discards it.
                base.ConnectionString = value;
            }
        }

        /// <summary>
        /// 执行select语句，并将结果集保存为文件，通过datafilename返回文件名。
        /// </summary>
        /// <param name="sql">要执行的sql语句。</param>
        /// <param name="datafilename">数据文件路径，即输出结果。如果为null则使临时文件路径。</param>
        /// <param name="fields">结果集的各列的名称，形如 `a`,`b`,`c`</param>
        public void BulkSelectIntoOutFile(string sql, ref string datafilename, out string fields)
        {
            // This overload closes the reader after exporting; the static overload leaves closing
            // to its caller.
            IDataReader dr = GetReader(sql);
            BulkSelectIntoOutFile(dr, ref datafilename, out fields);
            dr.Close();
        }

        /// <summary>
        /// Writes every remaining row of the reader to a file and builds the backtick-quoted column
        /// list, doubling backticks inside names, so column a`b becomes `a``b`.
        /// </summary>
        public static void BulkSelectIntoOutFile(IDataReader dr, ref string datafilename, out string fields)
        {
            StringBuilder fieldsBuffer = new StringBuilder(1024);
            for (int i = 0; i < dr.FieldCount; i++)
            {
                if (i != 0)
                    fieldsBuffer.Append(',');
                fieldsBuffer.Append('`');
                fieldsBuffer.Append(dr.GetName(i).Replace("`", "``"));
                fieldsBuffer.Append('`');
            }
            fields = fieldsBuffer.ToString();

            // 获得输出文件路径，供MYSQL输出用。
            string outputfilepath = string.IsNullOrEmpty(datafilename) ? Path.GetTempFileName() : datafilename;

            // 打开文件，设置10M的大尺寸缓存。
            StreamWriter sw = new StreamWriter(outputfilepath, false, Encoding.GetEncoding("gbk"), 1024 * 1024 * 10);

            // Each row becomes one line of comma-separated fields, each enclosed in single quotes,
            // matching the FIELDS and LINES clauses of BulkLoadDataInFile.
            while (dr.Read())
            {
                for (int i = 0; i < dr.FieldCount; i++)
                {
                    if (i != 0)
                        sw.Write(',');

                    if (dr.IsDBNull(i))
                    {
                        // With backslash as the escape character, LOAD DATA reads an unquoted \N
                        // as SQL NULL.
                        sw.Write(@"\N");
                    }
                    else if (dr.GetDataTypeName(i) == "BIT")
                    {
                        // 处理BIT类型字段的特殊情况。
                        sw.Write('\'');
                        // Writes the character with code 1 or 0, not the digit.
                        sw.Write(dr.GetBoolean(i) ? (char)1 : (char)0);
                        sw.Write('\'');
                    }
                    else
                    {
                        // 输出除BIT外的所有字段。
                        sw.Write('\'');
                        // DateTime uses a fixed pattern with microseconds and other values use the
                        // invariant culture, so the output does not depend on the machine's
                        // locale.
                        string str = dr[i] is DateTime ? ((DateTime)dr[i]).ToString("yyyy-MM-dd HH:mm:ss.ffffff") : Convert.ToString(dr[i], System.Globalization.CultureInfo.InvariantCulture);
                        // 先处理\用\\，避免转义冲突。
                        str = str.
                            Replace(@"\", @"\\").
                            Replace(@"'", @"\'").
                            Replace("\n", "\\\n"); // 处理断行。
                        // Example: it's a\b is written as it\'s a\\b, and each line break gains a
                        // preceding backslash.
                        sw.Write(str);
                        sw.Write('\'');
                    }
                }
                sw.Write('\n');
            }

            sw.Close();
            // The path is handed back only after the writer is closed, so the file is complete
            // when the caller gets it.
            datafilename = outputfilepath;
        }

        /// <summary>
        /// REPLACE makes loaded rows overwrite existing rows with the same key. Before they go into
        /// the statement, the path gets forward slashes and doubled single quotes, and the table
        /// name gets doubled backticks. fields goes in unchanged and should be a list like the one
        /// BulkSelectIntoOutFile returns.
        /// </summary>
        public void BulkLoadDataInFile(string tablename, string fields, string datafilename)
        {
            Execute(@"
LOAD DATA INFILE '{0}'
REPLACE INTO TABLE `{1}`
CHARACTER SET gbk
FIELDS TERMINATED BY ',' ENCLOSED BY '''' ESCAPED BY '\\'
LINES TERMINATED BY '\n'
({2})
", datafilename.Replace('\\', '/').Replace("'", "''"), tablename.Replace("`", "``"), fields);
        }
    }
}
