/*
 * Immutable record of integer limits whose defaults any constructor argument can override.
 */
namespace WelveLia.AI.Services.People;

public sealed record PeopleInsightThresholds(
    int MinReciprocalHandoverEach = 4,
    int MinSharedCases = 5,
    int MaxHandoverFindings = 5,
    int MaxSodFindings = 5,
    int MaxCollaborationFindings = 3);
