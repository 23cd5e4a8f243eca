using System.Security.Claims;
using Hangfire;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.PmmCore.Schema;
using WelveLia.PmmTools;
using WelveLia.Projections.Models.Properties;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.ViewModels.Map.Export;

namespace WelveLia.Services.ProcessModeling.Map.Export.Implementations;

/// <summary>Exports a map branch to a .pmm file in a background job; the file waits in memory for its download token.</summary>
internal sealed class MapExportService(PSDatabaseContext dbContext, IExportMapFactory factory, IPmmExportNotificationPublisher publisher,
    IBackgroundJobClient jobs, IMemoryCache cache, IMapper mapper, IMapApplicationService mapService, IChatService chats) : IMapExportService, IScopedService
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
            await publisher.PublishProgressAsync(job.JobId, ExportPmmJobStatus.LoadingConfiguration, 0, cancellationToken);
            var configuration = new Configuration
            {
                Notations = mapper.Map<List<ExportNotation>>(await dbContext.Notations.AsNoTracking().Include(n => n.NotationElements).ToListAsync(cancellationToken)),
                PropertyTemplates = mapper.Map<List<ExportPropertyTemplate>>(await dbContext.PropertyTemplates.AsNoTracking().ToListAsync(cancellationToken)),
            };

            await publisher.PublishProgressAsync(job.JobId, ExportPmmJobStatus.LoadingRootMap, 10, cancellationToken);
            var maps = new List<ExportMap>();
            // Only the selected nodes' nested maps follow; nested maps go out whole.
            var nested = await AddMap(maps, job.MapId, job.BranchId, null, job.SelectedNodeIds, configuration, cancellationToken);
            // Comments of the root map hang on the map id, those of a nested map on the node it is linked to.
            var processes = new List<(Guid Id, int Version)> { (job.MapId, 0) };
            if (job.Options.ExportChildMap)
            {
                await publisher.PublishProgressAsync(job.JobId, ExportPmmJobStatus.LoadingChildren, 30, cancellationToken);
                for (var i = 0; i < nested.Count; i++)
                {
                    var (nodeId, childId) = nested[i];
                    // A nested map goes out as its last updated branch.
                    var branchId = await dbContext.MapProjections.Where(m => m.MapId == childId && !m.IsDeleted)
                        .OrderByDescending(m => m.LastUpdatedAt).Select(m => m.BranchId).FirstAsync(cancellationToken);
                    nested.AddRange(await AddMap(maps, childId, branchId, nodeId, [], configuration, cancellationToken));
                    processes.Add((nodeId, 0));
                }
            }

            if (job.Options.ExportComments)
            {
                await publisher.PublishProgressAsync(job.JobId, ExportPmmJobStatus.LoadingComments, 60, cancellationToken);
                configuration.Comments = await chats.GetExportChatByProcess(processes);
                maps.ForEach(m => m.Comments = configuration.Comments.Where(c => c.ProcessId == (m.ParentNodeId is { } p ? new Guid(p) : job.MapId)).ToArray());
            }

            await publisher.PublishProgressAsync(job.JobId, ExportPmmJobStatus.BuildingFile, 80, cancellationToken);
            var bytes = await new PSModelToPmmExport().GetExportFileByteArray(PSExportModel.Create(configuration, maps));
            var user = new UserDto(new ClaimsPrincipal(new ClaimsIdentity(job.UserClaims.Select(c => new Claim(c.Type, c.Value)))));
            cache.Set($"pmm:{job.DownloadToken}", new PmmExportFile(bytes, "application/pmm", $"{job.FileName ?? maps[0].Name}.pmm", user.Id), TimeSpan.FromMinutes(30));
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

    /// <summary>Adds the branch's map (its nodes with their property values) and returns its nodes' nested maps.</summary>
    private async Task<List<(Guid NodeId, Guid MapId)>> AddMap(List<ExportMap> maps, Guid mapId, Guid branchId, Guid? linkedNodeId,
        IReadOnlyCollection<Guid> selectedNodeIds, Configuration configuration, CancellationToken cancellationToken)
    {
        var map = await dbContext.MapProjections.AsNoTracking().SingleAsync(m => m.MapId == mapId && m.BranchId == branchId, cancellationToken);
        var title = await dbContext.Maps.Where(m => m.Id == mapId).Select(m => m.Title).SingleAsync(cancellationToken);
        // An empty selection exports the whole map.
        var nodes = selectedNodeIds.Count == 0 ? map.Nodes : map.Nodes.Where(n => selectedNodeIds.Contains(n.Id)).ToList();
        var state = await mapService.GetMapVersionAsync(mapId, branchId, long.MaxValue, cancellationToken);
        maps.Add(factory.Create(new MapExportContext
        {
            MapId = mapId, BranchId = branchId, MapName = title ?? "", Notation = map.Notation, LinkedNodeId = linkedNodeId, Configuration = configuration,
            Nodes = nodes, Callouts = map.Callouts, Connectors = map.Connectors,
            NodesProperties = state.Nodes.Where(n => n.Properties != null)
                .Select(n => new ElementProperties { ElementId = n.NodeId, ElementType = PropertyElementType.Node, Properties = n.Properties! }).ToList(),
        }));
        return nodes.Where(n => n.Data.NestedMapId != null).Select(n => (n.Id, n.Data.NestedMapId!.Value)).ToList();
    }

    /// <summary>Each token downloads once.</summary>
    public PmmExportFile DownloadMap(string token)
    {
        if (!cache.TryGetValue<PmmExportFile>($"pmm:{token}", out var file)) throw new NotFoundException(token);
        cache.Remove($"pmm:{token}");
        return file!;
    }
}
