/*
 * Pairs a count with a list of process names in one record.
 */
namespace WelveLia.DTOs.TaskMining;

public record NewProcessNamesDto(
    int Count,
    List<string> ProcessNames
);
