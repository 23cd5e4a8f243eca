/*
 * Holds the data for attaching one property value to a map node; its init-only members cannot
 * change after creation, and the required ones must be set when it is created.
 */
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Application.Commands.Map.Nodes;

/// <summary>
/// Adds a property to a node in the map. Supports File, Catalog, and OrgStructure property values.
/// </summary>
[Obsolete("Use UpdatePropertyValueToNodeMapCommand with upsert pattern instead. Kept for import/migration compatibility.")]
public sealed record AddPropertyToNodeMapCommand : BaseMapCommand
{
    /// <summary>
    /// Optional and nullable, unlike the required node and template identifiers.
    /// </summary>
    public Guid? PropertyId { get; init; }
    public required Guid NodeId { get; init; }
    public required string Value { get; init; }
    public string? AdditionalValue { get; init; }
    public required int PropertyTemplateId { get; init; }
    /// <summary>
    /// All three value lists must be supplied, though nothing here requires any of them to hold
    /// items.
    /// </summary>
    public required List<FileEntityViewModel> FileEntities { get; init; }
    public required List<CatalogPropertyDto> CatalogRowValues { get; init; }
    public required List<OrgStructurePropertyDto> OrgStructValues { get; init; }
}
