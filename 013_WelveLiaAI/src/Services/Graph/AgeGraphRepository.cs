/*
 * Reads process-map data (variants, ordered steps, cases) through EF Core and mirrors maps into an
 * Apache AGE graph by building Cypher text and running it as raw SQL. RebuildGraphAsync loads one
 * map with its steps, then calls SyncVertexAsync and SyncEdgeAsync in a fixed order so that every
 * edge's endpoints already exist. Both sync methods pass labels, ids and property values through
 * AgeCypherSanitizer before concatenating them. Deviation, trace and actor-usage queries return
 * empty results, and conformance only checks whether the case exists.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using WelveLia.AI.Models.Graph;
using WelveLia.AI.Persistence;
namespace WelveLia.AI.Services.Graph;

using DTOs = WelveLia.AI.Models.Graph.Dto;

/// <summary>
/// Репозиторий на Apache AGE. Вариантные запросы читают срезы PIG через EF Core.
/// Операции поверх Cypher (отклонения, соответствие кейсов, прослеживаемость,
/// использование систем акторами) пока возвращают заглушки.
/// </summary>
public class AgeGraphRepository : IGraphRepository
{
    private readonly AiDbContext _db;
    private readonly ILogger<AgeGraphRepository> _logger;
    /// <summary>
    /// Name of the AGE graph passed as the first argument of every ag_catalog.cypher call below.
    /// </summary>
    private const string GraphName = "pig";

    public AgeGraphRepository(AiDbContext dbContext, ILogger<AgeGraphRepository> logger)
    {
        _db = dbContext;
        _logger = logger;
    }

    public async Task<PigProcessVariant[]> FindVariantsAsync(
        Guid processMapId,
        CancellationToken cancellationToken = default)
    {
        // Most frequent variants come first, because results are sorted by CaseCount from high to
        // low.
        return await _db.PigProcessVariants
            .Where(variant => variant.ProcessMapId == processMapId)
            .OrderByDescending(variant => variant.CaseCount)
            .ToArrayAsync(cancellationToken);
    }

    public async Task<PigProcessStep[]> GetProcessPathAsync(
        Guid processMapId,
        CancellationToken cancellationToken = default)
    {
        // Steps are returned in ascending StepOrder, so the array reads as the path from first to
        // last step.
        return await _db.PigProcessSteps
            .Where(step => step.ProcessMapId == processMapId)
            .OrderBy(step => step.StepOrder)
            .ToArrayAsync(cancellationToken);
    }

    public async Task<DTOs.Deviation[]> FindDeviationsAsync(
        Guid processMapId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("PIG: FindDeviationsAsync для карты {MapId} — заглушка", processMapId);

        // Never touches the database, and always yields an empty array regardless of the map id.
        return await Task.FromResult(Array.Empty<DTOs.Deviation>());
    }

    public async Task<DTOs.ConformanceResult> CheckConformanceAsync(
        Guid caseId,
        CancellationToken cancellationToken = default)
    {
        // Only existence of the case is checked: a missing case gives false with 0 and no
        // deviations, while any existing case gives true with 1.0 and no deviations.
        var pigCase = await _db.PigCases.FirstOrDefaultAsync(pigCase => pigCase.Id == caseId, cancellationToken);
        if (pigCase is null)
            return new DTOs.ConformanceResult(caseId, false, 0, Array.Empty<DTOs.Deviation>());

        return new DTOs.ConformanceResult(caseId, true, 1.0, Array.Empty<DTOs.Deviation>());
    }

    public async Task<DTOs.EventPath> TraceCasePathAsync(
        Guid caseId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("PIG: TraceCasePathAsync для кейса {CaseId} — заглушка", caseId);

        return await Task.FromResult(new DTOs.EventPath(caseId, Array.Empty<DTOs.EventPathStep>()));
    }

    public async Task<DTOs.ActorSystemMatrix> GetActorSystemUsageAsync(
        Guid processMapId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("PIG: GetActorSystemUsageAsync для карты {MapId} — заглушка", processMapId);

        return await Task.FromResult(new DTOs.ActorSystemMatrix(Array.Empty<DTOs.ActorSystemUsage>()));
    }

    public async Task SyncVertexAsync(
        DTOs.GraphVertex vertex,
        CancellationToken cancellationToken = default)
    {
        // Метки, идентификаторы и значения свойств проходят через AgeCypherSanitizer.
        var label = AgeCypherSanitizer.SanitizeLabel(vertex.Label);
        // Only the sanitized label, id and properties reach the SQL text; the log lines below use
        // the raw vertex values.
        var id = AgeCypherSanitizer.SanitizeGuid(vertex.Id);
        var properties = AgeCypherSanitizer.FormatProperties(vertex.Properties);

        // MERGE keyed on label plus id makes repeated syncs update one vertex instead of adding
        // copies, and SET n += adds or overwrites the given properties while leaving others on the
        // vertex. The doubled braces are needed because ExecuteSqlRawAsync reads its text as a
        // composite format string, and AGE's cypher function requires the AS (result agtype)
        // column list.
        var sql = "SELECT * FROM ag_catalog.cypher('" + GraphName + "', $$ " +
                  "MERGE (n:" + label + " {{id: '" + id + "'}}) " +
                  "SET n += {{" + properties + "}} " +
                  "RETURN n " +
                  "$$) AS (result agtype)";

        // Only NpgsqlException is caught and logged as a warning, so a failing graph write does
        // not stop the caller; other exception types still propagate.
        try
        {
            await _db.Database.ExecuteSqlRawAsync(sql, cancellationToken);
            _logger.LogDebug("PIG: vertex {Label}:{Id} синхронизирован", vertex.Label, vertex.Id);
        }
        catch (NpgsqlException exception)
        {
            _logger.LogWarning(exception, "PIG: не удалось синхронизировать vertex {Label}:{Id} (AGE недоступен?)", vertex.Label, vertex.Id);
        }
    }

    public async Task SyncEdgeAsync(
        DTOs.GraphEdge edge,
        CancellationToken cancellationToken = default)
    {
        var label = AgeCypherSanitizer.SanitizeLabel(edge.Label);
        var startLabel = AgeCypherSanitizer.SanitizeLabel(edge.StartLabel);
        var endLabel = AgeCypherSanitizer.SanitizeLabel(edge.EndLabel);
        var startId = AgeCypherSanitizer.SanitizeGuid(edge.StartId);
        var endId = AgeCypherSanitizer.SanitizeGuid(edge.EndId);

        // A null or empty property dictionary produces no SET clause, so the edge is merged with
        // no properties written.
        var properties = edge.Properties is not null && edge.Properties.Count > 0
            ? AgeCypherSanitizer.FormatProperties(edge.Properties)
            : null;
        var propertyBlock = properties is not null ? "SET r += {{" + properties + "}} " : string.Empty;

        // Both endpoints are found by MATCH on label and id. If either vertex is absent, MATCH
        // yields no rows, so no edge is created and no error is raised. MERGE then keeps at most
        // one edge of this label from a to b.
        var sql = "SELECT * FROM ag_catalog.cypher('" + GraphName + "', $$ " +
                  "MATCH (a:" + startLabel + " {{id: '" + startId + "'}}) " +
                  "MATCH (b:" + endLabel + " {{id: '" + endId + "'}}) " +
                  "MERGE (a)-[r:" + label + "]->(b) " +
                  propertyBlock +
                  "RETURN r " +
                  "$$) AS (result agtype)";

        try
        {
            await _db.Database.ExecuteSqlRawAsync(sql, cancellationToken);
            _logger.LogDebug("PIG: edge {Label} {StartId}->{EndId} синхронизирован", edge.Label, edge.StartId, edge.EndId);
        }
        catch (NpgsqlException exception)
        {
            _logger.LogWarning(exception, "PIG: не удалось синхронизировать edge {Label} (AGE недоступен?)", edge.Label);
        }
    }

    public async Task RebuildGraphAsync(
        Guid processMapId,
        CancellationToken cancellationToken = default)
    {
        // Loads the map with its steps, their rules and SLA definitions in one query; a missing
        // map ends the method silently with nothing written.
        var map = await _db.PigProcessMaps
            .Include(processMap => processMap.Steps)
            .ThenInclude(step => step.Rules)
            .Include(processMap => processMap.Steps)
            .ThenInclude(step => step.SlaDefinition)
            .FirstOrDefaultAsync(processMap => processMap.Id == processMapId, cancellationToken);

        if (map is null)
            return;

        // The map vertex is written first because each CONTAINS edge below MATCHes it.
        await SyncVertexAsync(new DTOs.GraphVertex("ProcessMap", map.Id, new Dictionary<string, object?> { ["name"] = map.Name, ["version"] = map.Version }), cancellationToken);

        foreach (var step in map.Steps)
        {
            await SyncVertexAsync(new DTOs.GraphVertex("ProcessStep", step.Id, new Dictionary<string, object?> { ["name"] = step.Name, ["step_order"] = step.StepOrder, ["map_id"] = map.Id }), cancellationToken);
            // The step vertex is synced just before its CONTAINS edge, so both endpoints exist
            // when the edge is merged.
            await SyncEdgeAsync(new DTOs.GraphEdge("CONTAINS", map.Id, "ProcessMap", step.Id, "ProcessStep", null), cancellationToken);
        }

        // Example: with steps A (next B) and B, a single loop would sync A's FOLLOWS edge before
        // vertex B exists, and its MATCH would skip it without any error.
        foreach (var step in map.Steps)
        {
            // FOLLOWS edges are written after all step vertices exist.
            if (step.NextStepId.HasValue)
                await SyncEdgeAsync(new DTOs.GraphEdge("FOLLOWS", step.Id, "ProcessStep", step.NextStepId.Value, "ProcessStep", new Dictionary<string, object?> { ["order"] = step.StepOrder }), cancellationToken);
        }

        // The reported count is the number of loaded steps; it includes writes that failed and
        // were only logged as warnings.
        _logger.LogInformation("PIG: граф для карты {MapId} перестроен ({StepCount} шагов)", processMapId, map.Steps.Count);
    }
}
