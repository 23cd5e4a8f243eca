using System.Reflection;
using System.Text.Json;
using WelveLia.AI.Models.ModelCalibration;

namespace WelveLia.AI.Services.ModelCalibration;

/// <summary>
/// Evaluates model responses against calibration probes to determine process mining knowledge tier.
/// </summary>
public sealed class CalibrationProbeEvaluator
{
    private readonly IReadOnlyList<CalibrationProbe> _probes;

    /// <summary>
    /// Initializes a new instance of <see cref="CalibrationProbeEvaluator"/> with embedded probes.
    /// </summary>
    public CalibrationProbeEvaluator()
    {
        _probes = LoadProbesFromResource();
    }

    /// <summary>
    /// Evaluates a single probe response. Scores 0 if invalid JSON, otherwise checks keyword matches.
    /// </summary>
    /// <param name="probe">Calibration probe with expected keywords and score criteria.</param>
    /// <param name="response">Raw model response string to evaluate.</param>
    /// <returns>0 if invalid JSON, 1 if partial keyword match, 2 if majority keyword match.</returns>
    public int EvaluateProbe(CalibrationProbe probe, string response)
    {
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(response);
        }
        catch (JsonException)
        {
            // Empty or malformed text scores 0. Only a JsonException is caught, so a null response
            // is not.
            return 0;
        }

        using (doc)
        {
            // Matching is a case-insensitive substring search over the whole JSON text, property
            // names included, so a keyword that appears only as a key still counts.
            var jsonText = doc.RootElement.ToString()?.ToLowerInvariant() ?? string.Empty;
            var matchCount = probe.ExpectedKeywords.Count(keyword =>
                jsonText.Contains(keyword.ToLowerInvariant()));

            // At least half the keywords, rounded up, and never less than one. For example, 3
            // keywords need 2 matches, 4 need 2, and 0 keywords need 1, which can never be
            // reached.
            var threshold = Math.Max(1, (probe.ExpectedKeywords.Count + 1) / 2);
            // Parseable JSON with too few matches still scores 1. A passing answer gets the
            // probe's MaxScore, whatever that value is.
            return matchCount >= threshold ? probe.MaxScore : 1;
        }
    }

    /// <summary>
    /// Determines knowledge tier from total probe score. Score ≤ 5 = Tier1, 6-11 = Tier2, ≥ 12 = Tier3.
    /// </summary>
    /// <param name="totalScore">Sum of individual probe scores.</param>
    /// <returns>Corresponding <see cref="PmKnowledgeTier"/>.</returns>
    public static PmKnowledgeTier DetermineTier(int totalScore) =>
        totalScore >= 12 ? PmKnowledgeTier.Tier3 :
        totalScore >= 6 ? PmKnowledgeTier.Tier2 :
        PmKnowledgeTier.Tier1;

    /// <summary>
    /// Returns the loaded calibration probes.
    /// </summary>
    /// <returns>Read-only list of probes.</returns>
    public IReadOnlyList<CalibrationProbe> LoadProbes() => _probes;

    private static IReadOnlyList<CalibrationProbe> LoadProbesFromResource()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("calibration_probes.json", StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
        {
            // If the resource is missing there are no probes, so every calibration totals 0 and
            // lands in Tier1.
            return Array.Empty<CalibrationProbe>();
        }

        using var stream = assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return Array.Empty<CalibrationProbe>();
        }

        using var document = JsonDocument.Parse(stream);
        var probesElement = document.RootElement.GetProperty("probes");
        var probes = new List<CalibrationProbe>();

        foreach (var element in probesElement.EnumerateArray())
        {
            var keywords = new List<string>();
            // All three keyword groups are merged into one list. A missing group is skipped rather
            // than treated as an error.
            if (element.TryGetProperty("expected_assessment_keywords", out var assessmentKeywords))
            {
                foreach (var kw in assessmentKeywords.EnumerateArray())
                {
                    // A null entry becomes an empty keyword, and Contains with an empty string is
                    // always true, so such an entry always counts as matched.
                    keywords.Add(kw.GetString() ?? string.Empty);
                }
            }

            if (element.TryGetProperty("expected_focus_keywords", out var focusKeywords))
            {
                foreach (var kw in focusKeywords.EnumerateArray())
                {
                    keywords.Add(kw.GetString() ?? string.Empty);
                }
            }

            if (element.TryGetProperty("expected_interpretation_keywords", out var interpKeywords))
            {
                foreach (var kw in interpKeywords.EnumerateArray())
                {
                    keywords.Add(kw.GetString() ?? string.Empty);
                }
            }

            // id, question and max_score are required, and GetProperty throws if any is absent.
            probes.Add(new CalibrationProbe
            {
                Id = element.GetProperty("id").GetString() ?? string.Empty,
                Question = element.GetProperty("question").GetString() ?? string.Empty,
                ExpectedKeywords = keywords,
                MaxScore = element.GetProperty("max_score").GetInt32(),
            });
        }

        return probes;
    }
}
