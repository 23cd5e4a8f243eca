/*
 * Command record carrying a new value for one node property: strings plus optional lists of
 * catalog rows, org-structure entries and file entities.
 */
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Application.Commands.Map.Nodes;

public sealed record UpdatePropertyValueToNodeMapCommand : BaseMapCommand
{
    public required Guid NodeId { get; init; }
    public required Guid PropertyId { get; init; }
    public required int PropertyTemplateId { get; init; }
    /// <summary>
    /// Required yet nullable: every initializer must set this, but null is accepted; the same holds
    /// for the members below.
    /// </summary>
    public required string? Value { get; init; }
    public required string? AdditionalValue { get; init; }
    public required List<CatalogPropertyDto>? CatalogRowValues { get; init; }
    public required List<OrgStructurePropertyDto>? OrgStructValues { get; init; }
    public required List<FileEntityViewModel>? FileEntities { get; init; }
}
