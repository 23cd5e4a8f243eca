using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Domain.ProcessModeling.Aggregates;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Constants;
using WelveLia.Domain.Core.Settings.Enums;
using Xunit;

namespace WelveLia.Tests.Server;

/// <summary>The jobs through the services of the started server (its own Program on fresh test databases).</summary>
// One collection: one started server, and Hangfire's storage is process-wide, so these run one after another.
[Collection("Server")]
public class ServerRegistrationJobsTests
{
    internal static async Task WithServer(Func<IServiceProvider, Task> job)
    {
        var server = await ServerFixture.Shared;
        if (server is null) return;
        using var scope = server.Services.CreateScope();
        await job(scope.ServiceProvider);
    }

    // Approval switched on as the settings endpoint saves it (its row ships with approval off).
    internal static Task EnableApproval(IServiceProvider sp) => sp.GetRequiredService<ISettingsService>().CreateOrUpdateSettingAsync(
        new() { Setting = new() { ["Enabled"] = new() { Value = "true" } } }, nameof(SettingsKey.agreement));

    // A map is drawn (two nodes and a connector), forked into a branch, and the fork's draft is published.
    [Fact]
    public Task MapDrawnForkedAndPublished() => WithServer(async sp =>
    {
        await EnableApproval(sp);
        var maps = sp.GetRequiredService<IMapApplicationService>();
        var userId = Guid.NewGuid();
        var (mapId, draft) = await maps.CreateNewMapAsync("Order", Notations.BPMN, 1, userId, null!);
        var (a, b, callout) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var type = Notations.GetElements(Notations.BPMN).First();
        var anchor = new ConnectorAnchor(0.5, 0.5);
        var (version, _) = await maps.ApplyBatchChangesToDraftAsync(new UserDto(userId, null, "User"), mapId, draft,
        [
            new AddNodeMapCommand { ActionId = Guid.NewGuid(), NodeId = a, X = 0, Y = 0, Width = 100, Height = 50, Type = type, Label = "Take" },
            new AddNodeMapCommand { ActionId = Guid.NewGuid(), NodeId = b, X = 200, Y = 0, Width = 100, Height = 50, Type = type, Label = "Pay" },
            new AddConnectorMapCommand { ActionId = Guid.NewGuid(), ConnectorId = Guid.NewGuid(), FromNodeId = a, ToNodeId = b,
                Type = WelveLia.Shared.Enums.ConnectionType.Default, SourceAnchor = anchor, TargetAnchor = anchor },
            new WelveLia.Application.Commands.Map.Calloout.AddCalloutMapCommand { ActionId = Guid.NewGuid(), CalloutId = callout, NodeId = a, X = 0, Y = 80, Width = 80, Height = 40 },
        ]);
        // The canvas the client reads, as the projection outbox worker writes it.
        await ActivatorUtilities.CreateInstance<WelveLia.Services.ProcessModeling.Projections.ProjectionOutboxWorker>(sp).ProcessBatchAsync(default);
        var canvas = await sp.GetRequiredService<PSDatabaseContext>().MapProjections.SingleAsync(m => m.MapId == mapId && m.BranchId == draft);
        Assert.Equal((a, b), (canvas.Connectors.Single().Source, canvas.Connectors.Single().Target));
        Assert.Equal(callout, canvas.Callouts.Single().Id);

        var fork = await maps.ForkMapAsync(mapId, draft, version, "Variant", userId);
        var forked = await maps.GetMapVersionAsync(mapId, fork, long.MaxValue);
        Assert.Equal(2, forked.Nodes.Count);
        Assert.Single(forked.Connectors);

        var published = await maps.PublishDraftAsNewMainlineAsync(mapId, fork, userId);
        Assert.True(await maps.IsBranchPublishedAsync(published.TargetBranchId));
    });
}
