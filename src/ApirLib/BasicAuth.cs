/*
 * Authenticates Web API requests with HTTP Basic credentials. BasicAuthMessageHandler decodes the
 * Authorization header, splits it at the first colon and asks SwaPrincipalProvider for a
 * principal. The provider tries the validator procedure, then the domain, then the machine, and
 * stops at the first that accepts. An accepted login becomes both the thread's and the request
 * context's principal; a failed one gets 401 at once. Requests without a Basic header pass through
 * unchanged.
 */
using ApirLib;

using System;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Apir
{
  /// <summary>
  /// The principal for a user name and password that a configured check accepts: the validator
  /// procedure, the Windows domain or the machine.
  /// </summary>
  public class SwaPrincipalProvider
  {
    readonly string connectionString, userValidator, domainValidate, machineValidate;

    public SwaPrincipalProvider(string connectionString, string userValidator, string domainValidate, string machineValidate)
    {
      this.connectionString = connectionString;
      this.userValidator = userValidator;
      this.domainValidate = domainValidate;
      this.machineValidate = machineValidate;
    }

    public IPrincipal CreatePrincipal(string userName, string password)
    {
      // Each check runs only when its setting is non-empty, and || stops at the first success, so
      // the order is validator, domain, machine. With all three settings empty, no login passes.
      bool valid = (userValidator?.Length > 0 && new UserValidator(connectionString, userValidator).IsValid(userName, password))
        || (domainValidate?.Length > 0 && ValidateAccount(ContextType.Domain, domainValidate, userName, password))
        || (machineValidate?.Length > 0 && ValidateAccount(ContextType.Machine, machineValidate, userName, password));
      // Null means refusal, which the handler turns into 401. The principal has no roles, so
      // IsInRole is false for every role.
      return valid ? new GenericPrincipal(new GenericIdentity(userName, "Basic"), new string[0]) : null;
    }

    static bool ValidateAccount(ContextType type, string name, string userName, string password)
    {
      using (var context = new PrincipalContext(type, name))
        return context.ValidateCredentials(userName, password);
    }
  }

  /// <summary>
  /// Reads an Authorization: Basic header: a bad login gets 401, a good one becomes the request's
  /// principal. Every 401 carries the Basic challenge.
  /// </summary>
  public class BasicAuthMessageHandler : DelegatingHandler
  {
    public SwaPrincipalProvider PrincipalProvider { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
      var authorization = request.Headers.Authorization;
      if (authorization != null && authorization.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase))
      {
        IPrincipal principal = null;
        try
        {
          // Bad Base64 throws FormatException, caught below; principal stays null and the answer
          // is 401 rather than 500. Splitting at the first colon keeps colons in the password:
          // "bob:a:b" gives user "bob" and password "a:b".
          string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Parameter ?? ""));
          int colon = credentials.IndexOf(':');
          if (colon >= 0)
            principal = PrincipalProvider.CreatePrincipal(credentials.Substring(0, colon), credentials.Substring(colon + 1));
        }
        catch (FormatException)
        {
        }
        if (principal == null)
          return Challenge(new HttpResponseMessage(HttpStatusCode.Unauthorized));
        Thread.CurrentPrincipal = principal;
        request.GetRequestContext().Principal = principal;
      }
      var response = await base.SendAsync(request, cancellationToken);
      // The challenge is also added to 401s raised further down, e.g. by an [Authorize] controller
      // reached without any header.
      return response.StatusCode == HttpStatusCode.Unauthorized ? Challenge(response) : response;
    }

    static HttpResponseMessage Challenge(HttpResponseMessage response)
    {
      response.Headers.WwwAuthenticate.Add(new AuthenticationHeaderValue("Basic", "realm=\"apir\""));
      return response;
    }
  }
}
