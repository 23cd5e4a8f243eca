/*
 * Inputs for one map import request, including the raw data stream and its declared file format.
 */
using System;
using System.IO;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Services.ProcessModeling.Map.Import;

public readonly record struct MapImportCommand
{
    /// <summary>
    /// Notation is the only member not marked required, so an initializer may omit it and leave it
    /// null.
    /// </summary>
    public string Notation { get; init; }
    public required Guid MapId { get; init; }
    public required Guid BranchId { get; init; }
    public required Guid ActionId { get; init; }
    public required long TimeStamp { get; init; }
    public required ShortUserDto Importer { get; init; }
    public required Stream ImportData { get; init; }
    public required PsFileFormat Format { get; init; }
}
