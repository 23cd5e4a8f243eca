/*
 * Holds the output of a people-graph query: enriched nodes, handover and collaboration edges,
 * SodViolation entries, a count of unresolved performers, an unattributed-role share and a
 * truncation flag.
 */
using WelveLia.Mining.Models;

namespace WelveLia.AI.Services.People;

/// <summary>
/// One graph node: its key and display details, event and case counts, resolved and bot flags, and
/// its primary role with a count of other roles and an ambiguity flag.
/// </summary>
public sealed record EnrichedNode(
    string Key,
    string DisplayName,
    string? Position,
    string? Department,
    bool IsResolved,
    bool IsBot,
    int EventCount,
    int CaseCount,
    string? PrimaryRole,
    int OtherRolesCount,
    bool RoleAmbiguous);

public sealed record PeopleGraphResult(
    IReadOnlyList<EnrichedNode> Nodes,
    IReadOnlyList<HandoverEdge> HandoverEdges,
    IReadOnlyList<CollaborationEdge> CollaborationEdges,
    IReadOnlyList<SodViolation> SodViolations,
    int UnresolvedPerformerCount,
    double UnattributedRoleShare,
    bool Truncated);
