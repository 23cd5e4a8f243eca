/*
 * Looks up, for chosen nodes of a map projection on one branch, the data set row each node links
 * to, and turns that row into a main value plus one value per enabled property mapping.
 * ResolveAsync checks two caches held by the instance and passes only unseen nodes to
 * ResolveMissingAsync. ResolveMissingAsync reads the node links from the projection, loads the
 * mappings and the data sets with their fields in one query each, and fetches rows once per data
 * set through the table management service. BuildResolution and BuildValue then set each
 * property's state from what the row holds. Row columns are matched to fields by ResolveColumnKey.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.Application.Extensions.DataSet;
using WelveLia.Application.Interfaces.TableManagement;
using WelveLia.Application.Specifications.DataSet;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.DataSets;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Helpers;
using System.Data.Common;
using System.Globalization;

namespace WelveLia.Services.ProcessModeling.Map.ObjectSource;

public sealed class ObjectSourcePropertyResolver(
    PSDatabaseContext db,
    ITableManagementService tableManagementService,
    ILogger<ObjectSourcePropertyResolver> logger) : Interfaces.IObjectSourcePropertyResolver, IScopedService
{
    /// <summary>
    /// Resolutions per map and branch, keyed by node id; only nodes whose link and data set were
    /// found get an entry.
    /// </summary>
    private readonly Dictionary<(Guid MapId, Guid BranchId), Dictionary<Guid, ObjectInstanceResolution>> _cache = [];
    /// <summary>
    /// Marks nodes already attempted, including those that produced no entry, so a node absent from
    /// _cache is not queried again on later calls.
    /// </summary>
    private readonly HashSet<(Guid MapId, Guid BranchId, Guid NodeId)> _resolvedNodes = [];

    public async Task<IReadOnlyDictionary<Guid, ObjectInstanceResolution>> ResolveAsync(
        Guid mapId,
        Guid branchId,
        IReadOnlyCollection<Guid> nodeIds,
        CancellationToken cancellationToken = default)
    {
        // Returns early without creating a cache entry or touching the database.
        if (nodeIds.Count == 0)
        {
            return new Dictionary<Guid, ObjectInstanceResolution>();
        }

        // The inner dictionary is created on the first call for a map and branch pair and reused
        // after that.
        if (!_cache.TryGetValue((mapId, branchId), out var resolved))
        {
            resolved = _cache[(mapId, branchId)] = new();
        }

        // For example, if A was handled earlier and nodeIds is {A, B}, only B is resolved now.
        var missing = nodeIds.Where(nodeId => !_resolvedNodes.Contains((mapId, branchId, nodeId))).ToList();
        if (missing.Count > 0)
        {
            // Nodes are marked only after this await completes, so if row loading throws, they
            // stay unmarked and a later call retries them.
            await ResolveMissingAsync(mapId, branchId, missing, resolved, cancellationToken);
            foreach (var nodeId in missing)
            {
                _resolvedNodes.Add((mapId, branchId, nodeId));
            }
        }

        // Nodes with no link or no data set are left out of the result instead of being returned
        // as null.
        return nodeIds
            .Where(resolved.ContainsKey)
            .ToDictionary(nodeId => nodeId, nodeId => resolved[nodeId]);
    }

    private async Task ResolveMissingAsync(
        Guid mapId,
        Guid branchId,
        IReadOnlyCollection<Guid> nodeIds,
        Dictionary<Guid, ObjectInstanceResolution> resolved,
        CancellationToken cancellationToken)
    {
        var instances = await LoadInstanceLinksAsync(mapId, branchId, nodeIds, cancellationToken);
        // Without any linked node there is nothing to query.
        if (instances.Count == 0) return;

        var dataSetIds = instances.Select(instance => instance.DataSetId).Distinct().ToList();
        var mappingsByDataSetId = await LoadMappingsAsync(dataSetIds, cancellationToken);
        var dataSets = await LoadDataSetsAsync(dataSetIds, cancellationToken);

        foreach (var group in instances.GroupBy(instance => instance.DataSetId))
        {
            // A link to a data set that does not exist is skipped, so its nodes get no resolution.
            if (!dataSets.TryGetValue(group.Key, out var dataSet)) continue;

            var rowKeys = group.Select(instance => instance.RowKey).Distinct().ToList();
            // One query per data set covers all row keys its nodes ask for.
            var rows = await LoadRowsAsync(dataSet, rowKeys, cancellationToken);
            // A data set with no enabled mappings gets an empty list, which gives resolutions with
            // no property values.
            var mappings = mappingsByDataSetId.GetValueOrDefault(group.Key, []);

            foreach (var instance in group)
            {
                resolved[instance.NodeId] = BuildResolution(instance, dataSet, rows, mappings);
            }
        }
    }

    private async Task<List<InstanceLink>> LoadInstanceLinksAsync(
        Guid mapId,
        Guid branchId,
        IReadOnlyCollection<Guid> nodeIds,
        CancellationToken cancellationToken)
    {
        // With no projection for this map and branch, no node can be linked.
        var map = await MapProjectionExtensions.GetByMapAndBranchAsync(
            db.MapProjections, mapId, branchId, cancellationToken);
        if (map is null) return [];

        var requested = nodeIds.ToHashSet();
        // Only requested nodes that carry both a data set id and a non-empty row key become links.
        return map.Nodes
            .Where(node => requested.Contains(node.Id) && node.Data.ObjectSourceDataSetId.HasValue
                           && !string.IsNullOrEmpty(node.Data.ObjectSourceRowKey))
            .Select(node => new InstanceLink(node.Id, node.Data.ObjectSourceDataSetId!.Value, node.Data.ObjectSourceRowKey!))
            .ToList();    
    }

    /// <summary>
    /// Flattens each object source's mappings and keeps only enabled ones, grouped by data set;
    /// data sets without any enabled mapping get no key.
    /// </summary>
    private async Task<Dictionary<Guid, List<PropertyMapping>>> LoadMappingsAsync(
        IReadOnlyCollection<Guid> dataSetIds,
        CancellationToken cancellationToken)
    => (await db.DataSetObjectSources
            .AsNoTracking()
            .Where(source => dataSetIds.Contains(source.DataSetId))
            .SelectMany(source => source.PropertyMappings,
                (source, mapping) => new
                {
                    source.DataSetId,
                    mapping.PropertyTemplateId,
                    mapping.DataSetFieldId,
                    mapping.IsEnabled
                })
            .Where(mapping => mapping.IsEnabled)
            .ToListAsync(cancellationToken))
        .GroupBy(mapping => mapping.DataSetId)
        .ToDictionary(group => group.Key, group => group
            .Select(mapping => new PropertyMapping(mapping.PropertyTemplateId, mapping.DataSetFieldId))
            .ToList());

    /// <summary>
    /// Fields are included because the key, main and mapped columns are all found through them.
    /// </summary>
    private async Task<Dictionary<Guid, DataSet>> LoadDataSetsAsync(
        IReadOnlyCollection<Guid> dataSetIds,
        CancellationToken cancellationToken)
    => await db.DataSets
        .AsNoTracking()
        .Include(dataSet => dataSet.Fields)
        .Where(dataSet => dataSetIds.Contains(dataSet.Id))
        .ToDictionaryAsync(dataSet => dataSet.Id, cancellationToken);

    private async Task<Dictionary<string, Dictionary<string, object?>>> LoadRowsAsync(
        DataSet dataSet,
        IReadOnlyCollection<string> rowKeys,
        CancellationToken cancellationToken)
    {
        // The first primary key field is used; without one every node of this data set ends up
        // RowMissing.
        var keyField = dataSet.Fields.FirstOrDefault(field => field.IsPrimaryKey);
        if (keyField is null || rowKeys.Count == 0)
        {
            return [];
        }

        // For integer keys, any key the service cannot convert is dropped, so its node ends up
        // RowMissing.
        var isIntegerKey = keyField.DataType.Equals("integer", StringComparison.OrdinalIgnoreCase);
        var keys = rowKeys
            .Where(key => !isIntegerKey || tableManagementService.CanConvertValue(keyField, key))
            .ToDictionary(key => key, key => isIntegerKey ? (object?)tableManagementService.ConvertValue(keyField, key) : key);
        if (keys.Count == 0)
        {
            return [];
        }

        // The filter gets the original text keys; the converted values are used only to match rows
        // below.
        var filter = new FilterSpecification
        {
            DataSetId = dataSet.Id,
            FieldName = keyField.Name,
            Operator = FilterOperator.In,
            Value = keys.Keys.Cast<object>().ToArray()
        };

        try
        {
            // Page 1 with a size equal to the number of requested keys; the data set counts as
            // OrgStructure when it has an OrgStructureId and as Catalog otherwise.
            var rows = (await tableManagementService.GetDataAsync(
                    dataSet.Id,
                    [],
                    [],
                    [filter],
                    new PaginationSpecification { PageNumber = 1, PageSize = rowKeys.Count },
                    dataSet.OrgStructureId is null
                        ? Domain.Common.Enums.DataSetType.Catalog
                        : Domain.Common.Enums.DataSetType.OrgStructure,
                    [],
                    cancellationToken))
                .ToList();

            // The key column name is taken from the first returned row's keys.
            var keyColumn = ResolveColumnKey(rows, dataSet, keyField);
            // Rows with an empty key are dropped, and for a duplicate key the first row wins.
            var rowsByKey = rows
                .Where(row => !string.IsNullOrEmpty(ReadValue(row, keyColumn)))
                .GroupBy(row => ReadValue(row, keyColumn))
                .ToDictionary(group => group.Key, group => group.First());

            if (!isIntegerKey)
            {
                return rowsByKey;
            }

            // The converted key is turned back into text to find its row, and the row is stored
            // under the requested key; if "007" converts to 7, the row read as "7" is stored under
            // "007", which is what BuildResolution looks up.
            var typedRowsByKey = new Dictionary<string, Dictionary<string, object?>>();
            foreach (var (key, typedKey) in keys)
            {
                var textualKey = Convert.ToString(typedKey, CultureInfo.CurrentCulture);
                if (textualKey is not null && rowsByKey.TryGetValue(textualKey, out var row))
                {
                    typedRowsByKey.Add(key, row);
                }
            }

            return typedRowsByKey;
        }
        catch (DbException exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(
                exception,
                "Object instance values are unavailable for data set {DataSetId}",
                dataSet.Id);
            throw;
        }
    }

    private static ObjectInstanceResolution BuildResolution(
        InstanceLink instance,
        DataSet dataSet,
        IReadOnlyDictionary<string, Dictionary<string, object?>> rowsByKey,
        IReadOnlyCollection<PropertyMapping> mappings)
    {
        // The first field flagged IsMain supplies the display value.
        var mainField = dataSet.Fields.FirstOrDefault(field => field.IsMain);
        // No matching row sets the unavailable flag, and every mapped property is marked
        // RowMissing.
        if (!rowsByKey.TryGetValue(instance.RowKey, out var row))
        {
            // The unavailable flag is true and the main value is null.
            return new(
                instance.NodeId,
                instance.DataSetId,
                instance.RowKey,
                null,
                true,
                [..mappings.Select(mapping => new ObjectInstancePropertyValue(
                    mapping.PropertyTemplateId,
                    null,
                    Domain.ProcessModeling.Enums.ObjectInstanceValueState.RowMissing))]);
        }

        // The main value is the row's raw text, without the type formatting used for mapped
        // properties.
        var mainValue = mainField is null
            ? null
            : ReadValue(row, ResolveColumnKey([row], dataSet, mainField));
        var values = mappings
            .Select(mapping => BuildValue(mapping, dataSet, row))
            .ToList();

        return new(instance.NodeId, instance.DataSetId, instance.RowKey, mainValue, false, values);
    }

    private static ObjectInstancePropertyValue BuildValue(
        PropertyMapping mapping,
        DataSet dataSet,
        Dictionary<string, object?> row)
    {
        // A mapping with no field id, or with an id that matches no field of this data set,
        // becomes ColumnMissing.
        var field = mapping.DataSetFieldId is null
            ? null
            : dataSet.Fields.FirstOrDefault(item => item.Id == mapping.DataSetFieldId.Value);

        if (field is null)
        {
            return new(
                mapping.PropertyTemplateId,
                null,
                Domain.ProcessModeling.Enums.ObjectInstanceValueState.ColumnMissing);
        }

        // A column absent from the row gives an empty string and so Empty.
        var value = row.TryGetValue(ResolveColumnKey([row], dataSet, field), out var raw)
            ? FormatPropertyValue(raw, field.DataType)
            : string.Empty;
        // Empty text, whether from a null, DBNull or missing column, gives Empty; anything else
        // gives Resolved.
        return new(
            mapping.PropertyTemplateId,
            value,
            string.IsNullOrEmpty(value)
                ? Domain.ProcessModeling.Enums.ObjectInstanceValueState.Empty
                : Domain.ProcessModeling.Enums.ObjectInstanceValueState.Resolved);
    }

    /// <summary>
    /// A missing column and a null value both read as an empty string.
    /// </summary>
    private static string ReadValue(IReadOnlyDictionary<string, object?> row, string column)
    => row.TryGetValue(column, out var value) ? value?.ToString() ?? string.Empty : string.Empty;

    private static string FormatPropertyValue(object? raw, string dataType)
    {
        // Values already typed are formatted without the declared type; for example double 1.5
        // gives "1.5" in any culture and true gives "true".
        switch (raw)
        {
            case null or DBNull:
                return string.Empty;
            case bool flag:
                return flag ? "true" : "false";
            case decimal or double or float or int or long or short:
                return Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        // Other values are normalised by the declared type: "decimal" with "1,5" becomes "1.5",
        // "boolean" with "True" becomes "true", and text that does not parse is returned
        // unchanged.
        var value = raw.ToString() ?? string.Empty;
        return dataType.ToLowerInvariant() switch
        {
            "boolean" when bool.TryParse(value, out var flag) => flag ? "true" : "false",
            "decimal" or "integer" when decimal.TryParse(
                value.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var number) => number.ToString(CultureInfo.InvariantCulture),
            _ => value
        };
    }

    /// <summary>
    /// Picks the longest key of the first row that is a prefix of the field's sanitised name; for a
    /// name "ab_c" and row keys "ab" and "ab_c" it returns "ab_c". With no rows or no matching key
    /// the sanitised name itself is returned.
    /// </summary>
    private static string ResolveColumnKey(IReadOnlyList<Dictionary<string, object?>> rows, DataSet dataSet, DataSetField field)
    {
        var fullName = field.SanitizeDataSetField(dataSet.Name).Name;
        return rows.FirstOrDefault()?.Keys
            .Where(key => fullName.StartsWith(key, StringComparison.Ordinal))
            .MaxBy(key => key.Length)
            ?? fullName;
    }

    /// <summary>
    /// One node's link to a data set row, taken from the map projection.
    /// </summary>
    private sealed record InstanceLink(Guid NodeId, Guid DataSetId, string RowKey);
    /// <summary>
    /// An enabled mapping from a property template to a data set field; a null field id becomes
    /// ColumnMissing.
    /// </summary>
    private sealed record PropertyMapping(int PropertyTemplateId, Guid? DataSetFieldId);
}
