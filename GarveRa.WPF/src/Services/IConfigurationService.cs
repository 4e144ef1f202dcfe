using Microsoft.Extensions.Configuration;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Service for managing application configuration using Microsoft.Extensions.Configuration
/// </summary>
public interface IConfigurationService
{
    /// <summary>
    /// Gets the underlying configuration instance
    /// </summary>
    IConfiguration Configuration { get; }
    
    /// <summary>
    /// Gets a configuration section as the specified type
    /// </summary>
    /// <typeparam name="T">Type to bind to</typeparam>
    /// <param name="sectionName">Configuration section name</param>
    /// <returns>Bound configuration object</returns>
    T GetSection<T>(string sectionName) where T : class, new();
    
    /// <summary>
    /// Gets a configuration value by key
    /// </summary>
    /// <param name="key">Configuration key (supports nested keys like "Authentication:ClientId")</param>
    /// <returns>Configuration value or null if not found</returns>
    string? GetValue(string key);
    
    /// <summary>
    /// Gets a configuration value by key with a default value
    /// </summary>
    /// <param name="key">Configuration key</param>
    /// <param name="defaultValue">Default value if key is not found</param>
    /// <returns>Configuration value or default value</returns>
    string GetValue(string key, string defaultValue);
    
    /// <summary>
    /// Gets an integer configuration value by key
    /// </summary>
    /// <param name="key">Configuration key</param>
    /// <param name="defaultValue">Default value if key is not found or invalid</param>
    /// <returns>Integer configuration value</returns>
    int GetIntValue(string key, int defaultValue = 0);
    
    /// <summary>
    /// Gets a boolean configuration value by key
    /// </summary>
    /// <param name="key">Configuration key</param>
    /// <param name="defaultValue">Default value if key is not found or invalid</param>
    /// <returns>Boolean configuration value</returns>
    bool GetBoolValue(string key, bool defaultValue = false);
    
    /// <summary>
    /// Loads all available configuration presets from the configuration source
    /// </summary>
    /// <returns>List of available configuration presets</returns>
    Task<List<ConfigurationPreset>> LoadPresetsAsync();
    
    /// <summary>
    /// Saves a configuration preset to the configuration source
    /// </summary>
    /// <param name="preset">The preset to save</param>
    /// <returns>Task representing the save operation</returns>
    Task SavePresetAsync(ConfigurationPreset preset);
    
    /// <summary>
    /// Deletes a configuration preset from the configuration source
    /// </summary>
    /// <param name="presetName">Name of the preset to delete</param>
    /// <returns>Task representing the delete operation</returns>
    Task DeletePresetAsync(string presetName);
    
    /// <summary>
    /// Gets a specific preset by name
    /// </summary>
    /// <param name="presetName">Name of the preset to retrieve</param>
    /// <returns>The preset if found, null otherwise</returns>
    Task<ConfigurationPreset?> GetPresetAsync(string presetName);
}
