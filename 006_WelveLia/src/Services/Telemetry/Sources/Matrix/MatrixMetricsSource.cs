/*
 * Writes JSON telemetry describing how each matrix's axes are configured. LoadMetrics loads
 * matrices with their additional properties, gathers the property template ids they reference
 * through MatrixPropertyAvailabilityService, resolves each id's data type in a single query, then
 * builds metrics per matrix keyed by matrix id. The row axis may be missing, but column and cell
 * must each name a template or a system property; one matrix lacking either throws and aborts the
 * whole export.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using WelveLia.Services.Telemetry.Sources.Matrix.Schema;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Matrix;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Telemetry;

namespace WelveLia.Services.Telemetry.Sources.Matrix;

/// <summary>
///     Provides telemetry metrics for matrices.
/// </summary>
internal sealed partial class MatrixMetricsSource(PSDatabaseContext databaseContext) : IAnalyticMetricsSource, IScopedService {
    private PSDatabaseContext psdb = databaseContext;

    private static readonly JsonSerializerOptions SerializerOptions = new() {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    public string Name => "matrix_metrics";
    public string Extension => ".json";

    public async ValueTask LoadMetrics(Stream destination, CancellationToken cancelToken) {
        var matrices = await psdb.Matrices.AsNoTracking()
            .Include(m => m.AdditionalProperties)
            .ToListAsync(cancelToken);
        // The HashSet removes repeated ids before they are passed to the database filter.
        var referencedTemplateIds = matrices
            .SelectMany(MatrixPropertyAvailabilityService.CollectReferencedPropertyTemplateIds)
            .ToHashSet();
        var dataTypeByTemplateId = await GetDataTypeByTemplateId(referencedTemplateIds, cancelToken);

        // Every matrix shares the one data type lookup built above, so no further queries run per
        // matrix.
        var mapMetrics = new MatrixMetrics() {
            Matrices = matrices.ToDictionary(
                m => m.Id,
                m => BuildInstanceMetrics(m, dataTypeByTemplateId)
            )
        };

        await JsonSerializer.SerializeAsync(destination, mapMetrics, SerializerOptions, cancelToken);
    }

    private Task<Dictionary<int, string>> GetDataTypeByTemplateId(
        IReadOnlyCollection<int> templateIds,
        CancellationToken cancellationToken
    ) {
        // With no referenced templates the database is not queried; every axis lookup then misses
        // and reports a null DataType.
        if (templateIds.Count == 0) {
            return Task.FromResult(new Dictionary<int, string>());
        }

        // Left-joins templates to base types on TypeId equal to PropertyTypeId; a template with no
        // base type maps to null. A template matching several base types would produce duplicate
        // keys, which ToDictionaryAsync rejects with an exception.
        return psdb.PropertyTemplates
            .Where(template => templateIds.Contains(template.Id))
            .GroupJoin(
                psdb.BaseTypes,
                template => template.TypeId,
                type => type.PropertyTypeId,
                (template, types) => new { template.Id, Types = types }
            )
            .SelectMany(
                x => x.Types.DefaultIfEmpty(),
                (x, type) => new { x.Id, DataType = type != null ? type.DataType : null }
            )
            .ToDictionaryAsync(x => x.Id, x => x.DataType, cancellationToken);
    }

    /// <summary>
    /// HasRowAxis simply mirrors whether a row axis could be built. Additional properties naming
    /// neither a template nor a system property produce null, and OfType drops those nulls from the
    /// array.
    /// </summary>
    private static MatrixInstanceMetrics BuildInstanceMetrics(
        Domain.ProcessModeling.Entities.Matrix.Matrix matrix,
        IReadOnlyDictionary<int, string> dataTypeByTemplateId
    ) {
        var row = BuildAxisMetrics(matrix.RowPropertyTemplateId, matrix.RowSystemProperty, dataTypeByTemplateId);
        return new() {
            HasRowAxis = row != null,
            Row = row,
            Column = RequireAxisMetrics(matrix, "Column", matrix.ColumnPropertyTemplateId, matrix.ColumnSystemProperty, dataTypeByTemplateId),
            Cell = RequireAxisMetrics(matrix, "Cell", matrix.CellPropertyTemplateId, matrix.CellSystemProperty, dataTypeByTemplateId),
            AdditionalProperties = matrix.AdditionalProperties
                .Select(p => BuildAxisMetrics(p.PropertyTemplateId, p.SystemProperty, dataTypeByTemplateId))
                .OfType<MatrixAxisMetrics>().ToArray()
        };
    }

    /// <summary>
    /// Resolves axis metrics for the given property template or system property.
    /// </summary>
    private static MatrixAxisMetrics? BuildAxisMetrics(
        int? propertyTemplateId,
        SystemPropertyKind? systemProperty,
        IReadOnlyDictionary<int, string> dataTypeByTemplateId
    ) {
        // Returns null only when both inputs are null. When both are set, IsSystemProperty is true
        // and DataType still comes from the template.
        if (propertyTemplateId == null && systemProperty == null) {
            return null;
        }

        // A template id missing from the lookup, such as 5 when only 3 was resolved, gives a null
        // DataType rather than an error.
        return new() {
            IsSystemProperty = systemProperty != null,
            DataType = propertyTemplateId is { } id
                ? dataTypeByTemplateId.GetValueOrDefault(id)
                : null,
        };
    }

    /// <summary>
    /// Column and cell go through here so that a missing axis throws with the matrix id and axis
    /// name instead of silently producing null.
    /// </summary>
    private static MatrixAxisMetrics RequireAxisMetrics(
        Domain.ProcessModeling.Entities.Matrix.Matrix matrix,
        string axisName,
        int? propertyTemplateId,
        SystemPropertyKind? systemProperty,
        IReadOnlyDictionary<int, string> dataTypeByTemplateId
    ) {
        var metrics = BuildAxisMetrics(propertyTemplateId, systemProperty, dataTypeByTemplateId);
        if (metrics == null) {
            throw new InvalidOperationException(
                $"Matrix {matrix.Id}: {axisName} has neither PropertyTemplateId nor SystemProperty.");
        }

        return metrics.Value;
    }
}
