/*
 * Pairs TotalDurationS and MinSharePercent with the read-only list of process actions.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record ProcessCompositionDto(
    double                       TotalDurationS,
    double                       MinSharePercent,
    IReadOnlyList<ProcessActionDto> Actions);
