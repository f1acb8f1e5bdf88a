/*
 * Accepts a user name and password when a stored procedure, called with @username and @password,
 * returns at least one row. IsValid returns the answer as a bool, which SwaPrincipalProvider uses.
 * Validate throws SecurityTokenException instead, as UserNamePasswordValidator expects.
 */
using System.Data;
using System.Data.SqlClient;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;

namespace ApirLib
{
  /// <summary>
  /// Checks a login with the validator procedure: it is good when the procedure returns a row.
  /// </summary>
  public class UserValidator : UserNamePasswordValidator
  {
    readonly string connectionString;
    readonly string procedureName;

    public UserValidator(string connectionString, string procedureName)
    {
      this.connectionString = connectionString;
      this.procedureName = procedureName;
    }

    public override void Validate(string userName, string password)
    {
      if (!IsValid(userName, password))
        throw new SecurityTokenException("Unknown user name or bad password");
    }

    public bool IsValid(string userName, string password)
    {
      using (var connection = new SqlConnection(connectionString))
      {
        connection.Open();
        var command = new SqlCommand(procedureName, connection) { CommandType = CommandType.StoredProcedure };
        // A null user or password is sent as an empty string, so the procedure always receives
        // both parameters.
        command.Parameters.AddWithValue("@username", userName ?? "");
        command.Parameters.AddWithValue("@password", password ?? "");
        using (var reader = command.ExecuteReader())
          return reader.Read();
      }
    }
  }
}
