/*
 * Manages automation candidates, each of which freezes a snapshot of a Task Mining showcase object
 * as JSON and pins it to the training run that was current when it was created. Creation checks
 * that a run exists and that the current epoch is selected, narrows the snapshot to the chosen
 * variants, rejects a second candidate for the same source kind, run and local id, then saves and
 * audits. Reads compare the stored run id with the current one to flag stale sources, and the list
 * is filtered through access evaluation. Candidates own record series, and per-candidate hidden
 * events mark user events inside those series' records.
 */
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Audit;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.TaskMining.Dtos;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.TaskMining;

public class AutomationCandidateService : IAutomationCandidateService
{
    /// <summary>
    /// The single context is shared by all methods; the ExecuteUpdateAsync and ExecuteDeleteAsync
    /// calls below hit the database at once and bypass its change tracker, while Add, Remove and
    /// property edits wait for SaveChangesAsync.
    /// </summary>
    private readonly PSDatabaseContext _db;
    private readonly ISourceSnapshotReader _snapshotReader;
    private readonly ISecurityAuditService _securityAuditService;
    private readonly IAccessEvaluationService _accessEvaluationService;

    public AutomationCandidateService(
        PSDatabaseContext db,
        ISourceSnapshotReader snapshotReader,
        ISecurityAuditService securityAuditService,
        IAccessEvaluationService accessEvaluationService)
    {
        _db = db;
        _snapshotReader = snapshotReader;
        _securityAuditService = securityAuditService;
        _accessEvaluationService = accessEvaluationService;
    }

    public async Task<Guid> CreateAsync(
        AutomationCandidateSourceKind sourceKind,
        int localId,
        string? department,
        IReadOnlyList<IReadOnlyList<string>> selectedVariants,
        CancellationToken cancellationToken)
    {
        // A missing run id means no model exists, so nothing can be created; otherwise the
        // candidate is pinned to this run and becomes stale once a newer run replaces it.
        var runId = await _snapshotReader.GetCurrentRunIdAsync(cancellationToken)
            ?? throw new NotFoundException("Модель Task Mining ещё не обучена");

        // Precondition delegated to the snapshot reader, which is handed the user-facing message
        // to use when the selected epoch is not the current one.
        await _snapshotReader.EnsureCurrentEpochSelectedAsync(cancellationToken,
            "Чтобы завести кандидата, переключитесь на текущую эпоху.");

        var snapshot = await _snapshotReader.ReadAsync(sourceKind, localId, department, cancellationToken)
            ?? throw new NotFoundException("Объект витрины не найден");

        // The snapshot is replaced by the variant selection result, and only that narrowed
        // snapshot is serialized below; ResolveSnapshotAsync later uses its GraphVariants to
        // decide whether the selection must be kept over live data.
        snapshot = AutomationCandidateVariants.Select(snapshot, selectedVariants);

        // Uniqueness key is source kind, run id and local id, the same key FindBySourceAsync looks
        // up; department is not part of it, and the same local id in a later run may get a new
        // candidate.
        var exists = await _db.AutomationCandidates.AnyAsync(
            candidate => candidate.SourceKind == sourceKind && candidate.SourceRunId == runId && candidate.SourceLocalId == localId,
            cancellationToken);

        if (exists)
        {
            throw new ConflictException("Кандидат на автоматизацию для этого объекта уже создан");
        }

        // The name is copied from the snapshot at creation; later renames through UpdateAsync
        // change only this column, not the name inside the stored JSON.
        var candidate = new AutomationCandidate
        {
            Name = snapshot.Name,
            SourceKind = sourceKind,
            SourceRunId = runId,
            SourceLocalId = localId,
            SourceDepartment = department,
            SourceSnapshotJson = JsonConvert.SerializeObject(snapshot)
        };

        _db.AutomationCandidates.Add(candidate);
        await _db.SaveChangesAsync(cancellationToken);

        // The audit entry is written only after the save succeeded, so it can use the candidate's
        // id.
        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Create,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(AutomationCandidate),
            ResourceId = candidate.Id.ToString(),
            Message = $"Creating automation candidate \"{candidate.Name}\" from {sourceKind} {localId}",
            Payload = new { CandidateName = candidate.Name }
        });

        return candidate.Id;
    }

    public async Task<IReadOnlyList<AutomationCandidateListItemDto>> GetListAsync(
        string? search,
        UserDto user,
        CancellationToken cancellationToken)
    {
        // When no run exists this is null, and every candidate then compares unequal to it and is
        // shown as stale.
        var currentRunId = await _snapshotReader.GetCurrentRunIdAsync(cancellationToken);

        var query = _db.AutomationCandidates.AsQueryable();

        // The trimmed search term is matched as a case-insensitive substring of the name; blank or
        // whitespace-only input skips filtering.
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(candidate =>
                EF.Functions.ILike(candidate.Name, $"%{search.Trim()}%"));
        }

        // One query fetches newest-first rows with their stored JSON and series ids; later
        // filtering keeps this order.
        var candidates = await query
            .OrderByDescending(candidate => candidate.CreatedOn)
            .Select(candidate => new
            {
                candidate.Id,
                candidate.Name,
                candidate.SourceKind,
                candidate.SourceLocalId,
                candidate.SourceRunId,
                candidate.SourceSnapshotJson,
                candidate.CreatedOn,
                SeriesIds = candidate.Series.Select(series => series.Id).ToList()
            })
            .ToListAsync(cancellationToken);

        // The returned dictionary is keyed by candidate id; candidates missing from it are
        // dropped, and its boolean value becomes IsEditable for those that remain.
        var accessedResources = await _accessEvaluationService.FilterReadableResourcesWithUpdateOperation<Guid>(
            user,
            AccessRuleResourceType.AutomationCandidates,
            candidates.Select(row => row.Id.ToString()),
            isTreeOperation: false,
            cancellationToken);

        var accessibleCandidates = candidates.Where(row => accessedResources.ContainsKey(row.Id)).ToList();

        // Record counts are requested once for the distinct series of all visible candidates
        // rather than per candidate.
        var recordCounts = await CountRecordsBySeriesAsync(
            accessibleCandidates.SelectMany(row => row.SeriesIds).Distinct().ToList(),
            cancellationToken);

        return accessibleCandidates.Select(row =>
        {
            var snapshot = ParseSnapshot(row.SourceSnapshotJson, row.Name);

            return new AutomationCandidateListItemDto(
                row.Id,
                row.Name,
                row.SourceKind,
                row.SourceLocalId,
                IsSourceStale: row.SourceRunId != currentRunId,
                AutomationPotential: snapshot.AutomationPotential,
                SeriesCount: row.SeriesIds.Count,
                RecordsCount: row.SeriesIds.Sum(seriesId => recordCounts.TryGetValue(seriesId, out var count) ? count : 0),
                CreatedOn: row.CreatedOn,
                IsEditable: accessedResources[row.Id]
            );
        }).ToList();
    }

    public async Task<AutomationCandidateDetailsDto?> GetDetailsAsync(Guid candidateId, CancellationToken cancellationToken)
    {
        // Series and their recorders are loaded eagerly because the series DTOs below need
        // recorder names.
        var candidate = await _db.AutomationCandidates
            .Include(item => item.Series)
            .ThenInclude(series => series.Recorders)
            .FirstOrDefaultAsync(item => item.Id == candidateId, cancellationToken);

        if (candidate is null)
        {
            // Returns null instead of throwing, leaving the not-found response to the caller.
            return null;
        }

        var currentRunId = await _snapshotReader.GetCurrentRunIdAsync(cancellationToken);
        var isSourceStale = candidate.SourceRunId != currentRunId;

        var recordCounts = await CountRecordsBySeriesAsync(
            candidate.Series.Select(series => series.Id).ToList(),
            cancellationToken);

        // Needs isSourceStale because a stale candidate must not read live data from a run it no
        // longer matches.
        var snapshot = await ResolveSnapshotAsync(candidate, isSourceStale, cancellationToken);

        var series = candidate.Series.Select(series => new AutomationCandidateSeriesDto(
            series.Id,
            series.Title,
            series.Description,
            series.DeadLine,
            series.SeriesCount,
            RecordsCount: recordCounts.TryGetValue(series.Id, out var count) ? count : 0,
            RecorderNames: series.Recorders?.Select(recorder => recorder.Name).ToList() ?? []
        )).ToList();

        return new AutomationCandidateDetailsDto(
            candidate.Id,
            candidate.Name,
            candidate.Description,
            candidate.SourceKind,
            candidate.SourceLocalId,
            candidate.SourceDepartment,
            isSourceStale,
            snapshot,
            series
        );
    }

    public async Task UpdateAsync(Guid candidateId, string name, string? description, CancellationToken cancellationToken)
    {
        // Validated before the lookup so a blank name fails without touching the database; the
        // name is stored trimmed, while description is stored as given, so null clears it.
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new BadRequestException("Название кандидата не может быть пустым");
        }

        var candidate = await _db.AutomationCandidates
            .FirstOrDefaultAsync(item => item.Id == candidateId, cancellationToken)
            ?? throw new NotFoundException("Кандидат на автоматизацию не найден");

        candidate.Name = name.Trim();
        candidate.Description = description;

        await _db.SaveChangesAsync(cancellationToken);

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Update,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(AutomationCandidate),
            ResourceId = candidate.Id.ToString(),
            Message = $"Automation candidate \"{candidate.Name}\" updated"
        }, cancellationToken);
    }

    public async Task DeleteAsync(Guid candidateId, CancellationToken cancellationToken)
    {
        var candidate = await _db.AutomationCandidates
            .Include(item => item.Series)
            .FirstOrDefaultAsync(item => item.Id == candidateId, cancellationToken)
            ?? throw new NotFoundException("Кандидат на автоматизацию не найден");

        // Ids are captured from the loaded series before those entities are marked for removal.
        var seriesIds = candidate.Series.Select(series => series.Id).ToList();

        // Records are detached in a direct UPDATE that runs ahead of SaveChangesAsync, so they
        // remain in the database with no series once their series rows are removed.
        await _db.UserTaskRecords
            .Where(record => record.TaskRecordSeriesId != null && seriesIds.Contains(record.TaskRecordSeriesId.Value))
            .ExecuteUpdateAsync(setters => setters.SetProperty(record => record.TaskRecordSeriesId, (int?)null), cancellationToken);

        // Series and candidate are removed together in the single save that follows.
        _db.TaskRecordSeriesList.RemoveRange(candidate.Series);
        _db.AutomationCandidates.Remove(candidate);

        await _db.SaveChangesAsync(cancellationToken);

        await _securityAuditService.LogInfo(new SecurityLogArguments<LoggableAction>
        {
            Action = LoggableAction.Delete,
            ActionResult = AuditOperationResult.Success,
            Resource = nameof(AutomationCandidate),
            ResourceId = candidate.Id.ToString(),
            Message = $"Deleting automation candidate \"{candidate.Name}\"",
            Payload = new { CandidateName = candidate.Name }
        });
    }

    public async Task<Guid?> FindBySourceAsync(
        AutomationCandidateSourceKind sourceKind,
        int localId,
        CancellationToken cancellationToken)
    {
        // Without a current run there is nothing a candidate could match, so the lookup is
        // skipped.
        var runId = await _snapshotReader.GetCurrentRunIdAsync(cancellationToken);
        if (runId is null)
        {
            return null;
        }

        // Only candidates of the current run are found; one created for the same object in an
        // earlier run returns null.
        return await _db.AutomationCandidates
            .Where(candidate =>
                candidate.SourceKind == sourceKind
                && candidate.SourceRunId == runId.Value
                && candidate.SourceLocalId == localId)
            .Select(candidate => (Guid?)candidate.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<AutomationCandidateRecordDto>> GetRecordsAsync(Guid candidateId, CancellationToken cancellationToken)
    {
        // The id-to-title dictionary both lists the candidate's series and supplies titles when
        // mapping rows.
        var seriesTitles = await _db.TaskRecordSeriesList
            .Where(series => series.AutomationCandidateId == candidateId)
            .Select(series => new { series.Id, series.Title })
            .ToDictionaryAsync(series => series.Id, series => series.Title, cancellationToken);

        if (seriesTitles.Count == 0)
        {
            // A candidate without series returns early, avoiding the hidden-event and record
            // queries.
            return [];
        }

        var seriesIds = seriesTitles.Keys.ToList();
        // Hidden ids are loaded into memory and sent into the next query as a Contains list.
        var hiddenEventIds = await GetHiddenEventIdsAsync(candidateId, cancellationToken);

        // Each record row carries its total event count and how many of those events this
        // candidate hides, computed in the database.
        var rows = await _db.UserTaskRecords
            .Where(record => record.TaskRecordSeriesId != null && seriesIds.Contains(record.TaskRecordSeriesId.Value))
            .Select(record => new
            {
                record.Id,
                SeriesId = record.TaskRecordSeriesId!.Value,
                record.StartTime,
                record.EndTime,
                EventsCount = record.UserEvents.Count,
                HiddenCount = record.UserEvents.Count(userEvent => hiddenEventIds.Contains(userEvent.Id)),
                RecorderName = record.RecordMetadata
                    .Where(metadata => metadata.Recorder != null)
                    .Select(metadata => metadata.Recorder!.Name)
                    .FirstOrDefault()
            })
            .OrderByDescending(row => row.StartTime)
            .ToListAsync(cancellationToken);

        // Records are returned newest first; a null recorder name is shown as a dash.
        return rows.Select(row => new AutomationCandidateRecordDto(
            row.Id,
            row.SeriesId,
            seriesTitles[row.SeriesId],
            row.RecorderName ?? "—",
            row.StartTime,
            row.EndTime,
            row.EventsCount,
            row.HiddenCount
        )).ToList();
    }

    public async Task<IReadOnlyList<AutomationCandidateEventDto>?> GetRecordEventsAsync(
        Guid candidateId,
        int recordId,
        CancellationToken cancellationToken)
    {
        // Ownership goes through the record's series, so a record id belonging to another
        // candidate yields null, the same as an unknown one.
        var belongs = await RecordBelongsToCandidateAsync(candidateId, recordId, cancellationToken);
        if (!belongs)
        {
            return null;
        }

        var hiddenEventIds = await GetHiddenEventIdsAsync(candidateId, cancellationToken);

        // Sorting by time and then by id gives events with equal timestamps a fixed order.
        var events = await _db.UserEvents
            .Where(userEvent => userEvent.UserTaskRecordId == recordId)
            .OrderBy(userEvent => userEvent.EventTime)
            .ThenBy(userEvent => userEvent.Id)
            .Select(userEvent => new
            {
                userEvent.Id,
                userEvent.EventTime,
                userEvent.ProcessName,
                userEvent.WindowTitle,
                userEvent.ControlType,
                userEvent.ControlContent,
                userEvent.ScreenshotId
            })
            .ToListAsync(cancellationToken);

        // Each event carries a flag telling whether this candidate hides it.
        return events.Select(userEvent => new AutomationCandidateEventDto(
            userEvent.Id,
            userEvent.EventTime,
            userEvent.ProcessName,
            userEvent.WindowTitle,
            userEvent.ControlType,
            userEvent.ControlContent,
            userEvent.ScreenshotId,
            hiddenEventIds.Contains(userEvent.Id)
        )).ToList();
    }

    public async Task SetHiddenEventsAsync(
        Guid candidateId,
        int recordId,
        IReadOnlyCollection<int> eventIds,
        CancellationToken cancellationToken)
    {
        // Unlike GetRecordEventsAsync, a foreign or unknown record here throws instead of
        // returning null.
        var belongs = await RecordBelongsToCandidateAsync(candidateId, recordId, cancellationToken);
        if (!belongs)
        {
            throw new NotFoundException("Запись не принадлежит этому кандидату на автоматизацию");
        }

        var recordEventIds = await _db.UserEvents
            .Where(userEvent => userEvent.UserTaskRecordId == recordId)
            .Select(userEvent => userEvent.Id)
            .ToListAsync(cancellationToken);

        // Every requested id must be an event of this record; an empty collection passes and ends
        // up unhiding all of the record's events.
        if (eventIds.Except(recordEventIds).Any())
        {
            throw new BadRequestException("Событие не принадлежит этой записи");
        }

        // Replace semantics: all hidden rows of this candidate for this record's events are
        // deleted immediately, then the distinct requested ids are inserted on save. Example:
        // hidden {10, 11} and a request of {11, 12, 12} leaves hidden {11, 12}.
        await _db.AutomationCandidateHiddenEvents
            .Where(hidden => hidden.AutomationCandidateId == candidateId && recordEventIds.Contains(hidden.UserEventId))
            .ExecuteDeleteAsync(cancellationToken);

        _db.AutomationCandidateHiddenEvents.AddRange(
            eventIds.Distinct().Select(eventId => new AutomationCandidateHiddenEvent
            {
                AutomationCandidateId = candidateId,
                UserEventId = eventId
            }));

        await _db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Records without a series never belong to any candidate.
    /// </summary>
    private Task<bool> RecordBelongsToCandidateAsync(Guid candidateId, int recordId, CancellationToken cancellationToken)
    {
        return _db.UserTaskRecords
            .AnyAsync(record =>
                record.Id == recordId
                && record.RecordSeries != null
                && record.RecordSeries.AutomationCandidateId == candidateId,
                cancellationToken);
    }

    /// <summary>
    /// Hidden events are scoped per candidate, so the same user event may be hidden for one
    /// candidate and visible for another.
    /// </summary>
    private async Task<List<int>> GetHiddenEventIdsAsync(Guid candidateId, CancellationToken cancellationToken)
    {
        return await _db.AutomationCandidateHiddenEvents
            .Where(hidden => hidden.AutomationCandidateId == candidateId)
            .Select(hidden => hidden.UserEventId)
            .ToListAsync(cancellationToken);
    }

    private async Task<Dictionary<int, int>> CountRecordsBySeriesAsync(
        IReadOnlyCollection<int> seriesIds,
        CancellationToken cancellationToken)
    {
        // An empty id list returns at once without a query.
        if (seriesIds.Count == 0)
        {
            return new Dictionary<int, int>();
        }

        // Groups records by series id; series without records are absent from the result, and
        // callers treat them as 0.
        return await _db.UserTaskRecords
            .Where(record => record.TaskRecordSeriesId != null && seriesIds.Contains(record.TaskRecordSeriesId.Value))
            .GroupBy(record => record.TaskRecordSeriesId!.Value)
            .Select(group => new { SeriesId = group.Key, Count = group.Count() })
            .ToDictionaryAsync(row => row.SeriesId, row => row.Count, cancellationToken);
    }

    /// <summary>
    /// Chooses between the stored snapshot and a fresh read from the reader, keeping user choices
    /// from the stored one.
    /// </summary>
    private async Task<AutomationCandidateSnapshot?> ResolveSnapshotAsync(
        AutomationCandidate candidate,
        bool isSourceStale,
        CancellationToken cancellationToken)
    {
        var persisted = ParseSnapshot(candidate);

        // A stale candidate keeps its stored snapshot, since the live object belongs to a
        // different run.
        if (isSourceStale)
        {
            return persisted;
        }

        var live = await _snapshotReader.ReadAsync(
            candidate.SourceKind, candidate.SourceLocalId, candidate.SourceDepartment, cancellationToken);

        // If the object is no longer found in the showcase, the stored snapshot is used instead.
        if (live is null)
        {
            return persisted;
        }

        // Live data always gets the stored name; when a variant selection was stored
        // (GraphVariants not null), its flow, variants and total also override live values so the
        // selection survives refreshes.
        return persisted.GraphVariants is null
            ? live with { Name = persisted.Name }
            : live with
            {
                Name = persisted.Name,
                Flow = persisted.Flow,
                GraphVariants = persisted.GraphVariants,
                GraphVariantsTotal = persisted.GraphVariantsTotal,
            };
    }

    private static AutomationCandidateSnapshot ParseSnapshot(AutomationCandidate candidate)
    {
        return ParseSnapshot(candidate.SourceSnapshotJson, candidate.Name);
    }

    /// <summary>
    /// When the JSON deserializes to null, an empty snapshot named after the fallback is used, so
    /// callers never receive null from here.
    /// </summary>
    private static AutomationCandidateSnapshot ParseSnapshot(string snapshotJson, string fallbackName)
    {
        return JsonConvert.DeserializeObject<AutomationCandidateSnapshot>(snapshotJson)
            ?? new AutomationCandidateSnapshot(fallbackName, null, 0, 0, 0, 0, [], [], null, 0);
    }
}
