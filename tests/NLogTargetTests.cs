using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using Xunit;

namespace Tests
{
  public class NLogTargetTests
  {
    /// <summary>
    /// An NLog.config beside a copy of apir.exe names WebTarget, MyFirst and ${hello-world}.
    /// </summary>
    [Fact]
    public void ConfiguredTargetsReceiveTheLog()
    {
      var apir = new ApirProcess();
      string bin = Path.Combine(apir.Dir, "bin");
      Directory.CreateDirectory(bin);
      // The whole folder is copied so NLog picks up the NLog.config beside the copied apir.exe,
      // leaving the built one untouched.
      foreach (string file in Directory.GetFiles(Path.GetDirectoryName(ApirProcess.Exe)))
        File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
      int port = ApirProcess.FreePort();
      // In this interpolated string, ${{message}} becomes ${message}.
      File.WriteAllText(Path.Combine(bin, "NLog.config"), $@"<nlog xmlns='http://www.nlog-project.org/schemas/NLog.xsd' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
  <targets>
    <target name='web' xsi:type='WebTarget' Destination='http://127.0.0.1:{port}/log/' ApplicationKey='k1' layout='${{message}}' />
    <target name='first' xsi:type='MyFirst' layout='${{hello-world}} ${{level}}' />
  </targets>
  <rules><logger name='*' minlevel='Info' writeTo='web,first' /></rules>
</nlog>");
      // The listener starts before apir, so the first POST is not lost. It answers exactly one
      // request.
      var listener = new HttpListener();
      listener.Prefixes.Add($"http://127.0.0.1:{port}/log/");
      listener.Start();
      var received = Task.Run(() =>
      {
        var context = listener.GetContext();
        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
        context.Response.Close();
        return body;
      });

      var output = new System.Text.StringBuilder();
      var process = ApirProcess.Start("mono", "bin/apir.exe frobnicate", apir.Dir, output);
      // Wait returns false after 60 s without a POST.
      Assert.True(received.Wait(60000));
      process.WaitForExit();
      listener.Stop();

      Assert.Contains("\"Message\":\"Unknown command: 'apir frobnicate'.", received.Result);
      Assert.Contains("\"Level\":\"Fatal\",\"ApplicationKey\":\"k1\"", received.Result);
      Assert.Contains("hello world! Fatal", output.ToString());
    }
  }
}
