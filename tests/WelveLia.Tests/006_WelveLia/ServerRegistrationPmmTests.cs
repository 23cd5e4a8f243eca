using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Services.ProcessModeling.Projections;
using WelveLia.InputModels;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Domain.Core.Licensing.Entity;
using QLicenseCore;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.PmmCore.Schema;
using WelveLia.PmmTools;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Services.ProcessModeling.Map.Export;
using WelveLia.Services.ProcessModeling.Map.Import;
using WelveLia.Shared.Constants;
using Xunit;

namespace WelveLia.Tests.Server;

[Collection("Server")]
public class ServerRegistrationPmmTests
{
    // A .pmm file with two nodes and a connector is imported into a new map, and the map is exported back to .pmm.
    [Fact]
    public Task PmmImportedIntoMapAndExportedBack() => ServerRegistrationJobsTests.WithServer(async sp =>
    {
        var maps = sp.GetRequiredService<IMapApplicationService>();
        // The seeded admin, given a Pro licence (the import endpoint asks for one).
        var db = sp.GetRequiredService<PSDatabaseContext>();
        var admin = await db.Users.SingleAsync(u => u.UserName == "admin");
        var userId = Guid.Parse(admin.Id);
        db.Add(new UserLicense { Name = "pro", LicenseType = PMLicenseTypes.Pro, EndDate = DateTime.UtcNow.AddDays(1), UserLicenseRelationships = [new() { UserId = admin.Id }] });
        await db.SaveChangesAsync();
        var (mapId, draft) = await maps.CreateNewMapAsync("Order", Notations.BPMN, 1, userId, null!);
        // The read model is written by the server's projection outbox worker: one pass of it.
        var projector = ActivatorUtilities.CreateInstance<ProjectionOutboxWorker>(sp);
        await projector.ProcessBatchAsync(default);
        var file = new ExportMap
        {
            Name = "Order", Notation = Notations.BPMN,
            Nodes =
            [
                new ExportNode { Id = "a", Type = "task", Text = "Take", X = 0, Y = 0, Width = 120, Height = 60 },
                new ExportNode { Id = "b", Type = "task", Text = "Pay", X = 200, Y = 0, Width = 120, Height = 60 },
            ],
            Connectors = [new ExportConnector { Id = Guid.NewGuid(), Type = "step", SourceNodeId = "a", TargetNodeId = "b", SourcePointIndex = 4, TargetPointIndex = 7 }],
        };
        var bytes = await new PSModelToPmmExport().GetExportFileByteArray(PSExportModel.Create(new Configuration(), [file]));

        var result = await sp.GetRequiredService<IMapImportService>().Import(new UserDto(userId, UserCategory.Admin, "Admin"), new MapImportCommand
        {
            MapId = mapId, BranchId = draft, ActionId = Guid.NewGuid(), TimeStamp = DateTime.UtcNow.Ticks, Format = PsFileFormat.Pmm,
            Importer = new ShortUserDto { Id = userId.ToString(), UserName = "user", DisplayName = "User" }, ImportData = new MemoryStream(bytes),
        }, new MapImportOptions(), default);
        Assert.True(result.IsSuccess, string.Join("; ", result.Errors.Select(e => e.ToString())));
        var map = await maps.GetMapVersionAsync(mapId, draft, long.MaxValue);
        Assert.Equal(2, map.Nodes.Count);
        Assert.Single(map.Connectors);

        await projector.ProcessBatchAsync(default);
        await sp.GetRequiredService<WelveLia.Services.Interfaces.IChatService>().SendChatByProcess(new ChatMessageRequest { ProcessId = mapId, Text = "Check the payment" }, userId);
        var export = sp.GetRequiredService<IMapExportService>();
        await export.Export(new ExportMapPmmJob(Guid.NewGuid(), "t1", mapId, draft, PsFileFormat.Pmm, new MapExportOptions { ExportComments = true }, [], [], "Order"), default);
        var model = new PSModelFromPmmImport().GetImportModel(new MemoryStream(export.DownloadMap("t1").Bytes));
        var comment = Assert.Single(model.Configuration.Comments);
        Assert.Equal(("Check the payment", null), (comment.Text, comment.ParentId)); // top-level, as the import takes it back
        var read = Assert.Single(model.Maps);
        Assert.Equal(["Pay", "Take"], read.Nodes!.Select(n => n.Text).Order());
        var c = Assert.Single(read.Connectors!);
        Assert.Equal(("Take", "Pay"), (read.Nodes!.Single(n => n.Id == c.SourceNodeId).Text, read.Nodes!.Single(n => n.Id == c.TargetNodeId).Text));
    });
}
