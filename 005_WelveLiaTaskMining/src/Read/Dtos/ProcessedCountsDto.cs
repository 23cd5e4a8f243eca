/*
 * Immutable positional record holding six integer totals, such as traces, processes and
 * departments.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record ProcessedCountsDto(
    int Traces,
    int Operations,
    int Processes,
    int Clusters,
    int Employees,
    int Departments);
