using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text.Json;
using GarveRa.WPF.Models;

namespace GarveRa.WPF.Services;

/// <summary>
/// Reads application configuration values and persists configuration presets as JSON.
/// </summary>
public class ConfigurationService : IConfigurationService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<ConfigurationService> _logger;

    /// <summary>Initializes the configuration service.</summary>
    /// <param name="configuration">Root application <see cref="IConfiguration"/>.</param>
    /// <param name="logger">Logger for lookup/save/load tracing.</param>
    public ConfigurationService(IConfiguration configuration, ILogger<ConfigurationService> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    /// <inheritdoc />
    public IConfiguration Configuration => _configuration;

    /// <summary>Gets a typed configuration section by name.</summary>
    /// <typeparam name="T">Type to bind the section to.</typeparam>
    /// <param name="sectionName">Name of the configuration section.</param>
    /// <returns>Bound instance of the requested type.</returns>
    public T GetSection<T>(string sectionName) where T : class, new()
    {
        try
        {
            var section = new T();
            // Bind only fills keys that are present; missing keys leave the values set by T's
            // constructor.
            _configuration.GetSection(sectionName).Bind(section);
            _logger.LogDebug("Retrieved configuration section: {SectionName}", sectionName);
            return section;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving configuration section: {SectionName}", sectionName);
            throw;
        }
    }

    /// <summary>Gets a configuration value by key.</summary>
    /// <param name="key">Configuration key.</param>
    /// <returns>The string value, or empty string when missing.</returns>
    public string GetValue(string key)
    {
        try
        {
            var value = _configuration[key];
            _logger.LogDebug("Retrieved configuration value for key: {Key}", key);
            return value ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving configuration value for key: {Key}", key);
            return string.Empty;
        }
    }

    /// <summary>Gets a configuration value by key with a fallback.</summary>
    /// <param name="key">Configuration key.</param>
    /// <param name="defaultValue">Value returned when key missing or empty.</param>
    /// <returns>Configured value or <paramref name="defaultValue"/>.</returns>
    public string GetValue(string key, string defaultValue)
    {
        try
        {
            var value = _configuration[key];
            if (string.IsNullOrEmpty(value))
            {
                _logger.LogDebug("Configuration value not found for key: {Key}, using default: {DefaultValue}", key, defaultValue);
                return defaultValue;
            }

            _logger.LogDebug("Retrieved configuration value for key: {Key}", key);
            return value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving configuration value for key: {Key}", key);
            return defaultValue;
        }
    }

    /// <summary>Gets an integer value, returning <paramref name="defaultValue"/> when missing or invalid.</summary>
    /// <param name="key">Configuration key.</param>
    /// <param name="defaultValue">Value returned when key missing or not parseable.</param>
    /// <returns>Parsed int or <paramref name="defaultValue"/>.</returns>
    public int GetIntValue(string key, int defaultValue = 0)
    {
        try
        {
            var value = _configuration[key];
            // int.TryParse uses the current culture; values with group separators or decimals fall
            // back to the default.
            if (string.IsNullOrEmpty(value) || !int.TryParse(value, out var result))
            {
                _logger.LogDebug("Configuration value not found or invalid for key: {Key}, using default: {DefaultValue}", key, defaultValue);
                return defaultValue;
            }

            _logger.LogDebug("Retrieved configuration int value for key: {Key}", key);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving configuration int value for key: {Key}", key);
            return defaultValue;
        }
    }

    /// <summary>Gets a boolean value, returning <paramref name="defaultValue"/> when missing or invalid.</summary>
    /// <param name="key">Configuration key.</param>
    /// <param name="defaultValue">Value returned when key missing or not parseable.</param>
    /// <returns>Parsed bool or <paramref name="defaultValue"/>.</returns>
    public bool GetBoolValue(string key, bool defaultValue = false)
    {
        try
        {
            var value = _configuration[key];
            // bool.TryParse accepts only "true" or "false" in any case; "1" or "yes" falls back to
            // the default.
            if (string.IsNullOrEmpty(value) || !bool.TryParse(value, out var result))
            {
                _logger.LogDebug("Configuration value not found or invalid for key: {Key}, using default: {DefaultValue}", key, defaultValue);
                return defaultValue;
            }

            _logger.LogDebug("Retrieved configuration bool value for key: {Key}", key);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving configuration bool value for key: {Key}", key);
            return defaultValue;
        }
    }

    /// <summary>Loads configuration presets from storage.</summary>
    /// <returns>Presets list — empty when file missing, JSON corrupt, or any I/O failure.</returns>
    public async Task<List<ConfigurationPreset>> LoadPresetsAsync()
    {
        try
        {
            // Presets live under roaming ApplicationData, unlike the column mappings under
            // LocalApplicationData.
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarveRa", "Presets");
            var presetsFile = Path.Combine(appDataPath, "presets.json");

            if (!File.Exists(presetsFile))
            {
                _logger.LogInformation("No presets file found, returning empty list");
                return new List<ConfigurationPreset>();
            }

            var json = await File.ReadAllTextAsync(presetsFile);
            var presets = JsonSerializer.Deserialize<List<ConfigurationPreset>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            _logger.LogInformation("Loaded {Count} presets from file", presets?.Count ?? 0);
            // A file whose JSON is the literal null deserializes to null and is treated as an
            // empty list.
            return presets ?? new List<ConfigurationPreset>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading presets");
            return new List<ConfigurationPreset>();
        }
    }

    /// <summary>Saves a configuration preset, replacing any existing preset with the same name.</summary>
    /// <param name="preset">Preset to upsert; matched by case-insensitive <see cref="ConfigurationPreset.Name"/>.</param>
    /// <exception cref="Exception">Rethrown after logging when the presets file cannot be written.</exception>
    public async Task SavePresetAsync(ConfigurationPreset preset)
    {
        try
        {
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarveRa", "Presets");
            Directory.CreateDirectory(appDataPath);

            var presetsFile = Path.Combine(appDataPath, "presets.json");
            // LoadPresetsAsync swallows errors and returns an empty list, so a corrupt file leads
            // this save to overwrite it with only the new preset.
            var presets = await LoadPresetsAsync();

            // Replace existing preset with same name
            var existingIndex = presets.FindIndex(p => p.Name.Equals(preset.Name, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                presets[existingIndex] = preset;
            }
            else
            {
                presets.Add(preset);
            }

            var json = JsonSerializer.Serialize(presets, new JsonSerializerOptions { WriteIndented = true });
            // The file is written directly with no temp-file step, so an interrupted write can
            // leave truncated JSON that the next load reads as empty.
            await File.WriteAllTextAsync(presetsFile, json);

            _logger.LogInformation("Saved preset: {PresetName}", preset.Name);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving preset: {PresetName}", preset.Name);
            throw;
        }
    }

    /// <summary>Deletes a configuration preset by name.</summary>
    /// <param name="presetName">Name of the preset to delete.</param>
    /// <exception cref="Exception">Rethrown after logging when the presets file cannot be written. Missing-file or missing-name conditions are logged at warning and resolve silently.</exception>
    public async Task DeletePresetAsync(string presetName)
    {
        try
        {
            var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarveRa", "Presets");
            var presetsFile = Path.Combine(appDataPath, "presets.json");

            if (!File.Exists(presetsFile))
            {
                _logger.LogWarning("No presets file found for deletion");
                return;
            }

            // A corrupt file loads as empty here, so the name is reported as not found and the
            // file is left unchanged.
            var presets = await LoadPresetsAsync();
            var presetToRemove = presets.FirstOrDefault(p => p.Name.Equals(presetName, StringComparison.OrdinalIgnoreCase));

            if (presetToRemove != null)
            {
                presets.Remove(presetToRemove);
                var json = JsonSerializer.Serialize(presets, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(presetsFile, json);

                _logger.LogInformation("Deleted preset: {PresetName}", presetName);
            }
            else
            {
                _logger.LogWarning("Preset not found for deletion: {PresetName}", presetName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting preset: {PresetName}", presetName);
            throw;
        }
    }

    /// <summary>Gets a specific configuration preset by name.</summary>
    /// <param name="presetName">Name of the preset to find.</param>
    /// <returns>Matching preset, or <see langword="null"/> when not found or load fails.</returns>
    public async Task<ConfigurationPreset?> GetPresetAsync(string presetName)
    {
        try
        {
            var presets = await LoadPresetsAsync();
            var preset = presets.FirstOrDefault(p => p.Name.Equals(presetName, StringComparison.OrdinalIgnoreCase));

            if (preset != null)
            {
                _logger.LogDebug("Retrieved preset: {PresetName}", presetName);
            }
            else
            {
                _logger.LogDebug("Preset not found: {PresetName}", presetName);
            }

            return preset;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving preset: {PresetName}", presetName);
            return null;
        }
    }
}
