/*
 * Holds the observable state of the import execution screen and keeps the derived display
 * properties in step with it. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property that raises change notifications, and calls
 * the matching partial On...Changed hook after a new value is stored. Those hooks raise
 * PropertyChanged again for the derived properties whose getters read the changed state; otherwise
 * bindings to them would keep showing stale values. When a run completes successfully, the
 * completion hook also starts an asynchronous offer to save a template.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using GarveRa.WPF.Models;

using System.Collections.ObjectModel;

#pragma warning disable IDE0290
#pragma warning disable S125
namespace GarveRa.WPF.ViewModels
{
    public partial class ImportExecutionViewModel : ObservableObject
    {
        /// <summary>
        /// Starts as an empty string rather than null, as does the business key summary below.
        /// </summary>
        [ObservableProperty]
        private string _executionSummary = string.Empty;

        [ObservableProperty]
        private string _businessKeyAnalysisSummary = string.Empty;

        [ObservableProperty]
        private bool _hasBusinessKeyAnalysis;

        [ObservableProperty]
        private bool _canFinish;

        [ObservableProperty]
        private bool _canStartImport;

        [ObservableProperty]
        private ImportOutcome _outcome = ImportOutcome.None;

        [ObservableProperty]
        private bool _canCancelImport;

        [ObservableProperty]
        private bool _isCancellingImport;

        /// <summary>
        /// Has no initializer, so it stays null until it is first assigned.
        /// </summary>
        [ObservableProperty]
        private string _elapsedTime;

        /// <summary>
        /// The generated setter notifies only when the whole collection is replaced. Adding or
        /// removing rows is reported through the collection's own CollectionChanged event.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<FailedItemRow> _failedItems;

        [ObservableProperty]
        private bool _isPreImportValidationRunning;

        [ObservableProperty]
        private bool _showPreImportValidationSection;

        [ObservableProperty]
        private bool _preImportValidationBlocksStart;

        [ObservableProperty]
        private string _preImportValidationSummary;

        [ObservableProperty]
        private BulkObservableCollection<PreImportValidationRecordRow> _preImportValidationRecords;

        [ObservableProperty]
        private string _preImportValidationFilterText;

        [ObservableProperty]
        private bool _showImportRowLimitNotice;

        [ObservableProperty]
        private string _importRowLimitNoticeText;

        /// <summary>
        /// These preview counts start at zero until a preview assigns them.
        /// </summary>
        [ObservableProperty]
        private int _previewTotalInserts;

        [ObservableProperty]
        private int _previewTotalUpdates;

        [ObservableProperty]
        private int _previewTotalSkips;

        [ObservableProperty]
        private int _previewTotalInFileDuplicateSkips;

        [ObservableProperty]
        private bool _showPreImportAnalysis;

        [ObservableProperty]
        private bool _isPreImportAnalysisRunning;

        [ObservableProperty]
        private string _preImportAnalysisStatus;

        [ObservableProperty]
        private string _preImportProgressMessage;

        [ObservableProperty]
        private double _preImportOverallProgress;

        [ObservableProperty]
        private bool _showImportFileAccessWarning;

        [ObservableProperty]
        private string _importFileAccessWarningMessage;

        [ObservableProperty]
        private ObservableCollection<string> _busyImportFileNames;

        /// <summary>
        /// Refreshes the display properties that depend on the executing state.
        /// </summary>
        partial void OnIsExecutingChanged(bool value)
        {
            // Each notification is raised after the new IsExecuting value has been stored, so the
            // bound getters read the updated state.
            OnPropertyChanged(nameof(ShowReadyScreen));
            OnPropertyChanged(nameof(ShowDashboard));
            OnPropertyChanged(nameof(DashboardHeaderLabel));
            OnPropertyChanged(nameof(FriendlyHeaderTitle));
            OnPropertyChanged(nameof(BannerKind));
            OnPropertyChanged(nameof(BannerTitle));
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        /// <summary>
        /// Refreshes the display properties that depend on the completed state and offers to save a template
        /// after a successful run.
        /// </summary>
        partial void OnIsCompletedChanged(bool value)
        {
            // This list differs from the executing hook. It adds ShowBanner and the three
            // action-visibility properties, and it leaves out the header label, banner title and
            // banner subtitle.
            OnPropertyChanged(nameof(ShowReadyScreen));
            OnPropertyChanged(nameof(ShowDashboard));
            OnPropertyChanged(nameof(ShowBanner));
            OnPropertyChanged(nameof(FriendlyHeaderTitle));
            OnPropertyChanged(nameof(BannerKind));
            OnPropertyChanged(nameof(ShowEmptyFailedSection));
            OnPropertyChanged(nameof(ShowSuccessActions));
            OnPropertyChanged(nameof(ShowFailureActions));
            OnPropertyChanged(nameof(ShowStoppedActions));
            // The offer is made only when IsCompleted turns true and the banner reports success.
            // Resetting IsCompleted to false, or finishing unsuccessfully, only refreshes the
            // notifications above.
            if (value && IsBannerSuccess)
            {
                // The returned task is not awaited, so this handler returns without waiting for
                // the offer to finish.
                OfferSaveTemplateIfNoMatchAsync();
            }
        }

        /// <summary>
        /// Refreshes the banner subtitle when the status message changes.
        /// </summary>
        partial void OnStatusMessageChanged(string value)
        {
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        /// <summary>
        /// Refreshes the processed totals when the successful item count changes.
        /// </summary>
        partial void OnTotalSuccessfulItemsChanged(int value)
        {
            // TotalProcessed and ProcessedDisplay depend on the successful count and on the failed
            // count. For that reason, this hook and the failed-count hook raise the same three
            // names.
            OnPropertyChanged(nameof(TotalProcessed));
            OnPropertyChanged(nameof(ProcessedDisplay));
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        /// <summary>
        /// Refreshes the processed totals when the failed item count changes.
        /// </summary>
        partial void OnTotalFailedItemsChanged(int value)
        {
            OnPropertyChanged(nameof(TotalProcessed));
            OnPropertyChanged(nameof(ProcessedDisplay));
            OnPropertyChanged(nameof(BannerSubtitle));
        }

        /// <summary>
        /// Refreshes the operation breakdown visibility when the insert count changes.
        /// </summary>
        partial void OnTotalInsertsChanged(int value)
        {
            // ShowOperationBreakdown reads both the insert and update totals, so the update hook
            // raises it as well.
            OnPropertyChanged(nameof(ShowOperationBreakdown));
        }

        /// <summary>
        /// Refreshes the operation breakdown visibility when the update count changes.
        /// </summary>
        partial void OnTotalUpdatesChanged(int value)
        {
            OnPropertyChanged(nameof(ShowOperationBreakdown));
        }
    }
}
