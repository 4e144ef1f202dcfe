namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Rows of the import files that share one business key.
/// </summary>
public class InFileDuplicateGroup
{
    public string BusinessKey { get; set; } = string.Empty;

    public List<InFileDuplicateRow> Rows { get; set; } = new();

    /// <summary>
    /// Business key header and value pairs for display.
    /// </summary>
    public List<KeyValuePair<string, string>> BusinessKeyPairs { get; set; } = new();
}
