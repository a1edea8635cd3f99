/*
 * Opens database connections from settings read out of an ini section, runs read-only queries,
 * builds insert files, calls stored procedures and reads single scalar values. A connection is set
 * up in a fixed order: SqlcaInitializtion or the property setters fill DBMS, ConnectionType,
 * server and login values; dbinit turns DBMS and ConnectionType into the provider connection and
 * adapter Types; Open builds a connection string from the same values and opens it; GetConnection
 * and GetDataAdapter then create provider objects from the stored Types through Activator. Query
 * helpers and scalar readers share the open connection and its CommandTimeout, and GetObject
 * reopens the connection itself when the error text shows it was lost.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Reflection;
using System.Text;
using g;
using Jalmevik.Forest;

namespace Jalmevik.Forest
{
	public partial class SQLDbConnection : xsql, IForestConnection, IDisposable
	{
		/// <summary>
		/// Returns the rows as tab-separated text, one line per row. Once 50000 rows are reached,
		/// the buffer is flushed to a temp file and the method returns a JSON object with a File
		/// key naming that file. For example, 120000 rows give writes at 50000 and 100000, the last
		/// 20000 rows are appended at the end, and the JSON comes back; 49999 rows come back as
		/// plain text.
		/// </summary>
		public string GetSQLResult(string sql, params object[] args)
		{
			StringBuilder sb = new StringBuilder();
			int x = 0;
			xdic xx = null;
			string filename = string.Empty;
			System.IO.FileStream fs = null;
			System.IO.StreamWriter sw = null;
			sql = this.FormatSQLSyntax(sql);
			// The pattern is not anchored to the start of a word, so a column such as last_update
			// followed by whitespace also causes the rejection.
			if (System.Text.RegularExpressions.Regex.IsMatch(sql, @"(update|delete|insert|truncate|drop)\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw new ServerWarningException("错误的SQL语法!");
			// The path is only built here; the file itself is created on the first 50000-row
			// flush.
			filename = NoName.ApplicationPath + @"\temp\" + DateTime.Now.Ticks.ToString() + @"_" + xapi.nonce() + ".txt";
			using (IDataReader rs = this.reader(sql, args))
			{
				while (rs.Read())
				{
					for (int i = 0; i < rs.FieldCount; i++)
					{
						// A DBNull value is not null, so it reaches the final branch, where
						// DBNull.ToString() yields an empty field.
						if (rs[i] == null)
						{
							sb.Append("");
						}
						else
								if (rs[i] is DateTime)
							sb.Append(rs.GetDateTime(i).ToString("yyyy-MM-dd HH:mm:ss.fff"));
						else
									if (rs[i] is string)
							sb.Append(rs[i].ToString().Replace("\r\n", "").Replace("'", "#").Replace("\"", "#").Replace(@"\", "").Replace("\t", "").Trim());
						else
							sb.Append(rs[i].ToString());
						// The tab goes only between fields, so each line has FieldCount - 1
						// separators. Line breaks, tabs and backslashes stripped from strings
						// above keep one row on one line.
						if (i < rs.FieldCount - 1) sb.Append("\t");
					}
					sb.AppendLine();
					x++;
					// Every 50000th row flushes the buffer. The buffer is then replaced, so memory
					// holds at most 50000 rows of text.
					if (x % 50000 == 0)
					{
						// The stream is opened lazily on the first flush, and it stays open across
						// later flushes until the end of the method.
						if (fs == null)
						{
							fs = new System.IO.FileStream(filename, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
							sw = new System.IO.StreamWriter(fs, Encoding.Default);
						}
						sw.Write(sb.ToString().ToString());
						sw.Flush();
						// Setting xx marks file mode, which the code after the loop uses to decide
						// the return shape.
						xx = new xdic(new object[] { "File", filename });
						sb = new StringBuilder();
					}
				}
			}

			// In file mode the leftover rows are written and both writers are closed before the
			// file name is returned.
			if (xx != null)
			{
				sw.Write(sb.ToString().ToString());
				sw.Flush();
				sw.Close();
				fs.Close();
				return xjson.to_string(xx);
			}
			else
				return sb.ToString();
		}

		/// <summary>
		/// Reads every row into an xdic keyed by column name. When args holds exactly two items and
		/// the second is "file" in any case, rows go in 5000-row batches to .tmp JSON files under
		/// temp, and the returned list holds one {File: name} entry per file. For example, 12000
		/// rows give files of 5000, 5000 and 2000 rows and three entries.
		/// </summary>
		public List<xdic> GetSQLJSon(string as_sql, params object[] args)
		{
			string FormatType = string.Empty;
			List<xdic> ls = new List<xdic>();
			int x = 0;
			List<string> fileLs = new List<string>();
			string AppPath = NoName.ApplicationPath + @"\temp\";
			string file = string.Empty;
			int rq = 0;
			if (args.Length == 2 && args[1] is string && (args[1] as string).ToLower() == "file") FormatType = "File";
			if (System.Text.RegularExpressions.Regex.IsMatch(as_sql, @"(update|delete|insert|truncate|drop)\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) throw new ServerWarningException("错误的SQL语法!");
			// rq counts failed attempts, so at most five reads are tried.
			while (rq < 5)
			{
				try
				{
					// A '?' after the first character means placeholders, so args go to reader;
					// otherwise GetReader runs the text without arguments.
					using (IDataReader rs = as_sql.IndexOf('?') > 0 ? this.reader(as_sql, args) : this.GetReader(as_sql))
					{
						while (rs.Read())
						{
							xdic dic = new xdic();
							for (int i = 0; i < rs.FieldCount; i++)
							{
								dic[rs.GetName(i)] = rs[i];
							}
							ls.Add(dic);
							x++;
							if (x % 5000 == 0 && FormatType == "File")
							{
								file = Guid.NewGuid().ToString().Replace("-", "") + ".tmp";
								System.IO.File.WriteAllText(AppPath + @"\" + file, xjson.to_string(ls), Encoding.Default);
								fileLs.Add(file);
								ls = new List<xdic>();
							}
						}

						if (FormatType == "File" && ls.Count > 0)
						{
							file = Guid.NewGuid().ToString().Replace("-", "") + ".tmp";
							System.IO.File.WriteAllText(AppPath + @"\" + file, xjson.to_string(ls), Encoding.Default);
							fileLs.Add(file);
						}
					}
				}
				catch (Exception ex)
				{
					// Only the open-DataReader message gets a retry, after a 200 ms pause, and
					// only while fewer than five attempts have failed. Any other error, or the
					// fifth failure, is logged twice (base exception, then SQL plus stack) and
					// rethrown.
					rq++;
					if (ex.Message.IndexOf("There is already an open DataReader associated with this Connection which must be closed first") >= 0 && rq < 5)
					{
						System.Threading.Thread.Sleep(200);
						xerr.save_exception(ex.GetBaseException().GetBaseException());
						xerr.save_exception(new Exception("sql:\r\n\r\n" + as_sql + "\r\n\r\nMessage:\r\n" + ex.Message + "\r\n\r\nStackTrace:\r\n" + ex.StackTrace));
					}
					else
					{
						xerr.save_exception(ex.GetBaseException().GetBaseException());
						xerr.save_exception(new Exception("sql:\r\n\r\n" + as_sql + "\r\n\r\nMessage:\r\n" + ex.Message + "\r\n\r\nStackTrace:\r\n" + ex.StackTrace));
						throw ex;
					}
					continue;
				}
				break;
			}
			// In file mode the returned list is rebuilt to hold only the file names, not row data.
			if (fileLs.Count > 0)
			{
				ls = new List<xdic>();
				foreach (string file1 in fileLs)
				{
					ls.Add(new xdic(new object[] { "File", file1 }));
				}
			}
			return ls;
		}

		private xdic config = new xdic();

		/// <summary>
		/// Returns "table" only for SQLite and "U" for every other DBMS value; a null DBMS throws
		/// on ToUpper.
		/// </summary>
		public virtual string GetTableTypeString()
		{
			switch (this.DBMS.ToUpper())
			{
				case "MARIADB":
				case "MYSQL":
					return "U";
				case "SQLITE":
					return "table";
			}
			return "U";
		}

		public bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_billid)
		{
			// Passes an empty corp id to the five-argument overload.
			return this.PrintBill(ls_window_name, ls_tbname, ls_dataobjects, "", ls_billid);
		}

		public bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_corpid, string ls_billid)
		{
			// Fills in the current Database as the last argument.
			return this.PrintBill(ls_window_name, ls_tbname, ls_dataobjects, ls_corpid, ls_billid, this.Database);
		}

		/// <summary>
		/// Opens a reader for the query and hands it to DataReaderBuildInsertFile in "insert" mode.
		/// The table name is taken from the SQL when tbname is empty, and the default file name is
		/// the tick count plus the table name under temp.
		/// </summary>
		public virtual List<string> SQLBuildInsertFile(string as_dbms, string sql, string tbname, string filename, string as_dropcolumn, int ai_rows)
		{
			IDataReader reader = null;
            Object obj;
            List<string> fileit = null;
            if (filename == string.Empty) filename = NoName.ApplicationPath + @"\temp\" + DateTime.Now.Ticks.ToString() + "-" + tbname;
            try
			{
				if (tbname == string.Empty)
					tbname = base_function.gf_get_sqltable(sql);

				reader = GetReader(sql);
				obj = DataReaderBuildInsertFile(reader, as_dbms, tbname, filename, "insert", as_dropcolumn, "", ai_rows);
				// The as cast yields null when the builder returns anything but a List<string>.
				fileit = obj as List<string>;
			}
			catch (Exception)
			{

				throw;
			}
			finally
			{
				// Closing in finally releases the reader whether the builder succeeds or throws.
				if (reader != null && !reader.IsClosed)
					reader.Close();
			}

			return fileit;
		}

        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows)
        {
            // Chains with an empty drop-column list and an empty includeND value.
            return SQLBuildMariaDBInsertFile(sql, tbname, filename, as_option, ai_rows, "", "");
        }

        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows,string as_dropcolumn)
        {
            return SQLBuildMariaDBInsertFile(sql, tbname, filename, as_option, ai_rows, as_dropcolumn, "");
        }

        /// <summary>
        /// The default file name adds a random number padded to six digits (42 becomes 000042) so
        /// that calls in the same tick differ. The temp folder is created only on this default-name
        /// path.
        /// </summary>
        public virtual List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows,string as_dropcolumn,string as_includeND)
        {
            IDataReader reader = null;
            List<string> fileit = null;
            if (tbname == string.Empty) tbname = base_function.gf_get_sqltable(sql);
            if (filename == string.Empty)
            {
                filename = NoName.ApplicationPath + @"\temp\" + DateTime.Now.Ticks.ToString() + "_" + new Random().Next(999999).ToString().PadLeft(6, '0') + "_" + tbname;
                if (!System.IO.Directory.Exists(NoName.ApplicationPath + @"\temp"))
                    System.IO.Directory.CreateDirectory(NoName.ApplicationPath + @"\temp");
            }
            try
            {
                // The using block disposes the reader as soon as BuildMariaDBInsertFile returns,
                // so that method must finish all reading before it returns.
                using (DbDataReader rs = GetReader(sql))
                {
                    reader = rs;
                    fileit = BuildMariaDBInsertFile(reader, tbname, filename, as_option, ai_rows, as_dropcolumn, as_includeND);
                }
            }
            catch (Exception)
            {

                throw;
            }

            return fileit;
        }
        /// <summary>
        /// Opens nothing; settings must be assigned before Open is called.
        /// </summary>
        public SQLDbConnection()
        {
        }

		public SQLDbConnection(string name)
		{
			// The argument is passed to Open(string) as a connection string.
			this.Open(name);
		}


		/// <summary>
		/// Closes the connection when the object is finalized.
		/// </summary>
		~SQLDbConnection()
		{
			this.Close();
		}

		public override void Open()
		{
			// A null string makes Open build the connection string from the current properties.
			this.Open(null);
		}

		/// <summary>
		/// The provider types are chosen only when none are set yet, so changing DBMS after the
		/// first Open keeps the earlier provider type.
		/// </summary>
		public virtual void Open(string constr)
		{
			if (_dbconn == null)
			{
				dbinit();
			}
			if (string.IsNullOrEmpty(constr))
			{
				constr = this.GetConnectionString(this.ConnectionType, this.DBMS);
			}
			try
			{
				// The timeout is set before base.Open, so commands made afterwards inherit it.
				this.CommandTimeout = 999999;
				base.Open(constr);
				IsConnected = true;
				this.ConnectTime = DateTime.Now;
				// For MariaDB or MySQL, each open runs the session setup: GBK collation, strict
				// mode added, safe updates off and a larger group_concat length.
				switch (this.DBMS.ToUpper())
				{
					case "MARIADB":
					case "MYSQL":
						this.Execute(@"SET @@session.collation_connection = 'gbk_chinese_ci';
SET @@sql_mode=concat(@@sql_mode,',STRICT_TRANS_TABLES');
SET SQL_SAFE_UPDATES = 0;
SET GLOBAL group_concat_max_len=102400;");
						break;
				}
			}
			catch
			{
				// A failed open leaves IsConnected false before the exception propagates.
				IsConnected = false;
				throw;
			}
		}


		public virtual void Open(string iniFile, string seg)
		{
			// Throws FileNotFoundException for a missing file before any settings change.
			if (!System.IO.File.Exists(iniFile)) throw new System.IO.FileNotFoundException();
			SqlcaInitializtion(iniFile, seg);
			Open(null);
		}

		public static SQLDbConnection Create(string as_dbms)
		{
			// Only DBMS is set; the caller must load the other settings and call Open.
			SQLDbConnection sql = null;
			sql = new SQLDbConnection();
			sql.DBMS = as_dbms;
			return sql;
		}

		public override void Close()
		{
			base.Close();
			IsConnected = false;
		}

		public void sAuthen(List<object> apps)
		{
		}

		/// <summary>
		/// The setter loads the Main section before storing the path; a missing file leaves the
		/// settings unchanged, because SqlcaInitializtion checks that the file exists.
		/// </summary>
		public string iniFile
		{
			get
			{
				return __iniFile;
			}
			set
			{
				SqlcaInitializtion(value, "Main");
				__iniFile = value;
			}
		}

		public string DBMS { get; set; }

		public string Server { get; set; }

		public string Port { get; set; }
        string __Database = string.Empty;
        /// <summary>
        /// When the name changes on a live connection, ChangeDatabase runs before the field is
        /// stored, so a failing switch keeps the old name.
        /// </summary>
        public string Database
        {
            get
            {
                return __Database;
            }
            set
            {
                if (value != __Database&&dbconn!=null&&IsConnected)
                {
                    this.BaseConnection.ChangeDatabase(value);
                }
                __Database = value;
            }
        }

		public bool IsConnected { get; set; } = false;
        public string ServerIP { get; set; }

		public string Logid { get; set; }

		public string LogPass { get; set; }

		public string ConnectionType { get; set; } = "";

		public string DBParm { get; set; }

		public string Driver { get; set; }

		public string OdbcDriver { get; set; }

		public string OleDBDriver { get; set; }

		public int RowsAffected { get; set; }

		public string DBFile { get; set; }

		public DateTime ConnectTime { get; set; } = DateTime.Now;

		public bool IsWorking { get; set; } = false;

		public string AppSecrect { get; set; }

		public string Certificate { get; set; } = string.Empty;


		public string access_token { get; set; } = string.Empty;


		/// <summary>
		/// Defaults to the module name plus ".ini" in the application folder.
		/// </summary>
		private string __iniFile { get; set; } = NoName.ApplicationPath +"\\"+ NoName.ModuleFileName + ".ini";

		public Exception ex { get; set; }

		public string ErrorMessage { get; set; }

		public string CryptType { get; set; }


		/// <summary>
		/// 企业代码
		/// </summary>
		public string corpid { get; set; } = string.Empty;
		/// <summary>
		/// 机构代码
		/// </summary>
		public string organ { get; set; } = string.Empty;
        public void SqlcaInitializtion(string iniFile)
        {
            SqlcaInitializtion(iniFile, "Main");
        }
        /// <summary>
        /// Reads connection settings from one ini section, Main when section is empty. A missing
        /// file changes nothing. Driver is read from the OleDBDriver or the OdbcDriver key
        /// depending on ConnectionType, which defaults to OLEDB.
        /// </summary>
        public void SqlcaInitializtion(string aIniFile, string section) {
			OptionCarry oc = new OptionCarry(aIniFile);
			if (System.IO.File.Exists(aIniFile))
			{
				if (section == string.Empty)
				{
					section = "Main";
				}
				ConnectionType = oc.GetString(section, "ConnectionType", "OLEDB");
				Driver= oc.GetString(section, ConnectionType.ToUpper()=="OLEDB"? "OleDBDriver":"OdbcDriver", "");
                OdbcDriver = oc.GetString(section, "OdbcDriver", "");
                OleDBDriver = oc.GetString(section, "OleDBDriver", "");
                DBMS = oc.GetString(section, "DBMS", "");
				// ServerIP and Server each fall back to the plain Server key when their own key is
				// absent.
				ServerIP = oc.GetString(section, "ServerIP", oc.GetString(section, "Server"));
				Server = oc.GetString(section, "ServerName", oc.GetString(section, "Server"));
				// A Database that is already set wins over the file, and assigning here goes
				// through the setter, which may switch the database on a live connection.
				Database = string.IsNullOrEmpty(Database) ? oc.GetString(section, "Database", "wumis") : Database;
				DBParm = oc.GetString(section, "DBParm", "");
				DBFile = oc.GetString(section, "DBFile", "");
				switch (DBMS.ToUpper())
				{
					case "MARIADB":
					case "MYSQL":
						Logid = oc.GetString(section, "Logid", "");
						LogPass = oc.GetString(section, "LogPass", "");
						if (Logid == string.Empty) Logid = "root";
						if (LogPass == string.Empty) LogPass = "<db-password>";
						break;
					case "ASA":
						Logid = oc.GetString(section, "LogID", "wuerp");
						LogPass = oc.GetString(section, "LogPass", "<db-password>");
						break;
					default:
						Logid = oc.GetString(section, "LogID", "sa");
						LogPass = oc.GetString(section, "LogPass", "<db-password>");
						break;
				}

				// Port falls back to the usual default for the DBMS (2638, 3306, 1433 or 5000);
				// any other DBMS keeps it empty.
				Port = oc.GetString(section, "Port");
				if (Port == string.Empty)
				{
					switch (DBMS.ToUpper())
					{
						case "ASA":
							Port = "2638";
							break;
						case "MYSQL":
						case "MARIADB":
							Port = "3306";
							break;
						case "MSS":
						case "MSSQL":
						case "SQLSERVER":
							Port = "1433";
							break;
						case "SYBASE":
						case "SYC":
						case "ASE":
							Port = "5000";
							break;
					}
				}
				// CryptType is not read from the ini here, so it must be set before this call.
				// When it matches, both login values are passed through base_function.SetCryption
				// with mode 2.
				if(CryptType?.ToLower() == "fenlavel")
				{
					Logid = base_function.SetCryption("", Logid, 2);
					LogPass = base_function.SetCryption("", LogPass, 2);
				}
				
			}
		}

		protected Type dbconn
		{
			get
			{
				return _dbconn;
			}
			set
			{
				_dbconn = value;
			}
		}
		protected Type dbadapter
		{
			get
			{
				return _dbadapter;
			}
			set
			{
				_dbadapter = value;
			}
		}

		/// <summary>
		/// Returns null when the stored Type is not a DbConnection, and fails if dbinit has left it
		/// unset.
		/// </summary>
		protected override System.Data.Common.DbConnection GetConnection()
		{
			return Activator.CreateInstance(dbconn) as System.Data.Common.DbConnection;
		}

		protected override System.Data.Common.DbDataAdapter GetDataAdapter(System.Data.Common.DbCommand command)
		{
			// The command is passed as the adapter's constructor argument.
			return Activator.CreateInstance(dbadapter, command) as System.Data.Common.DbDataAdapter;
		}

		public virtual string GetConnectionString(string ConnetType, string dbms)
		{
			// For SQLite, DBFile is passed in the DBParm slot, so it becomes the data source.
			return this.GetConnectionString(ConnetType, dbms, Server, Port, Database, this.Logid, this.LogPass, DBMS.ToUpper() == "SQLITE" ? DBFile : DBParm, Driver);
		}

		/// <summary>
		/// The ODBC test and its driver switch read the instance's ConnectionType and DBMS; only
		/// the non-ODBC branch switches on the dbms argument. The ODBC branch takes the first three
		/// letters of DBMS, so MariaDB becomes MAR and gets the MySQL ODBC string; a DBMS shorter
		/// than three characters throws.
		/// </summary>
		public virtual string GetConnectionString(string ConnetType, string dbms, string ServerName, string ServerPort, string Database, string Logid, string LogPass, string DBParm,string Driver="")
		{
			string constr = string.Empty;
			if (ConnectionType.ToUpper() == "ODBC")
			{
				switch (DBMS.Substring(0, 3).ToUpper())
				{
					case "SYC":
					case "SYB":
						constr = "Driver={Sybase System 11};Srvr=" + ServerName + ";database=" + Database + ";uid=" + Logid + ";pwd=" + LogPass;
						break;
					case "ASE":
						constr = "Driver={"+(Driver==string.Empty?"SYBASE ASE ODBC Driver":Driver)+"};NetworkAddress=" + (ServerIP == string.Empty ? ServerName : ServerIP) + "," + (ServerPort == string.Empty ? "5000" : ServerPort) + ";Db=" + Database + ";Uid=" + Logid + ";Pwd=" + LogPass;
						break;
					case "MSS":
					case "SQL":
						constr = "Driver={SQL Server};Server=" + ServerName + (ServerPort == string.Empty ? string.Empty : @"," + ServerPort) + ";Database=" + Database + ";Uid=" + Logid + ";Pwd=" + LogPass;
						break;
					case "ASA":
						constr = "Driver={"+ (Driver == string.Empty ? "SQL Anywhere 11" : Driver) +"};ENG=" + ServerName + ";DBN=" + Database + ";LINKS=tcpip(host=" + ServerIP + ";port=" + ServerPort + ";DOBROADCAST=NONE);Uid=" + Logid + ";Pwd=" + LogPass + ";log=";
						break;
					case "ODBC":
					case "ODB":
						constr = "DSN=" + ServerName + ";Uid=" + Logid + ";Pwd=" + LogPass;
						break;
					case "MYSQL":
					case "MYS":
					case "MAR":
					case "MARIADB":
						constr = "DRIVER={"+(string.IsNullOrEmpty(Driver)? "MySQL ODBC 5.1 Driver":Driver)+ "}; SERVER=" + ServerName + ";DATABASE=" + Database + ";UID=" + Logid + ";PWD=" + LogPass + ";PORT=" + ServerPort + ";OPTION=67108864; ";
						break;
					case "ORA":
					case "Oracle":
						constr = "Driver={"+ (string.IsNullOrEmpty(Driver) ? "Microsoft ODBC for Oracle" : Driver) + "};Server=" + ServerName + ";Persist Security Info=False;Trusted_Connection=Yes;UID=" + Logid + ";PWD=" + LogPass;
						break;

				}
			}
			else
			{
				switch (dbms.ToUpper())
				{
					case "MSSQL":
					case "SQLSERVER":
					case "MSS":
						// "(local)" uses Windows integrated security and ignores the login and
						// port.
						if (ServerName == "(local)")
						{
							constr = @"server=.;database=" + Database + @";integrated security=SSPI";
						}
						else
						{
							constr = "Server=" + ServerName + (ServerPort == string.Empty ? string.Empty : @"," + ServerPort) + ";uid=" + Logid + ";pwd=" + LogPass + ";database=" + Database;
						}
						break;
					case "ASE":
						// The IP is preferred over the server name, and port 5000 and login sa are
						// used when empty.
						constr = "Data Source=" + (ServerIP == string.Empty ? ServerName : ServerIP) + ";database=" + Database + ";charset=cp850;Port=" + (ServerPort == string.Empty ? "5000" : ServerPort) + ";UID=" + (Logid == string.Empty ? "sa" : Logid) + ";PWD=" + LogPass;
						break;
					case "SYBASE":
					case "SYC":
						constr = "Provider=" + (Driver == string.Empty ? "Sybase.ASEOLEDBProvider" : Driver) + @";Data Source=" + ServerName + ";Initial Catalog=" + Database + ";User ID=" + Logid + ";Password=" + LogPass;
						break;
					case "ORACLE":
						constr = @"Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=" + Server + ")(PORT=" + ServerPort + ")" + @")(CONNECT_DATA=(SERVICE_NAME=" + Database + ")));Persist Security Info=True;User ID="
							+ Logid + ";Password=" + LogPass + ";";
						break;
					case "SQLite":
					case "SQLITE":
						// An empty DBParm leaves the connection string empty for SQLite.
						if (DBParm != string.Empty)
							constr = string.Format("data source={0}", DBParm);
						break;
					case "MARIADB":
					case "MYSQL":
					// Any DBMS not listed, including unknown values, gets this MySQL-style string.
					default:
						constr = "Data Source=" + ServerName + ";Port=" + ServerPort + ";User ID=" + Logid + ";Password=" + LogPass + ";Database=" + Database + ";Allow User Variables=True;Connection Timeout=15;max pool size=2000;";
						break;
				}
			}
			return constr;
		}

		/// <summary>
		/// Picks the provider connection and adapter Types from DBMS and ConnectionType, loading
		/// DBMS from the ini first when it is null. Under ODBC only the listed DBMS values get ODBC
		/// types; the others leave the types null. Other connection types load provider assemblies
		/// from the application base folder by file path and throw FileNotFoundException when the
		/// file is missing; any unlisted DBMS uses OLE DB.
		/// </summary>
		protected virtual void dbinit()
		{
			string filename = string.Empty;
			Assembly ad = null;
			if (_dbconn == null)
			{
				if (DBMS == null)
					if (iniFile != null && System.IO.File.Exists(iniFile)) SqlcaInitializtion(iniFile);
				if (this.ConnectionType == "ODBC")
				{
					switch (DBMS.ToUpper())
					{
						case "SYC":
						case "SYBASE":
						case "SQLSERVER":
						case "MSSQL":
						case "MSS":
						case "ASA":
						case "ASE":
						case "MYSQL":
						case "MARIADB":
						case "ORACLE":
						case "ODBC":
							_dbconn = typeof(OdbcConnection);
							_dbadapter = typeof(OdbcDataAdapter);
							break;
					}
					return;
				}
				else
				{
					switch (DBMS.ToUpper())
					{
						case "SQLITE":
							filename = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "System.Data.SQLite.dll");
							if (!System.IO.File.Exists(filename)) throw new System.IO.FileNotFoundException(@"System.Data.SQLite.dll 不存在");
							ad = Assembly.LoadFile(filename);
							_dbconn = ad.GetType("System.Data.SQLite.SQLiteConnection");
							_dbadapter = ad.GetType("System.Data.SQLite.SQLiteDataAdapter");
							break;
						case "ORACLE":
							filename = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Oracle.ManagedDataAccess.dll");
							if (!System.IO.File.Exists(filename)) throw new System.IO.FileNotFoundException(@"Oracle.ManagedDataAccess.dll 不存在");
							ad = Assembly.LoadFile(filename);
							_dbconn = ad.GetType("Oracle.ManagedDataAccess.Client.OracleConnection");
							_dbadapter = ad.GetType("Oracle.ManagedDataAccess.Client.OracleDataAdapter");
							break;
						case "POSTGRE":
						case "POSTGRESQL":
							filename = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Npgsql.dll");
							if (!System.IO.File.Exists(filename)) throw new System.IO.FileNotFoundException(@"Npgsql.dll 不存在");
							ad = Assembly.LoadFile(filename);
							_dbconn = ad.GetType("Npgsql.NpgsqlConnection");
							_dbadapter = ad.GetType("Npgsql.NpgsqlDataAdapter");
							break;
						case "MYSQL":
						case "MARIADB":

							filename = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MySql.Data.dll");
							if (!System.IO.File.Exists(filename)) throw new System.IO.FileNotFoundException(@"MySql.Data.dll 不存在");
							ad = Assembly.LoadFile(filename);
							_dbconn = ad.GetType("MySql.Data.MySqlClient.MySqlConnection");
							_dbadapter = ad.GetType("MySql.Data.MySqlClient.MySqlDataAdapter");
							break;
						default:
							_dbconn = typeof(System.Data.OleDb.OleDbConnection);
							_dbadapter = typeof(System.Data.OleDb.OleDbDataAdapter);
							break;
					}
				}
			}
			filename = string.Empty;
		}

		/// <summary>
		/// Applies the instance CommandTimeout only when it is non-zero, leaving the provider
		/// default otherwise.
		/// </summary>
		protected virtual DbCommand CreateProcedureCommand(string procname)
		{
			DbCommand cmd = this.BaseConnection.CreateCommand();
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = procname;
			if (CommandTimeout != 0)
				cmd.CommandTimeout = CommandTimeout;
			return cmd;
		}

		protected virtual bool CreateProcedureReturnParameter(DbCommand cmd)
		{
			DbParameter parm = cmd.CreateParameter();
			parm.ParameterName = "@result";
			parm.DbType = DbType.Int32;
			parm.Direction = ParameterDirection.ReturnValue;
			cmd.Parameters.Add(parm);
			return true;
		}

		/// <summary>
		/// Splits "execute name a,b" or "call name(a,b)" text into a procedure name and literal
		/// arguments with quotes removed. Then, for MySQL, MariaDB and Sybase, it reads the
		/// declared parameter names in order and fills each one from the next literal, then from rq
		/// by name, then from rq by the name without "as_", else null. For example, "call p_x('A')"
		/// with parameters as_corp and as_bill and rq {bill: 7} gives ["A", "7"].
		/// </summary>
		protected virtual object[] CreateProcedureParameters(string procname, xdic rq)
		{
			string sql = string.Empty;
			string procparm = string.Empty;
			string s = string.Empty;
			int i = 0;
			string[] aprocparm = null;
			List<string> ls = new List<string>();
			if (procname.StartsWith("execute "))
			{
				sql = procname.Replace("execute ", "").Replace("dbo.", "");
				i = sql.IndexOf(" ");
				procname = i >= 0 ? sql.Substring(0, i) : sql;
				procparm = i >= 0 ? sql.Substring(i + 1) : string.Empty;
				if (i >= 0) aprocparm = procparm.Replace("'", "").Split(',');
			}
			else if (procname.StartsWith("call "))
			{
				// Appending ");" guarantees a closing parenthesis for the substring below even
				// when the call text lacks one.
				sql = procname.Replace("\r\n", "").Replace("\n", "") + ");";
				i = sql.IndexOf("(");
				procname = sql.Substring(0, i).Replace("call ", "");
				procparm = sql.Substring(i + 1);
				i = procparm.IndexOf(")");
				procparm = procparm.Substring(0, i);
				aprocparm = procparm.Replace("'", "").Split(',');
			}
			sql = string.Empty;
			switch (DBMS.ToUpper())
			{
				case "MYSQL":
				case "MARIADB":
					// Backslashes and quotes are doubled so the names sit inside MySQL string
					// literals.
					sql = string.Format(@"SELECT PARAMETER_NAME,DATA_TYPE FROM information_schema.parameters WHERE SPECIFIC_NAME='{0}'
						AND ROUTINE_TYPE='PROCEDURE' AND SPECIFIC_SCHEMA='{1}' ORDER BY ordinal_position",
						procname.Replace("\\", "\\\\").Replace("'", "''"),
						(Database ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''"));
					break;
				case "SYBASE":
				case "SYC":
					sql = string.Format(@"select b.name from {1}..sysobjects a,{1}..syscolumns b 
							where a.id=b.id and a.type='P' and a.name='{0}' order by b.colid", procname.Replace("'", "''"), Database);
					break;
			}
			if (sql != string.Empty)
			{
				using (IDataReader rs = GetTableReader(sql))
				{
					var count = 0;
					while (rs.Read())
					{
						s = rs.FieldCount < 2 || rs.IsDBNull(1) ? string.Empty : rs.GetString(1);
						if (aprocparm != null && count < aprocparm.Length)
						{
							ls.Add(aprocparm[count]);
						}
						else if (rq != null && rq.ContainsKey(rs.GetString(0)))
						{
							ls.Add(rq[rs.GetString(0)]?.ToString());
						}
						else if (rq != null && rq.ContainsKey(rs.GetString(0).Replace("as_", "")))
						{
							ls.Add(rq[rs.GetString(0).Replace("as_", "")]?.ToString());
						}
						else
						{
							ls.Add(null);
						}
						count++;
					}
				}
			}
			else
				return aprocparm;
			return ls.ToArray();
		}

		public virtual int ExecuteProcedure(string procname, params object[] args)
		{
			using (DbCommand cmd = this.CreateProcedureCommand(procname))
			{
				// Overrides the timeout from CreateProcedureCommand for this call.
				cmd.CommandTimeout = 999999;
				bool isrprm = CreateProcedureReturnParameter(cmd);
				CreateProcedureParameters(cmd, procname, args);
				cmd.ExecuteNonQuery();
				// Reads the procedure's return code through the @result parameter added above.
				return isrprm ? (int)cmd.Parameters["@result"].Value : 0;
			}
		}

		public virtual DbDataReader GetProcedureReader(string procname, params object[] args)
		{
			using (DbCommand cmd = this.CreateProcedureCommand(procname))
			{

				cmd.CommandTimeout = 999999;
				CreateProcedureParameters(cmd, procname, args);
				return cmd.ExecuteReader();
			}
		}

		/// <summary>
		/// Copies the connection settings into a new, unopened instance; no connection or open
		/// state is shared.
		/// </summary>
		public virtual object Clone()
		{
			SQLDbConnection sql = new SQLDbConnection();
			sql.ConnectionType = this.ConnectionType;
			sql.DBMS = this.DBMS;
			sql.Driver = this.Driver;
			sql.OdbcDriver = this.OdbcDriver;
			sql.OleDBDriver = this.OleDBDriver;
			sql.Server = this.Server;
			sql.ServerIP = this.ServerIP;
			sql.Port = this.Port;
			sql.Logid = this.Logid;
			sql.LogPass = this.LogPass;
			sql.Database = this.Database;
			sql.DBFile = this.DBFile;
			sql.ConnectionString = ConnectionString;
			sql.DBParm = this.DBParm;
			return sql;
		}

		public object GetObject(string format, params object[] args)
		{
			// The arguments are inserted into the SQL text by string.Format, not passed as
			// parameters.
			return this.GetObject(string.Format(format, args));
		}

		/// <summary>
		/// Runs a scalar query with at most two attempts. If the first failure's message matches a
		/// lost-connection or open-transaction text, it calls Open, waits 300 ms and retries. A
		/// second such failure, or any other error, is logged with the SQL and the database name
		/// and then rethrown.
		/// </summary>
		public object GetObject(string sql)
		{
			int times = 0;
			while (times <= 1)
			{
				try
				{
					using (System.Data.Common.DbCommand cmd = this.BaseConnection.CreateCommand())
					{
						cmd.CommandType = CommandType.Text;
						cmd.CommandText = sql;
						// The fixed timeout applies only when the instance CommandTimeout is zero.
						cmd.CommandTimeout = 999999;
						if (this.CommandTimeout != 0)
							cmd.CommandTimeout = this.CommandTimeout;
						xlog.d(sql, "SQL");
						return cmd.ExecuteScalar();
					}
				}
				catch (Exception ex)
				{
					if (ex.Message.IndexOf("您的主机中的软件中止了一个已建立的连接") >= 0
						|| ex.Message.IndexOf("Connection must be valid and open") >= 0
						|| ex.Message.IndexOf("Connection must be Open") >= 0
						|| ex.Message.IndexOf("Failed to read the result set") > 0
						|| ex.Message.IndexOf("Broken pipe") >= 0
						|| ex.Message.IndexOf("was killed") >= 0
						|| ex.Message.IndexOf("Connection reset by peer") >= 0
						|| ex.Message.IndexOf("Failed to read the result set") >= 0
						|| ex.Message.IndexOf("connection abort") >= 0
						|| ex.Message.IndexOf("Connected but was Closed") >= 0
						|| ex.Message.IndexOf("Connection is not open") >= 0
						|| ex.Message.IndexOf("active transaction") >= 0
					)
					{
						if (times > 0)
						{
							xerr.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n" + sql + "\r\n----" + this.Database + "\r\n" + ex.Message + "\r\n" + ex.StackTrace));
							throw;
						}
						this.Open();
						times++;
						System.Threading.Thread.Sleep(300);
						continue;
					}
					else
					{
						xerr.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n" + sql + "\r\n----" + this.Database + "\r\n" + ex.Message + "\r\n" + ex.StackTrace));
						throw;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Null and DBNull give 0. Int64, decimal and double are narrowed by casts, which truncate
		/// toward zero (3.9m gives 3). Any other boxed type must be exactly int, or the unboxing
		/// cast throws InvalidCastException.
		/// </summary>
		public int GetInt32(string sql)
		{
			Object ob = this.GetObject(sql);
			if (ob == null || ob is DBNull)
				return 0;
			else if (ob is Int64)
				return (int)(Int64)ob;
			else if (ob is decimal)
				return (int)(decimal)ob;
			else if (ob is Double)
				return (int)(Double)ob;
			else
				return (int)ob;
		}

		public int GetInt32(string format, params object[] args)
		{
			return this.GetInt32(string.Format(format, args));
		}

		/// <summary>
		/// Null and DBNull give 0. Unsigned and 32-bit values are cast directly, and everything
		/// else goes through Convert.ToInt64, which rounds a double to the nearest even whole
		/// number (2.5 gives 2).
		/// </summary>
		public Int64 GetInt64(string sql)
		{
			Object ob = this.GetObject(sql);
			if (ob == null || ob is DBNull)
				return 0;
			else if (ob is UInt64)
				return (Int64)(UInt64)ob;
			else if (ob is Int32)
				return (Int32)ob;
			else if (ob is UInt32)
				return (UInt32)ob;
			else
				return Convert.ToInt64(ob);
		}

		public Int64 GetInt64(string format, params object[] args)
		{
			return this.GetInt64(string.Format(format, args));
		}


		public double GetDouble(string sql)
		{
			Object ob = this.GetObject(sql);
			if (ob == null || ob is DBNull)
				return 0;
			else if (ob is decimal)
				return (double)(double)(decimal)ob;
			else
				return Convert.ToDouble(ob);
		}

		public double GetDouble(string format, params object[] args)
		{
			return this.GetDouble(string.Format(format, args));
		}

	}
}
