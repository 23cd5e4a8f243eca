/*
 * Positional record holding a single start date, kept as a string.
 */
namespace WelveLia.TaskMining.Read.Dtos;

public record ProcessingStartDto(string StartDate);
