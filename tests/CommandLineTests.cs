using System.IO;
using System.Text;

using Xunit;

namespace Tests
{
  public class CommandLineTests
  {
    /// <summary>
    /// xUnit builds a new instance of this class for every test, so each test gets its own
    /// ApirProcess.
    /// </summary>
    readonly ApirProcess apir = new ApirProcess();

    [Fact]
    public void NoArgumentsPrintsUsage()
    {
      Assert.Contains("apir sqlgen         Generate stored procedures", apir.Run(""));
    }

    [Fact]
    public void HelpAddsServiceCommands()
    {
      string output = apir.Run("help");
      Assert.Contains("Usage:", output);
      Assert.Contains("Running apir as a service:", output);
      // The assert above ensures IndexOf is not -1, which Substring would reject. This checks that
      // "install" is listed in the service section, not just somewhere earlier.
      Assert.Contains("install", output.Substring(output.IndexOf("Running apir")));
    }

    [Fact]
    public void VersionPrintsAssemblyVersion()
    {
      Assert.Matches(@"apir, version: \d+\.\d+\.\d+\.\d+", apir.Run("version"));
    }

    [Fact]
    public void UnknownCommandIsFatal()
    {
      Assert.Contains("FATAL: Unknown command: 'apir frobnicate'", apir.Run("frobnicate"));
    }

    [Fact]
    public void MalformedSettingsAreRefused()
    {
      apir.Json = "{ not json";
      Assert.Contains("Cannot read apir.json", apir.Run("version"));
    }

    [Fact]
    public void InitWritesDefaultsAndKeepsValues()
    {
      apir.Run("init");
      Assert.Contains("\"BaseAddress\": \"http://localhost:8080/\"", apir.Json);
      // The Replace changes the text only if the first init wrote an empty ApirKey; otherwise the
      // last assert fails.
      apir.Json = apir.Json.Replace("\"ApirKey\": \"\"", "\"ApirKey\": \"kept\"");
      apir.Run("init");
      Assert.Contains("\"ApirKey\": \"kept\"", apir.Json);
    }

    [Fact]
    public void ConfigWritesAndListsValues()
    {
      apir.Json = "{ \"UserValidator\": \"API_Check\" }";
      // "_" must come back as an empty UserValidator and "yes" as Swagger true, as asserted below.
      apir.Run("config -baseAddress:http://127.0.0.1:9000/ -swagger:yes -userValidator:_");
      Assert.Contains("\"BaseAddress\": \"http://127.0.0.1:9000/\"", apir.Json);
      Assert.Contains("\"Swagger\": true", apir.Json);
      Assert.Contains("\"UserValidator\": \"\"", apir.Json);
      Assert.Matches(@"Swagger\s+: yes", apir.Run("config"));
    }

    [Fact]
    public void HelloGreets()
    {
      Assert.Contains("Hello Ann", apir.Run("hello -name:Ann"));
    }

    [Fact]
    public void ServiceCommandsReportWithTheirNames()
    {
      foreach (string command in new[] { "install", "uninstall", "start", "stop" })
        Assert.Contains(command + ": service apir (display name: apir, description: apir service", apir.Run(command));
      // RelayHost switches the service name to apirRelay.
      apir.Json = "{ \"RelayHost\": true }";
      Assert.Contains("install: service apirRelay (display name: apirRelay", apir.Run("install"));
    }

    [Fact]
    public void RunWithoutConnectionStringStopsOnCtrlC()
    {
      var output = new StringBuilder();
      var process = apir.Start("run", output);
      // The output so far becomes the failure message if the start line never appears.
      Assert.True(ApirProcess.WaitFor(output, "service is now running"), output.ToString());
      string all = ApirProcess.Interrupt(process, output);
      Assert.Contains("FATAL: ConnctionString missing in apir.json", all);
      Assert.Contains("The apir service has stopped.", all);
    }

    [Fact]
    public void DocsReportsThatNoBrowserStarts()
    {
      foreach (string command in new[] { "docs", "documentation" })
        Assert.Contains("Cannot find the specified file", apir.Run(command));
    }
  }
}
