/*
 * Adds business-role tables to an organizational structure that lacks them. IsBackfillNeeded
 * decides whether the backfill applies. ResolveExistingCoreDatasets finds the three core tables,
 * at display orders 1, 4 and 5, and reads their key fields into an ExistingCoreDatasets record.
 * Build uses that record to create four new tables (display orders 6 to 9) and six one-to-many
 * relationships. Build only returns them in a BrDatasetsBundle and does not add anything to the
 * structure's DataSets. Resolve must therefore run first, and its exceptions stop the process
 * before any entity is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Localization;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Shared.Helpers;

namespace WelveLia.Services.OrgStructure;

/// <summary>
/// Построение датасетов 6-9 и связей для бэкфилла бизнес-ролей.
/// </summary>
public static class OrgStructureBusinessRolesBackfillBuilder
{
    /// <summary>
    /// Every field created here gets this data type, including keys and foreign keys, so new key
    /// columns match by type with the existing core key fields they reference.
    /// </summary>
    private const string TextType = "text";

    /// <summary>
    /// Нужно ли досоздание ролей: тип ОШС StandardOrgStructure и нет ни одного
    /// IsBusinessRoleRelatedTable=true среди датасетов.
    /// </summary>
    public static bool IsBackfillNeeded(OrganizationalStructure oss)
    {
        // All returns true when DataSets is empty, so an empty structure of this template counts
        // as needing the backfill. Any single dataset flagged as business-role related turns the
        // backfill off; NewDataset sets that flag on every table Build creates.
        return oss.OrgStructureTemplate == OrgStructureTemplate.Structure
               && oss.DataSets.All(dataset => !dataset.IsBusinessRoleRelatedTable);
    }

    /// <summary>
    /// Разрешает идентификаторы и поля существующих ядерных датасетов ОШС по displayOrder.
    /// </summary>
    /// <exception cref="InvalidOperationException">Любой ожидаемый датасет или поле не найдены.</exception>
    public static ExistingCoreDatasets ResolveExistingCoreDatasets(OrganizationalStructure oss)
    {
        // Looks tables up by display order, not by name or id. If several tables share an order,
        // the first one in collection order wins.
        DataSet ByDisplayOrder(int order) =>
            oss.DataSets.FirstOrDefault(dataset => dataset.DisplayOrder == order)
            ?? throw new InvalidOperationException($"ОШС {oss.Id}: не найдена таблица с displayOrder={order}");

        // A simple key field must be a primary key that is not part of a composite key. This is
        // the shape NewKeyField produces for new tables.
        DataSetField SimplePk(DataSet dataset) =>
            dataset.Fields.FirstOrDefault(field => field.IsPrimaryKey && !field.IsPartOfCompositePrimaryKey)
            ?? throw new InvalidOperationException($"ОШС {oss.Id}, таблица '{dataset.Name}': не найдено простое PK-поле");

        // Composite key parts are told apart only by their own field display order inside the
        // table. For example, order 1 is the department part and order 2 the position part of the
        // table at dataset order 4.
        DataSetField CompositePkByOrder(DataSet dataset, int fieldDisplayOrder) =>
            dataset.Fields.FirstOrDefault(field => field.IsPartOfCompositePrimaryKey && field.DisplayOrder == fieldDisplayOrder)
            ?? throw new InvalidOperationException($"ОШС {oss.Id}, таблица '{dataset.Name}': не найдено композитное PK-поле с displayOrder={fieldDisplayOrder}");

        // The display orders 1, 4 and 5 used here, and the field orders 1 to 3 below, are the only
        // way the core tables are found. Each lookup throws InvalidOperationException naming the
        // structure id if its item is missing.
        var departments = ByDisplayOrder(1);
        var departmentsAndPositions = ByDisplayOrder(4);
        var positionAssignment = ByDisplayOrder(5);

        return new ExistingCoreDatasets(
            departments.Id,
            SimplePk(departments),
            departmentsAndPositions.Id,
            CompositePkByOrder(departmentsAndPositions, 1),
            CompositePkByOrder(departmentsAndPositions, 2),
            positionAssignment.Id,
            CompositePkByOrder(positionAssignment, 1),
            CompositePkByOrder(positionAssignment, 2),
            CompositePkByOrder(positionAssignment, 3));
    }

    /// <summary>
    /// Строит 4 датасета и 6 связей.
    /// </summary>
    public static BrDatasetsBundle Build(OrganizationalStructure oss, ExistingCoreDatasets existing, IStringLocalizer<SharedResource> localizer)
    {
        // The parent role table has a simple Id key at field order 1 and a main name field at
        // order 2. It is the only new table with isAdditional set to false.
        var businessRoles = NewDataset(oss, localizer["Бизнес-роли"], displayOrder: 6, isAdditional: false);
        var businessRolesIdField = NewKeyField(businessRoles.Id, localizer);
        businessRoles.Fields.Add(businessRolesIdField);
        businessRoles.Fields.Add(NewField(businessRoles.Id, localizer["Наименование"], displayOrder: 2,
            isPrimaryKey: false, isRequired: false, isUnique: false, isMain: true, isForeignKey: false,
            isPartOfCompositePk: false, isPartOfCompositeFk: false));

        // A join table of department and role. Both of its fields are composite key parts and
        // simple foreign keys; they get their links from the relationships list below.
        var departmentBusinessRoles = NewDataset(oss, localizer["Бизнес-роли орг. единиц"], displayOrder: 7, isAdditional: true);
        var drDeptField = NewCompositePkSimpleFk(departmentBusinessRoles.Id, localizer["Организационная единица Id"], displayOrder: 1);
        var drRoleField = NewCompositePkSimpleFk(departmentBusinessRoles.Id, localizer["Бизнес-роль Id"], displayOrder: 2);
        departmentBusinessRoles.Fields.AddRange([drDeptField, drRoleField]);

        var deptPositionBusinessRoles = NewDataset(oss, localizer["Бизнес-роли должностей"], displayOrder: 8, isAdditional: true);
        // Each composite foreign key part stores the target dataset id and field id, here those of
        // the department-and-position table, so each part can be matched to one column of the
        // parent's composite key.
        var dpDeptField = NewCompositePkCompositeFk(deptPositionBusinessRoles.Id,
            localizer["Организационная единица Id"], displayOrder: 1,
            compositeFkDatasetId: existing.DepartmentsAndPositionsId, compositeFkFieldId: existing.DeptsAndPosDeptField.Id);
        var dpPositionField = NewCompositePkCompositeFk(deptPositionBusinessRoles.Id,
            localizer["Должности Id"], displayOrder: 2,
            compositeFkDatasetId: existing.DepartmentsAndPositionsId, compositeFkFieldId: existing.DeptsAndPosPosField.Id);
        var dpRoleField = NewCompositePkSimpleFk(deptPositionBusinessRoles.Id, localizer["Бизнес-роль Id"], displayOrder: 3);
        deptPositionBusinessRoles.Fields.AddRange([dpDeptField, dpPositionField, dpRoleField]);

        // Four key parts: three copy the position assignment's composite key (department,
        // position, employee at field orders 1 to 3), and the fourth refers to the role.
        var employeeBusinessRoles = NewDataset(oss, localizer["Бизнес-роли сотрудников"], displayOrder: 9, isAdditional: true);
        var epDeptField = NewCompositePkCompositeFk(employeeBusinessRoles.Id,
            localizer["Организационная единица Id"], displayOrder: 1,
            compositeFkDatasetId: existing.PositionAssignmentId, compositeFkFieldId: existing.PosAssignDeptField.Id);
        var epPositionField = NewCompositePkCompositeFk(employeeBusinessRoles.Id,
            localizer["Должности Id"], displayOrder: 2,
            compositeFkDatasetId: existing.PositionAssignmentId, compositeFkFieldId: existing.PosAssignPosField.Id);
        var epEmployeeField = NewCompositePkCompositeFk(employeeBusinessRoles.Id,
            localizer["Сотрудники Id"], displayOrder: 3,
            compositeFkDatasetId: existing.PositionAssignmentId, compositeFkFieldId: existing.PosAssignEmpField.Id);
        var epRoleField = NewCompositePkSimpleFk(employeeBusinessRoles.Id, localizer["Бизнес-роль Id"], displayOrder: 4);
        employeeBusinessRoles.Fields.AddRange([epDeptField, epPositionField, epEmployeeField, epRoleField]);

        // Gives each join table two links: one to its core parent and one to the role table, which
        // makes six in all. Parent and child field lists are passed in the same order, so the
        // first parent field pairs with the first child field, and so on.
        var relationships = new List<DataSetRelationship>
        {
            NewRelationship(existing.DepartmentsId, [existing.DepartmentsKeyField], departmentBusinessRoles.Id, [drDeptField]),
            NewRelationship(businessRoles.Id, [businessRolesIdField], departmentBusinessRoles.Id, [drRoleField]),

            NewRelationship(existing.DepartmentsAndPositionsId, [existing.DeptsAndPosDeptField, existing.DeptsAndPosPosField],
                deptPositionBusinessRoles.Id, [dpDeptField, dpPositionField]),
            NewRelationship(businessRoles.Id, [businessRolesIdField], deptPositionBusinessRoles.Id, [dpRoleField]),

            NewRelationship(existing.PositionAssignmentId,
                [existing.PosAssignDeptField, existing.PosAssignPosField, existing.PosAssignEmpField],
                employeeBusinessRoles.Id, [epDeptField, epPositionField, epEmployeeField]),
            NewRelationship(businessRoles.Id, [businessRolesIdField], employeeBusinessRoles.Id, [epRoleField]),
        };

        // The four tables are returned in display order 6, 7, 8, 9.
        return new BrDatasetsBundle(
            new[] { businessRoles, departmentBusinessRoles, deptPositionBusinessRoles, employeeBusinessRoles },
            relationships);
    }

    #region Фабрики сущностей

    /// <summary>
    /// Creates a table with a new Guid that points to the structure through OrgStructureId. Every
    /// table is flagged as a template table and as business-role related.
    /// </summary>
    private static DataSet NewDataset(OrganizationalStructure oss, string name, int displayOrder, bool isAdditional) =>
        new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            DisplayOrder = displayOrder,
            IsAdditionalTable = isAdditional,
            IsTemplateTable = true,
            IsBusinessRoleRelatedTable = true,
            OrgStructureId = oss.Id,
        };

    /// <summary>
    /// Shared constructor for all new fields. The stored Name comes from the localized alias
    /// through NamingHelper.SanitizeName. Every field is marked as a template field, and the
    /// composite foreign key target ids stay null unless they are passed in.
    /// </summary>
    private static DataSetField NewField(Guid dataSetId, string alias, int displayOrder,
        bool isPrimaryKey, bool isRequired, bool isUnique, bool isMain, bool isForeignKey,
        bool isPartOfCompositePk, bool isPartOfCompositeFk,
        Guid? datasetIdForCompositeFk = null, Guid? fieldIdForCompositeFk = null) =>
        new()
        {
            Id = Guid.NewGuid(),
            DataSetId = dataSetId,
            Alias = alias,
            Name = NamingHelper.SanitizeName(alias),
            DataType = TextType,
            DisplayOrder = displayOrder,
            IsPrimaryKey = isPrimaryKey,
            IsRequired = isRequired,
            IsUnique = isUnique,
            IsMain = isMain,
            IsForeignKey = isForeignKey,
            IsPartOfCompositePrimaryKey = isPartOfCompositePk,
            IsPartOfCompositeForeignKey = isPartOfCompositeFk,
            IsTemplateField = true,
            DatasetIdForCompositeForeignKey = datasetIdForCompositeFk,
            FieldIdForCompositeForeignKey = fieldIdForCompositeFk,
        };

    /// <summary>
    /// Creates the required, unique, non-composite primary key at field order 1, the shape that the
    /// SimplePk lookup in ResolveExistingCoreDatasets looks for.
    /// </summary>
    private static DataSetField NewKeyField(Guid dataSetId, IStringLocalizer<SharedResource> localizer) =>
        NewField(dataSetId, localizer["Id"], displayOrder: 1,
            isPrimaryKey: true, isRequired: true, isUnique: true, isMain: false, isForeignKey: false,
            isPartOfCompositePk: false, isPartOfCompositeFk: false);

    /// <summary>
    /// Creates a key part that refers to a single-column parent key. The target field ids are left
    /// null because the relationship alone describes the link.
    /// </summary>
    private static DataSetField NewCompositePkSimpleFk(Guid dataSetId, string alias, int displayOrder) =>
        NewField(dataSetId, alias, displayOrder,
            isPrimaryKey: true, isRequired: true, isUnique: false, isMain: false, isForeignKey: true,
            isPartOfCompositePk: true, isPartOfCompositeFk: false);

    /// <summary>
    /// Creates a key part that is also one column of a composite foreign key. It records which
    /// parent dataset and field it mirrors.
    /// </summary>
    private static DataSetField NewCompositePkCompositeFk(Guid dataSetId, string alias, int displayOrder,
        Guid compositeFkDatasetId, Guid compositeFkFieldId) =>
        NewField(dataSetId, alias, displayOrder,
            isPrimaryKey: true, isRequired: true, isUnique: false, isMain: false, isForeignKey: true,
            isPartOfCompositePk: true, isPartOfCompositeFk: true,
            datasetIdForCompositeFk: compositeFkDatasetId, fieldIdForCompositeFk: compositeFkFieldId);

    /// <summary>
    /// Copies both field collections into new lists, keeping their order, so the relationship does
    /// not share the caller's arrays. Every relationship is one-to-many from parent to child and
    /// gets a new Guid.
    /// </summary>
    private static DataSetRelationship NewRelationship(Guid parentDataSetId, IReadOnlyCollection<DataSetField> parentFields,
        Guid childDataSetId, IReadOnlyCollection<DataSetField> childFields) =>
        new()
        {
            Id = Guid.NewGuid(),
            ParentDataSetId = parentDataSetId,
            ChildDataSetId = childDataSetId,
            ParentFields = parentFields.ToList(),
            ChildFields = childFields.ToList(),
            RelationshipType = ModelRelationshipType.OneToMany,
        };

    #endregion
}

/// <summary>
/// Holds the core table ids and key fields that Build needs, produced by
/// ResolveExistingCoreDatasets in this positional order. DepartmentsKeyField is the simple key of
/// the department table; the other field members are composite key parts, identified by their field
/// display order.
/// </summary>
public sealed record ExistingCoreDatasets(
    Guid DepartmentsId,
    DataSetField DepartmentsKeyField,
    Guid DepartmentsAndPositionsId,
    DataSetField DeptsAndPosDeptField,
    DataSetField DeptsAndPosPosField,
    Guid PositionAssignmentId,
    DataSetField PosAssignDeptField,
    DataSetField PosAssignPosField,
    DataSetField PosAssignEmpField);
