using System.Globalization;
using GarveRa.WPF.Converters;

namespace GarveRa.WPF.ViewModels.Templates;

/// <summary>A value/label pair backing one option of a radio set or combo box in the template editors.</summary>
public sealed record TemplateOption<T>(T Value, string Label);

/// <summary>
/// Builds value/label option lists from enum types via EnumDisplayConverter, so labels come from the
/// converter rather than being hardcoded in markup.
/// </summary>
public static class TemplateOptions
{
    /// <summary>Every value of enum <typeparamref name="T"/> paired with its display label, in declaration order.</summary>
    public static IReadOnlyList<TemplateOption<T>> FromEnum<T>() where T : struct, Enum
    {
        // Each call builds its own converter; labels use the current culture at call time.
        var converter = new EnumDisplayConverter();
        // If the converter returns null, the enum member name becomes the label, so every option
        // still has text.
        return Enum.GetValues<T>()
            .Select(v => new TemplateOption<T>(v, converter.Convert(v, typeof(string), null, CultureInfo.CurrentCulture)?.ToString() ?? v.ToString()))
            .ToList();
    }

    /// <summary>Display label for a single enum value, e.g. for a summary line; one of the labels FromEnum produces.</summary>
    public static string Label<T>(T value) where T : struct, Enum
        => new EnumDisplayConverter().Convert(value, typeof(string), null, CultureInfo.CurrentCulture)?.ToString() ?? value.ToString();
}
