using Newtonsoft.Json;

using System;
using System.IO;

namespace ApirLib
{
  /// <summary>
  /// The settings in apir.json, in the working folder.
  /// </summary>
  public class ApirSettings
  {
    const string FileName = "apir.json";

    public string ConnectionString { get; set; } = "";
    public string BaseAddress { get; set; } = "http://localhost:8080/";
    public string UserValidator { get; set; } = "";
    public string DomainValidate { get; set; } = "";
    public string MachineValidate { get; set; } = "";
    /// <summary>Resources open without login, comma-separated.</summary>
    public string FreeResources { get; set; } = "";
    public string OutPath { get; set; } = "cs\\";
    public bool Swagger { get; set; }
    public bool SwaggerUI { get; set; }
    public bool RelayHost { get; set; }
    public string ApirKey { get; set; } = "";
    public string ServiceKey { get; set; } = "";
    /// <summary>Base address of the relay service's API.</summary>
    public string apirApi { get; set; } = "";
    public string apirUser { get; set; } = "";
    public string apirPassword { get; set; } = "";
    public string apirTenant { get; set; } = "";

    [JsonIgnore]
    public string SettingsReadFrom { get; set; }

    /// <summary>
    /// The settings in apir.json; the defaults when there is no such file; null when it cannot be read.
    /// </summary>
    public static ApirSettings Read()
    {
      try
      {
        if (!File.Exists(FileName))
          return new ApirSettings();
        var settings = JsonConvert.DeserializeObject<ApirSettings>(File.ReadAllText(FileName)) ?? new ApirSettings();
        settings.SettingsReadFrom = Path.GetFullPath(FileName);
        return settings;
      }
      catch (Exception)
      {
        return null;
      }
    }

    public static ApirSettings Get()
    {
      return Read();
    }

    public static void Write(ApirSettings settings)
    {
      File.WriteAllText(FileName, JsonConvert.SerializeObject(settings, Formatting.Indented));
    }
  }
}
