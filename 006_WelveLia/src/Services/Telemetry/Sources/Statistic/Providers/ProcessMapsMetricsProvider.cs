/*
 * Gathers usage statistics about process maps into one ProcessMapsMetrics record. GetMetrics first
 * picks one representative branch per map and passes those branch ids to the node, property,
 * comment, median, percentile and element-type queries. Favorites, version counts, level and
 * notation counts, and canvas settings read whole tables instead. Aggregates run in the database,
 * either through LINQ groupings on a constant key or through raw PostgreSQL with percentile_cont.
 * The UI settings come from a separate telemetry context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers;

internal sealed class ProcessMapsMetricsProvider(PSDatabaseContext psDatabaseContext, TelemetryDbContext telemetryDbContext)
	: IAnalyticMetricsProvider<ProcessMapsMetrics>, IScopedService {
	private PSDatabaseContext _psDatabaseContext = psDatabaseContext;
	private TelemetryDbContext _telemetryDbContext = telemetryDbContext;
	/// <summary>
	/// Nineteen steps from 5% to 95% in 5% increments, sent as an array parameter to
	/// GetNodesPercentiles.
	/// </summary>
	private static readonly decimal[] Percentiles = new[] { 0.05m, 0.10m, 0.15m, 0.20m, 0.25m, 0.30m, 0.35m, 0.40m, 0.45m, 0.50m, 0.55m, 0.60m, 0.65m, 0.70m, 0.75m, 0.80m, 0.85m, 0.90m, 0.95m };

	/// <summary>
	/// Awaits each query in turn because a DbContext does not allow concurrent operations, so
	/// starting them together on the shared _psDatabaseContext would throw. The branch ids must be
	/// resolved first, since most later queries filter by them.
	/// </summary>
	public async Task<ProcessMapsMetrics> GetMetrics(CancellationToken token) {
		var targetBranchIds = await GetTargetBranchIds(token);
		var nodesMetrics = await GetNodesMetrics(targetBranchIds, token);
		var propsMetrics = await GetPropsMetrics(targetBranchIds, token);
		var commentsMetrics = await GetCommentsMetrics(targetBranchIds, token);
		var propsMedian = await GetPropsMedian(targetBranchIds, token);
		var commentsMedian = await GetCommentsMedian(targetBranchIds, token);
		var nodesPercentiles = await GetNodesPercentiles(targetBranchIds, token);
		var favorites = await GetFavorites(token);
		var mapsPerVersion = await GetMapsPerVersion(token);
		var levelNotationMaps = await GetNotationMaps(token);
		var usersCanvasSettings = await GetUsersCanvasSettings(token);
		var elementsByType = await GetElementsByType(targetBranchIds, token);
		// Single-row aggregates come back null when no rows matched, hence the ?? 0 fallbacks;
		// UsersCanvasSettings is passed on as is and may be null.
		return new ProcessMapsMetrics {
			MapsByLevelNotation = levelNotationMaps,
			MaxNodesPerMap = nodesMetrics?.Max ?? 0,
			AverageNodesPerMap = nodesMetrics?.Avg ?? 0,
			CountNodes = nodesMetrics?.Sum ?? 0,
			PercNodesPerMap = nodesPercentiles,
			MapsInFavoritesPerLevel = favorites,
			MaxPropertiesPerNode = propsMetrics?.Max ?? 0,
			AveragePropertiesPerNode = propsMetrics?.Avg ?? 0,
			CountPropertiesOnNodes = propsMetrics?.Sum ?? 0,
			MedianPropertiesPerNode = propsMedian,
			VersionsPerMap = mapsPerVersion,
			MaxCommentsPerMap = commentsMetrics?.Max ?? 0,
			CountMapsWithComments = commentsMetrics?.MapsCount ?? 0,
			AverageCommentsPerMap = commentsMetrics?.Avg ?? 0,
			CountAgreementComments = commentsMetrics?.AgreementCount ?? 0,
			MedianCommentsPerMap = commentsMedian,
			UsersCanvasSettings = usersCanvasSettings,
			ElementsByType = elementsByType
		};
	}

	/// <summary>
	/// For each map, drops deleted branches and keeps one id. Sorting ascending by ResolvePriority
	/// puts branches with no published version (Draft = 1) before published ones (2). Within a tier
	/// the newest wins, by publish timestamp or by CreatedAt. Example: a map with one unpublished
	/// branch and one published branch yields the unpublished branch's id.
	/// </summary>
	private Task<Guid[]> GetTargetBranchIds(CancellationToken token) {
		return _psDatabaseContext.Branches
			.AsNoTracking()
			.Where(branch => branch.DeletedOn == null)
			.GroupBy(branch => branch.MapId)
			.Select(group => group
				  .OrderBy(branch => branch.PublishedVersion != null
					  ? ResolvePriority.Published
					  : ResolvePriority.Draft)
				  .ThenByDescending(branch =>
					  branch.PublishedVersion != null
						  ? branch.PublishedVersion.Timestamp
						  : branch.CreatedAt)
				  .Select(branch => branch.Id)
				  .First())
			.ToArrayAsync(token);
	}

	/// <summary>
	/// Grouping by the constant 1 folds all matching projections into one group, so Max, Sum and
	/// Average run in a single query. With no matching projections there is no group and the result
	/// is null. Contains over the id list becomes a database-side membership test.
	/// </summary>
	private Task<QuantityMetrics?> GetNodesMetrics(IEnumerable<Guid> targetBranchIds, CancellationToken cancellationToken)
		=> _psDatabaseContext.MapProjections
			.Where(map => targetBranchIds.Contains(map.BranchId))
			.GroupBy(map => 1)
			.Select(group => new QuantityMetrics {
				Max = group.Max(map => map.Nodes.Count),
				Sum = group.Sum(map => map.Nodes.Count),
				Avg = group.Average(map => map.Nodes.Count)
			})
			.SingleOrDefaultAsync(cancellationToken);

	/// <summary>
	/// Same single-group pattern, over effective property value rows, measuring the Properties
	/// count of each row.
	/// </summary>
	private Task<QuantityMetrics?> GetPropsMetrics(IEnumerable<Guid> targetBranchIds, CancellationToken cancellationToken)
		=> _psDatabaseContext.AnalyticEffectivePropertyValues
			.Where(vals => targetBranchIds.Contains(vals.BranchId))
			.GroupBy(vals => 1)
			.Select(group => new QuantityMetrics {
				Max = group.Max(vals => vals.Properties.Count),
				Sum = group.Sum(vals => vals.Properties.Count),
				Avg = group.Average(vals => vals.Properties.Count)
			})
			.SingleOrDefaultAsync(cancellationToken);

	/// <summary>
	/// Groups in two stages. First it builds one row per map and branch with its comment total and
	/// the number in the Agreement section, then it folds those rows into one constant group. Maps
	/// without comments produce no row, so Avg and MapsCount cover commented maps only. Example:
	/// counts 3 and 1 give Max 3, Sum 4, Avg 2, MapsCount 2.
	/// </summary>
	private Task<CommentsMetrics?> GetCommentsMetrics(IEnumerable<Guid> targetBranchIds, CancellationToken cancellationToken)
		=> _psDatabaseContext.MapComments
			.Where(comment => targetBranchIds.Contains(comment.CreatedOnBranchId))
			.GroupBy(comment => new { comment.MapId, comment.CreatedOnBranchId })
			.Select(group => new {
				CommentsCount = group.Count(),
				AgreementCount = group.Count(c => c.Section == CommentSection.Agreement)
			})
			.GroupBy(group => 1)
			.Select(group => new CommentsMetrics {
				MapsCount = group.Count(),
				Max = group.Max(m => m.CommentsCount),
				Sum = group.Sum(m => m.CommentsCount),
				Avg = group.Average(m => m.CommentsCount),
				AgreementCount = group.Sum(m => m.AgreementCount)
			})
			.SingleOrDefaultAsync(cancellationToken);

	/// <summary>
	/// The interpolated id list is sent as a query parameter, not spliced into the text, and
	/// matched with = any. percentile_cont interpolates, so lengths 2 and 5 give 3.5. The column is
	/// named Value because SqlQuery over a scalar type reads that column.
	/// </summary>
	private Task<double> GetPropsMedian(IEnumerable<Guid> targetBranchIds, CancellationToken cancellationToken)
		=> _psDatabaseContext.Database.SqlQuery<double>(
				$"""
				 select coalesce(percentile_cont(0.5)
				 within group (
				     order by jsonb_array_length("Properties")
				 ), 0) as "Value"
				 from "BusinessKit"."AnalyticEffectivePropertyValues"
				 where "BranchId" = any({targetBranchIds})
				 """
			  )
			  .SingleOrDefaultAsync(cancellationToken);

	/// <summary>
	/// Median of per-map comment counts, using the same map and branch grouping as
	/// GetCommentsMetrics, so maps with no comments are not counted as zeros; coalesce yields 0
	/// when nothing matched.
	/// </summary>
	private Task<double> GetCommentsMedian(IEnumerable<Guid> targetBranchIds, CancellationToken cancellationToken)
		=> _psDatabaseContext.Database.SqlQuery<double>(
				$"""
				 with map_comments as (
				     select
				         "MapId",
				         "CreatedOnBranchId",
				         count(*) as "Count"
				     from "ProcessModeling"."MapComments"
				     where "CreatedOnBranchId" = any({targetBranchIds})
				     group by "MapId", "CreatedOnBranchId"
				 )
				 select coalesce(percentile_cont(0.5)
				 within group (order by "Count"), 0) as "Value"
				 from map_comments
				 """
			  )
			  .SingleOrDefaultAsync(cancellationToken);

	/// <summary>
	/// Counts favorite rows per level of the favorited map, so a map favorited several times is
	/// counted each time; the level key is cast to int for the dictionary.
	/// </summary>
	private Task<Dictionary<int, int>> GetFavorites(CancellationToken token)
		=> _psDatabaseContext.UserFavoriteMaps
			  .AsNoTracking()
			  .GroupBy(favorite => favorite.Map.Level)
			  .ToDictionaryAsync(
				  group => (int)group.Key,
				  group => group.Count(),
				  token
			  );

	/// <summary>
	/// Unlike the branch-scoped queries, counts every non-deleted branch, keyed by its published
	/// version number as text or by "draft". Example: two branches published as version 3 and one
	/// unpublished branch give {"3": 2, "draft": 1}.
	/// </summary>
	private Task<Dictionary<string, int>> GetMapsPerVersion(CancellationToken token)
		=> _psDatabaseContext.Branches
			  .Where(branch => branch.DeletedOn == null)
			  .GroupBy(branch => branch.PublishedVersion != null
								 ? branch.PublishedVersion.PublishedVersionNumber.ToString()
								 : "draft")
			  .ToDictionaryAsync(
				  group => group.Key,
				  group => group.Count(),
				  token
			  );

	/// <summary>
	/// Cross-joins each matching projection with every step unnested from Percentiles, then groups
	/// by step, so percentile_cont runs once per step over node counts. The label multiplies the
	/// step by 100 and casts it to int, so 0.05 becomes "p5" and 0.50 becomes "p50". The Step and
	/// Value aliases must match the Percentile record.
	/// </summary>
	private Task<Dictionary<string, double>> GetNodesPercentiles(IEnumerable<Guid> targetBranchIds, CancellationToken cancellationToken)
		=> _psDatabaseContext.Database.SqlQuery<Percentile>(
				  $"""
				   select
				       'p' || (step * 100)::int as "Step",
				       -- coalesce: percentile_cont над пустой выборкой (нет проекций у веток) даёт NULL,
				       -- а Percentile.Value — не-nullable double → иначе EF роняет весь источник метрик.
				       coalesce(percentile_cont(step) within group (
				           order by jsonb_array_length(map."Nodes")
				       ), 0) as "Value"
				   from "BusinessKit"."MapProjections" map,
				        unnest({Percentiles}) as step
				   where map."BranchId" = any({targetBranchIds})
				   group by step
				   """
			   )
			  .ToDictionaryAsync(
				  perc => perc.Step,
				  perc => perc.Value,
				  cancellationToken
			  );

	/// <summary>
	/// Reads all maps, grouped by level and then by notation within each level, giving level text
	/// to notation to map count.
	/// </summary>
	private Task<Dictionary<string, Dictionary<string, int>>> GetNotationMaps(CancellationToken cancellationToken)
		=> _psDatabaseContext.Maps
			  .GroupBy(map => map.Level)
			  .ToDictionaryAsync(
				  group => group.Key.ToString(),
				  group => group
						   .GroupBy(map => map.Notation)
						   .ToDictionary(
							   g => g.Key,
							   g => g.Count()
						   ),
				  cancellationToken
			  );

	/// <summary>
	/// For each notation of the selected projections, flattens their nodes and counts them by node
	/// type, giving notation to type to count.
	/// </summary>
	private Task<Dictionary<string, Dictionary<string, int>>> GetElementsByType(IEnumerable<Guid> targetBranchIds, CancellationToken cancellationToken) {
		return _psDatabaseContext.MapProjections
			.Where(map => targetBranchIds.Contains(map.BranchId))
			.GroupBy(map => map.Notation)
			.ToDictionaryAsync(group => group.Key, group => group
				.SelectMany(map => map.Nodes)
				.GroupBy(node => node.Type)
				.ToDictionary(nodes => nodes.Key, nodes => nodes.Count()), cancellationToken);
	}

	/// <summary>
	/// Queries the telemetry context for how many settings rows have each canvas flag turned on.
	/// With no rows there is no constant group, and the result is null.
	/// </summary>
	private Task<UsersCanvasSettingsMetrics?> GetUsersCanvasSettings(CancellationToken cancellationToken)
		=> _telemetryDbContext.UserUiSettings
			  .GroupBy(settings => 1)
			  .Select(group => new UsersCanvasSettingsMetrics {
				  ShowGrid = group.Count(s => s.ShowGrid),
				  SnapToGrid = group.Count(s => s.SnapToGrid),
				  Smartlines = group.Count(s => s.Smartlines),
				  ShowProperties = group.Count(s => s.ShowProperties),
				  AutoSizeElements = group.Count(s => s.AutoSizeElements),
				  CanvasZoomOnMouseLeft = group.Count(s => s.CanvasZoomOnMouseLeft),
			  })
			  .SingleOrDefaultAsync(cancellationToken);

	/// <summary>
	/// Holds one single-group aggregate; Avg is a double because Average over int counts can be
	/// fractional.
	/// </summary>
	private sealed record QuantityMetrics {
		public required int Max { get; init; }
		public required int Sum { get; init; }
		public required double Avg { get; init; }
	}

	/// <summary>
	/// MapsCount is the number of map and branch pairs that have comments, and AgreementCount sums
	/// the Agreement-section comments across them.
	/// </summary>
	private sealed record CommentsMetrics {
		public required int Max { get; init; }
		public required int Sum { get; init; }
		public required double Avg { get; init; }
		public required int MapsCount { get; init; }
		public required int AgreementCount { get; init; }
	}
	/// <summary>
	/// Receives one row per percentile step from raw SQL; its property names match the "Step" and
	/// "Value" aliases.
	/// </summary>
	private sealed record Percentile(string Step, double Value);

	/// <summary>
	/// Used only as a sort key in GetTargetBranchIds; the numbers decide which tier comes first.
	/// </summary>
	private enum ResolvePriority {
		Draft = 1,
		Published = 2
	}
}
