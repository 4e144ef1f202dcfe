using System;
using System.Collections.Generic;

namespace GarveRa.Licensing.Contracts;

/// <summary>
/// Shared feature unlock/lock catalog per plan. Server and client should agree with this mapping.
/// </summary>
public static class LicensePlanFeatureCatalog
{
    /// <summary>
    /// Free unlocks no features; an empty list is a valid answer, not a missing mapping.
    /// </summary>
    private static readonly AppFeature[] FreeFeatures =
    [
    ];

    private static readonly AppFeature[] PaidFeatures =
    [
        AppFeature.UserTemplates,
        AppFeature.CrossListDuplicateComparison,
    ];

    /// <summary>
    /// Any plan value outside Free and Paid throws rather than unlocking nothing.
    /// </summary>
    public static IReadOnlyList<AppFeature> GetFeatures(LicensePlan plan)
    {
        return plan switch
        {
            LicensePlan.Free => FreeFeatures,
            LicensePlan.Paid => PaidFeatures,
            _ => throw new ArgumentOutOfRangeException(nameof(plan), plan, null),
        };
    }
}
