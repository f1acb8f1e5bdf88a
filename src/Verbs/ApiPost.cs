/*
 * Sends JSON POST requests to the base address in settings and blocks on each async call. Login
 * posts the configured tenant, user and password to Account/Authenticate and returns the result
 * from the reply. That result can be passed as authToken to Post or PostD, which send it as a
 * Bearer header to paths under services/app/. Each call creates and disposes its own HttpClient.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using ApirLib;
using NLog;
using System.Dynamic;

namespace SolleTo.Verbs
{
    public class ApiPost
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read once when the class is first used, so later changes to the settings are not seen by
        /// these methods.
        /// </summary>
        private static ApirSettings settings = ApirSettings.Read();
        public static string Login()
        {
            // Without a configured user no request is sent and an empty string is returned, which
            // Post and PostD treat as no token and send no Authorization header.
            if(settings.apirUser != null && settings.apirUser.Length > 0 )
            {
                using (var client = new HttpClient())
                {
                    var loginData = new { tenancyName = settings.apirTenant, usernameOrEmailAddress = settings.apirUser, password = settings.apirPassword };
                    var content = new StringContent(JsonConvert.SerializeObject(loginData), Encoding.UTF8, "application/json");

                    var postResult = client.PostAsync(settings.apirApi + "Account/Authenticate", content).Result;
                    // A non-success status throws here instead of returning null, so callers see
                    // HTTP failures as exceptions.
                    postResult.EnsureSuccessStatusCode();

                    if (postResult.Content != null)
                    {
                        var responseString = postResult.Content.ReadAsStringAsync().Result;
                        logger.Debug("API login response received");

                        Response postResponse = JsonConvert.DeserializeObject<Response>(responseString);
                        // An empty body deserializes to null; comparing with true also treats a
                        // missing success flag as failure.
                        if (postResponse == null || postResponse.success != true)
                        {
                            return  null;
                        }
                        return postResponse.result;
                    }
                }
                // This null and the one for a failed login differ from the empty string, which
                // means no user is configured.
                return null;
            }
            
            return "";
        }

        public static Response Post<TRequest>(TRequest postdata, string postUrl, string authToken)
        {
            Response postResponse = null;
            using (var client = new HttpClient())
            {
                if (authToken != null && authToken.Length > 0)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
                }
                var content = new StringContent(JsonConvert.SerializeObject(postdata), Encoding.UTF8, "application/json");
                logger.Debug("API post url:" + postUrl, content);

                // The base address is joined by plain concatenation, so settings.apirApi needs a
                // trailing slash for these paths to resolve.
                var postResult = client.PostAsync(settings.apirApi + "services/app/" + postUrl, content).Result;

                postResult.EnsureSuccessStatusCode();

                if (postResult.Content != null)
                {
                    var responseString = postResult.Content.ReadAsStringAsync().Result;
                    logger.Debug("API post responsstring: " + responseString);

                    // Unlike Login, the success flag is not checked here: the whole Response is
                    // returned, and it stays null if the body is empty.
                    postResponse = JsonConvert.DeserializeObject<Response>(responseString);

                }
            }
            return postResponse;
        }

        /// <summary>
        /// Same request as Post, but the reply becomes an ExpandoObject whose members follow the
        /// JSON keys, for replies that do not fit Response.
        /// </summary>
        public static ExpandoObject PostD<TRequest>(TRequest postdata, string postUrl, string authToken)
        {
            ExpandoObject postResponse = null;
            using (var client = new HttpClient())
            {
                

                if (authToken != null && authToken.Length > 0)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
                }

                

                var content = new StringContent(JsonConvert.SerializeObject(postdata), Encoding.UTF8, "application/json");

                logger.Debug("API post url:" + postUrl, content);

                var postResult = client.PostAsync(settings.apirApi + "services/app/" + postUrl, content).Result;

                postResult.EnsureSuccessStatusCode();

                if (postResult.Content != null)
                {
                    var responseString = postResult.Content.ReadAsStringAsync().Result;
                    logger.Debug("API post responsstring: " + responseString);

                    postResponse = JsonConvert.DeserializeObject<ExpandoObject>(responseString);

                }
            }
            return postResponse;
        }
    }
}
