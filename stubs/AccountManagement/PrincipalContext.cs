// Stand-in for System.DirectoryServices.AccountManagement (not in Mono; there are no Windows
// accounts here). ValidateCredentials checks the "name\user:password" lines of the file that the
// environment variable APIR_ACCOUNTS names; a context name with no lines refuses everyone.
using System;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
  public enum ContextType { Machine, Domain, ApplicationDirectory }

  public class PrincipalContext : IDisposable
  {
    readonly string name;

    public PrincipalContext(ContextType contextType, string name)
    {
      this.name = name;
    }

    public bool ValidateCredentials(string userName, string password)
    {
      string file = Environment.GetEnvironmentVariable("APIR_ACCOUNTS");
      return file != null && File.Exists(file) && File.ReadLines(file).Any(line => line.Trim() == $"{name}\\{userName}:{password}");
    }

    public void Dispose() { }
  }
}
