/*
 * Trains a model from an event source by running a fixed chain of stages, where each stage
 * consumes what earlier ones produced. Loaded rows become preprocessed events and a tokenized log,
 * and vocabulary entries get embedding vectors. A sampled subset of entries is clustered into an
 * alphabet, which is then extended to every kept entry, and letter sequences are mined into
 * operations that are named, timed and grouped into processes. StageReporter brackets each stage
 * with start and finish calls that log summary lines, pass the stage output to an optional hook
 * and debug dump, and check cancellation. The store and chat client from the dependencies are
 * shared by several stages, and the store is pruned only after the result has been built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Model;
using WelveLia.TaskMining.Engine.Naming;
using WelveLia.TaskMining.Engine.Operations;
using WelveLia.TaskMining.Engine.Preprocessing;
using WelveLia.TaskMining.Engine.Processes;
using WelveLia.TaskMining.Engine.Quality;
using WelveLia.TaskMining.Engine.Showcase;
using WelveLia.TaskMining.Engine.Time;
using WelveLia.TaskMining.Engine.Vectors;

namespace WelveLia.TaskMining.Engine.Running;

/// <summary>
/// Runs the Engine's seventeen training stages in order, reporting after each one.
/// </summary>
public static class EngineTrainer
{
    /// <summary>
    /// Public entry point. It forwards to the internal overload with TrainingHooks.None, so outside
    /// callers get no stage-output hook and the default naming delay.
    /// </summary>
    public static Task<TrainingResult> TrainAsync(
        TrainingRequest request,
        TrainingDependencies dependencies,
        IRunProgress progress,
        CancellationToken cancellationToken)
    {
        return TrainAsync(request, dependencies, progress, cancellationToken, TrainingHooks.None);
    }

    /// <summary>
    /// The hooks let internal callers observe every stage's output and supply the delay passed to
    /// the three naming stages.
    /// </summary>
    internal static async Task<TrainingResult> TrainAsync(
        TrainingRequest request,
        TrainingDependencies dependencies,
        IRunProgress progress,
        CancellationToken cancellationToken,
        TrainingHooks hooks)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(dependencies);
        ArgumentNullException.ThrowIfNull(progress);
        ArgumentNullException.ThrowIfNull(hooks);

        // Settings are validated before the first stage starts, so a bad configuration fails
        // without loading any events or reporting any stage.
        var settings = request.Settings;
        settings.Validate();

        // The dump is nullable, and each later dump write is guarded, so a null dump skips all
        // debug writes.
        var dump = DebugDump.Create(request.DebugDirectory);
        // The single reporter instance carries the cancellation token, so every StartAsync and
        // FinishAsync below also acts as a cancellation checkpoint.
        var stages = new StageReporter(progress, CombineOutputs(hooks.StageOutput, dump), cancellationToken);

        var store = dependencies.Store;
        var chat = dependencies.Chat;

        // load
        await stages.StartAsync(TrainingStages.Load);
        var loaded = await RawEventTable.LoadAsync(request.Events, cancellationToken);
        // Loaded rows are dumped before the empty check, so an empty load is still written to the
        // debug directory before the run throws.
        if (dump is not null) await dump.WriteEventsAsync(loaded, cancellationToken);
        // Zero loaded rows ends the run with InvalidOperationException, because no later stage
        // would have input to work on.
        if (loaded.Count == 0)
        {
            throw new InvalidOperationException("В периоде обучения нет ни одного события: обучать не на чем.");
        }
        await stages.FinishAsync(TrainingStages.Load, loaded, $"Loaded {Number(loaded.Count)} rows");

        // preprocess
        await stages.StartAsync(TrainingStages.Preprocess);
        var events = Preprocessor.Run(loaded, cancellationToken);
        await stages.FinishAsync(TrainingStages.Preprocess, events, $"{Number(events.Count)} events");

        // tokenize
        await stages.StartAsync(TrainingStages.Tokenize);
        TokenizedLog log = Tokenizer.Run(events, cancellationToken);
        await stages.FinishAsync(
            TrainingStages.Tokenize,
            log,
            $"Vocabulary: {Number(log.Vocabulary.UniqueHash.Count)} unique events across {Number(log.TraceIds.Count)} traces");

        // resolve_departments
        await stages.StartAsync(TrainingStages.ResolveDepartments);
        IReadOnlyDictionary<long, string> departments = Departments.Resolve(
            log,
            request.DepartmentByTrace,
            settings.Alphabet.PartitionByDepartment,
            cancellationToken);
        // The distinct count uses ordinal comparison, so department names that differ only in case
        // count separately. For example, four traces mapped to "A", "a", "A" and "B" report 4
        // traces into 3 departments.
        await stages.FinishAsync(
            TrainingStages.ResolveDepartments,
            departments,
            "Resolved " + Number(departments.Count) + " traces into " +
            Number(departments.Values.Distinct(StringComparer.Ordinal).Count()) + " departments");

        // embed
        await stages.StartAsync(TrainingStages.Embed);
        // Embedding covers the whole vocabulary, not only the entries kept after filtering. Reused
        // counts vectors already in the store and Computed counts new ones from the embedder, so
        // the two split the vocabulary's work.
        EmbeddingSummary embedding = await VocabularyEmbedder.EnsureVectorsAsync(
            log.Vocabulary,
            store,
            dependencies.Embedder,
            settings.Alphabet.EmbedBatchSize,
            cancellationToken);
        await stages.FinishAsync(
            TrainingStages.Embed,
            embedding,
            $"Embedded vocab of {Number(log.Vocabulary.UniqueHash.Count)} tokens with {request.EmbedderModel}: " +
            $"{Number(embedding.Reused)} from store, {Number(embedding.Computed)} computed, dimension {embedding.Dimension}");

        // filter_embed
        await stages.StartAsync(TrainingStages.FilterEmbed);
        // Kept entries are vocabulary hashes that survive the process-name exclusion. If none
        // remain, the run throws, since sampling and clustering need at least one entry.
        IReadOnlyList<string> kept = VocabularyFilter.Keep(
            log.Vocabulary,
            events,
            settings.Alphabet.ExcludeProcessNames,
            cancellationToken);
        if (kept.Count == 0)
        {
            throw new InvalidOperationException(
                "После исключения заданных приложений в словаре не осталось ни одного события: обучать не на чем.");
        }
        await stages.FinishAsync(
            TrainingStages.FilterEmbed,
            kept,
            $"filter_embed: {Number(kept.Count)} embeddings kept, " +
            $"{Number(log.Vocabulary.UniqueHash.Count - kept.Count)} excluded");

        // sample_alphabet
        await stages.StartAsync(TrainingStages.SampleAlphabet);
        // The sample is drawn only from kept entries, limited by MaxTrainUnique and a
        // per-department quota. The log says "capped" whenever the sample came out smaller than
        // the kept list.
        IReadOnlyList<string> sample = AlphabetSampler.Select(
            kept,
            log,
            departments,
            settings.Alphabet.MaxTrainUnique,
            settings.Alphabet.PerDepartmentQuota,
            cancellationToken);
        await stages.FinishAsync(
            TrainingStages.SampleAlphabet,
            sample,
            $"Alphabet sampling: {Number(kept.Count)} unique → {Number(sample.Count)} train " +
            $"({(sample.Count < kept.Count ? "capped" : "all")}, quota/dept={settings.Alphabet.PerDepartmentQuota})");

        // cluster
        await stages.StartAsync(TrainingStages.Cluster);
        // Built once from the preprocessed events and shared by clustering, extrapolation, cluster
        // naming and the quality report, so all of them resolve event keys the same way.
        var keys = EventKeyIndex.Build(events, cancellationToken);
        // Clustering sees only the sample. The resulting sampleAlphabet later feeds the quality
        // report, centroid computation and the saved model, while the extended alphabet feeds
        // mining, naming and the result rows.
        var (sampleAlphabet, alphabetSummary) = await AlphabetBuilder.BuildAsync(
            sample,
            keys,
            log,
            store,
            settings.Alphabet,
            cancellationToken);
        await stages.FinishAsync(
            TrainingStages.Cluster,
            (sampleAlphabet, alphabetSummary),
            $"Done: {alphabetSummary.LetterCount} clusters, {Number(alphabetSummary.NoiseCount)} noise points; " +
            $"mute {alphabetSummary.MuteLetterCount} ({Share(alphabetSummary.MuteOccurrenceShare)} of occurrences), " +
            $"generic {alphabetSummary.GenericLetterCount} ({Share(alphabetSummary.GenericOccurrenceShare)}), " +
            $"caption letters {alphabetSummary.CaptionLetterCount}, split keys {alphabetSummary.SplitKeyCount}");

        // extrapolate_clusters
        await stages.StartAsync(TrainingStages.ExtrapolateClusters);
        // Extends the sample alphabet to every kept entry. Clustered plus Remainder accounts for
        // the entries, and RemainderUnknown counts remainder entries that ended up in the Unknown
        // letter.
        var (alphabet, extrapolation) =
            await AlphabetExtrapolator.ExtendAsync(sampleAlphabet, kept, keys, store, cancellationToken);
        await stages.FinishAsync(
            TrainingStages.ExtrapolateClusters,
            (alphabet, extrapolation),
            $"Extrapolate: {Number(extrapolation.Clustered)} clustered + {Number(extrapolation.Remainder)} remainder " +
            $"→ {Number(alphabet.Rows.Count)} total ({Number(extrapolation.RemainderUnknown)} remainder→Unknown)");

        // mine_patterns
        await stages.StartAsync(TrainingStages.MinePatterns);
        // Mining runs over each trace's letters under the extended alphabet, partitioned using the
        // resolved departments.
        var (operations, operationMining) = OperationMiner.Mine(
            LetterSequences.From(log, alphabet),
            departments,
            settings.Mine,
            cancellationToken);
        await stages.FinishAsync(
            TrainingStages.MinePatterns,
            (operations, operationMining),
            $"Mined {Number(operationMining.OperationCount)} operations over {operationMining.PartitionCount} partition(s)");

        // name_clusters
        await stages.StartAsync(TrainingStages.NameClusters);
        // Letter names are needed by operation naming, and operation names in turn feed process
        // discovery, so the three naming stages cannot be reordered.
        var (letterNames, letterNaming) = await ClusterNamer.NameAsync(
            alphabet,
            log,
            events,
            keys,
            operations,
            chat,
            settings.Naming,
            cancellationToken,
            hooks.Delay);
        // A collection expression builds the log lines: one summary line, then one "failed: ..."
        // line for each failure reason. Failed batches from both naming passes are added into a
        // single count.
        await stages.FinishAsync(
            TrainingStages.NameClusters,
            (letterNames, letterNaming),
            [
                $"Done: {letterNaming.NamedCount} clusters named, {letterNaming.DistinctCount} distinct names " +
                $"({letterNaming.FallbackCount} fallback names, " +
                $"{letterNaming.VagueCount} model answers rejected as vague, " +
                $"{letterNaming.DisambiguatedCount} told apart by their caption)" +
                FailedBatches(letterNaming.FailedBatchCount + letterNaming.FailedSystemLabelBatchCount),
                .. Failures(letterNaming.FailureReasons)
            ]);

        // name_patterns_draft
        await stages.StartAsync(TrainingStages.NamePatternsDraft);
        var (operationNames, operationNaming) = await OperationNamer.NameAsync(
            operations,
            letterNames,
            chat,
            settings.Naming,
            cancellationToken,
            hooks.Delay);
        await stages.FinishAsync(
            TrainingStages.NamePatternsDraft,
            (operationNames, operationNaming),
            [
                $"Done: {operationNaming.NamedOperationCount} operations named, {operationNaming.NamedPatternCount} distinct names" +
                (operationNaming.SkippedOperationCount > 0 ? $", {operationNaming.SkippedOperationCount} left without a name" : "") +
                FailedBatches(operationNaming.FailedBatchCount),
                .. Failures(operationNaming.FailureReasons)
            ]);

        // attribute_time
        await stages.StartAsync(TrainingStages.AttributeTime);
        // Time attribution works from the preprocessed events, not the tokenized log, and
        // IdleCapSeconds bounds how much idle time it attributes.
        var timeline = EventTimeline.From(events);
        var time = TimeAttribution.Attribute(timeline, operations, settings.IdleCapSeconds, cancellationToken);
        await stages.FinishAsync(
            TrainingStages.AttributeTime,
            time,
            Number(time.ByOperation.Count) + " operations timed over " + Number(time.Traces.Count) + " traces");

        // discover_episodes
        await stages.StartAsync(TrainingStages.DiscoverEpisodes);
        var catalog = ProcessDiscovery.Discover(time, operationNames, settings.Processes, cancellationToken);
        await stages.FinishAsync(
            TrainingStages.DiscoverEpisodes,
            catalog,
            $"discover_episodes: {catalog.Processes.Count} processes, " +
            $"{catalog.EpisodeCount} instances, " +
            $"{catalog.Themes.Count} themes");

        // name_episode_processes
        await stages.StartAsync(TrainingStages.NameEpisodeProcesses);
        var (processNames, themeNames, processNaming) = await ProcessNamer.NameAsync(
            catalog,
            chat,
            settings.Naming,
            cancellationToken,
            hooks.Delay);
        await stages.FinishAsync(
            TrainingStages.NameEpisodeProcesses,
            (processNames, themeNames, processNaming),
            [
                $"Done: {processNaming.NamedProcessCount} processes named ({processNaming.HeuristicCount} from core operations), " +
                $"{processNaming.NamedThemeCount} themes named" +
                FailedBatches(processNaming.FailedBatchCount),
                .. Failures(processNaming.FailureReasons)
            ]);

        // quality
        await stages.StartAsync(TrainingStages.Quality);
        // Quality is measured on the sample alphabet and its clustering summary. MinSupport is
        // passed from the mining settings so the report uses the same threshold the miner used.
        var quality = QualityReport.Build(
            QualityInputs.From(log, sampleAlphabet, alphabetSummary, keys, operations, settings.Mine.MinSupport),
            cancellationToken);
        await stages.FinishAsync(TrainingStages.Quality, quality, quality.Describe());

        // build_result
        await stages.StartAsync(TrainingStages.BuildResult);
        // Centroids come from the sample alphabet's rows and vectors read from the store, before
        // any store pruning.
        var centroids = await LetterCentroids.ComputeAsync(
            LetterCentroids.CentroidRows(sampleAlphabet),
            store,
            cancellationToken);
        var model = ModelBuilder.Build(
            sampleAlphabet,
            centroids,
            operations,
            catalog,
            ModelSettings.FromTraining(
                request.EmbedderModel,
                embedding.Dimension,
                settings.Alphabet,
                settings.Processes));
        // The serialized model bytes are returned alongside the model object; here only their
        // length is reported.
        byte[] artifact = ModelFormat.Write(model);
        // The result rows are assembled from the extended alphabet and every naming, timing and
        // discovery output.
        var rows = TrainingRowsBuilder.Build(new TrainingStageResults(
            log,
            alphabet,
            letterNames,
            operations,
            operationNames,
            time,
            catalog,
            processNames,
            themeNames));
        // With no dump, the null-conditional calls skip these writes.
        dump?.WriteResult(rows);
        dump?.WriteModel(model);
        // An anonymous summary object, not the model itself, becomes this stage's output for the
        // hook and dump.
        await stages.FinishAsync(
            TrainingStages.BuildResult,
            new { ArtifactBytes = artifact.Length, OperationCount = rows.Operations.Count },
            $"Model: {Number(artifact.Length)} bytes, {Number(rows.Operations.Count)} operations");

        // A final cancellation check here means a cancelled run never reaches the store call
        // below; store pruning happens only once everything else has succeeded.
        cancellationToken.ThrowIfCancellationRequested();
        // The current vocabulary's hashes go to RetainOnlyAsync, which runs after centroids were
        // read from the store.
        await store.RetainOnlyAsync(VocabularyHashes(log.Vocabulary), cancellationToken);

        return new TrainingResult(
            rows,
            model,
            artifact,
            quality,
            settings.Controls,
            letterNaming,
            operationNaming,
            processNaming,
            embedding);
    }

    /// <summary>
    /// When there is no dump, the hook is returned as is, and it may be null. Otherwise a wrapper
    /// calls the hook first, if present, and then writes the stage to the dump.
    /// </summary>
    private static Action<string, object>? CombineOutputs(Action<string, object>? hook, DebugDump? dump)
    {
        if (dump is null) return hook;
        return (stage, output) =>
        {
            hook?.Invoke(stage, output);
            dump.WriteStage(stage, output);
        };
    }

    /// <summary>
    /// Copies the hashes in index order into a list sized to the vocabulary, giving one entry per
    /// unique hash.
    /// </summary>
    private static List<string> VocabularyHashes(Vocabulary vocabulary)
    {
        var hashes = new List<string>(vocabulary.UniqueHash.Count);
        for (int index = 0; index < vocabulary.UniqueHash.Count; index++)
        {
            hashes.Add(vocabulary.UniqueHash[index]);
        }
        return hashes;
    }

    /// <summary>
    /// Returns a suffix for a summary line. Zero or negative yields an empty string, while 3 yields
    /// ", 3 batch(es) failed".
    /// </summary>
    private static string FailedBatches(int count)
    {
        return count <= 0
            ? ""
            : $", {count} batch(es) failed";
    }

    /// <summary>
    /// Lazily prefixes each reason, so "timeout" becomes "failed: timeout"; the stage call spreads
    /// the results into its line list.
    /// </summary>
    private static IEnumerable<string> Failures(IReadOnlyList<string> reasons)
    {
        return reasons.Select(reason => "failed: " + reason);
    }

    /// <summary>
    /// Grouped with no decimals in invariant culture, so 12345 prints as "12,345" whatever the
    /// machine's locale.
    /// </summary>
    private static string Number(int value)
    {
        return value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Percent with one decimal in invariant culture, so 0.1234 prints as "12.3%".
    /// </summary>
    private static string Share(double value)
    {
        return value.ToString("0.0%", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Reports stage boundaries and their output summaries through the run screen, honouring cancellation.</summary>
    private sealed class StageReporter
    {
        private readonly IRunProgress progress;
        private readonly Action<string, object>? stageOutput;
        private readonly CancellationToken cancellationToken;

        public StageReporter(IRunProgress progress, Action<string, object>? stageOutput, CancellationToken cancellationToken)
        {
            this.progress = progress;
            this.stageOutput = stageOutput;
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Cancellation is checked before the start notification, so a cancelled run never
        /// announces the next stage.
        /// </summary>
        public async Task StartAsync(string stage)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await progress.StageStartedAsync(stage, cancellationToken);
        }

        /// <summary>
        /// Wraps a single summary line in an array so both overloads share the same reporting
        /// order.
        /// </summary>
        public Task FinishAsync(string stage, object output, string line)
        {
            return FinishAsync(stage, output, new[] { line });
        }

        /// <summary>
        /// Each line is logged as "[stage] text", such as "[load] Loaded 1,234 rows". The output is
        /// then handed to the hook and dump, and only after a cancellation check is the stage
        /// marked finished. A run cancelled at this point keeps its logs and dump but never reports
        /// the stage finished.
        /// </summary>
        public async Task FinishAsync(string stage, object output, IReadOnlyList<string> lines)
        {
            foreach (var line in lines)
            {
                await progress.LogAsync("[" + stage + "] " + line, cancellationToken);
            }
            stageOutput?.Invoke(stage, output);
            cancellationToken.ThrowIfCancellationRequested();
            await progress.StageFinishedAsync(stage, cancellationToken);
        }
    }
}
