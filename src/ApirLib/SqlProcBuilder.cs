/*
 * Runs one SQL batch, discarding any results, on its own connection, which is closed when done.
 */
using System.Data.SqlClient;

namespace ApirLib
{
  public static class SqlProcBuilder
  {
    /// <summary>
    /// Runs one batch.
    /// </summary>
    public static void Exec(string connectionString, string sql)
    {
      using (var connection = new SqlConnection(connectionString))
      {
        connection.Open();
        new SqlCommand(sql, connection).ExecuteNonQuery();
      }
    }
  }
}
