/*
 * Describes changes to properties on nodes as two lists, one of values to clear and one of values
 * to replace, each naming the property, node, field type and an optional list position.
 */
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Application.DTOs.ProcessModeling.Versioning;

public sealed record PropertyActualizationData
{
	/// <summary>
	/// Both lists start empty, so a result with nothing to do has zero actions instead of null.
	/// </summary>
	public List<PropertyNullifyAction> NullifyActions { get; init; } = new();
	public List<PropertyUpdateAction> UpdateActions { get; init; } = new();
}

public sealed record PropertyNullifyAction
{
	public Guid PropertyId { get; init; }
	public Guid NodeId { get; init; }
	public PropertyFieldType FieldType { get; init; }
	public int? IndexInList { get; init; }
	public string? TemplateName { get; init; }
	public string? TemplateDisplayName { get; init; }
}

public sealed record PropertyUpdateAction
{
	public Guid PropertyId { get; init; }
	public Guid NodeId { get; init; }
	public PropertyFieldType FieldType { get; init; }
	public int? IndexInList { get; init; }
	/// <summary>
	/// Each of these three new-value properties is nullable, and this record sets no rule on how
	/// many are filled.
	/// </summary>
	public CatalogPropertyDto? NewCatalogValue { get; init; }
	public OrgStructurePropertyDto? NewOrgStructValue { get; init; }
	public FileEntityViewModel? NewFileValue { get; init; }
}
