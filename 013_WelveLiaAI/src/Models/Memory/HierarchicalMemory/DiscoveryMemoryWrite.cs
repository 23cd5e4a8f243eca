using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Models.Memory.HierarchicalMemory;

/// <summary>
/// Payload для записи новых инсайтов и action requests в корпоративную память
/// после прогона PIG-LLM. <para/>
/// Конвертируется в <see cref="LlmMemoryContracts.AddInsightRequest"/> / "AddActionRequestRequest"
/// в <see cref="PigMemoryIntegration.PersistNewInsightsAsync"/>.
/// </summary>
public sealed record DiscoveryMemoryWrite
{
    /// <summary>
    /// These lists have no default initializer, so they stay null unless set.
    /// </summary>
    public IReadOnlyList<PigInsight> NewInsights { get; init; }
    public IReadOnlyList<PigActionRequest> NewActionRequests { get; init; }
}
