/*
 * Bundles an org-structure template with its data set create models, relationship structures and a
 * business-roles flag, all required at initialization.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.DTOs.OrgStruct;

public sealed record OrgStructTemplateDto
{
    public required DataSetCreateModelDto[] Datasets { get; init; }

    public required RelationshipStructureDto[] Relations { get; init; }

    public required OrgStructureTemplate OrgStructureTemplate { get; init; }

    public required bool IsBusinessRolesEnabled { get; init; }
}
