/*
 * Runs the SendO job end to end against a PostgreSQL database and a mail directory under
 * stubs/run, and checks the mails it leaves there. Each test seeds the tables through Sql, writes
 * an ini file and calls the assembly entry point through Run, then takes the new mail files and
 * reads their headers and body with Find. The tests share the ini file in the output directory,
 * the tables, the temp directory and the mail directory.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using Xunit;

namespace sendo.Tests
{
    /// <summary>
    /// SendO を本物の PostgreSQL と SMTP スタブ (stubs/smtpd.py) に対して動かす。
    /// stubs/setup.sh から実行する。SendO.ini と表を書き換えるため、テストは 1 クラスにまとめて順に実行する。
    /// </summary>
    public class SendOTests
    {
        /// <summary>
        /// Climbs five directories up from the test output directory to reach the repository root,
        /// where src and stubs both sit.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        /// <summary>
        /// Read once when the class loads, so later tests edit copies of this text and never the
        /// file in src.
        /// </summary>
        private static readonly string ShippedIni = File.ReadAllText(Path.Combine(Root, "src/sendo/SendO.ini"));
        private static readonly string MailDir = Path.Combine(Root, "stubs/run/mail");
        private static readonly string TempDir = Path.Combine(AppContext.BaseDirectory, "temp");

        private static Hashtable IniValues()
        {
            Hashtable values = new Hashtable();
            // The whole line is trimmed and then split at the first '=' only, so a value that
            // holds '=' stays whole. Lines without '=' are skipped, and a key that appears again
            // replaces the earlier value.
            foreach (string[] pair in ShippedIni.Split('\n').Select(l => l.Trim().Split('=', 2)).Where(p => p.Length == 2))
            {
                values[pair[0]] = pair[1];
            }
            return values;
        }

        private static void Sql(string sql)
        {
            // Opens a new connection on each call, using the DB value from the shipped ini.
            using (NpgsqlConnection con = new NpgsqlConnection(IniValues()["DB"].ToString()))
            {
                con.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(sql, con))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        private static void Seed(string histories)
        {
            // Truncates all five tables first, so rows left by another test do not leak in. Of the
            // four employees, only 1 and 2 have O_MAIL_SEND=1 and a non-empty address.
            Sql("TRUNCATE MST_EMPLOYEE, MST_GROUP_E, MST_HOTEL_E, MST_EQUIPMENT_E, TBL_HOTEL_HISTORY_O;"
              + "INSERT INTO MST_EMPLOYEE (EMPLOYEE_ID, EMPLOYEE_NAME, MAIL, O_MAIL_SEND) VALUES"
              + " (1, '山田太郎', 'yamada@localhost', 1), (2, '佐藤花子', 'sato@localhost', 1),"
              + " (3, '鈴木一郎', 'suzuki@localhost', 0), (4, '田中次郎', '', 1);"
              + "INSERT INTO MST_GROUP_E (GROUP_ID, GROUP_SHOW) VALUES (1, '東日本群');"
              + "INSERT INTO MST_HOTEL_E (HOTEL_ID, HOTEL_NAME, SHOP_ID, GROUP_ID) VALUES"
              + " (10, 'ホテル東京', 1, 1), (11, 'ホテル大阪', 2, 1), (12, 'ホテル京都', 3, 1), (13, 'ホテル札幌', 99, 1), (14, 'ホテル福岡', 4, 1);"
              + "INSERT INTO MST_EQUIPMENT_E (EQUIPMENT_ID, EQUIPMENT_TYPE, MAKER, MODEL_NUMBER) VALUES (5, 21, 'HUBメーカー', 'HX-100');"
              + "INSERT INTO TBL_HOTEL_HISTORY_O (HOTEL_HISTORY_O_ID, HOTEL_ID, O_DATE, O_CHARGE, O_OBJECT_CODE, O_RESPONSE_CLASS,"
              + " O_COLLECT_RANK, O_PROPOSAL_CODE, O_COMPANION1, O_COMPANION2, O_HUB_USE, O_HUB_PLAN, O_MEMO1, DELETE_FLAG) VALUES " + histories);
        }

        /// <summary>
        /// SendO.ini を書いてプログラムの入口から 1 回実行し、新しく届いたメールのファイルを返す
        /// </summary>
        private static string[] Run(string ini)
        {
            // The job reads this SendO.ini, so every Run call replaces the settings left by the
            // run before.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "SendO.ini"), ini);
            if (Directory.Exists(TempDir))
            {
                // Deleting temp first lets the tests tell whether this run created it.
                Directory.Delete(TempDir, true);
            }
            string[] before = Directory.GetFiles(MailDir);
            typeof(SendMailManager).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            // A file that was already in the mail directory is dropped, so only mail from this run
            // is returned.
            return Directory.GetFiles(MailDir).Except(before).ToArray();
        }

        private static string Find(string mail, string pattern)
        {
            // If the pattern does not match, Groups[1].Value is an empty string, so a missing
            // header makes the later assert fail instead of throwing.
            return Regex.Match(mail, pattern).Groups[1].Value;
        }

        [Fact]
        public void Job_MailsOverdueHotelsAsShiftJisCsvToFlaggedEmployees()
        {
            // Hotel 12 has a row from five days ago, so it is left out. Hotel 14's recent row has
            // DELETE_FLAG 1, so 140 counts as its latest row. Hotel 11 shows its newest row, 111,
            // not 110. Hotel 13 (shop 99) is expected to be absent.
            Seed("(100, 10, '2020-01-02 03:04', 1, 3, 1, 23, 2, 2, 0, 5, 1, E'訪問済み, \"要連絡\"\\n再訪予定', 0),"
               + " (110, 11, '2019-05-01 10:00', 1, 1, 1, 1, 1, 0, 0, NULL, NULL, NULL, 0),"
               + " (111, 11, '2020-02-01 09:30', 2, 7, 3, 99, 99, 0, 3, NULL, NULL, NULL, 0),"
               + " (120, 12, '2020-01-01 00:00', 1, 1, 1, 1, 1, 0, 0, NULL, NULL, NULL, 0),"
               + " (121, 12, now() - interval '5 days', 1, 1, 1, 1, 1, 0, 0, NULL, NULL, NULL, 0),"
               + " (130, 13, '2020-01-01 00:00', 1, 1, 1, 1, 1, 0, 0, NULL, NULL, NULL, 0),"
               + " (140, 14, '2020-03-01 08:00', 1, 1, 1, 1, 1, 0, 0, NULL, NULL, NULL, 0),"
               + " (141, 14, now() - interval '5 days', 1, 1, 1, 1, 1, 0, 0, NULL, NULL, NULL, 1)");

            string[] mails = Run(ShippedIni);

            string mail = File.ReadAllText(Assert.Single(mails));
            // Suzuki (O_MAIL_SEND 0) and Tanaka (empty MAIL) are not recipients. The addresses are
            // sorted because their order in the header is not asserted.
            Assert.Equal(new[] { "sato@localhost", "yamada@localhost" },
                Find(mail, @"X-Envelope-To: ([^\r\n]*)").Split(", ").OrderBy(a => a));
            Assert.Equal("対応履歴30日_Alert_" + DateTime.Now.ToString("yyyyMMdd") + ".csv",
                Encoding.UTF8.GetString(Convert.FromBase64String(Find(mail, @"name=""=\?utf-8\?B\?([^?]*)\?="""))));
            File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "mailed.csv"), Convert.FromBase64String(
                Regex.Replace(Find(mail, @"Content-Disposition: attachment\r?\n\r?\n([A-Za-z0-9+/=\r\n]+)"), @"\s", "")));
            DataTable csv = CSVUtil.readCsv(AppContext.BaseDirectory, "mailed.csv");
            string[][] rows = csv.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v.ToString()).ToArray()).ToArray();

            Assert.Equal(3, rows.Length);
            Assert.Equal(new[] { "ホテルID", "ホテル名", "対応履歴ID", "最終対応日時", "担当名", "群分類", "顧客分類", "対象コード", "対応分類",
                "対応コード", "戦略コード", "同行者１", "同行者２", "対象サービス", "プラン名称", "対応詳細", "顧客の痛点", "顧客要望と営業判断", "次回アクションと期限" },
                csv.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "10", "ホテル東京", "100", "2020/01/02 03:04", "山田太郎", "東日本群", "分類S", "ＧＭ", "商談", "新商品の提案",
                "高価値戦略（3000万超）", "佐藤花子", "なし", "HUBメーカー", "HX-100", "訪問済み, \"要連絡\"\n再訪予定", "", "", "" }, rows[0]);
            Assert.Equal(new[] { "11", "ホテル大阪", "111", "2020/02/01 09:30", "佐藤花子", "東日本群", "分類K", "一般社員", "商談外", "その他",
                "その他", "なし", "鈴木一郎", "", "", "", "", "", "" }, rows[1]);
            Assert.Equal(new[] { "14", "140" }, new[] { rows[2][0], rows[2][2] });
            // Temp must still exist but be empty after a successful run.
            Assert.Empty(Directory.GetFileSystemEntries(TempDir));
        }

        [Fact]
        public void Run_StopsWithoutCsvOrMail_WhenRequiredIniValueIsEmptyOrNothingIsOverdue()
        {
            Seed("(100, 10, '2020-01-02 03:04', 1, 3, 1, 23, 2, 2, 0, 5, 1, NULL, 0)");
            // Multiline mode lets ^ and $ match only the MailFrom line and blank its value.
            Assert.Empty(Run(Regex.Replace(ShippedIni, @"^MailFrom=.*$", "MailFrom=", RegexOptions.Multiline)));
            Assert.False(Directory.Exists(TempDir));

            // Seed truncates first, so only this recent row is left and no hotel is overdue.
            Seed("(100, 10, now() - interval '5 days', 1, 3, 1, 23, 2, 2, 0, 5, 1, NULL, 0)");
            Assert.Empty(Run(ShippedIni));
            Assert.False(Directory.Exists(TempDir));
        }

        [Fact]
        public void SendMail_ReturnsErrorMessage_WhenLoginIsRefused()
        {
            Hashtable param = IniValues();
            param["MailPass"] = "wrong";
            string[] before = Directory.GetFiles(MailDir);

            // On a refused login, the error text comes back as the return value.
            string error = new SendMailManager().SendMail(null, "件名", "本文", null, new[] { "<yamada@localhost>" }, null, param);

            Assert.Equal("メールが送信できない", error);
            Assert.Equal(before, Directory.GetFiles(MailDir));
        }
    }
}
