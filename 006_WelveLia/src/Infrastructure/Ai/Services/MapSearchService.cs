/*
 * Ranks the non-deleted maps a user may read against a free-text query. SearchAccessibleMapsAsync
 * tokenizes the query, loads every live map row, keeps those the access evaluator grants Reader
 * on, and scores their titles. When node matches are requested, AccumulateNodeMatchesAsync scans
 * the newest projection of each readable map and adds matching node labels. Both steps write into
 * one dictionary of MapHitAccumulator keyed by map id. Each accumulator then becomes a scored hit,
 * and the hits are sorted and trimmed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Maps;
using WelveLia.AI.Services;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Projections.Models;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Shared.Enums;

namespace WelveLia.Infrastructure.Ai.Services;

/// <summary>
/// Searches maps available to the user — their own and those shared with them via the
/// standard access-rule mechanism.
///
/// Title search runs over the full accessible set; node-level search (when requested)
/// reads the latest node projection of each accessible map, capped at 400 reads.
///
/// Exact title match, then partial, then token overlap; ties ordered by title.
/// </summary>
public sealed class MapSearchService(
    PSDatabaseContext context,
    IAccessEvaluationService accessEvaluation,
    ILogger<MapSearchService> logger) : IMapSearchService
{
    /// <summary>
    /// Maximum number of map projections read for node-level search.
    /// </summary>
    private const int MaxProjectionsScannedForNodes = 400;

    private readonly PSDatabaseContext _context = context;
    private readonly IAccessEvaluationService _accessEvaluation = accessEvaluation;
    private readonly ILogger<MapSearchService> _logger = logger;

    public async Task<MapSearchResult> SearchAccessibleMapsAsync(
        MapSearchQuery query,
        UserDto user,
        CancellationToken cancellationToken = default)
    {
        // Tokens shorter than three characters are dropped, so a query such as "to do" yields no
        // tokens and returns an empty result, even though a title could equal it exactly.
        var tokens = Tokenize(query.Text);
        if (tokens.Count == 0)
        {
            return new MapSearchResult { Hits = [], AccessibleMapsScanned = 0 };
        }

        // Only id, title and notation are read, for every live map, because access is evaluated in
        // memory over the whole set rather than in the query.
        var maps = await _context.Maps
            .AsNoTracking()
            .Where(map => map.DeletedOn == null)
            .Select(map => new MapRow(map.Id, map.Title, map.Notation))
            .ToListAsync(cancellationToken);

        if (maps.Count == 0)
        {
            return new MapSearchResult { Hits = [], AccessibleMapsScanned = 0 };
        }

        // The evaluator is keyed by string ids, which is why readability is later checked with
        // map.Id.ToString().
        var readableRules = await _accessEvaluation.GetOperationsOnResources(
            user,
            AccessRuleResourceType.Map,
            maps.Select(map => map.Id.ToString()),
            false,
            cancellationToken);

        // HasFlag keeps any role value whose bits include all of Reader's bits, so higher roles
        // built on Reader also pass.
        var readableIds = readableRules
            .Where(pair => pair.Value.HasFlag(AccessRole.Reader))
            .Select(pair => pair.Key)
            .ToHashSet();

        var accessible = maps.Where(map => readableIds.Contains(map.Id.ToString())).ToList();
        if (accessible.Count == 0)
        {
            return new MapSearchResult { Hits = [], AccessibleMapsScanned = 0 };
        }

        var hitsByMap = new Dictionary<Guid, MapHitAccumulator>();

        foreach (var map in accessible)
        {
            var titleScore = ScoreTitle(map.Title, query.Text, tokens);
            // A map with no title score is not dropped for good; it can still enter hitsByMap
            // through a node-label match.
            if (titleScore <= 0)
            {
                continue;
            }

            hitsByMap[map.Id] = new MapHitAccumulator(map.Title ?? string.Empty, map.Notation, titleScore);
        }

        var scanTruncated = false;
        if (query.IncludeNodeMatches)
        {
            // titleById lets a node-only match build its hit without querying the map again.
            var accessibleIds = accessible.Select(map => map.Id).ToHashSet();
            var titleById = accessible.ToDictionary(
                map => map.Id,
                map => (Title: map.Title, Notation: map.Notation));

            scanTruncated = await AccumulateNodeMatchesAsync(
                accessibleIds, titleById, tokens, hitsByMap, cancellationToken);
        }

        // Math.Max guarantees at least one hit when MaxResults is zero or negative. For example,
        // an exact title with node matches scores 1.0 + 0.3 = 1.3 and ranks above a node-only hit
        // at 0.3.
        var hits = hitsByMap.Select(pair => pair.Value.ToHit(pair.Key))
            .OrderByDescending(hit => hit.Score)
            .ThenBy(hit => hit.Title, StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, query.MaxResults))
            .ToList();

        return new MapSearchResult
        {
            Hits = hits,
            AccessibleMapsScanned = accessible.Count,
            NodeScanTruncated = scanTruncated
        };
    }

    private sealed record MapRow(Guid Id, string Title, string Notation);

    /// <summary>
    /// Picks the latest projection of each accessible map within the cap and collects
    /// node labels that match the query; reads are bounded by
    /// <see cref="MaxProjectionsScannedForNodes"/>. Returns whether the scan was truncated.
    /// </summary>
    private async Task<bool> AccumulateNodeMatchesAsync(
        HashSet<Guid> accessibleIds,
        IReadOnlyDictionary<Guid, (string? Title, string Notation)> titleById,
        IReadOnlyList<string> tokens,
        Dictionary<Guid, MapHitAccumulator> hitsByMap,
        CancellationToken cancellationToken)
    {
        // The first query reads only ids and timestamps, so node payloads are not loaded for
        // projections that will be discarded.
        var metas = await _context.MapProjections
            .AsNoTracking()
            .Where(projection => accessibleIds.Contains(projection.MapId)
                && !projection.IsDeleted)
            .Select(projection => new
            {
                projection.Id, projection.MapId, projection.LastUpdatedAt
            })
            .ToListAsync(cancellationToken);

        // One projection per map survives, the one with the latest LastUpdatedAt, so scanIds
        // counts maps, not projections.
        var scanIds = metas
            .GroupBy(meta => meta.MapId)
            .Select(group => group.OrderByDescending(meta => meta.LastUpdatedAt)
                .First().Id)
            .ToList();

        // No ordering is applied before Take, so the maps kept under the cap are not chosen by
        // score or recency.
        var scanTruncated = scanIds.Count > MaxProjectionsScannedForNodes;
        if (scanTruncated)
        {
            _logger.LogInformation(
                "MapSearch: охват поиска по узлам усечён — доступных карт {Total}, " +
                "сканируем {Cap}.",
                scanIds.Count, MaxProjectionsScannedForNodes);
            scanIds = scanIds.Take(MaxProjectionsScannedForNodes).ToList();
        }

        var dumpIds = scanIds.ToHashSet();

        // The second query loads Nodes only for the chosen projection ids.
        var rows = await _context.MapProjections
            .AsNoTracking()
            .Where(projection => dumpIds.Contains(projection.Id))
            .Select(projection => new { projection.MapId, projection.Nodes })
            .ToListAsync(cancellationToken);

        foreach (var row in rows)
        {
            // Null node lists count as empty. Blank or missing labels are skipped, duplicates that
            // differ only in case are merged, and at most five labels per map are kept.
            var labels = (row.Nodes ?? [])
                .Select(node => node.Data?.Label)
                .Where(label => !string.IsNullOrWhiteSpace(label) && MatchesAnyToken(label!, tokens))
                .Select(label => label!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();

            if (labels.Count == 0)
            {
                continue;
            }

            // A map already matched by title gets these labels appended. Otherwise a zero-title
            // accumulator is created, which ToHit reports as a NodeLabel match.
            if (hitsByMap.TryGetValue(row.MapId, out var accumulator))
            {
                accumulator.AddNodeMatches(labels);
            }
            else if (titleById.TryGetValue(row.MapId, out var title))
            {
                // Не из названия, а из узлов — обычно «карта про X» это совпадения по узлам.
                var added = new MapHitAccumulator(title.Title ?? string.Empty, title.Notation, titleScore: 0);
                added.AddNodeMatches(labels);
                hitsByMap[row.MapId] = added;
            }
        }
        return scanTruncated;
    }

    private sealed class MapHitAccumulator
    {
        private readonly string _title;
        private readonly string _notation;
        private readonly double _titleScore;
        /// <summary>
        /// Labels accumulate here and are handed out by reference through MatchedNodeLabels.
        /// </summary>
        private readonly List<string> _nodeLabels = new();

        public MapHitAccumulator(string title, string notation, double titleScore)
        {
            _title = title;
            _notation = notation;
            _titleScore = titleScore;
        }

        public void AddNodeMatches(IEnumerable<string> labels) => _nodeLabels.AddRange(labels);

        public MapSearchHit ToHit(Guid mapId)
        {
            // Any node match adds a flat 0.3, whatever the label count. A partial title (0.85)
            // plus nodes gives 1.15 and Mixed, and nodes alone give 0.3 and NodeLabel.
            var hasTitle = _titleScore > 0;
            var hasNodes = _nodeLabels.Count > 0;
            return new MapSearchHit
            {
                MapId = mapId,
                Title = _title,
                Notation = _notation,
                Score = _titleScore + (hasNodes ? 0.3 : 0),
                MatchKind = hasTitle && hasNodes ? MapSearchMatchKind.Mixed
                    : hasTitle ? MapSearchMatchKind.Title : MapSearchMatchKind.NodeLabel,
                MatchedNodeLabels = _nodeLabels
            };
        }
    }

    /// <summary>
    /// Tiers use the trimmed raw query, punctuation included, before falling back to tokens. With
    /// the title "Order approval flow" and the query "approval of orders", the tokens are
    /// "approval" and "orders". Only "approval" is a substring of the title, so the score is 0.4 +
    /// 0.35 × 1/2 = 0.575.
    /// </summary>
    private static double ScoreTitle(string title, string rawQuery, IReadOnlyList<string> tokens)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return 0;
        }

        var lowered = title.ToLowerInvariant();
        var query = rawQuery.Trim().ToLowerInvariant();

        if (lowered == query)
        {
            return 1.0;
        }
        if (lowered.Contains(query))
        {
            return 0.85;
        }

        var matched = tokens.Count(token => lowered.Contains(token));
        if (matched == 0)
        {
            return 0;
        }

        // Token overlap scores between just above 0.4 and 0.75, so it always ranks below an exact
        // match or a whole-query substring match.
        return 0.4 + 0.35 * matched / tokens.Count;
    }

    private static bool MatchesAnyToken(string text, IReadOnlyList<string> tokens)
    {
        // Matching is by substring, so the token "app" matches a label containing "application".
        var lowered = text.ToLowerInvariant();
        return tokens.Any(token => lowered.Contains(token));
    }

    /// <summary>
    /// Lowercasing comes before Distinct, so "Map" and "map" collapse into one token.
    /// </summary>
    private static IReadOnlyList<string> Tokenize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        return text.ToLowerInvariant()
            .Split(new[] { ' ', ',', '.', ';', ':', '!', '?', '"', '\'', '(', ')', '\n', '\t' },
                StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length >= 3)
            .Distinct()
            .ToList();
    }
}
