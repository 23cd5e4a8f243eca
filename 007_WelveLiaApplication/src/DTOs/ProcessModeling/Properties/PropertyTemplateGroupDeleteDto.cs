/*
 * Carries one Guid, TemplatesMoveToGroupId, as the payload for deleting a property template group.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Properties;

public record PropertyTemplateGroupDeleteDto(Guid TemplatesMoveToGroupId);
