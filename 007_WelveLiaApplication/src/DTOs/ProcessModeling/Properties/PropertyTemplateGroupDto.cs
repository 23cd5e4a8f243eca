/*
 * Carries only a Title string for a property template group.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Properties;

public record PropertyTemplateGroupDto(string Title);
