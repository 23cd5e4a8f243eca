/*
 * Immutable records that carry property-to-column mapping data for a data set: a read shape
 * listing each property with its selectable columns, a slimmer save shape holding only the
 * editable values, and usage counts split by notation and element pair.
 */
namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

public sealed record AvailableNotationDto(
    int Id,
    string Name,
    IReadOnlyList<AvailableNotationElementDto> Elements
);

public sealed record ObjectSourceColumnDto(
    Guid Id,
    string Name,
    string DataType
);

/// <summary>
/// DataSetFieldId is nullable, so a property can be listed with no column chosen.
/// </summary>
public sealed record ObjectSourcePropertyDto(
    int PropertyTemplateId,
    string PropertyName,
    string PropertyTypeName,
    bool IsSupported,
    bool IsEnabled,
    Guid? DataSetFieldId,
    bool WasReset,
    IReadOnlyList<ObjectSourceColumnDto> AvailableColumns
);

public sealed record ObjectSourcePropertyMappingDto(
    Guid DataSetId,
    IReadOnlyList<ObjectSourcePropertyDto> Properties
);

/// <summary>
/// Keyed by PropertyTemplateId like ObjectSourcePropertyDto, but without its display-only fields.
/// </summary>
public sealed record SaveObjectSourcePropertyDto(
    int PropertyTemplateId,
    bool IsEnabled,
    Guid? DataSetFieldId
);

public sealed record ObjectSourceUsageCountDto(
    int Total,
    IReadOnlyList<ObjectSourceUsageByPairDto> ByNotationElement
);

public sealed record ObjectSourceUsageByPairDto(
    int NotationId,
    int NotationElementId,
    int Count
);
