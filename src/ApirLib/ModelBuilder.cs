/*
 * Reads SQL Server metadata into the models the generators use. ConstructModel groups procedures
 * named API_<resource>_<verb> into resources with their parameters. ConstructTableModel reads a
 * table's columns with identity and primary-key flags. RetrieveApiSource returns the API
 * procedures' text as a script. Each method opens its own connection through Query.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ApirLib
{
  /// <summary>
  /// Reads the API procedures and the tables of a database from its INFORMATION_SCHEMA views.
  /// </summary>
  public static class ModelBuilder
  {
    /// <summary>
    /// Opens the connection itself, so it must be passed closed; the callers' using blocks dispose
    /// the reader and then the connection. Values go in as parameters, not into the SQL text.
    /// </summary>
    static SqlDataReader Query(SqlConnection connection, string sql, params (string name, object value)[] parameters)
    {
      connection.Open();
      var command = new SqlCommand(sql, connection);
      foreach (var (name, value) in parameters)
        command.Parameters.AddWithValue(name, value);
      return command.ExecuteReader();
    }

    public static Model ConstructModel(string connectionString)
    {
      var model = new Model();
      using (var connection = new SqlConnection(connectionString))
      using (var reader = Query(connection,
        "SELECT r.ROUTINE_NAME, p.PARAMETER_NAME, p.DATA_TYPE, p.CHARACTER_MAXIMUM_LENGTH, p.PARAMETER_MODE " +
        "FROM INFORMATION_SCHEMA.ROUTINES r LEFT JOIN INFORMATION_SCHEMA.PARAMETERS p ON p.SPECIFIC_NAME = r.ROUTINE_NAME " +
        "WHERE r.ROUTINE_TYPE = @type ORDER BY r.ROUTINE_NAME, p.ORDINAL_POSITION", ("@type", "PROCEDURE")))
      {
        // The LEFT JOIN gives one row per parameter, or one row with NULL parameter columns for a
        // procedure that has none. The ORDER BY keeps each procedure's rows together, in declared
        // order.
        while (reader.Read())
        {
          string name = reader.GetString(0);
          // The name must end in one of the four verbs, ignoring case. "API_Order_Items_Get" gives
          // resource "Order_Items".
          var match = Regex.Match(name, "^API_(.+)_(Get|Post|Put|Delete)$", RegexOptions.IgnoreCase);
          if (!match.Success)
            continue;
          string resource = match.Groups[1].Value;
          // Resources merge ignoring case, so API_orders_Get and API_Orders_Put share one
          // controller, named after the first one seen.
          var controller = model.controllers.Find(c => c.name.Equals(resource, StringComparison.OrdinalIgnoreCase));
          if (controller == null)
            model.controllers.Add(controller = new ControllerInfo { name = resource });
          var proc = controller.procs.Find(p => p.name == name);
          if (proc == null)
            controller.procs.Add(proc = new ProcInfo { name = name, verb = CodeBuilder.VerbName(match.Groups[2].Value) });
          // A NULL parameter name marks a procedure without parameters, which still gets its
          // ProcInfo. OUT and INOUT parameters are flagged as output.
          if (!reader.IsDBNull(1))
            proc.parameters.Add(new ParamInfo
            {
              name = reader.GetString(1),
              sqlType = reader.GetString(2),
              length = reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3)),
              output = reader.GetString(4) != "IN"
            });
        }
      }
      return model;
    }

    public static TableModel ConstructTableModel(string connectionString, string table, string resource)
    {
      var model = new TableModel { table = table, resource = resource };
      using (var connection = new SqlConnection(connectionString))
      using (var reader = Query(connection,
        "SELECT c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH, c.IS_NULLABLE, " +
        "COLUMNPROPERTY(OBJECT_ID(c.TABLE_NAME), c.COLUMN_NAME, @identity), " +
        "(SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS t JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE k " +
        "ON k.CONSTRAINT_NAME = t.CONSTRAINT_NAME AND k.TABLE_NAME = t.TABLE_NAME " +
        "WHERE t.TABLE_NAME = c.TABLE_NAME AND t.CONSTRAINT_TYPE = @primaryKey AND k.COLUMN_NAME = c.COLUMN_NAME) " +
        "FROM INFORMATION_SCHEMA.COLUMNS c WHERE c.TABLE_NAME = @table ORDER BY c.ORDINAL_POSITION",
        ("@identity", "IsIdentity"), ("@primaryKey", "PRIMARY KEY"), ("@table", table)))
      {
        while (reader.Read())
        {
          string type = reader.GetString(1);
          if (!reader.IsDBNull(2))
          {
            int length = Convert.ToInt32(reader.GetValue(2));
            // A max type reports length -1, so nvarchar becomes nvarchar(max). Types without a
            // character length, such as int, keep their bare name.
            type += "(" + (length < 0 ? "max" : length.ToString()) + ")";
          }
          // primaryKey counts the column's uses in the table's primary-key constraint, so any
          // count above zero marks it.
          model.columns.Add(new ColumnInfo
          {
            name = reader.GetString(0),
            sqlType = type,
            nullable = reader.GetString(3) == "YES",
            identity = !reader.IsDBNull(4) && Convert.ToInt32(reader.GetValue(4)) == 1,
            primaryKey = Convert.ToInt32(reader.GetValue(5)) > 0
          });
        }
      }
      if (model.columns.Count == 0)
        throw new Exception($"Table {table} not found");
      return model;
    }

    /// <summary>
    /// The source of the API_&lt;resource&gt;_ procedures (every API_ procedure when resource is
    /// null), each followed by a GO line.
    /// </summary>
    public static string RetrieveApiSource(string connectionString, string resource)
    {
      // The trailing underscore stops resource "Order" from also matching API_Orders_Get; with
      // null, every API_ procedure matches.
      string prefix = resource == null ? "API_" : "API_" + resource + "_";
      var source = new StringBuilder();
      using (var connection = new SqlConnection(connectionString))
      using (var reader = Query(connection,
        "SELECT ROUTINE_NAME, OBJECT_DEFINITION(OBJECT_ID(ROUTINE_NAME)) FROM INFORMATION_SCHEMA.ROUTINES " +
        "WHERE ROUTINE_TYPE = @type ORDER BY ROUTINE_NAME", ("@type", "PROCEDURE")))
      {
        while (reader.Read())
        {
          // Procedures whose definition comes back NULL are skipped. GO separates the batches,
          // since CREATE PROCEDURE must be the only statement in its batch.
          if (reader.GetString(0).StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !reader.IsDBNull(1))
            source.Append(reader.GetString(1).Trim()).Append("\nGO\n");
        }
      }
      return source.ToString();
    }
  }
}
