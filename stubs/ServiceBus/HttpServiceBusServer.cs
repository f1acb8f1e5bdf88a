// Stand-in for the Azure Service Bus relay host (HttpServiceBusConfiguration/HttpServiceBusServer):
// no relay can be reached here, so it serves the configuration's Web API at the relay address on
// this machine, through Mono's SelfHost.
using System.Threading.Tasks;
using System.Web.Http.SelfHost;

namespace Apir
{
  public class HttpServiceBusConfiguration : HttpSelfHostConfiguration
  {
    public HttpServiceBusConfiguration(string address) : base(address)
    {
      Address = address;
    }

    public string Address { get; }
    public string IssuerName { get; set; }
    public string IssuerSecret { get; set; }
  }

  public class HttpServiceBusServer
  {
    readonly HttpSelfHostServer server;

    public HttpServiceBusServer(HttpServiceBusConfiguration configuration)
    {
      server = new HttpSelfHostServer(configuration);
    }

    public Task OpenAsync() => server.OpenAsync();

    public Task CloseAsync() => server.CloseAsync();
  }
}
