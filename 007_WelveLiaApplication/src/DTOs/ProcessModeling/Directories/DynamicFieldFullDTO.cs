/*
 * Positional record with a dynamic field's full attributes, including its data type, format,
 * default value, flags, and table and requester-field references.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Directories;

public record class DynamicFieldFullDTO(
    string Id,
    string Name,
    string DataType,
    string? Format,
    string? DefaultValue,
    bool IsKey,
    bool IsMain,
    bool IsRequired,
    bool IsUnique,
    string? Priority,
    string? Alias,
    int? BaseTypeId,
    string? TableId,
    string? TableName,
    string? RequesterFieldId,
    string? RequesterFieldAlias
);
