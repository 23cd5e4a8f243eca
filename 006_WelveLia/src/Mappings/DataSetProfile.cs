/*
 * Registers Mapster rules that carry dataset definitions between API request models, application
 * DTOs and domain entities, in both directions. Incoming create and update requests get a fresh
 * Guid wherever the id is absent. They also get a field name derived from the alias by
 * NamingHelper.SanitizeName rather than taken from the request. Relationship rules turn
 * DataSetRelationship entities and CreateRelationshipRequest objects into RelationshipStructureDto
 * through the two private helpers at the end, which convert each field list and pass null lists
 * through as null. Many pairs are registered bare and rely on Mapster matching members by name.
 */
using Mapster;
using WelveLia.Models.Requests.DataSet;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Models.Requests.DataSet.Create;
using WelveLia.Models.Requests.DataSet.Query;
using WelveLia.Models.Requests.DataSet.Update;
using DatasetType = WelveLia.Domain.Common.Enums.DataSetType;
using WelveLia.Shared.Helpers;

namespace WelveLia.Mappings;

/// <summary>
/// Stateless; the two private helpers are reached only from lambdas inside Register. When a pair
/// gets NewConfig more than once, Mapster starts that pair's rule afresh on the later call, so
/// placement matters. Among the rules below, the entity-to-request rule leaves Description and
/// TagIds unset and turns a null AllowedValues into an empty array. A field request mapped straight
/// to the entity keeps its id or creates one, and never maps DataSetId. A relationship request
/// always gets a new id, and its ParentFields and ChildFields are not mapped.
/// </summary>
public class DataSetProfile : IRegister
{
    /// <summary>
    /// Worked example for the create rule: a field with Id null, Alias " Total " and DataType
    /// "decimal " gets a new Guid, Alias "Total" and DataType "decimal". Its name comes from
    /// SanitizeName applied to the untrimmed alias, and Alias and DataType must be non-null because
    /// Trim is called on them. The update rule passes Alias and DataType untrimmed and sets both
    /// primary-key flags to false for added fields. The UpdateDataSetFieldDto rule fills absent
    /// values with an empty name and alias, DataType "string", and false for IsRequired and
    /// IsUnique.
    /// </summary>
    public void Register(TypeAdapterConfig config)
    {
        // Create - Request to Application DTO
        config.NewConfig<DataSetCreateModelRequest, DataSetCreateModelDto>()
            .MapWith(src => new DataSetCreateModelDto(
                src.Id ?? Guid.NewGuid(),
                src.Name,
                src.Description,
                src.DisplayOrder,
                src.IsAdditionalTable,
                src.IsTemplateTable,
                src.Fields.Select(field => new DataSetFieldDto(
                    field.Id ?? Guid.NewGuid(),
                    NamingHelper.SanitizeName(field.Alias),
                    field.Alias.Trim(),
                    field.DataType.Trim(),
                    field.IsRequired,
                    field.IsUnique,
                    field.IsPrimaryKey,
                    field.DefaultValue,
                    field.IsMain,
                    field.DisplayOrder,
                    field.IsForeignKey,
                    field.IsPartOfCompositeForeignKey,
                    field.IsPartOfCompositePrimaryKey,
                    field.IsTemplateField,
                    field.AllowedValues,
                    field.DatasetIdForCompositeForeignKey,
                    field.FieldIdForCompositeForeignKey,
                    null,
                    null,
                    null,
                    null,
                    true,
                    null)).ToList(),
                src.TagIds,
                src.IsBusinessRoleRelatedTable));

        // Entity to Request
        config.NewConfig<DataSet, DataSetCreateModelRequest>()
            .MapWith(src => new DataSetCreateModelRequest
            {
                Id = src.Id,
                Name = src.Name,
                Fields = src.Fields.Select(field => new DataSetFieldCreateModelRequest
                {
                    Id = field.Id,
                    Alias = field.Alias,
                    DataType = field.DataType,
                    IsRequired = field.IsRequired,
                    IsUnique = field.IsUnique,
                    DefaultValue = field.DefaultValue,
                    IsMain = field.IsMain,
                    DisplayOrder = field.DisplayOrder,
                    IsForeignKey = field.IsForeignKey,
                    IsPartOfCompositeForeignKey = field.IsPartOfCompositeForeignKey,
                    IsTemplateField = field.IsTemplateField,
                    DatasetIdForCompositeForeignKey = field.DatasetIdForCompositeForeignKey,
                    FieldIdForCompositeForeignKey = field.FieldIdForCompositeForeignKey,
                    AllowedValues = field.AllowedValues != null ? field.AllowedValues.ToArray() : Array.Empty<string>(),
                    IsPrimaryKey = field.IsPrimaryKey,
                    IsPartOfCompositePrimaryKey = field.IsPartOfCompositePrimaryKey
                }).ToList(),
                DisplayOrder = src.DisplayOrder,
                IsAdditionalTable = src.IsAdditionalTable,
                IsTemplateTable = src.IsTemplateTable,
                IsBusinessRoleRelatedTable = src.IsBusinessRoleRelatedTable
            });

            // Mapping arricchito Request → Application
config.NewConfig<DataSetFieldCreateModelRequest, DataSetFieldDto>()
    .ConstructUsing(field => new DataSetFieldDto(
        field.Id ?? Guid.NewGuid(),
        NamingHelper.SanitizeName(field.Alias),
        field.Alias.Trim(),
        field.DataType.Trim(),
        field.IsRequired,
        field.IsUnique,
        field.IsPrimaryKey,
        field.DefaultValue,
        field.IsMain,
        field.DisplayOrder,
        field.IsForeignKey,
        field.IsPartOfCompositeForeignKey,
        field.IsPartOfCompositePrimaryKey,
        field.IsTemplateField,
        field.AllowedValues,
        field.DatasetIdForCompositeForeignKey,
        field.FieldIdForCompositeForeignKey,
        null,
        null,
        null,
        null,
        true,
        null));
        
        // Request MAnual Mapping - 2
        config.NewConfig<DataSetFieldCreateModelRequest, DataSetField>()
            .Map(dest => dest.Id, src => src.Id.HasValue ? src.Id.Value : Guid.NewGuid())
            .Ignore(dest => dest.DataSetId);

        // Create Relationship Manual Mapping
        config.NewConfig<DataSetRelationshipCreateModelRequest, DataSetRelationship>()
        .Map(dest => dest.Id, src => Guid.NewGuid())
        .Ignore(dest => dest.ParentFields)
        .Ignore(dest => dest.ChildFields);
        // Update - Request to Application DTO 
        config.NewConfig<DataSetUpdateModelRequest, DataSetUpdateModelDto>()
            .Map(dest => dest.DataSetId, src => src.DataSetId)
            .Map(dest => dest.Name, src => src.Name)
            .Map(dest => dest.Description, src => src.Description)
            .Map(dest => dest.FieldsToAdd, src => src.FieldsToAdd.Select(field => new DataSetFieldDto(
                field.Id ?? Guid.NewGuid(),
                NamingHelper.SanitizeName(field.Alias),
                field.Alias,
                field.DataType,
                field.IsRequired,
                field.IsUnique,
                false,
                field.DefaultValue,
                field.IsMain,
                field.DisplayOrder,
                field.IsForeignKey,
                field.IsPartOfCompositeForeignKey,
                false,
                field.IsTemplateField,
                field.AllowedValues,
                field.DatasetIdForCompositeForeignKey,
                field.FieldIdForCompositeForeignKey,
                null,
                null,
                null,
                null,
                true,
                null)).ToList())
            .Map(dest => dest.FieldsToRemove, src => src.FieldsToRemove)
            .Map(dest => dest.FieldsToUpdate, src => src.FieldsToUpdate.Select(field => new UpdateDataSetFieldDto(
                field.Id ?? Guid.NewGuid(),
                NamingHelper.SanitizeName(field.Alias),
                field.DataType,
                field.IsRequired,
                field.IsUnique,
                field.DefaultValue,
                field.Alias,
                field.DisplayOrder,
                field.IsMain,
                field.IsForeignKey,
                field.AllowedValues)).ToList());

        // Dto to Model 
        config.NewConfig<UpdateDataSetFieldDto, DataSetFieldDto>()
        .ConstructUsing(src => new DataSetFieldDto(
            src.FieldId,
            src.Name ?? string.Empty,
            src.Alias ?? string.Empty,
            src.DataType ?? "string",
            src.IsRequired ?? false,
            src.IsUnique ?? false, 
            false,
            src.DefaultValue, 
            src.IsMain, 
            src.DisplayOrder, 
            src.IsForeignKey, 
            false, 
            false, 
            false, 
            src.AllowedValues, 
            null, 
            null,
            null,
            null,
            null,
            null,
            true,
            null));

        // These pairs carry no custom rules: Mapster copies only members whose names match, so
        // renaming a member on one side silently stops it being copied.
        config.NewConfig<DataSetFieldModelRequest, DataSetFieldDto>();
        config.NewConfig<DataSetFieldDto, DataSetField>();
        config.NewConfig<DataSetFieldModelRequest, DataSetField>();
        config.NewConfig<DataSetCreateModelDto, DataSet> ()
            .Map(dest => dest.Fields, src => src.Fields)
            .Ignore(dest => dest.ChildRelationships)
            .Ignore(dest => dest.ParentRelationships);

        // Reverses the create mapping. The entity's field list is converted element by element
        // through the DataSetField to DataSetFieldDto pair, and the five listed members are set
        // explicitly; anything else depends on name matching.
        config.NewConfig<DataSet, DataSetCreateModelDto>()
            .Map(dest => dest.Fields, src => src.Fields)
            .Map(dest => dest.Name, src => src.Name)
            .Map(dest => dest.DisplayOrder, src => src.DisplayOrder)
            .Map(dest => dest.Id, src => src.Id)
            .Map(dest => dest.IsBusinessRoleRelatedTable, src => src.IsBusinessRoleRelatedTable);


        // Relationship lists are mapped with the DataSetRelationship rule below, so each
        // relationship in the result carries its stored id.
        config.NewConfig<DataSet, DataSetDto>()
            .Map(dest => dest.Fields, src => src.Fields)
            .Map(dest => dest.Name, src => src.Name)
            .Map(dest => dest.Id, src => src.Id)
            .Map(dest => dest.DisplayOrder, src => src.DisplayOrder)
            .Map(dest => dest.ParentRelationships, src => src.ParentRelationships)
            .Map(dest => dest.ChildRelationships, src => src.ChildRelationships)
            .Map(dest => dest.IsAdditionalTable, src => src.IsAdditionalTable)
            .Map(dest => dest.DisplayOrder, src => src.DisplayOrder);

        // The DTO keeps the stored relationship's id, and the dataset type is always Catalog
        // whatever the source holds.
        config.NewConfig<DataSetRelationship, RelationshipStructureDto>()
        .MapWith(src => new RelationshipStructureDto(
            src.Id,
            src.RelationDatasetId,
            ConvertFieldModelToDtos(src.RelationDatasetParentFields),
            ConvertFieldModelToDtos(src.RelationDatasetChildFields),
            src.ParentDataSetId,
            ConvertFieldModelToDtos(src.ParentFields),
            src.ChildDataSetId,
            ConvertFieldModelToDtos(src.ChildFields),
            src.RelationshipType,
            DatasetType.Catalog));

        // The Id taken here is the DTO's own, which for a DTO built by the rule above is the
        // stored relationship's id.
        config.NewConfig<RelationshipStructureDto, DataSetRelationship>()
        .Map(dest => dest.RelationshipType, src => src.RelationshipType)
        .Map(dest => dest.Id, src => src.Id)
        .Map(dest => dest.ParentDataSetId, src => src.ParentDataSetId)
        .Map(dest => dest.ParentFields, src => src.ParentFields)
        .Map(dest => dest.ChildDataSetId, src => src.ChildDataSetId)
        .Map(dest => dest.ChildFields, src => src.ChildFields);

        // Only the relationship type and the parent and child dataset ids are listed. Field lists
        // and the relation dataset id are copied only if the request DTO has members of the same
        // names.
        config.NewConfig<RelationshipStructureRequestDto, DataSetRelationship>()
        .Map(dest => dest.RelationshipType, src => src.RelationshipType)
        .Map(dest => dest.ParentDataSetId, src => src.ParentDataSetId)
        .Map(dest => dest.ChildDataSetId, src => src.ChildDataSetId);

        // Narrows a relationship DTO to its request form with the same three explicit members;
        // every other member again depends on name matching.
        config.NewConfig<RelationshipStructureDto, RelationshipStructureRequestDto>()
        .Map(dest => dest.RelationshipType, src => src.RelationshipType)
        .Map(dest => dest.ParentDataSetId, src => src.ParentDataSetId)
        .Map(dest => dest.ChildDataSetId, src => src.ChildDataSetId);

        // Bare field pairs in both directions, which Mapster uses whenever a list of fields is
        // converted between entity and DTO inside the dataset rules.
        config.NewConfig<DataSetFieldDto, DataSetField>();
        config.NewConfig<DataSetField, DataSetFieldDto>();
        // Bare dataset pairs from the create and update DTOs to the entity, relying on name
        // matching for every member.
        config.NewConfig<DataSetCreateModelDto, DataSet>();
        config.NewConfig<DataSetUpdateModelDto, DataSet>();


        // Unlike the entity rule, the id is new on each call; the type is OrgStructure, as these
        // come only with a skeleton. The field lists go through ConvertFieldRequestToDtos, so missing lists stay null.
        config.NewConfig<CreateRelationshipRequest, RelationshipStructureDto>()
            .MapWith(src => new RelationshipStructureDto(
                Guid.NewGuid(),
                src.RelationDatasetId,
                ConvertFieldRequestToDtos(src.RelationDatasetParentFields),
                ConvertFieldRequestToDtos(src.RelationDatasetChildFields),
                src.ParentDataSetId,
                ConvertFieldRequestToDtos(src.ParentFields),
                src.ChildDataSetId,
                ConvertFieldRequestToDtos(src.ChildFields),
                src.RelationshipType,
                DatasetType.OrgStructure));
        
        // Mapping CreateSkeletonRequest → CreateSkeletonDto
        config.NewConfig<CreateSkeletonRequest, CreateSkeletonDto>()
            .Map(dest => dest.Datasets, src => src.Datasets)
            .Map(dest => dest.OrgStructureTemplate, src => src.OrgStructureTemplate)
            .Map(dest => dest.Relations, src => src.Relations)
            .Map(dest => dest.IsBusinessRolesEnabled, src => src.IsBusinessRolesEnabled);
            
        // Mapping GetChildDataRequest → GetChildDataRequestDto
        config.NewConfig<GetChildDataRequest, GetChildDataRequestDto>()
            .ConstructUsing(src => new GetChildDataRequestDto(
                src.DataSetId,
                src.DataSetIdValue,
                src.OrgStructId,
                src.GetChildren));
            
        // Request to DtoApplication
        config.NewConfig<CheckUniqueDataSetValueRequest, CheckUniqueDataSetValueDto>();
        // These uniqueness and reference-existence checks pass through as plain copies: each
        // request goes to its DTO by matching names, with no ids generated and no names sanitized.
        config.NewConfig<CheckIsUniqueCompositePrimaryKeyValueRequest, CheckIsUniqueCompositePrimaryKeyValueDto>();
        config.NewConfig<CheckReferenceKeyValueExistRequest, CheckReferenceKeyValueExistDto>();
        config.NewConfig<CheckReferenceCompositeForeignKeyValueExistRequest, CheckReferenceCompositeForeignKeyValueExistDto>();
    }

    // Helper methods
    private List<DataSetFieldDto>? ConvertFieldModelToDtos(List<DataSetField>? fields)
    {
        // Null in, null out: a relationship whose field list is not loaded yields a null list, not
        // an empty one, and the RelationshipStructureDto rule passes that null on.
        if (fields == null) return null;

        // Copies each stored field as it is, keeping its id and stored name with no second
        // sanitizing. AllowedValues stays null when absent, unlike the entity-to-request rule,
        // which substitutes an empty array. The four relationship collections go through the
        // ConvertRelationshipModelToDtos extension before the trailing flag true.
        return fields.Select(x =>
            new DataSetFieldDto(
                x.Id,
                x.Name,
                x.Alias,
                x.DataType,
                x.IsRequired,
                x.IsUnique,
                x.IsPrimaryKey,
                x.DefaultValue,
                x.IsMain,
                x.DisplayOrder,
                x.IsForeignKey,
                x.IsPartOfCompositeForeignKey,
                x.IsPartOfCompositePrimaryKey,
                x.IsTemplateField,
                x.AllowedValues != null ? x.AllowedValues.ToArray() : null,
                x.DatasetIdForCompositeForeignKey,
                x.FieldIdForCompositeForeignKey,
                x.ChildRelationships.ConvertRelationshipModelToDtos(),
                x.RelationDatasetParentFieldRelationships.ConvertRelationshipModelToDtos(),
                x.RelationDatasetChildFieldRelationships.ConvertRelationshipModelToDtos(),
                x.ParentRelationships.ConvertRelationshipModelToDtos(),
                true)).ToList();
    }
    
    // Helper methods
    private List<DataSetFieldDto>? ConvertFieldRequestToDtos(List<DataSetFieldCreateModelRequest>? fields)
    {
        // Same null contract as the entity helper: a request slot with no list gives null.
        if (fields == null) return null;

        // Builds one DTO per request field, with a new Guid when Id is null and the name from
        // SanitizeName(Alias). Unlike the create-request rule, Alias and DataType are passed
        // untrimmed. AllowedValues is copied to a new array or left null, and the four
        // relationship slots are null.
        return fields.Select(x =>
            new DataSetFieldDto(
                x.Id ?? Guid.NewGuid(),
                NamingHelper.SanitizeName(x.Alias),
                x.Alias,
                x.DataType,
                x.IsRequired,
                x.IsUnique,
                x.IsPrimaryKey,
                x.DefaultValue,
                x.IsMain,
                x.DisplayOrder,
                x.IsForeignKey,
                x.IsPartOfCompositeForeignKey,
                x.IsPartOfCompositePrimaryKey,
                x.IsTemplateField,
                x.AllowedValues?.ToArray(),
                x.DatasetIdForCompositeForeignKey,
                x.FieldIdForCompositeForeignKey,
                null,
                null,
                null,
                null,
                true)).ToList();
    }
}
