using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Tests
{
  /// <summary>
  /// Runs apir.exe under Mono as a user does, in a temporary folder of its own.
  /// </summary>
  public class ApirProcess
  {
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    public static readonly string Exe = Path.Combine(Root, "src/bin/Debug/net48/apir.exe");

    public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "apir-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Json
    {
      get => File.ReadAllText(Path.Combine(Dir, "apir.json"));
      set => File.WriteAllText(Path.Combine(Dir, "apir.json"), value);
    }

    public static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>Starts a program with its output gathered in output.</summary>
    public static Process Start(string file, string arguments, string dir, StringBuilder output)
    {
      var info = new ProcessStartInfo(file, arguments)
      {
        WorkingDirectory = dir,
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        RedirectStandardInput = true
      };
      info.EnvironmentVariables["MONO_IOMAP"] = "all";
      var process = Process.Start(info);
      process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
      process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
      process.BeginOutputReadLine();
      process.BeginErrorReadLine();
      return process;
    }

    public Process Start(string arguments, StringBuilder output) => Start("mono", "\"" + Exe + "\" " + arguments, Dir, output);

    /// <summary>Runs a command to its end and returns what it printed.</summary>
    public string Run(string arguments)
    {
      var output = new StringBuilder();
      var process = Start(arguments, output);
      if (!process.WaitForExit(120000))
        process.Kill();
      process.WaitForExit();
      return output.ToString();
    }

    /// <summary>Waits until the output holds one of the texts, for at most a minute.</summary>
    public static bool WaitFor(StringBuilder output, params string[] texts)
    {
      for (int i = 0; i < 600; i++, Thread.Sleep(100))
        lock (output)
          if (Array.Exists(texts, output.ToString().Contains))
            return true;
      return false;
    }

    /// <summary>
    /// Starts apir run and waits for text. Mono's SelfHost now and then fails to open (a
    /// NullReferenceException in its BeginAcceptChannel), so such a start is tried again.
    /// </summary>
    public Process StartService(StringBuilder output, string text)
    {
      for (int attempt = 1; ; attempt++)
      {
        output.Clear();
        var process = Start("run", output);
        WaitFor(output, text, "failed to start");
        lock (output)
          if (attempt == 10 || !output.ToString().Contains("Object reference not set"))
            return process;
        process.WaitForExit();
      }
    }

    /// <summary>Presses Ctrl+C: sends SIGINT and waits for the end.</summary>
    public static string Interrupt(Process process, StringBuilder output)
    {
      Process.Start("kill", "-INT " + process.Id).WaitForExit();
      if (!process.WaitForExit(30000))
        process.Kill();
      process.WaitForExit();
      return output.ToString();
    }
  }
}
