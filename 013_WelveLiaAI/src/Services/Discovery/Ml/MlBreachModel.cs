using Microsoft.ML;
using Microsoft.ML.Data;
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>
/// Обученная модель вероятности SLA-breach по префиксу дела.
/// Движок предсказаний не потокобезопасен — вызывайте с одного потока.
/// </summary>
public sealed class MlBreachModel
{
    private readonly PredictionEngine<RiskFeatureRow, BreachPrediction> _engine;

    internal MlBreachModel(PredictionEngine<RiskFeatureRow, BreachPrediction> engine)
        => _engine = engine;

    public double Predict(IReadOnlyList<ActivityEvent> prefix, DateTime asOfUtc)
    {
        // An empty case scores 0 and the engine is never called.
        if (prefix is null || prefix.Count == 0)
        {
            return 0;
        }

        BreachPrediction prediction = _engine.Predict(MlRiskFeatures.BuildFeatureRow(prefix, asOfUtc));

        // NaN or infinite output becomes 0, and anything else is clamped to [0, 1].
        return float.IsFinite(prediction.Probability) ? Math.Clamp(prediction.Probability, 0f, 1f) : 0;
    }
}

/// <summary>Выход FastTree-классификатора: калиброванная вероятность состояния <c>True</c>.</summary>
internal sealed class BreachPrediction
{
    /// <summary>
    /// Binds to the Probability column that the binary trainer outputs.
    /// </summary>
    [ColumnName("Probability")]
    public float Probability { get; set; }
}
