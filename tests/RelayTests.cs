using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

using Xunit;

namespace Tests
{
  /// <summary>
  /// The relay commands and the relay run against stubs/relayhub.py and the SQL stand-in.
  /// </summary>
  public class RelayTests : IClassFixture<SqlServerFixture>, System.IDisposable
  {
    readonly SqlServerFixture sql;
    /// <summary>
    /// Each test gets its own ports and its own hub, which Dispose kills.
    /// </summary>
    readonly int hubPort = ApirProcess.FreePort(), relayPort = ApirProcess.FreePort();
    readonly Process hub;

    public RelayTests(SqlServerFixture sql)
    {
      this.sql = sql;
      var output = new StringBuilder();
      string script = Path.Combine(ApirProcess.Root, "stubs/relayhub.py");
      // "--latest 9.0" is what produces the "apir 9.0 is available" warning asserted below.
      hub = ApirProcess.Start("python3", $"\"{script}\" --port {hubPort} --user ann:pw --relay http://127.0.0.1:{relayPort}/ --latest 9.0",
        Path.GetTempPath(), output);
      ApirProcess.WaitFor(output, "listening");
    }

    /// <summary>
    /// xUnit calls Dispose after every test, because the class implements IDisposable.
    /// </summary>
    public void Dispose() => hub.Kill();

    ApirProcess Apir(string password = "pw") =>
      sql.Apir($", \"apirApi\": \"http://127.0.0.1:{hubPort}/api/\", \"apirUser\": \"ann\", \"apirPassword\": \"{password}\", \"OutPath\": \"relay\\\\\"");

    [Fact]
    public void RegisterStoresTheApirKey()
    {
      var apir = Apir();
      Assert.Contains("Mail address successfully registered at relayhub.example", apir.Run("register -email:ann@example.org"));
      Assert.Matches("\"ApirKey\": \"[0-9a-f-]{36}\"", apir.Json);
      Assert.Contains("Error registering email nobody : Invalid email address", apir.Run("register -email:nobody"));
      Assert.Contains("usage: apir register", apir.Run("register"));
      // The hub accepts only ann:pw, so this login fails.
      Assert.Contains("Cannot log into relayhub.example", Apir("wrong").Run("register -email:ann@example.org"));
    }

    [Fact]
    public void RegisterApiStoresTheServiceKeyAndNamespace()
    {
      var apir = Apir();
      // Before register there is no ApirKey. Port 1 has no relay behind it, so the namespace
      // cannot be added.
      Assert.Contains("ApirKey is not defined", apir.Run("registerApi -name:myapi"));
      Assert.Contains("Error adding serviceBusNameSpace", apir.Run("addServiceBusNameSpace -serviceBusAddress:http://127.0.0.1:1/ -issuerSecret:s"));
      apir.Run("register -email:ann@example.org");
      Assert.Contains("Service address successfully registered", apir.Run("registerApi -name:myapi"));
      Assert.Matches("\"ServiceKey\": \"[0-9a-f-]{36}\"", apir.Json);
      Assert.Contains("\"RelayHost\": true", apir.Json);
      // The + / = in the secret must reach the hub unchanged, as checked through GetRelayInfo.
      Assert.Contains("New ServiceBusNameSpace successfully registered",
        apir.Run($"addServiceBusNameSpace -serviceBusAddress:http://127.0.0.1:{relayPort}/ -issuerSecret:a+b/c="));
      string serviceKey = Regex.Match(apir.Json, "\"ServiceKey\": \"([^\"]+)").Groups[1].Value;
      var relayInfo = new HttpClient().PostAsync($"http://127.0.0.1:{hubPort}/api/services/app/relayInfo/GetRelayInfo?serviceKey={serviceKey}", null).Result;
      Assert.Contains("\"issuerSecret\": \"a+b/c=\"", relayInfo.Content.ReadAsStringAsync().Result);
      Assert.Contains("usage: apir registerApi", apir.Run("registerApi"));
    }

    [Fact]
    public void RelayRunServesAtTheRelayAddress()
    {
      var apir = Apir();
      File.WriteAllText(Path.Combine(apir.Dir, "t.sql"), "CREATE TABLE Relay1 (Id int IDENTITY(1,1) PRIMARY KEY, Name nvarchar(50));\nINSERT INTO Relay1 (Name) VALUES ('Ann');\n");
      apir.Run("sqlexec -file:t.sql");
      apir.Run("sqlgen -table:Relay1 -v:Get");
      apir.Run("register -email:ann@example.org");
      apir.Run("registerApi -name:myapi");
      var output = new StringBuilder();
      var service = apir.StartService(output, "service is now running");
      Assert.True(ApirProcess.WaitFor(output, "service is now running"), output.ToString());
      string rows = new HttpClient().GetStringAsync($"http://127.0.0.1:{relayPort}/myapi/Relay1").Result;
      // Rows are read before the interrupt and asserted after it, so the service is stopped even
      // if an assert fails.
      string all = ApirProcess.Interrupt(service, output);
      Assert.Equal("[{\"Id\":1,\"Name\":\"Ann\"}]", rows);
      Assert.Contains("WARN: apir 9.0 is available", all);
      Assert.Contains("The apirRelay service has stopped.", all);

      // Prefixing "0" makes the ServiceKey unknown to the hub. Run then returns without Ctrl+C,
      // because RunService returns when start throws.
      apir.Json = apir.Json.Replace("\"ServiceKey\": \"", "\"ServiceKey\": \"0");
      string refused = apir.Run("run");
      Assert.Contains("FATAL: Cannot get RelayInfo from relayservice.example", refused);
      Assert.Contains("service failed to start", refused);

      // A plain run still checks for a newer version.
      apir.Json = apir.Json.Replace("\"RelayHost\": true", "\"RelayHost\": false");
      output.Clear();
      service = apir.Start("run", output);
      Assert.True(ApirProcess.WaitFor(output, "WARN: apir 9.0 is available"), output.ToString());
      ApirProcess.Interrupt(service, output);
    }
  }
}
