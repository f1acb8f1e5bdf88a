// Stand-in for System.Deployment (ClickOnce); Mono's copy is empty and nothing is network deployed
// here.
using System;

namespace System.Deployment.Application
{
  public class ApplicationDeployment
  {
    public static bool IsNetworkDeployed => false;

    public static ApplicationDeployment CurrentDeployment => throw new InvalidOperationException("Not network deployed");

    public Version CurrentVersion { get; }
  }
}
