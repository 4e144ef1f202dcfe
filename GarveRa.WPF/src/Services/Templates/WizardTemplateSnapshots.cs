using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telrenor.SharePointImport.Models;
using GarveRa.WPF.Models;
using GarveRa.WPF.Models.Duplicates;
using GarveRa.WPF.Models.Export;
using GarveRa.WPF.Models.Templates;

namespace GarveRa.WPF.Services.Templates
{
    /// <summary>
    /// Converts wizard runtime state into template snapshot DTOs, and vice versa for re-applying
    /// saved configurations. Also provides stable signature computation for clipboard compatibility.
    /// </summary>
    public static class WizardTemplateSnapshots
    {
        // ── Shared projection helpers ────────────────────────────────────

        /// <summary>Project a runtime SharePointListInfo into a stable, site-qualified ref.</summary>
        public static SharePointListRef ToListRef(SharePointListInfo list) =>
            new()
            {
                SiteId = list.SiteId ?? string.Empty,
                SiteUrl = list.WebUrl ?? string.Empty,
                ListId = list.Id ?? string.Empty,
                ListDisplayName = list.DisplayName ?? string.Empty
            };

        /// <summary>Project a runtime ColumnInfo into a stable column ref.</summary>
        public static ColumnRef ToColumnRef(ColumnInfo column) =>
            new()
            {
                InternalName = column.Name ?? string.Empty,
                DisplayName = column.DisplayName ?? string.Empty,
                Id = column.Id ?? string.Empty,
                Type = column.Type ?? string.Empty,
                DataType = column.DataType ?? string.Empty,
                Required = column.Required,
                ReadOnly = column.ReadOnly
            };

        /// <summary>Project a stable column ref back into a ColumnInfo for runtime use.</summary>
        public static ColumnInfo ToColumnInfo(ColumnRef reference) =>
            new()
            {
                Name = reference.InternalName ?? string.Empty,
                DisplayName = reference.DisplayName ?? string.Empty,
                Id = reference.Id ?? string.Empty,
                Type = reference.Type ?? string.Empty,
                DataType = reference.DataType ?? string.Empty,
                Required = reference.Required,
                ReadOnly = reference.ReadOnly
            };

        /// <summary>Locate a runtime list among those currently loaded for the ref's site+list ids.</summary>
        public static SharePointListInfo? TryResolveSharePointList(
            ISharePointListsService listsService,
            SharePointListRef listReference)
        {
            // Nothing is loaded yet, so no ref can resolve.
            var all = listsService.CurrentSharePointLists;
            if (all == null || all.Count == 0)
            {
                return null;
            }

            // Both site id and list id must match, case-insensitively, because a list id alone is
            // only assumed unique within its site.
            return all.FirstOrDefault(l =>
                string.Equals(l.SiteId, listReference.SiteId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(l.Id, listReference.ListId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Nulls are skipped on write so that deserialization leaves the default values declared on
        /// BusinessImportOptions in place.
        /// </summary>
        private static readonly JsonSerializerOptions JsonCloneOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Deep-clones a BusinessImportOptions via JSON round-trip. Returns null if the source is null
        /// or the round-trip fails (defensive — a corrupted clone should not block template saving).
        /// </summary>
        public static BusinessImportOptions? CloneBusinessImportOptions(BusinessImportOptions? source)
        {
            if (source == null)
            {
                return null;
            }

            // Any serialization failure yields null, so the template is saved without business
            // import options and not aborted.
            try
            {
                var json = JsonSerializer.Serialize(source, JsonCloneOptions);
                return JsonSerializer.Deserialize<BusinessImportOptions>(json, JsonCloneOptions);
            }
            catch
            {
                return null;
            }
        }

        // ── Import templates ─────────────────────────────────────────────

        /// <summary>Build an ImportTemplate from the runtime WizardData post mapping/validation.</summary>
        public static ImportTemplate BuildImportTemplate(
            WizardData wizardData,
            string name,
            Guid id,
            DateTime utcNow,
            DateTime createdDateUtc)
        {
            // An import template is meaningless without a target list, so saving fails fast
            // instead of storing empty ids.
            var selectedList = wizardData.SelectedSharePointList ?? throw new InvalidOperationException("No SharePoint list selected.");

            var template = new ImportTemplate
            {
                Id = id,
                Name = name.Trim(),
                CreatedDate = createdDateUtc,
                LastModifiedDate = utcNow,
                TargetList = ToListRef(selectedList),
                SelectedColumns = wizardData.SelectedColumns.Select(ToColumnRef).ToList(),
                ImportFilePaths = wizardData.GetEffectiveImportFilePaths()
                    .Select(WizardData.NormalizeImportFilePath)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                BusinessImportOptions = CloneBusinessImportOptions(wizardData.BusinessImportOptions)
            };

            foreach (var row in wizardData.ColumnMappingsByImportFilePath)
            {
                // Paths are normalized so keys line up with ImportFilePaths; blank keys after
                // normalization are dropped.
                var key = WizardData.NormalizeImportFilePath(row.Key);
                if (string.IsNullOrWhiteSpace(key))
                {
                    continue;
                }

                // Each inner map is copied into a new case-insensitive dictionary, so later edits
                // in the wizard do not reach the template. Source keys that differ only by case
                // collapse, and the last one wins.
                var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in row.Value)
                {
                    m[p.Key] = p.Value;
                }

                template.ColumnMappingsByImportFilePath[key] = m;
            }

            return template;
        }

        // ── Deduplication templates ─────────────────────────────────────

        /// <summary>Build a DeduplicationTemplate from the runtime DuplicateWizardData after scan+resolution.</summary>
        public static DeduplicationTemplate BuildDeduplicationTemplate(
            DuplicateWizardData duplicateWizardData,
            string name,
            Guid id,
            DateTime utcNow,
            DateTime createdDateUtc)
        {
            var template = new DeduplicationTemplate
            {
                Id = id,
                Name = name.Trim(),
                CreatedDate = createdDateUtc,
                LastModifiedDate = utcNow,
                SelectedLists = duplicateWizardData.SelectedLists.Select(ToListRef).ToList(),
                ScanOptions = DuplicateScanOptionsSnapshot.FromScanOptions(duplicateWizardData.ScanOptions),
                GroupResolutions = duplicateWizardData.Groups.Select(SnapshotGroupResolution).ToList()
            };

            foreach (var kv in duplicateWizardData.BusinessKeyColumnsByList)
            {
                // Column lists are copied as new refs for each list id.
                template.BusinessKeyColumnsByListId[kv.Key] = kv.Value.Select(ToColumnRef).ToList();
            }

            return template;
        }

        // ── Export templates ───────────────────────────────────────────

        /// <summary>Build an ExportTemplate from the runtime ExportWizardData.</summary>
        public static ExportTemplate BuildExportTemplate(
            ExportWizardData exportWizardData,
            string name,
            Guid id,
            DateTime utcNow,
            DateTime createdDateUtc)
        {
            var selectedList = exportWizardData.SelectedList ?? throw new InvalidOperationException("No SharePoint list selected.");

            // Preserve the original ordering of column names from the wizard checklist by resolving each
            // name back against the loaded column catalog. Names that cannot be resolved (shouldn't
            // happen in practice, but defensive) fall back to a name-only ref so the template is still valid.
            var byName = exportWizardData.LoadedColumns
                .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // A null selection gives an empty column list.
            var columnRefs = (exportWizardData.SelectedColumnNames ?? Array.Empty<string>())
                .Select(n => byName.TryGetValue(n, out var info)
                    ? ToColumnRef(info)
                    : new ColumnRef { InternalName = n })
                .ToList();

            // Filter text is trimmed here and in both signature overloads, so leading or trailing
            // spaces never make a template differ from the wizard.
            return new ExportTemplate
            {
                Id = id,
                Name = name.Trim(),
                CreatedDate = createdDateUtc,
                LastModifiedDate = utcNow,
                TargetList = ToListRef(selectedList),
                SelectedColumns = columnRefs,
                Format = exportWizardData.Format,
                FilterColumnInternalName = exportWizardData.FilterColumnInternalName ?? string.Empty,
                FilterColumnDisplayName = exportWizardData.FilterColumnDisplayName ?? string.Empty,
                FilterText = exportWizardData.FilterText?.Trim() ?? string.Empty
            };
        }

        /// <summary>
        /// Compute a stable signature from the current export wizard state. Used by clipboard reuse
        /// to detect whether the currently running wizard matches the clipboard template.
        /// </summary>
        public static string ComputeExportSignature(ExportWizardData exportWizardData)
        {
            // Column order is kept as selected, not sorted, because the export template preserves
            // checklist order; reordering columns changes the signature.
            return HashSignaturePayload(new
            {
                kind = "export",
                list = exportWizardData.SelectedList?.Id ?? string.Empty,
                columns = (exportWizardData.SelectedColumnNames ?? Array.Empty<string>()).ToList(),
                format = exportWizardData.Format,
                filterCol = exportWizardData.FilterColumnInternalName ?? string.Empty,
                filterText = exportWizardData.FilterText?.Trim() ?? string.Empty
            });
        }

        /// <summary>Compute the same signature from a candidate template, for clipboard detection.</summary>
        public static string ComputeExportSignature(ExportTemplate template)
        {
            return HashSignaturePayload(new
            {
                kind = "export",
                list = template.TargetList?.ListId ?? string.Empty,
                columns = template.SelectedColumns.Select(c => c.InternalName ?? string.Empty).ToList(),
                format = template.Format,
                filterCol = template.FilterColumnInternalName ?? string.Empty,
                filterText = template.FilterText?.Trim() ?? string.Empty
            });
        }

        // ── Deduplication group resolution snapshot ─────────────────────

        /// <summary>Project a runtime DuplicateGroup's resolution state into a stable snapshot ref.</summary>
        public static DeduplicationGroupResolutionSnapshot SnapshotGroupResolution(DuplicateGroup group)
        {
            var snapshot = new DeduplicationGroupResolutionSnapshot
            {
                BusinessKeyNormalized = group.BusinessKeyNormalized,
                Action = group.ResolutionAction
            };

            // The item ids are only stored for KeepSelected, because the other actions pick their
            // item again from the live group when applied.
            if (group.ResolutionAction == DuplicateResolutionAction.KeepSelected && group.SelectedItemToKeep != null)
            {
                snapshot.SelectedItemListId = group.SelectedItemToKeep.ListId;
                snapshot.SelectedItemId = group.SelectedItemToKeep.ItemId;
            }

            return snapshot;
        }

        /// <summary>
        /// Resolve the DuplicateCandidateItem in a group for a built-in auto-resolution action
        /// (KeepNewest/KeepOldest). Returns null for KeepSelected (which uses the persisted ItemId
        /// snapshot to find the item), for any other action, or when the group is empty.
        /// </summary>
        public static DuplicateCandidateItem? ResolveDefaultItemToKeep(
            DuplicateGroup group,
            DuplicateResolutionAction action)
        {
            // Missing dates sort last in both directions: MinValue puts them at the end of a
            // descending sort and MaxValue at the end of an ascending one. Modified date decides
            // first and created date breaks ties; an empty group yields null.
            return action switch
            {
                DuplicateResolutionAction.KeepNewest => group.Items
                    .OrderByDescending(i => i.ModifiedDateTime ?? DateTime.MinValue)
                    .ThenByDescending(i => i.CreatedDateTime ?? DateTime.MinValue)
                    .FirstOrDefault(),

                DuplicateResolutionAction.KeepOldest => group.Items
                    .OrderBy(i => i.ModifiedDateTime ?? DateTime.MaxValue)
                    .ThenBy(i => i.CreatedDateTime ?? DateTime.MaxValue)
                    .FirstOrDefault(),

                DuplicateResolutionAction.KeepSelected => null,

                _ => null
            };
        }

        /// <summary>
        /// Apply saved resolution snapshots onto a freshly-scanned set of live duplicate groups.
        /// Matches by BusinessKeyNormalized and copies the saved action; for KeepSelected resolutions,
        /// finds the matching item by ItemId and list id; otherwise resolves the default item to keep.
        /// Returns true if any group was updated.
        /// </summary>
        public static bool ApplyGroupResolutions(
            IReadOnlyList<DuplicateGroup> groups,
            IReadOnlyList<DeduplicationGroupResolutionSnapshot> resolutions)
        {
            // Empty input on either side means there is nothing to apply; groups are left as they
            // were.
            if (groups.Count == 0 || resolutions.Count == 0)
            {
                return false;
            }

            // Index saved resolutions by BusinessKeyNormalized for O(1) lookup against the live groups.
            var byKey = new Dictionary<string, DeduplicationGroupResolutionSnapshot>(StringComparer.Ordinal);
            foreach (var r in resolutions)
            {
                // Snapshots with an empty key cannot be matched to any group and are skipped.
                if (!string.IsNullOrEmpty(r.BusinessKeyNormalized))
                {
                    // When two snapshots share a key, the later one wins.
                    byKey[r.BusinessKeyNormalized] = r;
                }
            }

            // Every snapshot had an empty key, so nothing can match.
            if (byKey.Count == 0)
            {
                return false;
            }

            var changed = false;
            foreach (var group in groups)
            {
                // Lookup is ordinal and case-sensitive, so a live key that differs from the saved
                // one only by case is left untouched.
                if (!byKey.TryGetValue(group.BusinessKeyNormalized, out var resolution))
                {
                    continue;
                }

                group.ResolutionAction = resolution.Action;
                if (resolution.Action == DuplicateResolutionAction.KeepSelected &&
                    !string.IsNullOrEmpty(resolution.SelectedItemId))
                {
                    // Both the item id and its list id must match; a saved snapshot with a null
                    // list id only matches items whose ListId equals the empty string. If nothing
                    // matches, SelectedItemToKeep becomes null while the action stays
                    // KeepSelected.
                    group.SelectedItemToKeep = group.Items.FirstOrDefault(item =>
                        string.Equals(item.ItemId, resolution.SelectedItemId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(item.ListId, resolution.SelectedItemListId ?? string.Empty, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // This branch also covers KeepSelected with no saved item id, which sets
                    // SelectedItemToKeep to null because ResolveDefaultItemToKeep returns null for
                    // that action.
                    group.SelectedItemToKeep = ResolveDefaultItemToKeep(group, resolution.Action);
                }

                // Counts as a change whenever a saved key matched, even if the action and item
                // were already the same.
                changed = true;
            }

            return changed;
        }

        // ── Signature computation ───────────────────────────────────────

        /// <summary>
        /// Compute an import signature from the current wizard state. Used by clipboard reuse to detect
        /// whether the currently running wizard matches the clipboard template.
        /// </summary>
        public static string ComputeImportSignature(WizardData wizardData)
        {
            var listId = wizardData.SelectedSharePointList?.Id ?? string.Empty;
            // Column order is sorted away here, so two selections with the same columns in a
            // different order give the same signature.
            var columns = wizardData.SelectedColumns
                .Select(c => c.Name ?? string.Empty)
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
            // Files are normalized, de-duplicated and sorted case-insensitively, matching the set
            // BuildImportTemplate stores, so a saved template hashes the same as the state it came
            // from.
            var files = wizardData.GetEffectiveImportFilePaths()
                .Select(WizardData.NormalizeImportFilePath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var mappings = BuildMappingsForSignature(wizardData.ColumnMappingsByImportFilePath);

            return HashSignaturePayload(new
            {
                kind = "import",
                list = listId,
                columns,
                files,
                mappings,
                businessImport = NormalizeBusinessImportOptionsForSignature(wizardData.BusinessImportOptions)
            });
        }

        /// <summary>
        /// Compute the same signature from a candidate template, for clipboard detection — must produce
        /// the same string for a given wizard state regardless of which side computed it.
        /// </summary>
        public static string ComputeImportSignature(ImportTemplate template)
        {
            // Mirrors the wizard-side column handling; InternalName here corresponds to
            // ColumnInfo.Name there.
            var columns = template.SelectedColumns
                .Select(c => c.InternalName ?? string.Empty)
                .Where(n => !string.IsNullOrEmpty(n))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
            // Must apply exactly the same normalization, filtering and ordering as the wizard-side
            // overload, or a template would never match its own wizard state.
            var files = template.ImportFilePaths
                .Select(WizardData.NormalizeImportFilePath)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var mappings = BuildMappingsForSignature(template.ColumnMappingsByImportFilePath);

            return HashSignaturePayload(new
            {
                kind = "import",
                list = template.TargetList?.ListId ?? string.Empty,
                columns,
                files,
                mappings,
                businessImport = NormalizeBusinessImportOptionsForSignature(template.BusinessImportOptions)
            });
        }

        /// <summary>Compute a signature from the current duplicate wizard state.</summary>
        public static string ComputeDeduplicationSignature(DuplicateWizardData duplicateWizardData)
        {
            // Sorted ordinally and stripped of empty ids so the order in which lists were selected
            // does not change the signature.
            var listIds = duplicateWizardData.SelectedLists
                .Select(l => l.Id ?? string.Empty)
                .Where(id => !string.IsNullOrEmpty(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
            // Both the list keys and each list's column names are sorted ordinally, so the map's
            // JSON is the same however the wizard collected them.
            var key = duplicateWizardData.BusinessKeyColumnsByList
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .ToDictionary(kv => kv.Key, kv => kv.Value.Select(c => c.Name ?? string.Empty).Where(n => !string.IsNullOrEmpty(n)).OrderBy(n => n, StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
            // Resolutions are sorted by key so the hash does not depend on the order in which the
            // scan produced its groups.
            var resolutions = duplicateWizardData.Groups
                .Select(SnapshotGroupResolution)
                .OrderBy(g => g.BusinessKeyNormalized, StringComparer.Ordinal)
                .ToList();

            return HashSignaturePayload(new
            {
                kind = "dedup",
                lists = listIds,
                bk = key,
                opts = duplicateWizardData.ScanOptions,
                resolutions
            });
        }

        /// <summary>Compute the same signature from a candidate template, for clipboard detection.</summary>
        public static string ComputeDeduplicationSignature(DeduplicationTemplate template)
        {
            var listIds = template.SelectedLists
                .Select(l => l.ListId ?? string.Empty)
                .Where(id => !string.IsNullOrEmpty(id))
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
            var key = template.BusinessKeyColumnsByListId
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .ToDictionary(kv => kv.Key, kv => kv.Value.Select(c => c.InternalName ?? string.Empty).Where(n => !string.IsNullOrEmpty(n)).OrderBy(n => n, StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
            var resolutions = template.GroupResolutions
                .OrderBy(g => g.BusinessKeyNormalized, StringComparer.Ordinal)
                .ToList();

            return HashSignaturePayload(new
            {
                kind = "dedup",
                lists = listIds,
                bk = key,
                opts = template.ScanOptions,
                resolutions
            });
        }

        // ── Internal helpers ────────────────────────────────────────────

        private static List<object> BuildMappingsForSignature(IReadOnlyDictionary<string, Dictionary<string, string>> source)
        {
            return source
                .Select(kv =>
                {
                    // Pairs are sorted by key and joined as "key=value", so the mapping order
                    // within a file does not affect the hash.
                    var pairs = kv.Value
                        .OrderBy(p => p.Key, StringComparer.Ordinal)
                        .Select(p => p.Key + "=" + p.Value)
                        .ToList();
                    // Keys are normalized here as in BuildImportTemplate; entries that normalize
                    // to blank are dropped.
                    return new { file = WizardData.NormalizeImportFilePath(kv.Key), pairs };
                })
                .Where(m => !string.IsNullOrWhiteSpace(m.file))
                .OrderBy(m => m.file, StringComparer.OrdinalIgnoreCase)
                .Cast<object>()
                .ToList();
        }

        private static object? NormalizeBusinessImportOptionsForSignature(BusinessImportOptions? options)
        {
            // A null value is dropped from the payload by WhenWritingNull.
            if (options == null)
            {
                return null;
            }

            // Round-trip into a JsonElement so the options participate in the signature as plain JSON.
            var json = JsonSerializer.Serialize(options, SignatureJsonOptions);
            // A JsonElement serializes back to the same JSON, so the options appear in the payload
            // as a nested object and not as an escaped string.
            return JsonSerializer.Deserialize<JsonElement>(json, SignatureJsonOptions);
        }

        private static readonly JsonSerializerOptions SignatureJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false
        };

        /// <summary>
        /// The hex string is 64 uppercase characters (SHA-256 gives 32 bytes, two hex digits each),
        /// so two states compare equal only when their serialized payloads are byte-for-byte
        /// identical; property order and list order in the payload therefore matter.
        /// </summary>
        private static string HashSignaturePayload(object payload)
        {
            var json = JsonSerializer.Serialize(payload, SignatureJsonOptions);
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(json));
            return Convert.ToHexString(bytes);
        }
    }
}
