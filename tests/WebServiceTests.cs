/*
 * Starts apir as an HTTP service against a prepared schema and checks that CRUD requests reach the
 * generated procedures, that Basic logins are checked through a validator procedure or an account
 * file, and that free resources need no login. It also checks CORS answers, the Swagger pages, and
 * a fatal start when no database is reachable. WebServiceFixture extends the SQL server fixture,
 * so one database and one service process serve every test in the class. On dispose the service is
 * interrupted before the server is killed. State persists between tests, and the CRUD test deletes
 * the row it adds, returning Contacts to its single seeded row.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

using Xunit;

namespace Tests
{
  /// <summary>
  /// apir run against the SQL stand-in: Contacts behind a login, Users free, Swagger on.
  /// </summary>
  public class WebServiceFixture : SqlServerFixture
  {
    public readonly string BaseAddress = $"http://127.0.0.1:{ApirProcess.FreePort()}/";
    public readonly StringBuilder Output = new StringBuilder();
    readonly System.Diagnostics.Process service;

    public WebServiceFixture()
    {
      // The settings start with a comma because Apir splices them after the connection string;
      // they name the login procedure, exempt Users from login and set the domain for account
      // checks.
      var apir = Apir($", \"BaseAddress\": \"{BaseAddress}\", \"Swagger\": true, \"UserValidator\": \"CheckLogin\", \"FreeResources\": \"Users\", \"DomainValidate\": \"CORP\"");
      File.WriteAllText(Path.Combine(apir.Dir, "schema.sql"),
        "CREATE TABLE Contacts (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50) NOT NULL);\nINSERT INTO Contacts (Name) VALUES ('Ann');\nGO\n" +
        "CREATE TABLE Users (UserName nvarchar(50) PRIMARY KEY, Password nvarchar(50) NOT NULL);\nINSERT INTO Users VALUES ('ann', 'secret');\nGO\n" +
        "CREATE PROCEDURE CheckLogin @username nvarchar(50), @password nvarchar(50) AS\nSELECT TOP 1 UserName FROM Users WHERE UserName = @username AND Password = @password;\n");
      apir.Run("sqlexec -file:schema.sql");
      apir.Run("sqlgen -table:Contacts");
      apir.Run("sqlgen -table:Users -v:Get");
      File.WriteAllText(Path.Combine(apir.Dir, "accounts.txt"), "CORP\\dom:pw1\n");
      // The account file path reaches the service only through an environment variable set just
      // around StartService, so the child inherits it and later processes do not.
      Environment.SetEnvironmentVariable("APIR_ACCOUNTS", Path.Combine(apir.Dir, "accounts.txt"));
      service = apir.StartService(Output, "Listening on");
      Environment.SetEnvironmentVariable("APIR_ACCOUNTS", null);
      if (!ApirProcess.WaitFor(Output, "Listening on"))
        throw new Exception("apir run did not start: " + Output);
    }

    public HttpResponseMessage Send(HttpMethod method, string path, string login = null, string json = null, string origin = null)
    {
      var request = new HttpRequestMessage(method, BaseAddress + path);
      // Basic credentials are user:password in Base64; a null login sends no Authorization header.
      if (login != null)
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(login)));
      if (json != null)
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
      if (origin != null)
        request.Headers.Add("Origin", origin);
      using (var client = new HttpClient())
        return client.SendAsync(request).Result;
    }

    public string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

    public override void Dispose()
    {
      ApirProcess.Interrupt(service, Output);
      base.Dispose();
    }
  }

  public class WebServiceTests : IClassFixture<WebServiceFixture>
  {
    readonly WebServiceFixture web;

    public WebServiceTests(WebServiceFixture web)
    {
      this.web = web;
    }

    [Fact]
    public void RunServesTheProceduresOverHttp()
    {
      Assert.Contains("API Info read from database. Resources=2, Procedures=5", web.Output.ToString());
      string login = "ann:secret";
      // The seeded row has Id 1, so the posted row gets Id 2, which the Put, Get and Delete calls
      // then address.
      Assert.Contains("\"Name\":\"Bob\"", web.Body(web.Send(HttpMethod.Post, "Contacts", login, "{\"Name\":\"Bob\"}")));
      Assert.Contains("{\"Id\":2,\"Name\":\"Bo\"}", web.Body(web.Send(HttpMethod.Put, "Contacts/2", login, "{\"Name\":\"Bo\"}")));
      Assert.Equal("[{\"Id\":2,\"Name\":\"Bo\"}]", web.Body(web.Send(HttpMethod.Get, "Contacts/2", login)));
      web.Send(HttpMethod.Delete, "Contacts/2", login);
      // After the delete only the seeded row remains.
      Assert.Equal("[{\"Id\":1,\"Name\":\"Ann\"}]", web.Body(web.Send(HttpMethod.Get, "Contacts", login)));
    }

    [Fact]
    public void LoginIsCheckedButFreeResourcesAreOpen()
    {
      // A missing header, a wrong password and an account-file user with the wrong password are
      // each refused with a Basic challenge.
      foreach (string bad in new[] { null, "ann:wrong", "dom:pw2" })
      {
        var response = web.Send(HttpMethod.Get, "Contacts", bad);
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Equal("Basic", response.Headers.WwwAuthenticate.ToString().Split(' ')[0]);
      }
      // This user is absent from the Users table, so acceptance comes through the account file
      // rather than the login procedure.
      Assert.Equal(HttpStatusCode.OK, web.Send(HttpMethod.Get, "Contacts", "dom:pw1").StatusCode);
      // Users is listed in FreeResources, so it answers with no login at all.
      Assert.Equal(HttpStatusCode.OK, web.Send(HttpMethod.Get, "Users").StatusCode);
    }

    [Fact]
    public void CorsPreflightAndOriginAreAnswered()
    {
      // Built by hand because Send cannot add the Access-Control-Request-Method header; the
      // service echoes the requested method and origin.
      var request = new HttpRequestMessage(HttpMethod.Options, web.BaseAddress + "Contacts");
      request.Headers.Add("Origin", "http://app.example");
      request.Headers.Add("Access-Control-Request-Method", "PUT");
      var preflight = new HttpClient().SendAsync(request).Result;
      Assert.Equal("PUT", string.Join("", preflight.Headers.GetValues("Access-Control-Allow-Methods")));
      Assert.Equal("http://app.example", string.Join("", preflight.Headers.GetValues("Access-Control-Allow-Origin")));
      // A plain request carrying Origin also gets that origin echoed.
      var get = web.Send(HttpMethod.Get, "Users", origin: "http://app.example");
      Assert.Equal("http://app.example", string.Join("", get.Headers.GetValues("Access-Control-Allow-Origin")));
    }

    [Fact]
    public void SwaggerDocumentsTheOperations()
    {
      // The JSON document uses an {id} path template and a basic security scheme, and the UI page
      // lists each operation with the procedure it calls.
      string docs = web.Body(web.Send(HttpMethod.Get, "swagger/docs/v2"));
      Assert.Contains("\"/Contacts/{id}\"", docs);
      Assert.Contains("\"summary\": \"Calls API_Contacts_Post\"", docs);
      Assert.Contains("\"type\": \"basic\"", docs);
      Assert.Contains("<li>PUT /Contacts/{id}: Calls API_Contacts_Put</li>", web.Body(web.Send(HttpMethod.Get, "swagger/ui/index")));
    }

    [Fact]
    public void UnreachableDatabaseEndsTheRun()
    {
      var apir = new ApirProcess();
      // Nothing listens on the fresh port, and the 2-second connect timeout makes run fail quickly
      // with a fatal start message.
      apir.Json = $"{{ \"ConnectionString\": \"Server=127.0.0.1,{ApirProcess.FreePort()};User Id=sa;Password=pw;Connect Timeout=2\" }}";
      Assert.Contains("FATAL: Could not start server:", apir.Run("run"));
    }
  }
}
