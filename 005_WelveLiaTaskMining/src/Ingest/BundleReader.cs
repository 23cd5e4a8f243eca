using Newtonsoft.Json;
using WelveLia.TaskMining.Ingest.Dtos;

namespace WelveLia.TaskMining.Ingest;

/// <summary>
/// Everything read from one training bundle. Each list defaults to empty and Manifest defaults to a
/// blank manifest, so an instance built with only some properties set yields no null collections.
/// </summary>
public class ParsedBundle
{
    public BundleManifest Manifest { get; init; } = new();
    public IReadOnlyList<ClusterDto> Clusters { get; init; } = [];
    public IReadOnlyList<OperationDto> Operations { get; init; } = [];
    public IReadOnlyList<EpisodeProcessDto> EpisodeProcesses { get; init; } = [];
    public IReadOnlyList<TraceTimeDto> TraceTimes { get; init; } = [];
    public IReadOnlyList<TraceOperationDto> TraceOperations { get; init; } = [];
    public IReadOnlyList<EpisodeOccurrenceDto> EpisodeOccurrences { get; init; } = [];
    public IReadOnlyList<ClusterEventGroupDto> ClusterEventGroups { get; init; } = [];
    public IReadOnlyList<ProcessThemeDto> ProcessThemes { get; init; } = [];
    public IReadOnlyList<ThemeOccurrenceDto> ThemeOccurrences { get; init; } = [];
}

/// <summary>
/// Rows of a single applied day, a narrower set than training: per-day operation and cluster totals
/// plus trace-level rows.
/// </summary>
public class ParsedApplyBundle
{
    public IReadOnlyList<OperationDayDto> OperationDays { get; init; } = [];
    public IReadOnlyList<TraceOperationDto> TraceOperations { get; init; } = [];
    public IReadOnlyList<TraceTimeDto> TraceTimes { get; init; } = [];
    public IReadOnlyList<ClusterDayDto> ClusterDays { get; init; } = [];
    public IReadOnlyList<EpisodeOccurrenceDto> EpisodeOccurrences { get; init; } = [];
}

public class BundleReader
{
    /// <summary>
    /// Business files that must all exist before a training bundle is parsed; each path is resolved
    /// under bundleDir/business.
    /// </summary>
    private static readonly (string File, string Kind)[] RequiredBusinessFiles =
    [
        ("clusters.json", "clusters"),
        ("cluster_events.json", "cluster_events"),
        ("operations.json", "operations"),
        ("episode_processes.json", "episode_processes"),
        ("trace_time.json", "trace_time"),
        ("trace_operations.json", "trace_operations"),
        ("episode_occurrences.json", "episode_occurrences"),
        ("process_themes.json", "process_themes"),
        ("theme_occurrences.json", "theme_occurrences"),
    ];

    /// <summary>
    /// Checks every required file first and only then reads them, so a bundle missing its last file
    /// fails before any JSON is parsed rather than midway. Only manifest.json sits at the bundle
    /// root, and it may be absent.
    /// </summary>
    public ParsedBundle Read(string bundleDir)
    {
        string Business(string file) => Path.Combine(bundleDir, "business", file);

        foreach (var (file, _) in RequiredBusinessFiles)
            RequireExists(Business(file), "train-бандл");

        // A missing manifest, or one whose JSON is null, becomes a default BundleManifest with an
        // empty version and no run block.
        return new ParsedBundle
        {
            Manifest = ReadObject<BundleManifest>(Path.Combine(bundleDir, "manifest.json")) ?? new BundleManifest(),
            Clusters = ReadRequiredList<ClusterDto>(Business("clusters.json")),
            Operations = ReadRequiredList<OperationDto>(Business("operations.json")),
            EpisodeProcesses = ReadRequiredList<EpisodeProcessDto>(Business("episode_processes.json")),
            TraceTimes = ReadRequiredList<TraceTimeDto>(Business("trace_time.json")),
            TraceOperations = ReadRequiredList<TraceOperationDto>(Business("trace_operations.json")),
            EpisodeOccurrences = ReadRequiredList<EpisodeOccurrenceDto>(Business("episode_occurrences.json")),
            ClusterEventGroups = ReadRequiredList<ClusterEventGroupDto>(Business("cluster_events.json")),
            ProcessThemes = ReadRequiredList<ProcessThemeDto>(Business("process_themes.json")),
            ThemeOccurrences = ReadRequiredList<ThemeOccurrenceDto>(Business("theme_occurrences.json")),
        };
    }

    /// <summary>
    /// Reads from bundleDir/apply: four lists come from apply/business, while cluster_rollup.json
    /// sits directly in apply. Each list is checked against the manifest's files count under its
    /// own key, e.g. cluster_rollup for ClusterDays.
    /// </summary>
    public ParsedApplyBundle ReadApplyDay(string bundleDir)
    {
        var ingestDir = Path.Combine(bundleDir, "apply");
        var business = Path.Combine(ingestDir, "business");
        // Unlike training, the manifest is mandatory here, since without it ReadCheckedList would
        // have no counts to verify against.
        var manifest = ReadObject<ApplyManifest>(Path.Combine(ingestDir, "manifest.json"))
                       ?? throw new BundleContractException($"apply-бандл: отсутствует манифест {Path.Combine(ingestDir, "manifest.json")}");

        return new ParsedApplyBundle
        {
            OperationDays = ReadCheckedList<OperationDayDto>(Path.Combine(business, "operations_day.json"), "operations_day", manifest),
            TraceOperations = ReadCheckedList<TraceOperationDto>(Path.Combine(business, "trace_operations.json"), "trace_operations", manifest),
            TraceTimes = ReadCheckedList<TraceTimeDto>(Path.Combine(business, "trace_time.json"), "trace_time", manifest),
            ClusterDays = ReadCheckedList<ClusterDayDto>(Path.Combine(ingestDir, "cluster_rollup.json"), "cluster_rollup", manifest),
            EpisodeOccurrences = ReadCheckedList<EpisodeOccurrenceDto>(Path.Combine(business, "episode_occurrences.json"), "episode_occurrences", manifest),
        };
    }

    /// <summary>
    /// Throws rather than returning a flag; bundleKind only prefixes the message.
    /// </summary>
    private static void RequireExists(string path, string bundleKind)
    {
        if (!File.Exists(path))
            throw new BundleContractException($"{bundleKind}: ожидаемый файл отсутствует: {path}");
    }

    /// <summary>
    /// Returns null for a missing file so each caller decides what to do: Read substitutes a
    /// default and ReadApplyDay throws. Malformed JSON is not caught, so Newtonsoft's exception
    /// propagates.
    /// </summary>
    private static TDto? ReadObject<TDto>(string path) where TDto : class
    {
        if (!File.Exists(path))
            return null;
        return JsonConvert.DeserializeObject<TDto>(File.ReadAllText(path));
    }

    /// <summary>
    /// Repeats the existence check that Read already made, so the check also holds when this is
    /// called on its own. A file containing JSON null yields an empty list rather than null.
    /// </summary>
    private static IReadOnlyList<TDto> ReadRequiredList<TDto>(string path)
    {
        RequireExists(path, "train-бандл");
        var text = File.ReadAllText(path);
        return JsonConvert.DeserializeObject<List<TDto>>(text) ?? new List<TDto>();
    }

    /// <summary>
    /// A missing file always throws. The count check runs only when the manifest lists manifestKey:
    /// with files {"trace_time": 5} and four rows it throws, while a key absent from files accepts
    /// any count, including zero.
    /// </summary>
    private static IReadOnlyList<TDto> ReadCheckedList<TDto>(string path, string manifestKey, ApplyManifest manifest)
    {
        if (!File.Exists(path))
            throw new BundleContractException($"apply-бандл: файл '{manifestKey}' из манифеста отсутствует: {path}");
        var text = File.ReadAllText(path);
        var rows = JsonConvert.DeserializeObject<List<TDto>>(text) ?? new List<TDto>();
        if (manifest.Files.TryGetValue(manifestKey, out var expected) && rows.Count != expected)
            throw new BundleContractException($"apply-бандл: '{manifestKey}' — манифест обещает {expected} строк, в файле {rows.Count}");
        return rows;
    }
}
