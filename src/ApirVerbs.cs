/*
 * Command-line verbs, which CLAP dispatches from Program, run or fetch SQL scripts, register the
 * user and an API with the relay hub, edit and save settings, generate Ionic source files from
 * mustache templates, create stored procedures and pick a connection string in a dialog. Every
 * verb reads and changes one static settings object that is loaded once, and each verb that
 * changes it saves it with ApirSettings.Write. Register must succeed before RegisterApi, because
 * Register stores the ApirKey that RegisterApi requires and sends. IonicGen builds the database
 * model once into a static field and reuses it for later and recursive calls.
 */
using SolleTo.Verbs;

using ApirLib;

using Microsoft.Data.ConnectionUI;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace SolleTo
{
  /// <summary>
  /// Request body for the email registration call; the same email also travels in the query string.
  /// </summary>
  public class RegisterDto
  {
    public string email;
  }

  /// <summary>
  /// Request body for registering an API: its name and the user's ApirKey parsed as a GUID.
  /// </summary>
  public class RegisterServiceDto
  {
    public string ServiceName { get; set; }

    public Guid ApirKey { get; set; }
  }


  public class ApirVerbs
  {
    /// <summary>
    /// Loaded once when the class is first used; every verb reads and changes this same instance,
    /// so a value set by one verb is what ApirSettings.Write saves.
    /// </summary>
    static ApirSettings settings = ApirSettings.Get();

    /// <summary>
    /// Splits on lines that hold only GO, optionally followed by a repeat count and a trailing --
    /// comment, ignoring case; for example "a\nGO\nb\ngo 2 -- x\n" yields "a" and "b". Blank pieces
    /// are dropped and the rest are trimmed of spaces and line breaks.
    /// </summary>
    static IEnumerable<String> SplitSqlStatements(string sqlScript)
    {
      string[] lines = Regex.Split(sqlScript, @"^[\t ]*GO[\t ]*\d*[\t ]*(?:--.*)?$",
                               RegexOptions.Multiline |
                               RegexOptions.IgnorePatternWhitespace |
                               RegexOptions.IgnoreCase);

      return lines.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim(' ', '\r', '\n'));
    }

    /// <summary>
    /// Reads a script from url or, when no url is given, from a UTF-8 file, and runs it as a single
    /// call through SMO against settings.ConnectionString. Any failure, including an empty path, an
    /// empty script, a failed download or an SQL error, ends with only the exception message
    /// printed.
    /// </summary>
    [CLAP.Verb]
    static void SqlExec(string file = null, string url = null)
    {
      try
      {

        string sql = null;

        if (file == null && url == null)
        {
          System.Console.WriteLine("Usage: apir sqlexec -file:mySqlFile.sql");
          System.Console.WriteLine("       apir sqlexec -url:http://myserver/myurl");
          return;
        }

        if (url != null)
        {
          url = url.Replace('=', ':');
          using (WebClient wc = new WebClient())
          {
            sql = wc.DownloadString(url);
          }
        }
        else if (file.Length == 0)
        {
          throw new Exception("Unknown source ");
        }
        else
        {
          using (var sr = new StreamReader(new System.IO.FileStream(file, FileMode.Open, FileAccess.Read), Encoding.UTF8))
          {
            sql = sr.ReadToEnd();
          }
        }

        if (sql == null || sql.Length == 0)
        {
          throw new Exception("Cannot find script");
        }

        Server server = new Server(new ServerConnection(new SqlConnection(settings.ConnectionString)));
        server.ConnectionContext.ExecuteNonQuery(sql);

        System.Console.WriteLine("Sql script executed");
      }
      catch (Exception e)
      {
        System.Console.WriteLine(e.Message);
      }
    }

    /// <summary>
    /// Writes the SQL source that ModelBuilder retrieves for resource into file; when only a
    /// resource is given, the file name defaults to the resource plus .sql, so customers gives
    /// customers.sql. Errors print the full exception text, stack trace included.
    /// </summary>
    [CLAP.Verb]
    static void SqlRetrieve(string file = null, string resource = null)
    {
      try
      {
        if (file == null && resource != null)
        {
          file = resource + ".sql";
        }

        if (file == null) {
          System.Console.WriteLine("usage: apir sqlretrieve -file:mySqlFile.sql -resource:myResource");
          return;
        }
        
        string sql = ModelBuilder.RetrieveApiSource(settings.ConnectionString, resource);

        System.IO.File.WriteAllText(file, sql);

        // Counts newline characters: "a\nb\n" splits into three pieces, giving 2; a last line
        // without a trailing newline is not counted.
        int lineCount=  sql.Split('\n').Length - 1; 

        System.Console.WriteLine("{0} lines written to {1}", lineCount, file);

      }
      catch (Exception e)
      {
        System.Console.WriteLine(e.ToString());
      }
    }


    /// <summary>
    /// Registers a service bus namespace, marked as preferred, for the stored ApirKey with the
    /// relay hub, after logging in through ApiPost.
    /// </summary>
    [CLAP.Verb]
    public static void AddServiceBusNameSpace(string serviceBusAddress, string issuerSecret)
    {
      if (serviceBusAddress == null || serviceBusAddress.Trim().Length == 0)
      {
        System.Console.WriteLine("relayhub.example addServiceBusNameSpace:  ");
        System.Console.WriteLine("\tusage: apir addServiceBusNameSpace -serviceBusAddress:XXXX -issuerSecret:YYYYYYY  \n");
        return;
      }

      // Restores the ':' characters that Program replaced with '='.
      serviceBusAddress = serviceBusAddress.Replace('=', ':');
      string apirKey = settings.ApirKey;

      // A null token means the login failed, and nothing is posted.
      string authentication = ApiPost.Login();
      if (authentication == null)
      {
        System.Console.WriteLine("Cannot log into relayhub.example");
        return;
      }

      // The issuer secret is URL-escaped and a null secret is sent as empty; the request body is
      // an empty string.
      Response res = ApiPost.Post("",
      "relayInfo/AddServiceBusNameSpace?serviceBusAddress=" + serviceBusAddress +
      "&apirKey=" + apirKey + "&issuerSecret=" + Uri.EscapeDataString(issuerSecret ?? "") + "&prefered=true", authentication);

      if (res.success)
      {
        System.Console.WriteLine("New ServiceBusNameSpace successfully registered at relayhub.example");
      }
      else
      {
        // On failure the message is read from res.error.
        System.Console.WriteLine("Error adding serviceBusNameSpace {0} : {1}", serviceBusAddress, res.error.message);
      }
    }

    /// <summary>
    /// Registers the email with the relay hub; on success the returned result is saved as ApirKey
    /// in the settings file, where RegisterApi later requires it.
    /// </summary>
    [CLAP.Verb]
    public static void Register(string email)
    {
      if (email == null || email.Trim().Length == 0)
      {
        System.Console.WriteLine("relayhub.example registration:  Returns your API key for Relay use:");
        System.Console.WriteLine("\tusage: apir register -email:XXXX@YYYY.com \n");
        return;
      }

      RegisterDto dto = new RegisterDto();
      dto.email = email;

      string authentication = ApiPost.Login();
      if (authentication == null)
      {
        System.Console.WriteLine("Cannot log into relayhub.example");
        return;
      }
      
      // The email is sent both as the JSON body and, escaped, in the query string.
      Response res = ApiPost.Post(dto,"relayInfo/RegisterEmail?email=" + Uri.EscapeDataString(email), authentication);
      if (res.success)
      {
        System.Console.WriteLine("Mail address successfully registered at relayhub.example");

        // Ok, now update the apir.json with APIRKEY

        settings.ApirKey = res.result;

        ApirLib.ApirSettings.Write(settings);
      }
      else
      {
        System.Console.WriteLine("Error registering email {0} : {1}", email, res.error.message);
      }
    }

    /// <summary>
    /// Registers a named API under the stored ApirKey; on success it saves the returned service key
    /// and turns RelayHost on, so the next service start in Program hosts ApirRelayHost instead of
    /// the local host.
    /// </summary>
    [CLAP.Verb]
    public static void RegisterApi(string name)
    {
      if (name == null || name.Trim().Length == 0)
      {
        System.Console.WriteLine("relayhub.example register api:  Register a new api for relay. Name is typically 3 to 10 alfanumeric characters");
        System.Console.WriteLine("\tusage: apir registerApi -name:MYAPI \n");
        return;
      }

      string apirKey = settings.ApirKey;
      if (apirKey == null || apirKey.Length == 0)
      {
        System.Console.WriteLine("ApirKey is not defined. You must first register your email");
        return;
      }

      string authentication = ApiPost.Login();
      if (authentication == null)
      {
        System.Console.WriteLine("Cannot log into relayhub.example");
        return;
      }

      RegisterServiceDto dto = new RegisterServiceDto();
      dto.ServiceName = name;
      // An ApirKey that is not GUID text makes this throw before anything is posted; the parser
      // wrapper in Program prints the message.
      dto.ApirKey = new Guid(apirKey);

      Response res = ApiPost.Post<RegisterServiceDto>(dto, "relayInfo/RegisterService?serviceName=" + name + "&apirKey=" + apirKey, authentication);

      if (res.success)
      {
        System.Console.WriteLine("Service address successfully registered at relayhub.example");

        // Ok, now update the apir.json with SERVICEKEY

        settings.ServiceKey = res.result;

        settings.RelayHost = true;

        ApirLib.ApirSettings.Write(settings);
      }
      else
      {
        System.Console.WriteLine("Error registering api {0} : {1}", name, res.error.message);
      }
    }

    /// <summary>
    /// Maps the single value _ to an empty string so that a setting can be cleared from the command
    /// line; any other value is trimmed. Every caller checks for null first.
    /// </summary>
    static string getVal(string val)
      {
      if (val == "_")
        return "";
      else
        return val.Trim();
      }


    /// <summary>
    /// With no arguments, prints the current settings; otherwise changes only the settings given
    /// and saves all of them once at the end.
    /// </summary>
    [CLAP.Verb]
    public static void Config(string userValidator,  string domainValidate, string machineValidate,  string baseAddress,  string OutPath, string Swagger, string StartSwaggerUI, string RelayHost)
    {
      if (userValidator == null && domainValidate == null && baseAddress == null && OutPath == null && Swagger == null && StartSwaggerUI == null  &&  machineValidate == null  &&  RelayHost == null)
      {
        // Left-aligns the key to 20 characters and the value to 25 so that the description column
        // lines up.
        string format = "{0,-20} : {1, -25 } {2}";

        System.Console.WriteLine("apir configuration: ");
        System.Console.WriteLine("\tusage: apir config -KEY:VALUE \n");
        System.Console.WriteLine(format, "userValidator ", settings.UserValidator, "Stored procedure to validate a user");
        System.Console.WriteLine(format, "domainValidate", settings.DomainValidate, "Name of domain to validate a user");
        System.Console.WriteLine(format, "machineValidate", settings.MachineValidate, "Name of domain to validate a user");
        System.Console.WriteLine(format, "baseAddress    ", settings.BaseAddress, "Url to run from when running locally");
        System.Console.WriteLine(format, "RelayHost      ", settings.RelayHost?"yes":"no", "Use relayhub.example relay host (yes/no)");
        System.Console.WriteLine(format, "OutPath        ", settings.OutPath, "Path to store c# source files and compiler output");
        System.Console.WriteLine(format, "Swagger        ", settings.Swagger?"yes":"no", "Enable Swagger test / documentation (yes/no) ");
        System.Console.WriteLine(format, "StartSwaggerUI ", settings.SwaggerUI?"yes":"no", "Start browser with SwggerUI on RUN (yes/no)");
        return;
      }

      if (userValidator != null)
      {
        settings.UserValidator = getVal(userValidator);

      }
      if (domainValidate != null) 
      {
        settings.DomainValidate = getVal(domainValidate);
      }
      if (machineValidate != null) 
      {
        settings.MachineValidate = getVal(machineValidate);
      }
      if (baseAddress != null) 
      {
        settings.BaseAddress = getVal(baseAddress).Replace('=',':');
      }
      if (RelayHost != null)
      {
        // The comparison ignores case; any value other than yes, including no or true, sets false.
        // Swagger and StartSwaggerUI below follow the same rule.
        settings.RelayHost = RelayHost.ToLower() == "yes";
      }

      if (OutPath != null) 
      {
        settings.OutPath = getVal(OutPath);
      }

      if (Swagger != null) 
      {
        settings.Swagger = Swagger.ToLower() == "yes";
      }
      if (StartSwaggerUI != null) 
      {
        settings.SwaggerUI = StartSwaggerUI.ToLower() == "yes";
      }
      ApirLib.ApirSettings.Write(settings);
    }


    /// <summary>
    /// Opens the documentation URL with the shell's default handler.
    /// </summary>
    [CLAP.Verb]
    public static void Docs()
    {
      System.Diagnostics.Process.Start("http://product-docs.example/");
    }

    /// <summary>
    /// Alias of Docs, so both verb names work.
    /// </summary>
    [CLAP.Verb]
    public static void Documentation()
    {
      Docs();
    }

    /// <summary>
    /// Maps a generator type, ignoring case, to its backslash-terminated folder in the Ionic
    /// project; each page gets its own folder per resource and page type, so Contacts and list give
    /// src\pages\contacts-list\. An unknown type gives an empty string, which is the project root.
    /// </summary>
    static string GetIonicSubDir(string resourceType, string resourceName = "", string pageType = "")
    {
      switch (resourceType.ToLower())
      {
        case "service": return "src\\providers\\";
        case "api": return "src\\providers\\";
        case "model": return "src\\models\\";
        case "login": return "src\\pages\\login\\";
        case "page": return "src\\pages\\" + resourceName.ToLower() + "-" + pageType + "\\";
      }

      return "";
    }

    /// <summary>
    /// Renders one mustache template from the fixed folder c:\apir\templates for each output file
    /// and writes the result under ionicPath. The api and login types need no resourceName, page
    /// also needs pageType, and crud runs model, service and the list, edit and add pages in turn.
    /// </summary>
    [CLAP.Verb]
    public static void IonicGen(string genType, string ionicPath, string resourceName, string pageType, bool alter)
    {
      if (resourceName == null && genType != "api" && genType != "login")  // just generate api file
      {
        System.Console.WriteLine("Usage: apir ionicgen -resourceName:myResource -gentype:page -pagetype:add -ionicPath:c:\\myProjectDir");
        System.Console.WriteLine("             gentypes  = service / model / page / api / login/ crud");
        System.Console.WriteLine("             pagetypes = add / list / edit");
        System.Console.WriteLine("       apir ionicgen -r:contacts -g:page -p:list");
        return;
      }

      if (genType == "page" && pageType == null)
      {
        System.Console.WriteLine("Usage: apir ionicgen -resourceName:myResource -gentype:page -pagetype:add");
        System.Console.WriteLine("             pagetypes = add / list / edit");
        return;
      }

      if (ionicPath == null)
      {
        ionicPath = ".\\";
      }

      // Restores the ':' that Program rewrote, so c=\proj becomes c:\proj.
      ionicPath = ionicPath.Replace('=', ':');

      if (genType == "crud")
      {
        IonicGen("model", ionicPath, resourceName, "", alter);
        IonicGen("service", ionicPath, resourceName, "", alter);
        IonicGen("page", ionicPath, resourceName, "list", alter);
        IonicGen("page", ionicPath, resourceName, "edit", alter);
        IonicGen("page", ionicPath, resourceName, "add", alter);
        return;
      }

      // Built once and kept in the static field, so the five calls made for crud share one model.
      if (model == null)
        model = ModelBuilder.ConstructModel(settings.ConnectionString);

      string ionicDir = ionicPath;
      // Ensures a trailing backslash so that subfolders can be appended.
      if (ionicPath[ionicPath.Length - 1] != '\\')
      {
        ionicDir += "\\";
      }

      string resourceSingular = resourceName;
      // Drops a single trailing s for file names: contacts gives contact, and a name not ending in
      // s is used unchanged.
      if (resourceName != null && resourceName.EndsWith("s"))
      {
        resourceSingular = resourceName.Substring(0, resourceName.Length - 1);
      }

      string[] fileExtensions;

      // A page produces four files and login three, each from its own template; every other type
      // produces one file from a single template.
      if (genType == "page")
      {
        fileExtensions = new String[] { "html", "module.ts", "scss", "ts" };
      }
      else if (genType == "login")
      {
        fileExtensions = new String[] { "html", "scss", "ts" };
      }
      else
      {
        fileExtensions = new String[] { "" };
      }

      foreach (string fileExtension in fileExtensions)
      {

        string templateSource = null;

        string dir = "c:\\apir\\templates\\";

        if (genType == null || genType.Length == 0)
        {

          throw new Exception("Unknown ResourceType");
        }

        string templateFile;

        if (genType == "page")
        {
          // For example, pageType list with extension html reads list.html.mustache.
          templateFile = dir + pageType + "." + fileExtension + ".mustache";
        }
        else if (genType == "login")
        {
          templateFile = dir + "login." + fileExtension + ".mustache";
        }
        else
        {
          templateFile = dir + genType + ".mustache";
        }

        using (var sr = new StreamReader(new System.IO.FileStream(templateFile, FileMode.Open, FileAccess.Read), Encoding.UTF8))
        {
          templateSource = sr.ReadToEnd();
        }

        if (templateSource == null)
        {

          throw new Exception("Cannot read template for resourceType=" + genType);
        }

        string source = IonicGenerator.Build(model, genType, resourceName, templateSource, settings.BaseAddress);

        // Default name for model and service: the singular resource name with its first letter
        // lowercased plus .ts, so Contacts gives contact.ts in src\models\ or src\providers\.
        string filename = ionicDir + GetIonicSubDir(genType) + LowerCaseFirst(resourceSingular) + ".ts";

        if (genType == "page")
        {
          // Contacts, list and html give src\pages\contacts-list\contact-list.html.
          filename = ionicDir + GetIonicSubDir(genType, resourceName, pageType) + LowerCaseFirst(resourceSingular) + "-" + pageType + "." + fileExtension;
        }
        else if (genType == "login")
        {
          filename = ionicDir + GetIonicSubDir(genType) + "login." + fileExtension;
        }
        else if (genType == "api")
        {
          filename = ionicDir + GetIonicSubDir(genType) + "api.ts";
        }

        if (!Directory.Exists(ionicDir + GetIonicSubDir(genType, resourceName, pageType)))
        {
          // The folder is created using the platform separator; WriteAllText then replaces any
          // existing file.
          Directory.CreateDirectory((ionicDir + GetIonicSubDir(genType, resourceName, pageType)).Replace('\\', Path.DirectorySeparatorChar));
        }

        File.WriteAllText(filename, source);

        System.Console.WriteLine("IonicGen: {0} generated. ", filename);
      }
    }

    /// <summary>
    /// Null or empty input gives an empty string.
    /// </summary>
    static string LowerCaseFirst(string s)
    {
      if (string.IsNullOrEmpty(s))
        return string.Empty;

      return char.ToLower(s[0]) + s.Substring(1);
    }


    /// <summary>
    /// Creates one stored procedure per HTTP verb for a table, building the table model once and
    /// executing each generated script; the resource name defaults to the table name.
    /// </summary>
    [CLAP.Verb]
    public static void SqlGen(string table, string resource, string verbs, bool alter, bool filter, bool page)
    {
      if (table == null)
      {
        System.Console.WriteLine("Usage: apir sqlgen -table:myTable -resource=myResource -verbs:Get,Put,Post,Delete -alter -filter -page");
        System.Console.WriteLine("       apir sqlgen -t:myTable -r:myResource -v:Get -a");
        return;
      }

     
      if (resource == null)
      {
        resource = table;
      }

      string[] verbsArray;

      if (verbs == null)
      {
        verbsArray = new string[] { "Get", "Put", "Post", "Delete" };
      }
      else
      {
        // Pieces are not trimmed, so "Get, Put" yields "Get" and " Put".
        verbsArray = verbs.Split(',');
      }

      TableModel model = ModelBuilder.ConstructTableModel(settings.ConnectionString, table, resource);


      foreach (string verb in verbsArray)
      {

        string source = CodeBuilder.BuildTableProc(model, verb, filter, page);

        // An empty script is reported as an unknown verb, and nothing is executed for it.
        if (source.Length > 0)
        {
          if (alter)
          {
            // With alter, the drop statement for this resource and verb runs before the generated
            // script.
            string dropStatement = CodeBuilder.BuildDropProc(resource, verb);

            SqlProcBuilder.Exec(settings.ConnectionString, dropStatement);
          }

          SqlProcBuilder.Exec(settings.ConnectionString, source);

          System.Console.WriteLine("SqlGen: API_{0}_{1} generated. ", resource, verb);

        }
        else
        {
          System.Console.WriteLine("SqlGen: Unknown http verb {0}. (Try Get,Post,Put or Delete)  ", verb);
        }
      }
    }

    /// <summary>
    /// Cached database model shared by IonicGen calls; it stays null until the first call builds
    /// it.
    /// </summary>
    public static ApirLib.Model model = null;

    /// <summary>
    /// Runs the connection dialog on a new single-threaded-apartment thread, which Windows Forms
    /// dialogs require. The thread is not joined, but as a foreground thread it keeps the process
    /// alive until the dialog closes.
    /// </summary>
    [CLAP.Verb]
    public static void Connection()
    {
      Thread TaskThread = new Thread(new ThreadStart(GetConnectionString));

      // Make the thread an STA thread
      TaskThread.ApartmentState = ApartmentState.STA;

      TaskThread.Start();

    }

    /// <summary>
    /// Shows the data connection dialog for SQL Server or a SQL database file, prefilled with the
    /// current connection string; only OK saves the new string to the settings file.
    /// </summary>
    private static void GetConnectionString()
    {
      using (DataConnectionDialog dcd = new DataConnectionDialog())
      {
        // Optionally, you may specify the initial data source and provider
        dcd.DataSources.Add(DataSource.SqlDataSource);
        dcd.DataSources.Add(DataSource.SqlFileDataSource);
        dcd.SelectedDataSource = DataSource.SqlDataSource;
        dcd.SelectedDataProvider = DataProvider.SqlDataProvider;

        if (settings.ConnectionString != null)
        {
          dcd.ConnectionString = settings.ConnectionString;
        }

        // Show the dialog
        if (DataConnectionDialog.Show(dcd) == DialogResult.OK)
        {
          settings.ConnectionString = dcd.ConnectionString;

          ApirLib.ApirSettings.Write(settings);

        }
      }
    }


  }
}
