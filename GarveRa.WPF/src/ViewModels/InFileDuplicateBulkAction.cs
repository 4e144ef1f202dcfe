/*
 * Bulk choices for duplicate rows inside one file; Description attributes give their display
 * labels.
 */
using System.ComponentModel;

namespace GarveRa.WPF.ViewModels
{
    public enum InFileDuplicateBulkAction
    {
        [Description("Keep First")]
        KeepFirst,

        [Description("Skip All")]
        SkipAll,

        [Description("Custom")]
        Custom
    }
}
