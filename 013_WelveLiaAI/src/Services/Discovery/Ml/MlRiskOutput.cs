namespace WelveLia.AI.Services.Discovery.Ml;

/// <summary>
/// Результат ML-оценки риска: остаток по делам, ведущие признаки модели и факторы по делам.
/// </summary>
public sealed record MlRiskOutput(
    IReadOnlyDictionary<string, double> RemainingByCaseId,
    IReadOnlyList<string> ModelDrivers)
{
    /// <summary>
    /// Defaults to an empty dictionary, so readers never get null when no factors were set.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> FactorsByCaseId { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();

    /// <summary>
    /// One shared instance with no cases, no drivers and no factors.
    /// </summary>
    public static MlRiskOutput Empty { get; } =
        new(new Dictionary<string, double>(), Array.Empty<string>());
}
