/*
 * Immutable records describing a compiled map preview as nodes plus connectors, and an exported
 * map identified by map and branch ids.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Services.TaskMining.Dtos;

public record PreviewAnchorDto(double RelX, double RelY);

/// <summary>
/// Record equality compares Waypoints by reference, so connectors holding separate but equal lists
/// are unequal.
/// </summary>
public record PreviewConnectorDto(
    Guid   Id,
    Guid   Source,
    Guid   Target,
    PreviewAnchorDto SourceAnchor,
    PreviewAnchorDto TargetAnchor,
    IReadOnlyList<PreviewPointDto> Waypoints);

public record CompiledMapPreviewDto(
    IReadOnlyList<PreviewNodeDto>      Nodes,
    IReadOnlyList<PreviewConnectorDto> Connectors);

public record ExportedMapDto(Guid MapId, Guid BranchId);
