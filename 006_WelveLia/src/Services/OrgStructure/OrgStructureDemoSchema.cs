/*
 * Builds, from a generated DemoOrgStructure, a seed plan for an org structure: the definition of
 * five tables whose columns are all text and of four relations between them, plus the rows for
 * each table. Build mints fresh Guids for every dataset and field and wires the composite keys
 * through those Ids. It then maps the generated units, positions, employees and assignments to
 * dictionaries keyed by column alias. OrgStructureDemoSeeder uses the returned
 * OrgStructureSeedPlan: it creates the skeleton first, then inserts each row set in list order
 * through InsertRowsAsync. Nothing here touches storage, and all state is local to one Build call.
 */
using WelveLia.AI.Services.Ingestion;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Services.OrgStructure;

/// <summary>
/// Подставляемая ОШС под демо-сценарий: пять таблиц и четыре связи, построенные из
/// сгенерированной оргструктуры. Чистое правило (без DI/ADO) — собирает объекты схемы и наборы строк с новыми
/// Id; сам посев вставляет строки регулярными API (<c>TableManagementService.InsertRowsAsync</c>), поэтому модели
/// строк передаются как <c>alias столбца -> value</c>.
/// </summary>
public static class OrgStructureDemoSchema
{
    /// <summary>
    /// Every dataset and field Id comes from Guid.NewGuid, so each call yields a new schema. Two
    /// plans built from the same org share no Ids.
    /// </summary>
    public static OrgStructureSeedPlan Build(DemoOrgStructure org)
    {
        // A null org throws here, before any Id is minted.
        ArgumentNullException.ThrowIfNull(org);

        // Dataset Ids are minted first because the link fields below need assignmentsDatasetId
        // before the dataset array exists, and each insert later needs its table's Id.
        var unitsDatasetId = Guid.NewGuid();
        var positionsDatasetId = Guid.NewGuid();
        var employeesDatasetId = Guid.NewGuid();
        var assignmentsDatasetId = Guid.NewGuid();
        var linksDatasetId = Guid.NewGuid();

        // ── Поля схемы (все значения текстовые) ──
        var unitIdField = Field(Guid.NewGuid(), "id", "Id",
            1, pk: true, main: false, required: true, unique: true);
        var unitNameField = Field(Guid.NewGuid(), "name",
            "Наименование", 2, pk: false, main: true, required: true, unique: false);
        // Not required, so root units can have no parent. Unit rows fill it with DBNull.Value when
        // ParentId is null. It is the many side of the units self-relation below.
        var unitParentField = Field(Guid.NewGuid(), "parent_id",
            "Id Родителя", 3, pk: false, main: false, required: false, unique: false, fk: true);

        var positionIdField = Field(Guid.NewGuid(), "id", "Id",
            1, pk: true, main: false, required: true, unique: true);
        var positionNameField = Field(Guid.NewGuid(), "name",
            "Наименование", 2, pk: false, main: true, required: true, unique: false);

        var employeeIdField = Field(Guid.NewGuid(), "id", "Id",
            1, pk: true, main: false, required: true, unique: true);
        // Rows are keyed by this field's alias, ФИО, not by its name full_name.
        var employeeNameField = Field(Guid.NewGuid(), "full_name",
            "ФИО", 2, pk: false, main: true, required: true, unique: false);

        // Распределение должностей: составной PK (2 компонента), оба компонента — FK.
        var assignUnitFk = Field(Guid.NewGuid(), "org_unit_id",
            "Организационная единица Id", 1, pk: true, main: false, required: true, unique: false,
            fk: true, compPk: true, compFk: false);
        var assignPositionFk = Field(Guid.NewGuid(), "position_id",
            "Должности Id", 2, pk: true, main: false, required: true, unique: false,
            fk: true, compPk: true, compFk: false);

        // Назначения: составной PK из трёх FK; первые два ссылаются на составной PK распределения.
        var linkUnitFk = Field(Guid.NewGuid(), "org_unit_id",
            "Организационная единица Id", 1, pk: true, main: false, required: true, unique: false,
            fk: true, compPk: true, compFk: true, compFkDataset: assignmentsDatasetId, compFkField: assignUnitFk.Id);
        // compFkField holds the Id of the matching distribution field, so assignUnitFk and
        // assignPositionFk must be built before these link fields.
        var linkPositionFk = Field(Guid.NewGuid(), "position_id",
            "Должности Id", 2, pk: true, main: false, required: true, unique: false,
            fk: true, compPk: true, compFk: true, compFkDataset: assignmentsDatasetId, compFkField: assignPositionFk.Id);
        // Unlike the two fields above, this one is not part of a composite foreign key; it reaches
        // employees through the single-column relation declared last.
        var linkEmployeeFk = Field(Guid.NewGuid(), "employee_id",
            "Сотрудники Id", 3, pk: true, main: false, required: true, unique: false,
            fk: true, compPk: true, compFk: false);

        // ── Таблицы ──
        var datasets = new DataSetCreateModelDto[]
        {
            new(unitsDatasetId, "Организационная единица", null, 1, false, true,
                [unitIdField, unitNameField, unitParentField], [], false),
            new(positionsDatasetId, "Должности", null, 2, false, true,
                [positionIdField, positionNameField], [], false),
            new(employeesDatasetId, "Сотрудники", null, 3, false, true,
                [employeeIdField, employeeNameField], [], false),
            new(assignmentsDatasetId, "Распределение должностей",
                null, 4, true, true,
                [assignUnitFk, assignPositionFk], [], false),
            new(linksDatasetId, "Назначение на должность", null, 5, true, true,
                [linkUnitFk, linkPositionFk, linkEmployeeFk], [], false),
        };

        // ── Связи (4) ──
        var relations = new RelationshipStructureDto[]
        {
            // Оргединицы: иерархия parent-child по parent_id.
            new(Guid.NewGuid(), unitsDatasetId, new List<DataSetFieldDto> { unitIdField },
                unitsDatasetId, new List<DataSetFieldDto> { unitParentField },
                ModelRelationshipType.OneToMany, DataSetType.OrgStructure),
            // Оргединицы ↔ должности через таблицу распределения.
            new(Guid.NewGuid(), assignmentsDatasetId,
                new List<DataSetFieldDto> { assignUnitFk }, new List<DataSetFieldDto> { assignPositionFk },
                unitsDatasetId, new List<DataSetFieldDto> { unitIdField },
                positionsDatasetId, new List<DataSetFieldDto> { positionIdField },
                ModelRelationshipType.ManyToMany, DataSetType.OrgStructure),
            // Распределение → назначения по составному ключу (org_unit_id, position_id).
            new(Guid.NewGuid(), assignmentsDatasetId,
                new List<DataSetFieldDto> { assignUnitFk, assignPositionFk },
                linksDatasetId,
                new List<DataSetFieldDto> { linkUnitFk, linkPositionFk },
                ModelRelationshipType.OneToMany, DataSetType.OrgStructure),
            // Сотрудники → назначения по employee_id.
            new(Guid.NewGuid(), employeesDatasetId, new List<DataSetFieldDto> { employeeIdField },
                linksDatasetId, new List<DataSetFieldDto> { linkEmployeeFk },
                ModelRelationshipType.OneToMany, DataSetType.OrgStructure),
        };

        // The skeleton carries only structure; the rows travel separately in the inserts list
        // built below.
        var template = new CreateSkeletonDto
        {
            Datasets = datasets,
            Relations = relations,
            OrgStructureTemplate = OrgStructureTemplate.FlexiblePattern,
        };

        // ── Строки (через регулярный InsertRowsAsync; ключи — alias столбцов) ──
        var unitsRows = org.OrgUnits.Select(unit => new Dictionary<string, object?>
            {
                ["Id"] = unit.Id,
                ["Наименование"] = unit.Name,
                ["Id Родителя"] = unit.ParentId ?? (object)DBNull.Value,
            }).ToList();

        var positionsRows = org.Positions.Select(position => new Dictionary<string, object?>
            {
                ["Id"] = position.Id,
                ["Наименование"] = position.Name,
            }).ToList();

        // The keys in each row dictionary must equal the aliases given to the fields above,
        // because rows are matched to columns by alias rather than by name.
        var employeesRows = org.Employees.Select(employee => new Dictionary<string, object?>
            {
                ["Id"] = employee.Id,
                ["ФИО"] = employee.FullName,
            }).ToList();

        // Распределение: composite PK = (unit, position) → distinct-пары, иначе дубликат по PK падает.
        var assignmentPairs = org.Assignments
            .Select(a => (a.OrgUnitId, a.PositionId))
            .Distinct()
            .Select(pair => new Dictionary<string, object?>
            {
                ["Организационная единица Id"] = pair.OrgUnitId,
                ["Должности Id"] = pair.PositionId,
            }).ToList();

        // Every assignment yields one link row, while the distribution rows above keep only
        // distinct pairs. For example, assignments (U1,P1,E1) and (U1,P1,E2) give two link rows
        // but a single distribution row (U1,P1).
        var linksRows = org.Assignments.Select(a => new Dictionary<string, object?>
        {
            ["Организационная единица Id"] = a.OrgUnitId,
            ["Должности Id"] = a.PositionId,
            ["Сотрудники Id"] = a.EmployeeId,
        }).ToList();

        // The seeder inserts these sets one after another in this order. Units, positions and
        // employees therefore land before the distribution table, and the distribution table lands
        // before the links that reference its composite key.
        var inserts = new List<OrgStructureInsert>
        {
            new(unitsDatasetId, unitsRows),
            new(positionsDatasetId, positionsRows),
            new(employeesDatasetId, employeesRows),
            new(assignmentsDatasetId, assignmentPairs),
            new(linksDatasetId, linksRows),
        };

        // The plan pairs the skeleton with its inserts. The dataset Ids in the inserts are the
        // same ones used in the skeleton, so the plan is only meaningful as a whole.
        return new OrgStructureSeedPlan(template, inserts);
    }

    /// <summary>
    /// Builds one schema field. Every field is typed text and marked as a template field. With no
    /// flags passed, it yields a required, non-unique, non-key field. The composite-FK target Ids
    /// stay null unless compFkDataset and compFkField are given.
    /// </summary>
    private static DataSetFieldDto Field(
        Guid id,
        string name,
        string? alias,
        int order,
        bool pk = false,
        bool main = false,
        bool required = true,
        bool unique = false,
        bool fk = false,
        bool compPk = false,
        bool compFk = false,
        Guid? compFkDataset = null,
        Guid? compFkField = null)
    {
        // alias is declared nullable but is passed with ! into Alias. Every call in Build supplies
        // a non-null alias.
        return new DataSetFieldDto(
            Id: id,
            Name: name,
            Alias: alias!,
            DataType: "text",
            IsRequired: required,
            IsUnique: unique,
            IsPrimaryKey: pk,
            DefaultValue: null!,
            IsMain: main,
            DisplayOrder: order,
            IsForeignKey: fk,
            IsPartOfCompositeForeignKey: compFk,
            IsPartOfCompositePrimaryKey: compPk,
            IsTemplateField: true,
            AllowedValues: null!,
            DatasetIdForCompositeForeignKey: compFkDataset,
            FieldIdForCompositeForeignKey: compFkField,
            null,
            null,
            null,
            null,
            true,
            null);
    }
}
