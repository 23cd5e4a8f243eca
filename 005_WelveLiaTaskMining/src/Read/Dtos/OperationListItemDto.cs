/*
 * Immutable positional record for one list row: integer counts, a support ratio, average and total
 * durations, and an occurrence count.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record OperationListItemDto(
    int LocalId,
    string Name,
    string Summary,
    int AutomationPotential,
    int Support,
    double SupportRatio,
    int Length,
    int Variants,
    int RepetitionMax,
    int RepetitionTotal,
    double AvgDurationS,
    double TotalDurationS,
    int OccurrenceCount);
