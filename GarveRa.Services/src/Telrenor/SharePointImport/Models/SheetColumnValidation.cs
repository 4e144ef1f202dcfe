namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Required-column check of one sheet against the list schema.
/// </summary>
public class SheetColumnValidation
{
    public string SheetName { get; set; } = string.Empty;

    public bool IsValid { get; set; }

    public List<MissingColumnInfo> MissingRequiredColumns { get; set; } = new();

    public List<string> Warnings { get; set; } = new();
}
