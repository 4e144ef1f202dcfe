namespace GarveRa.WPF.Models;

/// <summary>File facts, validation state, sheet names and first-sheet rows of a chosen import file.</summary>
public class FilePreviewInfo
{
    public string FileName { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    public string FileExtension { get; set; } = string.Empty;

    public long FileSize { get; set; }

    public DateTime LastModified { get; set; }

    public bool IsValid { get; set; }

    public string ValidationMessage { get; set; } = string.Empty;

    public List<string> SheetNames { get; set; } = new();

    public ExcelDataModel? PreviewData { get; set; }
}
