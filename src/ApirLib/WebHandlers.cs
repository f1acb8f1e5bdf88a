/*
 * Adds CORS support and exception logging to the Web API pipeline. CorsDelegatingHandler answers
 * preflights itself and echoes the request's Origin on each response to a request that carried
 * one. NLogExceptionLogger logs each exception with the request's method and URI.
 */
using NLog;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.ExceptionHandling;

namespace ApirLib
{
  /// <summary>
  /// Answers CORS preflight requests and lets any origin read the responses.
  /// </summary>
  public class CorsDelegatingHandler : DelegatingHandler
  {
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
      // Requests without an Origin header are not cross-origin and pass through untouched.
      if (!request.Headers.TryGetValues("Origin", out var origin))
        return await base.SendAsync(request, cancellationToken);

      HttpResponseMessage response;
      // Preflights are answered here and never reach the controllers; they allow exactly the
      // method and headers that were asked for.
      if (request.Method == HttpMethod.Options && request.Headers.TryGetValues("Access-Control-Request-Method", out var method))
      {
        response = new HttpResponseMessage(HttpStatusCode.OK);
        response.Headers.Add("Access-Control-Allow-Methods", method);
        if (request.Headers.TryGetValues("Access-Control-Request-Headers", out var headers))
          response.Headers.Add("Access-Control-Allow-Headers", headers);
      }
      else
        response = await base.SendAsync(request, cancellationToken);
      // Echoing the first Origin value allows any origin.
      response.Headers.Add("Access-Control-Allow-Origin", origin.First());
      return response;
    }
  }

  /// <summary>
  /// Logs the exceptions that Web API meets through NLog.
  /// </summary>
  public class NLogExceptionLogger : ExceptionLogger
  {
    static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public override void Log(ExceptionLoggerContext context)
    {
      logger.Error(context.Exception, "{0} {1}: {2}", context.Request.Method, context.Request.RequestUri, context.Exception.GetBaseException().Message);
    }
  }
}
