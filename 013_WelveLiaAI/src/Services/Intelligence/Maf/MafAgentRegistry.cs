/*
 * Indexes the injected factories by AgentId once, at construction. Lookup is ordinal and
 * case-sensitive, and an unknown id gives null. Both collections stay fixed afterwards, so reads
 * need no locking.
 */
using Microsoft.Extensions.Logging;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// Потокобезопасный read-only реестр фабрик MAF-агентов.
/// Заполняется через DI как IEnumerable&lt;IMafAgentFactory&gt;.
/// </summary>
public sealed class MafAgentRegistry : IMafAgentRegistry
{
    private readonly IReadOnlyDictionary<string, IMafAgentFactory> _byId;
    private readonly IReadOnlyList<IMafAgentFactory> _all;

    public MafAgentRegistry(
        IEnumerable<IMafAgentFactory> factories,
        ILogger<MafAgentRegistry> logger)
    {
        _byId = BuildIndex(factories, logger);
        // This list comes from the raw sequence, which is enumerated a second time here, so it
        // still holds duplicates that the index skipped.
        _all = factories.ToList();
    }

    public IMafAgentFactory? GetById(string agentId) =>
        _byId.TryGetValue(agentId, out var f) ? f : null;

    public IReadOnlyList<IMafAgentFactory> GetAll() => _all;

    private static IReadOnlyDictionary<string, IMafAgentFactory> BuildIndex(
        IEnumerable<IMafAgentFactory> factories, ILogger logger)
    {
        var dict = new Dictionary<string, IMafAgentFactory>(StringComparer.Ordinal);
        foreach (var f in factories)
        {
            // On a repeated AgentId the first factory is kept and later ones are only logged, so
            // GetById returns the first registered.
            if (dict.ContainsKey(f.AgentId))
            {
                logger.LogError(
                    "MafAgentRegistry: duplicate AgentId '{AgentId}' — пропускаем дубликат",
                    f.AgentId);
                continue;
            }

            dict[f.AgentId] = f;
        }

        return dict;
    }
}
