/*
 * Holds the outcome of comparing imported rows with an existing SharePoint list: site and list
 * ids, one counter per outcome, per-outcome groups of ItemInfo lists keyed by string, and
 * warnings. GetSummary renders these values as a multi-line text report.
 */
namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Container to hold business key analysis results
/// </summary>
public class BusinessKeyAnalysisResult
{
    public string SiteId { get; set; } = string.Empty;
    
    public string ListId { get; set; } = string.Empty;
    
    public int TotalExistingItems { get; set; }
    
    public int TotalMatchingItems { get; set; }
    
    public int TotalNewItems { get; set; }
    
    public int TotalMissingKeyItems { get; set; }
    
    public int TotalInFileDuplicateItems { get; set; }
    
    public int TotalExcelItems { get; set; }
    
    /// <summary>
    /// Each key maps to a list, so several rows that share one key stay together in one group.
    /// </summary>
    public Dictionary<string, List<ItemInfo>> MatchingItems { get; set; } = new();
    
    public Dictionary<string, List<ItemInfo>> NewItems { get; set; } = new();
    
    public Dictionary<string, List<ItemInfo>> MissingKeyItems { get; set; } = new();
    
    /// <summary>
    /// Colliding business keys found entirely within the imported files (second+ occurrence; first occurrence stays new).
    /// </summary>
    public Dictionary<string, List<ItemInfo>> InFileDuplicateItems { get; set; } = new();
    
    public List<string> Warnings { get; set; } = new();
    
    /// <summary>
    /// Get summary of the business key analysis
    /// </summary>
    public string GetSummary()
    {
        // The report reads the Total counters, not the dictionary sizes, so callers must set both;
        // only the warning count is taken from the list itself.
        return $"Business Key Analysis Summary:\n" +
               $"  - Site ID: {SiteId}\n" +
               $"  - List ID: {ListId}\n" +
               $"  - Existing SharePoint items: {TotalExistingItems}\n" +
               $"  - Matching items (to update): {TotalMatchingItems}\n" +
               $"  - New items (to create): {TotalNewItems}\n" +
               $"  - Items with missing keys: {TotalMissingKeyItems}\n" +
               $"  - Items skipped (in-file duplicate keys): {TotalInFileDuplicateItems}\n" +
               $"  - Total Excel items processed: {TotalExcelItems}\n" +
               $"  - Warnings: {Warnings.Count}";
    }
}
