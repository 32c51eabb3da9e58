/*
 * Runs one parameterized MySQL statement per call on a new connection built from the
 * MySQLConnectionStr configuration entry. Callers supply a parameter setter and an optional row
 * callback that returns false to stop reading early. They can also supply an optional post-step
 * that receives the executed command, for example to read LastInsertedId.
 */
using System;
using System.Configuration;
using MySql.Data.MySqlClient;

namespace GARVIDEX.TSV.DatabaseComponents {
  public class Helpers {
    private static readonly string _tsvDbCnstr = ConfigurationManager.ConnectionStrings["MySQLConnectionStr"].ConnectionString;
    public static int Query(string query, Action<MySqlParameterCollection> setParams, Func<MySqlDataReader, bool> processRows = null, Action<MySqlCommand> postProcess = null) {
      var numRowsAffected = 0;
      using (var conn = new MySqlConnection(_tsvDbCnstr)) {
        using (var cmd = conn.CreateCommand()) {
          conn.Open();
          cmd.CommandText = query;

          if (setParams != null)
            setParams(cmd.Parameters);
          cmd.Prepare();

          // Without a row callback the statement runs as a non-query, and its affected-row count
          // is returned.
          if (processRows == null)
            numRowsAffected = cmd.ExecuteNonQuery();
          else {
            using (var row = cmd.ExecuteReader()) {
              while (row.Read()) {
                if (!processRows(row))
                  break;
              }
              row.Close();
              // RecordsAffected is read after Close, once the reader has finished with the
              // statement.
              numRowsAffected = row.RecordsAffected;
            }
          }

          if (postProcess != null) {
            // Runs before the connection is disposed, so the callback can still read command state
            // such as the last inserted ID.
            postProcess(cmd);
          }
        }
      }

      return numRowsAffected;
    }
  }
}
