using System.Security.Claims;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.PmmCore.Schema;
using WelveLia.PmmTools;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Map.Export;

namespace WelveLia.Services.ProcessModeling.Map.Export.Implementations;

/// <summary>Exports a map branch to a .pmm file in a background job; the file waits in memory for its download token.</summary>
internal sealed class MapExportService(PSDatabaseContext dbContext, IExportMapFactory factory, IPmmExportNotificationPublisher publisher,
    IBackgroundJobClient jobs, IMemoryCache cache) : IMapExportService, IScopedService
{
    public MapExportJobResponse PrepareDataAndStartExport(MapExportRequest request, ClaimsPrincipal user, CancellationToken cancellationToken = default)
    {
        var job = new ExportMapPmmJob(request.JobId, Guid.NewGuid().ToString("N"), request.MapId, request.BranchId, PsFileFormat.Pmm,
            new MapExportOptions { ExportChildMap = request.ExportChildMap, ExportComments = request.ExportComments, ExportOssProps = request.ExportOssProps },
            request.SelectedNodeIds, user.Claims.Select(c => new ExportMapPmmClaim(c.Type, c.Value)).ToList(), request.FileName);
        jobs.Enqueue<IMapExportService>(s => s.Export(job, CancellationToken.None));
        return new MapExportJobResponse(job.JobId, job.DownloadToken);
    }

    public async Task Export(ExportMapPmmJob job, CancellationToken cancellationToken)
    {
        try
        {
            await publisher.PublishProgressAsync(job.JobId, ExportPmmJobStatus.LoadingRootMap, 0, cancellationToken);
            var map = await dbContext.MapProjections.AsNoTracking()
                .SingleAsync(m => m.MapId == job.MapId && m.BranchId == job.BranchId, cancellationToken);
            var title = await dbContext.Maps.Where(m => m.Id == job.MapId).Select(m => m.Title).SingleAsync(cancellationToken);
            // An empty selection exports the whole map.
            var nodes = job.SelectedNodeIds.Count == 0 ? map.Nodes : map.Nodes.Where(n => job.SelectedNodeIds.Contains(n.Id)).ToList();
            var exportMap = factory.Create(new MapExportContext
            {
                MapId = job.MapId, BranchId = job.BranchId, MapName = title ?? "", Notation = map.Notation,
                Nodes = nodes, Callouts = map.Callouts, Connectors = map.Connectors,
            });

            await publisher.PublishProgressAsync(job.JobId, ExportPmmJobStatus.BuildingFile, 50, cancellationToken);
            var bytes = await new PSModelToPmmExport().GetExportFileByteArray(PSExportModel.Create(new Configuration(), [exportMap]));
            var user = new UserDto(new ClaimsPrincipal(new ClaimsIdentity(job.UserClaims.Select(c => new Claim(c.Type, c.Value)))));
            cache.Set($"pmm:{job.DownloadToken}", new PmmExportFile(bytes, "application/pmm", $"{job.FileName ?? title}.pmm", user.Id), TimeSpan.FromMinutes(30));
            await publisher.PublishCompletedAsync(job.JobId, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            await publisher.PublishCancelledAsync(job.JobId);
            throw;
        }
        catch
        {
            await publisher.PublishFailedAsync(job.JobId);
            throw;
        }
    }

    /// <summary>Each token downloads once.</summary>
    public PmmExportFile DownloadMap(string token)
    {
        if (!cache.TryGetValue<PmmExportFile>($"pmm:{token}", out var file)) throw new NotFoundException(token);
        cache.Remove($"pmm:{token}");
        return file!;
    }
}
