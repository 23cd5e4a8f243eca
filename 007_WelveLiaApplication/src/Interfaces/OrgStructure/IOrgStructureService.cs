/*
 * Declares access to the organizational structure. It can load the structure with different
 * related data, create it from a template with a business-roles flag, change that flag, read its
 * data sets and relations, and delete it. The loaders take no structure id, and both return
 * nullable results.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Application.Interfaces.OrgStructure;

public interface IOrgStructureService
{
    Task<OrganizationalStructure?> GetOrgStructureWithParentAndChildAndFieldsAsync(CancellationToken token);

    Task<OrganizationalStructure?> GetOrgStructureWithDataSetAsync(CancellationToken token);

    Task CreateOrgStructureAsync(Guid id, OrgStructureTemplate template, bool isBusinessRolesEnabled, CancellationToken token);

    /// <summary>
    /// Changes the flag that CreateOrgStructureAsync takes as isBusinessRolesEnabled.
    /// </summary>
    Task SetBusinessRolesEnabledAsync(bool isEnabled, CancellationToken token);

    Task<DataSet?> GetOrgStructureDatasetById(Guid dataSetId, CancellationToken cancellationToken);

    Task<List<RelationshipStructureDto>> GetOrgStructureRelationsAsync(CancellationToken token);

    Task DeleteOrgStructureAsync(CancellationToken token);
}
