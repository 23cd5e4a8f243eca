using Newtonsoft.Json.Linq;

namespace WelveLia.TaskMining.Orchestration;

/// <summary>
/// Значения управляющих параметров анализа — восемь пороговых чисел.
/// </summary>
public record ControlParams(
    double ClusterRepairLetterCap,
    int ClusterLetterMinOccurrences,
    double MinePatternsMinSupport,
    int EpisodesGTimeSeconds,
    double EpisodesAffinityThreshold,
    double EpisodesClusterThreshold,
    int EpisodesMinSupport,
    double EpisodesMinCoherence)
{
    /// <summary>
    /// Перенос в значения Engine, поле в поле.
    /// </summary>
    public Engine.Running.ControlValues ToEngine()
    {
        // Arguments are positional. Swapping two fields of the same type would still compile, so
        // the order must follow ControlValues.
        return new Engine.Running.ControlValues(
            ClusterRepairLetterCap,
            ClusterLetterMinOccurrences,
            MinePatternsMinSupport,
            EpisodesGTimeSeconds,
            EpisodesAffinityThreshold,
            EpisodesClusterThreshold,
            EpisodesMinSupport,
            EpisodesMinCoherence);
    }

    /// <summary>
    /// Перенос из значений Engine, поле в поле.
    /// </summary>
    public static ControlParams FromEngine(Engine.Running.ControlValues values)
    {
        return new ControlParams(
            values.ClusterRepairLetterCap,
            values.ClusterLetterMinOccurrences,
            values.MinePatternsMinSupport,
            values.EpisodesGTimeSeconds,
            values.EpisodesAffinityThreshold,
            values.EpisodesClusterThreshold,
            values.EpisodesMinSupport,
            values.EpisodesMinCoherence);
    }

    /// <summary>
    /// Плоский словарь параметров: ключ — путь параметра, значение — его число.
    /// </summary>
    public Dictionary<string, object> ToFlatMap()
    {
        // These keys must match the ones Build requires. A key renamed on one side only makes
        // FromFlatJson return null.
        return new Dictionary<string, object>
        {
            ["cluster.repair_letter_cap"] = ClusterRepairLetterCap,
            ["cluster.letter_min_occurrences"] = ClusterLetterMinOccurrences,
            ["mine_patterns.min_support"] = MinePatternsMinSupport,
            ["discover_episodes.g_time_seconds"] = EpisodesGTimeSeconds,
            ["discover_episodes.affinity_threshold"] = EpisodesAffinityThreshold,
            ["discover_episodes.cluster_threshold"] = EpisodesClusterThreshold,
            ["discover_episodes.min_support"] = EpisodesMinSupport,
            ["discover_episodes.min_coherence"] = EpisodesMinCoherence,
        };
    }

    /// <summary>
    /// Плоский JSON параметров из <see cref="ToFlatMap"/>.
    /// </summary>
    public string ToFlatJson()
    {
        return Newtonsoft.Json.JsonConvert.SerializeObject(ToFlatMap());
    }

    /// <summary>
    /// Параметры из плоского JSON: восемь обязательных ключей. Пустая строка или отсутствие
    /// любого из ключей дают null. Неизвестные ключи игнорируются.
    /// </summary>
    public static ControlParams? FromFlatJson(string? json)
    {
        // Whitespace-only input also yields null.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Malformed JSON or a non-object root throws here, outside the catch in Build, rather than
        // returning null.
        var flat = Newtonsoft.Json.Linq.JObject.Parse(json);
        return Build(path => flat[path]);
    }

    // Сборка параметров по функции чтения значения по пути.
    private static ControlParams? Build(Func<string, Newtonsoft.Json.Linq.JToken?> read)
    {
        Newtonsoft.Json.Linq.JToken Require(string path)
        {
            // A missing key is raised as JsonException so that the catch below turns it into null.
            return read(path) ?? throw new Newtonsoft.Json.JsonException("отсутствует параметр " + path);
        }

        // Only JsonException is caught. Any other exception from converting a value propagates out
        // of this method.
        try
        {
            return new ControlParams(
                Require("cluster.repair_letter_cap").Value<double>(),
                Require("cluster.letter_min_occurrences").Value<int>(),
                Require("mine_patterns.min_support").Value<double>(),
                Require("discover_episodes.g_time_seconds").Value<int>(),
                Require("discover_episodes.affinity_threshold").Value<double>(),
                Require("discover_episodes.cluster_threshold").Value<double>(),
                Require("discover_episodes.min_support").Value<int>(),
                Require("discover_episodes.min_coherence").Value<double>());
        }
        catch (Newtonsoft.Json.JsonException)
        {
            return null;
        }
    }
}
