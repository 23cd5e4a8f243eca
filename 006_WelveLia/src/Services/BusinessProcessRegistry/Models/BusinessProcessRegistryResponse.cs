/*
 * Immutable response pairing registry columns and rows with the tree type they describe.
 */
using WelveLia.Shared.Enums;

namespace WelveLia.Services.BusinessProcessRegistry.Models;

public sealed record BusinessProcessRegistryResponse(
    IReadOnlyList<RegistryColumnDto> Columns,
    IReadOnlyList<RegistryRowDto> Rows,
    TreeType TreeType
);
