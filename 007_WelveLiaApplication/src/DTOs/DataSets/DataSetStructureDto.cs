/*
 * Describes a data set's shape: identity, name, description, optional display order, behaviour
 * flags, field definitions and tag ids. Name, Fields and TagIds start empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetStructureDto
{
    public Guid Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public int? DisplayOrder { get; set; }

    public bool IsAllowToEdit { get; set; }

    public bool IsTemplateTable { get; set; }

    public bool IsHierarchy { get; set; }

    public bool IsObjectSource { get; set; }

    public List<DataSetFieldDto> Fields { get; set; } = new List<DataSetFieldDto>();
    
    public List<int> TagIds { get; set; } = [];
}
