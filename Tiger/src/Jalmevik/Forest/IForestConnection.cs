/*
 * Declares the contracts for a connection to a back end. HttpInterface adds only a token
 * dictionary and disposal. IForestConnection combines connection settings, state flags and error
 * fields with a wide set of query, execution, file transfer, billing, printing and payment calls.
 * The interface fixes only signatures, so each implementation decides how calls travel and in what
 * order they must come.
 */
using System;
using System.Collections.Generic;

namespace Jalmevik.Forest {
    /// <summary>
    /// Beyond disposal, this requires only a readable and writable sys_token held as a g.xdic.
    /// </summary>
    public interface HttpInterface : IDisposable {
        g.xdic sys_token { get; set; }
    }

    public interface IForestConnection : IDisposable {
        /// <summary>
        /// Identity, location and credential settings are all read-write, so any of them can change
        /// on a live instance; the interface itself does not tie them to the open state.
        /// </summary>
        string corpid { get; set; }
        string organ { get; set; }
        string iniFile { get; set; }
        string ConnectionType { get; set; }
        string DBMS { get; set; }
        string Server { get; set; }
        string Port { get; set; }
        string Database { get; set; }
        string ServerIP { get; set; }
        /// <summary>
        /// IsConnected has only a getter, so the implementation alone decides its value, unlike
        /// IsWorking, which callers can also set.
        /// </summary>
        bool IsConnected { get; }
        bool IsWorking { get; set; }
        string AppSecrect { get; set; }
        /// <summary>
        /// ex and ErrorMessage can be written from outside, so a caller can clear or replace them.
        /// </summary>
        Exception ex { get; set; }
        string ErrorMessage { get; set; }
        string Logid { get; set; }
        string LogPass { get; set; }
        string Certificate { get; set; }
        string access_token { get; set; }
        DateTime ConnectTime { get; set; }
        /// <summary>
        /// There are three ways to open: with no argument, with a connection string, or from an ini
        /// file plus a seg value; Close ends the connection.
        /// </summary>
        void Open();
        void Open(string constr);
        void Open(string iniFile, string seg);
        void sAuthen(List<object> apps);
        bool Exists(string sql, params object[] args);
        object GetAlertNum(string op_code, object obj);
        string GetCardMoney(string jsstr);
        bool GetDirectoryFileList(string as_path);
        bool GetDirectoryFileList(string as_path, string as_filter);
        bool GetDirectoryFileList(string as_path, string as_filter, string as_lastdate);
        bool GetExcelTemplate(string as_corpid);
        bool GetExcelTemplate(string as_corpid, string as_lastdate);
        bool GetExcelTemplate(string as_corpid, string as_lastdate, string as_path);
        bool GetFile(string filename, string localfilename);
        /// <summary>
        /// This overload adds a file type and an optional progress callback that receives a
        /// Tero.TeroResponse.ProgressStage and a long; its default is null.
        /// </summary>
        bool GetFile(string filetype, string filename, string localfilename, Action<Tero.TeroResponse.ProgressStage, long> progress = null);
        /// <summary>
        /// Each SQL query method takes a format string plus params arguments; GetSQLJSon returns
        /// the rows as a list of g.xdic, while GetString and GetSQLResult return a string.
        /// </summary>
        List<g.xdic> GetSQLJSon(string sql, params object[] args);
        string GetString(string sql, params object[] args);
        string GetSQLResult(string sql, params object[] args);
        string MobileRequest(g.xdic rq);
        string OnlinePay(string jsstr);
        string OnlinePayCancel(string jsstr);
        string GetOnlinePayResult(string jsstr);
        /// <summary>
        /// Each stored-procedure call has one overload that takes only the name and another that
        /// also passes a g.xdic of inputs.
        /// </summary>
        string GetProcResult(string proc);
        string GetProcResult(string proc, g.xdic rq);
        List<g.xdic> GetProcJson(string proc);
        List<g.xdic> GetProcJson(string proc, g.xdic rq);
        string GetCommodityList(g.xdic js);
        string GetCommodityInfo(g.xdic js);
        string GetServiceProperty(string as_item);
        string GetServiceProperty(string as_item, string as_key);
        bool GetSmartDataChange(string ShopCode, string ls_lastdate, string TmpFile);
        string GetVipCardsList(g.xdic rq);
        string GetQueryResult(g.xdic rq);
        string GetTableColumns(string as_tbname);
        string GetTableColumns(string as_tbname, string as_without);
        string GetTableColumns(string as_dbname, string as_tbname, string as_without);
        string GetTableSyntax(string as_tbname);
        string GetTableSyntax(string as_database, string as_tbname);
        /// <summary>
        /// Execute, ExecuteSQL, ExecuteProc and ExecuteTransaction return an int, while
        /// ExecuteSQLTransaction returns a bool.
        /// </summary>
        int Execute(string sql, params object[] args);
        int ExecuteSQL(string sql, params object[] args);
        int ExecuteProc(string proc);
        int ExecuteProc(string proc, g.xdic rq);
        int ExecuteTransaction(string sql);
        bool ExecuteSQLTransaction(string sql);
        /// <summary>
        /// The GetServerBillid overloads build on corpid and bill code by adding a title, then an
        /// int length, then a database name.
        /// </summary>
        string GetServerBillid(string is_corpid, string is_bill_code);
        string GetServerBillid(string is_corpid, string is_bill_code, string is_bill_title);
        string GetServerBillid(string ls_Corpid, string ls_bill_code, string ls_code_title, int li_bill_len);
        string GetServerBillid(string is_corpid, string is_bill_code, string is_bill_title, int il_billlen, string database);
        bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_billid);
        bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_corpid, string ls_billid);
        bool PrintBill(string ls_window_name, string ls_tbname, string ls_dataobjects, string ls_corpid, string ls_billid, string as_database);
        /// <summary>
        /// GetRetrieveFile takes its parameters as a string or as a g.xdic, and one overload also
        /// names a target file.
        /// </summary>
        string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm);
        string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, g.xdic rq);
        string GetRetrieveFile(string as_window_name, string as_Library, string as_dwname, string as_database, string as_parm, string as_target_file);
        List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows);
        List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn);
        List<string> SQLBuildMariaDBInsertFile(string sql, string tbname, string filename, string as_option, int ai_rows, string as_dropcolumn, string as_includeND);
        string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys);
        string SQLToDeleteAndInsertIntoTable(string ls_sql, string DBMS, string ls_table, string as_keys, string as_database);
        string SQLToXmlFile(string sql, string id_column, string filename);
        object ServiceInvoke(string func, object obj = null);
        bool UploadFile(string filename);
        bool UploadFile(string LocalFile, string as_type, object parm);
        bool UpgradeFile(string LocalFile, string as_type, object parm);
        bool UpdataToServer(object obj);
        bool UpdataToServer(object obj, string item);
        /// <summary>
        /// Clone returns object, so callers must cast the result back to the type they need.
        /// </summary>
        object Clone();
        void Close();
    }
}
