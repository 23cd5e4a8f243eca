/*
 * Judges one alphabet: Build gathers lookups from QualityInputs, mines a routine reference with
 * the same support threshold as operation mining, then scores coverage, self-transitions and
 * headroom through AlphabetAxes and folds them into the objective. Describe renders the report as
 * one readable line ending in a verdict, and ToJson writes the same numbers as a JSON object.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using WelveLia.TaskMining.Engine.Alphabet;
using WelveLia.TaskMining.Engine.Operations;

namespace WelveLia.TaskMining.Engine.Quality;

/// <summary>
/// One alphabet judged on the coverage of routine, the self-transitions and the headroom, with
/// the objective built from them.
/// </summary>
/// <param name="Score">The objective of the alphabet.</param>
/// <param name="Admissible">
/// Whether the alphabet keeps within the headroom and self-transition caps.
/// </param>
public sealed record QualityReport(
    double Score,
    bool Admissible,
    double CoverageOfRoutine,
    double SelfTransition,
    double HeadroomMax,
    double HeadroomCap,
    double SelfTransitionCap,
    int ClusterCount,
    int MuteLetterCount,
    double MuteOccurrenceShare,
    int OperationCount,
    double RoutineShare,
    int RoutineThresholdTraces)
{
    /// <summary>
    /// The axes of <paramref name="inputs"/>. The routine reference is built with the same support
    /// threshold as the operations are mined with, over the hashes that belong to a letter.
    /// </summary>
    public static QualityReport Build(
        QualityInputs inputs,
        CancellationToken cancellationToken,
        double headroomCap = 0.2,
        double selfTransitionCap = 0.35)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Every hash of the sample alphabet counts here, mute ones included; support counting and
        // the event lookups below are limited to this set.
        var occurring = inputs.SampleAlphabet.Select(row => row.UniqueHash).ToHashSet(StringComparer.Ordinal);
        var clusterOf = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only non-mute rows get a cluster, so mute hashes are absent from clusterOf and from the
        // clustered set used by the routine reference.
        foreach (var row in inputs.SampleAlphabet)
            if (!row.IsMute) clusterOf[row.UniqueHash] = row.ClusterId;
        var clustered = clusterOf.Keys.ToHashSet(StringComparer.Ordinal);
        var signatureOf = new Dictionary<string, string>(StringComparer.Ordinal);
        var processNameOf = new Dictionary<string, string>(StringComparer.Ordinal);
        // Events for hashes outside the sample alphabet are dropped; processNameOf stores the
        // application derived from the process name, not the raw process name.
        foreach (var (hash, (processName, signature)) in inputs.EventOf)
        {
            if (!occurring.Contains(hash)) continue;
            processNameOf[hash] = WelveLia.TaskMining.Engine.Alphabet.Applications.ApplicationOf(processName);
            signatureOf[hash] = signature;
        }
        // Support counts occurrences, not traces: a hash seen three times in one trace adds 3.
        var supportByHash = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (_, occurrences) in inputs.Sequences)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var hash in occurrences)
                if (occurring.Contains(hash)) supportByHash[hash] = supportByHash.GetValueOrDefault(hash) + 1;
        }
        // Routine is measured only over clustered hashes, with the trace threshold that
        // OperationMiner applies to this many sequences and MinSupport, so coverage compares like
        // with like.
        var routine = RoutineReference.Build(inputs.Sequences, clustered,
            OperationMiner.SupportThresholdTraces(inputs.Sequences.Count, inputs.MinSupport), cancellationToken);
        var coverage = AlphabetAxes.CoverageOfRoutine(routine, inputs.Operations, cancellationToken);
        var selfTransition = AlphabetAxes.SelfTransition(inputs.Sequences, clusterOf, processNameOf, cancellationToken);
        var headroomMax = AlphabetAxes.HeadroomMax(supportByHash, processNameOf, clusterOf, signatureOf, AlphabetAxes.MinApplicationShare);
        // The third element of the objective is not kept in the report.
        var (score, admissible, _) = AlphabetAxes.Objective(
            coverage, selfTransition, headroomMax, headroomCap, selfTransitionCap);
        // ClusterCount is the number of distinct ids among rows with id zero or more, so rows
        // sharing a cluster count once.
        return new QualityReport(score, admissible, coverage, selfTransition, headroomMax, headroomCap,
            selfTransitionCap,
            inputs.SampleAlphabet.Where(row => row.ClusterId >= 0).Select(row => row.ClusterId).Distinct().Count(),
            inputs.MuteLetterCount, inputs.MuteOccurrenceShare, inputs.Operations.Count,
            routine.Share, routine.ThresholdTraces);
    }

    /// <summary>One printable line per fact, the verdict on the constraints is in the same line.</summary>
    public string Describe()
    {
        // Fixed uses the invariant culture, so decimals print with a period whatever the locale;
        // the mute share is multiplied by 100 to read as a percent.
        return $"покрытие рутины {Fixed(CoverageOfRoutine, 3)}, " +
               $"запас хода {Fixed(HeadroomMax, 3)} (порог {Fixed(HeadroomCap, 2)}), " +
               $"переходов внутри буквы {Fixed(SelfTransition, 3)} (порог {Fixed(SelfTransitionCap, 2)}), " +
               $"букв {ClusterCount} (фоновых {MuteLetterCount}, {Fixed(MuteOccurrenceShare * 100.0, 1)}% вхождений), " +
               $"операций {OperationCount}, " +
               $"заведомо рутинных событий {Fixed(RoutineShare, 3)} при пороге {RoutineThresholdTraces} трейсов" + Verdict();
    }

    /// <summary>
    /// The same facts as a JSON object, in the order they are reported, without the verdict.
    /// </summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        // The writer is disposed in this inner block so it flushes into the stream before ToArray
        // reads it.
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteNumber("score", Score);
            json.WriteBoolean("admissible", Admissible);
            json.WriteNumber("coverage_of_routine", CoverageOfRoutine);
            json.WriteNumber("self_transition", SelfTransition);
            json.WriteNumber("headroom_max", HeadroomMax);
            json.WriteNumber("headroom_cap", HeadroomCap);
            json.WriteNumber("self_transition_cap", SelfTransitionCap);
            json.WriteNumber("n_clusters", ClusterCount);
            json.WriteNumber("n_mute_letters", MuteLetterCount);
            json.WriteNumber("mute_occurrence_share", MuteOccurrenceShare);
            json.WriteNumber("n_operations", OperationCount);
            json.WriteNumber("routine_share", RoutineShare);
            json.WriteNumber("routine_threshold_traces", RoutineThresholdTraces);
            json.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private string Verdict()
    {
        // When the report is not admissible, each cap that is exceeded is named, e.g. HeadroomMax
        // 0.25 over a cap of 0.2 names headroom; if neither cap is exceeded, a generic word is
        // used so the list is never empty.
        if (Admissible) return " — ДОПУСТИМ";
        var violated = new List<string>();
        if (HeadroomMax > HeadroomCap) violated.Add("запас хода");
        if (SelfTransition > SelfTransitionCap) violated.Add("переходы внутри буквы");
        return " — НЕДОПУСТИМ по: " + string.Join(", ", violated.Count > 0 ? violated : new List<string> { "ограничениям" });
    }

    /// <summary>
    /// Formats with a fixed number of digits, e.g. 0.12345 with 3 digits gives 0.123.
    /// </summary>
    private static string Fixed(double value, int digits)
        => value.ToString("F" + digits.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
}
