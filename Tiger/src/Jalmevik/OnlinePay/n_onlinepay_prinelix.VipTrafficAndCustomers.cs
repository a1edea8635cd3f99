/*
 * Handles member card data: syncing member tables between a local store and a remote card
 * database, issuing batches of cards on a quick-issue bill, binding customer details to existing
 * cards, posting card refund bills and recording coupon grants. The sync method moves changed rows
 * in both directions through insert files written under the Result folder, with a per-department
 * watermark row in ms_updown for each direction. The other methods build several SQL statements in
 * a StringBuilder and run them as one transaction. Some then call a stored procedure or read rows
 * back into the request dictionary. Connections are either passed in or opened from ini settings
 * using the inherited corpid, AppSecrect and related fields.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
	public partial class n_onlinepay_prinelix : n_onlinepay_mispay
	{
		/// <summary>
		/// s is the local connection and t the remote one. When t is null, the remote connection is
		/// opened from prinelix.ini, and its database becomes "db" plus the corpid read from
		/// unpointx.system_config. The ls_lastdate argument is overwritten before it is read, so
		/// the value passed in has no effect. Errors inside the try are saved and printed but not
		/// rethrown, so the caller gets null whether or not the sync succeeded.
		/// </summary>
		public override object VipInfoTraffic(object s, object t = null, string ls_lastdate = "")
		{
			string sql = string.Empty;
			string depart = string.Empty;
			string corpid = string.Empty;
			string curdate = string.Empty;
			// Set only when this method opened dt itself, so the finally block closes only a
			// connection it created and leaves a caller's connection open.
			bool I_ToCloseTargetConn = false;

			string iniPath = NoName.ApplicationPath + "\\prinelix.ini";

			string ls_type = string.Empty;
			string soaddr = null;
			string result_folder = NoName.ApplicationPath + "\\Result\\";

			IForestConnection so = s as IForestConnection;
			IForestConnection dt = t as IForestConnection;

			// The insert-file builder writes its batches under this folder, so it must exist
			// before either loop runs.
			if (!System.IO.Directory.Exists(result_folder))
				System.IO.Directory.CreateDirectory(result_folder);

			if (dt == null)
			{
				dt = new SQLDbConnection();
				dt.iniFile = iniPath;
				dt.Certificate = AppSecrect;
				dt.Open(iniPath, "RemoteCardServer");
				sql = "select message from unpointx.system_config where code='corpid'";
				corpid = dt.GetString(sql);
				// This check sits before the try, so a missing corpid propagates to the caller
				// instead of being logged.
				if (corpid == string.Empty)
					throw new Exception("VipInfoTraffic系统配置错误!");
				dt.Database = "db" + corpid;
				I_ToCloseTargetConn = true;
			}

			try
			{
				sql = "select message from system_config where code='MS'";
				// The department code from the MS config row, with line breaks stripped, keys
				// every ms_updown watermark row used below.
				depart = so.GetSQLResult(sql).Replace("\r\n", "").Replace("\n", "");

				{
					// Seeds an 'up' watermark at the year-2000 default only when none exists for
					// this department, so the first run uploads every row. The insert selects from
					// system_config where code='MS', so it adds nothing if that config row is
					// missing.
					sql = string.Format("insert into ms_updown(type,depart,tbname,moditime)\r\n\t\t\t\t\t\tselect 'up','{0}','会员资料','2000-01-01' from system_config \r\n\t\t\t\t\t\t\twhere code='MS' and not exists(select 1 from ms_updown where type='up' and depart='{0}' and tbname='会员资料');", depart);
					if (!so.ExecuteSQLTransaction(sql))
						throw so.ex;
					// The watermark and the database's now() are read in one query. The next
					// watermark therefore comes from the database clock, not the local machine
					// clock.
					sql = string.Format("select date_format(max(moditime),'%Y-%m-%d %H:%i:%s') as moditime,date_format(now(),'%Y-%m-%d %H:%i:%s') as nowdate from ms_updown where type='up' and depart='{0}' and tbname='会员资料';", depart);
					var js = so.GetSQLJSon(sql);
					if (js.Count != 1)
						throw new Exception("读取系统时间错误");
					var row = js[0];
					ls_lastdate = ForestJson.GetItem(row, "moditime");
					curdate = ForestJson.GetItem(row, "nowdate");
				}

                // The switch has only a default branch, so both tables select rows with moditime
                // at or after the watermark. Rows stamped exactly at the watermark are sent again
                // on the next run.
                string[] tbupload = "account_card,account_integral".Split(',');
                foreach (var tb in tbupload)
				{
					if (tb == string.Empty)
						continue;
					switch (tb)
					{
						default:
							sql = string.Format("select * from {0} where moditime>='{1}'", tb, ls_lastdate);
							break;
					}
					// Rows are written as "replace" insert files of up to 20000 rows each, aimed
					// at the same table name in dt.Database. Each file runs on dt as its own
					// transaction, so a failure leaves earlier files committed. Because the
					// watermark has not yet moved, the next run resends from the old watermark.
					var lists = so.SQLBuildMariaDBInsertFile(sql, dt.Database + "." + tb, NoName.ApplicationPath + "\\Result\\" + tb, "replace", 20000);
					foreach (var filename in lists)
					{
						sql = base_function.ReadAllFormatText(filename);
						// A file under 10 characters is treated as empty and skipped, and it is
						// not deleted.
						if (sql.Length < 10)
							continue;
						if (!dt.ExecuteSQLTransaction(sql))
							throw new Exception(dt.ErrorMessage);
						try
						{
							System.IO.File.Delete(filename);
						}
						catch { }
					}
				}

				try
				{
					// The remote service call is best effort. Any exception is swallowed so the
					// upload watermark still advances.
					dt.ServiceInvoke("VipInfoTraffic", null);
				}
				catch { }

				// The watermark moves to the now() captured before the upload, not the time it
				// finished. Rows modified while the upload ran are therefore picked up by the next
				// run.
				sql = string.Format("update ms_updown set moditime='{1}' where type='up' and depart='{0}' and tbname='会员资料';", depart, curdate);
				if (!so.ExecuteSQLTransaction(sql))
					throw so.ex;

                // 获取最新的dt数据
				{
					// Same seeding for the 'down' watermark, but that row lives in the remote
					// database, so every name is qualified with dt.Database.
					sql = string.Format(
@"insert into {0}.ms_updown(type,depart,tbname,moditime)
						select 'down','{1}','会员资料','2000-01-01' from {0}.system_config 
							where code='MS' and not exists(select 1 from {0}.ms_updown where type='down' and depart='{1}' and tbname='会员资料');", dt.Database, depart);
					if (!dt.ExecuteSQLTransaction(sql))
						throw (dt.ex ?? new Exception("SQL执行失败!"));
					sql = string.Format(
						@"select date_format(max(moditime),'%Y-%m-%d %H:%i:%s') as moditime,date_format(now(),'%Y-%m-%d %H:%i:%s') as nowdate from {0}.ms_updown where type='down' and depart='{1}' and tbname='会员资料';", dt.Database, depart);
					var js = dt.GetSQLJSon(sql);
					if (js.Count != 1)
						throw new Exception("读取系统时间错误");
					var row = js[0];
					ls_lastdate = ForestJson.GetItem(row, "moditime");
					curdate = ForestJson.GetItem(row, "nowdate");
					// This is a daily reset. If the watermark is before today, is past the seed
					// value, and the current hour is after 3, the download starts from today's
					// midnight. For example, a watermark of yesterday 22:15 read at 04:10 becomes
					// today's date, while at 02:00 it stays 22:15. The seed value fails the second
					// test, so a first run still downloads everything.
					if (DateTime.Parse(ls_lastdate) < DateTime.Today &&
							DateTime.Parse(ls_lastdate) > new DateTime(2000, 1, 2) && DateTime.Now.Hour > 3)//每天零点后重新更新
						ls_lastdate = DateTime.Today.ToString("yyyy-MM-dd");
				}

				Console.WriteLine("Read vip_info lastdate:" + ls_lastdate);
				string[] download = ("vip_type,vip_cards,vip_integral_set,"
							+ "vip_customers,vip_books,vip_bags")
							.Split(',');
                foreach (var tb in download)
				{
					if (tb == string.Empty)
						continue;
					switch (tb)
					{
						case "vip_cards":
							// Cards whose face is shorter than five characters are never
							// downloaded.
							sql = string.Format("select * from {0}.{1} where moditime>'{2}' and length(card_face)>=5;", dt.Database, tb, ls_lastdate);
							break;
						default:
							// Unlike the upload, this uses a strict greater-than, so rows stamped
							// exactly at the watermark are not fetched again.
							sql = string.Format("select * from {0}.{1} where moditime>'{2}';", dt.Database, tb, ls_lastdate);
							break;
					}

					// Files are built from dt but run on so with the table name unqualified, so
					// they land in so's current database.
					var lists = dt.SQLBuildMariaDBInsertFile(sql, tb, NoName.ApplicationPath + "\\Result\\" + tb, "replace", 20000, "moditime", "YES");
					foreach (var filename in lists)
					{
						var lsBuf = base_function.ReadAllFormatText(filename);
						if (lsBuf.Length < 10)
							continue;
						try
						{
							if (!so.ExecuteSQLTransaction(lsBuf))
								throw (so.ex ?? new Exception(so.ErrorMessage));
						}
						catch (Exception ex)
						{
							// Before rethrowing, the failing batch, its file name, the error and
							// the select that produced it are dumped to a file named by tick count
							// under logs\err. That directory is not created here. The rethrow
							// reaches the outer catch, so the download watermark is not advanced.
							System.IO.File.WriteAllText(NoName.ApplicationPath + "\\logs\\err\\viperr_" + DateTime.Now.Ticks.ToString() + ".txt",
								lsBuf + "\r\n\r\n" + filename + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + sql);
							throw;
						}

						try
						{
							System.IO.File.Delete(filename);
						}
						catch { }
					}
				}

				// The down watermark advances only after every download file has run.
				sql = string.Format("update {0}.ms_updown set moditime='{2}' where type='down' and depart='{1}' and tbname='会员资料';", dt.Database, depart, curdate);
				if (!dt.ExecuteSQLTransaction(sql))
					throw dt.ex;
			}
			catch (Exception ex)
			{
                // Every failure inside the try ends here and is not rethrown, so the method still
                // returns null.
                global::g.xerr.save_exception(ex);
				Console.WriteLine(ex.Message + "\r\n\r\n" + ex.StackTrace);
			}
			finally
			{
				if (I_ToCloseTargetConn)
					dt.Close();
			}
			return null;
		}

        /// <summary>
        /// Issues a quick-issue bill for the members in ohead["list"]. For Func
        /// "AddtiveVipCardInfo" it first fills in card faces and generates card and book ids. It
        /// then writes the bill header and detail rows in one transaction, runs up_sendout_verify,
        /// and copies the stored header, details, cards and customers back into ohead. The result
        /// is returned as a JSON string. The request dictionary is modified in place.
        /// </summary>
        public override object UpdateOrAddCustomerInfo(object objconn, object as_parm)
        {
            xdic ohead = null;
            string Func = string.Empty;
            string CORPID = string.Empty;
            string BRANCH_CORPID = string.Empty;
            string ls_card_purpose = string.Empty;
            string ls_card_id = string.Empty;
            string card_face = string.Empty;
            string ls_book_id = string.Empty;
            string sql = string.Empty;
            string sql121 = string.Empty;
            string sql122 = string.Empty;
            string res = string.Empty;
            string lsBillCard = string.Empty;
            string lsFaceLen = string.Empty;
            string lsBillId = string.Empty;
            string OPERATOR = string.Empty;
            int F_AutiveFaceLen = 0;
            int ai_find = 100;
            object[] lists = null;
            IForestConnection cf = null;
            string lsVipType = string.Empty;
            string lsAgentType = string.Empty;

            StringBuilder sb = new StringBuilder();
            string lsAddIsActive = string.Empty;

            ohead = as_parm as xdic;
            if (ohead == null)
                throw new ServerWarningException("无会员信息传入!");
            // The list must be an object[]; a List<object> yields null here and is rejected.
            lists = ohead["list"] as object[];
            if (lists == null || lists.Length == 0)
                throw new ServerWarningException("无会员信息传入!");
            Func = ForestJson.GetItem(ohead, "Func");
            BRANCH_CORPID = CORPID = corpid;
            BRANCH_CORPID = CORPID = corpid;

            // With no connection passed in, the "puma" module opens a TeroConnection using the
            // CardServerInfo section of iniFile. Any other module opens a default SQLDbConnection.
            // Both use "db" plus corpid.
            if (objconn == null)
            {
                if (NoName.ModuleFileName.ToLower() == "puma")
                {
                    cf = new TeroConnection();
                    cf.Database = "db" + corpid;
                    cf.Certificate = AppSecrect;
                    cf.Open(iniFile, "CardServerInfo");
                }
                else
                {
                    cf = new SQLDbConnection();
                    cf.Database = "db" + corpid;
                    cf.Certificate = AppSecrect;
                    cf.Open();
                }
            }
            else
            {
                cf = objconn as IForestConnection;
            }

            // The using disposes cf even when the caller supplied it.
            using (cf)
            {
                if (Func == "AddtiveVipCardInfo")
                {
                    // The agent type comes from system_config def_agent. When that is empty, it
                    // falls back to the uppercased defaultagent setting of w_auth_issue.
                    sql = string.Format("select message from {0}.system_config where code='def_agent'", cf.Database);
                    lsAgentType = cf.GetString(sql);
                    if (lsAgentType == string.Empty)
                    {
                        sql = string.Format("select message from {0}.window_config where window='w_auth_issue' and code='defaultagent' and operator='SYSTEM'", cf.Database);
                        lsAgentType = cf.GetString(sql).ToUpper();
                    }

                    // The face_len setting is wrapped in commas, so "8,10" becomes ",8,10,". An
                    // empty or blank value defaults to ",8,".
                    sql = string.Format("select concat(',',message,',') from {0}.window_config where `window`='w_bill_make' and code='face_len'", cf.Database);
                    lsFaceLen = cf.GetString(sql);
                    if (lsFaceLen == string.Empty || lsFaceLen == ",,")
                        lsFaceLen = ",8,";
                    // The first numeric entry sets the length of generated faces; ",8,10," gives
                    // 8. If no entry is numeric, int.Parse receives null and throws.
                    string lsAutiveLen = lsFaceLen.Split(',').FirstOrDefault(row => row.Length > 0 && base_function.IsNumber(row));
                    F_AutiveFaceLen = int.Parse(lsAutiveLen);
                    // A LIKE pattern of N underscores matches faces exactly N characters long, and
                    // the REGEXP excludes any face containing a non-digit. Both cards and faces
                    // already on issue bills are searched, so faces reserved on earlier bills are
                    // not handed out again.
                    ls_card_purpose = "".PadRight(F_AutiveFaceLen, '_');
                    sql = string.Format("select max(card_face) as card_face from {0}.vip_cards where card_face like '{1}' and not (card_face REGEXP '[^0-9]')\r\n"
                        + "union all\r\nselect max(card_face) as card_face from {0}.vip_issue_dts where card_face like '{1}' and not (card_face REGEXP '[^0-9]')\r\n",
                        cf.Database, ls_card_purpose);
                    var js = cf.GetSQLJSon(sql);
                    // Both candidates are digit strings of equal length, so the larger string is
                    // also the larger number.
                    string ls_card_face_max = js.Max(row => row.GetString("card_face"));
                    // card_face is still empty at this point, so the fallback is N zeros. With
                    // N=8, the first generated face is "00000001".
                    if (ls_card_face_max == string.Empty)
                        ls_card_face_max = card_face.PadRight(F_AutiveFaceLen, '0');

                    foreach (xdic orow in lists)
                    {
                        card_face = ForestJson.GetItem(orow, "card_face");
                        orow["type"] = "";
                        if (card_face == string.Empty)
                        {
                            // A face is generated only when a row has none. Each one increments
                            // the running maximum, so rows in one list receive consecutive faces.
                            if (F_AutiveFaceLen < 5)
                                throw new ServerWarningException("未正确配置会员卡面长度,暂不能使用此功能!");

                            // Increments and zero-pads the face, so "00000123" becomes "00000124".
                            // A face above long.MaxValue makes long.Parse throw.
                            ls_card_face_max = (long.Parse(ls_card_face_max) + 1).ToString().PadLeft(F_AutiveFaceLen, '0');
                            orow["card_face"] = ls_card_face_max;
                            card_face = ls_card_face_max;

                            orow["type"] = "自动虚拟";
                        }
                        else
                        {
                            // An 11-character face starting with 1 is refused, as the message
                            // says, because it looks like a mobile number.
                            if (card_face.StartsWith("1") && card_face.Length == 11)
                            {
                                throw new ServerWarningException("手机号不能作为卡号使用!");
                            }
                            // Wrapping the length in commas makes the lookup match whole entries.
                            // Length 1 does not match inside ",10,".
                            if (lsFaceLen.IndexOf("," + card_face.Length.ToString() + ",") < 0)
                            {
                                throw new ServerWarningException("卡号长度与系统配置不符!");
                            }
                        }

                        // Generates a card id and book id and retries after 20 ms while any row in
                        // this same list already holds either value. Uniqueness is checked only
                        // within the list, not against the database. The loop has no retry limit.
                        ai_find = 100;
                        while (ai_find > 0)
                        {
                            ls_card_id = Elvatix.VipCard.NewCardId();
                            ls_book_id = Elvatix.VipBook.NewBookNumber();
                            var finds = lists.Cast<xdic>().Where(row =>
                                row.GetString("card_id") == ls_card_id || row.GetString("book_id") == ls_book_id);
                            ai_find = finds.Count();
                            if (ai_find > 0)
                            {
                                System.Threading.Thread.Sleep(20);
                                continue;
                            }
                        }

                        orow["card_id"] = ls_card_id;
                        orow["book_id"] = ls_book_id;
                    }
                }

                lsVipType = ohead.GetString("vip_type");
                if (lsVipType == string.Empty)
                {
                    sql = string.Format("select type from {0}.vip_type order by type asc limit 1", cf.Database);
                    lsVipType = cf.GetString(sql);
                }
                // The bill number is checked only after the operator name is read; an empty number
                // aborts before anything is written.
                lsBillId = cf.GetServerBillid(CORPID, "bill_305");
                string OPER = ForestJson.GetItem(ohead, "name") == string.Empty ? "SYSTEM" : ForestJson.GetItem(ohead, "name");

                if (lsBillId == string.Empty)
                    throw new ServerWarningException("获取票据号失败!");
                if (lsVipType == string.Empty)
                    throw new ServerWarningException("无有效的会员卡类型!");

                // These header values overwrite anything the caller sent. The blank organ_code is
                // filled in by the update statement below.
                ohead["id"] = lsBillId;
                ohead["busdate"] = DateTime.Today;
                ohead["customer_id"] = "自动新建";
                ohead["card_type"] = "03";
                ohead["agent_type"] = lsAgentType;
                ohead["organ"] = sys_config["organ"];
                ohead["operator"] = OPER;
                ohead["recdate"] = DateTime.Now;
                ohead["integral_state"] = "Y";
                ohead["vip_type"] = lsVipType;
                ohead["type"] = Func;
                ohead["bill_type"] = "快速开卡单";
                ohead["organ_code"] = "";
                ohead["billid"] = "";
                ohead["face_start"] = "";
                ohead["face_end"] = "";

                sql = ForestJson.to_sql(ohead, cf.Database + ".vip_issue_ifo", "",
                    "id,busdate,customer_id,card_type,agent_type,operator,recdate,integral_state,vip_type,organ,type,bill_type,organ_code,billid,face_start,face_end", "", ";");
                sb.AppendLine(sql);// 头文件
                // Runs in the same batch right after the header insert, setting organ_code from
                // the MS config row.
                sql = string.Format("update {0}.vip_issue_ifo set organ_code=(select message from {0}.system_config where code='MS') where id='{1}';", cf.Database, lsBillId);
                sb.AppendLine(sql);// 头文件

                // Every detail row gets the bill id, card type "03" and a fresh lowercase GUID in
                // kd. A type that is null is replaced with an empty string.
                foreach (xdic orow in lists)
                {
                    orow["id"] = lsBillId;
                    orow["card_type"] = "03";
                    orow["kd"] = base_function.GenerateGUID().ToLower();
                    orow["type"] = orow["type"] ?? "";
                }
                sql = ForestJson.to_sql(lists, cf.Database + ".vip_issue_dts", "",
                    "id,book_id,card_id,card_face,name,sex,mobile,id_card,card_type,type,kd", "", ";");
                sb.AppendLine(sql);

                // Header, organ update and details commit together. The procedure call that
                // follows runs separately, so if it fails the bill rows stay committed.
                if (!cf.ExecuteSQLTransaction(sb.ToString()))
                    throw cf.ex ?? new Exception(cf.ErrorMessage);

                sql = string.Format("call {0}.up_sendout_verify ('{1}','{2}','{3}')", cf.Database, CORPID, lsBillId,
                    (OPER ?? "").Replace("\\", "\\\\").Replace("'", "''"));
                if (cf.ExecuteSQL(sql) < 0)
                    throw cf.ex ?? new Exception(cf.ErrorMessage);

                sql = string.Format("select * from {0}.vip_issue_ifo where id='{1}'", cf.Database, lsBillId);
                var rs = cf.GetSQLJSon(sql);
                foreach (var rd_item in rs[0])//任何情况下，下行的head必须要有有效的数据行
                {
                    // Columns read from the stored header row replace the matching keys in ohead,
                    // so the reply carries database values.
                    ohead[rd_item.Key] = rd_item.Value;
                }

                sql = string.Format("select * from {0}.vip_issue_dts where id='{1}'", cf.Database, lsBillId);
                ohead["list"] = cf.GetSQLJSon(sql);

                // Reads the cards linked to this bill's detail rows, presumably produced by the
                // procedure.
                sql = string.Format("select * from {0}.vip_cards where card_id in (select card_id from {0}.vip_issue_dts where id='{1}')", cf.Database, lsBillId);
                rs = cf.GetSQLJSon(sql);
                ohead["vip_cards"] = rs;

                // 查询客户信息
                sql = string.Format("select * from {0}.vip_customers where id in (select customer_id from {0}.vip_issue_dts where id='{1}')", cf.Database, lsBillId);
                rs = cf.GetSQLJSon(sql);
                // Customers are attached only when some exist. Otherwise any vip_customers value
                // the caller sent is left unchanged.
                if (rs != null && rs.Count > 0)
                    ohead["vip_customers"] = rs;

                // Returns a JSON string rather than the dictionary itself.
                return global::g.xjson.to_string(ohead);
            }
        }

		/// <summary>
		/// For each row in ohead["list"], looks up the card by face and copies its keys onto the
		/// row. It then inserts or updates the customer and updates the card's customer and dates.
		/// For a "会员办卡" region, it also adds a modification detail row and a zero-amount renewal
		/// bill. All statements run in one transaction at the end.
		/// </summary>
		public override object UpdateCustomerInfo(object objconn, object as_parm)
		{
			xdic ohead = null;
			string Func = string.Empty;
			string lsCorpid = string.Empty;
			string CORPID = string.Empty;
			string depart = string.Empty;
			string sql = string.Empty;
			string res = string.Empty;
			string lsBillCard = string.Empty;
			string lsFaceLen = string.Empty;
			string lsBillId = string.Empty;
			string key = string.Empty;
			object[] lists = null;
			IForestConnection cf = null;
			string lsVipType = string.Empty;

			StringBuilder sb = new StringBuilder();

			ohead = as_parm as xdic;
			if (ohead == null)
				throw new ServerWarningException("无会员信息传入!");
			// As in the issue method, only an object[] list is accepted.
			lists = ohead["list"] as object[];
			if (lists == null || lists.Length == 0)
				throw new ServerWarningException("无会员信息传入!");

			if (objconn == null)
			{
				if (NoName.ModuleFileName.ToLower() == "puma")
				{
					cf = new TeroConnection();
					cf.Certificate = AppSecrect;
					cf.Open(iniFile, "CardServerInfo");
					// On the puma path the database name comes from the CORPID read through this
					// connection. Bill numbers below still use the corpid field.
					sql = "select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
					lsCorpid = cf.GetString(sql);
					cf.Database = "db" + lsCorpid;
				}
				else
				{
					cf = new SQLDbConnection();
					cf.Database = "db" + this.corpid;
					cf.Certificate = AppSecrect;
					cf.Open();
				}
			}
			else
			{
				cf = objconn as IForestConnection;
			}

			using (cf)
			{
				foreach (xdic orow in lists)
				{
					// The face is escaped for backslashes and quotes, and the table name is
					// unqualified, so the lookup uses the connection's current database.
					sql = string.Format("select * from vip_cards where card_face='{0}'",
						Convert.ToString(orow["card_face"]).Replace("\\", "\\\\").Replace("'", "''"));
					var rs = cf.GetSQLJSon(sql);
					// Only the first matching card is used; no match aborts the whole batch before
					// anything is written.
					xdic card = rs.FirstOrDefault();
					if (card == null)
						throw new Exception("会员卡无效!");
					string customer_id = card.GetString("customer_id");
					orow["book_id"] = card["book_id"];
					orow["card_id"] = card["card_id"];
					orow["card_type"] = card["card_type"];
					orow["AGENT_TYPE"] = card["AGENT_TYPE"];
					orow["state"] = card["state"];
					orow["organ"] = card["organ"];

					// A placeholder customer id counts as unbound, so a new customer id is drawn
					// from bill_405 with prefix "QF" and a customer row is inserted. Otherwise
					// only name, mobile and sex of the existing customer are updated.
					if (customer_id == "不记名" || customer_id == string.Empty || customer_id == "自动新建")
					{
						customer_id = cf.GetServerBillid(corpid, "bill_405", "QF");
						orow["id"] = customer_id;
						orow["customer_id"] = customer_id;
						sql = ForestJson.to_sql(orow, "vip_customers", "insert",
							"id,name,id_type,id_card,operator,sex,married,mobile,vip_card,address,recdate", "", ";");
						sb.AppendLine(sql);
					}
					else
					{
						orow["id"] = customer_id;
						orow["customer_id"] = customer_id;
						sql = ForestJson.to_updatesql(orow, "vip_customers", "id",
							"name,mobile,sex", "", ";");
						sb.AppendLine(sql);
					}
					// Values that are not valid date-times are removed from the row, so they are
					// not passed to the card update below.
					if (!base_function.IsDateTime(orow.GetString("startdate")))
						orow.Remove("startdate");//发行完并看没有发行时日、没有激活时日
					if (!base_function.IsDateTime(orow.GetString("enddate")))
						orow.Remove("enddate");
					if (!base_function.IsDateTime(orow.GetString("stopdate")))
						orow.Remove("stopdate");
					// The card row is matched by card_face and receives the customer id, type and
					// any remaining dates.
					sql = ForestJson.to_updatesql(orow, "vip_cards", "card_face", "customer_id,vip_type,startdate,enddate,stopdate", "", ";");
					sb.AppendLine(sql);

					// 如果是线下办理会员卡，要求对代理方进行续期付款

					if (ohead.GetString("region") == "会员办卡")
					{
						// The bill prefix is the last two characters of organ plus "HX"; an organ
						// of "0105" gives "05HX".
						var lsBill = cf.GetServerBillid(corpid, "bill_182", global::g.xapi.right(organ, 2) + "HX");
						if (lsBill == String.Empty)
							throw new ServerWarningException("单据号生成失败");

						orow["corpid"] = ohead["corpid"];
						// The row id is replaced only after the customer statements were built, so
						// those statements keep the customer id.
						orow["id"] = lsBill;
						// 会员信息存储
						sql = ForestJson.to_sql(orow, "vip_modify_chi", "",
							"corpid,id,card_id,card_face,face_new,card_type,agent_type,name,id_type,id_card,vip_type,operator,state,sex,birthday,married,mobile,homephone,workphone,fax,email,postcode,province,city,district,address,job,income,manager,recdate,vip_card,english_name,employer,occupation,agents_name,hobby,qualification,qq,wechatno,openid,organ,depart,remark,kd,tick,stopdate,integral_state,sum_sell");
						sb.AppendLine(sql);

						// 待付款单保存
						var pay = new xdic();
						pay["id"] = lsBill;
						pay["busdate"] = DateTime.Today;
						pay["organ"] = ohead["organ"];
						pay["money"] = 0;
						pay["money_pre"] = 0;
						pay["payment"] = (ohead.GetString("payment") == string.Empty ? "现金" : ohead.GetString("payment"));
						// When the request has no operator, the receid value is recorded as the
						// operator.
						pay["operator"] = ohead.GetString("operator") == string.Empty ? ohead["receid"] : ohead["operator"]; // 开卡员
						pay["verifier"] = ohead["operator"];
						pay["recdate"] = DateTime.Now;
						pay["ver_date"] = DateTime.Now;
						pay["organ_code"] = ohead["organ"];
						pay["remark"] = ohead.GetString("receipt") + "收银机售卡生成";
						pay["bill_type"] = "付费会员续期单";

						pay["corpid"] = corpid;
						pay["vip_type"] = orow["vip_type"];
						sql = ForestJson.to_sql(pay, "vip_modify_fath", "");
						sb.AppendLine(sql);
					}
				}
				// The batch runs only when it holds more than 10 characters.
				if (sb.Length > 10 && !cf.ExecuteSQLTransaction(sb.ToString()))
					throw cf.ex ?? new Exception(cf.ErrorMessage);


				ohead["ReturnCode"] = "OK";
				return global::g.xjson.to_string(ohead);
			}
		}
		/// <summary>
		/// 卡券退货
		/// </summary>
		public override object VipcardRefundment(object __sqlca, object as_parm)
		{
			// Posts a card refund bill. It requires an SQLDbConnection and accepts the request as
			// a dictionary or a JSON string. It writes a cardinput_fath header and cardinput_chi
			// detail rows under a new bill_334 number in one transaction, then runs
			// up_refundment_verify. It returns the header dictionary, not a JSON string.
			xdic head = null;
			string billid = string.Empty;
			SQLDbConnection cf = __sqlca as SQLDbConnection;
			string bill = string.Empty;
			StringBuilder sb = new StringBuilder();
			object[] billInfp = null;

			if (cf == null)
				throw new ServerWarningException("数据库连接");
			if (as_parm is xdic)
			{
				head = as_parm as xdic;
			}
			else if (as_parm is string)
			{
				head = xjson.to_object(as_parm as string) as xdic;
			}
			if (head == null)
				throw new ServerWarningException("无效的请求参数");
			bill = "bill_334";
			billid = cf.GetServerBillid(corpid, bill);
			if (billid == string.Empty)
				throw new ServerWarningException("获取票据号失败!");
			head["id"] = billid;
			head["organ_code"] = sys_config["organ"];
			string sql = ForestJson.to_sql(head, "cardinput_fath", "", "ID,BUSDATE,ORGAN,TYPE,OPERATOR,RECDATE,REMARK,ORGAN_CODE,BILL_TYPE");
			sb.AppendLine(sql);

			// BillInfo may be a single dictionary, a List<object> or an object[]. Any other value
			// leaves billInfp null, and the loop below throws.
			var tmp = head["BillInfo"];
			if (tmp is xdic)
			{
				billInfp = new object[] { tmp };
			}
			else if (tmp is List<object>)
			{
				billInfp = (tmp as List<object>).ToArray();
			}
			else if (tmp is object[])
			{
				billInfp = tmp as object[];
			}

			foreach (var item in billInfp)
			{
				xdic row = item as xdic;
				if (row == null)
					throw new ServerWarningException("无效的请求参数");
				row["id"] = billid;
			}
			sql = ForestJson.to_sql(billInfp, "cardinput_chi", "", "ID,CARD_ID,NATURE,UNIT,OP_MONEY,OP_MONEY_PRE,MONEY_OLD,VIPCASH_OLD,MONEY_PREOLD,ORDERID,REMARK");
			sb.AppendLine(sql);
			if (!cf.ExecuteSQLTransaction(sb.ToString()))
				throw cf.ex;

			// Verification runs as a separate call after the rows commit, so a failing procedure
			// leaves the bill rows in place.
			sql = string.Format("execute up_refundment_verify '{0}','{1}','{2}'", corpid, billid,
				(head.GetString("OPERATOR") ?? "").Replace("\\", "\\\\").Replace("'", "''"));
			if (cf.ExecuteProc(sql) < 0)
				throw cf.ex;
			// The detail list is dropped from the reply, and ReturnCode is the string "true".
			head.Remove("BillInfo");
			head["ReturnCode"] = "true";
			return head;
		}

		/// <summary>
		/// Records pushed coupons. Every row goes to account_wkq. Rows with state 1 are added to
		/// wkq_list and activated, and rows with state -1 have their list entries marked as written
		/// off. The system coupon type WKQ9999 is created first if missing. Everything runs in one
		/// transaction, and the request dictionary is returned without its data.
		/// </summary>
		public override object WkqProcess(object __sqlca, object as_parm)
		{
			string sql = string.Empty;
			string card_face = string.Empty;
			xdic recvObj = null;
			IForestConnection cf = __sqlca as IForestConnection;
			object[] lists = null;
			StringBuilder sb = new StringBuilder();

			string fn = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
			int validDays = 30;

			// data must be an object[] or List<object>. Otherwise lists stays null and the loop
			// below throws.
			recvObj = as_parm as xdic;
			if (recvObj["data"] is object[])
			{
				lists = recvObj["data"] as object[];
			}
			else if (recvObj["data"] is List<object>)
			{
				lists = (recvObj["data"] as List<object>).ToArray();
			}

			if (cf == null)
			{
				if (NoName.ModuleFileName.ToLower() == "puma")
				{
					cf = new TeroConnection();
					cf.Database = "db" + corpid;
					cf.Certificate = AppSecrect;
					cf.Open(fn, "CardServerInfo");
				}
				else
				{
					// On the non-puma path the hc connection is reused when set, and the using
					// below disposes it.
					cf = hc ?? new SQLDbConnection();
					cf.Database = "db" + corpid;
					cf.Certificate = AppSecrect;
					cf.Open();
				}
			}
			using (cf)
			{

				sql = string.Format("select message from {0}.window_config where `window`='w_bill_zjcx' and code='ZJQ_ValiDays'", cf.Database);
				var lsVal = cf.GetString(sql);
				// A numeric ZJQ_ValiDays setting replaces the 30-day default; "45" makes each
				// coupon end 45 days from today.
				if (base_function.IsNumber(lsVal))
					validDays = int.Parse(lsVal);

				foreach (xdic orow in lists)
				{
					// Every row gets card_money equal to its money, and dates running from today
					// to today plus the validity days.
					orow["card_money"] = orow["money"];
					orow["recdate"] = DateTime.Now;
					orow["startdate"] = DateTime.Today;
					orow["enddate"] = DateTime.Today.AddDays(validDays);
				}

				// Creates the WKQ9999 coupon type only when no row with that id exists, so
				// repeated calls are harmless.
				sql = string.Format(
@"insert into {0}.wkq_type(id,name,nature,amount,sum_sell,card_money,rule,startdate,enddate,ver_date,type,state)
	select '{1}','消费中奖券','代金券',999999,0.01,0,'通用',date_format(now(),'%Y-%m-%d'),'2099-12-31',now(),'系统卡券','正常'
		where not exists(select 1 from {0}.wkq_type wkq_type where id='{1}');", cf.Database, "WKQ9999");
				sb.AppendLine(sql);

				sql = ForestJson.to_sql(lists, cf.Database + ".account_wkq", "replace",
					"busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd"
					);
				sb.AppendLine(sql);

				// ==== 产生正常的卡券列表: 根据推送的正负数据，如果是正数就激活的顺序产生折扣券
				var vrows = lists.Where(row => (row as xdic).GetInt32("state") == 1);
				if (vrows != null && vrows.Count() > 0)
				{
					sql = ForestJson.to_sql(vrows, cf.Database + ".wkq_list", "replace",
						"organ,book_id,card_id,card_face,card_type,card_num,card_money,recdate,startdate,enddate,state,remark");
					sb.AppendLine(sql);

					// Builds a quoted, escaped IN list; card numbers A1 and B2 give 'A1','B2'.
					string strval = "'" + string.Join("','", vrows.Select(row =>
						((row as xdic).GetString("card_num") ?? "").Replace("\\", "\\\\").Replace("'", "''"))) + "'";
					sql = string.Format("update {0}.wkq_list set state='正常' where card_num in ({1});", cf.Database, strval);
					sb.AppendLine(sql);

					// 根据规则，从卡券中传送最大值与激活的时间

					sql = string.Format(
@"update {0}.wkq_list inner join {0}.wkq_type wkq_type on wkq_type.id=wkq_list.card_type
						set {0}.wkq_list.startdate=wkq_type.startdate,wkq_list.enddate=wkq_type.enddate
						where {0}.wkq_list.card_num in ({1}) and {0}.wkq_list.card_type<>'WKQ9999';", cf.Database, strval);
					sb.AppendLine(sql);
				}

				// Rows whose state is neither 1 nor -1 are written only to account_wkq.
				vrows = lists.Where(row => (row as xdic).GetInt32("state") == -1);
				if (vrows != null && vrows.Count() > 0)
				{
					// ==== 删除无效的卡券列表: 目前采用id修改的措施
					string strval = "'" + string.Join("','", vrows.Select(row =>
						((row as xdic).GetString("card_num") ?? "").Replace("\\", "\\\\").Replace("'", "''"))) + "'";
					sql = string.Format("update {0}.wkq_list set state='已核销' where card_num in ({1});", cf.Database, strval);
					sb.AppendLine(sql);
				}

				if (!cf.ExecuteSQLTransaction(sb.ToString()))
					throw cf.ex;
			}
			// The data list is removed from the reply, and ReturnCode is set to "OK".
			recvObj.Remove("data");
			recvObj["ReturnCode"] = "OK";
			return recvObj;
		}
	}
}
