using GarveRa.Services.Services.Export;

namespace GarveRa.WPF.ViewModels.Export;

/// <summary>
/// Zeigt in der Dateityp-Auswahl einen Format-Eintrag an.
/// </summary>
public sealed record ExportFormatOption(ExportFormat Format, string Label);
