namespace WelveLia.Application.DTOs.ProcessAnalysis;

/// <summary>
/// Dto для генерации гипотез
/// </summary>
/// <typeparam name="TKey"></typeparam>
public class GenerateHypothesesDto<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Id проекта
    /// </summary>
    public TKey ProjectId { get; set; } = default!;
}
