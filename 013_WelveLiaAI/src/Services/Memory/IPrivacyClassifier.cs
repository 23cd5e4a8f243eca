using WelveLia.AI.Models.Memory;

namespace WelveLia.AI.Services.Memory;

/// <summary>
/// Klasifikácia citlivosti textu pamäte.
/// </summary>
public interface IPrivacyClassifier
{
    /// <summary>
    /// Len deterministická vrstva. Synchronná, bez AI.
    /// </summary>
    MemoryClassification ClassifyDeterministic(string text);

    /// <summary>
    /// Klasifikácia s možným použitím modelu.
    /// </summary>
    Task<MemoryClassification> ClassifyAsync(string text, CancellationToken cancellationToken = default);
}
