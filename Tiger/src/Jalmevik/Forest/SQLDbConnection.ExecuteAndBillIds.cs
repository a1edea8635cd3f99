/*
 * Adds execution helpers to a database connection. They run stored procedures with syntax adapted
 * to the DBMS name, run SQL scripts unpacked from a zip archive or read from a text file, check
 * whether database objects exist, read procedure results into dictionaries or JSON text, and issue
 * the next sequential document number. GetReader, GetTableReader, ExecuteTransaction and
 * ExecuteSQLTransaction share one recovery pattern: when an exception message matches a fixed list
 * of connection-loss texts they call Open, sleep briefly and try once more, and a second failure
 * is logged through xerr and rethrown. GetServerBillidx combines a lock file, a bill_lock row,
 * system_config lookups and code_message bookkeeping so that concurrent callers get distinct
 * numbers. Queries are built with string.Format, with values passed through SqlValue and table and
 * column names inserted as given.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using g;
namespace Jalmevik.Forest
{
	public partial class SQLDbConnection : xsql, IForestConnection, IDisposable
	{
		#region execute dataset
	    
	    /// <summary>
	    /// Picks how to run a procedure call from the DBMS name. Sybase-family names execute the
	    /// text directly after removing "dbo.". MySQL/MariaDB rewrite an execute-style text into a
	    /// call statement. Any other DBMS builds a parameter array from rq and runs
	    /// ExecuteProcedure, so rq only matters in that branch. The result is whatever row count
	    /// the chosen executor returns.
	    /// </summary>
	    public int ExecuteProc(string proc, xdic rq)
		{
	        List<xdic> s2 = new List<xdic>();
	        object[] o2 = null;
	        int row_count = 0;
	        int i = 0;
	        string sql = string.Empty;
	        string s1 = string.Empty;
	        string ls_proc = string.Empty;
	
	        switch(this.DBMS.ToUpper())
	        {
	        	case "SYC":
	        	case "ASE":
	        	case "ASA":
	        	case "SYBASE":
			        row_count = this.Execute(proc.Replace("dbo.", ""));
	        		break;
	        	case "MYSQL":
	        	case "MARIADB":
	        		sql = proc;
	                // Regex.Replace removes every occurrence of "execute" in any letter case, not
	                // just a leading keyword, and Replace removes every "dbo.".
	                sql = Regex.Replace(sql, "execute", "",RegexOptions.IgnoreCase).Trim().Replace("dbo.", "");
	                
	                // The first space separates the procedure name from its arguments. Example:
	                // "execute dbo.p_save 1,'a';" becomes "p_save 1,'a';", so ls_proc is "p_save"
	                // and s1 is "1,'a';".
	                i = sql.IndexOf(" ");
	                if(i >= 0)
	                {
	                    ls_proc = sql.Substring(0, i);
	                    s1 = sql.Substring(i + 1).Trim();
	                }
	                else
	                	ls_proc = sql;
	                
	                // The trailing semicolon is dropped so that the wrapped list reads "(1,'a')"
	                // and the final text is "call p_save(1,'a')".
	                if(s1.EndsWith(";"))
	                    s1 = s1.Substring(0, s1.Length - 1);

	                // With no arguments s1 stays empty, and the statement is "call p_save" with no
	                // parentheses.
	                if (s1 != string.Empty) s1 = "(" + s1 + ")";
	                
	                sql = "call " + ls_proc + s1;
			        row_count = this.Execute(sql);
	        		break;
	        	default:
					// CreateProcedureParameters receives the full procedure text, not only the
					// name, together with rq.
					o2 = CreateProcedureParameters(proc, rq);
			        row_count = this.ExecuteProcedure(proc, o2);
	        		break;
	        }
	        
	        return row_count;
		}
		
		/// <summary>
		/// Unpacks a zip archive into a scratch folder and runs the .sql files found there,
		/// filtered by folder options and an optional path segment. temppath is ref: when it is
		/// empty or does not exist it is replaced by the application's temp\script folder, so the
		/// caller learns which folder was used. Failures of individual scripts are collected rather
		/// than thrown. The result is an empty string when nothing was recorded, otherwise the zip
		/// path followed by each failing file and its message.
		/// </summary>
		public string ExecuteZipPackage(string zipfile, ref string temppath, string password = "", string as_option = "%", string as_path = "", string as_appname = "")
		{
			string ls_sql = string.Empty;
			StringBuilder lsb = new StringBuilder();
			
			if(temppath == string.Empty || !Directory.Exists(temppath))
				temppath = Jalmevik.NoName.ApplicationPath + "\\temp\\script\\";

			if(!Directory.Exists(temppath)) Directory.CreateDirectory(temppath);
			
			// Runs before Decompress so that files left by an earlier package are not picked up
			// together with the new ones.
			if(Directory.Exists(temppath))
				base_function.DeleteFile(temppath, "*.*");

			Zip.Decompress(zipfile, temppath, password);
			
			List<string> DirList = base_function.GetDirectoryFileList(temppath, "*.sql", SearchOption.AllDirectories);
			
			// as_option is a comma-separated list of folder names, and "%" matches every folder.
			// Each option makes a full pass over the file list, so "table,sqlupdate" runs all
			// table scripts before any update scripts. A file matched by two options runs twice.
			// Options are compared with a lower-cased path, so they have to be given in lower
			// case.
			string[] item_option = as_option.Split(new char[]{','});
			foreach(string option in item_option)
			{
				if(option == string.Empty) continue;
				
				foreach (string sfile in DirList) {
					zgFile item = base_function.GetFileInfo(sfile);
					if(option != "%" && !item.path.ToLower().EndsWith(option + "\\")) continue;
					
					// as_path keeps only files whose folder path contains "\as_path\" as a whole
					// segment, compared without regard to case.
					if(as_path != string.Empty && item.path.ToLower().IndexOf("\\" + as_path.ToLower() + "\\") < 0)
						continue;
	
					ls_sql = base_function.ReadAllFormatText(sfile);

					// The folder decides the handling: folders ending in "sqlupdate\" hold update
					// scripts, folders ending in "table\" hold table scripts, and all other
					// folders run as plain scripts.
					if(item.path.ToLower().EndsWith("sqlupdate\\"))
					{
						// An update script containing the lower-case text "truncate table" is
						// skipped entirely.
						if(ls_sql.IndexOf("truncate table") >= 0)
							continue;

						string[] s1;
						// Scripts not starting with "delimiter $$" are split on ";\r\n" and
						// executed statement by statement. Fragments under 10 characters are
						// ignored, and failures here are swallowed without being recorded, so one
						// bad statement does not stop the rest. Delimiter scripts are sent whole,
						// because their bodies contain semicolons.
						if(!ls_sql.Trim().ToLower().StartsWith("delimiter $$"))
						{
							s1 = ls_sql.Split(new string[]{";\r\n"}, StringSplitOptions.None);
							foreach (string s in s1) {
								if(s.Length < 10) continue;
								// When as_appname equals this literal, only statements that
								// mention its schema prefix run.
								if(as_appname == "puma" && s.ToLower().IndexOf("puma.") < 0) continue;
								try {
									this.Execute(s);
								} catch {
								}
							}
						}
						else
						{
							if(as_appname == "puma" && ls_sql.ToLower().IndexOf("puma.") < 0) continue;
							try {
								this.Execute(ls_sql);
							} catch(Exception e) {
								lsb.Append(sfile + "\r\n" + e.Message);
							}
						}
					}
					else if(item.path.ToLower().EndsWith("table\\"))
					{
						// A table script is skipped when ExistsObject finds a user table named
						// after the file, so existing tables are not created again.
						if(this.ExistsObject(item.Name, "U")) continue;
						
						try {
							this.Execute(ls_sql);
						} catch(Exception e) {
							lsb.Append(sfile + "\r\n" + e.Message);
						}
					}
					else
					{
						try {
							string[] sqlarray;
							
							// The DBMS name is compared here with its case unchanged, unlike
							// ExecuteProc. For ASA, GO separators with any letter case and either
							// line ending are normalised to "\r\ngo\r\n" before splitting.
							// Appending "\r\n" first lets a GO on the last line match.
							switch(this.DBMS)
							{
								case "ASA":
									ls_sql += "\r\n";
							        ls_sql = Regex.Replace(ls_sql, "\nGO\n", "\ngo\r\n",RegexOptions.IgnoreCase);
							        ls_sql = Regex.Replace(ls_sql, "\nGO\r\n", "\ngo\r\n",RegexOptions.IgnoreCase);
							        ls_sql = Regex.Replace(ls_sql, "\r\nGO\n", "\r\ngo\r\n",RegexOptions.IgnoreCase);
							        ls_sql = Regex.Replace(ls_sql, "\r\nGO\r\n", "\r\ngo\r\n",RegexOptions.IgnoreCase);
									
									sqlarray = ls_sql.Split(new string[] {"\r\ngo\r\n"}, StringSplitOptions.None);
									foreach (string sqlitem in sqlarray)
									{
										// Batches under 150 characters that start with "--" and
										// contain "execute " after their first character are
										// skipped, as are batches under 5 characters. Because the
										// try block encloses the loop, a failing batch stops the
										// remaining batches of that file.
										if(sqlitem.Length < 150 && sqlitem.IndexOf("execute ") > 0 && sqlitem.StartsWith("--"))
											continue;
										if(sqlitem.Length < 5) continue;
										this.ExecuteSQL(sqlitem);
									}
									break;
								default:
									this.Execute(ls_sql);
									break;
							}
						} catch(Exception e) {
							lsb.Append(sfile + "\r\n" + e.Message);
						}
					}
				}
			}
			
			// Callers can treat an empty return as success.
			if(lsb.Length > 0)
				return zipfile + "\r\n" + lsb.ToString();
			
			return string.Empty;
		}
		
		/// <summary>
		/// Runs a text file as one statement per line inside a single transaction, so every
		/// statement has to fit on one line, and blank lines are skipped. All lines commit
		/// together. The first failure logs the message, rolls back everything already executed,
		/// saves the exception and returns false. A missing file returns false before any
		/// transaction is started.
		/// </summary>
		public virtual bool ExecuteSQLFile(string SQLFile)
		{
			bool lb_return = true;
			if(!File.Exists(SQLFile)) return false;
			
			string s;
			
			DbTransaction trans = this.BaseConnection.BeginTransaction();
			DbCommand cmd = this.BaseConnection.CreateCommand();

			cmd.Transaction = trans;
			cmd.CommandType = CommandType.Text;
			// 999999 seconds works as an almost unlimited timeout for long scripts.
			cmd.CommandTimeout = 999999;

            StreamReader DataFile = new StreamReader(SQLFile);
            try {
	            while ((s = DataFile.ReadLine()) != null) {
					
					if (s.Length == 0) { continue;  }
		
					cmd.CommandText = s; 
					cmd.ExecuteNonQuery();
	            }
	            trans.Commit();
            }
            catch (Exception err) {
	            xlog.write(err.Message);
	            trans.Rollback();
	            lb_return = false;
	            xerr.save_exception(err);
            }
            finally {
	            DataFile.Dispose();
            }
            
            return lb_return;
		}
		#endregion
		
		#region sql transaction sql_ 执行事物处理
		/// <summary>
		/// Delegates with an empty database name.
		/// </summary>
		public bool ExecuteSQLTransaction(string as_sql)
		{
			return ExecuteSQLTransaction(as_sql, "");
		}
		
		public bool ExecuteSQLTransaction(string as_sql, string as_database)
		{
			return ExecuteSQLTransaction(as_sql, "", "");
		}
		
		/// <summary>
		/// Runs as_sql through base.exec inside a new transaction held in the Transaction property,
		/// commits it, and returns true when exec reported a non-negative value. On a listed
		/// connection-loss error it reopens the connection and tries exactly once more, and any
		/// other error or a second loss is logged and rethrown.
		/// </summary>
		public bool ExecuteSQLTransaction(string as_sql, string as_database, string as_window)
        {
	        int li_return = -1;
	        int li_retry = 0;

		    while(true)
		    {
		        try {
		            Transaction = base.BaseConnection.BeginTransaction();
		            li_return = base.exec(as_sql);
		            Transaction.Commit();
		        }
		        catch(Exception err) {
		            // Rolls back only while the connection is still open, because after a lost
		            // connection the rollback call would fail as well.
		            if (Transaction?.Connection?.State == ConnectionState.Open) Transaction.Rollback();

		            if (err.Message.IndexOf("您的主机中的软件中止了一个已建立的连接") >= 0
		                || err.Message.IndexOf("Connection must be valid and open") >= 0
		                || err.Message.IndexOf("Connection must be Open") >= 0
		                || err.Message.IndexOf("Failed to read the result set") > 0
		                || err.Message.IndexOf("Broken pipe") >= 0
		                || err.Message.IndexOf("was killed") >= 0
		                || err.Message.IndexOf("Connection reset by peer") >= 0
		                || err.Message.IndexOf("Failed to read the result set") >= 0
		                || err.Message.IndexOf("connection abort") >= 0
		                || err.Message.IndexOf("Connected but was Closed") >= 0
		                || err.Message.IndexOf("Connection is not open") >= 0
		                || err.Message.IndexOf("active transaction") >= 0)
		            {
		                // li_retry lets one reconnect happen, and a second matching failure is
		                // logged and rethrown.
		                if (li_retry > 0)
		                {
			                xerr.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n" + as_sql + "\r\n----" + base.BaseConnection.Database + "\r\n" + err.Message + "\r\n" + err.StackTrace));
							throw;
		                }
		                
		                Open();
		                li_retry++;
		                Thread.Sleep(100);
		                continue;
		            }

		            xerr.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n" + as_sql + "\r\n----" + base.BaseConnection.Database + "\r\n" + err.Message + "\r\n" + err.StackTrace + "\r\n" + err.GetBaseException().StackTrace));
					throw;
				}
				finally {
					// The finally block also runs on the continue path, so each attempt starts
					// without the previous transaction object.
					Transaction = null;
				}
				// Reached only after a successful commit, and it ends the retry loop.
				break;
		    }
	        
            return li_return >= 0;
        }
        #endregion
        
        #region exists
        public virtual bool ExistsObject(string name, string type)
        {
        	return ExistsObject(name, type, Database);
        }

        /// <summary>
        /// Builds a lookup query for the DBMS and returns true only when its first value equals
        /// name, ignoring case. SQLite queries sqlite_master, MySQL/MariaDB leave sql empty so that
        /// the information_schema query below is built, and every other DBMS queries
        /// dbname..sysobjects. type is a code such as "U", "V" or "P" and is matched with LIKE.
        /// </summary>
        public virtual bool ExistsObject(string name, string type, string dbname)
        {
            string sql = string.Empty;
            string t1 = "information_schema.TABLES";
            string f1 = "table_name";
            string w1 = string.Empty;
            string dbfieldname = string.Empty;

            name = name.Trim();
            type = type.Trim();
            dbname = dbname.Trim();

            switch(DBMS.ToUpper())
            {
            	case "MARIADB":
            	case "MYSQL":
            		// On MySQL/MariaDB a lookup of "sysobjects" is treated as a view, whatever
            		// type was requested.
            		if(name.ToLower() == "sysobjects") type = "V";
            		break;
            	case "SQLITE":
		            sql = string.Format("select name from sqlite_master where type like '{0}' and upper(name) = '{1}'", SqlValue(type), SqlValue(name.ToUpper()));
            		break;
            	default:
		            // The database name fills {2} without SqlValue, and an empty dbname falls back
		            // to the Database property.
		            sql = "SELECT name FROM {2}..sysobjects WHERE NAME='{0}' AND TYPE like '{1}'";
		            string s1 = name;
		            string t2 = type;
		            string s2;
		            if (dbname == string.Empty) s2 = Database;
		            else s2 = dbname;
		            sql = string.Format(sql, SqlValue(s1), SqlValue(t2), s2);
		            break;
            }
            
            if (sql == string.Empty)
            {
	            // The type code selects the information_schema source. "P" looks in routines, "V"
	            // in views, and "U" or "TABLE" in base tables only. Unknown codes keep the TABLES
	            // default without the base-table filter.
	            switch (type.ToUpper())
	            {
	                case "P":
	                    t1 = "information_schema.ROUTINES";
	                    f1 = "routine_name";
	                    dbfieldname = "routine_schema";
	
	                    break;
	                case "V":
	                    t1 = "information_schema.views";
	                    f1 = "table_name";
	                    dbfieldname = "table_schema";
	
	                    break;
	                case "U":
	                case "TABLE":
	                    t1 = "information_schema.TABLES";
	                    f1 = "table_name";
	                    dbfieldname = "table_schema";
	                    w1 = " and table_type='BASE TABLE'";
	                    break;
	                case "%":
	                    t1 = "";
	                    f1 = "name";
	                    dbfieldname = "dbname";
	                    break;
	            }
	            
	            // Example: name "orders", type "U" and dbname "shop" give "select table_name from
	            // information_schema.TABLES sysobjects where table_name = 'orders' and
	            // table_schema like 'shop'  and table_type='BASE TABLE'". Here "sysobjects" is
	            // only a table alias, and the schema is compared with LIKE.
	            sql = string.Format("select {1} from {0} sysobjects where {1} = '{2}' and {3} like '{4}' {5}", t1, f1, SqlValue(name), dbfieldname, SqlValue(dbname), w1);  
            }
            
            w1 = GetString(sql);

            bool lb_return = false;
            lb_return = w1.ToLower() == name.ToLower();
            return lb_return;
        }
        
        public virtual bool ExistsTable(string name)
        {
            return ExistsTable(name, Database);
        }
        
        public virtual bool ExistsTable(string name, string dbname)
        {
            // GetTableTypeString supplies the type code for a table on the current DBMS.
            return ExistsObject(name, GetTableTypeString(), dbname);
        }
        
        /// <summary>
        /// When sql contains "{" after its first character, args are formatted into it before
        /// calling base.exists. Otherwise sql and args go to base.exists unchanged.
        /// </summary>
        public bool Exists(string sql, params object[] args)
        {
        	string ls_sql = string.Empty;
        	if(sql.IndexOf("{") > 0)
        	{
        		ls_sql = string.Format(sql, args);
        		return base.exists(ls_sql, args);
        	}
        	
        	return base.exists(sql, args);
        }
        
        /// <summary>
        /// Prepares a value for use inside a single-quoted SQL literal. It doubles single quotes on
        /// every DBMS, and on MySQL/MariaDB it also doubles backslashes, which those servers treat
        /// as escapes. Example: O'Brien\x becomes O''Brien\\x on MySQL. A null value is returned as
        /// null.
        /// </summary>
        private string SqlValue(string value)
        {
        	if(value == null) return value;
        	
        	value = value.Replace("'", "''");
        	switch((DBMS ?? string.Empty).ToUpper())
        	{
        		case "MYSQL":
        		case "MARIADB":
        			value = value.Replace("\\", "\\\\");
        			break;
        	}
        	return value;
        }
        #endregion
        
        #region array result 返回数组
		public List<xdic> GetProcJson(string proc)
		{
			return GetProcJson(proc, null);
		}

		/// <summary>
		/// The procedure text is read from the "proc" key of rq.
		/// </summary>
		public List<xdic> GetProcJson(xdic rq)
        {
        	string proc = rq.GetString("proc");
			return GetProcJson(proc, rq);
        }
        
        /// <summary>
        /// Builds the parameters from the full procedure text and rq before the text is cut down to
        /// a bare name, and writes them to the console as JSON. The procedure is then run through
        /// GetProcReader, and every row becomes an xdic keyed by column name. Values are stored as
        /// the reader returns them, DBNull included.
        /// </summary>
        public List<xdic> GetProcJson(string proc, xdic rq)
        {
	        List<xdic> data_result = new List<xdic>();
	        object[] args = null;
	        string s1 = string.Empty;
	        int i = 0;

	        args = CreateProcedureParameters(proc, rq);
	        
	        Console.WriteLine(xjson.to_string(args));

	        if(proc.StartsWith("execute "))
	        {
	            // Example: "execute dbo.p_list 1" yields the name "p_list".
	            s1 = proc.Replace("execute ", "").Replace("dbo.", "");
	            i = s1.IndexOf(" ");
	            proc = i >= 0 ? s1.Substring(0, i) : s1;		//only proc name
	        }
			else if(proc.StartsWith("call "))
	        {
	            // Line breaks are removed, and the name is the text before the first "(" without
	            // "call ". For example, "call p_list(1,2)" yields "p_list".
	            s1 = proc.Replace("\r\n", "").Replace("\n", "") + ");";
	            i = s1.IndexOf("(");
	            proc = s1.Substring(0, i).Replace("call ", "");		//only proc name
	        }

			// The using block disposes the reader after all rows are copied, so the returned list
			// does not depend on the connection.
			using(IDataReader reader = GetProcReader(proc, args))
	        {
	        	while(reader.Read())
	 	        {
				    xdic dic = new xdic();
					for (Int32 i2 = 0; i2 < reader.FieldCount; i2++)
					{
				        dic[reader.GetName(i2)] = reader[i2];
					}
					
					data_result.Add(dic);
	        	}
	        }
        	return data_result;
        }
		#endregion
		
		#region procedure result 返回存储过程结果
		/// <summary>
		/// Dispatches on QueryType without regard to case. "select" runs rq["sql"] through
		/// GetSQLResult, and "procedure" runs it as a procedure with rq["parm"] as parameters,
		/// which is null when that entry is not an xdic. Any other type returns an empty string.
		/// </summary>
		public string GetQueryResult(xdic rq)
		{
			string result = string.Empty;

	        string type = rq.GetString("QueryType");
			string sql = rq.GetString("sql");
			
	        string ls_options = string.Empty;

			xdic parm = null;
			switch(type.ToLower())
			{
				case "select":
					result = GetSQLResult(sql);
					break;
				case "procedure":
					parm = rq["parm"] as xdic;
					result = GetProcResult(sql, parm);
					break;
			}
			
			return result;
		}
		
		#region GetProcResult
		public string GetProcResult(string ls_sql)
		{
			return GetProcResult(ls_sql, Database, "");
		}
        
        public string GetProcResult(string ls_sql, string as_database)
        {
			return GetProcResult(ls_sql, as_database, "");
		}
        
        /// <summary>
        /// The GetProcResult overloads all serialise the reader with the same ForestJson.to_result
        /// arguments, "ALL" and a tab. They differ only in which GetProcReader overload they call,
        /// and each disposes the reader after serialising.
        /// </summary>
        public string GetProcResult(string ls_sql, string as_database, string as_window)
        {
			string result = string.Empty;
			
	        using(IDataReader reader = GetProcReader(ls_sql))
			{
		        result = ForestJson.to_result(reader, "ALL", "\t");
			}
			
			return result;
		}
        
        public string GetProcResult(xdic dic)
        {
			string result = string.Empty;
			
	        using(IDataReader reader = GetProcReader(dic))
			{
		        result = ForestJson.to_result(reader, "ALL", "\t");
			}
			
			return result;
		}
        
        public string GetProcResult(string as_proc, xdic parm)
        {
			string result = string.Empty;
			
	        using(IDataReader reader = GetProcReader(as_proc, parm))
			{
		        result = ForestJson.to_result(reader, "ALL", "\t");
			}
			
			return result;
		}
		#endregion
		
		#endregion
		
		#region GetServerBillid
		/// <summary>
		/// The shorter overloads fill in an empty title, a length of -1 (use the configured length)
		/// and the current Database before reaching GetServerBillidx.
		/// </summary>
		public string GetServerBillid(string ls_Corpid, string ls_bill_code)
		{
			return GetServerBillid(ls_Corpid, ls_bill_code, "");
		}
        
        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title)
        {
			return GetServerBillid(ls_Corpid, ls_bill_code, ls_code_title, -1);
		}
        
        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len)
        {
			return GetServerBillid(ls_Corpid, ls_bill_code, ls_code_title, li_bill_len, Database);
		}
		
        public string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len, string as_database)
        {
			string ls_return = GetServerBillidx(ls_Corpid, ls_bill_code, ls_code_title, li_bill_len, as_database);
			return ls_return;
		}
		
        #region GetServerBillidx
        /// <summary>
        /// Returns the next document number for a company and bill code, and stores the number
        /// after it in code_message for the next caller. It first holds an exclusive lock file for
        /// the company and code, then waits until no bill_lock row for the code and title is
        /// younger than one minute, and then inserts its own bill_lock row. With the lock held it
        /// reads the numbering configuration, picks a candidate, checks that the business table
        /// does not already use it, and saves the successor. The finally block always removes the
        /// bill_lock row and closes the lock file.
        /// </summary>
        public string GetServerBillidx(string ls_Corpid, string ls_bill_code, string ls_bill_title, int li_bill_len,  string as_database)
        {
	        int li_status = 0;
	        int li_temp;
	        string ls_class = string.Empty;
	        string ls_sql = string.Empty;
	        string ls_table = string.Empty;
	        string ls_column = string.Empty;
	        string ls_return = string.Empty;
	        string ls_lockid = string.Empty;
	        string ls_msg = string.Empty;
	        bool lb_change = true;
	        IDataReader ds = null;
	        
			string ls_next = string.Empty;
			FileStream fs = null;
			
			ls_lockid = "lock_" + ls_Corpid + "_" + ls_bill_code;
	
			string ls_lockfile = Jalmevik.NoName.ApplicationPath + "\\LockFile\\";
			if(!Directory.Exists(ls_lockfile)) Directory.CreateDirectory(ls_lockfile);
			
			ls_lockfile += "lock_" + ls_Corpid + "_" + ls_bill_code + ".lock";
			
			try {
				int li_retry = 0;
				while(li_retry < 50)
				{
					try {
						// FileShare.None makes the open fail while another thread or process holds
						// the file, so the file works as a mutex. There are at most 50 attempts 20
						// ms apart, about one second in total.
						fs = File.Open(ls_lockfile, FileMode.Create, FileAccess.Write, FileShare.None);
						break;
					} catch {
						Thread.Sleep(20);
						li_retry++;
					}
				}
				
				if(li_retry >= 50) throw new ServerWarningException("其它用户正在处理,请稍候再试!");

				string sql = string.Empty;
				try
				{
					// Failures to switch databases are ignored. Nothing switches back afterwards,
					// so the connection stays on as_database.
					if (as_database != string.Empty && as_database != Database)
						base.BaseConnection.ChangeDatabase(as_database);
				} catch {}			

				// Only bill_lock rows from the last minute count, so a row left behind by an
				// aborted caller blocks others for at most a minute.
				sql = string.Format(@"select 1 from bill_lock where bill_code='{0}' and bill_title='{1}' and recdate>=date_add(now(),interval -1 minute)", SqlValue(ls_bill_code), SqlValue(ls_bill_title));

				li_retry = 0;
				while(li_retry < 50)
				{
					if(!Exists(sql)) {
						break;
					}
					
					Thread.Sleep(20);
					li_retry++;
				}
				
				if(li_retry >= 50) throw new ServerWarningException("其它用户正在处理,请稍候再试!");
				
				//检查字段
		        sql = string.Format(@"select AUTOMATISM_LEN,message,type,table_name,table_column,status,0 as sort from system_config where corpid='{0}' and code='{1}'
                                        union all
                                        select AUTOMATISM_LEN,message,type,table_name,table_column,status,1 as sort from system_config_all where corpid='jalmevik' and code='{1}'
			                            	and not exists(select 1 from system_config where system_config.corpid='{0}' and system_config.code='{1}')
                                        order by sort limit 1", SqlValue(ls_Corpid), SqlValue(ls_bill_code));
		        // The company's own system_config row (sort 0) is preferred. The shared row in
		        // system_config_all is used only when the company has none, and "limit 1" keeps a
		        // single row. Columns are read by position: length, message, type, table, column
		        // and status.
		        ds = GetReader(sql);
		        if (ds.Read())
		        {
			        // An explicit length above 5 overrides the configured one, while the default
			        // -1 uses the configuration.
			        li_bill_len = li_bill_len > 5 ? li_bill_len : ds.GetInt32(0);
			        ls_msg = ds.GetString(1);
			        ls_class = ds.GetString(2);
			        ls_table = ds.GetString(3);
			        ls_column = ds.GetString(4);
			        li_status = ds.GetInt32(5);
					ds.Close();
		        }
		        else {
		        	ds.Close();
		            throw new ServerWarningException("无效的票据属性!");
		        }
				// Status 3 shortens the working length by one. Its searches add one extra "_"
				// wildcard, and its results pass through GetBarcode.
				if(li_status == 3) li_bill_len--;

		        if(ls_table == String.Empty) throw new ServerWarningException("无效的票据属性!");
		        
				// For class "bill" the title becomes its first two characters plus the first two
				// characters of the configured message, and li_temp 4 marks these four characters
				// as the fixed prefix. Other classes use the whole trimmed title as the prefix.
				if(ls_class.ToLower() == "bill")
				{
					ls_bill_title = ls_bill_title.Substring(0, 2) + ls_msg.Substring(0, 2);
					li_temp = 4;
				}
				else
				{
					li_temp = ls_bill_title.Trim().Length;
				}

				//插入锁定
				sql =  string.Format(@"delete from bill_lock where bill_code='{0}' and bill_title='{1}';
				                        insert into bill_lock(bill_code, bill_title, bill_len)
								            values('{0}', '{1}', 10); ",
				                   SqlValue(ls_bill_code), SqlValue(ls_bill_title));
				// The bill_lock row is committed in its own transaction so that callers waiting in
				// the loop above can see it. ls_sql keeps the matching delete, which the finally
				// block runs to release it.
				ExecuteTransaction(sql);
				ls_sql = string.Format("delete from bill_lock where bill_code='{0}' and bill_title='{1}'", SqlValue(ls_bill_code), SqlValue(ls_bill_title));

				//获得code
		        ls_bill_title = (ls_bill_title + "__________").Substring(0, li_bill_len);
		        // When the business table has a corpid column, the number searches are restricted
		        // to this company.
		        lb_change = this.TBColumnExists(ls_table, "corpid");
		        // The loop body runs once, and break is used to leave as soon as one source yields
		        // a number. The sources are tried in order: the code reserved in code_message,
		        // then the business table maximum plus one step, then a number built from the
		        // prefix.
		        while (true)
		        {
		            #region 从代码表中获取编号
		            // The title has been padded with "_" to li_bill_len, so it works as a LIKE
		            // pattern in which each "_" matches one character. Example: "SOXS" with length
		            // 10 becomes "SOXS______" and matches any 10-character code that starts with
		            // SOXS.
		            sql = string.Format("select min(code) from code_message where code like '{2}' and class='{1}' and corpid='{0}' ", SqlValue(ls_Corpid), SqlValue(ls_bill_code), SqlValue(li_status == 3 ? ls_bill_title + "_" : ls_bill_title));
				    ds = GetReader(sql);
					if (ds.Read())
					{
						ls_return = ds.IsDBNull(0) ? string.Empty : ds.GetString(0);
						ds.Close();
						if (ls_return != string.Empty) 
						{
							// A reserved code is used as it is, without GetNextBillid, because
							// break skips the increment below.
							ls_return = ls_return.Substring(0, li_bill_len);
						    break;
						}
					}
					ds.Close();
			        #endregion
			        
					#region 从业务表中获取最大的编号
		            if (lb_change)
		                sql = string.Format("select max({0}) from {1} where corpid='{2}' and {0} like '{3}'", ls_column, ls_table, SqlValue(ls_Corpid), SqlValue(li_status == 3 ? ls_bill_title + "_" : ls_bill_title));
		            else
		                sql = string.Format("select max({0}) from {1} where {0} like '{3}'", ls_column, ls_table, SqlValue(ls_Corpid), SqlValue(li_status == 3 ? ls_bill_title + "_" : ls_bill_title));

				    ds = GetReader(sql);
	                if(ds.Read()) {
	                    ls_return = ds.IsDBNull(0) ? string.Empty : ds.GetString(0);
			            ds.Close();
	                    if(ls_return != string.Empty) {
	                        // The largest existing number is advanced by GetNextBillid, and break
	                        // skips the second increment.
	                        ls_return = base_function.GetNextBillid(ls_return.Substring(0, li_bill_len));
	                        break;
	                    }
	                }
			        ds.Close();
			        #endregion

			        if (ls_return == String.Empty) {
			            // When neither source has a value, the wildcards are stripped from the
			            // prefix and the result is padded with zeros. Example: "SOXS______" with
			            // li_temp 4 gives "SOXS", then "SOXS000000", and GetNextBillid then
			            // produces the first number.
			            ls_return = (ls_bill_title.Substring(0, li_temp).Replace("____", "__").Replace("__", "_").Replace("_", "").Substring(0, li_temp) + "0000000000").Substring(0, li_bill_len);
			        }

			        ls_return = base_function.GetNextBillid(ls_return);
			        
			        break;
		        }

		        //获得的order，从数库中获得地再查一次，是否存在，
		        //如果存在就再获取一个，没有才作为返还值
		        if (li_status == 3) ls_return = base_function.GetBarcode(ls_return);

		        #region 检查是否编号已经存在
		        // Checks the candidate once more against the business table. If it is already
		        // used, the reserved code is deleted, and a new number is derived from the table's
		        // maximum without the corpid filter.
		        if (lb_change) 
		        	sql = string.Format("select '{2}' from {0} where corpid='{3}' and {1}='{2}'", ls_table, ls_column, SqlValue(ls_return), SqlValue(ls_Corpid));
		        else 
		        	sql = string.Format("select '{2}' from {0} where {1}='{2}'", ls_table, ls_column, SqlValue(ls_return));
		        ds = GetReader(sql);
	            if(ds.Read()) {
		            ds.Close();
		            
			        //找得最大order字符
			        sql = string.Format("delete from code_message where code='{2}' and class='{1}' and corpid='{0}';\r\n", SqlValue(ls_Corpid), SqlValue(ls_bill_code), SqlValue(ls_return));
			        Execute(sql);

			        sql = string.Format("select max({0}) from {1} where {0} like '{2}'", ls_column, ls_table, SqlValue(li_status == 3 ? ls_bill_title + "_" : ls_bill_title));
				    ds = GetReader(sql);
			        if (ds.Read())
			        {
			            ls_return = ds.GetString(0).Substring(0, li_bill_len);
			            ls_return = base_function.GetNextBillid(ls_return);
			            ls_return = li_status == 3 ? base_function.GetBarcode(ls_return) : ls_return;
			        }
			        ds.Close();
	            }
	            else ds.Close();
		        #endregion

		        // One transaction deletes the issued code from code_message and stores the value
		        // GetNextBillid returns for it with status 0, so the next caller's min(code)
		        // lookup starts there.
		        sql = string.Format("delete from code_message where code='{2}' and class='{1}' and corpid='{0}';\r\n", SqlValue(ls_Corpid), SqlValue(ls_bill_code), SqlValue(ls_return));

			    ls_next = ls_return;
			    ls_next = base_function.GetNextBillid(ls_next.Substring(0, li_bill_len)); //获得新的item_serialno，并保存
	            ls_next = li_status == 3 ? base_function.GetBarcode(ls_next) : ls_next;

			    sql += string.Format(@"replace into code_message(corpid,class,code,status)
                   values('{0}','{1}','{2}',0);", SqlValue(ls_Corpid), SqlValue(ls_bill_code), SqlValue(ls_next));
			    
			    //挪入这里的目的是为了在没有更新，系统将锁去除
				ExecuteTransaction(sql);
			} catch(Exception err) {
				// The exception is rewrapped with the same message, and the original is kept as
				// the inner exception.
				throw new Exception(err.Message, err);
			} finally {
				// Runs on success and on failure. It closes any open reader and deletes the
				// bill_lock row, ignoring errors from both, and then releases the lock file.
				try
				{
					if(ds != null) ds.Close();
				} catch {}
				
				try
				{
					ExecuteTransaction(ls_sql);
				} catch {}
				if(fs != null)
					fs.Close();
			}
			return ls_return;
        }
        #endregion

		#endregion
		
		#region GetSystemProperty
        /// <summary>
        /// Only the "system_config" item is handled. It returns an xdic mapping each lower-cased
        /// code to a row xdic with lower-cased column names, and DateTime values are stored as text
        /// with milliseconds. Company rows replace shared 'jalmevik' rows with the same code. Any
        /// other item returns an empty string, so callers have to check the returned type.
        /// </summary>
        public object GetSystemProperty(string as_corpid, string as_item)
        {
			string ls_sql = string.Empty;
			xdic ldic_return = new xdic();
			
			switch(as_item)
			{
				case "system_config":
					ls_sql = string.Format(@"SELECT 

		 system_config.corpid,   
         system_config.code,   
         system_config.status,   
         system_config.message,   
         system_config.automatism_len,   
         system_config.table_name,   
         system_config.table_column,   
         system_config.title,   
         system_config.type
	FROM system_config
where system_config.corpid = '{0}'
union all
  SELECT

		  system_config.corpid,   
         system_config.code,   
         system_config.status,   
         system_config.message,   
         system_config.automatism_len,   
         system_config.table_name,   
         system_config.table_column,   
         system_config.title,   
         system_config.type
	FROM system_config_all system_config
where system_config.corpid = 'jalmevik'
	and not exists(select 1 from system_config s1 where s1.corpid = '{0}' and s1.code = system_config.code)", SqlValue(as_corpid));
			        IDataReader ds = GetReader(ls_sql);
					while (ds.Read())
					{
						xdic ldic_result = new xdic();
						for (int i = 0; i < ds.FieldCount; i++)
						{
					        switch(ds.GetName(i).ToLower())
					        {
					        	case "code":
						        	// The row dictionary is registered under its code as soon as
						        	// the code column is read, and later columns keep filling the
						        	// same instance. A repeated code replaces the earlier entry.
						        	ldic_return[(ds.GetString(i)).ToLower()] = ldic_result;
						        	break;
					        }
							if (ds[i] is DateTime)
								ldic_result[ds.GetName(i).ToLower()] = (ds.GetDateTime(i)).ToString("yyyy-MM-dd HH:mm:ss.fff");
							else ldic_result[ds.GetName(i).ToLower()] = ds[i];
						}
					}
					ds.Close();
					return ldic_return;
			}
			
			return string.Empty;
		}
		#endregion
		
		#region xx
        /// <summary>
        /// Wraps base.get_table_reader and allows at most two attempts. The second attempt follows
        /// Open and a 300 ms pause, and only a listed connection-loss message leads to it.
        /// </summary>
        public IDataReader GetTableReader(string sql, params object[] args)
        {
        	int retry = 0;
        	DbDataReader ds = null;
        	while(retry <= 1)
        	{
	        	try {
	        		ds = base.get_table_reader(sql, args);
					break;
	            } catch (Exception err) {
	                if (err.Message.IndexOf("您的主机中的软件中止了一个已建立的连接") >= 0
	                	|| err.Message.IndexOf("Connection must be valid and open") >= 0
	                	|| err.Message.IndexOf("Connection must be Open") >= 0
	                	|| err.Message.IndexOf("Failed to read the result set") > 0
	                	|| err.Message.IndexOf("Broken pipe") >= 0
	                	|| err.Message.IndexOf("was killed") >= 0
	                	|| err.Message.IndexOf("Connection reset by peer") >= 0
	                	|| err.Message.IndexOf("Failed to read the result set") >= 0
	                	|| err.Message.IndexOf("connection abort") >= 0
	                	|| err.Message.IndexOf("Connected but was Closed") >= 0
	                	|| err.Message.IndexOf("Connection is not open") >= 0)
		            {
			            if(err.Message.IndexOf("active transaction") >= 0)
			            {
							xerr.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n" + sql + "\r\n----" + base.BaseConnection.Database + "\r\n" + err.Message + "\r\n" + err.StackTrace));
			                throw;
			            }
			            
		                if (retry > 0)
		                {
							xerr.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n" + sql + "\r\n----" + base.BaseConnection.Database + "\r\n" + err.Message + "\r\n" + err.StackTrace));
							throw;
		                }

		                Open();
		                retry++;
		                System.Threading.Thread.Sleep(300);
		                continue;
		            }

					xerr.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n" + sql + "\r\n----" + base.BaseConnection.Database + "\r\n" + err.Message + "\r\n" + err.StackTrace));
					throw;
				}
	        	retry = retry + 1;
        	}
        	
        	return ds;
        }
        
        public string GetString(string sql, params object[] args)
        {
        	return base.get_string(sql, args);
        }
		
        /// <summary>
        /// 返回装填好的datareader
        /// </summary>
        /// <param name="sql"></param>
        public DbDataReader GetReader(string sql)
        {
        	// Each attempt creates a fresh command. A nonzero CommandTimeout property replaces the
        	// 999999-second default. The using block disposes the command, but the returned reader
        	// stays open, and callers close it before running the next query on the same
        	// connection, as GetServerBillidx does.
        	int retry = 0;
        	DbDataReader ds = null;
        	while(retry <= 1)
        	{
				using (DbCommand dbCommand = base.BaseConnection.CreateCommand()) {
				    dbCommand.CommandType = CommandType.Text; 
					dbCommand.CommandText = sql;
					dbCommand.CommandTimeout = 999999;
					if (this.CommandTimeout != 0)
						dbCommand.CommandTimeout = this.CommandTimeout;

	                try {
	                    ds = dbCommand.ExecuteReader();
	                    return ds;
	                }
	                catch (Exception err) {
		                if (err.Message.IndexOf("您的主机中的软件中止了一个已建立的连接") >= 0
		                	|| err.Message.IndexOf("Connection must be valid and open") >= 0
		                	|| err.Message.IndexOf("Connection must be Open") >= 0
		                	|| err.Message.IndexOf("Failed to read the result set") > 0
		                	|| err.Message.IndexOf("Broken pipe") >= 0
		                	|| err.Message.IndexOf("was killed") >= 0
		                	|| err.Message.IndexOf("Connection reset by peer") >= 0
		                	|| err.Message.IndexOf("Failed to read the result set") >= 0
		                	|| err.Message.IndexOf("connection abort") >= 0
		                	|| err.Message.IndexOf("Connected but was Closed") >= 0
		                	|| err.Message.IndexOf("Connection is not open") >= 0
		                	|| err.Message.IndexOf("active transaction") >= 0)
			            {
			                if (retry > 0)
			                {
								xerr.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n" + sql + "\r\n----" + base.BaseConnection.Database + "\r\n" + err.Message + "\r\n" + err.StackTrace));
								throw;
							}
			                Open();
			                retry++;
			                System.Threading.Thread.Sleep(100);
			                continue;
			            }

						xerr.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n" + sql + "\r\n----" + base.BaseConnection.Database + "\r\n" + err.Message + "\r\n" + err.StackTrace));
						throw;
	            	}
				}
	        }
        	
        	return ds;
        }

        /// <summary>
        /// Runs a SQL text, which may hold several statements separated by semicolons, in one
        /// transaction and returns ExecuteNonQuery's count. The reconnect-and-retry covers only the
        /// creation of the command, because the transaction has already begun. A failure during
        /// execution rolls back and rethrows.
        /// </summary>
        public int ExecuteTransaction(string sql)
        {
        	int result = 0;
			int retryCount = 0;
			string itemSql = string.Empty;
			DbCommand command = null;
			using (DbTransaction dbTransaction = base.BaseConnection.BeginTransaction())
			{
				while(retryCount <= 1)
				{
					try {
						command = base.BaseConnection.CreateCommand();
						break;
					}
					catch (Exception err) {
		                if (err.Message.IndexOf("您的主机中的软件中止了一个已建立的连接") >= 0
		                	|| err.Message.IndexOf("Connection must be valid and open") >= 0
		                	|| err.Message.IndexOf("Connection must be Open") >= 0
		                	|| err.Message.IndexOf("Failed to read the result set") > 0
		                	|| err.Message.IndexOf("Broken pipe") >= 0
		                	|| err.Message.IndexOf("was killed") >= 0
		                	|| err.Message.IndexOf("Connection reset by peer") >= 0
		                	|| err.Message.IndexOf("Failed to read the result set") >= 0
		                	|| err.Message.IndexOf("connection abort") >= 0
		                	|| err.Message.IndexOf("Connected but was Closed") >= 0
		                	|| err.Message.IndexOf("Connection is not open") >= 0
		                	|| err.Message.IndexOf("active transaction") >= 0)
			            {
			                if (retryCount > 0)
			                {
								xerr.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n" + sql + "\r\n----" + base.BaseConnection.Database + "\r\n" + err.Message + "\r\n" + err.StackTrace));
								throw;
			                }
			                
			                Open();
			                retryCount++;
			                System.Threading.Thread.Sleep(100);
			                continue;
			            }
	
						xerr.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n" + sql + "\r\n----" + base.BaseConnection.Database + "\r\n" + err.Message + "\r\n" + err.StackTrace));
						throw;
					}
				}
				
				// Guards against the command still being null after the retry loop.
				if(command == null)
					throw new Exception("DbCommand创建失败");
				
				try {
					command.Transaction = dbTransaction;
					command.CommandType = CommandType.Text;
					command.CommandText = sql;
					command.CommandTimeout = 999999;
					result = command.ExecuteNonQuery();
					dbTransaction.Commit();
					command.Dispose();
				}
				catch (Exception err) {
					// The rollback happens before logging. Errors raised while logging are
					// swallowed so that the original exception is the one rethrown.
					dbTransaction.Rollback();
					try {
						xerr.save_exception(sql + "\r\n\r\n\r\n\r\n"  + err.Message + "\r\n\r\n" + err.StackTrace  + "\r\n\r\n" + err.GetBaseException().Message + "\r\n\r\n" + err.GetBaseException().StackTrace);
					} catch {}
					throw;
				}			
			}
			
			return result;
        }
		#endregion
    }
}
