/*
 * Lists a data set's parent and child relationship structures under its Guid; all three members
 * are required.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetRelationshipsDto
{
    public required Guid Id { get; set; }

    public required List<RelationshipStructureDto> ParentRelationships { get; set; }

    public required List<RelationshipStructureDto> ChildRelationships { get; set; }
}
