/*
 * Streams the rows of one SQL query as dictionaries mapping column name to text, for use in
 * foreach. GetEnumerator is an iterator, so the command runs only when enumeration starts, and
 * again on each new foreach. The reader stays open on the given connection until the loop ends or
 * is left, and the connection must already be open.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Collections;

namespace GardeTix
{
    public class EvnovexMysqlEach
    {
        MySqlConnection DbConn;
        String Sql;
        /// <summary>
        /// Set on every row, so it holds the column count of the query and stays 0 until the first
        /// row is read.
        /// </summary>
        public long NowColsCount = 0;

        public EvnovexMysqlEach(MySqlConnection myConn, String sql)
        {            
            Sql = sql;
            DbConn = myConn;
        }

        /// <summary>
        /// foreach finds this public GetEnumerator by pattern, although the class implements no
        /// enumerable interface, so LINQ methods cannot be applied to it directly.
        /// </summary>
        public IEnumerator<Dictionary<String, String>> GetEnumerator()
        {
            using (MySqlCommand cmd = new MySqlCommand(Sql, DbConn))
            using (MySqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    Dictionary<String, String> arr = new Dictionary<string, string>();
                    NowColsCount = reader.FieldCount;
                    for (int i = 0; i < NowColsCount; i++)
                    {
                        var field = reader.GetName(i);
                        // A database NULL arrives as DBNull rather than null, and becomes ""
                        // through DBNull's empty ToString.
                        var v = (reader.GetValue(i) == null) ? ("") : (reader.GetValue(i).ToString());
                        // Where two columns share a name, such as in a join without aliases,
                        // the first one is kept.
                        arr.TryAdd(field, v);
                    }
                    yield return arr;
                }
            }
        }


    }
}
