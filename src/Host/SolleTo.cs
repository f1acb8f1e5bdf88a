/*
 * Hosts a self-built Web API: Start checks the version with a remote service, reads the procedure
 * model from the database named in the settings, generates and compiles C# source for it, and
 * serves the result with HttpSelfHostServer. The settings are read once, when the object is
 * constructed, and are shared by every step of Start. Stop closes the server that Start opened, so
 * Start must run first for Stop to do anything.
 */
using ApirLib;
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IdentityModel.Selectors;
using System.ServiceModel;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.SelfHost;

namespace SolleTo.Host
{
    public class SolleTo
    {

        /// <summary>
        /// Set only once Start reaches the point of building the server; it stays null if Start
        /// returns early or throws before then.
        /// </summary>
        private HttpSelfHostServer server;
        private ApirLib.ApirSettings settings = ApirLib.ApirSettings.Read();
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public string CurrentVersion
        {
            get
            {
                if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
                {
                    return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
                }
                else
                {
                    return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor;
                }

            }
        }
        /// <summary>
        /// Only logs what it finds: every failure, including exceptions, is caught here, so an
        /// unreachable version service never stops Start.
        /// </summary>
        private void CheckVersion()
        {
            try
            {

                var token = global::SolleTo.Verbs.ApiPost.Login();
                if (token == null)
                    logger.Error("Cannot log into relay.example");

                // An empty token ends the check quietly; the error above is logged only for null.
                if (token == "")
                    return;

                // The result is dynamic, so success and result.serverMessage are bound at run time
                // to whatever the response carries.
                dynamic retval = global::SolleTo.Verbs.ApiPost.PostD(new global::SolleTo.Verbs.VersionInfo(), $"relayInfo/GetVersionInfo?version={this.CurrentVersion}", token);

                if (!retval.success)
                {
                    logger.Error($"Cannot get VersionInfo from relay.example");
                }
                else if (retval.result != null && retval.result.serverMessage != null && retval.result.serverMessage.Length > 0)
                {
                    logger.Warn(retval.result.serverMessage);
                }
            }
            catch (Exception)
            {
                logger.Error($"Cannot get VersionInfo from relay.example");
            }
            return;
        }

        public void Start()
        {
            logger.Info($"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name}, version: { CurrentVersion} ");
            try
            {
                logger.Trace("Calling checkversion");
                CheckVersion();

                logger.Trace("Setting baseAddress");
                Uri baseAddress = new Uri(settings.BaseAddress
                    );

                // Any one of the three validator settings being non-empty switches the generated
                // code to its authenticated form.
                bool useSwa = settings.UserValidator?.Length > 0
                        || settings.DomainValidate?.Length > 0
                        || settings.MachineValidate?.Length > 0;

                // Without a connection string neither the model nor the generated code can be
                // built, so startup stops here with a fatal log instead of an exception.
                if (settings.ConnectionString == null || settings.ConnectionString.Length == 0)
                {
                    logger.Fatal("ConnctionString missing in apir.json. Hint:  apir connection");
                    return;
                }

                logger.Info("Reading database apir procedures");

                var swaModel = ModelBuilder.ConstructModel(settings.ConnectionString);
                if (swaModel == null)
                    throw new Exception("Cannot construct model");

                // Counts procedures across all controllers for the log line; two resources with 3
                // and 4 procedures give Procedures=7.
                int count = 0;
                foreach (var controller in swaModel.controllers)
                {
                    foreach (var proc in controller.procs)
                    {
                        count++;
                    }
                }

                logger.Info($"API Info read from database. Resources={swaModel.controllers.Count}, Procedures={count}");

                // The free resources and connection string are passed through so the generated
                // code can use them.
                var code = CodeBuilder.BuildCode(swaModel, useSwa, settings.FreeResources, settings.ConnectionString);

                // The generated source is written to disk only when an output path is set.
                if (settings.OutPath != null && settings.OutPath.Length > 0)
                {
                    System.IO.Directory.CreateDirectory(settings.OutPath.Replace('\\', Path.DirectorySeparatorChar));
                    using (var sw = new StreamWriter(settings.OutPath + "swaFile.cs"))
                    {
                        sw.Write(code);
                    }
                }
                logger.Info($"Code built and saved at {settings.OutPath + "swaFile.cs"}");

                // A null assembly means compilation failed; the path given in the log below is
                // where the error file is expected.
                var assembly = DllBuilder.BuildDll(code, settings.OutPath);

                if (assembly == null)
                {
                    logger.Fatal($"Compile Error. See errorfile at:{settings.OutPath + "swaError.txt"} and source at {settings.OutPath + "swaFile.cs"} ");
                    return;
                }


                logger.Debug("Compiled  OK");
                // Swagger, the exception logger, routes and message handlers must all be added to
                // this configuration before the server is created from it.
                var config = new HttpSelfHostConfiguration(baseAddress);

                if (settings.Swagger)
                    SwaggerConfig.Register(config);

                config.Services.Add(typeof(IExceptionLogger), new NLogExceptionLogger());

                var userpass = settings.UserValidator;
                // A transport validator makes the listener refuse every request without
                // credentials, so it is left out when some resources are free; the
                // BasicAuthMessageHandler below checks the same logins.
                if (userpass != null && userpass.Length > 0 && !(settings.FreeResources?.Length > 0))
                {
                    config.UserNamePasswordValidator = new UserValidator(settings.ConnectionString, userpass);
                }

                // define Controller/Action-based routes
                config.Routes.MapHttpRoute(
                    name: "DefaultApi",
                    routeTemplate: "{controller}/{id}",
                    defaults: new { id = RouteParameter.Optional }
                );

                // Checks credentials per request, using the same validator settings that decided
                // the value of useSwa.
                config.MessageHandlers.Add(new Apir.BasicAuthMessageHandler
                {
                    PrincipalProvider = new Apir.SwaPrincipalProvider(settings.ConnectionString, settings.UserValidator
                    , settings.DomainValidate, settings.MachineValidate)
                });
                config.MessageHandlers.Add(new CorsDelegatingHandler());

                server = new HttpSelfHostServer(config);

                try
                {
                    // Wait wraps failures in an AggregateException, which is why the check below
                    // looks at InnerException.
                    server.OpenAsync().Wait();
                }
                catch (System.Exception ex)
                {
                    // Denied access to the address is treated as a missing URL reservation: the
                    // port is registered, then the server is closed and opened again once; other
                    // failures go on to the outer handler.
                    if (ex.InnerException is AddressAccessDeniedException )
                    {
                        var uri = new Uri(settings.BaseAddress);
                        logger.Error($"App needs access to listen to port {uri.Port}, calling netsh command");
                        NetAclChecker.AddAddress(uri.Port.ToString());
                        server.CloseAsync().Wait();
                        server.OpenAsync().Wait();
                    }
                    else
                        throw ex;
                }

                logger.Info("Listening on " + baseAddress);

                // Opens the Swagger page in the default browser on the local machine.
                if (settings.SwaggerUI)
                    Process.Start(baseAddress + "/swagger");
            }
            catch (Exception exception)
            {
                logger.Fatal($"Could not start server: { exception.GetBaseException().Message}");

                // The fatal message is logged first, then the exception is rethrown so the caller
                // still sees the failure.
                throw exception;
            }
        }

        public void Stop()
        {
            // Does nothing when Start never created a server.
            if (server == null)
                return;
            server.CloseAsync().Wait();
            server.Dispose();
        }

    }
}
