/*
 * Immutable request naming a space and level, defaulting to the process tree without tasks.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Services.BusinessProcessRegistry.Models;

public sealed record BusinessProcessRegistryRequest(
    Guid SpaceId,
    int Level,
    TreeType TreeType = TreeType.ProcessTree,
    bool IncludeTasks = false
);
