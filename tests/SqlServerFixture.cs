/*
 * Starts the Python SQL server script on a free port once per test class and kills it on dispose.
 * Tests get a connection string, a factory for apir processes configured with that connection
 * string, and a helper that runs stored procedures and flattens their rows to strings.
 * Construction blocks until the script prints "listening", throwing otherwise, so no test runs
 * before the server accepts connections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Tests
{
  /// <summary>
  /// The SQL Server stand-in, stubs/sqlserver.py, on a free port for the tests of one class.
  /// </summary>
  public class SqlServerFixture : IDisposable
  {
    public readonly int Port = ApirProcess.FreePort();
    readonly Process server;

    public SqlServerFixture()
    {
      var output = new StringBuilder();
      string script = Path.Combine(ApirProcess.Root, "stubs/sqlserver.py");
      // Output is captured so startup can be awaited and shown in the failure message.
      server = ApirProcess.Start("python3", $"\"{script}\" --port {Port}", Path.GetTempPath(), output);
      if (!ApirProcess.WaitFor(output, "listening"))
        throw new Exception("sqlserver.py did not start: " + output);
    }

    public string ConnectionString => $"Server=127.0.0.1,{Port};Database=apir;User Id=sa;Password=pw";

    /// <summary>An apir in a folder whose apir.json points at this server.</summary>
    public ApirProcess Apir(string settings = "")
    {
      var apir = new ApirProcess();
      // settings is spliced right after the ConnectionString property, so a non-empty value must
      // start with a comma.
      apir.Json = $"{{ \"ConnectionString\": \"{ConnectionString}\" {settings} }}";
      return apir;
    }

    /// <summary>Calls a procedure; each row comes back as "name=value;name=value".</summary>
    public List<string> Call(string procedure, params object[] namesAndValues)
    {
      var rows = new List<string>();
      using (var connection = new SqlConnection(ConnectionString))
      {
        connection.Open();
        var command = new SqlCommand(procedure, connection) { CommandType = CommandType.StoredProcedure };
        // Arguments must alternate parameter name and value, stepping two at a time.
        for (int i = 0; i < namesAndValues.Length; i += 2)
          command.Parameters.AddWithValue((string)namesAndValues[i], namesAndValues[i + 1]);
        using (var reader = command.ExecuteReader())
          while (reader.Read())
          {
            var values = new List<string>();
            for (int i = 0; i < reader.FieldCount; i++)
              values.Add(reader.GetName(i) + "=" + reader.GetValue(i));
            rows.Add(string.Join(";", values));
          }
      }
      return rows;
    }

    public virtual void Dispose()
    {
      server.Kill();
    }
  }
}
