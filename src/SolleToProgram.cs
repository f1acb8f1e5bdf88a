/*
 * The entry point reads the settings, registers custom NLog extensions and dispatches on the first
 * argument. Help, version and init are handled here. Code generation and relay verbs go to CLAP
 * after every ':' in the arguments is turned into '='. Topshelf service commands host either
 * ApirRelayHost or the local SolleTo host, as settings.RelayHost selects. NetAclChecker reserves
 * an HTTP URL for a user through netsh.
 */
using SolleTo.Host;
using SolleTo.Verbs;

using ApirLib;

using NLog;
using NLog.Config;
using NLog.WebLog;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

using Topshelf;
using Topshelf.Logging;

namespace SolleTo

{
  public static class NetAclChecker
  {
    public static void AddAddress(string address)
    {
      // Defaults to the current Windows domain and user name.
      AddAddress(address, Environment.UserDomainName, Environment.UserName);
    }

    public static void AddAddress(string address, string domain, string user)
    {
      string args = string.Format(@"http add urlacl url=""http://+:{0}/"" user=""{1}\{2}""", Unquoted(address), Unquoted(domain), Unquoted(user));
      ProcessStartInfo psi = new ProcessStartInfo("netsh", args);
      // The runas verb with shell execute requests elevation; WaitForExit then blocks until netsh
      // ends.
      psi.Verb = "runas";
      psi.CreateNoWindow = true;
      psi.WindowStyle = ProcessWindowStyle.Hidden;
      psi.UseShellExecute = true;
      Process p = Process.Start(psi);
      p.WaitForExit();
    }

    /// <summary>
    /// Strips double quotes so that a value cannot end its quoted argument early; null stays null.
    /// </summary>
    static string Unquoted(string value)
    {
      return value == null ? null : value.Replace("\"", "");
    }
  }

  class Program
  {
    /// <summary>
    /// Created in Main after the custom NLog types are registered.
    /// </summary>
    static Logger logger;

    static void Main(string[] args)
    {
      // A null result stops the program before anything else runs.
      var settings = ApirSettings.Read();

      if (settings == null)
      {
        Console.WriteLine("Cannot read apir.json");
        return;
      }
      else
        if (settings.SettingsReadFrom != null)
      {
        System.Console.WriteLine("Settings read from : " + settings.SettingsReadFrom);
      }

         
      // Registered before the first logger is created, so NLog configuration that names these
      // types can resolve them.
      ConfigurationItemFactory.Default.Targets
        .RegisterDefinition("WebTarget", typeof(WebTarget));

      ConfigurationItemFactory.Default.Targets
        .RegisterDefinition("MyFirst", typeof(MyNamespace.MyFirstTarget));

      ConfigurationItemFactory.Default.LayoutRenderers
        .RegisterDefinition("hello-world", typeof(MyNamespace.HelloWorldLayoutRenderer));

      logger = LogManager.GetCurrentClassLogger();

      // Tokens passed on to Topshelf; a command in neither this list nor codeGen is rejected.
      var serviceCommands = new[]
          {
              "start",
              "stop",
              "run",
              "install",
              "uninstall",
              "-displayname",
              "help",
              "-instance"
          };

      // Verbs handled by CLAP; init is caught before this list is checked.
      var codeGen = new[]
          {
              "ionicgen",
              "sqlgen",
              "connection",
              "config",
              "register",
              "addservicebusnamespace",
              "registerapi",
              "docs",
              "documentation",
              "init",
              "sqlexec",
              "sqlretrieve",
              "hello"
          };

      if (args.Length == 0)
      {
        ShowUsage();
        return;
      }

      string command = args[0].ToLower();

      // Help prints usage and does not return: help is also a service command, so Topshelf then
      // prints its own help below the heading.
      if (command == "help" || command == "--help" || command == "-help")
      {
        ShowUsage();
        Console.WriteLine("");
        Console.WriteLine("Running apir as a service:");
        Console.WriteLine("");
      }

      if (command == "version" || command == "--version")
      {
        System.Console.WriteLine("{0}, version: {1} ", Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Version);
        return;
      }

      if (command == "init" || command == "--init")
      {
        InitSettings(settings);
        return;
      }

      if (codeGen.Contains(command))
      {
        for (int i = 0; i < args.Length; i++)
        {
          args[i] = args[i].Replace(':', '=');
        }

        logger.Debug("Parser Run{0}", args[0]);

        try
        {
          // Exceptions from parsing or from a verb are printed as the message only.
          CLAP.Parser.Run<ApirVerbs, VerbHello>(args);
        }
        catch (Exception e)
        {
          Console.WriteLine(e.Message);
        }
        return;
      }

      // This argument ends the program without output.
      if (command == "/mbsbuild:solleto")
      {
        return;
      }


      if (!serviceCommands.Contains(command))
      {
        logger.Fatal("Unknown command: 'apir {0}'.  Try 'apir' for usage. ", command);
        return;
      }

      // Points the DataDirectory app-domain value at the db folder next to the executable, which
      // |DataDirectory| in a connection string resolves to.
      string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

      AppDomain.CurrentDomain.SetData("DataDirectory", directory + "\\db");


      try
      {
        // RegisterApi turns RelayHost on. The relay host gets a one-minute start timeout, and only
        // the local host calls ApplyCommandLine.
        if (settings.RelayHost)
          HostFactory.Run(x =>
          {
            x.Service<ApirRelayHost>(s =>
            {
              s.ConstructUsing(name => new ApirRelayHost());
              s.WhenStarted(tc => tc.Start());
              s.WhenStopped(tc => tc.Stop());
            });
            x.RunAsLocalSystem();

            x.SetStartTimeout(TimeSpan.FromMinutes(1));
            x.StartAutomaticallyDelayed();

            x.SetDescription("apir relay service");
            x.SetDisplayName("apirRelay");
            x.SetServiceName("apirRelay");
            x.UseNLog();
          });
        else
        {
          HostFactory.Run(x =>
          {
            x.Service<SolleTo.Host.SolleTo>(s =>
            {
              s.ConstructUsing(name => new Host.SolleTo());
              s.WhenStarted(tc => tc.Start());
              s.WhenStopped(tc => tc.Stop());
            });
            x.RunAsLocalSystem();

            x.StartAutomaticallyDelayed();

            x.SetDescription("apir service");
            x.SetDisplayName("apir");
            x.SetServiceName("apir");
            x.UseNLog();
            x.ApplyCommandLine();

          });
        }

      }
      catch (Exception e)
      {
        // A host start failure is logged as fatal with the message only.
        logger.Fatal("Could not start host: {0}", e.Message);
      }
    }

    /// <summary>
    /// Writes back the settings just read, saving their current values to the settings file.
    /// </summary>
    static void InitSettings(ApirSettings settings)
    {
      ApirLib.ApirSettings.Write (settings);
    }

    static void ShowUsage()
    {
      System.Console.WriteLine ("         apir docs           Open documentation site");

      System.Console.WriteLine ("Usage:");
      System.Console.WriteLine ("         apir run            Run the apir web service");
      System.Console.WriteLine ("         apir sqlgen         Generate stored procedures");
      System.Console.WriteLine ("         apir ionicgen       Generate ionic source code");
      System.Console.WriteLine ("         apir connection     Show and modify database connection string in config");
      System.Console.WriteLine ("         apir config         Update and query config parameters in apir.config");
      System.Console.WriteLine ("         apir sqlExec        Excecute apir.sql file or http endpoint in config");
      System.Console.WriteLine ("         apir sqlRetrieve    Retrieve SQL source for a single resource or all resources");

      System.Console.WriteLine("Windows Service:");
      System.Console.WriteLine ("         apir install        Install the apir web service as a Windows Service");
      System.Console.WriteLine ("         apir start          Start the apir windows service");
      System.Console.WriteLine ("         apir stop           Stop the apir windows service");
      System.Console.WriteLine ("         apir uninstall      Remove the Windows Service");

      System.Console.WriteLine("relayhub.example relay services:");
      System.Console.WriteLine ("         apir register -email:XX@YY.COM    Register your email and get your apirKey in apir.config");
      System.Console.WriteLine("         apir registerApi -name:XYZ  Register you api with relayhub.example");

    }
  }

}
