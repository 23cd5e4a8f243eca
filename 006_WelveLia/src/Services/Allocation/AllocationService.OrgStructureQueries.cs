/*
 * Builds raw SQL through a query context made from the organizational structure and runs it on the
 * database to answer allocation questions: which units fall under each key, which keys exist, what
 * children each parent has, and which employees sit under each key with their FTE. Several methods
 * build one query part per key, tagged with the key's position, and join the parts with UNION ALL
 * into one round trip. Returned rows are grouped by that position so results line up with input
 * order, and keys with no rows get empty results. FTE calculation sits on top of the employee
 * lookup, and validation failures throw BusinessValidationException with localized text.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Extensions;
using WelveLia.ViewModels.Allocation;

namespace WelveLia.Services.Allocation
{
    public partial class AllocationService : IAllocationService, IScopedService
    {
        /// <summary>
        /// Получить всех детей для заданных ключей и их рекурсивных детей.
        /// </summary>
        private async Task<Dictionary<LTree, HashSet<LTree>>> BuildWithChildOrgStructIds(OrganizationalStructure orgStructure,
            IReadOnlyCollection<AllocationKeyWithPath> keysWithPath,
            CancellationToken cancellationToken)
        {
            // 1. Словарь: путь ключа -> структуры, которые мы ищем.
            // Инициализируем его самой структурой из ключа: она всегда участник выборки.
            var pathsToSearch = keysWithPath.ToDictionary(k => k.Path, k => new HashSet<LTree>() { k.Path });

            // Отфильтровываем ключи, указывающие только на структуру, без сотрудника или позиции.
            // Если таких ключей нет, запрос к базе не нужен.
            var orgOnlyKeys = keysWithPath
                .Where(k => k.Value.IsOnlyOrgStructureId())
                .ToArray();

            // With no structure-only keys, each key maps to a set holding only its own path.
            if (orgOnlyKeys.IsEmpty())
            {
                return pathsToSearch;
            }

            var context = OhsEmployeeQueryContext.From(orgStructure, null);

            // Without a self reference in the context no descendant query is built, so the sets
            // stay as initialised.
            if (!context.HasSelfRef)
            {
                return pathsToSearch;
            }

            // 2. Получаем SQL-запрос всех потомков для организационных структур
            var orgStructureIds = orgOnlyKeys.Select(k => k.Value.OrgStructureId).ToArray();
            var sql = context.BuildAllDescendantsQuery(orgStructureIds);
            
            var allRows = await _db.Database
                .SqlQueryRaw<OrgUnitParentChildRow>(sql)
                .ToArrayAsync(cancellationToken);
            
            // Rows are indexed by parent; for example rows (P,A) and (P,B) give P -> [A, B]. This
            // lookup assumes ParentId has the same type as OrgStructureId.
            var childrenByOrgStructureId = allRows
                .GroupBy(r => r.ParentId)
                .ToDictionary(g => g.Key, g => g.Select(r => r.Id).ToArray());

            foreach (var keyWithPath in orgOnlyKeys)
            {
                if (childrenByOrgStructureId.TryGetValue(keyWithPath.Value.OrgStructureId, out var children))
                {
                    // The assignment replaces the set from step 1, so the key's own path stays
                    // only if a returned child maps back to it. Keys with no returned rows keep
                    // the single own path.
                    pathsToSearch[keyWithPath.Path] = [.. children.Select(context.BuildOrgUnitPath)];
                }
            }

            return pathsToSearch;
        }

        private async Task<IReadOnlyCollection<OrgStructureAvailableFteByKey>> CalculateAvailableFtes(
            OrganizationalStructure orgStructure,
            OrgStructureHierarchyKeyDto[] orgStructureKeys,
            AllocationSettingsDto settings,
            CancellationToken cancellationToken)
        {
            if (orgStructureKeys.IsEmpty())
            {
                return [];
            }

            // A zero coefficient makes every result zero, so each key gets 0 without touching the
            // database.
            if (settings.Coefficient == 0)
            {
                // Если множить не надо, то выдаём без запросов
                List<OrgStructureAvailableFteByKey> dtos = [];

                dtos.AddRange(orgStructureKeys.Select(k => new OrgStructureAvailableFteByKey(k, 0)));

                return dtos;
            }

            // When BaseFtePropertyFieldId is null, each employee is worth 1 before the coefficient
            // is applied.
            var employeesByOrgStructureKey = await GetEmployeesByOrgStructureKeys(orgStructure, orgStructureKeys, settings.BaseFtePropertyFieldId, cancellationToken);

            List<OrgStructureAvailableFteByKey> employeesByOrgStructuresDto = [];

            // Per key, employee values are multiplied by the coefficient and summed; employees
            // worth 1 and 0.5 with coefficient 0.8 give 1.2.
            employeesByOrgStructuresDto.AddRange(employeesByOrgStructureKey.Select(e =>
                new OrgStructureAvailableFteByKey(e.Keys, e.Employees.IsEmpty() ? 0 
                    : e.Employees.Sum(p => p.Value * settings.Coefficient))));

            return employeesByOrgStructuresDto;
        }

        private async Task EnsureOrgStructureKeysExist(OrganizationalStructure orgStructure,
          IReadOnlyCollection<OrgStructureHierarchyKeyDto> keys,
          CancellationToken cancellationToken)
        {
            if (keys.IsEmpty())
            {
                return;
            }

            var context = OhsEmployeeQueryContext.From(orgStructure, null);

            // Each key becomes a query part tagged with its index, so a returned Idx names the key
            // that was found.
            var sql = string.Join("\nUNION ALL\n", keys.Select((key, idx) =>
                context.BuildExistenceCheckQueryPart(key, idx)));

            var foundIndices = (await _db.Database
                .SqlQueryRaw<ExistenceRow>(sql)
                .Select(r => r.Idx)
                .ToHashSetAsync(cancellationToken));

            // The index from this Where overload matches the one passed to
            // BuildExistenceCheckQueryPart because both walk keys in the same order.
            var missingKeys = keys.Where((_, idx) => !foundIndices.Contains(idx)).ToArray();

            if (missingKeys.NotEmpty())
            {
                // All missing keys are reported at once, each on a tab-indented line, separated by
                // semicolons.
                throw new BusinessValidationException(_localizer["Allocation_InvalidOrgStructureKeysDetailed"] + "\n\t" + string.Join(";\n\t", missingKeys.Select(p => p.ToString())));
            }
        }

        private static void EnsureValidManualValue(IStringLocalizer localizer, IReadOnlyCollection<AllocationActionDto> actions, AllocationInputFormat inputFormat)
        {
            // A value fails when it is negative or, in LoadPercent format only, above 100; &&
            // binds tighter than ||, so 120 fails as a percentage but passes as a manual value.
            var hasInvalidBind = actions.OfType<AllocationBindMapDto>().Any(p => p.Value < 0
                || inputFormat == AllocationInputFormat.LoadPercent && p.Value > 100);

            var hasInvalidUpdate = actions.OfType<AllocationUpdateFteDto>().Any(p => p.Value < 0
                || inputFormat == AllocationInputFormat.LoadPercent && p.Value > 100);

            if (hasInvalidBind || hasInvalidUpdate)
            {
                var key = inputFormat == AllocationInputFormat.LoadPercent
                    ? "Allocation_InvalidLoadPercentValue"
                    : "Allocation_InvalidManualValue";

                throw new BusinessValidationException(localizer[key]);
            }
        }

        private async Task<Dictionary<Guid, byte>> GetMapsWithLevel(Guid[] mapIds, CancellationToken cancellationToken)
        {
            // Ids with no matching map are simply absent from the returned dictionary.
            var result = await _db.ProcessMaps
                .Where(m => mapIds.Contains(m.Id))
                .Select(m => new { m.Id, m.Level })
                .ToDictionaryAsync(m => m.Id, m => m.Level, cancellationToken);

            return result;
        }

        private async Task<IReadOnlyCollection<OrgStructureRelation>> GetOrgStructureChildrenByParents(OrganizationalStructure orgStructure,
            IReadOnlyCollection<OrgStructureRequestKeyDto> parents,
            CancellationToken cancellationToken)
        {
            if (parents.IsEmpty())
            {
                return [];
            }

            var context = OhsEmployeeQueryContext.From(orgStructure, null);

            // The array fixes the order so the index given to each query part can be used to pair
            // rows back to parents.
            var parentsList = parents.ToArray();
            var queryParts = parentsList
                .Select((parent, idx) => context.BuildChildrenQueryPart(parent, idx))
                .ToArray();

            // Parts that need a recursive CTE contribute a named clause; all of them go under a
            // single WITH RECURSIVE prefix, because the unioned statement can carry only one WITH.
            var cteClauses = queryParts.Where(p => p.CteName != null).Select(p => $"{p.CteName} AS (\n{p.CteBody}\n)");
            var withPrefix = cteClauses.Any() ? $"WITH RECURSIVE\n{string.Join(",\n", cteClauses)}\n" : "";
            var sql = withPrefix + string.Join("\nUNION ALL\n", queryParts.Select(p => p.SelectClause));

            var rows = (await _db.Database
                .SqlQueryRaw<ChildrenDataRow>(sql)
                .ToArrayAsync(cancellationToken));

            var byIdx = rows.GroupBy(r => r.Idx).ToDictionary(g => g.Key, g => g.ToArray());

            // Iterating every index rather than the grouped rows gives each parent a relation,
            // with an empty child array when no rows came back.
            return Enumerable.Range(0, parentsList.Length).Select(idx =>
            {
                var parent = parentsList[idx];
                OrgStructureHierarchyKeyDto[] children = byIdx.TryGetValue(idx, out var rows)
                    ? [..rows.Select(row => new OrgStructureHierarchyKeyDto(row.OrgStructureId, row.PositionId, row.EmployeeId))]
                    : [];
                return new OrgStructureRelation(parent, children);
            })
            .ToArray();
        }

        private async Task<IReadOnlyCollection<OrgRootEmployees>> GetEmployeesByOrgStructureKeys(OrganizationalStructure orgStructure, OrgStructureHierarchyKeyDto[] keys,
             Guid? baseFtePropertyFieldId = null,
            CancellationToken cancellationToken = default)
        {
            if (keys.IsEmpty())
            {
                return [];
            }

            // The employee dataset is picked by DisplayOrder 3; Single throws if there is none or
            // more than one.
            var employeeDataSet = orgStructure.DataSets.Single(p => p.DisplayOrder == 3);

            // A field id that is not in the employee dataset is a validation error; no id means no
            // field, and every employee counts as 1.
            DataSetField? employeeField = baseFtePropertyFieldId.HasValue
                ? employeeDataSet.Fields.FirstOrDefault(f => f.Id == baseFtePropertyFieldId.Value) 
                      ?? throw new BusinessValidationException(_localizer["Allocation_InvalidEmployeeFieldId"])
                : null;

            var context = OhsEmployeeQueryContext.From(orgStructure, employeeField);

            // Each part carries its key's index, which the query returns as Idx for grouping
            // below.
            EmployeeQueryPart[] queryParts = [.. keys.Select((keySet, idx) => context.BuildQueryPart(keySet, idx))];

            var cteClauses = queryParts.Where(p => p.CteName != null).Select(p => $"{p.CteName} AS (\n{p.CteBody}\n)");
            var withPrefix = cteClauses.Any() ? $"WITH RECURSIVE\n{string.Join(",\n", cteClauses)}\n" : "";
            var sql = withPrefix + string.Join("\nUNION ALL\n", queryParts.Select(p => p.SelectClause));

            var rows = (await _db.Database
                .SqlQueryRaw<EmployeeDataRow>(sql)
                .ToArrayAsync(cancellationToken));

            var byIdx = rows.GroupBy(r => r.Idx).ToDictionary(g => g.Key, g => g.ToArray());

            // Results follow the order of keys, one entry per key, so callers can pair them by
            // position.
            return Enumerable.Range(0, keys.Length).Select(idx =>
            {
                EmployeeEntry[] employees = byIdx.TryGetValue(idx, out var rows)
                    ? [..rows.Select(row => new EmployeeEntry(row.EmployeeId, ToDecimalValue(row.Value, employeeField)))]
                    : []; // Пустой массив: дерево существует, сотрудников нет

                return new OrgRootEmployees(keys[idx], employees);
            })
            .ToArray();
        }

        /// <summary>
        /// With a field, the raw text is parsed with invariant culture and NumberStyles.Any, so
        /// "0.75" gives 0.75 and unparseable text gives 0.
        /// </summary>
        private static decimal ToDecimalValue(string rawValue, DataSetField? field = null)
        {
            if (field != null)
            {
                if (!decimal.TryParse(rawValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var number))
                    return 0m;

                return number;
            }

            // По умолчанию у сотрудника +1 FTE
            return 1;
        }

        private async Task<IReadOnlyCollection<string>> GetRootOrgStructureIds(OrganizationalStructure orgStructure,
            CancellationToken cancellationToken)
        {
            var context = OhsEmployeeQueryContext.From(orgStructure, null);
            // The context supplies the whole query; the rows are reduced to their id strings.
            var sql = context.BuildRootOrgUnitIdsQuery();
            
            var rows = await _db.Database
                .SqlQueryRaw<OrgUnitIdRow>(sql)
                .ToArrayAsync(cancellationToken);

            return [.. rows.Select(r => r.Id)];
        }
    }
}
