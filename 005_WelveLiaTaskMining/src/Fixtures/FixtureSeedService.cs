/*
 * Seeds a demo fixture into the shared database, rebuilding it from scratch on every call.
 * SeedAsync reads the bundle directory and its recorder list. It then deletes the rows left by
 * earlier fixture runs and fixture recorders. Next it creates one recorder per fixture entry, plus
 * a log row and a metadata row for each of its traces. The fixture trace ids are rewritten to the
 * new log ids, and the rewritten bundle goes through the same ingest and matching services as a
 * regular run, under a freshly saved fixture-origin run, followed by a placeholder model row and a
 * summary of counts.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.TaskMining.Ingest;
using WelveLia.TaskMining.Ingest.Dtos;
using WelveLia.TaskMining.Matching;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Fixtures;

/// <summary>
/// Сидирует фикстуру витрины в общую БД: регистрирует монитор-источник,
/// переносит его записи журнала, разворачивает посекундный бандл текущим конвейером, как боевой
/// прогон, и ставит порядковую привязку. Между развёртками фикстура переразворачивается целиком:
/// предыдущие следы удаляются, на каждый прогон заводится свежий монитор.
/// </summary>
public class FixtureSeedService
{
    /// <summary>
    /// Used both to parse each trace date and to format the two ends of the run period, so input
    /// and output share one layout.
    /// </summary>
    private const string PeriodDateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Fixture recorder GUIDs are this prefix plus a 12-digit id, and the purge finds fixture
    /// recorders by the same prefix, so both uses must keep it identical.
    /// </summary>
    private const string FixtureGuidPrefix = "fac70000-0000-0000-0000-";
    /// <summary>
    /// Reused as the marker value in the placeholder model fields and in the recorder and metadata
    /// version fields.
    /// </summary>
    private const string FixtureModelVersion = "fixture";

    private readonly TaskMiningDbContext _context;
    private readonly BundleReader _bundleReader;
    private readonly BundleIngestService _ingestService;
    private readonly TraceUserMatchingService _matchingService;

    public FixtureSeedService(
        TaskMiningDbContext context,
        BundleReader bundleReader,
        BundleIngestService ingestService,
        TraceUserMatchingService matchingService)
    {
        _context = context;
        _bundleReader = bundleReader;
        _ingestService = ingestService;
        _matchingService = matchingService;
    }

    /// <summary>Стабильный GUID монитора фикстуры по 1-based id (<c>FIXT01</c> → <c>…0001</c>).</summary>
    public static Guid FixtureRecorderGuid(int fixtureRecorderId) =>
        Guid.Parse(FixtureGuidPrefix + fixtureRecorderId.ToString("D12", CultureInfo.InvariantCulture));

    /// <summary>
    /// Runs the reseed in a fixed order: read inputs, purge, seed recorders, remap ids, save the
    /// run, ingest, match, then add the model marker. All reading happens before the purge, so a
    /// missing or unreadable bundle throws while the database still holds the previous seed.
    /// </summary>
    public async Task<FixtureSeedResult> SeedAsync(string configuredBundleDir, CancellationToken cancellationToken)
    {
        var bundleDir = FixtureBundleLocator.Locate(configuredBundleDir);
        var fixtureRecorders = FixtureBundleLocator.ReadRecorders(bundleDir);
        var bundle = _bundleReader.Read(bundleDir);

        await PurgePreviousSeedAsync(cancellationToken);

        // The returned map goes from fixture trace id to the new log id, both as invariant
        // strings, and must exist before the bundle is remapped.
        var traceIdMap = await SeedRecorderSideAsync(fixtureRecorders, cancellationToken);
        var remapped = RemapTraceIds(bundle, traceIdMap);

        // The period is built from the remapped trace days, and BuildPeriod throws if none of them
        // has a date.
        var run = new TaskMiningRun
        {
            Period = BuildPeriod(remapped),
            Status = RunStatus.Completed,
            Origin = RunOrigin.Fixture,
            BundleVersion = bundle.Manifest.BundleVersion,
            CreatedAt = DateTime.UtcNow,
            StartedAt = DateTime.UtcNow,
            FinishedAt = DateTime.UtcNow,
        };
        _context.Runs.Add(run);
        // Saving here gives the run its Id, which ingest, matching and the model row all key on.
        await _context.SaveChangesAsync(cancellationToken);

        await _ingestService.IngestAsync(run.Id, remapped, cancellationToken);
        // Matching is called only after ingest has finished for the same run id.
        await _matchingService.MatchAsync(run.Id, cancellationToken);

        // Фикстура не проходит обучение ансамбля кластеров (разворачивается с фиксированными кластерами
        // из бандла): маркер модели нужен расширению для тихого "модель не обучена" при совпадении периода.
        _context.Models.Add(new TaskMiningModel
        {
            Version = FixtureModelVersion,
            Artifact = [],
            EmbedderModel = FixtureModelVersion,
            EmbedderDimension = 0,
            ClusterVersion = FixtureModelVersion,
            PatternLibraryVersion = FixtureModelVersion,
            RunId = run.Id,
            CreatedAt = DateTime.UtcNow,
        });
        await _context.SaveChangesAsync(cancellationToken);

        // Counts come from the remapped bundle and the recorder list, not from database queries.
        return new FixtureSeedResult(
            run.Id,
            fixtureRecorders.Count,
            remapped.TraceTimes.Count,
            remapped.Operations.Count,
            remapped.EpisodeProcesses.Count,
            remapped.Clusters.Count);
    }

    /// <summary>
    /// Deletes earlier fixture data in two independent parts: first everything tied to
    /// fixture-origin runs, then recorders whose GUID starts with the fixture prefix, together with
    /// their metadata and log rows. ExecuteDeleteAsync deletes set-based, so no rows are loaded
    /// into or tracked by the context.
    /// </summary>
    private async Task PurgePreviousSeedAsync(CancellationToken cancellationToken)
    {
        var fixtureRunIds = await _context.Runs
            .Where(run => run.Origin == RunOrigin.Fixture)
            .Select(run => run.Id)
            .ToListAsync(cancellationToken);

        // With no fixture runs, every delete in this block is skipped.
        if (fixtureRunIds.Count > 0)
        {
            await _context.Models
                .Where(model => fixtureRunIds.Contains(model.RunId))
                .ExecuteDeleteAsync(cancellationToken);

            // Operation-to-trace links have no run id and are found through their operation, so
            // they must be deleted before Operations is cleared below; afterwards this filter
            // would match nothing.
            await _context.OperationTraces
                .Where(link => _context.Operations.Any(op => op.Id == link.OperationId && fixtureRunIds.Contains(op.RunId)))
                .ExecuteDeleteAsync(cancellationToken);
            await _context.TraceOperations
                .Where(row => fixtureRunIds.Contains(row.RunId))
                .ExecuteDeleteAsync(cancellationToken);
            await _context.EpisodeProcessOccurrences
                .Where(row => fixtureRunIds.Contains(row.RunId))
                .ExecuteDeleteAsync(cancellationToken);
            await _context.ClusterEventTexts
                .Where(row => fixtureRunIds.Contains(row.RunId))
                .ExecuteDeleteAsync(cancellationToken);
            await _context.Clusters
                .Where(row => fixtureRunIds.Contains(row.RunId))
                .ExecuteDeleteAsync(cancellationToken);
            await _context.Operations
                .Where(row => fixtureRunIds.Contains(row.RunId))
                .ExecuteDeleteAsync(cancellationToken);
            await _context.EpisodeProcesses
                .Where(row => fixtureRunIds.Contains(row.RunId))
                .ExecuteDeleteAsync(cancellationToken);
            await _context.TraceTimes
                .Where(row => fixtureRunIds.Contains(row.RunId))
                .ExecuteDeleteAsync(cancellationToken);
            await _context.RunStages
                .Where(row => fixtureRunIds.Contains(row.RunId))
                .ExecuteDeleteAsync(cancellationToken);
            // Runs are deleted last, after every table that is filtered by their RunId.
            await _context.Runs
                .Where(row => fixtureRunIds.Contains(row.Id))
                .ExecuteDeleteAsync(cancellationToken);
        }

        // Следы фикстур и их метаданные удаляются безусловно: даже если прошлый прогон не оставил
        // ни одного run-а, осиротевшие fixture-следы не должны заражать исходные следы в верхней СУБД.
        var fixtureRecorderIds = await _context.Recorders
            .Where(recorder => recorder.GuidIdentifier.ToString().StartsWith(FixtureGuidPrefix))
            .Select(recorder => recorder.Id)
            .ToListAsync(cancellationToken);
        if (fixtureRecorderIds.Count > 0)
        {
            // The log ids must be read now, because logs are reached only through the metadata
            // rows that the next statement deletes.
            var fixtureTraceIds = await _context.RecorderMetadata
                .Where(metadata => metadata.RecorderId.HasValue
                    && fixtureRecorderIds.Contains(metadata.RecorderId.Value)
                    && metadata.UserTaskRecordId.HasValue)
                .Select(metadata => metadata.UserTaskRecordId!.Value)
                .ToListAsync(cancellationToken);

            await _context.RecorderMetadata
                .Where(metadata => metadata.RecorderId.HasValue
                    && fixtureRecorderIds.Contains(metadata.RecorderId.Value))
                .ExecuteDeleteAsync(cancellationToken);
            // Logs are matched by their own Id against the collected UserTaskRecordId values; a
            // log without a metadata row is not found here.
            await _context.RecorderLogs
                .Where(log => fixtureTraceIds.Contains(log.Id))
                .ExecuteDeleteAsync(cancellationToken);
            // Recorders go after their metadata rows, which were selected through the recorder
            // ids.
            await _context.Recorders
                .Where(recorder => fixtureRecorderIds.Contains(recorder.Id))
                .ExecuteDeleteAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Creates the recorder-side rows: all recorders in one save, then each log in its own save,
    /// then all metadata rows in a final save. Returns the map that RemapTraceIds uses to replace
    /// fixture trace ids.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, string>> SeedRecorderSideAsync(
        IReadOnlyList<FixtureRecorderDto> fixtureRecorders,
        CancellationToken cancellationToken)
    {
        // One timestamp is shared by the time fields of every recorder in this call.
        var now = DateTime.UtcNow;
        var recorderByFixtureId = new Dictionary<int, WelveLia.Domain.TaskRecorder.Entities.TaskRecorder>();
        foreach (var fixtureRecorder in fixtureRecorders)
        {
            var recorder = new WelveLia.Domain.TaskRecorder.Entities.TaskRecorder
            {
                GuidIdentifier = FixtureRecorderGuid(fixtureRecorder.RecorderId),
                Name = fixtureRecorder.Employee,
                Description = "Монитор тестовой фикстуры витрины",
                Employee = fixtureRecorder.Employee,
                Department = fixtureRecorder.Department,
                Position = fixtureRecorder.Position,
                CreationTime = now,
                UpdatedAt = now,
                LastSeen = now,
                LastActivityDarkAt = now,
                LastActivityTickAt = now,
                Version = FixtureModelVersion,
                RecorderTimeZone = "UTC",
                SecretCode = string.Empty,
                DepartmentId = string.Empty,
                PositionId = string.Empty,
                EmployeeId = string.Empty,
            };
            _context.Recorders.Add(recorder);
            // If two entries share a RecorderId, both recorders are added, but this dictionary
            // keeps the later one, so all metadata for that id points to it.
            recorderByFixtureId[fixtureRecorder.RecorderId] = recorder;
        }
        // Recorders are saved before the metadata rows are built, since those rows copy
        // recorder.Id.
        await _context.SaveChangesAsync(cancellationToken);

        var traceIdMap = new Dictionary<string, string>();
        var metadataRows = new List<MetadataDimensional>();
        foreach (var fixtureRecorder in fixtureRecorders)
        {
            var recorder = recorderByFixtureId[fixtureRecorder.RecorderId];
            foreach (var fixtureTrace in fixtureRecorder.Traces)
            {
                var log = new UserTaskRecord
                {
                    StartTime = EpochToUtc(fixtureTrace.FirstEpoch),
                    EndTime = EpochToUtc(fixtureTrace.LastEpoch),
                    IsGrayRecord = true,
                    SynchronisationId = Guid.NewGuid(),
                };
                _context.RecorderLogs.Add(log);

                // log.Id is read right after this save, both for the map entry and for the
                // metadata row below.
                await _context.SaveChangesAsync(cancellationToken);
                // A repeated fixture trace id overwrites its entry, so it keeps the id of the last
                // log created for it.
                traceIdMap[fixtureTrace.TraceId.ToString(CultureInfo.InvariantCulture)] =
                    log.Id.ToString(CultureInfo.InvariantCulture);

                // Each metadata row ties a log to its recorder; the purge later finds fixture logs
                // only through these rows.
                metadataRows.Add(new MetadataDimensional
                {
                    EventTime = EpochToUtc(fixtureTrace.FirstEpoch),
                    UserTaskRecordId = log.Id,
                    RecorderId = recorder.Id,
                    UserName = fixtureRecorder.Employee,
                    MachineName = $"fixture-{fixtureRecorder.RecorderId}",
                    Guid = FixtureRecorderGuid(fixtureRecorder.RecorderId).ToString(),
                    OsVersion = FixtureModelVersion,
                    RecorderVersion = FixtureModelVersion,
                    ScreenHeight = 1080,
                    ScreenWidth = 1920,
                });
            }
        }
        _context.RecorderMetadata.AddRange(metadataRows);

        await _context.SaveChangesAsync(cancellationToken);
        return traceIdMap;
    }

    /// <summary>
    /// Builds a new bundle whose trace id fields go through the map, and ids absent from the map
    /// stay as they were. Manifest, clusters, cluster event groups and episode processes are
    /// carried over as they are. Each Select lambda assigns to the item and returns that same item,
    /// and ToList runs the lambdas at once.
    /// </summary>
    private static ParsedBundle RemapTraceIds(
        ParsedBundle bundle,
        IReadOnlyDictionary<string, string> traceIdMap)
    {
        string Map(string fixtureTraceId) =>
            traceIdMap.TryGetValue(fixtureTraceId, out var mapped) ? mapped : fixtureTraceId;

        return new ParsedBundle
        {
            Manifest = bundle.Manifest,
            Clusters = bundle.Clusters,
            ClusterEventGroups = bundle.ClusterEventGroups,
            EpisodeProcesses = bundle.EpisodeProcesses,
            Operations = bundle.Operations.Select(operation =>
            {
                // An operation may list several traces, and each id in its array is mapped
                // separately.
                operation.TraceIds = operation.TraceIds.Select(Map).ToArray();
                return operation;
            }).ToList(),
            TraceTimes = bundle.TraceTimes.Select(trace =>
            {
                trace.TraceId = Map(trace.TraceId);
                return trace;
            }).ToList(),
            TraceOperations = bundle.TraceOperations.Select(traceOperation =>
            {
                traceOperation.TraceId = Map(traceOperation.TraceId);
                return traceOperation;
            }).ToList(),
            EpisodeOccurrences = bundle.EpisodeOccurrences.Select(occurrence =>
            {
                occurrence.TraceId = Map(occurrence.TraceId);
                return occurrence;
            }).ToList(),
        };
    }

    /// <summary>
    /// The period is the earliest and latest trace day in yyyy-MM-dd, joined by two dots; a single
    /// day gives the same date on both sides. Blank dates are skipped, while a non-blank date in
    /// another layout makes ParseExact throw FormatException.
    /// </summary>
    private static string BuildPeriod(ParsedBundle bundle)
    {
        var dates = bundle.TraceTimes
            .Select(trace => trace.TraceDate)
            .Where(date => !string.IsNullOrWhiteSpace(date))
            .Select(date => DateOnly.ParseExact(date, PeriodDateFormat, CultureInfo.InvariantCulture))
            .ToList();

        // Without any dated day there is no period, so seeding stops with
        // FixtureNotFoundException.
        if (dates.Count == 0)
            throw new FixtureNotFoundException("фикстура витрины: в бандле нет ни одного дня работы с датой — период прогона не построить.");

        return $"{dates.Min().ToString(PeriodDateFormat, CultureInfo.InvariantCulture)}..{dates.Max().ToString(PeriodDateFormat, CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Seconds are scaled to milliseconds and cast to long, which truncates toward zero: 1.2345
    /// seconds gives 1234 milliseconds.
    /// </summary>
    private static DateTime EpochToUtc(double epochSeconds) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(epochSeconds * 1000)).UtcDateTime;
}
