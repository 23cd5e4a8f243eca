/*
 * Sends each embedded calibration probe to a chat client, scores each reply and turns the total
 * into a knowledge tier, caching the result per endpoint. On a cache miss, probes come from the
 * evaluator and go out one at a time; each reply is scored by EvaluateProbe, the sum goes to
 * DetermineTier, and the current knowledge-layer version is stamped on the result before it is
 * cached.
 */
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Caching.Memory;
using WelveLia.AI.Models.ModelCalibration;
using WelveLia.AI.Services.ProcessKnowledge;

namespace WelveLia.AI.Services.ModelCalibration;

/// <summary>
/// Service for calibrating LLM models against process mining knowledge probes.
/// </summary>
public sealed class ModelCalibrationService : IModelCalibrationService
{
    private static readonly TimeSpan CacheDuration = TimeSpan.FromDays(30);

    private CalibrationProbeEvaluator _evaluator;
    private IProcessKnowledgeLayerService _pklService;
    private IMemoryCache _cache;

    /// <summary>
    /// Initializes a new instance of <see cref="ModelCalibrationService"/>.
    /// </summary>
    /// <param name="evaluator">Probe evaluator for scoring model responses.</param>
    /// <param name="pklService">Process knowledge layer service for getting current PKL version.</param>
    /// <param name="cache">Memory cache for storing calibration results.</param>
    public ModelCalibrationService(
        CalibrationProbeEvaluator evaluator,
        IProcessKnowledgeLayerService pklService,
        IMemoryCache cache)
    {
        _evaluator = evaluator;
        _pklService = pklService;
        _cache = cache;
    }

    /// <inheritdoc />
    public async Task<CalibrationResult> CalibrateAsync(
        string endpointId,
        IChatClient chatClient,
        CancellationToken cancellationToken = default)
    {
        // The key holds only the endpoint id, so a later call with another client but the same id
        // gets the cached result.
        var cacheKey = $"calibration:{endpointId}";

        if (_cache.TryGetValue(cacheKey, out CalibrationResult? cached) && cached is not null)
        {
            return cached;
        }

        var probes = _evaluator.LoadProbes();
        // Scores line up with probes by index; with no probes loaded the total is 0, which gives
        // Tier1.
        var scores = new int[probes.Count];

        for (var index = 0; index < probes.Count; index++)
        {
            var probe = probes[index];
            var messages = new List<ChatMessage>
            {
                new(ChatRole.System, "You are a process mining expert. Answer precisely in JSON format as requested."),
                new(ChatRole.User, probe.Question),
            };

            // Probes run one after another; a cancellation or failed call ends the method before
            // anything is cached.
            var response = await chatClient.GetResponseAsync(messages, cancellationToken: cancellationToken);
            // A missing text becomes an empty string, which fails JSON parsing and scores 0.
            var responseText = response.Text ?? string.Empty;
            scores[index] = _evaluator.EvaluateProbe(probe, responseText);
        }

        var totalScore = scores.Sum();
        // For example, scores 2, 2, 1, 1 sum to 6, which gives Tier2.
        var tier = CalibrationProbeEvaluator.DetermineTier(totalScore);
        var pklVersion = _pklService.GetVersion();

        var result = new CalibrationResult(tier, totalScore, scores, pklVersion);

        _cache.Set(cacheKey, result, new MemoryCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = CacheDuration,
        });

        return result;
    }
}
