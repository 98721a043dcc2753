/*
 * Reads and writes keys in SendO.ini under the application base folder, using the Win32
 * private-profile functions, so it needs kernel32. Read returns a trimmed value, or an empty
 * string when the file, section or key is missing.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using log4net;

namespace sendo
{
    /// <summary>
    /// iniファイルの読み書きクラス
    /// </summary>
    class IniUtil
    {
        private ILog log = LogManager.GetLogger(typeof(IniUtil));
        // ini作成
        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern long WritePrivateProfileString
            (string section
           , string key
           , string val
           , string filePath);

        // ini読み込み
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString
            (string section
           , string key
           , string def
           , StringBuilder retVal
           , int size
           , string filePath);

        /// <summary>
        /// iniファイルパス
        /// </summary>
        private string iniFile = String.Empty;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public IniUtil()
        {
            this.iniFile = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + @"/SendO.ini";
        }

        /// <summary>
        /// 書込み
        /// </summary>
        /// <param name="Section">セクション</param>
        /// <param name="Key">キー</param>
        /// <param name="Value">値</param>
        public void Write(string Section, string Key, string Value)
        {
            // WritePrivateProfileString creates the file, section and key as needed; its result is
            // not checked.
            WritePrivateProfileString(Section, Key, Value, this.iniFile);
        }

        /// <summary>
        /// 読込み
        /// </summary>
        /// <param name="Section">セクション</param>
        /// <param name="Key">キー</param>
        /// <returns>値</returns>
        public string Read(string Section, string Key)
        {
            StringBuilder sb = new StringBuilder(1024);
            if (System.IO.File.Exists(this.iniFile))
            {
                // The buffer holds at most 1023 characters plus a terminator, so longer values
                // come back cut short.
                GetPrivateProfileString(Section, Key, "", sb, 1024, this.iniFile);
            }

            return sb.ToString().Trim();
        }
    }
}
