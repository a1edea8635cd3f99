/*
 * Completes SQLDbConnection's IForestConnection implementation for a local database. Every
 * remote-service member throws the NotSupportedException built by NotSupported, whose message
 * names the member. Only GetTableColumns and the string form of UpdataToServer do work, both
 * through the xsql base. One reads information_schema, and the other runs its string as a SQL
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// IForestConnection 成员中属于远程 Forest 服务的部分（在线支付、会员卡、模板、文件下载、打印等）：
	/// 本地数据库连接不提供这些服务，调用即抛出 NotSupportedException。
	/// 表字段列表与 SQL 形式的 UpdataToServer 在本地数据库上执行。
	/// </summary>
	public partial class SQLDbConnection : xsql, IForestConnection
	{
		/// <summary>
		/// The exception is returned rather than thrown, so each member writes throw
		/// NotSupported(...) and the stack trace starts at that member.
		/// </summary>
		private NotSupportedException NotSupported(string name)
		{
			return new NotSupportedException("本地数据库连接不支持 " + name + "，请使用服务器连接。");
		}

		public string GetTableColumns(string as_dbname, string as_tbname, string as_without)
		{
			List<string> columns = new List<string>();
			// as_without is a comma-separated list of columns to leave out. Wrapping it in commas
			// makes the LIKE match whole names only. For example, "id,kd" becomes ",id,kd,", so
			// column "id" is dropped but "kd2" is kept. Results keep table order, and no match
			// gives an empty string.
			using (IDataReader rs = this.reader(@"select column_name from information_schema.columns
				where table_schema=? and table_name=? and ? not like concat('%,',rtrim(column_name),',%') order by ordinal_position",
				as_dbname, as_tbname, "," + as_without + ","))
			{
				while (rs.Read()) columns.Add(rs.GetString(0));
			}
			return string.Join(",", columns);
		}

		public bool UpdataToServer(object obj, string item)
		{
			// A string obj is taken as SQL text and run as one transaction. Any other object
			// throws.
			if (obj is string) return ExecuteSQLTransaction(obj as string);
			throw NotSupported("UpdataToServer");
		}

		public bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_corpid, string ls_billid, string as_database) { throw NotSupported("PrintBill"); }

		public string GetCardMoney(string jsstr) { throw NotSupported("GetCardMoney"); }

		public string GetCommodityInfo(xdic js) { throw NotSupported("GetCommodityInfo"); }

		public string GetCommodityList(xdic js) { throw NotSupported("GetCommodityList"); }

		public bool GetDirectoryFileList(string as_path) { throw NotSupported("GetDirectoryFileList"); }

		public bool GetDirectoryFileList(string as_path, string as_filter) { throw NotSupported("GetDirectoryFileList"); }

		public bool GetDirectoryFileList(string as_path, string as_filter, string as_lastdate) { throw NotSupported("GetDirectoryFileList"); }

		public bool GetExcelTemplate(string as_corpid) { throw NotSupported("GetExcelTemplate"); }

		public bool GetExcelTemplate(string as_corpid, string as_lastdate) { throw NotSupported("GetExcelTemplate"); }

		public bool GetExcelTemplate(string as_corpid, string as_lastdate, string as_path) { throw NotSupported("GetExcelTemplate"); }

		public string GetOnlinePayResult(string jsstr) { throw NotSupported("GetOnlinePayResult"); }

		public string OnlinePay(string jsstr) { throw NotSupported("OnlinePay"); }

		public string OnlinePayCancel(string jsstr) { throw NotSupported("OnlinePayCancel"); }

		public string MobileRequest(xdic rq) { throw NotSupported("MobileRequest"); }

		public string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm) { throw NotSupported("GetRetrieveFile"); }

		public string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, xdic rq) { throw NotSupported("GetRetrieveFile"); }

		public string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm, string as_target_file) { throw NotSupported("GetRetrieveFile"); }

		public string GetServiceProperty(string as_item) { throw NotSupported("GetServiceProperty"); }

		public string GetServiceProperty(string as_item, string as_key) { throw NotSupported("GetServiceProperty"); }

		public bool GetSmartDataChange(string ShopCode, string ls_lastdate, string TmpFile) { throw NotSupported("GetSmartDataChange"); }

		public string GetVipCardsList(xdic rq) { throw NotSupported("GetVipCardsList"); }

		/// <summary>
		/// The message names the requested function, not ServiceInvoke.
		/// </summary>
		public object ServiceInvoke(string func, object obj = null) { throw NotSupported(func); }
	}
}
