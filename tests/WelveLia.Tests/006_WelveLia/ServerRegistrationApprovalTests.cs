using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.DTOs.ProcessModeling.Approval;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Application.Interfaces;
using WelveLia.Application.Interfaces.ProcessModeling.Approval;
using WelveLia.Infrastructure.Identity;
using WelveLia.Models.Enums.Approvals;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models.Approvals;
using Xunit;

namespace WelveLia.Tests.Server;

[Collection("Server")]
public class ServerRegistrationApprovalTests
{
    // A one-stage template with the admin as approver; a forked draft is sent for approval from it, the admin approves, the draft is published as the map's version.
    [Fact]
    public Task ApprovalRunFromTemplateToDecision() => ServerRegistrationJobsTests.WithServer(async sp =>
    {
        await ServerRegistrationJobsTests.EnableApproval(sp);
        var admin = (await sp.GetRequiredService<UserManager<ApplicationUser>>().FindByNameAsync("admin"))!;
        var adminId = Guid.Parse(admin.Id);
        var templateId = await sp.GetRequiredService<IApprovalTemplateService>().CreateApprovalTemplateAsync(new ApprovalTemplateDto
        {
            TemplateName = "One step", ApprovalName = "Check", BanChangeApprovers = false,
            Stages = [new ApprovalStageDto { StageName = "Check", Order = 1, BanChangeApprovers = false, ApprovalType = ApprovalType.Sequential,
                SuccessPrinciple = ApprovalSuccessPrinciple.AllApprove, Approvers = [new ApproverDto { Id = adminId, Order = 1 }] }],
        }, adminId, default);

        var maps = sp.GetRequiredService<IMapApplicationService>();
        var (mapId, draft) = await maps.CreateNewMapAsync("Order", Notations.BPMN, 1, adminId, null!);
        var (version, _) = await maps.ApplyBatchChangesToDraftAsync(new UserDto(adminId, null, "admin"), mapId, draft,
        [
            new AddNodeMapCommand { ActionId = Guid.NewGuid(), NodeId = Guid.NewGuid(), X = 0, Y = 0, Width = 100, Height = 50,
                Type = Notations.GetElements(Notations.BPMN).First(), Label = "Take" },
        ]);
        var fork = await maps.ForkMapAsync(mapId, draft, version, "Variant", adminId);

        await sp.GetRequiredService<IApprovalStartService>().StartApprovalAsync(new StartApprovalRequestDto
        {
            ProcessId = mapId, ApprovalTemplateId = templateId, BranchId = fork, Comment = "",
        }, new UserDto(adminId, null, "admin"), default);
        var approvals = sp.GetRequiredService<IApprovalProcessService>();
        Assert.Equal(ApprovalState.Approval, (await approvals.GetRunApprovalProcessAsync(mapId, default)).CurrentState);

        await approvals.RecordVoteAsync(mapId, adminId, true, "ok", default);

        var run = await approvals.GetRunApprovalProcessAsync(mapId, default);
        Assert.Equal(ApprovalState.Approved, run.CurrentState);
        var overview = await maps.GetBranchesOverviewAsync(mapId);
        Assert.Single(overview.PublishedVersions);
        Assert.Empty(overview.Drafts);
    });
}
