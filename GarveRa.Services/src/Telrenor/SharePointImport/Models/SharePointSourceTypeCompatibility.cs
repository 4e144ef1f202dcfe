using Telrenor.SharePointImport.Models;

namespace Telrenor.SharePointImport.Models;

/// <summary>
/// Strict checks for workbook cell types vs SharePoint field schema types.
/// </summary>
public static class SharePointSourceTypeCompatibility
{
    /// <param name="fileColumnType">Workbook column inference (<paramref name="fileColumnType"/> is <see cref="SharePointColumnType.Unknown"/> for empty / unknown sample).</param>
    /// <param name="targetColumnType">Target SharePoint column type from list metadata.</param>
    /// <returns>Error text when incompatible; <see langword="null"/> when compatible.</returns>
    public static string? GetFileVersusTargetMismatchMessage(
        SharePointColumnType fileColumnType,
        SharePointColumnType targetColumnType)
    {
        // Only Number, Currency, DateTime and Boolean targets are checked; Text, Choice, User, Url
        // and every other target accept any file type and produce no message.
        if (!IsStrictTarget(targetColumnType))
        {
            return null;
        }

        // An unknown sample against a strict target is reported here, while
        // IsFileVersusTargetMismatch returns false for the same input, so the message is a warning
        // and not a counted mismatch.
        if (fileColumnType == SharePointColumnType.Unknown)
        {
            return
                "First data row is empty or type could not be inferred; cannot verify compatibility with "
                + FormatTypeName(targetColumnType) + ".";
        }

        if (IsCompatible(fileColumnType, targetColumnType))
        {
            return null;
        }

        return
            $"File column type ({FormatTypeName(fileColumnType)}) does not match SharePoint field type ({FormatTypeName(targetColumnType)}).";
    }

    /// <param name="fileColumnType">Workbook column inference (empty / unknown sample does not count as mismatch vs SharePoint schema).</param>
    /// <param name="targetColumnType">Target SharePoint column type from list metadata.</param>
    /// <returns><see langword="true"/> when the sample contradicts the strict type for this column.</returns>
    public static bool IsFileVersusTargetMismatch(
        SharePointColumnType fileColumnType,
        SharePointColumnType targetColumnType)
    {
        // Keep the Unknown rule in step with GetFileVersusTargetMismatchMessage: both skip
        // non-strict targets, but only this method lets an Unknown sample pass.
        if (!IsStrictTarget(targetColumnType) || fileColumnType == SharePointColumnType.Unknown)
        {
            return false;
        }

        return !IsCompatible(fileColumnType, targetColumnType);
    }

    private static bool IsStrictTarget(SharePointColumnType targetColumnType) =>
        targetColumnType is SharePointColumnType.Number or SharePointColumnType.Currency or SharePointColumnType.DateTime or SharePointColumnType.Boolean;

    private static bool IsCompatible(
        SharePointColumnType fileColumnType,
        SharePointColumnType targetColumnType)
    {
        // Number and Currency accept each other, so a Number file column fits a Currency field.
        // The Choice arm is never reached from the callers above, because Choice is not a strict
        // target.
        return targetColumnType switch
        {
            SharePointColumnType.DateTime => fileColumnType == SharePointColumnType.DateTime,
            SharePointColumnType.Number or SharePointColumnType.Currency => fileColumnType is
                SharePointColumnType.Number
                    or SharePointColumnType.Currency,
            SharePointColumnType.Boolean => fileColumnType == SharePointColumnType.Boolean,
            SharePointColumnType.Choice => fileColumnType == SharePointColumnType.Choice,
            _ => true,
        };
    }

    /// <summary>
    /// Only these members get friendly labels; every other type prints its enum name, so renaming
    /// an enum member changes the user-facing message text.
    /// </summary>
    private static string FormatTypeName(SharePointColumnType columnType) =>
        columnType switch
        {
            SharePointColumnType.User => "Person or group",
            SharePointColumnType.Url => "Hyperlink or picture",
            SharePointColumnType.DateTime => "Date and time",
            SharePointColumnType.ContentApprovalStatus => "Content approval status",
            SharePointColumnType.UnknownFutureValue => "Unknown (future value)",
            _ => columnType.ToString(),
        };
}
