/*
 * Converts engine output into the same ParsedBundle and ParsedApplyBundle types that BundleReader
 * fills from disk. Training(TrainingResult) builds the row lists through Training(TrainingRows),
 * then adds a run block to the manifest holding parameter origin, best configuration and quality.
 * Apply maps one AppliedDay. Trace, operation and episode rows share helper mappers across both
 * paths, and numeric trace ids become invariant-culture strings.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using WelveLia.TaskMining.Engine.Apply;
using WelveLia.TaskMining.Engine.Running;
using WelveLia.TaskMining.Engine.Showcase;
using WelveLia.TaskMining.Ingest.Dtos;
using WelveLia.TaskMining.Orchestration;

namespace WelveLia.TaskMining.Ingest;

public static class EngineBundleMapper
{
    /// <summary>
    /// Stamped into every training manifest built here; apply bundles carry no manifest object.
    /// </summary>
    public const string BundleVersion = "1.1";

    /// <summary>
    /// manualParameters only selects the params_origin label: true writes "manual", false writes
    /// "default".
    /// </summary>
    public static ParsedBundle Training(TrainingResult result, bool manualParameters = false)
    {
        var bundle = Training(result.Rows);
        var bestConfig = new JObject();
        // Flat control keys are regrouped into one JSON object per section. The text before the
        // first dot picks the section and the rest becomes the field name, so x.y.z lands at
        // best_config["x"]["y.z"]. A section object is created on first use and reused for later
        // keys.
        foreach (var (key, value) in ControlParams.FromEngine(result.Controls).ToFlatMap())
        {
            var parts = key.Split('.', 2);
            if (bestConfig[parts[0]] is not JObject section)
            {
                section = new JObject();
                bestConfig[parts[0]] = section;
            }
            // JToken.FromObject serialises each value to its JSON form rather than to plain text.
            section[parts[1]] = JToken.FromObject(value);
        }

        // Replaces any run block. Quality is serialised by its own ToJson and parsed back, so it
        // nests as an object instead of an embedded string.
        bundle.Manifest.Run = new JObject
        {
            ["params_origin"] = manualParameters ? "manual" : "default",
            ["best_config"] = bestConfig,
            ["quality"] = JObject.Parse(result.Quality.ToJson()),
        };
        return bundle;
    }

    /// <summary>
    /// Maps each engine row collection to its DTO counterpart: letters become clusters, letter
    /// texts become cluster event groups, and engine names go into the llm_name fields. Operation
    /// sequences, operation variant sequences and trace ids are turned into strings, while process
    /// flows, examples and process variant sequences are copied without conversion. Every list is
    /// materialised with ToArray, so the bundle holds fixed arrays rather than queries that would
    /// be re-evaluated over rows.
    /// </summary>
    public static ParsedBundle Training(TrainingRows rows)
    {
        return new ParsedBundle
        {
            Manifest = new BundleManifest { BundleVersion = BundleVersion },
            Clusters = rows.Letters.Select(row => new ClusterDto
            {
                LocalId = row.LocalId,
                Size = row.Size,
                UniqueSize = row.UniqueSize,
                SampleEventTexts = row.SampleEventTexts.ToArray(),
                LlmName = row.Name,
                IsMute = row.IsMute,
            }).ToArray(),
            ClusterEventGroups = rows.LetterTexts.Select(row => new ClusterEventGroupDto
            {
                ClusterLocalId = row.LetterLocalId,
                Texts = row.Texts.Select(text => new ClusterEventTextDto { Text = text.Item1, Count = text.Item2 }).ToList(),
            }).ToArray(),
            Operations = rows.Operations.Select(row => new OperationDto
            {
                LocalId = row.LocalId,
                Department = row.Department,
                Support = row.Support,
                SupportRatio = row.SupportRatio,
                Length = row.Length,
                Sequence = Numbers(row.Sequence),
                LlmName = row.Name,
                LlmSummary = row.Summary,
                Variants = row.Variants,
                VariantSequences = new JArray(row.VariantSequences.Select(variant => new JObject
                {
                    ["sequence"] = new JArray(Numbers(variant.Item1)),
                    ["repetition_total"] = variant.Item2,
                })),
                RepetitionMax = row.RepetitionMax,
                RepetitionTotal = row.RepetitionTotal,
                AvgDurationS = row.AverageDurationSeconds,
                TotalDurationS = row.TotalDurationSeconds,
                OccurrenceCount = row.OccurrenceCount,
                AutomationPotential = row.AutomationPotential,
                TraceIds = row.TraceIds.Select(Text).ToArray(),
            }).ToArray(),
            EpisodeProcesses = rows.Processes.Select(row => new EpisodeProcessDto
            {
                LocalId = row.LocalId,
                LlmName = row.Name,
                Support = row.Support,
                DistinctDays = row.DistinctDays,
                Coherence = row.Coherence,
                AvgLen = row.AverageLength,
                CoreSize = row.CoreSize,
                Flow = row.Flow.ToArray(),
                ObjectType = row.ObjectType,
                AutomationPotential = row.AutomationPotential,
                Examples = new JArray(row.Examples.Select(example => new JArray(example))),
                VariantSequences = new JArray(row.VariantSequences.Select(variant => new JObject
                {
                    ["sequence"] = new JArray(variant.Item1),
                    ["repetition_total"] = variant.Item2,
                })),
                ThemeLocalId = row.ThemeLocalId,
            }).ToArray(),
            ProcessThemes = rows.Themes.Select(row => new ProcessThemeDto
            {
                LocalId = row.LocalId,
                LlmName = row.Name,
                ProcessLocalIds = row.ProcessLocalIds.ToArray(),
                Support = row.Support,
                DistinctDays = row.DistinctDays,
                Coherence = row.Coherence,
                ObjectType = row.ObjectType,
                TotalDurationS = row.TotalDurationSeconds,
                AutomationPotential = row.AutomationPotential,
                TopOperations = row.TopOperations.ToArray(),
            }).ToArray(),
            ThemeOccurrences = rows.ThemeOccurrences.Select(row => new ThemeOccurrenceDto
            {
                ThemeLocalId = row.ThemeLocalId,
                TraceId = Text(row.TraceId),
                StartEpoch = row.StartEpoch,
                EndEpoch = row.EndEpoch,
            }).ToArray(),
            TraceTimes = Times(rows.TraceTimes),
            TraceOperations = Operations(rows.TraceOperations),
            EpisodeOccurrences = Episodes(rows.EpisodeOccurrences),
        };
    }

    /// <summary>
    /// Reuses Times, Operations and Episodes, so trace-level apply rows match the training shape.
    /// Per-day cluster rows rename ClusterId to LocalId and store Support in Size.
    /// </summary>
    public static ParsedApplyBundle Apply(AppliedDay day)
    {
        return new ParsedApplyBundle
        {
            OperationDays = day.OperationDays.Select(row => new OperationDayDto
            {
                OperationLocalId = row.OperationLocalId,
                Support = row.Support,
                TotalDurationS = row.TotalDurationSeconds,
                RepetitionTotal = row.RepetitionTotal,
                OccurrenceCount = row.OccurrenceCount,
            }).ToArray(),
            ClusterDays = day.LetterDays.Select(row => new ClusterDayDto
            {
                LocalId = row.ClusterId,
                Size = row.Support,
            }).ToArray(),
            TraceOperations = Operations(day.TraceOperations),
            TraceTimes = Times(day.TraceTimes),
            EpisodeOccurrences = Episodes(day.EpisodeOccurrences),
        };
    }

    /// <summary>
    /// Shared by both paths; only TraceId changes form, from a number to its invariant-culture
    /// string.
    /// </summary>
    private static TraceTimeDto[] Times(IEnumerable<TraceTimeRow> rows) =>
        rows.Select(row => new TraceTimeDto
        {
            TraceId = Text(row.TraceId),
            RoutineSeconds = row.RoutineSeconds,
            ActiveSeconds = row.ActiveSeconds,
            TraceDate = row.TraceDate,
            FirstEpoch = row.FirstEpoch,
            LastEpoch = row.LastEpoch,
        }).ToArray();

    /// <summary>
    /// Application maps to App, and TraceId becomes text; every other field is copied across
    /// unchanged.
    /// </summary>
    private static TraceOperationDto[] Operations(IEnumerable<TraceOperationRow> rows) =>
        rows.Select(row => new TraceOperationDto
        {
            TraceId = Text(row.TraceId),
            OccurrenceIndex = row.OccurrenceIndex,
            OperationLocalId = row.OperationLocalId,
            StartEpoch = row.StartEpoch,
            EndEpoch = row.EndEpoch,
            DurationS = row.DurationSeconds,
            App = row.Application,
            Target = row.Target,
        }).ToArray();

    /// <summary>
    /// ProcessLocalId is stored as EpisodeProcessLocalId, and TraceId becomes text as in the other
    /// helpers.
    /// </summary>
    private static EpisodeOccurrenceDto[] Episodes(IEnumerable<EpisodeOccurrenceRow> rows) =>
        rows.Select(row => new EpisodeOccurrenceDto
        {
            EpisodeProcessLocalId = row.ProcessLocalId,
            TraceId = Text(row.TraceId),
            StartEpoch = row.StartEpoch,
            EndEpoch = row.EndEpoch,
        }).ToArray();

    /// <summary>
    /// Invariant culture keeps the output independent of the thread culture; for example, 42 yields
    /// "42" and -7 yields "-7".
    /// </summary>
    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Applies the same invariant formatting to int sequences: [3, 12] becomes ["3", "12"].
    /// </summary>
    private static string[] Numbers(IEnumerable<int> values) =>
        values.Select(value => value.ToString(CultureInfo.InvariantCulture)).ToArray();
}
