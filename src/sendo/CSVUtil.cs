/*
 * Reads and writes Shift_JIS CSV files through DataTable. readCsv turns the first logical line
 * into column names and each later line into a row, using CsvSplit so quoted commas stay inside a
 * field. writeCsv quotes every value through CsvFormat and writes rows only, so a caller that
 * wants a header must add it as the first data row. Both methods join folder and file name by
 * plain concatenation, so the folder argument must end with a separator.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Text;
using log4net;

namespace sendo
{
    class CSVUtil
    {
        private static ILog log = LogManager.GetLogger(typeof(CSVUtil));

        /// <summary>
        /// csv読み込み
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <param name="fileName">ファイル名</param>
        /// <returns></returns>
        public static DataTable readCsv(string path, string fileName)
        {
            //csv読込用フォーマット作成
            DataTable dt = new DataTable();
            FileStream fs = null;
            StreamReader sr = null;
            string fileFullName = path + fileName;
            string lineData = null;
            string[] csv_head = null;
            Boolean isTitleRow = true;

            try
            {
                fs = new System.IO.FileStream(fileFullName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                sr = new System.IO.StreamReader(fs, System.Text.Encoding.GetEncoding("shift_jis"));

                while ((lineData = sr.ReadLine()) != null)
                {
                    // ""でくくった項目の中の改行は次の行とつなげる
                    while (lineData.Split('"').Length % 2 == 0 && sr.Peek() >= 0)
                    {
                        lineData += "\n" + sr.ReadLine();
                    }

                    if (isTitleRow)
                    {
                        // The first logical line fixes the column set. A repeated header name
                        // makes Columns.Add throw, and the catch below turns that into a null
                        // result.
                        csv_head = CsvSplit(lineData); // ""でくくった項目の’,’では分けない

                        for (int i = 0; i < csv_head.Length; i++)
                        {
                            DataColumn dc = new DataColumn(csv_head[i]);
                            dt.Columns.Add(dc);
                        }

                        isTitleRow = false;
                    }
                    else
                    {
                        string[] csv_data = CsvSplit(lineData);
                        DataRow dr = dt.NewRow();// 行を準備

                        // Fields are placed by position. A shorter row leaves the remaining
                        // columns DBNull. A row with more fields than there are columns throws,
                        // and the whole read then returns null.
                        for (int i = 0; i < csv_data.Length; i++)
                        {
                            dr[i] = csv_data[i];
                        }
                        dt.Rows.Add(dr);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file, is logged and reported as null instead of
                // thrown, so callers must check for null. The finally block still closes both
                // streams.
                log.Error(ex.Message);
                log.Error(ex.StackTrace);
                return null;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }

            return dt;
        }

        public static void writeCsv(DataTable dt, String fileName, String path)
        {
            FileStream fs = null;
            StreamWriter sw = null;

            // Unlike readCsv, failures here are not caught; they reach the caller after the
            // finally block closes the streams.
            try
            {
                String fullFilename = path + fileName;
                FileInfo targetFileInfo = new FileInfo(fullFilename);
                //ファイル末尾のフォルダが存在していない場合は手前もろとも生成してくれる。
                if (!targetFileInfo.Directory.Exists)
                {
                    targetFileInfo.Directory.Create();
                }
                //ファイルストリームの作成
                fs = new FileStream(fullFilename, FileMode.Create, FileAccess.Write);
                sw = new StreamWriter(fs, Encoding.GetEncoding("shift_jis"));
                string record = "";

                int cntCol = dt.Columns.Count; //列数
                int cntRow = dt.Rows.Count;    //行数

                for (int i = 0; i < cntRow; i++)
                {
                    record = "";
                    for (int j = 0; j < cntCol; j++)
                    {
                        //CSVファイルに書く時に文字列を""でくくるようにする
                        string result = dt.Rows[i][j].ToString();
                        // Every value is quoted and its inner quotes doubled, so a"b is written as
                        // "a""b". DBNull becomes "" because its ToString is empty.
                        result = String.Format( @"""{0}""" , CsvFormat(result));
                        
                        //区切りの，を追加
                        record += result;
                        if (j < cntCol - 1)
                            record += ",";
                    }

                    // Records end with a bare "\n". readCsv can read them back, since ReadLine
                    // accepts either line ending.
                    sw.Write(record);
                    //改行
                    sw.Write("\n");
                }
            }
            finally
            {
                if(sw!=null)
                {
                    sw.Close();
                }
                if(fs!=null)
                {
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// CSV形式の文字列にエスケープする
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string CsvFormat(string str)
        {
            //"を""とする
            str = str.Replace("\"", "\"\"");

            return str;
        }

        /// <summary>
        /// CSV形式の1行を項目に分ける（""でくくった項目の,と""を戻す）
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public static string[] CsvSplit(string line)
        {
            List<string> items = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool inQuote = false;

            // Scans one character at a time with a quote flag. A doubled quote inside quotes
            // yields one '"', a lone quote toggles the flag and is dropped, and a comma splits
            // only outside quotes. For example, a,"b,""c""",d gives a, then b,"c", then d. The
            // last field is added after the loop, so an empty line gives one empty item.
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"' && inQuote && i + 1 < line.Length && line[i + 1] == '"')
                {
                    //""を"とする
                    sb.Append('"');
                    i++;
                }
                else if (line[i] == '"')
                {
                    inQuote = !inQuote;
                }
                else if (line[i] == ',' && !inQuote)
                {
                    items.Add(sb.ToString());
                    sb.Clear();
                }
                else
                {
                    sb.Append(line[i]);
                }
            }
            items.Add(sb.ToString());

            return items.ToArray();
        }
    }
}
