using Microsoft.Extensions.Logging;
using Microsoft.ML;
using Microsoft.ML.Trainers;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>
/// Обученная ML.NET-регрессия остатка + предрассчитанные один раз
/// при обучении драйверы. `PredictionEngine<,>` не потокобезопасен.
/// </summary>
public sealed class MlRemainingModel
{
    // Верхняя граница прогноза: 1e6 часов ≈ 114 лет — наружу никогда не
    // уходит NaN/∞.
    private const double MaxRemainingHours = 1_000_000;

    private readonly PredictionEngine<RiskFeatureRow, RiskPrediction> _engine;

    // Per-case engine; `null` — колонка без факторов.
    private readonly PredictionEngine<RiskFeatureRow, RiskContribPrediction>? _factorEngine;

    // Имена слотов вектора `"Features"` для FCC-объяснений.
    private readonly IReadOnlyList<string> _slotNames;

    private readonly ILogger _logger;

    internal MlRemainingModel(
        PredictionEngine<RiskFeatureRow, RiskPrediction> engine,
        IReadOnlyList<string> drivers,
        PredictionEngine<RiskFeatureRow, RiskContribPrediction>? factorEngine,
        IReadOnlyList<string> slotNames,
        ILogger logger)
    {
        _engine = engine;
        Drivers = drivers;
        _factorEngine = factorEngine;
        _slotNames = slotNames;
        _logger = logger;
    }

    public IReadOnlyList<string> Drivers { get; }

    /// <summary>
    /// Returns hours in [0, MaxRemainingHours]. A null or empty prefix and a non-finite score or
    /// result all give 0.
    /// </summary>
    public double Predict(IReadOnlyList<ActivityEvent> prefix, DateTime asOfUtc)
    {
        if (prefix == null || prefix.Count == 0)
        {
            return 0;
        }

        var row = MlRiskFeatures.BuildFeatureRow(prefix, asOfUtc);
        var prediction = _engine.Predict(row);

        // Санитизация: NaN/∞ из float-выхода регрессора → 0, иначе `exp` и клэмп.
        if (!float.IsFinite(prediction.Score))
        {
            return 0;
        }

        // This inverts the log1p label. A score of ln 25 ≈ 3.219 gives 24 hours, and a negative
        // score gives a value below 0 that the clamp raises to 0.
        var hours = Math.Exp(prediction.Score) - 1;
        // A large finite score can still overflow exp to infinity.
        if (!double.IsFinite(hours))
        {
            return 0;
        }

        return Math.Clamp(hours, 0, MaxRemainingHours);
    }

    // Top-3 драйверов этого кейса по вкладам `FeatureContributions`.
    // Только положительные вклады: положительный вклад удлиняет остаток и
    // является фактором риска.
    public IReadOnlyList<string> TopFactors(IReadOnlyList<ActivityEvent> prefix, DateTime asOfUtc)
    {
        if (_factorEngine == null || _slotNames.Count == 0 || prefix == null || prefix.Count == 0)
        {
            return [];
        }

        try
        {
            var row = MlRiskFeatures.BuildFeatureRow(prefix, asOfUtc);
            var contributions = _factorEngine.Predict(row).FeatureContributions;
            if (contributions == null || contributions.Length == 0)
            {
                return [];
            }

            // Слот-вклад → русское имя колонки через ReadableDriver: OHE-слоты
            // схлопываются в одно имя сложением вкладов.
            var byColumn = new Dictionary<string, double>();
            // Pairing stops at the shorter array, so a length mismatch cannot index past either
            // one.
            var slotCount = Math.Min(contributions.Length, _slotNames.Count);
            for (var i = 0; i < slotCount; i++)
            {
                if (contributions[i] <= 0f)
                {
                    continue;
                }

                var column = MlRiskFeatures.ReadableDriver(_slotNames[i]);
                byColumn[column] = byColumn.GetValueOrDefault(column) + contributions[i];
            }

            return byColumn
                .OrderByDescending(pair => pair.Value)
                .Take(3)
                .Select(pair => pair.Key)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "MlRemainingModel: per-case факторы (FCC) для кейса недоступны — без объяснения");
            return [];
        }
    }
}
