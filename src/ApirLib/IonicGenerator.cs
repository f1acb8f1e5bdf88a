/*
 * Renders a mustache template with Stubble over data built from the procedure model. Every
 * resource is described under "resources". When a resource name is given, that resource's entries
 * are also copied to the top level, so a template can address it directly.
 */
using Stubble.Core.Builders;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ApirLib
{
  /// <summary>
  /// Renders an ionicgen mustache template from the database model.
  /// </summary>
  public static class IonicGenerator
  {
    public static string Build(Model model, string genType, string resourceName, string templateSource, string baseAddress)
    {
      var data = new Dictionary<string, object>
      {
        ["baseAddress"] = baseAddress,
        ["genType"] = genType,
        ["resources"] = model.controllers.Select(Resource).ToList()
      };
      if (resourceName != null)
      {
        // The name is matched ignoring case; an unknown name throws instead of rendering.
        var controller = model.controllers.Find(c => c.name.Equals(resourceName, StringComparison.OrdinalIgnoreCase));
        if (controller == null)
          throw new Exception($"Resource {resourceName} not found in the database");
        foreach (var pair in Resource(controller))
          data[pair.Key] = pair.Value;
      }
      return new StubbleBuilder().Build().Render(templateSource, data);
    }

    /// <summary>
    /// What the templates use of a resource: its names, its fields (the parameters of its
    /// procedures) and the verbs it has.
    /// </summary>
    static Dictionary<string, object> Resource(ControllerInfo controller)
    {
      string name = controller.name;
      // Only one trailing s is dropped: "Orders" gives "Order".
      string singular = name.EndsWith("s") ? name.Substring(0, name.Length - 1) : name;
      // Fields are the parameters of all the resource's procedures, without @, merged ignoring
      // case and with the paging parameters left out. The first occurrence of a name sets its
      // type, and the first field becomes the key.
      var fields = controller.procs.SelectMany(p => p.parameters)
        .GroupBy(p => p.name.TrimStart('@'), StringComparer.OrdinalIgnoreCase)
        .Where(g => g.Key != "page" && g.Key != "pageSize")
        .Select(g => new Dictionary<string, object> { ["name"] = g.Key, ["type"] = TypeScriptType(g.First().sqlType) })
        .ToList();
      var resource = new Dictionary<string, object>
      {
        ["name"] = name,
        ["nameLower"] = name.ToLower(),
        ["singular"] = char.ToUpper(singular[0]) + singular.Substring(1),
        ["singularLower"] = char.ToLower(singular[0]) + singular.Substring(1),
        ["fields"] = fields,
        ["key"] = fields.Count > 0 ? fields[0]["name"] : "id"
      };
      // Adds flags such as hasGet or hasDelete for each verb that has a procedure.
      foreach (var proc in controller.procs)
        resource["has" + proc.verb] = true;
      return resource;
    }

    static string TypeScriptType(string sqlType)
    {
      // Any type not listed, dates included, maps to string.
      switch (sqlType.ToLower())
      {
        case "bit": return "boolean";
        case "int": case "bigint": case "smallint": case "tinyint": case "decimal": case "numeric":
        case "float": case "real": case "money": case "smallmoney": return "number";
        default: return "string";
      }
    }
  }
}
