/*
 * Carries an edit to an existing data set: an optional new name and description, fields to add,
 * field ids to remove, field updates, and tag ids.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetUpdateModelDto
{
    public Guid DataSetId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public List<DataSetFieldDto> FieldsToAdd { get; set; } = new List<DataSetFieldDto>();

    public List<Guid> FieldsToRemove { get; set; } = new List<Guid>();

    public List<UpdateDataSetFieldDto> FieldsToUpdate { get; set; } = new List<UpdateDataSetFieldDto>();

    public List<int> TagIds { get; set; } = [];
}

/// <summary>
/// Nullable members can be left unset, while DisplayOrder, IsMain and IsForeignKey are non-nullable
/// and always carry a value.
/// </summary>
public record UpdateDataSetFieldDto(
    Guid FieldId,
    string? Name,
    string? DataType,
    bool? IsRequired,
    bool? IsUnique,
    string? DefaultValue,
    string? Alias,
    int DisplayOrder,
    bool IsMain,
    bool IsForeignKey,
    string[]? AllowedValues);
