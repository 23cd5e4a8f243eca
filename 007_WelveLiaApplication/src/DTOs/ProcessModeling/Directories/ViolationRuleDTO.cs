/*
 * Positional record pairing a violated rule with its column, row key and message.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Directories;

public record class ViolationRuleDTO(
    string Column,
    string Rule,
    string RowKey,
    string Message
);
