namespace WelveLia.Domain.ProcessModeling.ValueObjects;

/// <summary>
/// Value Object identifying a specific map version (Map + Branch snapshot)
/// Example: MapDescriptor(Version: 5, MapId: a1b2c3d4..., BranchId: branch-abc...)
/// </summary>
public record struct MapDescriptor(
    Guid MapId,
    Guid BranchId,
    int? Version = null
);
