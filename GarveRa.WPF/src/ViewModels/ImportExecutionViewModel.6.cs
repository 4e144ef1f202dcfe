/*
 * Saves the wizard state as an import template and prepares step 7 by loading SharePoint list data
 * and running the business-key analysis. Saving a template overwrites any existing template with
 * the same name. The downloaded list items and columns are cached under a signature built from the
 * current wizard data, and are reused while that signature is unchanged. The analysis result is
 * cached together with a processing signature, so later code can tell whether it is stale.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarveRa.Core;
using GarveRa.WPF.Configuration;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Templates;
using GarveRa.WPF.Services;
using GarveRa.WPF.Services.Templates;
using Telrenor.SharePointImport.Models;
using Telrenor.SharePointImport.Services;

namespace GarveRa.WPF.ViewModels
{
    public partial class ImportExecutionViewModel : ObservableObject
    {
        public async Task ExecuteSaveTemplateAsync(string name)
        {
            // The match ignores case, so saving "Sales" when "sales" already exists overwrites
            // that template instead of adding a second one.
            var existing = (await _wizardTemplateService.LoadImportTemplatesAsync().ConfigureAwait(false))
                .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            // Reusing the matched Id and CreatedDate makes the save an overwrite, with only the
            // modified time set to now; an unmatched name gets a new Guid and a created date equal
            // to now.
            var id = existing?.Id ?? Guid.NewGuid();
            var now = DateTime.UtcNow;
            var createdDate = existing?.CreatedDate ?? now;
            var snapshot = WizardTemplateSnapshots.BuildImportTemplate(_wizardData, name, id, now, createdDate);
            await _wizardTemplateService.SaveAsync(snapshot).ConfigureAwait(false);
        }


        private async Task<(List<ItemInfo> Items, List<ColumnInfo> Columns)> EnsureStep7DataLoadedAsync(
            string accessToken,
            bool assumeAccessTokenAlreadyValidated,
            IProgress<SharePointItemsDownloadProgress>? downloadProgress,
            CancellationToken cancellationToken)
        {
            // Checked before the cache lookup, so a cancelled call throws even when cached data
            // could have been returned.
            cancellationToken.ThrowIfCancellationRequested();
            var dataSignature = BuildSharePointListDataCacheSignature();
            // Cached data is reused only when both lists exist and the signature matches exactly;
            // any change to the inputs behind the signature forces a fresh download.
            if (_cachedSharePointListItems != null &&
                _cachedSharePointListColumns != null &&
                string.Equals(_cachedSharePointDataSignature, dataSignature, StringComparison.Ordinal))
            {
                return (_cachedSharePointListItems, _cachedSharePointListColumns);
            }

            var selectedList = _wizardData.SelectedSharePointList
                ?? throw new InvalidOperationException("Selected SharePoint list is not set in wizard data.");
            // Missing options or key columns give an empty list, which is passed on to the item
            // download.
            var businessKeyColumns = _wizardData.BusinessImportOptions?.BusinessKeyColumns?.ToList() ?? new List<string>();

            // The column fetch takes no cancellation token, so only the item download observes
            // cancellation.
            var requiredColumns = await _importService.GetListColumnsAsync(
                    accessToken,
                    selectedList.SiteId,
                    selectedList.Id,
                    assumeAccessTokenAlreadyValidated);

            var listItems = await _importService.GetListItemsByColumnsAsync(
                    accessToken,
                    selectedList.SiteId,
                    selectedList.Id,
                    businessKeyColumns,
                    assumeAccessTokenAlreadyValidated,
                    downloadProgress,
                    cancellationToken);

            // The cache is updated only after both calls succeed, so an exception leaves the
            // previous cache in place.
            _cachedSharePointListItems = listItems;
            _cachedSharePointListColumns = requiredColumns;
            _cachedSharePointDataSignature = dataSignature;

            return (listItems, requiredColumns);
        }

        private async Task<(string AccessToken, BusinessKeyAnalysisResult Analysis)> ComputeStep7AnalysisForReportAsync(
            Action<int, int>? analysisProgressCallback,
            CancellationToken cancellationToken)
        {
            var prepared = await PrepareStep7ImportDataAsync(cancellationToken);
            // Fails before any comparison work when the file lacks required columns.
            if (!prepared.ColumnValidation.IsValid)
                throw new InvalidOperationException("Required columns are not present in the import file.");

            var businessOptions = _wizardData.BusinessImportOptions ?? new BusinessImportOptions();
            // Key columns come from the original options, so when those options are null the
            // defaulted options object still gets an empty key list.
            var businessKeyColumns = _wizardData.BusinessImportOptions?.BusinessKeyColumns?.ToList() ?? new List<string>();

            ReportPreImportProgress("Comparing your rows with the SharePoint list...");

            var analysis = await _importService.AnalyzeBusinessKeysAsync(
                    prepared.PreparedData,
                    prepared.AccessToken,
                    _wizardData.SelectedSharePointList!.SiteId,
                    _wizardData.SelectedSharePointList.Id,
                    businessKeyColumns,
                    businessOptions,
                    prepared.Items,
                    prepared.Columns,
                    useRetry: true,
                    analysisProgressCallback);

            // The analysis is stored with the signature of the inputs it was computed from.
            _cachedBusinessKeyAnalysis = analysis;
            _cachedBusinessKeyAnalysisSignature = BuildStep7ProcessingSignature();

            return (prepared.AccessToken, analysis);
        }

    }
}
