/*
 * Positional record holding six exported notation element fields, compared by value.
 */
namespace WelveLia.Application.DTOs.ProcessModeling;

public record NotationElementExportDTO(
    string Name,
    bool IsActive,
    string DisplayName,
    string Type,
    string SubType,
    bool CanHaveChildren);
