/*
 * Holds the latest version string and a server message.
 */
namespace SolleTo.Verbs
{
  public class  VersionInfo
  {
    public string LatestVersion { get; set; }
    public string ServerMessage { get; set; }
  }


}
