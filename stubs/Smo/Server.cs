// Stand-in for SMO's Server and ServerConnection (Microsoft.SqlServer.SqlManagementObjects needs
// packages not served here): runs a script batch by batch, split on GO lines, on the given
// SqlConnection.
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.SqlServer.Management.Common
{
  public class ServerConnection
  {
    public ServerConnection(SqlConnection connection)
    {
      SqlConnection = connection;
    }

    public SqlConnection SqlConnection { get; }

    public int ExecuteNonQuery(string sql)
    {
      if (SqlConnection.State != ConnectionState.Open)
        SqlConnection.Open();
      return Regex.Split(sql, @"^\s*GO\s*(?:--.*)?$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
        .Where(batch => batch.Trim().Length > 0)
        .Sum(batch => new SqlCommand(batch, SqlConnection).ExecuteNonQuery());
    }
  }
}

namespace Microsoft.SqlServer.Management.Smo
{
  using Microsoft.SqlServer.Management.Common;

  public class Server
  {
    public Server(ServerConnection connection)
    {
      ConnectionContext = connection;
    }

    public ServerConnection ConnectionContext { get; }
  }
}
