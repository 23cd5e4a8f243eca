/*
 * Writes debug snapshots of a run into one directory: the raw event table is streamed to an events
 * snapshot, and stage outputs, training rows and the model are written as JSON files. Create
 * yields null for a null path, so callers can skip dumping entirely. The constructor validates the
 * path and creates the directory before any write. WriteStage passes each output through Describe,
 * which picks a projection only when both the stage name and the output type match. All JSON
 * writes share one options instance, whose converter turns two-element tuples into arrays at any
 * nesting depth.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Model;
using WelveLia.TaskMining.Engine.Showcase;

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// Debug dump: per-stage projections of the run, chosen by step name. Writing failures are a
/// caller concern, the exception propagates.
/// </summary>
internal sealed class DebugDump
{
    /// <summary>
    /// These names are fixed, so each run overwrites the previous files of the same name in the
    /// directory.
    /// </summary>
    public const string EventsFileName = "events.snapshot";
    public const string ResultFileName = "result.json";
    public const string ModelFileName = "model.json";

    /// <summary>A ValueTuple pair is written as a two element array; non-finite numbers as named literals.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new PairConverterFactory() }
    };

    private readonly string _directory;

    public DebugDump(string directory)
    {
        // Null throws ArgumentNullException; empty or whitespace-only text throws
        // ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
        // Creates any missing parent directories too and does nothing if the directory already
        // exists.
        Directory.CreateDirectory(directory);
    }

    /// <summary>Creates the dump for a path, or returns null when dumping is off.</summary>
    public static DebugDump? Create(string? directory) => directory is null ? null : new DebugDump(directory);

    /// <summary>
    /// For example, "cluster" gives "cluster.json". A stage named "result" or "model" would use the
    /// same file as WriteResult or WriteModel.
    /// </summary>
    public static string StageFileName(string stage) => stage + ".json";

    public async Task WriteEventsAsync(RawEventTable table, CancellationToken cancellationToken)
    {
        // File.Create truncates an existing snapshot, and await using disposes the stream even
        // when the write fails or is cancelled.
        await using var stream = File.Create(Path.Combine(_directory, EventsFileName));
        // Rows feeds the table one row at a time, so no list of all events is built first.
        await EventSnapshot.WriteAsync(stream, Rows(table), cancellationToken);
    }

    /// <summary>
    /// For example, WriteStage("load", table) writes load.json holding a summary with the row count
    /// and the number of distinct trace ids.
    /// </summary>
    public void WriteStage(string stage, object output) => Write(StageFileName(stage), Describe(stage, output));

    public void WriteResult(TrainingRows rows) => Write(ResultFileName, rows);

    public void WriteModel(EngineModel model) => Write(ModelFileName, model);

    /// <summary>
    /// The whole document is serialised to memory first, using the runtime type of the content so
    /// the members of anonymous projections are written; the file is then replaced in one call.
    /// </summary>
    private void Write(string fileName, object content) =>
        File.WriteAllBytes(Path.Combine(_directory, fileName), JsonSerializer.SerializeToUtf8Bytes(content, content.GetType(), JsonOptions));

    /// <summary>A known stage with its expected output becomes a projection with sizes, anything else is wrapped as is.</summary>
    private static object Describe(string stage, object output) => (stage, output) switch
    {
        ("load", RawEventTable table) => new { summary = new { rows = table.Count, traces = table.TraceIds.Distinct().Count() } },
        ("preprocess", Preprocessing.PreprocessedEvents events) => new { summary = new { events = events.Count, traces = events.TraceIds.Distinct().Count() } },
        ("tokenize", Preprocessing.TokenizedLog tokenized) => new
        {
            summary = new { distinct = tokenized.Vocabulary.UniqueHash.Count, rows = tokenized.TraceIds.Count },
            vocabulary = Enumerable.Range(0, tokenized.Vocabulary.UniqueHash.Count)
                .Select(index => new { hash = tokenized.Vocabulary.UniqueHash[index], event_text = tokenized.Vocabulary.EventText[index] })
        },
        ("resolve_departments", IReadOnlyDictionary<long, string?> resolved) => new
        {
            summary = new { distinct = resolved.Count, departments = resolved.Values.Distinct(StringComparer.Ordinal).Count() },
            resolved
        },
        ("embed", Vectors.EmbeddingSummary summary) => new { summary },
        ("filter_embed", IReadOnlyList<string> kept) => new { summary = new { kept = kept.Count }, hashes = kept },
        ("sample_alphabet", IReadOnlyList<string> sampled) => new { summary = new { sampled = sampled.Count }, hashes = sampled },
        ("cluster", ValueTuple<Alphabet.AlphabetTable, Alphabet.AlphabetSummary> clustered) =>
            new { summary = clustered.Item2, rows = clustered.Item1.Rows },
        ("extrapolate_clusters", ValueTuple<Alphabet.AlphabetTable, Alphabet.ExtrapolationSummary> extrapolated) =>
            new { summary = extrapolated.Item2, rows = extrapolated.Item1.Rows },
        ("mine_patterns", ValueTuple<IReadOnlyList<Operations.Operation>, Operations.OperationMiningSummary> mined) =>
            new { summary = mined.Item2, patterns = mined.Item1 },
        ("name_clusters", ValueTuple<IReadOnlyDictionary<int, string>, Naming.ClusterNamingSummary> clusterNames) =>
            new { summary = clusterNames.Item2, names = clusterNames.Item1 },
        ("name_patterns_draft", ValueTuple<IReadOnlyDictionary<int, string>, Naming.OperationNamingSummary> operationNames) =>
            new { summary = operationNames.Item2, names = operationNames.Item1 },
        ("attribute_time", Time.TimeAttributionResult attribution) => new
        {
            summary = new { operations = attribution.ByOperation.Count, traces = attribution.Traces.Count },
            by_operation = attribution.ByOperation,
            traces = attribution.Traces,
            occurrences_by_trace = attribution.OccurrencesByTrace
        },
        ("discover_episodes", Processes.ProcessCatalog catalog) => new
        {
            summary = new
            {
                processes = catalog.Processes.Count,
                themes = catalog.Themes.Count,
                episodes = catalog.EpisodeCount,
                median_length = catalog.EpisodeMedianLength
            },
            processes = catalog.Processes,
            themes = catalog.Themes
        },
        ("name_episode_processes", ValueTuple<IReadOnlyDictionary<int, string>, IReadOnlyDictionary<int, string>, Naming.ProcessNamingSummary> processNames) =>
            new { summary = processNames.Item3, titles = processNames.Item1, descriptions = processNames.Item2 },
        ("quality", Quality.QualityReport report) => new { summary = report },
        _ => new { value = output }
    };

    /// <summary>Serialises a ValueTuple as a two element array.</summary>
    private sealed class PairConverterFactory : JsonConverterFactory
    {
        /// <summary>
        /// Only the two-argument ValueTuple definition matches; tuples with three or more elements
        /// are not handled by this factory.
        /// </summary>
        public override bool CanConvert(Type typeToConvert) =>
            typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(ValueTuple<,>);

        public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            var types = typeToConvert.GetGenericArguments();
            // Closes the generic converter over the tuple's two element types and instantiates it
            // through its parameterless constructor.
            return (JsonConverter?)Activator.CreateInstance(typeof(PairConverter<,>).MakeGenericType(types));
        }
    }

    private sealed class PairConverter<TFirst, TSecond> : JsonConverter<(TFirst, TSecond)>
    {
        /// <summary>
        /// Reading is unsupported because the dump is only ever written.
        /// </summary>
        public override (TFirst, TSecond) Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            throw new NotSupportedException("Слепок только пишется.");

        public override void Write(Utf8JsonWriter writer, (TFirst, TSecond) value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            // Passing the same options lets nested pairs and named non-finite numbers inside each
            // element use the same rules.
            JsonSerializer.Serialize(writer, value.Item1, options);
            JsonSerializer.Serialize(writer, value.Item2, options);
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Rebuilds one RawEvent per index from the table's parallel columns, so every column must hold
    /// at least Count entries.
    /// </summary>
    private static async IAsyncEnumerable<RawEvent> Rows(RawEventTable table)
    {
        for (var index = 0; index < table.Count; index++)
        {
            yield return new RawEvent(
                table.TraceIds[index], table.EventTimes[index], table.EventType[index],
                table.ProcessName[index], table.WindowTitle[index], table.ControlType[index],
                table.ControlContent[index], table.XPath[index]);
        }
        // Gives the async iterator an await; it completes immediately after the last row has been
        // yielded.
        await Task.CompletedTask;
    }
}
