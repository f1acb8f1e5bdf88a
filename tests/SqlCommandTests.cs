/*
 * Exercises the apir tool's sqlexec, sqlgen and sqlretrieve commands, and the library's
 * table-procedure builder, against the SQL server started once by the class fixture. Because every
 * test in the class shares that server, each test seeds its own table under a distinct name
 * through CreateTable. Each test then checks the tool's output text and the rows that the
 * generated procedures return through the fixture's Call.
 */
using ApirLib;

using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

using Xunit;

namespace Tests
{
  public class SqlCommandTests : IClassFixture<SqlServerFixture>
  {
    readonly SqlServerFixture sql;

    public SqlCommandTests(SqlServerFixture sql)
    {
      this.sql = sql;
    }

    /// <summary>
    /// Runs a two-batch script split by GO lines through sqlexec. The identity column starts at 1,
    /// so the three seeded rows get Ids 1, 2 and 3, which the later row assertions depend on.
    /// </summary>
    void CreateTable(ApirProcess apir, string table)
    {
      File.WriteAllText(Path.Combine(apir.Dir, "t.sql"), $"CREATE TABLE {table} (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50) NOT NULL);\nGO\n" +
        $"INSERT INTO {table} (Name) VALUES ('Ann');\nINSERT INTO {table} (Name) VALUES ('Bob');\nINSERT INTO {table} (Name) VALUES ('Cy');\nGO\n");
      Assert.Contains("Sql script executed", apir.Run("sqlexec -file:t.sql"));
    }

    [Fact]
    public void SqlExecRunsScriptsFromFileAndUrl()
    {
      var apir = sql.Apir();
      CreateTable(apir, "Exec1");
      File.WriteAllText(Path.Combine(apir.Dir, "p.sql"), "CREATE PROCEDURE CountExec1 AS\nSELECT COUNT(*) AS N FROM Exec1;\nGO\n");
      Assert.Contains("Sql script executed", apir.Run("sqlexec -file:p.sql"));
      Assert.Equal(new[] { "N=3" }, sql.Call("CountExec1"));

      // Serves one script from a local HttpListener on a free port to check the -url form. The
      // background task answers a single request whatever its path, and Stop runs only after apir
      // has fetched the script.
      int port = ApirProcess.FreePort();
      var listener = new HttpListener();
      listener.Prefixes.Add($"http://127.0.0.1:{port}/");
      listener.Start();
      Task.Run(() =>
      {
        var context = listener.GetContext();
        byte[] script = Encoding.UTF8.GetBytes("INSERT INTO Exec1 (Name) VALUES ('Dee');\nGO\n");
        context.Response.OutputStream.Write(script, 0, script.Length);
        context.Response.Close();
      });
      Assert.Contains("Sql script executed", apir.Run($"sqlexec -url:http://127.0.0.1:{port}/s.sql"));
      listener.Stop();
      // The count goes from 3 to 4 because the fetched script inserted one row.
      Assert.Equal(new[] { "N=4" }, sql.Call("CountExec1"));

      Assert.Contains("Usage: apir sqlexec -file:mySqlFile.sql", apir.Run("sqlexec"));
      Assert.Contains("Could not find file", apir.Run("sqlexec -file:missing.sql"));
    }

    [Fact]
    public void SqlGenGeneratesWorkingProcedures()
    {
      var apir = sql.Apir();
      CreateTable(apir, "Gen1");
      // Foo is not a known verb, so only Get is generated; the unknown verb is reported without
      // ending the command.
      string output = apir.Run("sqlgen -table:Gen1 -verbs:Get,Foo");
      Assert.Contains("SqlGen: API_Gen1_Get generated.", output);
      Assert.Contains("SqlGen: Unknown http verb Foo.", output);
      // -t and -v are the short forms of -table and -verbs.
      Assert.Contains("SqlGen: API_Gen1_Delete generated.", apir.Run("sqlgen -t:Gen1 -v:Post,Put,Delete"));

      // Post returns the inserted row, and with three seeded rows the new identity is 4.
      Assert.Equal(new[] { "Id=4;Name=Dee" }, sql.Call("API_Gen1_Post", "@Name", "Dee"));
      Assert.Equal(new[] { "Id=2;Name=Bo" }, sql.Call("API_Gen1_Put", "@Id", 2, "@Name", "Bo"));
      // Deleting Id 1 leaves Ids 2, 3 and 4, which the unfiltered Get returns in Id order.
      sql.Call("API_Gen1_Delete", "@Id", 1);
      Assert.Equal(new[] { "Id=2;Name=Bo", "Id=3;Name=Cy", "Id=4;Name=Dee" }, sql.Call("API_Gen1_Get"));
      Assert.Equal(new[] { "Id=3;Name=Cy" }, sql.Call("API_Gen1_Get", "@Id", 3));

      // Without -alter, a second generation fails with the server's duplicate-object error; with
      // -alter the procedure is replaced, and -page adds @page and @pageSize.
      Assert.Contains("already an object named 'API_Gen1_Get'", apir.Run("sqlgen -table:Gen1 -v:Get"));
      Assert.Contains("SqlGen: API_Gen1_Get generated.", apir.Run("sqlgen -table:Gen1 -v:Get -alter -page"));
      // Page 2 of size 2 over Ids 2, 3 and 4 skips two rows and yields only Id 4, so pages count
      // from 1.
      Assert.Equal(new[] { "Id=4;Name=Dee" }, sql.Call("API_Gen1_Get", "@page", 2, "@pageSize", 2));
      Assert.Contains("Table Nope not found", apir.Run("sqlgen -table:Nope"));
    }

    [Fact]
    public void SqlRetrieveWritesTheProceduresBack()
    {
      var apir = sql.Apir();
      CreateTable(apir, "Back1");
      apir.Run("sqlgen -table:Back1 -v:Get,Delete");
      // The retrieved procedures are written to a file named after the resource, with Delete
      // before Get, each ending in END and a GO separator.
      Assert.Matches(@"\d+ lines written to Back1.sql", apir.Run("sqlretrieve -resource:Back1"));
      string source = File.ReadAllText(Path.Combine(apir.Dir, "Back1.sql"));
      Assert.Contains("CREATE PROCEDURE API_Back1_Delete", source);
      Assert.Contains("END\nGO\nCREATE PROCEDURE API_Back1_Get", source);
      Assert.Contains("usage: apir sqlretrieve", apir.Run("sqlretrieve"));
    }

    [Fact]
    public void TableProcBranchesFilterPageAndRefuseUnknownVerbs()
    {
      CreateTable(sql.Apir(), "Branch1");
      // Builds the model and procedure text in-process instead of through the tool; with both
      // flags set, the Get accepts a @Name filter as well as @page and @pageSize, as the following
      // calls show.
      var model = ModelBuilder.ConstructTableModel(sql.ConnectionString, "Branch1", "Branch1");
      SqlProcBuilder.Exec(sql.ConnectionString, CodeBuilder.BuildTableProc(model, "get", true, true));
      Assert.Equal(new[] { "Id=2;Name=Bob" }, sql.Call("API_Branch1_Get", "@Name", "Bob"));
      // Page 2 of size 2 over Ids 1 to 3 yields only Id 3.
      Assert.Equal(new[] { "Id=3;Name=Cy" }, sql.Call("API_Branch1_Get", "@page", 2, "@pageSize", 2));
      Assert.Equal(3, sql.Call("API_Branch1_Get").Count);
      // An unsupported verb gives an empty procedure text rather than an error.
      Assert.Equal("", CodeBuilder.BuildTableProc(model, "Patch", false, false));
    }
  }
}
