/*
 * Records that describe a map hierarchy for comparison: node references by map and node id,
 * proposed edits anchored to nodes, conversion reliability with warnings, and a manifest of each
 * map's resolved version under a root, with a truncation flag.
 */
namespace WelveLia.AI.Models.Comparison;

public sealed record MapNodeRef(Guid MapId, Guid NodeId);

public sealed record ProposedEdit(
    ProposedEditKind Kind,
    string CanonicalName,
    string? RelatedCanonicalName,
    Guid? TargetMapId,
    IReadOnlyList<MapNodeRef> AnchorNodes,
    string Rationale);

public sealed record ConversionDiagnostics(
    bool IsReliableForConformance,
    IReadOnlyList<string> Warnings);

public sealed record HierarchyManifestEntry(
    Guid MapId,
    string Title,
    long ResolvedVersion,
    DateTimeOffset? PublishedAt,
    bool IsTaskLevel);

public sealed record HierarchyManifest(
    Guid RootMapId,
    DateTimeOffset? AsOf,
    IReadOnlyList<HierarchyManifestEntry> Maps,
    bool IsTruncated);
