/*
 * Positional record holding the short set of a dynamic field's attributes.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Directories;

public record class DynamicFieldDTO(
    string Id,
    string Alias,
    int? BaseTypeId,
    string Name,
    bool IsKey
);
