/*
 * Records that hold backtest results: train and test case counts, an optional SLA threshold and,
 * for each model, regression metrics for remaining time plus classification metrics for SLA
 * breach.
 */
namespace WelveLia.Mining.Models.Backtest;

public sealed record BacktestReport(
    int TrainCases,
    int TestCases,
    int EvaluatedPoints,
    /// <summary>Порог SLA в часах.</summary>
    double? SlaHours,
    IReadOnlyList<ModelBacktest> Models
)
{
    /// <summary>
    /// Zero counts, a null SLA threshold and an empty model list.
    /// </summary>
    public static BacktestReport Empty { get; } = new(0, 0, 0, null, Array.Empty<ModelBacktest>());
}

public sealed record ModelBacktest(
    string ModelName,
    RegressionMetrics Remaining,
    ClassificationMetrics SlaBreach
);

/// <summary>Метрики бинарной классификации «случай нарушит SLA».</summary>
public sealed record ClassificationMetrics(
    double Auc,
    double Accuracy,
    double Precision,
    double Recall,
    double F1,
    int Count,
    int Positives
)
{
    /// <summary>
    /// Every metric, count and positive total is zero.
    /// </summary>
    public static ClassificationMetrics Empty { get; } = new(0, 0, 0, 0, 0, 0, 0);
}
