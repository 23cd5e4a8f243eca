/*
 * Immutable value naming a map, branch, revision and optional published version number.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Snapshots;

public sealed record ProcessModelSource(Guid MapId, Guid BranchId, long Revision, int? PublishedVersionNumber);
