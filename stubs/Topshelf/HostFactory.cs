// Stand-in for Topshelf and Topshelf.NLog (not served here). "run" (or no command) runs the
// service in the console until Ctrl+C; there is no Windows service manager here, so install,
// uninstall, start and stop only report what they would do.
using System;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;
using Topshelf.Logging;

namespace Topshelf
{
  public static class HostFactory
  {
    public static void Run(Action<HostConfigurator> configure)
    {
      var host = new HostConfigurator();
      configure(host);
      string command = "run";
      var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
      for (int i = 0; i < args.Length; i++)
      {
        if (!args[i].StartsWith("-"))
        {
          command = args[i].ToLower();
          continue;
        }
        var parts = args[i].TrimStart('-').Split(new[] { ':', '=' }, 2);
        string value = parts.Length > 1 ? parts[1] : i + 1 < args.Length ? args[++i] : "";
        switch (parts[0].ToLower())
        {
          case "displayname": host.DisplayName = value; break;
          case "servicename": host.ServiceName = value; break;
          case "instance": host.Instance = value; break;
          case "description": host.Description = value; break;
        }
      }
      string name = host.Instance == null ? host.ServiceName : host.ServiceName + "$" + host.Instance;
      switch (command)
      {
        case "run":
          host.RunService(name);
          break;
        case "help":
          Console.WriteLine("Commands: run (default) | install | uninstall | start | stop | help");
          Console.WriteLine("Options:  -servicename:NAME -displayname:NAME -description:TEXT -instance:NAME");
          break;
        case "install":
        case "uninstall":
        case "start":
        case "stop":
          HostLogger.Info($"{command}: service {name} (display name: {host.DisplayName}, description: {host.Description}, "
            + $"account: {host.Account}, start mode: {host.StartMode}). No Windows service manager here; nothing was done.");
          break;
        default:
          HostLogger.Error($"Unknown command: {command}");
          break;
      }
    }
  }

  public class HostConfigurator
  {
    internal string ServiceName, DisplayName, Description, Instance, Account = "none set", StartMode = "manual";
    Func<string, object> construct;
    Action<object> start, stop;

    public void Service<T>(Action<ServiceConfigurator<T>> configure)
    {
      var service = new ServiceConfigurator<T>();
      configure(service);
      construct = name => service.Construct(name);
      start = s => service.Start((T)s);
      stop = s => service.Stop((T)s);
    }

    public void RunAsLocalSystem() => Account = "LocalSystem";
    /// <summary>
    /// This stub ignores the timeout; Topshelf uses it as the time allowed for the service to
    /// start.
    /// </summary>
    public void SetStartTimeout(TimeSpan timeout) { }
    public void StartAutomaticallyDelayed() => StartMode = "automatic (delayed)";
    public void SetDescription(string description) => Description = description;
    public void SetDisplayName(string displayName) => DisplayName = displayName;
    public void SetServiceName(string serviceName) => ServiceName = serviceName;

    /// <summary>The command line is read by HostFactory.Run either way.</summary>
    public void ApplyCommandLine() { }

    internal void RunService(string name)
    {
      object service = construct(name);
      try
      {
        start(service);
      }
      catch (Exception e)
      {
        HostLogger.Error($"The {name} service failed to start: {e.GetBaseException().Message}");
        return;
      }
      HostLogger.Info($"The {name} service is now running, press Control+C to exit.");
      // Mono reports Ctrl+C through Console.CancelKeyPress only on a terminal, so SIGINT is caught
      // directly.
      UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGINT) });
      HostLogger.Info("Control+C detected, stopping the service.");
      stop(service);
      HostLogger.Info($"The {name} service has stopped.");
    }
  }

  public class ServiceConfigurator<T>
  {
    internal Func<string, T> Construct;
    internal Action<T> Start, Stop;

    public void ConstructUsing(Func<string, T> factory) => Construct = factory;
    public void WhenStarted(Action<T> start) => Start = start;
    public void WhenStopped(Action<T> stop) => Stop = stop;
  }

  public static class NLogConfiguratorExtensions
  {
    public static void UseNLog(this HostConfigurator host) => HostLogger.Logger = NLog.LogManager.GetLogger("Topshelf");
  }
}

namespace Topshelf.Logging
{
  public static class HostLogger
  {
    internal static NLog.Logger Logger;

    internal static void Info(string message)
    {
      if (Logger == null) Console.WriteLine(message); else Logger.Info(message);
    }

    internal static void Error(string message)
    {
      if (Logger == null) Console.WriteLine(message); else Logger.Error(message);
    }
  }
}
