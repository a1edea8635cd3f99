/*
 * Builds CREATE TABLE and CREATE INDEX scripts from information_schema metadata. It also turns
 * "execute proc args" text into stored procedure calls, inserts dictionaries as INSERT statements
 * inside one transaction, and runs scripts that are split on separators. The DBMS string picks the
 * dialect branch everywhere: the SYC, SYBASE, ASE and ASA names mostly hand the raw SQL straight
 * to GetReader or Execute, and MariaDB/MySQL get their own query and call syntax. Table scripts
 * flow GetTableSyntax → GetMariaDBTableSyntax → GetMariaDBTableIndexes. Procedure calls flow
 * GetProcReader(xdic) → GetProcedureParameterNames → either GetProcedureReader with positional
 * values or GetProcReader(string, xdic), which fills values by parameter name before the params
 * overload runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using g;
namespace Jalmevik.Forest{
	public partial class SQLDbConnection : xsql,IForestConnection {//mariadb
		//转义SQL字符串中的引号(mariadb/mysql下同时转义反斜杠)
		private string EscapeSqlString(string as_value) {
			// Null comes back as null. On MariaDB/MySQL backslashes are doubled before quotes are
			// doubled, so an input backslash cannot pair with an escaped quote: a\'b becomes
			// a\\''b. On other DBMS values, or a null DBMS, only quotes are doubled, so O'Neil
			// becomes O''Neil.
			if (as_value == null) return as_value;
			switch ((DBMS ?? string.Empty).ToUpper()) {
				case "MARIADB":
				case "MYSQL":
					as_value = as_value.Replace("\\", "\\\\");
					break;
			}
			return as_value.Replace("'", "''");
		}

		//获取mariadb表索引
		public virtual string GetMariaDBTableIndexes(string as_database, string as_tbname, string as_index) {
			string ls_sql = string.Empty;
			IDataReader lrd = null;
			IDataReader lrd_col = null;
			string ls_cols = string.Empty;
			string ls_index = string.Empty;
			long ll_indid = 0;
			string ls_tbname = string.Empty;
			StringBuilder lb_itors = new StringBuilder();
			// InnoDB stores table names as "db/table", so the table is matched on the concatenated
			// name and split at the '/'. as_index is used with LIKE, so a '%' in it matches
			// several indexes. Rows whose index type is 3 are left out.
			ls_sql = string.Format(@"select 
	substring(INNODB_SYS_TABLES.name,1,LOCATE('/',INNODB_SYS_TABLES.name) - 1) as dbname,
	INNODB_SYS_INDEXES.table_id as table_id,
	INNODB_SYS_TABLES.name as table_name,
	substring(INNODB_SYS_TABLES.name,LOCATE('/',INNODB_SYS_TABLES.name) + 1) as tbname,
	INNODB_SYS_INDEXES.index_id as index_id,
	INNODB_SYS_INDEXES.name as index_name,
	INNODB_SYS_INDEXES.type as index_type
from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES
where INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id
	and INNODB_SYS_TABLES.name like '%/%'
	and INNODB_SYS_TABLES.name = concat('{0}','/','{1}')
	and INNODB_SYS_INDEXES.name like '{2}'
	and INNODB_SYS_INDEXES.type <> 3;", EscapeSqlString(as_database), EscapeSqlString(as_tbname), EscapeSqlString(as_index));
			// The outer reader walks the indexes. For each index, a second reader from GetReader
			// lists that index's fields in pos order, and it is closed before the next index row.
			lrd = GetTableReader(ls_sql);
			while (lrd.Read()) {
				ls_tbname = lrd.IsDBNull(3) ? string.Empty : lrd.GetString(3);
				// index_id goes through its text into int.Parse and is then widened to long. A
				// NULL id becomes 0, and the field query then looks up index 0.
				ll_indid = lrd.IsDBNull(4) ? 0 : int.Parse(lrd[4].ToString());
				ls_index=lrd.IsDBNull(5) ? string.Empty : lrd.GetString(5);
				// Field names are appended with a trailing comma each, and the ",);" replacement
				// then drops the last comma: fields a,b give "create index ix on t(a,b,);" and
				// then "create index ix on t(a,b);". Statements are concatenated with no separator
				// beyond their own semicolon.
				ls_cols = "create index " + ls_index + " on " + ls_tbname + "(";
				ls_sql = string.Format(@"select name from information_schema.INNODB_SYS_FIELDS INNODB_SYS_FIELDS where index_id={0} order by pos asc", ll_indid.ToString());
				lrd_col = GetReader(ls_sql);
				while (lrd_col.Read()) {
					ls_cols += lrd_col.GetString(0) + ",";
				}				
				lrd_col.Close();
				ls_cols += ");";
				ls_cols = ls_cols.Replace(",);", ");");
				lb_itors.Append(ls_cols);
			}
			lrd.Close();
			return lb_itors.ToString();
		}

		//获取mariadb表定义
		public virtual string GetMariaDBTableSyntax(string name) {
			// Uses the connection's current Database as the schema.
			return GetMariaDBTableSyntax(Database, name);
		}

		/// <summary>
		/// The column loop reads fields by ordinal position, so the SELECT list order is part of
		/// the contract: 4 name, 8 is_nullable, 10 data_type, 12 character length, 14 precision, 16
		/// scale, 18 column_key, 19 extra, 20 column_default.
		/// </summary>
		public virtual string GetMariaDBTableSyntax(string as_database, string name) {
			string ls_sql = string.Empty;
			string ls_create_sql = string.Empty;
			IDataReader lrd = null;
			string ls_name = string.Empty;
			string ls_type = string.Empty;
			int ll_length = 0;
			int ll_prec = 0;
			int ll_scale = 0;
			string ls_allow_null = "YES";
			string ls_extra = string.Empty;
			string ls_deflaut = string.Empty;
			string ls_desc = string.Empty;

			// A missing table yields an empty string instead of an empty "create table x();"
			// script.
			if(!this.ExistsTable(name,as_database)) return string.Empty;
			ls_sql=string.Format(@"select
				table_schema as dbname,
				table_name as id,
				table_name as tbname,
				table_name,
				column_name as name,
				ORDINAL_POSITION as colid,
				ORDINAL_POSITION,
				column_default,
				is_nullable as allow_null,
				is_nullable,
				data_type as coltype,
				data_type,
				character_maximum_length as length,
				character_maximum_length,
				numeric_precision as prec,
				numeric_precision,
				numeric_scale as scale,
				datetime_precision,
				column_key,
				extra,
				column_default
			from information_schema.columns
			where table_schema='{0}' and table_name='{1}' order by ORDINAL_POSITION",EscapeSqlString(as_database),EscapeSqlString(name));
			lrd = GetReader(ls_sql);
			while (lrd.Read()) {
				ls_name = lrd.IsDBNull(4) ? string.Empty : lrd.GetString(4);
				if (ls_name == string.Empty) continue;
				ls_type = lrd.IsDBNull(10) ? string.Empty : lrd.GetString(10);
				ls_allow_null = lrd.IsDBNull(8) ? string.Empty : lrd.GetString(8);
				// Character length is clamped to int range. A length of 4294967295 would overflow
				// int.Parse, so it goes through long and becomes 2147483647.
				ll_length = lrd.IsDBNull(12) ? 0 : (int)Math.Min(long.Parse(lrd[12].ToString()), int.MaxValue);
				ll_prec = lrd.IsDBNull(14) ? 0 : int.Parse(lrd[14].ToString());
				ll_scale =lrd.IsDBNull(16) ? 0 : int.Parse(lrd[16].ToString());
				ls_extra = lrd.IsDBNull(18) ? string.Empty : lrd.GetString(18);
				// The default clause is column_default (20) followed by extra (19). For example,
				// default 0 with extra "auto_increment" gives " default 0 auto_increment". A NULL
				// default leaves only the extra text.
				ls_deflaut = (lrd.IsDBNull(20) ? string.Empty : " default " + lrd.GetString(20)) + (lrd.IsDBNull(19) ? string.Empty : " " + lrd.GetString(19));
				ls_desc = lrd.IsDBNull(20) ? string.Empty : lrd.GetString(20);
				ls_create_sql=ls_create_sql+ls_name + " " + ls_type;
				// Only char/varchar get a (length) suffix, and only decimal/numeric/double get
				// (precision,scale). For example, decimal with 12 and 4 becomes "decimal(12,4)".
				// Every other type is written bare.
				switch (ls_type.ToLower()) {
					case "varchar":
					case "char":
						ls_create_sql = ls_create_sql + "(" + ll_length.ToString() + ")";
						break;
					case "decimal":
					case "numeric":
					case "double":
						ls_create_sql = ls_create_sql + "(" + ll_prec.ToString() + "," + ll_scale.ToString() + ")";
						break;
				}
				if (ls_allow_null.ToUpper() == "NO")  ls_create_sql += " NOT NULL "  ;
				else ls_create_sql += " NULL "  ;
				// ls_extra holds column_key here, so each column whose key is PRI gets its own
				// inline "primary key".
				if (ls_extra.ToUpper() == "PRI")  ls_create_sql += " primary key "  ;
				ls_create_sql = ls_create_sql + ls_deflaut + ",";
			}

			lrd.Close();
			// Every column definition ends with a comma, and the ",);" replacement removes the
			// last one: "id int NOT NULL ,)" becomes "id int NOT NULL )". The index statements are
			// then appended after the table statement.
			ls_create_sql = "create table " + name + "(\r\n" + ls_create_sql + ");";
			ls_create_sql = ls_create_sql.Replace(",);", ");");
			ls_create_sql += GetMariaDBTableIndexes(as_database,name);
			return ls_create_sql;
		}
		
		/// <summary>
		/// MariaDB and MySQL resolve parameter names through their own lookup. Every other DBMS
		/// uses the base class.
		/// </summary>
		protected override string[] GetProcedureParameterNames(string procname, int length) {
			switch(DBMS.ToUpper()){
				case "MARIADB":
				case "MYSQL":
					return GetMariaDBProcedureParameterNames(procname,length);
				default:
					return base.GetProcedureParameterNames(procname, length);
			}
		}
		
		
		/// <summary>
		/// Returns a List&lt;xdic&gt; typed as object, with one dictionary per parameter in ordinal
		/// order, keyed by the selected column names such as parameter_name and data_type. Callers
		/// cast it back with "as". '@' is stripped from the name first. For DBMS values other than
		/// MariaDB/MySQL the query text stays empty but is still passed to GetTableReader.
		/// </summary>
		protected virtual object GetProcedureParameterNames(string procname) {
			string ls_sql = string.Empty;
			var list_return = new List<xdic>();
			procname=procname.Replace("@","");
			switch(DBMS.ToUpper()){
				case "MARIADB":
				case "MYSQL":
					ls_sql=string.Format(@"select
	specific_catalog,
	specific_schema,
	specific_name,
	ordinal_position,
	parameter_mode,
	parameter_name,
	data_type,
	character_maximum_length,
	character_octet_length,
	numeric_precision,
	numeric_scale,
	datetime_precision,
	character_set_name,
	collation_name,
	dtd_identifier,
	routine_type
from information_schema.parameters
WHERE ROUTINE_TYPE = 'PROCEDURE'
AND SPECIFIC_NAME = '{0}'
AND SPECIFIC_SCHEMA = '{1}' ORDER BY ordinal_position",EscapeSqlString(procname),EscapeSqlString(Database));
					break;
			}
			// The using block disposes the reader even if reading a row throws.
			using (var lrd = GetTableReader(ls_sql)) {
				while (lrd.Read()) {
					xdic dic = new xdic();
					for (int i=0; i < lrd.FieldCount; i++) {
						dic[lrd.GetName(i)] = lrd[i];
					}
					list_return.Add(dic);
				}
			}
			return list_return;
		}

		/// <summary>
		/// Parses text such as "execute  p 'a' , 'b'" into a procedure name and a string array. The
		/// Sybase-family names skip parsing and run the text directly.
		/// </summary>
		public IDataReader GetProcReader(string as_sql) {
			IDataReader lrdr_return = null;
			int li = 1;
			int li_pos = 1;
			string ls_sql = as_sql;
			string ls_proc = string.Empty ;
			string[] arr_split;
			string[] larr_execute = null;
			
			switch(DBMS.ToUpper()) {
				case "SYC":
				case "SYBASE":
				case "ASE":
				case "ASA":
					return GetReader(as_sql);
				default:
					arr_split=new string[]{"  ",", "," ,"};
					break;
			}

			// Each pattern is replaced repeatedly until IndexOf finds none left. Double spaces
			// collapse first, then spaces around commas are removed, so "p  'a' , 'b'" becomes "p
			// 'a','b'".
			foreach (var item in arr_split) {
				li_pos=1;
				while(li_pos>=0) {
					switch(item) {
						case "  ":
							ls_sql = ls_sql.Replace("  "," ");
							break;
						default:
							ls_sql = ls_sql.Replace(item,item.Trim());
							break;
					}
					li_pos=ls_sql.IndexOf(item);
				}
			}
		
			
			ls_sql=ls_sql.Trim();
			// StartsWith is case-sensitive here, so "EXECUTE p" returns a null reader.
			if (!ls_sql.StartsWith("execute"))  return lrdr_return;
			ls_proc=string.Empty;
			ls_sql = ls_sql.Substring("execute".Length).Trim();
			li = ls_sql.IndexOf(" ");
			
			// The first space ends the procedure name. In the argument text all single quotes are
			// removed, the literal word "space" turns into one blank, and the rest is split on
			// commas: "'x','space'" gives ["x", " "]. With no space, the argument array stays
			// null.
			if (li >= 0) {//--带参数
				ls_proc = ls_sql.Substring(0, li);
				ls_sql = ls_sql.Substring(li);
				larr_execute = ls_sql.Trim().Replace("'", "").Replace("space", " ").Split(new Char[] { ',' });
				
			} else {
				ls_proc = ls_sql;

			}
			// The string array is handed to the params overload as its argument array.
			return GetProcReader(ls_proc, larr_execute);

		}


		/// <summary>
		/// Takes the statement from dic["sql"] and normalizes it the same way as the string
		/// overload. It then chooses between positional arguments and arguments filled by name from
		/// a dictionary.
		/// </summary>
		public IDataReader GetProcReader(xdic dic){
			IDataReader lrdr_return = null;
			int li = 1;
			string ls_sql = dic.GetString("sql");
			string ls_execute=ls_sql;
			string ls_proc = string.Empty;
			string[] arr_split;
			switch(DBMS.ToUpper()) {
				case "SYC":
				case "SYBASE":
				case "ASE":
				case "ASA":
					return GetReader(ls_execute);
				default:
					arr_split=new string[]{"  ",", "," ,"};
					break;
			}
			foreach (var item in arr_split) {
				li = 1;
				while(li>=0) {
					switch(item) {
						case "  ":
							ls_sql = ls_sql.Replace("  "," ");
							break;
						default:
							ls_sql = ls_sql.Replace(item,item.Trim());
							break;
					}
					li=ls_sql.IndexOf(item);
				}
			}
			ls_sql=ls_sql.Trim();
			if (!ls_sql.StartsWith("execute"))  return lrdr_return;
			// After the check, the first eight characters ("execute ") are cut off and the rest is
			// trimmed.
			ls_sql = ls_sql.Substring("execute ".Length).Trim();
			li = ls_sql.IndexOf(" ");
			string[] larr_execute =null;
			// When ParmType is "none" and there is no space, the whole remainder becomes the
			// procedure name, just as in the else branch.
			if (li >= 0 || dic.GetString("ParmType") == "none") {//--带参数
				if (li > 0) {
					ls_proc = ls_sql.Substring(0, li);
					ls_sql = ls_sql.Substring(li);
					larr_execute = ls_sql.Trim().Replace("'", "").Replace("space", " ").Split(new Char[] { ',' } );
				} else {
					ls_proc = ls_sql;
				}
			} else {
				ls_proc = ls_sql;

			}

			var arr_dic = GetProcedureParameterNames(ls_proc) as List<xdic>;//--获取存储过程参数
			var parm_dic = new xdic();
			// Values are passed by position only when they were parsed, their count equals the
			// procedure's parameter count, and ls_sql has no '@' past its first character. For
			// example, a two-parameter p called as "execute p 'a','b'" goes to
			// GetProcedureReader("p", ["a","b"]).
			if (larr_execute != null && arr_dic.Count == larr_execute.Length && ls_sql.IndexOf("@") <= 0) {//--按存储过程参数传入
				ls_proc = ls_proc.Replace("@","");
				return GetProcedureReader(ls_proc, larr_execute);

			} else {//--整个字典传入

				// The value dictionary is dic itself when it has no "parm" key. Otherwise it is
				// the first element of a "parm" object array, a "parm" xdic, or a "parm" JSON
				// string parsed into an xdic.
				if (!dic.ContainsKey("parm")) {
					parm_dic = dic;
				} else {
					if (dic["parm"] is object[])
						parm_dic = (dic["parm"] as object[])[0] as xdic;
					else if (dic["parm"] is xdic)
						parm_dic = dic["parm"] as xdic;
					else if (dic["parm"] is string)
						parm_dic = g.xjson.to_object(dic["parm"].ToString()) as xdic;
				}
				// Empty operator fields are filled from op_code and op_name, so procedures that
				// take an operator parameter receive the caller's identity.
				if (parm_dic.GetString("operator") == string.Empty) parm_dic["operator"] = dic["op_code"];
				if (parm_dic.GetString("operator_code") == string.Empty) parm_dic["operator_code"] = dic["op_code"];
				if (parm_dic.GetString("operator_name") == string.Empty) parm_dic["operator_name"] = dic["op_name"];

				ls_proc = ls_proc.Replace("@","");
				return GetProcReader(ls_proc, parm_dic);
			}
		}

		/// <summary>
		/// Builds the procedure's positional values from dic by parameter name, unless a complete
		/// argument list is embedded in as_proc.
		/// </summary>
		public IDataReader GetProcReader(string as_proc, xdic dic){

			string ls_sql = dic.GetString("sql");
			string ls_name = string.Empty;
			string ls_type = string.Empty;
			string ls_value = string.Empty;

			string[] larr_execute = null;
			// "execute p 'a','b'" splits on spaces into three parts, giving p and ["a","b"]. Any
			// other part count keeps only the name and leaves the values null.
			if (as_proc.StartsWith("execute ")) {
				var larr_fun=as_proc.Split(new Char[] { ' ' } );
				as_proc=larr_fun[1];
				if(larr_fun.Length == 3){//--带参数
					var larr_in = larr_fun[2].Split(new Char[] { ',' } );
					larr_execute = new string[larr_in.Length];
					for(var i=0;i<larr_in.Length;i++){
						larr_execute[i]=larr_in[i].Replace("'","");
					}
				}
			}
			// The Sybase-family names run dic["sql"] unchanged. Every other DBMS needs a procedure
			// name, and an empty one raises a WarningException.
			switch(DBMS.ToUpper()) {
				case "SYC":
				case "SYBASE":
				case "ASE":
				case "ASA":
					return GetReader(ls_sql);
				default:
					if (as_proc == string.Empty) throw new Jalmevik.WarningException("存储过程未定义");
					break;
			}

			var lst_param = GetProcedureParameterNames(as_proc) as List<xdic>;

			// These fill-ins change the caller's dictionary.
			if (dic.GetString("operator") == string.Empty) dic["operator"] = dic["op_code"];
			if (dic.GetString("operator_code") == string.Empty) dic["operator_code"] = dic["op_code"];
			if (dic.GetString("operator_name") == string.Empty) dic["operator_name"] = dic["op_name"];

			// Values are rebuilt from dic when none were parsed or their count differs from the
			// parameter count. If a parameter name such as "as_code" is missing from dic, the
			// lookup uses it with every "as_" removed, here "code".
			if (lst_param != null && lst_param.Count > 0) {
				if(larr_execute == null || larr_execute.Length != lst_param.Count) {
					larr_execute = new string[lst_param.Count];
					for (int li_index = 0; li_index < lst_param.Count; li_index++) {
						ls_name = lst_param[li_index].GetString("parameter_name");
						ls_type = lst_param[li_index].GetString("data_type").ToLower();
						if (!dic.ContainsKey(ls_name)) ls_name=ls_name.Replace("as_","");
						var obj = dic[ls_name];
						// Numeric types pass through GetDouble and ToString, and null stays null.
						// Date types keep their text only if xapi.IsDateTime accepts it, otherwise
						// null. Other types serialize a nested xdic or object[] to JSON and send
						// everything else as its string form.
						switch (ls_type) {
							case "int":
							case "long":
							case "number":
							case "double":
							case "decimal":
								if(obj==null){
										ls_value=null;
								}else{
										ls_value=dic.GetDouble(ls_name).ToString();
								}
								break;
							case "datetime":
							case "date":
								ls_value=dic.GetString(ls_name);
								if(!xapi.IsDateTime(ls_value)) ls_value=null;
								break;
							default:
								if(obj==null){
									ls_value=null;
								}else if ( 
										obj is xdic ||
										obj is object[]
								){
									ls_value=xjson.to_string(obj);
								}else{
									ls_value = dic.GetString(ls_name);
								}
								break;
						}
						larr_execute[li_index] = ls_value;
					}
				}
				// Prints the values to the console only when the local computer name appears,
				// case-insensitively, within DevelopmentComputer.
				if (base_function.DevelopmentComputer.ToLower().IndexOf(base_function.GetLocalComputerName().ToLower())>=0 && larr_execute != null) {
					Console.WriteLine(xjson.to_string(larr_execute));
				}
			}

			// If the procedure reports no parameters, any parsed values, or null, are passed on
			// unchanged.
			return GetProcReader(as_proc, larr_execute);

		}
		
		public virtual IDataReader GetProcReader(string procname, params object[] args) {
			IDataReader lrdr_return = null;
			// Delegates to GetProcedureReader and adds no other logic.
			lrdr_return = GetProcedureReader(procname, args);
			return lrdr_return;
		}
		
		public virtual string GetTableSyntax(string name) {
			// Fills in the connection's current Database.
			return GetTableSyntax(Database, name);
		}
		
		public virtual string GetTableSyntax(string as_database, string name) {
			// Fills in the connection's DBMS.
			return GetTableSyntax(DBMS,as_database,name);
		}

		public virtual string GetTableSyntax(string as_dbms,string as_database, string name) {
			string ls_sql = string.Empty;
			string ls_create_sql = string.Empty;
			IDataReader lrd = null;
			string ls_name = string.Empty;
			string ls_type = string.Empty;
			int ll_length = 0;
			int ll_prec = 0;
			int ll_scale = 0;
			string ls_allow_null = "YES";
			string ls_deflaut = string.Empty;
			string ls_desc = string.Empty;

			// The existence check runs before the dialect switch, so MySQL/MariaDB also return an
			// empty string for a missing table.
			if(!this.ExistsTable(name,as_database)) return string.Empty;
			switch(as_dbms.ToUpper()){
				case "MYSQL":
				case "MARIADB":
					return GetMariaDBTableSyntax(as_database,name);
			}
			// For non-MariaDB DBMS values the same information_schema query is used. Here the raw
			// extra value (19) is appended where the MariaDB path writes a default clause, no
			// primary key text is added, and the MariaDB index script is still appended.
			ls_sql=string.Format(@"select
				table_schema as dbname,
				table_name as id,
				table_name as tbname,
				table_name,
				column_name as name,
				ORDINAL_POSITION as colid,
				ORDINAL_POSITION,
				column_default,
				is_nullable as allow_null,
				is_nullable,
				data_type as coltype,
				data_type,
				character_maximum_length as length,
				character_maximum_length,
				numeric_precision as prec,
				numeric_precision,
				numeric_scale as scale,
				datetime_precision,
				column_key,
				extra,
				column_default
			from information_schema.columns
			where table_schema='{0}' and table_name='{1}' order by ORDINAL_POSITION",EscapeSqlString(as_database),EscapeSqlString(name));
			lrd = GetReader(ls_sql);
			while (lrd.Read()) {
				ls_name = lrd.IsDBNull(4) ? string.Empty : lrd.GetString(4);
				if (ls_name == string.Empty) continue;
				ls_type = lrd.IsDBNull(10) ? string.Empty : lrd.GetString(10);
				ls_allow_null = lrd.IsDBNull(8) ? string.Empty : lrd.GetString(8);
				ll_length = lrd.IsDBNull(12) ? 0 : (int)Math.Min(long.Parse(lrd[12].ToString()), int.MaxValue);
				ll_prec = lrd.IsDBNull(14) ? 0 : int.Parse(lrd[14].ToString());
				ll_scale =lrd.IsDBNull(16) ? 0 : int.Parse(lrd[16].ToString());
				ls_deflaut = lrd.IsDBNull(19) ? string.Empty : lrd.GetString(19);
				ls_desc = lrd.IsDBNull(20) ? string.Empty : lrd.GetString(20);
				ls_create_sql=ls_create_sql+ls_name + " " + ls_type;
				switch (ls_type.ToLower()) {
					case "varchar":
					case "char":
						ls_create_sql = ls_create_sql + "(" + ll_length.ToString() + ")";
						break;
					case "decimal":
					case "numeric":
					case "double":
						ls_create_sql = ls_create_sql + "(" + ll_prec.ToString() + "," + ll_scale.ToString() + ")";
						break;
				}
				if (ls_allow_null.ToUpper() == "NO")  ls_create_sql += " NOT NULL "  ;
				else ls_create_sql += " NULL "  ;
				ls_create_sql = ls_create_sql + ls_deflaut + ",";
			}

			lrd.Close();
			ls_create_sql = "create table " + name + "(\r\n" + ls_create_sql + ");";
			ls_create_sql = ls_create_sql.Replace(",);", ");");
			ls_create_sql += GetMariaDBTableIndexes(as_database,name);
			return ls_create_sql;
		}

		/// <summary>
		/// Writes one INSERT per dictionary, all inside a single transaction on BaseConnection, and
		/// returns the number of rows inserted.
		/// </summary>
		public int JsonInsertToTable(object obj, string as_table, string as_option, string as_includecolumn, string as_dropcolumn) {
			//--as_option=Update：sqlite下存在就替换,不存在就插入

			IEnumerable des = null;

			StringBuilder lsb_sql = new StringBuilder(256);
			var ls_replace_option = string.Empty; //--sqlite特殊的replace 语句。sqlite表中存在与插入行主键相同的行时，将表中的行完全删除再执行插入操作。
			var conn = BaseConnection;
			var trans = conn.BeginTransaction();
			var cmd = conn.CreateCommand();
			cmd.Transaction = trans;


			cmd.CommandType = CommandType.Text;
			cmd.CommandTimeout = 999999;
			int li_record = 0;

			// 若是需要的插入方法中包括replace，需要根据数据库的不同来调用插入语句
			if (as_option.ToUpper() == "UPDATE") {
				switch (DBMS.ToUpper()) {
					case "SQLITE":
						ls_replace_option = " or replace ";
						as_option = string.Empty;
						break;
				}
			}
			//测试对象是否转换成对象逐条处理
			if (obj is IDictionary) des = new Object[] { obj };
			else if (obj is IEnumerable) des = obj as IEnumerable;
			else return 0;
			// Wrapping the lists in commas makes membership match whole names: "a,b" becomes
			// ",a,b,", so key "B" tests ",b," and matches, while key "ab" does not.
			if (as_includecolumn != string.Empty) as_includecolumn = "," + as_includecolumn.ToLower() + ",";
			if (as_dropcolumn != string.Empty) as_dropcolumn = "," + as_dropcolumn.ToLower() + ",";

			foreach (xdic dic in des) {
				if (dic == null) continue;

				StringBuilder lsb_cols = new StringBuilder();
				StringBuilder lsb_vals = new StringBuilder();
				lsb_sql = new StringBuilder();

				foreach (var col in dic) {
					string ls_fld_val = string.Empty;
					//只保留包括的列或去掉不要的列(预留)
					if (as_includecolumn != string.Empty && as_includecolumn.IndexOf("," + col.Key.ToLower() + ",") < 0) continue;
					if (as_dropcolumn != string.Empty && as_dropcolumn.IndexOf("," + col.Key.ToLower() + ",") >= 0) continue;
					lsb_cols.Append(lsb_cols.Length > 0 ? "," : "");
					lsb_vals.Append(lsb_vals.Length > 0 ? "," : "");

					// null becomes the SQL keyword null. A DateTime becomes a quoted value with
					// milliseconds, a bool becomes 1 or 0, and other value types use ToString.
					// Anything else has its ' and " replaced by '#', is trimmed, escaped and
					// quoted, so O'Neil becomes 'O#Neil'.
					if(col.Value == null) {
						ls_fld_val="null";
					} else if (col.Value is DateTime) {
						ls_fld_val = "'" + ((DateTime)col.Value).ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
						//lsb_cols,lsb_vals构造sql语句，按key来确定需要插入的列并且按value来取插入值，value类型确定该如何insert。使用insert语句中的replace
					} else if (col.Value is Boolean) {
						ls_fld_val = (bool) col.Value ? "1" : "0";
					}else if (col.Value is ValueType) {
						ls_fld_val = col.Value.ToString();
					} else {
						ls_fld_val = "'" + EscapeSqlString(col.Value.ToString().Replace("'","#").Replace("\"","#").Trim()) + "'";
					}
					// Only unquoted text can match here, since quoted strings still carry their
					// quote characters.
					if (ls_fld_val.ToLower() == "true") {
						ls_fld_val = "1";
					} else if (ls_fld_val.ToLower() == "false") {
						ls_fld_val = "0";
					}
					// The character U+E813 is stripped from every value before it is appended.
					ls_fld_val = ls_fld_val.Replace("\uE813", "").Trim();
					lsb_cols.Append(col.Key);
					lsb_vals.Append(ls_fld_val);
				}
				lsb_sql.Append("insert")
				.Append(ls_replace_option)
				.Append(" into ")
				.Append(as_table)
				.Append('(')
				.Append(lsb_cols)
				.Append("  ) ")
				.Append(" values(")
				.Append(lsb_vals)
				.Append("  );\n");

				cmd.CommandText = lsb_sql.ToString();

				// The first failing row rolls back all earlier rows. The driver's message goes
				// only to the console, and the thrown exception carries the failing statement.
				try {
					cmd.ExecuteNonQuery();
				} catch (Exception ex) {
					trans.Rollback();
					Console.WriteLine(ex.Message);
					throw new Exception("语法错误:" + lsb_sql.ToString());
				}
				li_record++;
			}
			// A failed commit is rolled back and reported as -1 rather than thrown.
			try {
				trans.Commit();
				return li_record;
			} catch {
				trans.Rollback();
				return -1;
			}
		}

		/// <summary>
		/// 根据传入的数据结构创建表的SQL脚本
		/// </summary>
		/// <param name="as_colType">字段属性</param>
		/// <returns>创建的sql脚本</returns>
		public string GenerateColumnTypeSQL(string as_colType)
		{
			// Maps a .NET type name case-insensitively to a column definition, and every unmatched
			// name gets varchar(50) null. "System.Int64" is not in the list (only "int64" is), so
			// it maps to varchar(50) null, while bool maps to int null.
			string ls_return = string.Empty;
			// 根据转入的值类型判断创建数据库中的属性类型
			switch (as_colType.ToLower())
			{
				case "system.int32":
				case "int32":
				case "int":
				case "int64":
				case "system.boolean":
				case "boolean":
				case "bool":
					ls_return = "int null";
					break;
				case "system.decimal":
				case "decimal":
				case "system.numeric":
				case "numeric":
					ls_return = "numeric(12,4) null";
					break;
				case "system.date":
				case "date":
				case "system.datetime":
				case "datetime":
					ls_return = "datetime null";
					break;
				default:
					ls_return = "varchar(50) null";
					break;
			}
			return ls_return;
		}

		/// <summary>
		/// 获取提醒数量
		/// </summary>
		public object  GetAlertNum(string op_code, object js) {
			// Takes an object[] or a List<object> of xdic items and calls up_get_alertnum once per
			// item. The window key is used, or application when window is empty. Each result goes
			// into the item's "num" key, and the same js object is returned. Items that are not
			// xdic are skipped.
			string ls_sql = string.Empty;
			string ls_return = string.Empty;
			string ls_window=string.Empty;
			object[] arr_obj=null;

			if(js is object[]) {
				arr_obj=js as object[]; 
			}else if(js is List<object>){
				arr_obj=(js as List<object>).ToArray(); 
			}
			foreach (var item in arr_obj) {
				xdic dic=item as xdic;
				if(dic==null) {
				continue;
				}
				ls_window=dic.GetString("window");
				if (ls_window == string.Empty) ls_window=dic.GetString("application");
				ls_sql=string.Format("execute up_get_alertnum '{0}','{1}'",EscapeSqlString(ls_window),EscapeSqlString(op_code));					
				ls_return = GetProcResult(ls_sql);
				// Newlines are removed from the procedure result before the numeric test. A
				// non-numeric result stores 0.
				ls_return=ls_return.Replace("\r\n","").Replace("\n","");
				
				if(xapi.IsNumber(ls_return)){
				 dic["num"]=int.Parse(ls_return);
				}else{
				 dic["num"]=0;
				}
			}
			
			return js;
		}

		/// <summary>
		/// 执行脚本，遇到GO组成语句块
		/// </summary>
		public virtual int ExecuteSQL(string format, params object[] args) {
			// string.Format runs only when args are given, so braces in plain SQL survive. The
			// appended "\r\n" lets a final "\r\ngo" still match the "\r\ngo\r\n" separator.
			int ll_return = 0;
			string ls_sql = string.Empty;
			
			if (args != null && args.Length > 0) ls_sql = string.Format(format, args);
			else ls_sql = format;
			ls_sql+="\r\n";
			var ls_separate=new string[]{"\r\ngo\r\n"};
			switch(DBMS.ToUpper()){
				case "MARIADB":
				case "MYSQL":
					ls_separate=new string[]{"$$"};
					break;
			}
			// Upper-case GO is normalized to lower-case before splitting, but other casings are
			// not. MariaDB/MySQL split on "$$" instead.
			string[] larr_sql = ls_sql.Replace("\r\nGO\r\n", "\r\ngo\r\n").Split(ls_separate, StringSplitOptions.None);
			for (int li_index = 0; li_index < larr_sql.Length; li_index++) {
				// Every "delimiter" substring is removed, case-sensitively, and blank chunks are
				// skipped. Each chunk runs in its own command on the current Transaction, and only
				// the last chunk's affected-row count is returned.
				larr_sql[li_index]=larr_sql[li_index].Replace("delimiter","");
				if (larr_sql[li_index].Trim() == string.Empty) continue;
				using (DbCommand lcmd = BaseConnection.CreateCommand()) {
					lcmd.Transaction = Transaction;
					lcmd.CommandType = CommandType.Text;
					lcmd.CommandText = larr_sql[li_index];
					lcmd.CommandTimeout = 999999;
					ll_return = lcmd.ExecuteNonQuery();
				}
			}

			return ll_return;
		}

		/// <summary>
		/// 执行脚本，遇到GO组成语句块
		/// </summary>
		public virtual int Execute(string format, params object[] args) {
			// Splits the script like ExecuteSQL but runs every chunk on one command, and retries
			// command creation once after a lost connection.
			int ll_return = 0;
			int li_retry =0;
			string ls_sql = string.Empty;
			DbCommand lcmd=null;
			if (args != null && args.Length > 0) ls_sql = string.Format(format, args);
			else ls_sql = format;
			ls_sql+="\r\n";
			var ls_separate=new string[]{"\r\ngo\r\n"};
			switch(DBMS.ToUpper()){
				case "MARIADB":
				case "MYSQL":
					ls_separate=new string[]{"$$"};
					break;
			}
			string[] larr_sql = ls_sql.Replace("\r\nGO\r\n", "\r\ngo\r\n").Split(ls_separate, StringSplitOptions.None);
			// On a listed connection error the first attempt reopens, waits 100 ms and retries. A
			// second failure, or any other message, is saved through xerr and rethrown. Errors
			// from ExecuteNonQuery are not retried.
			while(li_retry <= 1) {
				try {
					lcmd = BaseConnection.CreateCommand();
				} catch(Exception ex) {
					if(
						ex.Message.IndexOf("您的主机中的软件中止了一个已建立的连接")!=-1 ||
						ex.Message.IndexOf("Connection must be valid and open")!=-1 ||
						ex.Message.IndexOf("Connection must be Open")!=-1 ||
						ex.Message.IndexOf("Failed to read the result set")!=-1 ||
						ex.Message.IndexOf("Broken pipe")!=-1  ||
						ex.Message.IndexOf("was killed")!=-1  ||
						ex.Message.IndexOf("Connection reset by peer")!=-1  ||
						ex.Message.IndexOf("Failed to read the result set")!=-1  ||
						ex.Message.IndexOf("connection abort")!=-1 ||
						ex.Message.IndexOf("Connected but was Closed")!=-1 ||
						ex.Message.IndexOf("Connection is not open")!=-1
						) {
						if(li_retry>0) {
							xerr.save_exception(new Exception("数据库读取失败1。(1619160422):\r\n" + ls_sql + "\r\n----\r\n" + ex.Message + "\r\n" + ex.StackTrace));
							throw;
						} else {
							Open();
							li_retry++;
							Thread.Sleep(100);
							continue;
						}
					} else {
						xerr.save_exception(new Exception("数据库读取失败2。(1619160422):\r\n" + ls_sql + "\r\n----\r\n" + ex.Message + "\r\n" + ex.StackTrace));
						throw;
					}
				}
				break;
			}            
			if(lcmd==null) throw new Exception("DbCommand创建失败");
			using (lcmd) { 
				for (int li_index = 0; li_index < larr_sql.Length; li_index++) {
					larr_sql[li_index]=larr_sql[li_index].Replace("delimiter","");
					if (larr_sql[li_index].Trim() == string.Empty) continue;
					lcmd.Transaction = Transaction;
					lcmd.CommandType = CommandType.Text;
					lcmd.CommandTimeout = 999999;
					lcmd.CommandText = larr_sql[li_index];
					ll_return = lcmd.ExecuteNonQuery();
				}
			}

			return ll_return;
		}

		/// <summary>
		/// 将传入的SQL中的execute首段去除
		/// </summary>
		public int ExecuteProc(string ls_sql) {
			// Uses the current Database and an empty window.
			return ExecuteProc(ls_sql, Database, "");
		}
		public int ExecuteProc(string ls_sql, string as_database) {
			return ExecuteProc(ls_sql, as_database, "");
		}
		public int ExecuteProc(string ls_sql, string as_database, string as_window) {
			int li = 1;
			string ls_proc = string.Empty ;
			string ls_value = string.Empty ;
			bool lb_exists=false;
			int ll_return=0;

			// The check is case-insensitive here, unlike GetProcReader.
			if (!ls_sql.Trim().ToLower().StartsWith("execute"))  throw new WarningException("错误的存储过程调用格式！");

			switch(DBMS.ToUpper()) {
				case "SYC":
				case "ASE":
				case "ASA":
				case "SYBASE":
					ll_return=Execute(ls_sql);
					return ll_return;
				case "MYSQL":
				case "MARIADB":
					// Every "execute", in any case and anywhere in the text, is removed. Quotes
					// are kept, and one trailing ';' is dropped: "execute p 'a',1;" becomes "call
					// p('a',1)". With no arguments this gives "call p".
					ls_sql = Regex.Replace(ls_sql, "execute", "",RegexOptions.IgnoreCase).Trim();
					li = ls_sql.IndexOf(" ");
					if (li >= 0) {//--带参数
						ls_proc = ls_sql.Substring(0, li);
						ls_value = ls_sql.Substring(li + 1).Trim();
					} else {//--不带参数
						ls_proc = ls_sql;
					}		
					if (ls_value.EndsWith(";")) {
						ls_value = ls_value.Substring(0, ls_value.Length -1);
					}
					if (ls_value != string.Empty) ls_value="(" + ls_value + ")";
					ls_sql="call " + ls_proc + ls_value;
					ll_return=Execute(ls_sql);
					return ll_return;
				default:
					// Other DBMS values keep the raw argument text. The procedure must then exist
					// in sysobjects or a WarningException is thrown.
					ls_sql = Regex.Replace(ls_sql, "execute", "",RegexOptions.IgnoreCase).Trim();
					li = ls_sql.IndexOf(" ");
					if (li >= 0) {//--带参数
						ls_proc = ls_sql.Substring(0, li);
						ls_value = ls_sql.Substring(li + 1);
					} else {//--不带参数
						ls_proc = ls_sql;
					}		
					break;
			}

			ls_sql=string.Format(@"select 1 from sysobjects where name='{0}'",EscapeSqlString(ls_proc));
			lb_exists=Exists(ls_sql);
			if (!lb_exists) throw new WarningException("存储过程" + ls_proc + "不存在！");    

			string[] larr_value = null; 
			// Quotes are removed and the text split on commas without trimming, so "'a', 2" gives
			// ["a", " 2"].
			if (ls_value.ToLower() != string.Empty) larr_value = ls_value.Replace("'", "").Split(new Char[] { ',' });
			ll_return = ExecuteProcedure(ls_proc, larr_value);

			return ll_return;
		}
	}
}
