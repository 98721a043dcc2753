/*
 * Builds and runs the two SELECT statements of the alert job on a DBManager that the caller has
 * opened. GetMailInfo lists the addresses to mail. GetHotelHistoryInfo picks each hotel's latest
 * contact record and keeps it only when it is more than 30 days old. On failure each method logs
 * the SQL text and rethrows, leaving connection handling to the caller.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using log4net;

namespace sendo
{
    class SendOBE
    {
        private ILog log = LogManager.GetLogger(typeof(SendOBE));

        /// <summary>
        /// 送信先情報取得
        /// </summary>
        /// <returns></returns>
        public DataTable GetMailInfo(DBManager con)
        {
            DataTable dtReturn = null;
            StringBuilder sb = new StringBuilder();
            
            try
            {
                // Returns a single MAIL column, which MailAddressTableToArray reads by position.
                // NULL addresses are excluded, but an empty string is not.
                sb.Append("SELECT MAIL ");
                sb.Append("  FROM MST_EMPLOYEE ");
                sb.Append(" WHERE DELETE_FLAG = 0 ");
                sb.Append("   AND STATUS = 1 ");
                sb.Append("   AND O_MAIL_SEND = 1 ");
                sb.Append("   AND MAIL IS NOT NULL");

                dtReturn = con.DoSearch(sb.ToString());
            }
            catch (Exception)
            {
                log.Error("GetAlertOMailInfo error");
                log.Error(sb.ToString());
                throw;
            }

            return dtReturn;
        }

        /// <summary>
        /// ホテル対応履歴情報の取得処理
        /// </summary>
        /// <param name="con"></param>
        /// <returns></returns>
        public System.Data.DataTable GetHotelHistoryInfo(DBManager con)
        {
            DataTable dtReturn = null;
            StringBuilder sb = new StringBuilder();

            try
            {
                // Column aliases are unquoted, so PostgreSQL returns them in lower case. The
                // caller reads them by upper-case names, which works because DataTable column
                // lookup by name falls back to ignoring case.
                sb.Append("SELECT  THHO.HOTEL_HISTORY_O_ID, ");
                sb.Append("        THHO.HOTEL_ID, ");
                sb.Append("        MHT.HOTEL_NAME,  ");
                // O_DATE is returned as text in YYYY/MM/DD HH24:MI form for the CSV. The WHERE
                // clause below still tests the raw timestamp through THHO.O_DATE.
                sb.Append("        TO_CHAR(THHO.O_DATE, 'YYYY/MM/DD HH24:MI') AS O_DATE,  ");
                sb.Append("        ME.EMPLOYEE_NAME AS O_CHARGE_NAME,  ");
                sb.Append("        MHT.SHOP_ID, ");
                sb.Append("        MG.GROUP_SHOW, ");
                sb.Append("        THHO.O_OBJECT_CODE, ");
                sb.Append("        THHO.O_RESPONSE_CLASS, ");
                sb.Append("        THHO.O_COLLECT_RANK, ");
                sb.Append("        THHO.O_PROPOSAL_CODE, ");
                sb.Append("        ME_C1.EMPLOYEE_NAME AS O_COMPANION1,  ");
                sb.Append("        ME_C2.EMPLOYEE_NAME AS O_COMPANION2,  ");
                // The raw companion ids come back next to the joined names, so the caller can tell
                // id 0 apart from an id that matched no employee.
                sb.Append("        THHO.O_COMPANION1 AS O_COMPANION1_ID,  ");
                sb.Append("        THHO.O_COMPANION2 AS O_COMPANION2_ID,  ");
                sb.Append("        THHO.O_OPPOSITE, ");
                sb.Append("        THHO.O_METHOD,  ");
                sb.Append("        MEE.MAKER AS O_HUB_USE, ");
                // The plan text comes from the same equipment row joined through O_HUB_USE, and it
                // is shown only when O_HUB_PLAN is not null.
                sb.Append("        (CASE WHEN THHO.O_HUB_PLAN IS NOT NULL THEN MEE.MODEL_NUMBER END) AS O_HUB_PLAN, ");
                sb.Append("        THHO.O_MEMO1, ");
                sb.Append("        THHO.O_MEMO2, ");
                sb.Append("        THHO.O_MEMO3, ");
                sb.Append("        THHO.O_MEMO4 ");
                sb.Append("  FROM  ( SELECT * ");
                // ROW_NUMBER numbers each hotel's non-deleted records from the newest O_DATE,
                // putting the higher id first on equal dates. PART = 1 then keeps exactly one
                // latest record per hotel.
                sb.Append("            FROM  ( SELECT ROW_NUMBER()  ");
                sb.Append("                      OVER ( PARTITION BY HOTEL_ID ");
                sb.Append("                                 ORDER BY O_DATE DESC, ");
                sb.Append("                                          HOTEL_HISTORY_O_ID DESC) AS PART,  ");
                sb.Append("                           HOTEL_ID,  ");
                sb.Append("                           HOTEL_HISTORY_O_ID,  ");
                sb.Append("                           O_DATE,  ");
                sb.Append("                           O_CHARGE,  ");
                sb.Append("                           O_OBJECT_CODE,  ");
                sb.Append("                           O_RESPONSE_CLASS,  ");
                sb.Append("                           O_COLLECT_RANK,  ");
                sb.Append("                           O_PROPOSAL_CODE,  ");
                sb.Append("                           O_COMPANION1,  ");
                sb.Append("                           O_COMPANION2,  ");
                sb.Append("                           O_OPPOSITE,  ");
                sb.Append("                           O_METHOD,  ");
                sb.Append("                           O_HUB_USE,  ");
                sb.Append("                           O_HUB_PLAN,  ");
                sb.Append("                           O_MEMO1, ");
                sb.Append("                           O_MEMO2, ");
                sb.Append("                           O_MEMO3, ");
                sb.Append("                           O_MEMO4 ");
                sb.Append("                      FROM TBL_HOTEL_HISTORY_O ");
                sb.Append("                     WHERE DELETE_FLAG = 0 ) AS OBJ_TBL  ");
                sb.Append("           WHERE OBJ_TBL.PART = 1 ) THHO ");
                sb.Append("  LEFT  JOIN MST_HOTEL_E MHT ON MHT.HOTEL_ID = THHO.HOTEL_ID AND MHT.DELETE_FLAG = 0 ");
                sb.Append("  LEFT  JOIN MST_EMPLOYEE ME ON ME.EMPLOYEE_ID = THHO.O_CHARGE AND ME.DELETE_FLAG = 0 ");
                sb.Append("  LEFT  JOIN MST_EMPLOYEE ME_C1 ON ME_C1.EMPLOYEE_ID = THHO.O_COMPANION1 AND ME_C1.DELETE_FLAG = 0 ");
                sb.Append("  LEFT  JOIN MST_EMPLOYEE ME_C2 ON ME_C2.EMPLOYEE_ID = THHO.O_COMPANION2 AND ME_C2.DELETE_FLAG = 0 ");
                sb.Append("  LEFT JOIN MST_GROUP_E MG ON MG.GROUP_ID = MHT.GROUP_ID AND MG.DELETE_FLAG = 0 ");
                sb.Append("  LEFT JOIN MST_EQUIPMENT_E MEE ON MEE.DELETE_FLAG = 0 AND MEE.EQUIPMENT_TYPE =21 AND MEE.EQUIPMENT_ID = THHO.O_HUB_USE ");
                // Requiring MHT.SHOP_ID to be non-null drops hotels without a non-deleted
                // MST_HOTEL_E row, so that LEFT JOIN acts as an inner join. Shop 99 is also
                // excluded.
                sb.Append(" WHERE  MHT.SHOP_ID IS NOT NULL ");
                sb.Append("   AND  MHT.SHOP_ID <> 99 ");
                // DATE_PART takes the day field of the interval. For example, 31 days 2 hours
                // gives 31 and is kept, while 30 days 23 hours gives 30 and is dropped.
                sb.Append("   AND  DATE_PART('day', NOW() - THHO.O_DATE) > 30 ");
                sb.Append(" ORDER  BY THHO.HOTEL_ID ");

                dtReturn = con.DoSearch(sb.ToString());
            }
            catch (Exception)
            {
                log.Error("GetHotelAlertOHistoryInfo error");
                log.Error(sb.ToString());
                throw;
            }

            return dtReturn;
        }
    }
}
