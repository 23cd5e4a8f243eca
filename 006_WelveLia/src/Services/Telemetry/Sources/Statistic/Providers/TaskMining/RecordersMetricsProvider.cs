/*
 * Reports counts for task recorders that are not deleted, loaded once into memory: the total, how
 * many have each mode turned on, how many are linked to a monitor, and how many run each version
 * cut to three parts. Version keys are ordered newest first by the nested comparer, which compares
 * the numeric parts one by one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Telemetry;
using WelveLia.Services.Telemetry.Sources.Statistic.Schema.TaskMining;

namespace WelveLia.Services.Telemetry.Sources.Statistic.Providers.TaskMining;

internal sealed class RecordersMetricsProvider(PSDatabaseContext dataContext) : IAnalyticMetricsProvider<RecordersMetrics>, IScopedService
{
		public async Task<RecordersMetrics> GetMetrics(CancellationToken token)
			{
				var recorders = await dataContext.TaskRecorders
					.Where(x => !x.IsDeleted)
					.ToListAsync(token);

				return new RecordersMetrics
				{
					TotalRecordersCount = recorders.Count,
					RecordersModeDistribution = new Dictionary<TaskRecorderMode, int>
					{
						{ TaskRecorderMode.Dialog, recorders.Count(x => x.IsLightRecorderLicensedAndEnabled) },
						{ TaskRecorderMode.Dark, recorders.Count(x => x is { IsDarkRecorderLicensed: true, IsDarkRecorderEnabled: true }) },
						{ TaskRecorderMode.Tick, recorders.Count(x => x is { IsDarkRecorderLicensed: true, IsTickModeEnabled: true }) }
					},
					RecordersVersionDistribution = recorders
						.Where(x => x.Version != null)
						.GroupBy(x =>
						{
							var parts = x.Version.Split('.');
							return parts.Length >= 3 ? $"{parts[0]}.{parts[1]}.{parts[2]}" : x.Version;
						})
						.OrderByDescending(g => g.Key.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray(), new VersionComparer())
						.ToDictionary(g => g.Key, g => g.Count()),
					LinkedRecordersCount = recorders.Count(x => x.LinkedToMonitorId.HasValue)
				};
			}

			private class VersionComparer : IComparer<int[]>
			{
				public int Compare(int[] x, int[] y)
				{
					if (x == null || y == null) return 0;

					var maxLength = Math.Min(x.Length, y.Length);
					for (var i = 0; i < maxLength; i++)
					{
						if (x[i] != y[i])
							return x[i].CompareTo(y[i]);
					}

					// When one array is a prefix of the other, the longer one sorts higher, so in
					// the descending order 1.2.0 comes before 1.2.
					return x.Length.CompareTo(y.Length);
				}
			}
		}
