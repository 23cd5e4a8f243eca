using WelveLia.AI.Models.Interaction;

namespace WelveLia.AI.Services.MapGeneration;

/// <summary>What a chat map generation produced: the target map/branch (the first selected one),
/// the serialized map as its one operation, and the text for the chat.</summary>
public sealed record MapGenerationOutcome(Guid? MapId, Guid? BranchId, IReadOnlyList<string> Operations, string Message);

/// <summary>Chat entry to map generation: builds the graph from the user's message.</summary>
public sealed class MapGenerationService(IProcessMapGenerator generator)
{
    public async Task<MapGenerationOutcome> GenerateAsync(AiRequestContext context, CancellationToken ct)
    {
        var target = context.Selection.Maps.FirstOrDefault();
        var result = await generator.BuildGraphAsync(context.UserMessage, "BPMN", context.UiCulture, ct);
        return result.IsSuccess
            ? new(target?.MapId, target?.BranchId, [result.SerializedMap], "The process map is generated.")
            : new(target?.MapId, target?.BranchId, [], string.Join("; ", result.Errors));
    }
}
