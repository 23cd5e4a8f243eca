using Microsoft.ML.Data;

namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>Выход регрессора: лог1п-оценка остатка в часах.</summary>
internal sealed class RiskPrediction
{
    /// <summary>
    /// The score is in log1p-hours space, and MlRemainingModel.Predict converts it back to hours.
    /// </summary>
    [ColumnName("Score")]
    public float Score { get; set; }
}

/// <summary>
/// Выход трансформации вкладов (`FeatureContributionCalculatingTransformer`)
/// — рядом со Score приходит `FeatureContributions` float[] — signed per-instance
/// вклад каждого слота вектора `"Features"` для этого префикса.
/// </summary>
internal sealed class RiskContribPrediction
{
    [ColumnName("Score")]
    public float Score { get; set; }

    /// <summary>
    /// Holds one value per Features slot, in the same order as the slot names read at training.
    /// </summary>
    [ColumnName("FeatureContributions")]
    public float[] FeatureContributions { get; set; } = Array.Empty<float>();
}
