/*
 * Per-connection token that manages a lazily opened SQL connection, keeps paths and ini options,
 * and exposes two request commands. OnConnected runs first: it fills the ini, data, package and
 * temp paths, checks the service authorization and, when a database is needed, opens or switches
 * the connection. The cnn getter is the central point: it marks the database as required, may
 * reset the name to db plus the configured corpid, and reopens or switches the connection. The
 * Database setter and NeedCheckAuthen feed it the name, and OnClosed closes it. Options and
 * MisType are shared through UnimassService rather than stored per token.
 */
using System;
using System.Collections.Generic;
using System.Text;
using g;
using Jalmevik;
using Jalmevik.Forest;
using UnimassService = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>;

namespace Server
{
    internal class Token : ForestToken
    {
        // Basic Implement

        public string Database
        {
            // Setting a non-empty name while DbRequired is true opens a connection on that
            // database or switches the open one. Any error is swallowed, so a bad name surfaces
            // only when cnn is next used.
            get => __Database;
            set
            {
                __Database = value;
                if (value != null && value != string.Empty && DbRequired)
                {
                    try
                    {
                        if (base.__cnn == null)
                        {
                            base.__cnn = new SQLDbConnection();
                            base.__cnn.Database = __Database;
                            base.__cnn.Open();
                        }
                        else if (base.__cnn.Database != __Database)
                        {
                            (base.__cnn as SQLDbConnection).BaseConnection.ChangeDatabase(__Database);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private string __Database = string.Empty;
        public string Errmsg = string.Empty;
        public string iniFile = string.Empty;
        public string DataPath = string.Empty;
        public string PackagePath = string.Empty;
        public string TempPath = string.Empty;
        /// <summary>
        /// Becomes true on the first read of cnn; while it is false, the Database setter only
        /// stores the name.
        /// </summary>
        public bool DbRequired = false;
        public string Connected = "NO";

        private static readonly string __sign_key = "<sign-key>";

        // Lifecycle

        protected override void OnConnected()
        {
            base.OnConnected();
            // The default ini is the module name plus .ini in the application folder. Options is
            // created from it only if none is set, and since Options lives on UnimassService, the
            // first token to connect sets it for all tokens.
            if (iniFile == string.Empty)
                iniFile = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
            if (Options == null)
                Options = new OptionCarry(iniFile);
            DataPath = NoName.ApplicationPath + "\\";
            PackagePath = NoName.ApplicationPath + "\\Package\\";
            TempPath = NoName.ApplicationPath + "\\Temp\\";
            // Authorization is checked before any database work; an unauthorized service throws a
            // warning carrying UnimassService.Errmsg.
            if (!UnimassService.IsAuthorizated)
                throw new ServerWarningException(UnimassService.Errmsg);
            if (DbRequired || Database != string.Empty)
            {
                try
                {
                    // With no connection yet, a new one is assigned through the cnn setter. When
                    // no name was given, the login is not the excluded one and the module is
                    // tiger, the database defaults to db plus the corpid, e.g. corpid 1234 gives
                    // db1234.
                    if (__cnn == null)
                    {
                        cnn = new SQLDbConnection();
                        if (Database != null && Database != string.Empty)
                        {
                            base.__cnn.Database = Database;
                        }
                        else if (base.__cnn.Logid != "jalrirex" &&
                            NoName.ModuleFileName.ToLower() == "tiger")
                        {
                            this.Database = "db" + UnimassService.sys_config["corpid"];
                            base.__cnn.Database = "db" + UnimassService.sys_config["corpid"];
                        }
                        this.cnn.Open();
                    }
                    else
                    {
                        // An existing connection is switched to the default or requested database,
                        // but a name of default in any case is left alone. A dropped connection is
                        // closed and reopened.
                        if ((Database == null || Database == string.Empty) &&
                            (base.__cnn.Logid != "jalrirex" && NoName.ModuleFileName.ToLower() == "tiger"))
                        {
                            this.Database = "db" + UnimassService.sys_config["corpid"];
                            this.cnn.BaseConnection.ChangeDatabase(Database);
                        }
                        else if (Database != null && Database != string.Empty &&
                            Database.ToLower() != "default" && Database != this.cnn.Database)
                        {
                            this.cnn.BaseConnection.ChangeDatabase(Database);
                        }
                        if (this.cnn.IsConnected == false)
                        {
                            this.cnn.Close();
                            this.cnn.Open();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any connection failure is rethrown as a ServerWarningException with the
                    // original message appended.
                    throw new ServerWarningException("数据库连接失败:" + ex.Message);
                }
            }
            
        }

        /// <summary>
        /// Every read marks the database as required, so touching cnn commits the token to a
        /// connection.
        /// </summary>
        public SQLDbConnection cnn
        {
            get
            {
                this.DbRequired = true;
                // Names that are exactly db, end in .tmp, or are 16 characters or longer are
                // replaced by db plus the corpid. DbRequired is set first, so that assignment
                // already runs the setter's connect-or-switch logic.
                if(this.Database=="db" || (Database??"").ToLower().EndsWith(".tmp") || (Database ?? "").Length >= 16)
                    this.Database = "db" + UnimassService.sys_config["corpid"];
                // A connection is created and opened when none exists or its underlying connection
                // is null; open failures become a ServerWarningException.
                if (base.__cnn == null || (base.__cnn as SQLDbConnection).BaseConnection==null)
                {
                    base.__cnn = new SQLDbConnection();
                    try
                    {
                        if (this.Database != null && this.Database != string.Empty)
                            base.__cnn.Database = this.Database;
                        (base.__cnn as SQLDbConnection).Open();
                    }
                    catch (Exception ex)
                    {
                        throw new ServerWarningException("数据库连接失败:" + ex.Message);
                    }
                }
                // Switches whenever Database differs from either the wrapper's name or the
                // underlying connection's name. A NullReferenceException is taken to mean the
                // underlying connection is not open, so it is opened and the switch retried.
                if (base.__cnn!=null && this.Database != null &&
                    this.Database != string.Empty &&
                    (Database != base.__cnn.Database || Database != (base.__cnn as SQLDbConnection).BaseConnection.Database))
                {
                    try
                    {
                        (base.__cnn as SQLDbConnection).BaseConnection.ChangeDatabase(Database);
                    }
                    catch (NullReferenceException)
                    {
                        (base.__cnn as SQLDbConnection).Open();
                        (base.__cnn as SQLDbConnection).BaseConnection.ChangeDatabase(Database);
                    }
                }
                return base.__cnn as SQLDbConnection;
            }
            set
            {
                base.__cnn = value;
            }
        }

        protected override void OnClosed()
        {
            base.OnClosed();
            // __cnn is checked before cnn because reading the getter would otherwise create and
            // open a connection just to close it. Assigning null goes through the setter and
            // clears the base field.
            if (base.__cnn!=null && this.cnn != null)
            {
                this.cnn.Close();
                this.cnn = null;
            }
        }

        /// <summary>
        /// Takes the Database form field before the base authentication check, ignoring any failure
        /// reading the form. Afterwards, if a database is needed, it makes sure the connection is
        /// open, again ignoring errors, and returns only the base result.
        /// </summary>
        protected override bool NeedCheckAuthen()
        {
            var database = string.Empty;
            var result = false;
            try
            {
                database = Request.Form["Database"];
                if (database != null && database != string.Empty)
                    Database = database;
            }
            catch
            {
            }
            result = base.NeedCheckAuthen();
            if (DbRequired || Database != string.Empty)
            {
                try
                {
                    if (!this.cnn.IsConnected)
                        this.cnn.Open();
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Forwards to static state on UnimassService, so every token reads and writes the same
        /// options; MisType below works the same way.
        /// </summary>
        public OptionCarry Options
        {
            get => UnimassService.Options;
            set => UnimassService.Options = value;
        }

        public string MisType
        {
            get => UnimassService.MisType;
            set => UnimassService.MisType = value;
        }

        /// <summary>
        /// Reads the whole request body by ContentLength, then lowercases and trims it into
        /// ls_input. ls_output is written back with the default encoding; on any exception the
        /// reply is an E line followed by POSEA_SERVER_ERROR, and the error is logged.
        /// </summary>
        [PublicCommand]
        public void OnGetPostRequest()
        {
            string ls_input = string.Empty;
            string ls_output = string.Empty;
            string ls_outputxml = string.Empty;
            try
            {
                var buffer = new byte[Request.ContentLength];
                xapi_io_ext.read(Request.InputStream, buffer);
                var pay_result_qrcode_file = Encoding.Default.GetString(buffer);
                ls_input = pay_result_qrcode_file.ToLower().Trim();
                ls_output = ls_outputxml;
            }
            catch (Exception ex)
            {
                ls_output = "E\r\n";
                ls_output += "POSEA_SERVER_ERROR";
                xlog.write(xloglevel.Error, "**** " + ex.Message + " ****\r\n" + ex.StackTrace);
            }
            xapi_io_ext.write(Response.OutputStream, ls_output, Encoding.Default);
        }

        /// <summary>
        /// Takes one order as JSON in the vip_order form field. For each comma-separated type in
        /// eShopType, the matching interface updates order statuses, then orders at status 9 are
        /// written to vip_orders. An eShopType under 3 characters ends the call with an empty
        /// reply.
        /// </summary>
        public void UpdateOrderStatus()
        {
            string vip_order = Request.Form["vip_order"];
            string sql = string.Empty;
            // old_cnn starts as the token's connection and is replaced by a separate connection
            // only for the puma module; it is closed at the end only when it differs from cnn.
            IForestConnection old_cnn = cnn;
            string es_type = string.Empty;
            string ls_sql= string.Empty;
            StringBuilder sqls = new StringBuilder();
            es_type = UnimassService.sys_config["eShopType"];
            if (es_type.Length < 3) { Write(""); return; }
            List<xdic> orders = new List<xdic>();
            object result = xjson.to_object(vip_order);
            // Only a single JSON object is accepted; anything else leaves orders empty before the
            // puma merge.
            if (result is xdic)
            {
                orders.Add(result as xdic);
            }

            if (orders != null)
            {
                try
                {
                    // For puma, today's vip_orders rows with the given paytype and a status other
                    // than 9 are loaded and added when their billid is not already in orders. A
                    // failure here is saved, and the e-shop loop still runs.
                    if (Jalmevik.NoName.ModuleFileName.ToLower() == "puma")
                    {
                        old_cnn = new TeroConnection();
                        old_cnn.Database = "db" + UnimassService.sys_config["corpid"];
                        old_cnn.Open("Puma.ini", "ServerConfig");
                        sql = "select * from vip_orders where busdate>=date_format(now(),'%Y-%m-%d') and paytype='paytype' and status<>9";
                        List<xdic> rqs = old_cnn.GetSQLJSon(sql);
                        foreach (var rs in rqs)
                        {
                            List<xdic> rows_old = orders.FindAll(row => row.GetString("billid") == rs.GetString("billid"));
                            if (rows_old==null || rows_old.Count <=0)
                                orders.Add(rs);
                        }
                    }
                }
                catch (Exception ex)
                {
                    xerr.save_exception(ex);
                }
                string[] arr_es_typ = es_type.Split(',');
                foreach (string ls_es_type in arr_es_typ)
                {
                    // Entries under 2 characters are skipped. Each type runs in its own try, so a
                    // failing type is saved and the next one is tried.
                    if(ls_es_type.Length < 2){ continue; }
                    try
                    {
                        Jalmevik.Forest.n_eShop.n_eShop eshopfun = Jalmevik.Forest.n_eShop.n_eShop.CreateInterFace(ls_es_type, "jalmevik");
                        if (eshopfun == null) { continue; }
                        object tokens = null;
                        // sys_token is the entry in the corpid's cached token array whose type
                        // equals this e-shop type; a missing corpid or no match leaves it null.
                        Service.__sys_token.TryGetValue(UnimassService.sys_config["corpid"], out tokens);
                        eshopfun.sys_token = Array.Find(tokens as object[] ?? new object[0], row => (row as xdic).GetString("type") == ls_es_type) as xdic;
                        // Only the xsk interface is handled. Any other type closes a separate
                        // connection, replies empty and returns at once, so later types in the
                        // list are not processed.
                        switch (eshopfun.GetType().Name.ToLower())
                        {
                            case "n_eshop_xsk":
                            case "n_eShop_xsk":
                                eshopfun.UpdateOrderStatus(orders);
                                break;
                            default:
                                if (old_cnn != cnn) old_cnn.Close();
                                Write("");
                                return;
                        }
                        // For each order now at status 9, a row missing from vip_orders is
                        // inserted with the listed columns through a replace statement, and an
                        // existing row only gets status 9. All statements run together in one
                        // transaction.
                        List<xdic> rows = orders.FindAll(row => row.GetInt32("status") == 9);
                        foreach (var rs in rows)
                        {
                            sql = string.Format("select 1 from vip_orders where billid='{0}'", SqlQuote(rs.GetString("billid")));
                            ls_sql = old_cnn.GetString(sql);
                            if (ls_sql == string.Empty)
                            {
                                sql = ForestJson.to_sql(rs, "vip_orders", "replace",
                                    "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume,status", "", ";", 0);
                            }
                            else
                            {
                                sql = string.Format("update vip_orders set status=9 where billid='{0}';", SqlQuote(rs.GetString("billid")));
                            }
                            sqls.AppendLine(sql);
                        }
                        // The length check skips the transaction when no statement was appended.
                        if(sqls.Length>1)
                            old_cnn.ExecuteSQLTransaction(sqls.ToString());
                    }
                    catch (Exception ex)
                    {
                        xerr.save_exception(ex);
                    }
                }
            }
            if (old_cnn != cnn) old_cnn.Close();
            Write("");
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the value can sit inside a single-quoted SQL
        /// literal; null becomes an empty string.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
