/*
 * Keeps the changing state of one catalog section and turns it into fixed snapshots for display. A
 * host group is applied through ApplyCatalogGroup or its seed variant, which replaces the record
 * list and tries to keep the earlier selection by matching keys. SelectRecord,
 * BeginSelectionLoading and ApplyResolvedRecord then move a chosen record from a summary entry to
 * a merged detail entry. Records are matched by locator token, identity key or item key, ignoring
 * case, so edits and removals can still reach a record whose object a reload replaced.
 * CreateSnapshot copies the list, selection and labels into WorkspaceBlockRuntimeSnapshot, falling
 * back to the catalog definition for blank labels, and the registration classes pair a catalog id
 * with a record or its keys.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ZalleBex.Contracts.Host;
using ZalleBex.Contracts.Products;

namespace ZalleBex.Shell.Desktop.Runtime
{
    /// <summary>
    /// State for one catalog id, with no locking. Every flag and message changes only through these
    /// methods, and each method resets the selection loading flag and message when they no longer
    /// apply.
    /// </summary>
    internal sealed class WorkspaceBlockRuntimeState
    {
        /// <summary>
        /// Owned list behind Records. It never holds null, because applied items are filtered and
        /// only non-null resolved items are inserted or merged in.
        /// </summary>
        private readonly List<HostDynamicCatalogItemDto> records;

        public WorkspaceBlockRuntimeState(string catalogId)
        {
            // A null id becomes empty, so snapshots never carry a null catalog id.
            CatalogId = catalogId ?? string.Empty;
            records = new List<HostDynamicCatalogItemDto>();
        }

        public string CatalogId { get; }

        public bool IsLoaded { get; private set; }

        public bool IsLoading { get; private set; }

        public string StatusMessage { get; private set; } = string.Empty;

        public string GroupLabel { get; private set; } = string.Empty;

        public string EntityLabel { get; private set; } = string.Empty;

        public string LoadActionLabel { get; private set; } = string.Empty;

        public string ReloadActionLabel { get; private set; } = string.Empty;

        public string EmptyMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Exposes the live list, not a copy, so readers see later apply, remove and merge changes.
        /// CreateSnapshot is the way to get a stable list.
        /// </summary>
        public IReadOnlyList<HostDynamicCatalogItemDto> Records
        {
            get { return records; }
        }

        /// <summary>
        /// The selected entry of records. Snapshots compare list entries with it by reference to
        /// mark the selected row. It is null when the list is empty or the selected record was
        /// removed.
        /// </summary>
        public HostDynamicCatalogItemDto SelectedSummaryRecord { get; private set; }

        /// <summary>
        /// Detail record for the selection. It is set only by ApplyResolvedRecord and cleared
        /// whenever the selection moves to a different record. While it is null, CreateSnapshot
        /// falls back to the summary record.
        /// </summary>
        public HostDynamicCatalogItemDto SelectedResolvedRecord { get; private set; }

        public bool IsSelectionLoading { get; private set; }

        public string SelectionStatusMessage { get; private set; } = string.Empty;

        /// <summary>
        /// Starts a list load. IsLoaded keeps its previous value until the result or the failure
        /// arrives, and any selection load in progress is dropped.
        /// </summary>
        public void MarkLoading(string statusMessage)
        {
            IsLoading = true;
            StatusMessage = statusMessage ?? string.Empty;
            IsSelectionLoading = false;
            SelectionStatusMessage = string.Empty;
        }

        public void ApplyCatalogGroup(HostDynamicCatalogGroupDto group)
        {
            ApplyCatalogGroup(group, true);
        }

        /// <summary>
        /// Applies a group without marking the section loaded, so its records are shown while
        /// IsLoaded stays false.
        /// </summary>
        public void ApplyCatalogSeedGroup(HostDynamicCatalogGroupDto group)
        {
            ApplyCatalogGroup(group, false);
        }

        /// <summary>
        /// Replaces all records with the group's items. Labels keep their previous value when the
        /// group or a field is null, but StatusMessage is always replaced and becomes empty for a
        /// null group.
        /// </summary>
        private void ApplyCatalogGroup(HostDynamicCatalogGroupDto group, bool loadedFromRuntime)
        {
            // Captured before the list changes, so the retained selection can be compared with it
            // by reference below.
            var previousRecord = SelectedSummaryRecord;
            GroupLabel = group == null ? GroupLabel : group.Label ?? GroupLabel;
            EntityLabel = group == null ? EntityLabel : group.EntityLabel ?? EntityLabel;
            LoadActionLabel = group == null ? LoadActionLabel : group.LoadActionLabel ?? LoadActionLabel;
            ReloadActionLabel = group == null ? ReloadActionLabel : group.ReloadActionLabel ?? ReloadActionLabel;
            EmptyMessage = group == null ? EmptyMessage : group.EmptyMessage ?? EmptyMessage;
            StatusMessage = group == null ? string.Empty : group.Message ?? string.Empty;
            // A null group never counts as loaded, even on the runtime path.
            IsLoaded = loadedFromRuntime && group != null;
            IsLoading = false;
            IsSelectionLoading = false;
            SelectionStatusMessage = string.Empty;

            records.Clear();
            if (group != null && group.Items != null)
            {
                records.AddRange(group.Items.Where(item => item != null));
            }

            // ResolveRetainedRecord reads the old selection's keys, so it must run before
            // SelectedSummaryRecord is reassigned. With no match the first record is selected, or
            // null for an empty list.
            var retained = ResolveRetainedRecord(records)
                ?? records.FirstOrDefault();
            SelectedSummaryRecord = retained;
            // After a reload the matched record is usually a new object, so the detail record is
            // dropped and must be resolved again. It is kept only when the same object is still
            // selected.
            if (!ReferenceEquals(SelectedSummaryRecord, previousRecord))
            {
                SelectedResolvedRecord = null;
            }
        }

        /// <summary>
        /// Keeps the current records and selection but marks the section unloaded, so the previous
        /// list can still be shown beside the failure message.
        /// </summary>
        public void MarkLoadFailed(string statusMessage)
        {
            IsLoaded = false;
            IsLoading = false;
            StatusMessage = statusMessage ?? string.Empty;
            IsSelectionLoading = false;
            SelectionStatusMessage = string.Empty;
        }

        /// <summary>
        /// Returns false and leaves the selection untouched when the record is null or not in the
        /// list.
        /// </summary>
        public bool SelectRecord(HostDynamicCatalogItemDto record)
        {
            if (record == null)
            {
                return false;
            }

            // Reference match comes first. The key match handles a record object from an earlier
            // list that a reload replaced with an entry carrying equal keys.
            var selected = records.FirstOrDefault(candidate => ReferenceEquals(candidate, record))
                ?? records.FirstOrDefault(candidate => MatchesRecord(candidate, record.Key, record.IdentityKey, record.LocatorToken));
            if (selected == null)
            {
                return false;
            }

            var changed = !ReferenceEquals(selected, SelectedSummaryRecord);
            SelectedSummaryRecord = selected;
            // The detail record is also dropped when the selected object is unchanged but the
            // detail record no longer matches its keys.
            if (changed || (SelectedResolvedRecord != null && !ReferencesSameRecord(selected, SelectedResolvedRecord)))
            {
                SelectedResolvedRecord = null;
            }

            IsSelectionLoading = false;
            SelectionStatusMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// If the record is not found, the previous selection stays and the loading flag then
        /// refers to it. With no selection at all the flag stays false, but the message is still
        /// set.
        /// </summary>
        public void BeginSelectionLoading(HostDynamicCatalogItemDto record, string statusMessage)
        {
            if (record != null)
            {
                SelectRecord(record);
            }

            IsSelectionLoading = SelectedSummaryRecord != null;
            SelectionStatusMessage = statusMessage ?? string.Empty;
        }

        public void MarkSelectionLoadFailed(string statusMessage)
        {
            IsSelectionLoading = false;
            SelectionStatusMessage = statusMessage ?? string.Empty;
        }

        /// <summary>
        /// Merges a fetched detail record into the list and selects it. The list slot is found by
        /// the summary object, then by the summary keys, then by the resolved item's own keys. When
        /// none match, the item is inserted at the top. A null resolvedItem changes nothing,
        /// including the loading flag.
        /// </summary>
        public void ApplyResolvedRecord(HostDynamicCatalogItemDto summaryRecord, HostDynamicCatalogItemDto resolvedItem)
        {
            if (resolvedItem == null)
            {
                return;
            }

            var index = summaryRecord == null
                ? -1
                : records.FindIndex(candidate => ReferenceEquals(candidate, summaryRecord));
            if (index < 0 && summaryRecord != null)
            {
                index = records.FindIndex(candidate =>
                    MatchesRecord(candidate, summaryRecord.Key, summaryRecord.IdentityKey, summaryRecord.LocatorToken));
            }

            if (index < 0)
            {
                index = records.FindIndex(candidate =>
                    MatchesRecord(candidate, resolvedItem.Key, resolvedItem.IdentityKey, resolvedItem.LocatorToken));
            }

            if (index >= 0)
            {
                // MergeRecord returns resolvedItem itself, so afterwards the list entry,
                // SelectedSummaryRecord and SelectedResolvedRecord are all the same object.
                records[index] = MergeRecord(records[index], resolvedItem);
                SelectedSummaryRecord = records[index];
            }
            else
            {
                records.Insert(0, resolvedItem);
                SelectedSummaryRecord = resolvedItem;
            }

            SelectedResolvedRecord = resolvedItem;
            IsSelectionLoading = false;
            SelectionStatusMessage = string.Empty;
        }

        /// <summary>
        /// Writes edited values into every list record matching any of the three keys, and into
        /// both selected records when they match. A null or empty dictionary does nothing.
        /// </summary>
        public void UpdateRecordInputValues(string itemKey, string identityKey, string locatorToken, IReadOnlyDictionary<string, object> inputValues)
        {
            if (inputValues == null || inputValues.Count == 0)
            {
                return;
            }

            foreach (var candidate in records.Where(record => MatchesRecord(record, itemKey, identityKey, locatorToken)))
            {
                MergeInputValues(candidate.InputValues, inputValues);
            }

            // The selected records may be objects outside the list, so they are updated
            // separately. When they are list entries, the same values are written twice with the
            // same result.
            if (MatchesRecord(SelectedSummaryRecord, itemKey, identityKey, locatorToken))
            {
                MergeInputValues(SelectedSummaryRecord?.InputValues, inputValues);
            }

            if (MatchesRecord(SelectedResolvedRecord, itemKey, identityKey, locatorToken))
            {
                MergeInputValues(SelectedResolvedRecord?.InputValues, inputValues);
            }
        }

        /// <summary>
        /// Removes every record matching any key and clears matching selections without picking a
        /// new one. Returns true if either of these happened.
        /// </summary>
        public bool RemoveRecord(string itemKey, string identityKey, string locatorToken)
        {
            var removed = records.RemoveAll(candidate =>
                MatchesRecord(candidate, itemKey, identityKey, locatorToken)) > 0;
            if (MatchesRecord(SelectedSummaryRecord, itemKey, identityKey, locatorToken))
            {
                SelectedSummaryRecord = null;
                removed = true;
            }

            if (MatchesRecord(SelectedResolvedRecord, itemKey, identityKey, locatorToken))
            {
                SelectedResolvedRecord = null;
                removed = true;
            }

            IsSelectionLoading = false;
            SelectionStatusMessage = string.Empty;
            return removed;
        }

        /// <summary>
        /// Labels that are blank in the state fall back to the definition's values, then to empty;
        /// for example, GroupLabel " " with a definition Label "Items" gives "Items". The record
        /// list is copied into a new read-only list, but each record object is shared with this
        /// state, so later input merges show through.
        /// </summary>
        public WorkspaceBlockRuntimeSnapshot CreateSnapshot(DynamicCatalogDefinition dynamicCatalog)
        {
            var selected = SelectedSummaryRecord;
            // The snapshot's SelectedRecord is the detail record once it is resolved, and the
            // summary record before that.
            var resolved = SelectedResolvedRecord ?? selected;
            return new WorkspaceBlockRuntimeSnapshot(
                CatalogId,
                string.IsNullOrWhiteSpace(GroupLabel) ? dynamicCatalog == null ? string.Empty : dynamicCatalog.Label ?? string.Empty : GroupLabel,
                string.IsNullOrWhiteSpace(EntityLabel) ? dynamicCatalog == null ? string.Empty : dynamicCatalog.EntityLabel ?? string.Empty : EntityLabel,
                string.IsNullOrWhiteSpace(LoadActionLabel) ? dynamicCatalog == null ? string.Empty : dynamicCatalog.LoadActionLabel ?? string.Empty : LoadActionLabel,
                string.IsNullOrWhiteSpace(ReloadActionLabel) ? dynamicCatalog == null ? string.Empty : dynamicCatalog.ReloadActionLabel ?? string.Empty : ReloadActionLabel,
                string.IsNullOrWhiteSpace(EmptyMessage) ? dynamicCatalog == null ? string.Empty : dynamicCatalog.EmptyMessage ?? string.Empty : EmptyMessage,
                IsLoaded,
                IsLoading,
                StatusMessage,
                IsSelectionLoading,
                SelectionStatusMessage,
                new ReadOnlyCollection<WorkspaceBlockRecordSnapshot>(records.Select(record =>
                    new WorkspaceBlockRecordSnapshot(
                        record,
                        BuildRecordMeta(record),
                        BuildRecordSummary(record),
                        ReferenceEquals(record, selected))).ToList()),
                resolved);
        }

        /// <summary>
        /// Keys come from the detail record when present, each falling back separately to the
        /// summary record. So a detail record with a locator token but no identity key still offers
        /// the summary's identity key.
        /// </summary>
        private HostDynamicCatalogItemDto ResolveRetainedRecord(IEnumerable<HostDynamicCatalogItemDto> nextRecords)
        {
            if (SelectedResolvedRecord == null && SelectedSummaryRecord == null)
            {
                return null;
            }

            return nextRecords.FirstOrDefault(candidate =>
                MatchesRecord(candidate, SelectedResolvedRecord?.Key ?? SelectedSummaryRecord?.Key, SelectedResolvedRecord?.IdentityKey ?? SelectedSummaryRecord?.IdentityKey, SelectedResolvedRecord?.LocatorToken ?? SelectedSummaryRecord?.LocatorToken));
        }

        /// <summary>
        /// Returns resolved after changing it: when its details were not loaded, it takes the
        /// summary's detail rows, or an empty list, so the summary text is kept.
        /// </summary>
        private static HostDynamicCatalogItemDto MergeRecord(HostDynamicCatalogItemDto summary, HostDynamicCatalogItemDto resolved)
        {
            if (summary == null)
            {
                return resolved;
            }

            if (resolved == null)
            {
                return summary;
            }

            if (!resolved.DetailLoaded)
            {
                resolved.DetailRows = summary.DetailRows ?? new List<HostDynamicCatalogDetailRowDto>();
            }

            return resolved;
        }

        /// <summary>
        /// A match on any one key is enough, checked in the order locator token, identity key, item
        /// key, ignoring case, and blank arguments are skipped. For example, a candidate with
        /// LocatorToken "A1" matches locator "a1" even when its item key differs. Three blank keys
        /// never match.
        /// </summary>
        private static bool MatchesRecord(HostDynamicCatalogItemDto candidate, string itemKey, string identityKey, string locatorToken)
        {
            if (candidate == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(locatorToken) && string.Equals(candidate.LocatorToken, locatorToken, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(identityKey) && string.Equals(candidate.IdentityKey, identityKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(itemKey) && string.Equals(candidate.Key, itemKey, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ReferencesSameRecord(HostDynamicCatalogItemDto left, HostDynamicCatalogItemDto right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return MatchesRecord(left, right.Key, right.IdentityKey, right.LocatorToken);
        }

        /// <summary>
        /// First non-blank of type name, type key and action label, else empty.
        /// </summary>
        private static string BuildRecordMeta(HostDynamicCatalogItemDto record)
        {
            return FirstNonEmpty(
                record == null ? null : record.TypeName,
                record == null ? null : record.TypeKey,
                record == null ? null : record.ActionLabel);
        }

        /// <summary>
        /// Joins up to three non-blank detail rows, each as label, full-width colon and value,
        /// separated by " / "; a row without a label shows only its value. For example, rows
        /// (Level, 5) and (no label, Gold) give "Level：5 / Gold". With no usable rows it falls back
        /// to the description, then to the internal description.
        /// </summary>
        private static string BuildRecordSummary(HostDynamicCatalogItemDto record)
        {
            var summaryRows = (record == null ? new List<HostDynamicCatalogDetailRowDto>() : record.DetailRows ?? new List<HostDynamicCatalogDetailRowDto>())
                .Select(row => string.IsNullOrWhiteSpace(row == null ? null : row.Label)
                    ? (row == null ? string.Empty : row.Value ?? string.Empty)
                    : row.Label + "：" + (row.Value ?? string.Empty))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Take(3)
                .ToList();
            if (summaryRows.Count > 0)
            {
                return string.Join(" / ", summaryRows);
            }

            return FirstNonEmpty(
                record == null ? null : record.Description,
                record == null ? null : record.InternalDescription);
        }

        private static string FirstNonEmpty(params string[] values)
        {
            return values == null
                ? string.Empty
                : values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// Overwrites existing keys and adds new ones. Blank keys are skipped, and keys absent from
        /// source are kept.
        /// </summary>
        private static void MergeInputValues(IDictionary<string, object> target, IReadOnlyDictionary<string, object> source)
        {
            if (target == null || source == null)
            {
                return;
            }

            foreach (var pair in source)
            {
                if (!string.IsNullOrWhiteSpace(pair.Key))
                {
                    target[pair.Key] = pair.Value;
                }
            }
        }
    }

    /// <summary>
    /// Fixed display copy of a section. Null strings and a null list become empty values.
    /// </summary>
    internal sealed class WorkspaceBlockRuntimeSnapshot
    {
        public WorkspaceBlockRuntimeSnapshot(
            string catalogId,
            string groupLabel,
            string entityLabel,
            string loadActionLabel,
            string reloadActionLabel,
            string emptyMessage,
            bool isLoaded,
            bool isLoading,
            string statusMessage,
            bool isSelectionLoading,
            string selectionStatusMessage,
            IReadOnlyList<WorkspaceBlockRecordSnapshot> records,
            HostDynamicCatalogItemDto selectedRecord)
        {
            CatalogId = catalogId ?? string.Empty;
            GroupLabel = groupLabel ?? string.Empty;
            EntityLabel = entityLabel ?? string.Empty;
            LoadActionLabel = loadActionLabel ?? string.Empty;
            ReloadActionLabel = reloadActionLabel ?? string.Empty;
            EmptyMessage = emptyMessage ?? string.Empty;
            IsLoaded = isLoaded;
            IsLoading = isLoading;
            StatusMessage = statusMessage ?? string.Empty;
            IsSelectionLoading = isSelectionLoading;
            SelectionStatusMessage = selectionStatusMessage ?? string.Empty;
            Records = records ?? Array.Empty<WorkspaceBlockRecordSnapshot>();
            SelectedRecord = selectedRecord;
        }

        public string CatalogId { get; }
        public string GroupLabel { get; }
        public string EntityLabel { get; }
        public string LoadActionLabel { get; }
        public string ReloadActionLabel { get; }
        public string EmptyMessage { get; }
        public bool IsLoaded { get; }
        public bool IsLoading { get; }
        public string StatusMessage { get; }
        public bool IsSelectionLoading { get; }
        public string SelectionStatusMessage { get; }
        public IReadOnlyList<WorkspaceBlockRecordSnapshot> Records { get; }
        public HostDynamicCatalogItemDto SelectedRecord { get; }
    }

    /// <summary>
    /// One row of a snapshot: the shared record, its meta and summary text, and whether it was the
    /// selected entry by reference.
    /// </summary>
    internal sealed class WorkspaceBlockRecordSnapshot
    {
        public WorkspaceBlockRecordSnapshot(HostDynamicCatalogItemDto record, string meta, string summary, bool selected)
        {
            Record = record;
            Meta = meta ?? string.Empty;
            Summary = summary ?? string.Empty;
            Selected = selected;
        }

        public HostDynamicCatalogItemDto Record { get; }
        public string Meta { get; }
        public string Summary { get; }
        public bool Selected { get; }
    }

    internal sealed class WorkspaceRecordRegistration
    {
        public WorkspaceRecordRegistration(string catalogId, HostDynamicCatalogItemDto record)
        {
            CatalogId = catalogId ?? string.Empty;
            Record = record;
        }

        public string CatalogId { get; }
        public HostDynamicCatalogItemDto Record { get; }
    }

    internal sealed class WorkspaceActionScopeRegistration
    {
        public WorkspaceActionScopeRegistration(string catalogId, string itemKey, string identityKey, string locatorToken)
        {
            CatalogId = catalogId ?? string.Empty;
            ItemKey = itemKey ?? string.Empty;
            IdentityKey = identityKey ?? string.Empty;
            LocatorToken = locatorToken ?? string.Empty;
        }

        public string CatalogId { get; }
        public string ItemKey { get; }
        public string IdentityKey { get; }
        public string LocatorToken { get; }

        /// <summary>
        /// Returns null for a null record. A blank catalogId falls back to the record's own
        /// CatalogId.
        /// </summary>
        public static WorkspaceActionScopeRegistration FromRecord(string catalogId, HostDynamicCatalogItemDto record)
        {
            return record == null
                ? null
                : new WorkspaceActionScopeRegistration(
                    string.IsNullOrWhiteSpace(catalogId) ? record.CatalogId : catalogId,
                    record.Key,
                    record.IdentityKey,
                    record.LocatorToken);
        }
    }
}
