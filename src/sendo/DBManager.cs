/*
 * Wraps one Npgsql connection and an optional transaction. OpenConnection must run first, and
 * OpenTransaction may follow. DoSearch and DoNonQuery attach each command to that transaction, or
 * to none while it is null. Commit and Rollback need OpenTransaction to have run. Close ends the
 * connection and ignores any error.
 */
using System;
using System.Linq;
using System.Data;
using Npgsql;

namespace sendo
{
    /// <summary>
    /// DB処理マネージャ
    /// </summary>
    class DBManager
    {
        private NpgsqlConnection _con;
        private NpgsqlCommand _command;
        private NpgsqlTransaction _trans;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DBManager()
        {
        }

        /// <summary>
        /// コネクション接続
        /// </summary>
        /// <param name="connectionDB">接続情報</param>
        public void OpenConnection(string connectionDB)
        {
            _con = new NpgsqlConnection(connectionDB);
            _con.Open();
        }

        /// <summary>
        /// トランザクションの開始
        /// </summary>
        public void OpenTransaction()
        {
            // Under serializable isolation, a concurrent transaction that would conflict fails
            // with an error at a statement or at commit, instead of interleaving.
            _trans = _con.BeginTransaction(IsolationLevel.Serializable);
        }

        /// <summary>
        /// SELECTの実行
        /// </summary>
        /// <param name="sql">SQL文</param>
        /// <returns>SELECT結果</returns>
        public DataTable DoSearch(string sql)
        {
            DataTable dt = null;

            try
            {
                // _command is one shared field that each call replaces and then disposes in
                // finally, so calls on one instance must not overlap.
                _command = _con.CreateCommand();
                // The timeout is in seconds, so a query may run up to 15 minutes before Npgsql
                // cancels it.
                _command.CommandTimeout = 900;
                _command.CommandType = CommandType.Text;
                _command.Transaction = _trans;

                _command.CommandText = sql;
                NpgsqlDataAdapter adapter = new NpgsqlDataAdapter();
                adapter.SelectCommand = _command;
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                if (ds.Tables.Count > 0)
                {
                    // Only the first result set is kept, and it is returned as a copy. The result
                    // is null when the SQL produced no table.
                    dt = ds.Tables[0].Copy();
                }

                return dt;
            }
            catch (System.Data.SqlClient.SqlException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (_command != null)
                {
                    _command.Dispose();
                }
            }
        }

        /// <summary>
        /// INSERT・UPDATE・DELETEの実行
        /// </summary>
        /// <param name="sql">SQL文</param>
        /// <returns>実行結果</returns>
        public int DoNonQuery(string sql)
        {
            int intRes = 0;

            try
            {
                _command = _con.CreateCommand();
                _command.CommandTimeout = 900;
                _command.CommandType = CommandType.Text;
                _command.Transaction = _trans;

                _command.CommandText = sql;
                // For a statement containing "RETURNING ", the result is the first column of the
                // first returned row as an int, such as a generated id; Convert.ToInt32 gives 0
                // for null. Other statements return the affected row count.
                if (sql.Contains("RETURNING "))
                {
                    intRes = Convert.ToInt32(_command.ExecuteScalar());
                }
                else
                {
                    intRes = _command.ExecuteNonQuery();
                }

                return intRes;
            }
            catch (System.Data.SqlClient.SqlException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (_command != null)
                {
                    _command.Dispose();
                }
            }
        }

        /// <summary>
        /// ロールバック処理
        /// </summary>
        public void Rollback()
        {
            _trans.Rollback();
        }

        /// <summary>
        /// コミット処理
        /// </summary>
        public void Commit()
        {
            _trans.Commit();
        }

        /// <summary>
        /// DBクローズ
        /// </summary>
        public void Close()
        {
            // Errors from closing are swallowed. That includes the NullReferenceException raised
            // when OpenConnection never ran.
            try
            {
                _con.Close();
                _con.Dispose();
            }
            catch
            {
            }
        }
    } 
}
