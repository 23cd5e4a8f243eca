/*
 * Turns a BPMN graph and a map name into an ordered read-only list of map commands, built
 * asynchronously.
 */
using WelveLia.Application.Commands.Map;
using WelveLia.Mining.Models;

namespace WelveLia.Infrastructure.Ai.Services;

public interface IBpmnReferenceLayoutService
{
    Task<IReadOnlyList<BaseMapCommand>> BuildCommandsAsync(
        BpmnGraph graph,
        string mapName,
        CancellationToken cancellationToken = default);
}
