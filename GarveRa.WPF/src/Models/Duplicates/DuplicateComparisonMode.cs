/*
 * Selects whether duplicates are matched inside each list or across the selected lists.
 */
using System.ComponentModel;

namespace GarveRa.WPF.Models.Duplicates;

public enum DuplicateComparisonMode
{
    [Description("Within each list")]
    WithinEachList,

    [Description("Across selected lists")]
    AcrossSelectedLists
}
