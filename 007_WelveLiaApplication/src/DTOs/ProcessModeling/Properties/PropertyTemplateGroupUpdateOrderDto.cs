/*
 * Identifies a group by Guid; the array's element order gives the property template ordering.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Properties;
public record PropertyTemplateGroupUpdateOrderDto(
    Guid Id,
    int[] OrderedPropertyTemplateIds
);
