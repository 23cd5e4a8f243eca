/*
 * Builds and runs a recursive SQL query over an organisational-structure data set, then supplies
 * the helpers it and sibling code use. The query starts from the rows whose primary key is in the
 * given values and climbs through foreign keys to their ancestors. It then adds the rows whose
 * foreign key points into that path and projects each row through BuildSelectFieldsWithSubQuery as
 * sanitized "DataSet.Field" columns plus EXISTS flags. The flags tell whether a row has children
 * in its own table or in the next hierarchical data set. Both methods call SetSchemaName before
 * GetTableNameWithSchema, because table names resolve against that shared schema.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using Mapster;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using NReco.Csv;
using Npgsql;
using WelveLia.Application;
using WelveLia.Application.DTOs.OrgStruct;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Extensions.OrgStructure;
using WelveLia.Application.Enums.DataSet;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Helpers;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.DataSets;
using WelveLia.Application.Interfaces.ProcessModeling.Map;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Domain.Common.Attributes;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Common.Extensions;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Map.Projections;
using WelveLia.Domain.ProcessModeling.Entities.OHS;
using WelveLia.Infrastructure.Persistence.Builders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.ActionsQueryBuilders;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Context;
using WelveLia.Infrastructure.Persistence.Builders.SqlBuilders.Functions;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Helpers;
using WelveLia.Projections.Models;
using WelveLia.Projections.Models.Properties;
using SkiaSharp;

namespace WelveLia.Services.TableManagement;

public partial class TableManagementService : ITableManagementService
{
    private async Task<IEnumerable<Dictionary<string, object>>> BuildRecursiveExpandQueryFromBottom(
        DataSet dataSet, List<string> value, OrganizationalStructure organizationalStructure, CancellationToken cToken)
    {
        // This must run before any GetTableNameWithSchema call, because table names are resolved
        // against the schema set here: an org structure's.
        SetSchemaName(DataSetType.OrgStructure);

        // First throws if the data set has no primary-key or no foreign-key field, so the
        // recursion needs both to exist and takes the first of each.
        var primaryKey = dataSet.Fields.First(v => v.IsPrimaryKey);
        var foreignKey = dataSet.Fields.First(v => v.IsForeignKey);

        // Each CTE member gets its own QueryContext so that alias registrations do not collide
        // between the separately built SELECTs.
        var queryContext = new QueryContext(_dialect);
        var recursiveContext = new QueryContext(_dialect);
        var mainContext = new QueryContext(_dialect);
        var pathWithChildrenContext = new QueryContext(_dialect);
        var resultContext = new QueryContext(_dialect);

        var notDeletedAliasName = GetTableNameWithSchema(dataSet.Id);
        var notDeletedAlias = queryContext.RegisterTableAlias(notDeletedAliasName, "child");
        var recursiveAlias = queryContext.RegisterTableAlias("recursive", "recursiveAlias");

        var recursiveAliasPathWithChildren =
            recursiveContext.RegisterTableAlias("recursive", "recursiveAliasPathWithChildren");

        var notDeletedAliasPathWithChildren =
            recursiveContext.RegisterTableAlias(notDeletedAliasName, "recursiveAliasPathWithChildren");

        var notDeletedAliasPathWithChildrenDoubleQuoted = recursiveContext.RegisterTableAlias(notDeletedAliasName);
        var resultAlias = resultContext.RegisterTableAlias(notDeletedAliasName, recursiveAlias);
        var mainAlias = mainContext.RegisterTableAlias(notDeletedAliasName, "parent");

        // A data set with no next hierarchical data set ends the call with a localized
        // NotFoundException before any SQL is built.
        var targetDataSet = organizationalStructure.GetNextHierarchicalDataSet(dataSet) ??
                            throw new NotFoundException(_localizer["DataSetNotFound", dataSet.Name]);
        // Only the first link of the shortest path is used; it decides which side of the
        // relationship supplies the table for the HasChildren check.
        var shortestPaths = organizationalStructure.FindShortestPathWithDetails(dataSet.Id, targetDataSet.Id);
        var firstLink = shortestPaths.First();

        // for join
        var joinDataSet = firstLink.Direction == Direction.Child
            ? firstLink.Relationship.ChildDataSet
            : firstLink.Relationship.ParentDataSet;
        // With no join specifications, BuildSelectFieldsWithSubQuery projects the base data set's
        // own fields unless that data set is an additional table.
        var joinSpecifications = Array.Empty<JoinSpecification>();

        // The first entry has the base data set itself, so its EXISTS tests outer primary key
        // against inner foreign key and becomes HasSelfReferenceChildren. The second entry tests
        // the relationship's first child field against the primary key and becomes HasChildren.
        var firstQuerySubQuerySpecification = new[]
        {
            new SubQuerySpecification
            {
                DataSet = dataSet,
                JoinSpecifications = Array.Empty<JoinSpecification>(),
                Fields =
                [
                    new JoinFieldSpecification(primaryKey, foreignKey)
                ]
            },
            new SubQuerySpecification
            {
                DataSet = joinDataSet,
                JoinSpecifications = Array.Empty<JoinSpecification>(),
                Fields =
                [
                    new JoinFieldSpecification(firstLink.Relationship.ChildFields.First(), primaryKey)
                ]
            }
        };
        // The select list is built in resultContext, the same context the "result" CTE uses, so
        // its aliases match that query.
        var firstSelectFields = BuildSelectFieldsWithSubQuery(
            resultContext,
            dataSet,
            joinSpecifications,
            firstQuerySubQuerySpecification,
            organizationalStructure,
            DataSetType.OrgStructure
        );

        // Строим рекурсивный запрос
        var builder = new WithRecursiveQueryBuilder(_dialect, queryContext)
            .WithCteName("recursive")
            .AddCteQuery("pathWithChildren",
                // first
                new SelectQueryBuilder(_dialect, recursiveContext)
                    .Select(BuildSelectFields(dataSet, [], recursiveContext, false).ToArray())
                    .WithTableName("recursive", recursiveAliasPathWithChildren),
                // second
                new SelectQueryBuilder(_dialect, pathWithChildrenContext)
                    .WithTableName(notDeletedAliasName, notDeletedAliasPathWithChildrenDoubleQuoted)
                    .Select(BuildSelectFields(dataSet, [], pathWithChildrenContext, false).ToArray())
                    .WhereWithOutValue(
                        _dialect.QuoteIdentifier(notDeletedAliasPathWithChildrenDoubleQuoted) + "." +
                        _dialect.QuoteIdentifier(foreignKey.Name),
                        FilterOperator.In,
                        $"({new SelectQueryBuilder(_dialect) 
                            .WithTableName("recursive", "inAlias")
                            .Select([_dialect.QuoteIdentifier("inAlias") + "." + _dialect.QuoteIdentifier(primaryKey.Name)])
                            .Build()})"
                        
                    )
            )
            .AddCteQuery("result",
                new SelectQueryBuilder(_dialect, resultContext)
                    .Select(firstSelectFields.ToArray())
                    .WithTableName("pathWithChildren", resultAlias)
            );

        // --- Anchor Member ---
        builder.AnchorQuery
            .WithTableName(notDeletedAliasName, notDeletedAlias)
            .Select(BuildSelectFields(dataSet, [], queryContext, false).ToArray())
            .WhereMultiplyValues(
                _dialect.TryQuoteIdentifier(notDeletedAlias) + "." + _dialect.QuoteIdentifier(primaryKey.Name),
                FilterOperator.In,
                value.Select(v => ConvertValue(primaryKey, v)).ToArray()
            );

        // --- Recursive Member ---
        builder.RecursiveQuery
            .Select(BuildSelectFields(dataSet, [], mainContext, false).ToArray())
            .WithTableName(notDeletedAliasName, mainAlias)
            .Join(JoinTypes.Inner, "recursive", recursiveAlias,
                $"{_dialect.QuoteIdentifier(recursiveAlias)}.{_dialect.QuoteIdentifier(foreignKey.Name)} = {_dialect.QuoteIdentifier(mainAlias)}.{_dialect.QuoteIdentifier(primaryKey.Name)}");

        // --- End Sample Query ---
        builder.EndSampleQuery
            .Select("DISTINCT *")
            .OrderBy(_dialect.QuoteIdentifier(dataSet.Fields.First(v => v.IsMain).BuildField(false)), true)
            .WithTableName("result", "EndSample");

        // Only queryContext's parameters are passed, so every value bound by the anchor's IN
        // filter has to live in the context the recursive builder was created with.
        var sql = builder.Build();
        var result = await _sqlDatabaseService
            .ExecuteQueryAsync(sql, cToken, queryContext.GetParameters());

        // Rows come back as column-name dictionaries. Their keys are the quoted "DataSet.Field"
        // aliases and the two EXISTS flags, with duplicates removed by DISTINCT and ordered by the
        // main field.
        return result;
    }

    // Инъекционная версия
    private List<string> BuildSelectFieldsWithSubQuery(
        QueryContext queryContext,
        DataSet baseDataSet,
        IEnumerable<JoinSpecification> joinSpecifications,
        IEnumerable<SubQuerySpecification> subQuerySpecifications,
        OrganizationalStructure organizationalStructure,
        DataSetType dataSetType = DataSetType.Table)
    {
        // The schema is set again here because the default dataSetType is Table, and callers such
        // as the org-structure query pass their own type.
        SetSchemaName(dataSetType);

        var select = new List<string>();

        // The base table alias is registered in the caller's context; it qualifies projected
        // columns and the outer side of self-referencing EXISTS checks.
        var mainTableAlias = _dialect.TryQuoteIdentifier(
            queryContext.RegisterTableAlias(GetTableNameWithSchema(baseDataSet.Id))
        );

        // For an additional table, the projected columns come from the non-additional data set
        // among the join targets with the highest DisplayOrder, not from the base table.
        if (baseDataSet.IsAdditionalTable)
        {
            var ids = joinSpecifications.Select(v => v.JoinDataSetId).ToHashSet();
            var join = organizationalStructure.DataSets.Where(v => ids.Contains(v.Id) && !v.IsAdditionalTable)
                .MaxBy(v => v.DisplayOrder);
            var tableAlias =
                _dialect.TryQuoteIdentifier(queryContext.RegisterTableAlias(GetTableNameWithSchema(join.Id)));

            select.AddRange(
                join.Fields.Select(f =>
                {
                    // The alias combines sanitized data set and field names, so a field "Id" in
                    // data set "Staff" is exposed as the quoted alias built from "Staff" and "Id".
                    var refValue = _dialect.TryQuoteIdentifier(NamingHelper.SanitizeName(join.Name) + "." +
                                                               NamingHelper.SanitizeName(f.Name));
                    return $"{tableAlias}.{_dialect.TryQuoteIdentifier(f.Name)} AS {refValue}";
                })
            );
        }
        else
        {
            select.AddRange(
                baseDataSet.Fields
                    .Select(f =>
                    {
                        // Every field is qualified with the base table alias; only decimal fields
                        // are then wrapped in the trailing-zero trimming expression.
                        var rawSql = mainTableAlias + "." + _dialect.TryQuoteIdentifier(f.Name);

                        // TableStudio uses the JavaScript Number for decimal fields and
                        // stringifies them with dot as decimal separator — so 8.68450 becomes "8.6845"
                        // (R doesn't strip trailing zeros). Without this, Postgres numeric returns
                        // as text with full declared scale ("8.68450") and the populate script
                        // propagates that as a too-precise filter value. MS SQL `decimal` is
                        // excluded — the provider already returns a double there, and applying
                        // REPLACE on the result would clobber the type.
                        var sqlWithTrim = rawSql;
                        if (IsDecimalField(f))
                        {
                            sqlWithTrim = GetTrimTrailingZerosExpression(rawSql);
                        }

                        var refValue = _dialect.TryQuoteIdentifier(NamingHelper.SanitizeName(baseDataSet.Name) + "." +
                                                                   NamingHelper.SanitizeName(f.Name));
                        return sqlWithTrim + " AS " + refValue;
                    })
            );
        }

        // Подзапросы (LEFT JOIN / EXISTS ...)
        foreach (var sub in subQuerySpecifications)
        {
            var existFunction = new Exist(_dialect);
            // The inner context is created with the outer one as its parent, so the subquery gets
            // its own aliases while still sitting under the outer query.
            var innerContext = new QueryContext(_dialect, queryContext);
            var innerQuery = new SelectQueryBuilder(_dialect, innerContext);
            var external = sub.DataSet;
            var isBase = external.Id == baseDataSet.Id;
            var innerTableName = GetTableNameWithSchema(external.Id);
            var innerAlias = innerContext.RegisterTableAlias(innerTableName);
            // The inner query only needs to prove that a row exists, so it selects the constant 1
            // from the sub-query's table.
            innerQuery
                .Select("1")
                .WithTableName(innerTableName, innerAlias);

            foreach (var field in sub.Fields)
            {
                var baseTableName = GetTableNameWithSchema(field.BaseFieldName.DataSet.Id);
                var joinTableName = GetTableNameWithSchema(field.JoinFieldName.DataSet.Id);

                // When the sub-query targets the base data set, the base field is read from the
                // outer row and the join field from the inner alias, which correlates the EXISTS
                // with each outer row. Otherwise both aliases are looked up in the inner context
                // and registered there if missing.
                var baseAlias = !isBase
                    ? innerContext.GetTableAlias(baseTableName) ?? innerContext.RegisterTableAlias(baseTableName)
                    : mainTableAlias;
                var joinAlias = !isBase
                    ? innerContext.GetTableAlias(joinTableName) ?? innerContext.RegisterTableAlias(joinTableName)
                    : innerAlias;

                // Each field pair in the specification adds one equality condition between the two
                // qualified columns.
                innerQuery
                    .WhereWithOutValue(
                        _dialect.TryQuoteIdentifier(baseAlias) + "." +
                        _dialect.TryQuoteIdentifier(field.BaseFieldName.Name),
                        FilterOperator.Equal,
                        _dialect.TryQuoteIdentifier(joinAlias) + "." +
                        _dialect.TryQuoteIdentifier(field.JoinFieldName.Name)
                    );
            }

            // Each sub-query specification adds one EXISTS column, named HasSelfReferenceChildren
            // when it targets the base data set and HasChildren otherwise.
            select.Add(
                existFunction.WithExist(innerQuery, _dialect.QuoteIdentifier(isBase ? "HasSelfReferenceChildren" : "HasChildren")).Build()
            );
        }

        return select;
    }

    private static readonly int _pinnedIdsQueryChunk = 1000;

    /// <summary>
    /// Holds lookup tables keyed by map id, property template id, projection id and notation name.
    /// They are filled once and then read by TryResolveMapInfo for each dependency entry.
    /// </summary>
    private sealed class DependencyEnrichmentContext
    {
        public required Dictionary<Guid, AnalyticHierarchy> HierarchiesByMapId { get; init; }
        public required Dictionary<Guid, byte> LevelByMapId { get; init; }
        public required Dictionary<Guid, string> IdentifierByMapId { get; init; }
        public required Dictionary<Guid, string> AutoIdentifierByMapId { get; init; }
        public required Dictionary<int, PropertyTemplate> PropertyTemplatesById { get; init; }
        public required Dictionary<Guid, MapProjection> MapProjectionsById { get; init; }
        public required Dictionary<string, NotationElement> NotationElementsByName { get; init; }

        // Resolves a property value's owning map into the legacy hierarchy metadata,
        // shared by every dependency-list shape. Returns false if the dependency's map
        // is no longer in the cached hierarchies.
        public bool TryResolveMapInfo(AnalyticEffectivePropertyValue propertyValue, out MapInfo info)
        {
            info = default;
            // When the map is missing, info stays at its default value and callers must check the
            // returned bool before using it.
            if (!HierarchiesByMapId.TryGetValue(propertyValue.MapId, out var hierarchy)) return false;

            // The first GUID in the hierarchy path is taken as the space id; First throws if the
            // path yields no GUIDs.
            var spaceId = hierarchy.Path.SplitIntoGuid().First();
            var processNumber = TreeQueryService.ComputeProcessNumber(
                hierarchy.Path, hierarchy.Level, LevelByMapId, IdentifierByMapId, AutoIdentifierByMapId);

            string? nodeName = null;
            string? nodeTypeRaw = null;
            // The node label comes from the projection node whose Id equals the property value's
            // ElementId; a null Nodes list or no match leaves the name and type unset.
            if (MapProjectionsById.TryGetValue(propertyValue.MapId, out var mapProjection))
            {
                var match = mapProjection.Nodes?.FirstOrDefault(n => n.Id == propertyValue.ElementId);
                if (match is not null)
                {
                    nodeName = match.Data?.Label;
                    nodeTypeRaw = match.Type;
                }
            }

            // A blank label falls back to the notation element's DisplayName looked up by the
            // node's type. For example, an empty label with type "task" uses the DisplayName
            // stored under "task".
            if (string.IsNullOrWhiteSpace(nodeName) && nodeTypeRaw != null &&
                NotationElementsByName.TryGetValue(nodeTypeRaw, out var notationElement))
            {
                nodeName = notationElement.DisplayName;
            }

            // When neither source yields a name, the element id's string form is used, so NodeName
            // is never null.
            info = new MapInfo
            {
                SpaceId = spaceId,
                ProcessName = hierarchy.Title,
                ProcessNumber = processNumber,
                NodeName = nodeName ?? propertyValue.ElementId.ToString()
            };
            return true;
        }
    }

    /// <summary>
    /// The members are public mutable fields, and being a record struct it compares by value.
    /// </summary>
    private record struct MapInfo
    {
        public Guid SpaceId;
        public string ProcessName;
        public string ProcessNumber;
        public string NodeName;
    }

    // Searches whether the val object is of type T, or if it is a JsonElement with appropriate value
    private bool IsValueOfType<T>(object val, ref FieldConversionScope scope)
    {
        // A direct type match wins; only JsonElement values get the looser checks below, and every
        // other value is rejected.
        if (val is T) return true;
        if (val is JsonElement jsonElement) return IsJsonElementOfType<T>(jsonElement, ref scope);

        return false;
    }

    private bool IsJsonElementOfType<T>(JsonElement jsonElement, ref FieldConversionScope scope)
    {
        try
        {
            var targetType = typeof(T);
            if (targetType == typeof(int))
            {
                // Numbers must fit Int32, so 5.0 or 3000000000 is rejected. A string is accepted
                // if int.TryParse succeeds under the current culture.
                return (jsonElement.ValueKind == JsonValueKind.Number && jsonElement.TryGetInt32(out _)) ||
                       (jsonElement.ValueKind == JsonValueKind.String && int.TryParse(jsonElement.GetString(), out _));
            }

            if (targetType == typeof(decimal))
            {
                // Commas in strings are turned into dots before invariant parsing, so "3,5" passes
                // as 3.5, while "1,234.5" becomes "1.234.5" and fails.
                return (jsonElement.ValueKind == JsonValueKind.Number && jsonElement.TryGetDecimal(out _)) ||
                       (jsonElement.ValueKind == JsonValueKind.String &&
                        decimal.TryParse(jsonElement.GetString()?.Replace(',', '.'), NumberStyles.Number,
                            CultureInfo.InvariantCulture, out _));
            }

            if (targetType == typeof(string))
            {
                // Only a JSON string counts as string; a JSON number such as 5 is rejected.
                return jsonElement.ValueKind == JsonValueKind.String;
            }

            if (targetType == typeof(bool))
            {
                // JSON true/false literals pass, as do strings bool.TryParse accepts, which
                // ignores case, so "TRUE" passes.
                return jsonElement.ValueKind == JsonValueKind.True ||
                       jsonElement.ValueKind == JsonValueKind.False ||
                       (jsonElement.ValueKind == JsonValueKind.String &&
                        bool.TryParse(jsonElement.GetString(), out _));
            }
        }
        catch (Exception ex)
        {
            // Any exception while reading the element is logged with the field name from the scope
            // and treated as a type mismatch.
            _logger.LogError(ex, "Error converting JsonElement for field {FieldName}", scope.field.Name);
            return false;
        }

        // Target types other than int, decimal, string and bool always report false.
        return false;
    }

    /// <summary>
    /// A null field is never pinned; the field must be a primary key that is also part of a
    /// composite primary key.
    /// </summary>
    internal static bool IsPinnedKeyField(DataSetField? field) =>
        field is not null && field.IsPrimaryKey && field.IsPartOfCompositePrimaryKey;

    /// <summary>
    /// True when any child relationship of the field has the target as its parent data set.
    /// </summary>
    internal static bool ReferencesDataSet(DataSetField field, DataSet target) =>
        field.ChildRelationships.Any(rel => rel.ParentDataSetId == target.Id);

    /// <summary>
    /// The null-forgiving operator rests on the first check returning false for a null field, so
    /// ReferencesDataSet only runs on a non-null field.
    /// </summary>
    internal static bool IsPinnedKeyField(DataSetField? field, DataSet target) =>
        IsPinnedKeyField(field) && ReferencesDataSet(field!, target);
}
