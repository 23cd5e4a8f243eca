/*
 * Describes one paged, sorted and filtered read of a business process's event log, and the page of
 * events it returns.
 */
namespace WelveLia.AI.Models.Ocel;

using System;
using System.Collections.Generic;

/// <summary>
/// Defaults read the first 100 rows, sorted by timestamp in descending order.
/// </summary>
public sealed record EventLogQuery(
    Guid BusinessProcessId,
    int Offset = 0,
    int Limit = 100,
    EventLogSortField SortField = EventLogSortField.Timestamp,
    string? SortMetadataKey = null,
    bool SortDescending = true,
    DateTime? From = null,
    DateTime? To = null,
    IReadOnlyList<string>? SourceSystems = null,
    IReadOnlyList<Guid>? IngestionJobIds = null,
    IReadOnlyList<byte>? Tiers = null,
    string? Search = null,
    IReadOnlyList<EventLogMetadataFilter>? MetadataFilters = null);

public sealed record EventLogMetadataFilter(string Key, string Value);

public sealed record EventLogPage(IReadOnlyList<OcelEvent> Rows, long Total);
