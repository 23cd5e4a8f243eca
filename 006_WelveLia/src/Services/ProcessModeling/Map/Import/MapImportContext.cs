/*
 * Shared state for one import pass: the target map and branch, the action, the nesting level, the
 * notation, the importer and an optional configuration.
 */
using System;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public readonly record struct MapImportContext
{
    public MapImportContext()
    {
    }

    public required Guid ActionId { get; init; }
    public required int Level { get; init; }
    public required Guid MapId { get; init; }
    public required Guid BranchId { get; init; }
    public required long TimeStamp { get; init; }
    public required string Notation { get; init; }
    /// <summary>
    /// Null when no variant applies, which is what InferVariant returns for any notation other than
    /// "c4".
    /// </summary>
    public string? NotationVariant { get; init; }
    public required ShortUserDto Importer { get; init; }
    public Configuration? Config { get; init; }
}
