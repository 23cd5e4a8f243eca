/*
 * Carries a map id together with its LTree path and an integer level.
 */
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Application.DTOs.ProcessModeling.NodesMap;
public record MapHierarchyDto(
    Guid MapId,
    LTree Path,
    int NLevel
);
