namespace GarveRa.WPF.ViewModels;

/// <summary>
/// Represents a row in the entitlements table, displaying a feature/capability and its enabled status.
/// </summary>
/// <param name="Name">The name of the feature or capability.</param>
/// <param name="Value">The display value shown in the grid (e.g., a checkmark or status icon).</param>
/// <param name="IsEnabled">Whether the feature/capability is enabled for the user.</param>
public sealed record EntitlementRow(string Name, string Value, bool IsEnabled);
