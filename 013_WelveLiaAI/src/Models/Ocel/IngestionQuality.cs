namespace WelveLia.AI.Models.Ocel;

/// <summary>
/// Dedup / data-quality snapshot for the Ingestion Review screen.
///
/// Dedup key = (case, activity, second-resolution timestamp), the same key imported staging events
/// are deduplicated by. The count of rows surviving that dedup is <see cref="Events"/>;
/// <see cref="DuplicateEvents"/> is the number of staging rows that were discarded as duplicates of
/// already-kept representatives, with examples in <see cref="DuplicateSamples"/>.
/// </summary>
public sealed record IngestionQuality(
    long Events,
    long Cases,
    long DistinctActivities,
    long DuplicateEvents,
    IReadOnlyList<DuplicateEventSample> DuplicateSamples);
