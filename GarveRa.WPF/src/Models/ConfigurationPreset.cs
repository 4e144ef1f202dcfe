namespace GarveRa.WPF.Models;

/// <summary>A named set of configuration values, stored as JSON in the presets file.</summary>
public class ConfigurationPreset
{
    /// <summary>Presets are matched by this name, ignoring case.</summary>
    public string Name { get; set; } = string.Empty;
}
