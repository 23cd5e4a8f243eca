using JetBrains.Annotations;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;

namespace WelveLia.Domain.ProcessModeling.Aggregates;

/// <summary>
/// Node property state with additional catalog, org-structure and file entity values.
/// </summary>
public record NodePropertyState : PropertyStateBase
{
    /// <summary>
    /// Selected catalog rows for catalog-typed properties.
    /// </summary>
    [UsedImplicitly]
    public List<CatalogPropertyDto>? CatalogRowValues { get; set; }
    
    /// <summary>
    /// Selected org-structure entries for org-structure-typed properties.
    /// </summary>
    [UsedImplicitly]
    public List<OrgStructurePropertyDto>? OrgStructValues { get; set; }
    
    /// <summary>
    /// Selected file entities for file-entity-typed properties.
    /// </summary>
    [UsedImplicitly]
    public List<FileEntityViewModel>? FileEntities { get; set; }

    /// <summary>
    /// Initializes a new empty instance.
    /// </summary>
    public NodePropertyState()
    {
    }

    /// <summary>
    /// Initializes a new instance with the given values.
    /// </summary>
    public NodePropertyState(
        Guid propertyId,
        int propertyTemplateId,
        string? value,
        string? additionalValue,      
        List<CatalogPropertyDto>? catalogRowValues,
        List<OrgStructurePropertyDto>? orgStructValues,
        List<FileEntityViewModel>? fileEntities) : base(propertyId, propertyTemplateId, value)
    {
        // The base constructor does not take AdditionalValue, so it is set here; leaving this out
        // would drop the value.
        AdditionalValue = additionalValue;
        // The lists are kept by reference and may be null. Record equality compares them by
        // reference, so two states with equal but separate lists are not equal.
        CatalogRowValues = catalogRowValues;
        OrgStructValues = orgStructValues;
        FileEntities = fileEntities;
    }
}
