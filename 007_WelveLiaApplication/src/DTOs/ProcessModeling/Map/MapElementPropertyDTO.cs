/*
 * Immutable record pairing an element property's Id and PropertyTemplateId with its string Value.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Map;

public record MapElementPropertyDto(
    Guid Id,
    int PropertyTemplateId,
    string Value
);
