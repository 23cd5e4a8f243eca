using FluentValidation;

namespace WelveLia.Application.DTOs.DataSets;

/// <summary>
/// DTO for Dataset Field query results
/// </summary>
public record DataSetFieldDto(
    Guid Id,
    string Name,
    string Alias,
    string DataType,
    bool IsRequired,
    bool IsUnique,
    bool IsPrimaryKey,
    string DefaultValue,
    bool IsMain,
    int DisplayOrder,
    bool IsForeignKey,
    bool IsPartOfCompositeForeignKey,
    bool IsPartOfCompositePrimaryKey,
    bool IsTemplateField,
    string[] AllowedValues,
    Guid? DatasetIdForCompositeForeignKey,
    Guid? FieldIdForCompositeForeignKey,
    List<RelationshipStructureDto> ParentRelationships,
    List<RelationshipStructureDto> ChildRelationships,
    List<RelationshipStructureDto> RelationDatasetParentFieldRelationships,
    List<RelationshipStructureDto> RelationDatasetChildFieldRelationships,
    bool IsVisible = true,
    int? BaseDataType = null);
