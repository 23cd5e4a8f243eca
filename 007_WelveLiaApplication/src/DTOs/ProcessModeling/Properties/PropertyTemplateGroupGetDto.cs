/*
 * Extends PropertyTemplateGroupDto, passing Title to the base and adding id, default flag, order
 * and template ids.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Properties;
public record PropertyTemplateGroupGetDto(
    Guid Id,
    string Title,
    bool IsDefault,
    int Order,
    int[] PropertyTemplateIds
) : PropertyTemplateGroupDto(Title);
