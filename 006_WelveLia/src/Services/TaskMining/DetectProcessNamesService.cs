/*
 * Records process names from incoming user-activity events that do not yet match any working
 * program, keeping one row per trimmed, lowercased name with its earliest and latest sighting
 * times, and sends a SignalR notification when new names are inserted. A batch first marks stored
 * names that now match working programs as processed, then merges the batch into existing rows or
 * adds new ones, and saves once. Other methods list unprocessed names, mark names as processed,
 * and delete processed rows once their processing time is more than sixty days old.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.DTOs.TaskMining;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Domain.TaskMining.Entities;


namespace WelveLia.Services.TaskMining;

/// <summary>
/// All methods share the injected context, and the batch method relies on its change tracker so
/// that edits to loaded rows and new rows go out in one SaveChangesAsync.
/// </summary>
public class DetectProcessNamesService(
    PSDatabaseContext dbContext,
    IDateTimeProvider dateTimeProvider,
    ISignalRNotificationService signalRNotificationService,
    ILogger<DetectProcessNamesService> logger)
    : IDetectProcessNamesService
{
    private const int StateRowId = 1;
    /// <summary>
    /// Only processed rows with a ProcessedAtUtc older than now minus this span are removed by the
    /// cleanup; unprocessed rows are kept however old they are.
    /// </summary>
    private static readonly TimeSpan DetectedProcessNamesStoringTimespan = TimeSpan.FromDays(60);


    public async Task ProcessActivityEventsBatchAsync(
        IReadOnlyCollection<CreateUserActivityRequest> activityEvents,
        CancellationToken cancellationToken = default)
    {
        if (activityEvents.Count == 0)
        {
            return;
        }

        // Every working program's name is normalized the same way as detected names, so matching
        // ignores case and surrounding spaces.
        var existingProcessNames = await dbContext.WorkingPrograms
            .AsNoTracking()
            .Select(x => x.ProcessName)
            .ToListAsync(cancellationToken);

        // These names go to MarkAsProcessedAsync before any rows are loaded, and that bulk update
        // goes straight to the database, so the rows loaded below already show the new IsProcessed
        // value.
        var knownNormalizedNames = existingProcessNames
            .Select(NormalizeProcessName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.Ordinal);

        //  BeforeUpdatingStateByProcessNames
        await MarkAsProcessedAsync(knownNormalizedNames, cancellationToken);

        // Collapses the batch to one candidate per normalized name, keeping the first event's
        // cleaned name. For example, "Chrome.exe" at 10:00 and " chrome.exe?x=1" at 09:00 become
        // one candidate named "Chrome.exe", first seen 09:00 and last seen 10:00.
        var candidates = activityEvents
            .Where(x => !string.IsNullOrWhiteSpace(x.ProcessName))
            .Select(x =>
            {
                // Keeps the text before the first '?', and a name with no '?' passes unchanged;
                // the kept name is not trimmed, only its normalized key is.
                var cleanedProcessName = x.ProcessName.Split('?', 2)[0];
                var normalized = NormalizeProcessName(cleanedProcessName);
                return new
                {
                    ProcessName = cleanedProcessName,
                    NormalizedProcessName = normalized,
                    SeenAtUtc = x.EventTime
                };
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.NormalizedProcessName))
            .GroupBy(x => x.NormalizedProcessName, StringComparer.Ordinal)
            .Select(g => new
            {
                ProcessName = g.First().ProcessName,
                NormalizedProcessName = g.Key,
                FirstSeenAtUtc = g.Min(x => x.SeenAtUtc),
                LastSeenAtUtc = g.Max(x => x.SeenAtUtc)
            })
            .ToList();
        // Returning here skips SaveChangesAsync, but the mark-as-processed update above has
        // already run against the database.
        if (candidates.Count == 0)
        {
            return;
        }

        var candidateNormalizedNames = candidates
            .Select(x => x.NormalizedProcessName)
            .ToHashSet(StringComparer.Ordinal);

        // This loads rows with a matching name whether they are processed or not, so a name seen
        // again only has its time window widened and is not inserted twice. ToDictionary throws if
        // two rows share a normalized name, so the code expects at most one row per name.
        var existingUnprocessed = await dbContext.DetectedProcessNames
            .Where(x => candidateNormalizedNames.Contains(x.NormalizedProcessName))
            .ToListAsync(cancellationToken);

        var existingLookup = existingUnprocessed.ToDictionary(
            x => x.NormalizedProcessName,
            x => x,
            StringComparer.Ordinal);

        var insertedCount = 0;
        foreach (var candidate in candidates)
        {
            // Names that are already working programs are neither inserted nor updated.
            if (knownNormalizedNames.Contains(candidate.NormalizedProcessName))
            {
                continue;
            }

            // The loaded row is tracked, so widening its first-seen or last-seen time here is
            // written by the SaveChangesAsync below.
            if (existingLookup.TryGetValue(candidate.NormalizedProcessName, out var existingEntry))
            {
                if (candidate.FirstSeenAtUtc < existingEntry.FirstSeenAtUtc)
                {
                    existingEntry.FirstSeenAtUtc = candidate.FirstSeenAtUtc;
                }

                if (candidate.LastSeenAtUtc > existingEntry.LastSeenAtUtc)
                {
                    existingEntry.LastSeenAtUtc = candidate.LastSeenAtUtc;
                }

                continue;
            }

            dbContext.DetectedProcessNames.Add(new DetectedProcessName
            {
                Id = Guid.NewGuid(),
                ProcessName = candidate.ProcessName,
                NormalizedProcessName = candidate.NormalizedProcessName,
                FirstSeenAtUtc = candidate.FirstSeenAtUtc,
                LastSeenAtUtc = candidate.LastSeenAtUtc,
                IsProcessed = false
            });

            insertedCount++;
        }

        if (insertedCount > 0)
        {
            logger.LogInformation(
                "Detected {Count} new process names from incoming batch.",
                insertedCount);
        }

        // The save runs even when nothing was inserted, so updated time windows are still stored.
        await dbContext.SaveChangesAsync(cancellationToken);

        if (insertedCount > 0)
        {
            // The query runs after the save so the count includes the new rows; the event carries
            // the total unprocessed count and at most five of the most recently seen names.
            var newProcessNames = await GetNewProcessNamesAsync(5, cancellationToken);
            await signalRNotificationService.NewProcessNamesDetectedEvent(
                newProcessNames.Count,
                newProcessNames.ProcessNames,
                cancellationToken);
        }
    }

    public async Task CleanupProcessedProcessNames(CancellationToken cancellationToken)
    {
        // For example, if UtcNow is day 100, the cutoff is day 40, and only rows processed before
        // it are deleted.
        var deleteBeforeUtc = dateTimeProvider.UtcNow.Subtract(DetectedProcessNamesStoringTimespan);
        // ExecuteDeleteAsync sends one DELETE without loading entities, so tracked copies in this
        // context are not updated.
        var deletedCount = await dbContext.DetectedProcessNames
            .Where(x => x.IsProcessed && x.ProcessedAtUtc.HasValue && x.ProcessedAtUtc.Value < deleteBeforeUtc)
            .ExecuteDeleteAsync(cancellationToken);
        if (deletedCount > 0)
            logger.LogInformation(
                "Deleted {Count} processed detected process names older than {DeleteBeforeUtc}.",
                deletedCount,
                deleteBeforeUtc);
    }

    public async Task<NewProcessNamesDto> GetNewProcessNamesAsync(
        int batchSize = 5,
        CancellationToken cancellationToken = default)
    {
        var query = dbContext.DetectedProcessNames
            .AsNoTracking()
            .Where(x => !x.IsProcessed);

        // The count covers all unprocessed rows, while the list below is limited to batchSize,
        // ordered by latest sighting.
        var count = await query.CountAsync(cancellationToken);

        var processNames = await query
            .OrderByDescending(x => x.LastSeenAtUtc)
            .Select(x => x.ProcessName)
            .Take(batchSize)
            .ToListAsync(cancellationToken);

        return new NewProcessNamesDto(count, processNames);
    }

    public async Task<List<string>> GetUnprocessedProcessNamesAsync(
        int page,
        int pageSize,
        string? searchKey = null,
        CancellationToken cancellationToken = default)
    {
        var query = dbContext.DetectedProcessNames
            .AsNoTracking()
            .Where(x => !x.IsProcessed);


        if (!string.IsNullOrWhiteSpace(searchKey))
        {
            // This is a PostgreSQL ILIKE, a case-insensitive substring match on the stored name;
            // the key is trimmed, and any % or _ in it acts as a LIKE wildcard.
            query = query.Where(x => EF.Functions.ILike(x.ProcessName, $"%{searchKey.Trim()}%"));
        }

        var processNames = await query
            .OrderByDescending(x => x.LastSeenAtUtc)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => x.ProcessName)
            .ToListAsync(cancellationToken);

        return processNames;
    }

    public async Task MarkAsProcessedAsync(
        IReadOnlyCollection<string> processNames,
        CancellationToken cancellationToken = default)
    {
        if (processNames.Count == 0)
        {
            return;
        }

        // Names are normalized as they are stored, and blank ones are dropped, so if every name is
        // blank no update is sent.
        var normalizedNames = processNames
            .Select(NormalizeProcessName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();

        if (normalizedNames.Length == 0)
        {
            return;
        }

        // One bulk UPDATE sets the same timestamp on every matching row. Rows that are already
        // processed match too, so their ProcessedAtUtc moves forward and their sixty-day cleanup
        // window starts again.
        await dbContext.DetectedProcessNames
            .Where(x => normalizedNames.Contains(x.NormalizedProcessName))
            .ExecuteUpdateAsync(setters => setters
                    .SetProperty(x => x.IsProcessed, true)
                    .SetProperty(x => x.ProcessedAtUtc, dateTimeProvider.UtcNow),
                cancellationToken);
    }

    public async Task MarkAsProcessedAsync(
        string processName,
        CancellationToken cancellationToken = default)
    {
        // A blank name returns early instead of running the collection overload.
        if (string.IsNullOrWhiteSpace(processName))
        {
            return;
        }

        await MarkAsProcessedAsync([processName], cancellationToken);
    }

    private static string NormalizeProcessName(string processName)
    {
        // This trimmed, lowercased form is the key that every lookup and comparison above uses
        // with ordinal equality.
        return processName.Trim().ToLowerInvariant();
    }

    private async Task<ProcessNameDetectionState> GetOrCreateStateAsync(CancellationToken cancellationToken)
    {
        // The state row is looked up by the fixed StateRowId. If it is missing, a new one is only
        // added to the context and is stored only when the caller saves.
        var state = await dbContext.ProcessNameDetectionStates
            .SingleOrDefaultAsync(x => x.Id == StateRowId, cancellationToken);
        if (state is not null)
        {
            return state;
        }

        state = new ProcessNameDetectionState { Id = StateRowId };
        dbContext.ProcessNameDetectionStates.Add(state);
        return state;
    }
}
