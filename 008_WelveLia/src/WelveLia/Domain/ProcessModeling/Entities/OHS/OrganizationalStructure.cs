/*
 * Organizational structure entity with a Guid key, a business-roles flag, a template setting and
 * the data sets it owns, which start as an empty list.
 */
using System.ComponentModel.DataAnnotations;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.OHS;

public class OrganizationalStructure
{
    [Key]
    public Guid Id { get; set; }

    public bool IsBusinessRolesEnabled { get; set; }
    public OrgStructureTemplate OrgStructureTemplate { get; set; }

    public List<DataSet> DataSets { get; set; } = new();
}
