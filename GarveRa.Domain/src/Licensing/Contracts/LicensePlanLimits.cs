using System;

namespace GarveRa.Licensing.Contracts;

/// <summary>
/// Quantity limits per plan. Null means unlimited.
/// </summary>
public static class LicensePlanLimits
{
    /// <summary>
    /// Maximum number of rows that can be imported in a single import run.
    /// </summary>
    public static int? GetMaxImportRowsPerImport(LicensePlan plan) =>
        plan switch
        {
            LicensePlan.Free => 10,
            LicensePlan.Paid => null,
            _ => throw new ArgumentOutOfRangeException(nameof(plan), plan, null),
        };

    /// <summary>
    /// Maximum number of rows that can be deleted in a single deletion run.
    /// </summary>
    public static int? GetMaxRowsDeletedPerRun(LicensePlan plan) =>
        plan switch
        {
            LicensePlan.Free => 5,
            LicensePlan.Paid => null,
            _ => throw new ArgumentOutOfRangeException(nameof(plan), plan, null),
        };

    /// <summary>
    /// Maximum number of items that can be restored in a single restore run.
    /// </summary>
    public static int? GetMaxRestoreItemsPerRun(LicensePlan plan) =>
        plan switch
        {
            LicensePlan.Free => 5,
            LicensePlan.Paid => null,
            _ => throw new ArgumentOutOfRangeException(nameof(plan), plan, null),
        };

    /// <summary>
    /// Maximum number of fuzzy-find results. Null = unlimited.
    /// </summary>
    public static int? GetMaxFuzzyFindResults(LicensePlan plan) =>
        plan switch
        {
            LicensePlan.Free => 5,
            LicensePlan.Paid => null,
            _ => throw new ArgumentOutOfRangeException(nameof(plan), plan, null),
        };

    /// <summary>
    /// Maximum number of rows that can be exported in a single export.
    /// </summary>
    public static int? GetMaxExportRows(LicensePlan plan) =>
        plan switch
        {
            LicensePlan.Free => 10,
            LicensePlan.Paid => null,
            _ => throw new ArgumentOutOfRangeException(nameof(plan), plan, null),
        };
}
