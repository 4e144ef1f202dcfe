namespace Telrenor.SharePointImport.Models
{
    /// <summary>
    /// Pre-import validation result which checks the presence of required
    /// columns in uploaded file(s) against SharePoint list schema(s).
    /// </summary>
    public class ColumnValidationResult
    {
        public List<SheetColumnValidation> SheetValidations { get; set; } = new List<SheetColumnValidation>();
        /// <summary>
        /// IsValid defaults to false, so a result is not valid until the validator sets it.
        /// </summary>
        public bool IsValid { get; set; }
        public string SiteId { get; set; } = string.Empty;
        public string ListId { get; set; } = string.Empty;
        public int TotalRequiredColumns { get; set; }
        /// <summary>
        /// TotalMissingRequiredColumns counts required columns that the uploaded file or files do
        /// not contain.
        /// </summary>
        public int TotalMissingRequiredColumns { get; set; }
        public int TotalWarnings { get; set; }
    }
}
