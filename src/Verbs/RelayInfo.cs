/*
 * Property bag for relay details: service bus address, issuer secret, service name and a server
 * message.
 */
namespace SolleTo.Verbs
{
  public class RelayInfo
  {
    public string ServiceBusAddress { get; set; }
    public string IssuerSecret { get; set; }
    public string ServiceName { get; set; }
    public string ServerMessage { get; set; }
  }


}
