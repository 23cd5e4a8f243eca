/*
 * Positional record of a violation by column, message and rule, without a row key.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Directories;

public record class ViolationTypeDTO(
    string Column,
    string Message,
    string Rule
);
