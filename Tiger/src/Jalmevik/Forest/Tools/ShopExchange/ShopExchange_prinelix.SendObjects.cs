/*
 * Exchanges shop data through SQL built as text. GetSendSEObject picks a query by item name and
 * returns the rows changed since a cutoff time. GetPushApplicationDataTime reads the last push
 * time stored for an organ and table, together with the server's current time. UpdataToServer
 * turns each incoming change record and its detail lines into delete and replace statements and
 * runs them all in one transaction. Every value put into query text goes through SqlText first.
 */
namespace Jalmevik.Forest.Tools.ShopExchange
{
    using g;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    public partial class ShopExchange_prinelix : ShopExchange
    {
        /// <summary>
        /// Doubles backslashes and single quotes so a value can sit inside a single-quoted SQL
        /// literal, and passes null through. For example, O'Brien becomes O''Brien.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        public override List<xdic> GetSendSEObject(IForestConnection sc, string item, string lastdate)
        {
            string str = string.Empty;
            List<xdic> list = null;
            // Matching ignores case. An unknown item leaves str empty, so the method returns null
            // rather than an empty list.
            switch (item.ToUpper())
            {
                case "PERSONNEL":
                    // The first half of the UNION ALL takes deletions logged in D_DATADEL for the
                    // personnel table. It pads them with blank or null columns and a fixed state
                    // marker so both halves share one column layout. The second half takes live
                    // rows of the given type.
                    str = string.Format(@"select
	PERSONNEL.CORPID,
	PERSONNEL.CODE,
	'' AS NAME,
	'' AS PASSWORD,
	NULL AS SEX,
	NULL AS ID_TYPE,
	NULL AS ID_CARD,
	NULL AS BIRTHDAY,
	NULL AS FOLK,
	NULL AS APPOINTMENT,
	NULL AS DEPARTMENT,
	NULL AS WORKPHONE,
	NULL AS HOMEPHONE,
	NULL AS MOBILE,
	NULL AS EMAIL,
	NULL AS QQ,
	NULL AS ADDRESS,
	NULL AS INDATE,
	NULL AS OUTDATE,
	'删除' AS STATE,
	(select message from system_config where code='MS') as ORGAN,
	'' REMARK,
	'' as OPERATOR,
	'' as NATURE,
	'' as APPNAME,
	'' as TYPE,
	'' as PUR_GROUP,
	'' as receive_group,
	null as RECDATE,
	PERSONNEL.MODITIME
from D_DATADEL PERSONNEL
WHERE PERSONNEL.TBNAME='personnel' AND PERSONNEL.STATE=1 AND PERSONNEL.MODITIME>='{0}'
UNION ALL
select
	PERSONNEL.CORPID,
	PERSONNEL.CODE,
	PERSONNEL.NAME,
	PERSONNEL.PASSWORD,
	PERSONNEL.SEX,
	PERSONNEL.ID_TYPE,
	PERSONNEL.ID_CARD,
	PERSONNEL.BIRTHDAY,
	PERSONNEL.FOLK,
	PERSONNEL.APPOINTMENT,
	PERSONNEL.DEPARTMENT,
	PERSONNEL.WORKPHONE,
	PERSONNEL.HOMEPHONE,
	PERSONNEL.MOBILE,
	PERSONNEL.EMAIL,
	PERSONNEL.QQ,
	PERSONNEL.ADDRESS,
	PERSONNEL.INDATE,
	PERSONNEL.OUTDATE,
	PERSONNEL.STATE,
	(select message from system_config where code='MS') as ORGAN,
	PERSONNEL.REMARK,
	PERSONNEL.OPERATOR,
	PERSONNEL.NATURE,
	PERSONNEL.APPNAME,
	PERSONNEL.TYPE,
	PERSONNEL.PUR_GROUP,
	ifnull(PERSONNEL.receive_group,'') as receive_group,
	PERSONNEL.RECDATE,
	PERSONNEL.MODITIME
from PERSONNEL
where PERSONNEL.moditime>='{0}' and PERSONNEL.type='用户'", SqlText(lastdate));
                    break;

                case "PROVIDER_PASS":
                    str = string.Format(@"select * from provider_pass where moditime>='{0}'", SqlText(lastdate));
                    break;
                case "SYS_DEVICE":
                    str = string.Format(@"select CORPID,APPNAME,DEVID,DEVFACE,MARK,MODEL,IMEI,PHONE,MAC,IPADDRESS,UserId,UserName,state,remark,moditime,firstregist_time,lastlogin_time,losedate from sys_device where moditime>='{0}'", SqlText(lastdate));
                    break;
            }
            // When str is empty no query runs and list stays null.
            if (str != string.Empty)
            {
                list = sc.GetSQLJSon(str);
            }
            return list;
        }
        public override xdic GetPushApplicationDataTime(IForestConnection sc, xdic rs)
        {
            string str = string.Empty;
            xdic firstJson = null;
            // Only the first matching row is used. nowdate comes from the database clock, not the
            // local one. The method returns null when nothing matches.
            str = string.Format(@"select moditime as lastdate,date_format(now(),'%Y-%m-%d %H:%i:%s') as nowdate from ms_updown where type='PushApplicationData' and depart='{0}' and tbname='{1}' limit 1", SqlText(rs.GetString("organ")), SqlText(rs.GetString("type")));
            List<xdic> list = sc.GetSQLJSon(str);
            if (list != null && list.Count > 0)
            {
                firstJson = list[0];
            }
            return firstJson;
        }
        public override bool UpdataToServer(IForestConnection hc, params object[] obj1)
        {
            string str = string.Empty;
            System.Text.StringBuilder sql = new System.Text.StringBuilder();
            string id = string.Empty;
            bool result = false;
            // The foreach casts each argument to xdic. Null entries and entries without an id are
            // skipped.
            foreach (xdic item in obj1)
            {
                if (item == null)
                {
                    continue;
                }
                id = item.GetString("id");
                if (id == string.Empty)
                {
                    continue;
                }
                // Deletes the existing header and detail rows for this id before writing them
                // again, so a resent record replaces its lines instead of adding duplicates.
                str = string.Format("delete from {0}.datachange_fath where id='{1}';delete from {0}.datachange_chi where id='{1}';", hc.Database, SqlText(id));
                sql.AppendLine(str);
                str = ForestJson.to_sql(item, hc.Database + ".datachange_fath",
                    "replace",
                    "corpid,id,command,billid,organ,depart,export,import,client,parm,remark,operator,recdate");
                sql.AppendLine(str);

                // Detail lines whose amount is not strictly between -9999999 and 9999999, or whose
                // code is empty, are dropped without notice. The query is lazy: it runs again at
                // each later use.
                var chis = (item["detail"] as object[])
                    .Where(row => (row as xdic).GetDecimal("amount") < 9999999 && (row as xdic).GetDecimal("amount") > -9999999 && (row as xdic).GetString("code") != string.Empty);

                // Only lines with at least one non-date field are visited. A line whose dates both
                // parse keeps them even when they are longer than 10 characters.
                var chis1 = chis.Where(row => !(row as xdic).GetString("makedate").IsDateTime() || !(row as xdic).GetString("expiredate").IsDateTime());
                foreach (xdic chi in chis1 ?? new object[] { })
                {
                    if (chi == null)
                    {
                        continue;
                    }

                    // On a visited line, a date that does not parse or is not exactly 10
                    // characters long is removed. For example, a 19-character date-time value is
                    // dropped. The change stays on the shared xdic, so the insert built below
                    // omits it.
                    if (!chi.GetString("makedate").IsDateTime() || chi.GetString("makedate").Length != 10)
                    {
                        chi?.Remove("makedate");
                    }

                    if (!chi.GetString("expiredate").IsDateTime() || chi.GetString("expiredate").Length != 10)
                    {
                        chi?.Remove("expiredate");
                    }
                }
                str = ForestJson.to_sql(chis, hc.Database + ".datachange_chi",
                    "",
                    "id,line_no,code,barcode,amount,costprice,sale_price,makedate,expiredate");
                sql.AppendLine(str);
            }

            // Either every statement for every item commits, or none does.
            result = hc.ExecuteSQLTransaction(sql.ToString());
            if (!result)
            {
                // The failed script is saved under Temp and named after the last non-empty id read
                // in the loop. The connection's own exception is then rethrown, or a new one is
                // built from its error message.
                File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\" + Path.GetFileName(id + ".sql"), sql.ToString(), Encoding.Default);
                throw hc.ex ?? new Exception(hc.ErrorMessage);
            }

            return result;
        }
    }
}
