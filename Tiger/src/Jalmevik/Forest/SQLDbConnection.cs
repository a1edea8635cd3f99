/*
 * Builds text from database data and binds stored-procedure parameters, as part of the connection
 * class. One path runs a query cut to one row and turns that row's keys and value types into
 * DataWindow syntax text, with columns laid out left to right and titles optionally taken from a
 * list of name/title rows. Another reads table script files from a fixed directory tree and puts a
 * drop-if-exists statement for each created index ahead of that file's create statements. For
 * MariaDB, MySQL and Sybase, stored-procedure parameters are looked up in the server catalog and
 * paired with the arguments by position. The remaining overloads fill in defaults and forward to
 * one five-argument insert routine.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using g;
using System.Linq;
using System.Text;

namespace Jalmevik.Forest {
	/// <summary>
	/// 数据连接操作
	/// </summary>
	public partial class SQLDbConnection : xsql, IForestConnection, IDisposable {

		private Type _dbconn, _dbadapter;

		/// <summary>
		/// 创建DataWindow格式
		/// </summary>
		/// <param name="ls_sql"></param>
		/// <returns></returns>
		public string SQLCreateDataWindow(string ls_sql) {
			// Only one row is needed, because column types are read from the values of the first
			// row. The check is lower-case and needs spaces on both sides of "limit", so a query
			// that already has one keeps its own limit.
			if(ls_sql.ToLower().IndexOf(" limit ")<0)
				ls_sql+=" limit 1";

			var list=GetSQLJSon(ls_sql);
			// With no rows there are no values to type, so an empty string is returned instead of
			// a layout.
			if(list==null || list.Count<=0)
				return string.Empty;

			// The title list is null here, so every header text falls back to the column key.
			return SQLCreateDataWindow(list.FirstOrDefault(),null);
		}

		/// <summary>
		/// Assembles the layout in three parts: the fixed header ending in "table(", one column
		/// declaration per key of rs, then one header text and one detail column per key, followed
		/// by the fixed trailer. Column ids are numbered from 1 in key order, so the detail column
		/// with id n refers to the nth declaration in the table block.
		/// </summary>
		public string SQLCreateDataWindow(xdic rs,List<xdic> list=null){
			string ls_cols="",ls_const="",ls_text,ls_typ="",ls_v2,title;
			// Columns start at x=169 after the fixed numbering column, and each is 500 wide with a
			// 13 gap, so the first three start at 169, 682 and 1195.
			int li_col=1,width=500,x=169;
			var ptext=new StringBuilder();
			var pcols= new StringBuilder();

			// Fixed header text that opens the table block; the column declarations built below
			// are inserted right after its closing "table(".
			ls_const = "release 12.5;\r\ndatawindow(units=0 timer_interval=0 color=1073741824 brushmode=0 transparency=0 gradient.angle=0 gradient.color=8421504 gradient.focus=0 gradient.repetition.count=0 gradient.repetition.length=100 gradient.repetition.mode=0 gradient.scale=100 gradient.spread=100 gradient.transparency=0 picture.blur=0 picture.clip.bottom=0 picture.clip.left=0 picture.clip.right=0 picture.clip.top=0 picture.mode=0 picture.scale.x=100 picture.scale.y=100 picture.transparency=0 processing=1 HTMLDW=no print.printername='' print.documentname='' print.orientation = 0 print.margin.left = 110 print.margin.right = 110 print.margin.top = 96 print.margin.bottom = 96 print.paper.source = 0 print.paper.size = 0 print.canusedefaultprinter=yes print.prompt=no print.buttons=no print.preview.buttons=no print.cliptext=no print.overrideprintjob=no print.collate=yes print.background=no print.preview.background=no print.preview.outline=yes hidegrayline=no showbackcoloronxp=no picture.file='' grid.lines=0 )\r\nheader(height=408 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\nsummary(height=0 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\nfooter(height=0 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\ndetail(height=84 color='536870912' transparency='0' gradient.color='8421504' gradient.transparency='0' gradient.angle='0' brushmode='0' gradient.repetition.mode='0' gradient.repetition.count='0' gradient.repetition.length='100' gradient.focus='0' gradient.scale='100' gradient.spread='100' )\r\ntable(";

			// Fixed trailer placed after the generated columns; it holds the numbering header and
			// its getrow() cell, the title and row-count texts, and the export settings.
			ls_text = "text(band=header alignment='2' text='序号' border='0' color='33554432' x='5' y='328' height='72' width='151' html.valueishtml='0'  name=t_3 visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='16777215' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\ncompute(band=detail alignment='2' expression='getrow()'enabled='0' border='0' color='33554432' x='5' y='12' height='72' width='151' format='[General]' html.valueishtml='0'  name=date_2 visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='1073741824' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\ntext(band=foreground alignment='2' text='' border='0' color='33554432' x='0' y='0' height='320' width='6098' html.valueishtml='0'  name=t_1 visible='1'  slideup=allabove  font.face='Tahoma' font.height='-12' font.weight='400'  font.family='2' font.pitch='2' font.charset='0' background.mode='2' background.color='16777215' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\ntext(band=foreground alignment='2' text='报表标题' border='0' color='33554432' x='1810' y='28' height='156' width='1810' html.valueishtml='0'  name=t_title visible='1'  slideup=allabove  font.face='宋体' font.height='-16' font.weight='700'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='16777215' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\ncompute(band=foreground alignment='0' expression='rowcount()'enabled='0' border='0' color='128' x='283' y='256' height='60' width='699' format='[General]' html.valueishtml='0'  name=date_1 visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='1073741824' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\ntext(band=foreground alignment='1' text='查询结果:' border='0' color='128' x='0' y='256' height='56' width='265' html.valueishtml='0'  name=t_2 visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='2' background.color='16777215' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\nhtmltable(border='1' )\r\nhtmlgen(clientevents='1' clientvalidation='1' clientcomputedfields='1' clientformatting='0' clientscriptable='0' generatejavascript='1' encodeselflinkargs='1' netscapelayers='0' pagingmethod=0 generatedddwframes='1' )\r\nxhtmlgen() cssgen(sessionspecific='0' )\r\nxmlgen(inline='0' )\r\nxsltgen()\r\njsgen()\r\nexport.xml(headgroups='1' includewhitespace='0' metadatatype=0 savemetadata=0 )\r\nimport.xml()\r\nexport.pdf(method=0 distill.custompostscript='0' xslfop.print='0' )\r\nexport.xhtml()";

			foreach(var item in rs) {
				// The type comes from the runtime type of the value: int, short and long map to
				// long; decimal and double to decimal(4); DateTime to datetime. Anything else,
				// including a null value, becomes char(100).
				if(item.Value is int || item.Value is short || item.Value is long) {
					ls_typ="long";
				} else if(item.Value is decimal || item.Value is double) {
					ls_typ="decimal(4)";
				} else if(item.Value is DateTime) {
					ls_typ="datetime";
				} else {
					ls_typ="char(100)";
				}
				// The key is used as both the column name and its database name, so keys must
				// already be valid column identifiers.
				ls_cols = string.Format("column=(type={1} updatewhereclause=yes name={0} dbname='{0}' )",item.Key,ls_typ);
				pcols.AppendLine(ls_cols);

				// The title is the "title" of the first list row whose "name" matches the key,
				// ignoring case; with no list, no match or an empty title, the key itself is
				// shown.
				title=(list!=null ? list.FirstOrDefault(row=>row.GetString("name").ToLower()==item.Key.ToLower())?.GetString("title") : null);
				if(string.IsNullOrEmpty(title))
					title=item.Key;

				// Header text and detail column share the same x and width, so each header sits
				// directly above its data; the header is named after the key with "_t" appended.
				ls_v2 = string.Format("text(band=header alignment='2' text='{4}' border='0' color='33554432' x='{2}' y='328' height='72' width='{3}' html.valueishtml='0'  name={0}_t visible='1'  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='1' background.color='536870912' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )\r\ncolumn(band=detail id={1} alignment='0' tabsequence=10 border='0' color='33554432' x='{2}' y='4' height='88' width='{3}' format='[general]' html.valueishtml='0'  name={0} visible='1' edit.limit=0 edit.case=any edit.focusrectangle=no edit.autoselect=yes edit.autohscroll=yes  font.face='宋体' font.height='-9' font.weight='400'  font.family='0' font.pitch='2' font.charset='134' background.mode='1' background.color='536870912' background.transparency='0' background.gradient.color='8421504' background.gradient.transparency='0' background.gradient.angle='0' background.brushmode='0' background.gradient.repetition.mode='0' background.gradient.repetition.count='0' background.gradient.repetition.length='100' background.gradient.focus='0' background.gradient.scale='100' background.gradient.spread='100' tooltip.backcolor='134217752' tooltip.delay.initial='0' tooltip.delay.visible='32000' tooltip.enabled='0' tooltip.hasclosebutton='0' tooltip.icon='0' tooltip.isbubble='0' tooltip.maxwidth='0' tooltip.textcolor='134217751' tooltip.transparency='0' transparency='0' )",item.Key,li_col,x,width,title);
				ptext.AppendLine(ls_v2);

				// Advancing x by the width plus the gap keeps columns from overlapping; the column
				// id moves in step with the declaration order.
				x+=width + 13;
				++li_col;
			}
			// The closing parenthesis ends the table block opened by the fixed header before the
			// visual objects begin.
			string ls_data=ls_const + pcols.ToString() + ")\r\n" + ptext.ToString() + "\r\n" + ls_text;
			return ls_data;
		}
		#region 生成表索引文件

		/// <summary>
		/// 创建表索引脚本
		/// </summary>
		/// <param name="tbname"></param>
		/// <returns></returns>
		public virtual string BuildIndexes(string tbname) {
			// Scripts are read only from this fixed directory and all of its subdirectories.
			string path=@"D:\JALTAVAN\Jalmevik\v3.0\Maxshop\Clients\Maxmis\SQL\MariaDB\db500001\Table";
			List<string> all=base_function.GetDirectoryFileList(path,"*.*",SearchOption.AllDirectories);
			List<string> lit;
			// An empty name or "%" takes every file; otherwise only files whose path ends in the
			// name plus ".sql", ignoring case, are used.
			if(tbname!=string.Empty && tbname!="%") {
				lit=all.FindAll(row=>row.ToLower().EndsWith(tbname.ToLower()+".sql"));
			} else {
				lit=all;
			}
			string tb,ls_rd,ss;
			int i;
			string ss2;
			string ls_ss="";
			string ls_lineEnd="\r\n";
			foreach(var dir in lit) {
				i=dir.LastIndexOf(@"\");
				// The table name is the file name after the last backslash with a trailing ".sql"
				// removed in any case, so "Orders.SQL" gives Orders.
				tb=System.Text.RegularExpressions.Regex.Replace(dir.Substring(i+1),@"\.sql$","",System.Text.RegularExpressions.RegexOptions.IgnoreCase);
				ls_rd=base_function.ReadAllFormatText(dir);

				// Text before the first " table " is dropped; a file without it is skipped
				// entirely.
				i=ls_rd.ToLower().IndexOf(" table ",0);
				if(i<0) {
					continue;
				}
				ls_rd=ls_rd.Substring(i);

				// The search starts at offset 10, past the " table " match itself, so it finds the
				// first later "create " statement. Everything from there to the end of the file is
				// kept in ss and copied to the output after the drops.
				i=ls_rd.ToLower().IndexOf("create ",10);
				if(i<0) {
					continue;
				}
				ss=ls_rd.Substring(i);
				// Lines are split on CRLF only, so each create statement is expected on its own
				// line.
				var sa=ss.Split(new string[] { ls_lineEnd },StringSplitOptions.None);
				foreach(var s in sa) {
					// Line comments starting with "-- " or "--" plus a tab are ignored.
					if(s.StartsWith("-- "))
						continue;
					if(s.StartsWith("--\t"))
						continue;
					// A line that opens or closes a block comment ends the scan for this file, so
					// indexes after it get no drop statement.
					if(s.StartsWith("/*") || s.EndsWith("*/"))
						break;
					if(s.Trim()==string.Empty)
						continue;
					// Lines shorter than 10 characters are too short to hold an index definition
					// and are skipped.
					if(s.Length<10) {
						continue;
					}

					// A line without both "index " and " on " is skipped. The index name is the text
					// between them, so "create index ix_a on t(a);" gives ix_a.
					i=s.ToLower().IndexOf(" on ");
					if(i<0) {
						continue;
					}
					// ls_rd is reused to hold the part of the line before " on "; the file text is
					// no longer needed because ss keeps the create statements.
					ls_rd=s.Substring(0,i);

					i=ls_rd.ToLower().IndexOf("index ");
					if(i<0) {
						continue;
					}
					ss2=ls_rd.Substring(i+6);

					// The drop uses the table name from the file name, not from the statement, so
					// the file name must match the table.
					ls_rd="alter table "+tb +" drop index if exists "+ss2+";";
					ls_ss+=ls_rd+"\r\n";
				}
				// Drops for a file come first, then a blank line, the create text, and two more
				// line ends that separate it from the next file.
				ls_ss += ls_lineEnd;
				ls_ss += ss;
				ls_ss += ls_lineEnd;
				ls_ss += ls_lineEnd;
			}
			return ls_ss;
		}

		#endregion
		#region 自动填充存储过程参数

		/// <summary>
		/// MariaDB存储过程值传递问题
		/// </summary>
		/// <param name="cmd"></param>
		/// <param name="procname"></param>
		/// <param name="args"></param>
		protected override void CreateProcedureParameters(System.Data.Common.DbCommand cmd,string procname,object[] args) {
			string ls_sql="";
			// Single quotes are doubled because the name and database are placed inside quoted
			// literals in the catalog query.
			string ls_proc=(procname ?? string.Empty).Replace("'","''");
			string ls_db=(Database ?? string.Empty).Replace("'","''");
			switch(DBMS.ToUpper()) {
				case "MARIADB":
				case "MYSQL":
					// MariaDB and MySQL also treat backslash as an escape in string literals, so
					// backslashes are doubled too. Rows come back in declaration order, which is
					// what pairs them with args by position.
					ls_sql=string.Format("SELECT PARAMETER_NAME,DATA_TYPE FROM information_schema.parameters WHERE ROUTINE_TYPE='PROCEDURE' AND SPECIFIC_NAME='{0}' AND SPECIFIC_SCHEMA='{1}' ORDER BY ordinal_position",ls_proc.Replace("\\","\\\\"),ls_db.Replace("\\","\\\\"));
					break;
				case "SYBASE":
				case "SYC":
					// This query returns only the parameter name, so no type column is available
					// on this branch.
					ls_sql=string.Format(@"select b.name from {1}..sysobjects a,{1}..syscolumns b 
				where a.id=b.id and a.type='P' and a.name='{0}' order by b.colid",ls_proc,Database);
					break;
				default:
					// Other DBMS values use the inherited behaviour; ls_sql stays empty, so the
					// method returns right after.
					base.CreateProcedureParameters(cmd,procname,args);
					break;
			}
			if(ls_sql==string.Empty)
				return;

			// Each row of the reader is one declared parameter and consumes the next element of
			// args.
			var pr=GetTableReader(ls_sql);
			int i=0;
			string ls_name;
			while(pr.Read()) {
				// A procedure that declares more parameters than args holds closes the reader and
				// throws.
				if(i>=args.Length) {
					pr.Close();
					throw new ServerWarningException("存储过程参数数量不一致");
				}
				// The second column holds the data type when present; with only one column, as on
				// the Sybase branch, the type is treated as empty and no DbType is set.
				ls_name=(pr.FieldCount<2 || pr.IsDBNull(1) ? string.Empty : pr.GetString(1));
				var lo=cmd.CreateParameter();
				// Only date and datetime parameters get an explicit DbType; other types are left
				// for the provider to infer from the value.
				switch(ls_name.ToLower()) {
					case "datetime":
					case "date":
						lo.DbType=DbType.DateTime;
						break;
				}
				lo.ParameterName=pr.GetString(0);
				// An argument whose text is "null", in any case and with surrounding spaces, is
				// replaced by a real null in args itself, so the caller's array changes too.
				if(args[i]==null || args[i].ToString().Trim().ToLower()=="null")
					args[i]=null;
				lo.Value=args[i];
				cmd.Parameters.Add(lo);
				++i;
			}
			pr.Close();
		}

		#endregion
		/// <summary>
		/// Uses the connection's own DBMS and forwards to the overload that takes the DBMS
		/// explicitly.
		/// </summary>
		public virtual int DataReaderDeleteAndInsertToTable(IDataReader dr,string tbname,string as_keys) {
			return DataReaderDeleteAndInsertToTable(dr,tbname,as_keys,DBMS);
		}
		/// <summary>
		/// Passes "UPDATE" as the option together with the key columns, so rows are matched on
		/// as_keys rather than only appended.
		/// </summary>
		public virtual int DataReaderDeleteAndInsertToTable(IDataReader dr,string tbname,string as_keys,string as_dbms) {
			return DataReaderInsertToTable(dr,tbname,as_dbms,"UPDATE",as_keys);
		}
		/// <summary>
		/// Passes the SQLITE dialect with the " or replace " option as the fourth argument.
		/// </summary>
		public virtual int DataReaderInsertToSQLiteTable(IDataReader dr,string tbname) {
			return DataReaderInsertToTable(dr,tbname,"SQLITE"," or replace ");
		}
		public int DataReaderInsertToTable(IDataReader dr,string tbname) {
			return DataReaderInsertToTable(dr,tbname,DBMS);
		}
		public int DataReaderInsertToTable(IDataReader dr,string tbname,string as_dbms) {
			return DataReaderInsertToTable(dr,tbname,as_dbms,"");
		}
		/// <summary>
		/// The final overload in the chain: keys are an empty string and the five-argument routine
		/// does the actual work.
		/// </summary>
		public int DataReaderInsertToTable(IDataReader dr,string tbname,string as_dbms,string as_option) {
			return DataReaderInsertToTable(dr,tbname,as_dbms,as_option,string.Empty);
		}

	}
}
