/*
 * Converts a PeopleGraphResult into the response DTO, copying each list into a new List and
 * passing the counts, UnattributedRoleShare and Truncated through unchanged. The only
 * transformation is on performer keys: the internal unknown-role key is swapped for a fixed
 * display key in nodes, both edge lists and SodViolations, so every reference to that bucket
 * matches the key the client sees on the node.
 */
using WelveLia.AI.Services.People;
using WelveLia.Mining.Models;

namespace WelveLia.ApiControllers.Ai;

public sealed record PeopleGraphResponseDto(
    IReadOnlyList<PeopleGraphNodeDto> Nodes,
    IReadOnlyList<PeopleGraphHandoverEdgeDto> HandoverEdges,
    IReadOnlyList<PeopleGraphCollaborationEdgeDto> CollaborationEdges,
    IReadOnlyList<PeopleGraphSodViolationDto> SodViolations,
    int UnresolvedPerformerCount,
    double UnattributedRoleShare,
    bool Truncated);

public sealed record PeopleGraphCollaborationEdgeDto(
    string KeyA,
    string KeyB,
    int SharedCaseCount);

public sealed record PeopleGraphSodViolationDto(
    string CaseId,
    string PerformerKey,
    string ActivityA,
    string ActivityB);

public static class PeopleGraphResponseMapper
{
    /// <summary>
    /// Matched by exact ordinal string equality, including the leading zero-width space, so a key
    /// that differs only by that character is left as is.
    /// </summary>
    private const string InternalUnknownRoleKey = "\u200bроль не определена";
    private const string UnknownRoleDisplayKey = "__unknown_role__";

    public static PeopleGraphResponseDto ToDto(PeopleGraphResult result) => new(
        Nodes: result.Nodes.Select(ToNodeDto).ToList(),
        HandoverEdges: result.HandoverEdges.Select(edge => new PeopleGraphHandoverEdgeDto(NormalizeKey(edge.FromPerformerKey), NormalizeKey(edge.ToPerformerKey), edge.Count)).ToList(),
        CollaborationEdges: result.CollaborationEdges.Select(edge => new PeopleGraphCollaborationEdgeDto(NormalizeKey(edge.PerformerKeyA), NormalizeKey(edge.PerformerKeyB), edge.SharedCaseCount)).ToList(),
        SodViolations: result.SodViolations.Select(violation => new PeopleGraphSodViolationDto(violation.CaseId, NormalizeKey(violation.PerformerKey), violation.ActivityA, violation.ActivityB)).ToList(),
        UnresolvedPerformerCount: result.UnresolvedPerformerCount,
        UnattributedRoleShare: result.UnattributedRoleShare,
        Truncated: result.Truncated);

    private static PeopleGraphNodeDto ToNodeDto(EnrichedNode node)
    {
        // hasMutableCaseKey is true only for the unknown-role node; that node gets the display
        // key, a null DisplayName and IsUnknownRoleBucket = true, while all other fields are
        // copied.
        var hasMutableCaseKey = node.Key == InternalUnknownRoleKey;
        return new PeopleGraphNodeDto(
            Key: hasMutableCaseKey ? UnknownRoleDisplayKey : node.Key,
            DisplayName: hasMutableCaseKey ? null : node.DisplayName,
            Position: node.Position,
            Department: node.Department,
            IsResolved: node.IsResolved,
            IsBot: node.IsBot,
            EventCount: node.EventCount,
            CaseCount: node.CaseCount,
            PrimaryRole: node.PrimaryRole,
            OtherRolesCount: node.OtherRolesCount,
            RoleAmbiguous: node.RoleAmbiguous,
            IsUnknownRoleBucket: hasMutableCaseKey);
    }

    /// <summary>
    /// Applies the same rule as ToNodeDto so edge endpoints still match node keys; for example, an
    /// edge from the internal key to "u1" becomes "__unknown_role__" to "u1". CaseId and activity
    /// names never pass through here.
    /// </summary>
    private static string NormalizeKey(string key)
        => key == InternalUnknownRoleKey ? UnknownRoleDisplayKey : key;
}
