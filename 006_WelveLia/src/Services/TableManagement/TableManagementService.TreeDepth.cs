/*
 * Computes how far organizational-structure trees expand and how deep they can go, for the simple
 * and flexible templates. ExpandTreeToDepthAsync keeps only the data sets named in the expand
 * helper and walks them in DisplayOrder. For each one it either runs a bottom-up query or hands
 * off, by template, to ExpandSimpleTree or ExpandFlexibleTree, collecting one DTO per handled data
 * set. The two depth methods build a recursive SQL query over organizational units, left-join
 * positions and assignments, and return the largest level as the report column count. Every public
 * method calls SetSchemaName with DataSetType.OrgStructure before any table name is built with
 * GetTableNameWithSchema.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Data;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.Extensions.OrgStructure;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Services.TableManagement
{
    public partial class TableManagementService : ITableManagementService
    {
        /// <summary>
        /// Returns entries in the DisplayOrder of the selected data sets. A data set that is not
        /// self-related adds an entry only when the template is SimplePattern or FlexiblePattern,
        /// so for any other template value it contributes nothing. An empty key set in expandHelper
        /// gives an empty result.
        /// </summary>
        public async Task<IEnumerable<ExpandTreeToDepthDto>> ExpandTreeToDepthAsync(
            OrganizationalStructure organizationalStructure,
            ExpandTreeHelper expandHelper,
            CancellationToken cToken
        )
        {
            SetSchemaName(DataSetType.OrgStructure);

            List<ExpandTreeToDepthDto> result = [];

            // Выбираем только те таблицы, которые были переданы в expandHelper, и сортируем по DisplayOrder
            var dataSets = organizationalStructure.DataSets
                .Where(v => expandHelper.Keys.ContainsKey(v.Id))
                .OrderBy(v => v.DisplayOrder)
                .ToArray();

            // The index is passed to the simple and flexible helpers together with the whole
            // ordered array, so they know where the current data set sits among the others being
            // expanded.
            for (int index = 0; index < dataSets.Length; index++)
            {
                // The check below needs a self-referencing entry in both relationship collections.
                // The data set must appear as its own parent in ParentRelationships and as its own
                // child in ChildRelationships; a match in only one of them takes the else branch.
                var dataSet = dataSets[index];

                // Проверяем, является ли DataSet одновременно верхним и нижним в этом OS
                bool isCrossOrganizationalDataSet = 
                    dataSet.ParentRelationships.FirstOrDefault(v => v.ParentDataSetId == dataSet.Id) != null &&
                    dataSet.ChildRelationships.FirstOrDefault(v => v.ChildDataSetId == dataSet.Id) != null;

                // Если DataSet нижний в этой OS, то запускаем расчёт вложенности с этой таблицы, а не с DataSet обработки
                if (isCrossOrganizationalDataSet)
                {
                    // The indexer cannot miss here, because the filter above kept only data sets
                    // whose Id is a key in expandHelper.Keys.
                    var requestDatas = expandHelper.Keys[dataSet.Id];

                    var bottonUpExpandResult = await BuildRecursiveExpandQueryFromBottom(
                        dataSet,
                        [.. requestDatas.Select(v => v.Value)],
                        organizationalStructure,
                        cToken
                        );

                    // Widened to the IEnumerable type that the ExpandTreeToDepthDto constructor
                    // receives.
                    IEnumerable<Dictionary<string, object>> expandResult = bottonUpExpandResult;

                    result.Add(new ExpandTreeToDepthDto(dataSet, expandResult));
                }
                else
                {
                    // Resolved once, before the template branch, and passed unchanged to whichever
                    // helper runs.
                    var nextHierarchicalDataset = organizationalStructure.GetNextHierarchicalDataSet(dataSet);

                    if (organizationalStructure.OrgStructureTemplate == OrgStructureTemplate.SimplePattern)
                    {
                        var simpleTreeResult = await ExpandSimpleTree(
                            organizationalStructure,
                            dataSets,
                            dataSet,
                            expandHelper,
                            nextHierarchicalDataset,
                            index,
                            cToken
                            );

                        result.Add(simpleTreeResult);
                    }

                    else if (organizationalStructure.OrgStructureTemplate == OrgStructureTemplate.FlexiblePattern)
                    {
                        var flexibleTreeResult = await ExpandFlexibleTree(
                            organizationalStructure,
                            dataSets,
                            dataSet,
                            expandHelper,
                            nextHierarchicalDataset,
                            index,
                            cToken
                            );
                            
                        result.Add(flexibleTreeResult);
                    }
                }
            }

            return result;
        }

        // Метод для рассчёта максимального уровня вложенности (кол-во столбцов в отчёте) в организационной структуре с FFS шаблоном
        public async Task<int> GetMaxFlexibleOrgStructTreeDepth(OrganizationalStructure structure, CancellationToken cancellationToken)
        {
            if (structure.OrgStructureTemplate is not OrgStructureTemplate.FlexiblePattern)
            {
                throw new InvalidOperationException("The method supports only flexible organizational structures.");
            }

            SetSchemaName(DataSetType.OrgStructure);

            // Обязателен DisplayOrder в этом сценарии, т.к. сортировка только по нему
            var dict = structure.DataSets
                .Where(set => set.DisplayOrder.HasValue)
                .ToDictionary(set => set.DisplayOrder!.Value, set => set);

            // Порядок наборов данных: 1 - «Организационные единицы», 2 - «Должности», 4 - «Распределение должностей», 5 - «Назначение на должность».
            var orgUnitsSet = dict[1];
            var positionsSet = dict[2];
            var posRelSet = dict[4];
            var empRelSet = dict[5];

            // Single throws unless the organizational units data set has exactly one primary key
            // field and exactly one foreign key field. The foreign key is the parent link the
            // recursion follows.
            var orgUnitIdField = orgUnitsSet.Fields.Single(field => field.IsPrimaryKey);
            var orgUnitParentIdField = orgUnitsSet.Fields.Single(field => field.IsForeignKey);

            // The distribution fields are told apart by the data set they reference, not by key
            // flags, so each of the two references must match exactly one field.
            var posRelOrgUnitIdField = posRelSet.Fields.Single(field => ReferencesDataSet(field, orgUnitsSet));
            var posRelPositionIdField = posRelSet.Fields.Single(field => ReferencesDataSet(field, positionsSet));

            // The assignment fields are the two parts of a composite foreign key pointing at the
            // distribution's unit and position fields. An assignment row therefore belongs to one
            // unit–position pair, not to a position alone.
            var empRelOrgUnitIdField = empRelSet.Fields.Single(field => field.IsPartOfCompositeForeignKey && field.FieldIdForCompositeForeignKey == posRelOrgUnitIdField.Id);
            var empRelPositionIdField = empRelSet.Fields.Single(field => field.IsPartOfCompositeForeignKey && field.FieldIdForCompositeForeignKey == posRelPositionIdField.Id);

            // The recursion starts at units with a null parent as level 1 and adds one per child
            // step. Each unit row then counts one extra level for a matching distribution row and
            // two if that pair also has an assignment. For example, root A (1) → B (2), where B
            // has a position with an assigned employee, gives 2 + 2 = 4. Coalesce returns 0 when
            // no root units exist.
            var sqlRequest = $"""
                with recursive org_units as (
                    select {Quote(orgUnitIdField)}, 1 as level
                    from {GetTableNameWithSchema(orgUnitsSet.Id)} -- Таблица 'Организационные единицы'
                    where {Quote(orgUnitParentIdField)} is null

                    union all

                    select child.{Quote(orgUnitIdField)}, parent.level + 1
                    from {GetTableNameWithSchema(orgUnitsSet.Id)} child -- Таблица 'Организационные единицы'
                    join org_units parent on parent.{Quote(orgUnitIdField)} = child.{Quote(orgUnitParentIdField)}
                )
                select coalesce(max(
                    case
                        when emp.{Quote(empRelPositionIdField)} is not null then ou.level + 2 -- Если нашли должность и сотрудника, то прибавляем 2 уровня
                        when pos.{Quote(posRelOrgUnitIdField)} is not null then ou.level + 1 -- Если нашли только должность, то прибавляем 1 уровень
                        else ou.level -- Если не нашли ни должности, ни сотрудника, то возвращаем вложенность орг. единицы
                    end
                ), 0)
                from org_units ou
                left join {GetTableNameWithSchema(posRelSet.Id)} pos on -- Таблица 'Распределение должностей'
                    pos.{Quote(posRelOrgUnitIdField)} = ou.{Quote(orgUnitIdField)}
                left join {GetTableNameWithSchema(empRelSet.Id)} emp on -- Таблица 'Назначение на должность'
                    emp.{Quote(empRelPositionIdField)} = pos.{Quote(posRelPositionIdField)} and
                    emp.{Quote(empRelOrgUnitIdField)} = pos.{Quote(posRelOrgUnitIdField)}
                """;

            // The query yields a single value, so a scalar call is enough; Convert.ToInt32 turns
            // whatever numeric type the driver returns into int.
            var result = await _sqlDatabaseService.ExecuteScalarAsync(sqlRequest, cancellationToken);

            return Convert.ToInt32(result);
        }

        // Метод для рассчёта максимального уровня вложенности (кол-во столбцов в отчёте) в организационной структуре с SFS шаблоном
        public async Task<int> GetMaxSimpleOrgStructTreeDepth(OrganizationalStructure structure, CancellationToken cancellationToken)
        {
            // Same guard as the flexible variant, so each depth query runs only against the table
            // layout its joins assume.
            if (structure.OrgStructureTemplate is not OrgStructureTemplate.SimplePattern)
            {
                throw new InvalidOperationException("The method supports only simple organizational structures.");
            }

            // Must run before the GetTableNameWithSchema calls inside the SQL text below, which
            // are evaluated when the string is built.
            SetSchemaName(DataSetType.OrgStructure);

            // Обязателен DisplayOrder в этом сценарии, т.к. сортировка только по нему
            var dict = structure.DataSets
                .Where(set => set.DisplayOrder.HasValue)
                .ToDictionary(set => set.DisplayOrder!.Value, set => set);

            // 1 - «Организационные единицы»
            var orgUnitsStructureSet = dict[1];
            // 2 - «Должности»
            var positionsStructureSet = dict[2];
            // 3 - «Сотрудники»
            var employeesStructureSet = dict[3];

            // Поле, связанное с таблицей «Организационные единицы», указывающее на значение ключевого поля
            var orgStructureUnitsKeyField = orgUnitsStructureSet.Fields.Single(field => field.IsPrimaryKey);
            // поле, связанное с таблицей «Организационные единицы», указывающее на значение родительского ключевого столбца
            var orgStructureUnitsParentKeyField = orgUnitsStructureSet.Fields.Single(field => field.IsForeignKey);
            // Поле, связанное с таблицей «Должности», содержащее значения, используемые для указания на ключевое значение столбца
            var positionsSetPrimaryKeyField = positionsStructureSet.Fields.Single(field => field.IsPrimaryKey);
            // Поле, связанное с таблицей «Должности», содержащее значения, используемые для указания на ключевое значение столбца «Организационные единицы»
            var positionsSetOrghStructureKeyField = positionsStructureSet.Fields.Single(field => field.IsForeignKey);
            // Поле, связанное с таблицей «Сотрудники», содержащее значения, используемые для указания на ключевое значение столбца «Должности»
            var employeesSetPositionKeyField = employeesStructureSet.Fields.Single(field => field.IsForeignKey);

            // Ключевой столбец из OrgUnits
            var keyColumn = Quote(orgStructureUnitsKeyField);
            // Столбец со значением родительского ключа из OrgUnits
            var parentKeyColumn = Quote(orgStructureUnitsParentKeyField);

            // Ключевой столбец в positions
            var posKeyColumn = Quote(positionsSetPrimaryKeyField);
            // Столбец в positions, который может преобразуется в orgKey aнализируемых орг единиц
            var orgRefPosColumn = Quote(positionsSetOrghStructureKeyField);
            // Столбец в employees, который может преобразуется в идентификатор связанной должности
            var posRefEmpColumn = Quote(employeesSetPositionKeyField);

            // Unlike the flexible query, positions point straight at a unit through one foreign
            // key, and employees point at a position's primary key. Both joins use a single
            // column. The level rule is the same: unit level, +1 with a position, +2 with an
            // employee on that position. For example, a root unit (1) holding a position with an
            // employee yields 3, and a level-3 unit with no positions yields 3 as well.
            string sqlRequest = $"""
                with recursive org_units as (
                    select {keyColumn}, 1 as level
                    from {GetTableNameWithSchema(orgUnitsStructureSet.Id)}
                    where {parentKeyColumn} is null

                    union all

                    select child.{keyColumn}, parent.level + 1
                    from {GetTableNameWithSchema(orgUnitsStructureSet.Id)} child
                    join org_units parent on parent.{keyColumn} = child.{parentKeyColumn}
                )
                select coalesce(max(
                    case
                        when emp.{posRefEmpColumn} is not null then ou.level + 2
                        when pos.{orgRefPosColumn} is not null then ou.level + 1
                        else ou.level
                    end
                ), 0)
                from org_units ou
                left join {GetTableNameWithSchema(positionsStructureSet.Id)} pos on
                    pos.{orgRefPosColumn} = ou.{keyColumn}
                left join {GetTableNameWithSchema(employeesStructureSet.Id)} emp on
                    emp.{posRefEmpColumn} = pos.{posKeyColumn}
                """;

            // Coalesce in the query keeps the scalar non-null even when the units table is empty,
            // so the conversion below returns 0 rather than depending on null handling.
            var result = await _sqlDatabaseService.ExecuteScalarAsync(sqlRequest, cancellationToken);

            return Convert.ToInt32(result);
        }
    }
}
