/*
 * Features unlocked per plan by LicensePlanFeatureCatalog: Free unlocks none, Paid both.
 */
namespace GarveRa.Licensing.Contracts;

public enum AppFeature
{
    UserTemplates = 0,
    CrossListDuplicateComparison = 1,
}
