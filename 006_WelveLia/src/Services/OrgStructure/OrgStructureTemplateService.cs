/*
 * Builds an in-memory org-structure data model for one of two template kinds: text-typed field
 * definitions, the dataset definitions that hold them, and the relationships between those
 * datasets. BuildTemplate dispatches to a pattern builder. Each builder first generates dataset
 * ids, then creates field objects through the Template*Field helpers, and finally places the same
 * field instances both in dataset field lists and in relation field lists, so datasets and
 * relations refer to identical field ids. Composite foreign-key fields copy the dataset id and
 * field id of the field they mirror, so that field must be created first. Every call generates
 * fresh Guids throughout.
 */
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Interfaces.OrgStructure;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.Helpers;

namespace WelveLia.Services.OrgStructure;

/// <summary>
/// Holds no state besides the injected localizer, so dataset and field labels are resolved through
/// it when a template is built.
/// </summary>
public sealed class OrgStructureTemplateService(
    Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> localizer)
    : IOrgStructureTemplateService
{
    /// <summary>
    /// All fields built here use this single data type, including key and foreign-key fields.
    /// </summary>
    private const string TextType = "text";
    /// <summary>
    /// The isBusinessRolesEnabled argument only reaches FlexiblePattern; SimplePattern ignores it
    /// and always reports false.
    /// </summary>
    public OrgStructTemplateDto BuildTemplate(OrgStructureTemplate template, bool isBusinessRolesEnabled)
    {
        // Any enum value other than SimplePattern or FlexiblePattern throws ArgumentOutOfRangeException.
        return template switch
        {
            OrgStructureTemplate.SimplePattern => BuildSimplePattern(),
            OrgStructureTemplate.FlexiblePattern => BuildFlexiblePattern(isBusinessRolesEnabled),
            _ => throw new ArgumentOutOfRangeException(nameof(template), template, "Unknown OrgStructureTemplate")
        };
    }

    private OrgStructTemplateDto BuildSimplePattern()
    {
        // Dataset ids are created up front because relations refer to datasets by these ids rather
        // than by dataset objects.
        var ouDatasetId = Guid.NewGuid();
        var positionsDatasetId = Guid.NewGuid();
        var employeesDatasetId = Guid.NewGuid();

        // Fields are created as standalone objects before any dataset so that each instance can go
        // into a dataset's field list and into a relation. Key fields take display order 1, main
        // fields 2 and these foreign fields 3.
        var ouId = TemplateKeyField();
        var ouParentId = TemplateForeignField(localizer["Id Родителя"], 3);
        var positionsId = TemplateKeyField();
        var positionsOuIdFk = TemplateForeignField(localizer["Организационная единица Id"], 3);
        var employeesId = TemplateKeyField();
        var employeesPositionIdFk = TemplateForeignField(localizer["Должности Id"], 3);

        // The three datasets get display orders 1 to 3, and none of them is flagged as an
        // additional or business-role-related table.
        var ouDataset = BuildDataset(ouDatasetId, localizer["Организационная единица"], 1, false, false,
            [ouId, TemplateMainField(localizer["Наименование"]), ouParentId]);
        var positionsDataset = BuildDataset(positionsDatasetId, localizer["Должности"], 2, false, false,
            [positionsId, TemplateMainField(localizer["Наименование"]), positionsOuIdFk]);
        var employeesDataset = BuildDataset(employeesDatasetId, localizer["Сотрудники"], 3, false, false,
            [employeesId, TemplateMainField(localizer["ФИО"]), employeesPositionIdFk]);

        // All three relations are one-to-many. The first points the unit dataset at itself, with
        // ouParentId referring to ouId, which builds a hierarchy of units inside one dataset. The
        // other two chain units to positions and positions to employees.
        var relations = new[]
        {
            BuildRelation(
                ouDatasetId, [ouId],
                ouDatasetId, [ouParentId],
                ModelRelationshipType.OneToMany),

            BuildRelation(
                ouDatasetId, [ouId],
                positionsDatasetId, [positionsOuIdFk],
                ModelRelationshipType.OneToMany),

            BuildRelation(
                positionsDatasetId, [positionsId],
                employeesDatasetId, [employeesPositionIdFk],
                ModelRelationshipType.OneToMany)
        };

        // The business-roles flag is hard-coded here, because this pattern has no business-role
        // datasets.
        return new OrgStructTemplateDto
        {
            Datasets = [ouDataset, positionsDataset, employeesDataset],
            Relations = relations,
            OrgStructureTemplate = OrgStructureTemplate.SimplePattern,
            IsBusinessRolesEnabled = false
        };
    }

    private OrgStructTemplateDto BuildFlexiblePattern(bool isBusinessRolesEnabled)
    {
        // Dataset IDs
        var ouDatasetId = Guid.NewGuid();
        // All nine dataset ids are generated whatever the value of isBusinessRolesEnabled.
        var positionsDatasetId = Guid.NewGuid();
        var employeesDatasetId = Guid.NewGuid();
        var ouPositionsDatasetId = Guid.NewGuid();
        var employeePositionsDatasetId = Guid.NewGuid();
        var businessRolesDatasetId = Guid.NewGuid();
        var ouBusinessRolesDatasetId = Guid.NewGuid();
        var positionBusinessRolesDatasetId = Guid.NewGuid();
        var employeesBusinessRolesDatasetId = Guid.NewGuid();

        // Fields for Organizational Unit
        var ouId = TemplateKeyField();
        // Same parent field as in the simple pattern: an optional foreign key at display order 3
        // that backs the self-relation on the unit dataset.
        var ouParentId = TemplateForeignField(localizer["Id Родителя"], 3);

        // Fields for Positions
        var positionsId = TemplateKeyField();

        // Fields for OuPositions 
        var ouPositionsOuIdForeignFk = TemplateCompositePkFkField(localizer["Организационная единица Id"], 1);
        // The two fields of the unit-position link table, at orders 1 and 2, are each part of its
        // composite primary key and each a plain foreign key. Together they identify one placement
        // of a position in a unit.
        var ouPositionsPositionIdForeignFk = TemplateCompositePkFkField(localizer["Должности Id"], 2);
        // These fields belong to the EmployeePositions dataset. Each one records
        // ouPositionsDatasetId and the Id of the link-table field it mirrors, so together they
        // form a composite foreign key into that table. The referenced fields must already exist,
        // because their Id is read here.
        var ouPositionsOuIdCompositePkCompositeFk =
            TemplateCompositePkAndCompositeFkField(localizer["Организационная единица Id"], 1,
                ouPositionsDatasetId, ouPositionsOuIdForeignFk.Id);
        var ouPositionsPositionIdCompositePkCompositeFk =
            TemplateCompositePkAndCompositeFkField(localizer["Должности Id"], 2,
                ouPositionsDatasetId, ouPositionsPositionIdForeignFk.Id);

        // Fields for Employees
        var employeesId = TemplateKeyField();
        // This is the third part of the EmployeePositions composite key, at order 3. It is a plain
        // foreign key, not part of a composite one, and relation 4 ties it to employeesId.
        var employeesPositionId = TemplateCompositePkFkField(localizer["Сотрудники Id"], 3);
        
        // Fields for BusinessRoles
        var businessRolesId = TemplateKeyField();
        
        // Fields for OuBusinessRoles
        var ouBusinessRolesOuForeignFk = TemplateCompositePkFkField(localizer["Организационная единица Id"], 1);
        // OuBusinessRoles is keyed by the unit id (order 1) and the business role id (order 2).
        // Both are plain foreign keys that relations 5 and 6 target.
        var ouBusinessRolesBusinessRoleForeignFk = TemplateCompositePkFkField(localizer["Бизнес-роль Id"], 2);
        
        // Fields for PositionBusinessRoles
        var positionBusinessRolesOuIdCompositePkCompositeFk =
            TemplateCompositePkAndCompositeFkField(localizer["Организационная единица Id"], 1,
                ouPositionsDatasetId, ouPositionsOuIdForeignFk.Id);

        // PositionBusinessRoles references the same two link-table fields as EmployeePositions,
        // but through separate field objects with their own ids, because a field instance belongs
        // to one dataset.
        var positionBusinessRolesPositionIdCompositePkCompositeFk =
            TemplateCompositePkAndCompositeFkField(localizer["Должности Id"], 2,
                ouPositionsDatasetId, ouPositionsPositionIdForeignFk.Id);

        // The business role part comes third (order 3) and has no composite target; relation 8
        // links it to businessRolesId.
        var positionBusinessRolesBusinessRoleForeignFk = TemplateCompositePkFkField(localizer["Бизнес-роль Id"], 3);
        
        // Fields for EmployeeBusinessRoles
        var employeesBusinessRolesOuIdCompositePkCompositeFk =
            TemplateCompositePkAndCompositeFkField(localizer["Организационная единица Id"], 1,
                employeePositionsDatasetId, ouPositionsOuIdCompositePkCompositeFk.Id);

        // The three EmployeeBusinessRoles composite fields point at EmployeePositions fields
        // rather than at the link table. For example, the unit part references
        // ouPositionsOuIdCompositePkCompositeFk, and that field in turn references
        // ouPositionsOuIdForeignFk, so the key chains through two levels.
        var employeesBusinessRolesPositionIdCompositePkCompositeFk =
            TemplateCompositePkAndCompositeFkField(localizer["Должности Id"], 2,
                employeePositionsDatasetId, ouPositionsPositionIdCompositePkCompositeFk.Id);

        var employeesBusinessRolesEmployeeIdCompositePkCompositeFk =
            TemplateCompositePkAndCompositeFkField(localizer["Сотрудники Id"], 3,
                employeePositionsDatasetId, employeesPositionId.Id);

        // The business role part at order 4 is a plain foreign key with no composite target;
        // relation 10 covers it.
        var employeesBusinessRolesBusinessRoleIdCompositePkCompositeFk =
            TemplateCompositePkFkField(localizer["Бизнес-роль Id"], 4);
        
        // Display orders run 1 to 9. Datasets 4, 5 and 7 to 9 are flagged as additional tables,
        // and 6 to 9 as business-role related. The business-role datasets are included even when
        // isBusinessRolesEnabled is false, because the flag is only copied into the result.
        var datasets = new[]
        {
            BuildDataset(ouDatasetId, localizer["Организационная единица"], 1, false, false,
                [ouId, TemplateMainField(localizer["Наименование"]), ouParentId]),
            
            BuildDataset(positionsDatasetId, localizer["Должности"], 2, false, false,
                [positionsId, TemplateMainField(localizer["Наименование"])]),
            
            BuildDataset(employeesDatasetId, localizer["Сотрудники"], 3, false, false,
                [employeesId, TemplateMainField(localizer["ФИО"])]),
            
            BuildDataset(ouPositionsDatasetId, localizer["Распределение должностей"], 4, true, false,
                [ouPositionsOuIdForeignFk, ouPositionsPositionIdForeignFk]),
            
            BuildDataset(employeePositionsDatasetId,
                localizer["Назначение на должность"], 5, true, false,
                [ouPositionsOuIdCompositePkCompositeFk, ouPositionsPositionIdCompositePkCompositeFk,
                    employeesPositionId]),

            BuildDataset(businessRolesDatasetId, localizer["Бизнес-роли"], 6, false, true,
                [businessRolesId, TemplateMainField(localizer["Наименование"], false)]),

            BuildDataset(ouBusinessRolesDatasetId, localizer["Бизнес-роли орг. единиц"], 7, true, true,
                [ouBusinessRolesOuForeignFk, ouBusinessRolesBusinessRoleForeignFk]),

            BuildDataset(positionBusinessRolesDatasetId, localizer["Бизнес-роли должностей"], 8, true, true,
                [positionBusinessRolesOuIdCompositePkCompositeFk, positionBusinessRolesPositionIdCompositePkCompositeFk,
                    positionBusinessRolesBusinessRoleForeignFk]),

            BuildDataset(employeesBusinessRolesDatasetId, localizer["Бизнес-роли сотрудников"], 9, true, true,
            [
                employeesBusinessRolesOuIdCompositePkCompositeFk,
                employeesBusinessRolesPositionIdCompositePkCompositeFk,
                employeesBusinessRolesEmployeeIdCompositePkCompositeFk,
                employeesBusinessRolesBusinessRoleIdCompositePkCompositeFk
            ])
        };

        // Relations reuse the field instances placed in the datasets above. In the composite
        // relations 3, 7 and 9, parent and child field lists are given in the same order: unit,
        // then position, then employee.
        var relations = new[]
        {
            // 1) OU -> OU.ParentId  (TFK)
            BuildRelation(ouDatasetId, [ouId],
                ouDatasetId, [ouParentId],
                ModelRelationshipType.OneToMany),

            // 2) OU <-> Positions through OuPositions (MFK)
            BuildM2MRelation(
                relationDatasetId: ouPositionsDatasetId,
                relationParentFields: [ouPositionsOuIdForeignFk],
                relationChildFields: [ouPositionsPositionIdForeignFk],
                parentDataSetId: ouDatasetId, parentFields: [ouId],
                childDataSetId: positionsDatasetId, childFields: [positionsId]),

            // 3) OuPositions -> EmployeePositions(OuId, PositionId)  (TFK)
            BuildRelation(
                ouPositionsDatasetId,
                [ouPositionsOuIdForeignFk, ouPositionsPositionIdForeignFk],
                employeePositionsDatasetId,
                [ouPositionsOuIdCompositePkCompositeFk, ouPositionsPositionIdCompositePkCompositeFk],
                ModelRelationshipType.OneToMany),

            // 4) Employees -> EmployeePositions.EmployeeId  (TFK)
            BuildRelation(
                employeesDatasetId, [employeesId],
                employeePositionsDatasetId, [employeesPositionId],
                ModelRelationshipType.OneToMany),

            // 5) OU -> OuBusinessRoles.OuId  (TFK)
            BuildRelation(
                ouDatasetId, [ouId],
                ouBusinessRolesDatasetId, [ouBusinessRolesOuForeignFk],
                ModelRelationshipType.OneToMany),

            // 6) BusinessRole -> OuBusinessRoles.BusinessRoleId  (TFK)
            BuildRelation(
                businessRolesDatasetId, [businessRolesId],
                ouBusinessRolesDatasetId, [ouBusinessRolesBusinessRoleForeignFk],
                ModelRelationshipType.OneToMany),

            // 7) OuPositions -> PositionBusinessRoles(OuId, PositionId)  (TFK)
            BuildRelation(
                ouPositionsDatasetId,
                [ouPositionsOuIdForeignFk, ouPositionsPositionIdForeignFk],
                positionBusinessRolesDatasetId,
                [positionBusinessRolesOuIdCompositePkCompositeFk, positionBusinessRolesPositionIdCompositePkCompositeFk],
                ModelRelationshipType.OneToMany),

            // 8) BusinessRole -> PositionBusinessRoles.BusinessRoleId  (TFK)
            BuildRelation(
                businessRolesDatasetId, [businessRolesId],
                positionBusinessRolesDatasetId, [positionBusinessRolesBusinessRoleForeignFk],
                ModelRelationshipType.OneToMany),

            // 9) EmployeePositions -> EmployeeBusinessRoles(OuId, PositionId, EmployeeId)  (TFK)
            BuildRelation(
                employeePositionsDatasetId,
                [ouPositionsOuIdCompositePkCompositeFk, ouPositionsPositionIdCompositePkCompositeFk, employeesPositionId],
                employeesBusinessRolesDatasetId,
                [
                    employeesBusinessRolesOuIdCompositePkCompositeFk,
                    employeesBusinessRolesPositionIdCompositePkCompositeFk,
                    employeesBusinessRolesEmployeeIdCompositePkCompositeFk
                ],
                ModelRelationshipType.OneToMany),

            // 10) BusinessRole -> EmployeeBusinessRoles.BusinessRoleId  (TFK)
            BuildRelation(
                businessRolesDatasetId, [businessRolesId],
                employeesBusinessRolesDatasetId, [employeesBusinessRolesBusinessRoleIdCompositePkCompositeFk],
                ModelRelationshipType.OneToMany)
        };

        // Unlike the simple pattern, the caller's flag is passed through unchanged.
        return new OrgStructTemplateDto
        {
            Datasets = datasets,
            Relations = relations,
            OrgStructureTemplate = OrgStructureTemplate.FlexiblePattern,
            IsBusinessRolesEnabled = isBusinessRolesEnabled
        };
    }

    /// <summary>
    /// Every field gets a new Guid, a Name produced from the alias by NamingHelper.SanitizeName,
    /// and IsTemplateField set to true. The default value, allowed values and all relationship
    /// collections are left null. The composite foreign-key target stays null unless both optional
    /// arguments are supplied.
    /// </summary>
    private static DataSetFieldDto TemplateField(
        string alias,
        int displayOrder,
        bool isPrimaryKey,
        bool isRequired,
        bool isUnique,
        bool isMain,
        bool isForeignKey,
        bool isPartOfCompositeForeignKey,
        bool isPartOfCompositePrimaryKey,
        Guid? datasetIdForCompositeForeignKey = null,
        Guid? fieldIdForCompositeForeignKey = null)
    {
        return new DataSetFieldDto(
            Id: Guid.NewGuid(),
            Name: NamingHelper.SanitizeName(alias),
            Alias: alias,
            DataType: TextType,
            IsRequired: isRequired,
            IsUnique: isUnique,
            IsPrimaryKey: isPrimaryKey,
            DefaultValue: null,
            IsMain: isMain,
            DisplayOrder: displayOrder,
            IsForeignKey: isForeignKey,
            IsPartOfCompositeForeignKey: isPartOfCompositeForeignKey,
            IsPartOfCompositePrimaryKey: isPartOfCompositePrimaryKey,
            IsTemplateField: true,
            AllowedValues: null,
            DatasetIdForCompositeForeignKey: datasetIdForCompositeForeignKey,
            FieldIdForCompositeForeignKey: fieldIdForCompositeForeignKey,
            ParentRelationships: null,
            ChildRelationships: null,
            RelationDatasetParentFieldRelationships: null,
            RelationDatasetChildFieldRelationships: null);
    }

    // Id
    private DataSetFieldDto TemplateKeyField()
    {
        // Always display order 1, and the only helper that marks a field both required and unique.
        // Each call still returns a new field with its own id.
        return TemplateField(
            alias: localizer["Id"],
            displayOrder: 1,
            isPrimaryKey: true, isRequired: true, isUnique: true,
            isMain: false, isForeignKey: false,
            isPartOfCompositeForeignKey: false, isPartOfCompositePrimaryKey: false);
    }

    private static DataSetFieldDto TemplateForeignField(string alias, int displayOrder)
    {
        // Not required and not unique, so rows may leave the reference empty or share the same
        // target.
        return TemplateField(
            alias, displayOrder,
            isPrimaryKey: false, isRequired: false, isUnique: false,
            isMain: false, isForeignKey: true,
            isPartOfCompositeForeignKey: false, isPartOfCompositePrimaryKey: false);
    }

    private static DataSetFieldDto TemplateMainField(string alias, bool isRequired = true)
    {
        // Display order is fixed at 2, right after the key. isRequired defaults to true; the
        // business-roles dataset passes false.
        return TemplateField(
            alias, 2,
            isPrimaryKey: false, isRequired: isRequired, isUnique: false,
            isMain: true, isForeignKey: false,
            isPartOfCompositeForeignKey: false, isPartOfCompositePrimaryKey: false);
    }

    private static DataSetFieldDto TemplateCompositePkFkField(string alias, int displayOrder)
    {
        // Marked as a primary key, a composite primary key part and a foreign key. It is not
        // unique, because one part of a composite key repeats across rows, for example the same
        // unit id paired with several positions.
        return TemplateField(
            alias, displayOrder,
            isPrimaryKey: true, isRequired: true, isUnique: false,
            isMain: false, isForeignKey: true,
            isPartOfCompositeForeignKey: false, isPartOfCompositePrimaryKey: true);
    }

    private static DataSetFieldDto TemplateCompositePkAndCompositeFkField(string alias, int displayOrder,
        Guid datasetIdForCompositeForeignKey, Guid fieldIdForCompositeForeignKey)
    {
        // Same flags as TemplateCompositePkFkField, plus IsPartOfCompositeForeignKey, and it
        // stores which dataset and which field the value mirrors.
        return TemplateField(
            alias, displayOrder,
            isPrimaryKey: true, isRequired: true, isUnique: false,
            isMain: false, isForeignKey: true,
            isPartOfCompositeForeignKey: true, isPartOfCompositePrimaryKey: true,
            datasetIdForCompositeForeignKey, fieldIdForCompositeForeignKey);
    }

    private static DataSetCreateModelDto BuildDataset(
        Guid id,
        string name,
        int displayOrder,
        bool isAdditionalTable,
        bool isBusinessRoleRelatedTable,
        List<DataSetFieldDto> fields)
    {
        // Every dataset is marked as a template table, with no description and an empty tag list.
        // The field list is used as passed.
        return new DataSetCreateModelDto(
            Id: id,
            Name: name,
            Description: null,
            DisplayOrder: displayOrder,
            IsAdditionalTable: isAdditionalTable,
            IsTemplateTable: true,
            Fields: fields,
            TagIds: [],
            IsBusinessRoleRelatedTable: isBusinessRoleRelatedTable);
    }

    private static RelationshipStructureDto BuildRelation(
        Guid parentDataSetId,
        List<DataSetFieldDto> parentFields,
        Guid childDataSetId,
        List<DataSetFieldDto> childFields,
        ModelRelationshipType type)
    {
        // Used for direct relations, so all relation-dataset members are null, and the caller
        // chooses the relationship type. Every relation built here is tagged with the OrgStructure
        // dataset type.
        return new RelationshipStructureDto(
            Id: Guid.NewGuid(),
            RelationDatasetId: null,
            RelationDatasetParentFields: null,
            RelationDatasetChildFields: null,
            ParentDataSetId: parentDataSetId,
            ParentFields: parentFields,
            ChildDataSetId: childDataSetId,
            ChildFields: childFields,
            RelationshipType: type,
            DataSetType: DataSetType.OrgStructure);
    }

    private static RelationshipStructureDto BuildM2MRelation(
        Guid relationDatasetId,
        List<DataSetFieldDto> relationParentFields,
        List<DataSetFieldDto> relationChildFields,
        Guid parentDataSetId,
        List<DataSetFieldDto> parentFields,
        Guid childDataSetId,
        List<DataSetFieldDto> childFields)
    {
        // Describes a many-to-many link through a separate relation dataset. relationParentFields
        // pair with parentFields and relationChildFields with childFields; in the flexible pattern
        // the link table's unit field pairs with ouId and its position field with positionsId. The
        // type is always ManyToMany.
        return new RelationshipStructureDto(
            Id: Guid.NewGuid(),
            RelationDatasetId: relationDatasetId,
            RelationDatasetParentFields: relationParentFields,
            RelationDatasetChildFields: relationChildFields,
            ParentDataSetId: parentDataSetId,
            ParentFields: parentFields,
            ChildDataSetId: childDataSetId,
            ChildFields: childFields,
            RelationshipType: ModelRelationshipType.ManyToMany,
            DataSetType: DataSetType.OrgStructure);
    }
}
