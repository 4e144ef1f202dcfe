using Telrenor.SharePointImport.Models;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Maps workbook column inference (<see cref="InferredFileColumnType"/>) to SharePoint schema types (<see cref="SharePointColumnType"/>).
/// </summary>
public static class FileColumnInferenceMapper
{
    /// <param name="inferred">Inferred column type from file data (Text / Number / DateTime path).</param>
    /// <returns>SharePoint column type used for schema validation.</returns>
    public static SharePointColumnType InferToSharePointColumnType(InferredFileColumnType inferred)
    {
        // Empty and Unknown both map to Unknown, which the compatibility checks treat as an
        // unverifiable sample rather than as Text, so a blank first row is never reported as a
        // text mismatch.
        return inferred switch
        {
            InferredFileColumnType.Number => SharePointColumnType.Number,
            InferredFileColumnType.DateTime => SharePointColumnType.DateTime,
            InferredFileColumnType.Text => SharePointColumnType.Text,
            InferredFileColumnType.Boolean => SharePointColumnType.Boolean,
            InferredFileColumnType.Unknown or InferredFileColumnType.Empty or _ => SharePointColumnType.Unknown,
        };
    }
}
