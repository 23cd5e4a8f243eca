/*
 * Immutable records holding before-and-after counts for people-graph nodes, handovers,
 * collaborations and performer activity conflicts, each with an optional status string.
 */
namespace WelveLia.AI.Services.People;

public sealed record PeopleNodeDiff(
    string Key,
    string DisplayName,
    string? Position,
    string? Department,
    bool IsResolved,
    string? Status,
    int EventCountBefore,
    int EventCountAfter,
    int CaseCountBefore,
    int CaseCountAfter);

public sealed record PeopleHandoverDiff(
    string FromKey,
    string ToKey,
    string? Status,
    int CountBefore,
    int CountAfter);

public sealed record PeopleCollaborationDiff(
    string KeyA,
    string KeyB,
    string? Status,
    int SharedBefore,
    int SharedAfter);

/// <summary>
/// Unlike the pair diffs above, this one is keyed by a single performer plus two activity names.
/// </summary>
public sealed record PeopleSodConflictDiff(
    string PerformerKey,
    string ActivityA,
    string ActivityB,
    string? Status,
    int CountBefore,
    int CountAfter);
