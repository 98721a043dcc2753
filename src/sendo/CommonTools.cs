/*
 * Looks up a key in column 0 of a two-column string table and returns the column-1 value of the
 * first match. When nothing matches it returns an empty string. SendOExecute uses it to turn
 * stored codes into display text.
 */
using System;

namespace sendo
{
    /// <summary>
    /// 汎用処理
    /// </summary>
    public class CommonTools
    {
        /// <summary>
        /// 配列から配列値取得
        /// </summary>
        /// <param name="aryArrayList">配列リスト</param>
        /// <param name="strIndexValue">取得キー値</param>
        /// <returns>配列値</returns>
        public static string GetAryListValue(string[,] aryArrayList, string strIndexValue)
        {
            string strReturn = string.Empty;

            for (int i = 0; i < aryArrayList.GetLength(0); i++)
            {
                if (aryArrayList[i, 0].Equals(strIndexValue))
                {
                    strReturn = aryArrayList[i, 1];
                    break;
                }
            }

            return strReturn;
        }
    }
}
