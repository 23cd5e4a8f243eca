/*
 * Positional record pairing a map and branch with their node DTOs.
 */
using WelveLia.Application.DTOs.ProcessModeling.Map;

namespace WelveLia.Services.ProcessModeling.Map.Cascade
{
    public sealed record MapProjectionSlice(Guid MapId, Guid BranchId, List<MapNodeDto> Nodes);
}
