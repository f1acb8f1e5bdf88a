using Microsoft.CSharp;

using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Http;

namespace ApirLib
{
  public static class DllBuilder
  {
    /// <summary>
    /// Compiles the generated controllers and loads them, with their XML comments in
    /// outPath + "xmlComments.xml". On errors they go to outPath + "swaError.txt" and null is returned.
    /// </summary>
    public static Assembly BuildDll(string code, string outPath)
    {
      var parameters = new CompilerParameters { GenerateInMemory = true };
      parameters.ReferencedAssemblies.AddRange(new[]
      {
        "System.dll", "System.Core.dll", "System.Net.Http.dll",
        typeof(ApiController).Assembly.Location, Assembly.GetExecutingAssembly().Location
      });
      // The compiler drops backslashes from this path, so it is given with forward slashes.
      parameters.CompilerOptions = "/doc:\"" + Path.GetFullPath(outPath + "xmlComments.xml").Replace('\\', '/') + "\"";

      var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, code);
      if (results.Errors.HasErrors)
      {
        File.WriteAllLines(outPath + "swaError.txt", results.Errors.Cast<CompilerError>().Select(e => e.ToString()));
        return null;
      }
      return results.CompiledAssembly;
    }
  }
}
