// Stand-in for the CLAP command-line parser (not served here): runs the [Verb] static method that
// args[0] names, binding "-name=value" options to its parameters.
using System;
using System.Linq;
using System.Reflection;

namespace CLAP
{
  [AttributeUsage(AttributeTargets.Method)]
  public class VerbAttribute : Attribute { }

  public static class Parser
  {
    public static void Run<T>(string[] args) => Run(args, typeof(T));

    public static void Run<T1, T2>(string[] args) => Run(args, typeof(T1), typeof(T2));

    static void Run(string[] args, params Type[] types)
    {
      var verb = types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        .FirstOrDefault(m => m.IsDefined(typeof(VerbAttribute)) && string.Equals(m.Name, args[0], StringComparison.OrdinalIgnoreCase));
      if (verb == null)
        throw new Exception($"Verb '{args[0]}' was not found");
      var parameters = verb.GetParameters();
      var values = parameters.Select(p => p.HasDefaultValue ? p.DefaultValue : p.ParameterType == typeof(bool) ? (object)false : null).ToArray();
      foreach (var arg in args.Skip(1))
      {
        int eq = arg.IndexOf('=');
        string name = (eq < 0 ? arg : arg.Substring(0, eq)).TrimStart('-', '/');
        var matches = parameters.Where(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length == 0)
          matches = parameters.Where(p => p.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length != 1)
          throw new Exception($"Unknown option '{name}' for verb '{verb.Name}'");
        var target = matches[0];
        // Here non-bool values are passed as raw strings, unlike CLAP, which converts an option's
        // text to the parameter's type, such as int or enum.
        values[target.Position] = target.ParameterType == typeof(bool)
          ? (object)(eq < 0 || bool.Parse(arg.Substring(eq + 1)))
          : arg.Substring(eq + 1);
      }
      try { verb.Invoke(null, values); }
      catch (TargetInvocationException e) { throw e.InnerException; }
    }
  }
}
