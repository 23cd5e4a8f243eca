/*
 * Carries a property value inherited from another node: the value in its four forms taken from the
 * source property, which node supplied it, what kind of source it was, and whether the caller may
 * edit it.
 */
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Services.ProcessModeling.Map.Inheritance;

using WelveLia.Domain.ProcessModeling.Enums;

internal sealed record InheritanceResult
{
    public string? Value { get; init; }
    public List<CatalogPropertyDto>? CatalogRowValues { get; init; }
    public List<OrgStructurePropertyDto>? OrgStructValues { get; init; }
    public List<FileEntityViewModel>? FileEntities { get; init; }
    public Guid SourceNodeId { get; init; }
    public InheritanceSourceType SourceType { get; init; }
    public bool AllowToEdit { get; init; }
}
