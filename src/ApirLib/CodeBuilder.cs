/*
 * Writes the T-SQL for a table's CRUD procedures and the C# source of Web API controllers over
 * existing procedures, and runs those procedures at request time. BuildTableProc names each
 * procedure API_<resource>_<Verb>, the pattern ModelBuilder reads procedures by. BuildCode emits
 * one controller per resource whose actions forward to CallProc, with the connection string,
 * procedure name and parameter names written in as literals.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace ApirLib
{
  /// <summary>
  /// Generates the API procedures of a table, and the Web API controllers that call them.
  /// </summary>
  public static class CodeBuilder
  {
    /// <summary>"get" gives "Get".</summary>
    public static string VerbName(string verb)
    {
      // An empty verb throws here; "DELETE" gives "Delete".
      return char.ToUpper(verb[0]) + verb.Substring(1).ToLower();
    }

    public static string BuildTableProc(TableModel model, string verb, bool filter, bool page)
    {
      // A table with no primary key uses its first column as the key.
      var keys = model.columns.Where(c => c.primaryKey).ToList();
      if (keys.Count == 0)
        keys.Add(model.columns[0]);
      var others = model.columns.Except(keys).ToList();
      string columns = string.Join(", ", model.columns.Select(c => "[" + c.name + "]"));
      string keyWhere = string.Join(" AND ", keys.Select(c => $"[{c.name}] = @{c.name}"));
      string table = "[" + model.table + "]";
      var parameters = new List<string>();
      var body = new List<string>();

      switch (verb.ToLower())
      {
        case "get":
          // With filter, every column becomes an optional filter; without it, only the keys. A
          // NULL parameter switches its condition off, so a call with no arguments returns the
          // whole table.
          var optional = filter ? keys.Concat(others).ToList() : keys;
          parameters.AddRange(optional.Select(c => $"@{c.name} {c.sqlType} = NULL"));
          string where = string.Join(" AND ", optional.Select(c => $"(@{c.name} IS NULL OR [{c.name}] = @{c.name})"));
          if (page)
          {
            parameters.Add("@page int = NULL");
            parameters.Add("@pageSize int = 10");
            string order = string.Join(", ", keys.Select(c => "[" + c.name + "]"));
            // Rows are numbered in key order and one page is kept: page 3 with pageSize 10 keeps
            // RowNumber 21 to 30. A NULL @page returns all rows, ordered.
            body.Add($"SELECT {columns} FROM (SELECT {columns}, ROW_NUMBER() OVER (ORDER BY {order}) AS RowNumber FROM {table} WHERE {where}) AS Numbered " +
              "WHERE @page IS NULL OR RowNumber BETWEEN (@page - 1) * @pageSize + 1 AND @page * @pageSize ORDER BY RowNumber;");
          }
          else
            body.Add($"SELECT {columns} FROM {table} WHERE {where};");
          break;
        case "post":
          // Identity columns are left out because the server assigns them; nullable columns get a
          // NULL default so callers may omit them.
          var inserted = model.columns.Where(c => !c.identity).ToList();
          parameters.AddRange(inserted.Select(c => $"@{c.name} {c.sqlType}" + (c.nullable ? " = NULL" : "")));
          body.Add($"INSERT INTO {table} ({string.Join(", ", inserted.Select(c => "[" + c.name + "]"))}) VALUES ({string.Join(", ", inserted.Select(c => "@" + c.name))});");
          var identity = model.columns.FirstOrDefault(c => c.identity);
          // Reads back the inserted row by SCOPE_IDENTITY() when there is an identity column,
          // otherwise by the key values just inserted.
          body.Add($"SELECT {columns} FROM {table} WHERE " + (identity != null ? $"[{identity.name}] = SCOPE_IDENTITY();" : keyWhere + ";"));
          break;
        case "put":
          // Every column is a required parameter: the keys select the row and all other columns
          // are overwritten, so a missing value is an error instead of keeping the old one.
          parameters.AddRange(keys.Concat(others).Select(c => $"@{c.name} {c.sqlType}"));
          body.Add($"UPDATE {table} SET {string.Join(", ", others.Select(c => $"[{c.name}] = @{c.name}"))} WHERE {keyWhere};");
          body.Add($"SELECT {columns} FROM {table} WHERE {keyWhere};");
          break;
        case "delete":
          parameters.AddRange(keys.Select(c => $"@{c.name} {c.sqlType}"));
          body.Add($"DELETE FROM {table} WHERE {keyWhere};");
          break;
        default:
          return "";
      }

      return $"CREATE PROCEDURE API_{model.resource}_{VerbName(verb)}\n  " + string.Join(",\n  ", parameters) +
        "\nAS\nBEGIN\n  SET NOCOUNT ON;\n  " + string.Join("\n  ", body) + "\nEND\n";
    }

    public static string BuildDropProc(string resource, string verb)
    {
      return $"DROP PROCEDURE API_{resource}_{verb}";
    }

    /// <summary>
    /// C# source with one ApiController a resource and an action a procedure, named by its verb.
    /// </summary>
    public static string BuildCode(Model model, bool useSwa, string freeResources, string connectionString)
    {
      // Resources named in the comma-separated list get no [Authorize]; names are trimmed and
      // compared ignoring case, so " orders" frees the Orders controller.
      var free = (freeResources ?? "").Split(',').Select(r => r.Trim());
      var code = new StringBuilder("using System.Collections.Generic;\nusing System.Web.Http;\n\nnamespace ApirGenerated\n{\n");
      foreach (var controller in model.controllers)
      {
        if (useSwa && !free.Contains(controller.name, StringComparer.OrdinalIgnoreCase))
          code.Append("  [Authorize]\n");
        code.Append($"  public class {controller.name}Controller : ApiController\n  {{\n");
        foreach (var proc in controller.procs)
        {
          bool hasBody = proc.verb == "Post" || proc.verb == "Put";
          string names = string.Join(", ", proc.parameters.Select(p => "\"" + p.name + "\""));
          code.Append($"    /// <summary>Calls {proc.name}</summary>\n");
          code.Append($"    public List<Dictionary<string, object>> {proc.verb}({(hasBody ? "[FromBody] Dictionary<string, object> body, " : "")}string id = null)\n    {{\n");
          // The connection string goes into a verbatim literal, so its quotes are doubled.
          // Parameter names keep the @ they have in the database.
          code.Append($"      return ApirLib.CodeBuilder.CallProc(Request, @\"{connectionString.Replace("\"", "\"\"")}\", \"{proc.name}\", new string[] {{ {names} }}, id, {(hasBody ? "body" : "null")});\n    }}\n");
        }
        code.Append("  }\n\n");
      }
      return code.Append("}\n").ToString();
    }

    /// <summary>
    /// Calls a procedure for a generated action: id binds to its first parameter, the others by
    /// name from the body or else the query string. Returns the rows of every result set.
    /// </summary>
    public static List<Dictionary<string, object>> CallProc(HttpRequestMessage request, string connectionString, string procName,
      string[] parameterNames, string id, IDictionary<string, object> body)
    {
      // Body values are applied after the query string, so a name present in both takes the body's
      // value; lookups ignore case.
      var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
      foreach (var pair in request.GetQueryNameValuePairs())
        values[pair.Key] = pair.Value;
      foreach (var pair in body ?? new Dictionary<string, object>())
        values[pair.Key] = pair.Value;
      var rows = new List<Dictionary<string, object>>();
      using (var connection = new SqlConnection(connectionString))
      {
        connection.Open();
        var command = new SqlCommand(procName, connection) { CommandType = CommandType.StoredProcedure };
        for (int i = 0; i < parameterNames.Length; i++)
        {
          // id fills the first parameter, overriding any value of the same name. A parameter with
          // no value is not added, so its SQL default applies, or the call fails if it has none.
          if (i == 0 && id != null)
            command.Parameters.AddWithValue(parameterNames[i], id);
          else if (values.TryGetValue(parameterNames[i].TrimStart('@'), out object value))
            command.Parameters.AddWithValue(parameterNames[i], value ?? DBNull.Value);
        }
        // The do/while reads every result set and joins their rows into one list; a procedure that
        // returns no rows gives an empty list.
        using (var reader = command.ExecuteReader())
        {
          do
          {
            while (reader.Read())
            {
              var row = new Dictionary<string, object>();
              for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
              rows.Add(row);
            }
          } while (reader.NextResult());
        }
      }
      return rows;
    }
  }
}
