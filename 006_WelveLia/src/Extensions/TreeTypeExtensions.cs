using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Enums;

using Microsoft.EntityFrameworkCore;

using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelveLia.Extensions;

public static class TreeTypeExtensions
{
	public static async Task<TreeType> GetTreeTypeByBranchAsync(
		this PSDatabaseContext db, 
		Guid mapId, 
		Guid branchId,
		CancellationToken ct = default)
	{
		// Product when any published version of the map came from this branch, otherwise Analytic,
		// including when the map was never published.
		var isCurrent = await db.PublishedVersions
			.AsNoTracking()
			.AnyAsync(pv => pv.MapId == mapId && pv.SourceBranchId == branchId, ct);

		return isCurrent ? TreeType.Product : TreeType.Analytic;
	}
}
