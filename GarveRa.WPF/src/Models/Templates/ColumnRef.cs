/*
 * Settable column description used by the template models. Each string starts empty rather than
 * null, and Required and ReadOnly start false.
 */
namespace GarveRa.WPF.Models.Templates;

/// <summary>Portable column pick (internal + display name for remapping).</summary>
public sealed class ColumnRef
{
    public string InternalName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public bool Required { get; set; }
    public bool ReadOnly { get; set; }
}
