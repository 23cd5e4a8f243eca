using Microsoft.EntityFrameworkCore;
using WelveLia.AI.Models.Ocel;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;

namespace WelveLia.AI.Services.BusinessProcesses;

/// <summary>Typed result of resolving an object type to its lens Intent Map.</summary>
/// <param name="IsConfigurableLens">True for default and regular lens configuration rows.</param>
/// <param name="IntentMapId">Linked workspace Intent Map, when present.</param>
/// <param name="IsDraft">True when the linked workspace is a draft.</param>
public sealed record IntentMapResolution(bool IsConfigurableLens, Guid? IntentMapId, bool IsDraft)
{
    /// <summary>Canonical classic state for non-default object types and missing scope rows.</summary>
    public static readonly IntentMapResolution NotConfigured = new(false, null, false);
}

/// <summary>Resolves scoping object types to Intent Maps with AsNoTracking reads.</summary>
public sealed class IntentMapResolver : IIntentMapResolver
{
    private readonly AiDbContext dbContext;

    /// <summary>Initializes a new instance of the <see cref="IntentMapResolver"/> class.</summary>
    public IntentMapResolver(AiDbContext dbContext) => this.dbContext = dbContext;

    /// <inheritdoc />
    public async Task<IntentMapResolution> ResolveAsync(
        Guid businessProcessId,
        string objectType,
        CancellationToken cancellationToken = default)
    {
        // A blank object type, or the default case type in any letter case, resolves through the
        // business process row itself.
        if (string.IsNullOrWhiteSpace(objectType) || string.Equals(objectType, ProcessScope.DefaultCaseObjectType, StringComparison.OrdinalIgnoreCase))
        {
            var businessProcess = await dbContext.BusinessProcesses.AsNoTracking()
                .FirstOrDefaultAsync(item => item.Id == businessProcessId, cancellationToken);
            // A missing business process gives NotConfigured. On this path IsDraft is always false
            // and IntentMapId may still be null.
            return businessProcess is null
                ? IntentMapResolution.NotConfigured
                : new IntentMapResolution(true, businessProcess.IntentMapId, false);
        }

        // Any other object type needs its own definition row under this business process. Without
        // one the result is NotConfigured.
        var objectTypeDefinition = await dbContext.ObjectTypeDefinitions.AsNoTracking()
            .FirstOrDefaultAsync(item => item.BusinessProcessId == businessProcessId && item.TypeName == objectType, cancellationToken);
        return objectTypeDefinition is null
            ? IntentMapResolution.NotConfigured
            : new IntentMapResolution(true, objectTypeDefinition.IntentMapId, objectTypeDefinition.IntentMapIsDraft);
    }
}
