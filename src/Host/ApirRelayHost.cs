/*
 * Starts a self-hosted Web API endpoint on a relay bus address, then generates, saves and compiles
 * controller code from database procedures. Start first asks the remote service for version info,
 * where a failure is only logged. It then fetches relay details by the configured service key into
 * the relayInfo field and checks the connection string. Next it opens the server with
 * authentication, CORS and optional Swagger handlers, and finally builds a model, writes the
 * source and compiles it. Stop closes the server that Start opened, so it expects a successful
 * Start first.
 */
using SolleTo.Verbs;
using Apir;
using ApirLib;
using Newtonsoft.Json;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Http;

namespace SolleTo.Host
{
    public class ApirRelayHost
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set only when GetPropertiesFromNordazo succeeds; Start reads it afterwards, so it stays
        /// null if that call fails.
        /// </summary>
        private RelayInfo relayInfo;
        private HttpServiceBusServer server;
        /// <summary>
        /// Read once when the instance is constructed; every later step in Start uses this same
        /// snapshot.
        /// </summary>
        private ApirSettings settings = ApirSettings.Read();

        public ApirRelayHost()
        {
        }

        /// <summary>
        /// Logs in, posts the service key in the query string and copies four members of the
        /// dynamic result.result into relayInfo. It returns false on a failed login or an
        /// unsuccessful response and leaves relayInfo untouched in those cases.
        /// </summary>
        private bool GetPropertiesFromNordazo(String serviceKey)
        {
            String token;
            dynamic result;

            token = ApiPost.Login();
            if (token == null)
            {
                logger.Fatal("Cannot log into relayservice.example");
                return false;
            }

            // The response is dynamic, so a missing member fails at runtime rather than at compile
            // time.
            result = ApiPost.PostD(new RelayInfo(), String.Format("relayInfo/GetRelayInfo?serviceKey={0}", serviceKey), token);

            if (!result.success)
            {
                logger.Fatal("Cannot get RelayInfo from relayservice.example");
                return false;
            }

            relayInfo = new RelayInfo()
            {
                ServiceBusAddress = (string)result.result.serviceBusAddress,
                IssuerSecret = (string)result.result.issuerSecret,
                ServiceName = (string)result.result.serviceName,
                ServerMessage = (string)result.result.serverMessage
            };
            return true;
        }

        /// <summary>
        /// Same login-then-post flow as GetPropertiesFromNordazo, but it signals failure with null;
        /// exceptions from ApiPost reach Start, which catches them.
        /// </summary>
        private VersionInfo GetVersionInfo(String version)
        {
            String token;
            dynamic result;

            token = ApiPost.Login();
            if (token == null)
            {
                logger.Fatal("Cannot log into relayservice.example");
                return null;
            }

            result = ApiPost.PostD(new VersionInfo(), String.Format("relayInfo/GetVersionInfo?version={0}", version), token);

            if (!result.success)
            {
                logger.Fatal("Cannot get RelayInfo from relayservice.example");
                return null;
            }

            logger.Debug("GetVersionInfo: " + result);

            VersionInfo info = new VersionInfo
            {
                LatestVersion = (string)result.result.latestVersion,
                ServerMessage = (string)result.result.serverMessage
            };

            return info;
        }

        public string CurrentVersion
        {
            get
            {
                if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
                    return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
                else
                {
                    return Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
                }

            }
        }
        public bool Start()
        {
            logger.Info("{0}, version: {1} ", Assembly.GetExecutingAssembly().GetName().Name, CurrentVersion);

            VersionInfo info;
            // The version check is advisory: a null result or any exception is logged and startup
            // continues.
            try
            {
                info = GetVersionInfo(CurrentVersion);
                logger.Debug("VersionInfo", info);

                if (info != null)
                    if (info.ServerMessage != null && info.ServerMessage.Length > 0)
                        logger.Warn(info.ServerMessage);
            }
            catch (Exception e)
            {
                logger.Error("Cannot get latest version");
                logger.Debug(e);
            }

            // This throw comes before the server exists, so nothing needs closing.
            if (!GetPropertiesFromNordazo(settings.ServiceKey))
            {
                logger.Fatal("Could not obtain service details from relayservice.example using the configured service key");
                throw new Exception("Cannot Start");
            }

            if (settings.ConnectionString == null || settings.ConnectionString.Length == 0)
            {
                logger.Fatal("ConnctionString missing in nordazo.json");
                throw new Exception("Cannot Start");
            }

            if (relayInfo.ServerMessage != null && relayInfo.ServerMessage.Length > 0)
                logger.Warn(relayInfo.ServerMessage);

            String outPath;

            // The temp path ends with a separator, but a configured OutPath is joined directly to
            // "swaFile.cs", so it needs its own trailing separator.
            if (settings.OutPath == null || settings.OutPath.Length == 0)
                outPath = Path.GetTempPath();
            else
                outPath = settings.OutPath;

            try
            {
                // Start a self hosted server
                HttpServiceBusConfiguration config = new HttpServiceBusConfiguration(relayInfo.ServiceBusAddress + relayInfo.ServiceName + "/");
                config.IssuerName = "owner";
                config.IssuerSecret = relayInfo.IssuerSecret;

                // The id segment is optional, so both "items" and "items/5" map to the items
                // controller.
                config.Routes.MapHttpRoute(
                    name: "DefaultApi",
                    routeTemplate: "{controller}/{id}",
                    defaults: new { id = RouteParameter.Optional }
                );

                // Handlers see requests in the order they are added, so authentication runs before
                // the CORS handler.
                config.MessageHandlers.Add(new BasicAuthMessageHandler()
                {
                    PrincipalProvider = new SwaPrincipalProvider(settings.ConnectionString, settings.UserValidator, settings.DomainValidate, settings.MachineValidate)
                });

                config.MessageHandlers.Add(new ApirLib.CorsDelegatingHandler());

                if (settings.SwaggerUI)
                    SwaggerConfig.Register(config);

                // now assign logger service        
                config.Services.Add(typeof(System.Web.Http.ExceptionHandling.IExceptionLogger), new NLogExceptionLogger());

                logger.Info("Creating relayservice.example endpoint");

                server = new HttpServiceBusServer(config);
                server.OpenAsync().Wait();

                // True when any one of the three validator settings is non-empty; it is passed to
                // the code generator.
                bool validateUsers = (settings.UserValidator != null && settings.UserValidator.Length > 0) ||
                    (settings.DomainValidate != null && settings.DomainValidate.Length > 0) ||
                    (settings.MachineValidate != null && settings.MachineValidate.Length > 0);


                {
                    logger.Info("Reading database nordazo procedures");

                    // The model is built after the server is open, so a null model throws into the
                    // catch below, which closes the server.
                    Model model = ModelBuilder.ConstructModel(settings.ConnectionString);

                    if (model == null)
                        throw new Exception("Cannot construct model");

                    int procs = 0;
                    foreach (ControllerInfo controller in model.controllers)
                    {
                        foreach (ProcInfo proc in controller.procs)
                        {
                            procs++;
                        }
                    }
                    logger.Info("API Info read from database. Resources={0}, Procedures={1}", model.controllers.Count, procs);

                    String text = CodeBuilder.BuildCode(model, validateUsers, settings.FreeResources, settings.ConnectionString);

                    // After the fallback above, outPath is never null, so the file is always
                    // written.
                    if (outPath != null)
                    {
                        // Backslashes are turned into the platform separator before the directory
                        // is created.
                        Directory.CreateDirectory(outPath.Replace('\\', Path.DirectorySeparatorChar));
                        using (StreamWriter sw = new StreamWriter(outPath + "swaFile.cs"))
                        {
                            sw.Write(text);
                        }
                    }

                    logger.Info("Code built and saved at {0}", outPath + "swaFile.cs");

                    // A null assembly means compilation failed; the server is then closed and the
                    // method waits for a console line before returning false.
                    Assembly myDll = DllBuilder.BuildDll(text, outPath);

                    if (myDll == null)
                    {
                        logger.Fatal("Compile Error. See errorfile at:{0} and source at {1} ", outPath + @"swaError.txt", outPath + @"swaFile.cs");
                        server.CloseAsync().Wait();
                        System.Console.ReadLine();
                        return false;
                    }

                    logger.Info("Server is opened at {0}", config.Address);

                    // Launches the Swagger UI address with the system's default handler.
                    if (settings.SwaggerUI)
                        System.Diagnostics.Process.Start(config.Address + "swagger/ui/index");
                }
            }
            catch (Exception e)
            {
                // Logs the innermost exception message, closes an endpoint already opened and
                // then rethrows the exception to the caller unchanged.
                logger.Fatal("Could not start server: {0}", e.GetBaseException().Message);
                // The null check covers failures that happen before the server is assigned.
                server?.CloseAsync().Wait();
                throw;
            }

            return true;
        }

        /// <summary>
        /// Requires a prior successful Start; if server was never assigned, this call throws.
        /// </summary>
        public bool Stop()
        {
            server.CloseAsync().Wait();

            return true;
        }
    }
}
