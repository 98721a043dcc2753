/*
 * Runs one alert cycle. It loads settings from SendO.ini and fetches each hotel's latest contact
 * record older than 30 days. It writes those records, under a Japanese header row, to a CSV in a
 * per-run temp folder. It then mails the file as a blind-copy attachment to the selected employees
 * and removes the folder. IniValues is the shared state: GetIniValues fills it first, and the
 * database helpers and SendMail read from it. Execute logs any exception instead of letting it
 * escape.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.IO;
using Npgsql;
using log4net;
using System.Data;

namespace sendo
{
    class SendOExecute
    {
        /// <summary>
        /// Holds the settings keyed by ini name. SendMailManager.SendMail receives the whole table
        /// and reads the mail keys itself.
        /// </summary>
        private System.Collections.Hashtable iniValues;

        public System.Collections.Hashtable IniValues
        {
            get { return iniValues; }
            set { iniValues = value; }
        }

        private ILog log = LogManager.GetLogger(typeof(SendOExecute));
        /// <summary>
        /// Base folder for the per-run temp folders; each run adds a timestamped subfolder below
        /// it.
        /// </summary>
        public string TEMP_DIR = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"temp/";

        /// <summary>
        /// 実行する
        /// </summary>
        public void Execute()
        {
            log.Info("Execute start");
            try
            {
                // A missing required setting ends the run here, after it has been logged, with
                // nothing queried or sent.
                if (!GetIniValues())
                {
                    return;
                }
                SendO();
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }
            finally
            {
                log.Info("Execute end");
            }
        }

        /// <summary>
        /// Ini値を取得
        /// </summary>
        /// <returns></returns>
        private bool GetIniValues()
        {
            // A fresh Hashtable on each call keeps Add from throwing on keys loaded earlier.
            IniValues = new Hashtable();
            IniUtil ini = new IniUtil();

            #region DB

            // ini.Read returns an empty string for a blank value, a missing key and a missing file
            // alike, so this one test covers all three.
            string DB = ini.Read("setting", "DB");
            if (String.Empty == DB)
            {
                log.Error("ini value error: DB is empty");
                return false;
            }
            this.IniValues.Add("DB", DB);

            #endregion

            #region CSVFileName

            string CSVFileName = ini.Read("setting", "CSVFileName");
            if (String.Empty == CSVFileName)
            {
                log.Error("ini value error: CSVFileName is empty");
                return false;
            }
            this.IniValues.Add("CSVFileName", CSVFileName);

            #endregion

            #region MailServer

            string MailServer = ini.Read("setting", "MailServer");
            if (String.Empty == MailServer)
            {
                log.Error("ini value error: MailServer is empty");
                return false;
            }
            this.IniValues.Add("MailServer", MailServer);

            #endregion

            #region MailServerPort

            // MailServerPort and MailPass may be empty but are still stored, because SendMail
            // calls ToString on them and would throw on a missing key. An empty port means the
            // SMTP default.
            string MailServerPort = ini.Read("setting", "MailServerPort");
            this.IniValues.Add("MailServerPort", MailServerPort);

            #endregion

            #region MailFrom

            string MailFrom = ini.Read("setting", "MailFrom");
            if (String.Empty == MailFrom)
            {
                log.Error("ini value error: MailFrom is empty");
                return false;
            }
            this.IniValues.Add("MailFrom", MailFrom);

            #endregion

            #region MailFromDisplayName

            string MailFromDisplayName = ini.Read("setting", "MailFromDisplayName");
            if (String.Empty == MailFromDisplayName)
            {
                log.Error("ini value error: MailFromDisplayName is empty");
                return false;
            }
            this.IniValues.Add("MailFromDisplayName", MailFromDisplayName);

            #endregion

            #region MailUser

            string MailUser = ini.Read("setting", "MailUser");
            if (String.Empty == MailUser)
            {
                log.Error("ini value error: MailUser is empty");
                return false;
            }
            this.IniValues.Add("MailUser", MailUser);

            #endregion

            #region MailPass

            string MailPass = ini.Read("setting", "MailPass");
            this.IniValues.Add("MailPass", MailPass);

            #endregion

            return true;
        }

        /// <summary>
        /// ホテル対応履歴情報を取得
        /// </summary>
        private DataTable GetHotelHistoryInfo()
        {
            // Each lookup opens its own connection without a transaction and closes it in finally,
            // even when the query throws.
            DBManager dbMgr = new DBManager();
            try
            {
                dbMgr.OpenConnection(this.IniValues["DB"].ToString());

                SendOBE be = new SendOBE();
                DataTable dt = be.GetHotelHistoryInfo(dbMgr);
                return dt;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                dbMgr.Close();
            }
        }

        /// <summary>
        /// メール送信先情報取得
        /// </summary>
        /// <returns></returns>
        private DataTable GetMailInfo()
        {
            DBManager dbMgr = new DBManager();
            try
            {
                dbMgr.OpenConnection(this.IniValues["DB"].ToString());

                SendOBE be = new SendOBE();
                DataTable dt = be.GetMailInfo(dbMgr);
                return dt;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                dbMgr.Close();
            }
        }

        private void SendO()
        {
            DataTable dtHotelHistoryInfo = GetHotelHistoryInfo();

            // With no overdue hotels, nothing is written or mailed.
            if (dtHotelHistoryInfo.Rows.Count <= 0)
            {
                return;
            }

            // One timestamp names the temp folder to the second, dates the file name by day and
            // dates the mail subject, so runs started in different seconds use separate folders.
            DateTime cDate = DateTime.Now;

            // tempディレクトリ
            string strTempDir = TEMP_DIR + cDate.ToString("yyyyMMddHHmmss") + @"/";

            DataTable dt_csvdata = CreateCSVTable();

            foreach (DataRow row in dtHotelHistoryInfo.Rows)
            {
                DataRow data = dt_csvdata.NewRow();

                data["HOTEL_ID"] = row["HOTEL_ID"];
                data["HOTEL_NAME"] = row["HOTEL_NAME"];
                data["HOTEL_HISTORY_O_ID"] = row["HOTEL_HISTORY_O_ID"];
                data["O_DATE"] = row["O_DATE"];
                data["O_CHARGE_NAME"] = row["O_CHARGE_NAME"];
                data["GROUP_SHOW"] = row["GROUP_SHOW"];
                // Code columns become display text through the CommonArray tables; a code with no
                // match there becomes an empty string.
                data["SHOP_ID"] = CommonTools.GetAryListValue(CommonArray.aryCustomerType, row["SHOP_ID"].ToString());
                data["O_OBJECT_CODE"] = CommonTools.GetAryListValue(CommonArray.aryObjectCode, row["O_OBJECT_CODE"].ToString());
                data["O_RESPONSE_CLASS"] = CommonTools.GetAryListValue(CommonArray.aryResponseClass, row["O_RESPONSE_CLASS"].ToString());
                data["O_COLLECT_RANK"] = CommonTools.GetAryListValue(CommonArray.aryCustomOCode, row["O_COLLECT_RANK"].ToString());
                data["O_PROPOSAL_CODE"] = CommonTools.GetAryListValue(CommonArray.aryProposalOCode, row["O_PROPOSAL_CODE"].ToString());

                // A companion id of 0 is written as "なし". Any other id, including a NULL one whose
                // ToString is empty, copies the joined name, which stays empty in the CSV when no
                // employee matched.
                if (row["O_COMPANION1_ID"].ToString() == "0")
                { data["O_COMPANION1"] = "なし";  }
                else
                {data["O_COMPANION1"] = row["O_COMPANION1"];}

                if (row["O_COMPANION2_ID"].ToString() == "0")
                { data["O_COMPANION2"] = "なし"; }
                else
                { data["O_COMPANION2"] = row["O_COMPANION2"]; }

                data["O_HUB_USE"] = row["O_HUB_USE"];
                data["O_HUB_PLAN"] = row["O_HUB_PLAN"];
                data["O_MEMO1"] = row["O_MEMO1"];
                data["O_MEMO2"] = row["O_MEMO2"];
                data["O_MEMO3"] = row["O_MEMO3"];
                data["O_MEMO4"] = row["O_MEMO4"];

                dt_csvdata.Rows.Add(data);
            }

            // writeCsv writes rows only, so the header goes in as an ordinary row at position 0.
            // The 19 labels fill the columns by index in CreateCSVTable order, so a column added
            // there needs a label in the same slot here.
            DataRow dataHead = dt_csvdata.NewRow();

            int csvColumnIndex = 0;
            dataHead[csvColumnIndex++] = "ホテルID";
            dataHead[csvColumnIndex++] = "ホテル名";
            dataHead[csvColumnIndex++] = "対応履歴ID";
            dataHead[csvColumnIndex++] = "最終対応日時";
            dataHead[csvColumnIndex++] = "担当名";
            dataHead[csvColumnIndex++] = "群分類";
            dataHead[csvColumnIndex++] = "顧客分類";
            dataHead[csvColumnIndex++] = "対象コード";
            dataHead[csvColumnIndex++] = "対応分類";
            dataHead[csvColumnIndex++] = "対応コード";
            dataHead[csvColumnIndex++] = "戦略コード";
            dataHead[csvColumnIndex++] = "同行者１";
            dataHead[csvColumnIndex++] = "同行者２";
            dataHead[csvColumnIndex++] = "対象サービス";
            dataHead[csvColumnIndex++] = "プラン名称";
            dataHead[csvColumnIndex++] = "対応詳細";
            dataHead[csvColumnIndex++] = "顧客の痛点";
            dataHead[csvColumnIndex++] = "顧客要望と営業判断";
            dataHead[csvColumnIndex++] = "次回アクションと期限";
            dt_csvdata.Rows.InsertAt(dataHead, 0);

            //末尾フォルダが存在していない場合は手前もろとも生成される
            if (!Directory.Exists(strTempDir))
            {
                Directory.CreateDirectory(strTempDir);
            }
            // The name is the fixed prefix, then the run date as eight yyyyMMdd digits, then .csv.
            String strCSV = "対応履歴30日_Alert_" + cDate.ToString("yyyyMMdd") + ".csv";
            CSVUtil.writeCsv(dt_csvdata, strCSV, strTempDir);

            // メール送信
            DataTable dt_mail = this.GetMailInfo();
            if (dt_mail.Rows.Count <= 0)
            {
                return;
            }

            SendMailManager mailMgr = new SendMailManager();
            String[] strMailTo = MailAddressTableToArray(dt_mail);

            StringBuilder sb = new StringBuilder();
            sb.Append(cDate.ToString("yyyy年MM月dd日") + "　対応履歴30日アラート");
            StringBuilder sbMailBody = new StringBuilder();
            sbMailBody.Append(cDate.ToString("yyyy年MM月dd日") + "　対応履歴30日アラート");

            String[] strAttach = new string[1];
            strAttach[0] = strTempDir + strCSV;

            // Recipients go in the BCC list with To and CC left null, so no recipient sees the
            // others. Subject and body carry the same dated text.
            mailMgr.SendMail(null, sb.ToString(), sbMailBody.ToString(), null, strMailTo, strAttach, this.IniValues);

                 // フォルダ削除
            if (Directory.Exists(strTempDir))
            { deleteFolder(strTempDir); }
        }

        /// <summary>
        /// 作成テーブル
        /// </summary>
        /// <returns></returns>
        private DataTable CreateCSVTable()
        {
            // Every column is a string, so header labels and looked-up texts fit in any column.
            // The order here is the CSV column order.
            DataTable dt_csvdata = new DataTable();
            dt_csvdata.Columns.Add("HOTEL_ID", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("HOTEL_NAME", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("HOTEL_HISTORY_O_ID", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_DATE", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_CHARGE_NAME", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("GROUP_SHOW", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("SHOP_ID", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_OBJECT_CODE", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_RESPONSE_CLASS", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_COLLECT_RANK", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_PROPOSAL_CODE", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_COMPANION1", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_COMPANION2", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_HUB_USE", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_HUB_PLAN", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_MEMO1", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_MEMO2", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_MEMO3", Type.GetType("System.String"));
            dt_csvdata.Columns.Add("O_MEMO4", Type.GetType("System.String"));

            return dt_csvdata;
        }

        //フォルダー内のファイルとフォルダー自体の削除を行うメソッド
        private void deleteFolder(String dir)
        {
            try
            {

                //フォルダ内の全ファイルを削除
                foreach (string elem in Directory.GetFileSystemEntries(dir))
                {
                    // Only plain files are removed. A remaining subfolder would make the
                    // non-recursive Directory.Delete below throw, which is logged and leaves the
                    // folder in place.
                    if (File.Exists(elem))
                    {
                        //ファイルを削除
                        FileInfo fileInfo = new FileInfo(elem);
                        // A read-only file cannot be deleted, so its attributes are reset to
                        // Normal first. The test looks for "ReadOnly" in the text of the attribute
                        // flags.
                        if (fileInfo.Attributes.ToString().IndexOf("ReadOnly") != -1)
                        {
                            ///ファイルの属性を削除
                            fileInfo.Attributes = FileAttributes.Normal;
                        }
                        File.Delete(elem);
                    }
                }
                ///ディレクトリを削除
                Directory.Delete(dir);
            }
            catch (Exception ex)
            {
                // Cleanup errors are logged and not rethrown, so the run still ends normally.
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
            }
        }

        /// <summary>
        /// メールアドレステーブルをString配列に変換
        /// </summary>
        /// <param name="dtAddress"></param>
        /// <returns></returns>
        private String[] MailAddressTableToArray(DataTable dtAddress)
        {
            // Each address in column 0 is wrapped in angle brackets, so x becomes <x>. An empty
            // value becomes "<>", which SendMail skips.
            String[] recipient = new String[dtAddress.Rows.Count];
            for (Int32 i = 0; i < recipient.Length; i++)
            {
                StringBuilder recipientAddress = new StringBuilder();
                recipientAddress.Append("<");
                recipientAddress.Append(dtAddress.Rows[i][0].ToString());
                recipientAddress.Append(">");
                recipient[i] = recipientAddress.ToString();
            }
            return recipient;
        }
    }
}
