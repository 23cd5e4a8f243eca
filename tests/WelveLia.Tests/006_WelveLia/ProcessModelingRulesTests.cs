using FluentValidation;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using WelveLia.Application.Commands.Map;
using WelveLia.Application.Commands.Map.Connectors;
using WelveLia.Application.Commands.Map.Nodes;
using WelveLia.Application.DTOs.ProcessModeling.ApprovalTemplates;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Services.OrgStructure;
using WelveLia.Services.ProcessModeling.Approval;
using WelveLia.Services.ProcessModeling.Approval.Validations;
using WelveLia.Services.ProcessModeling.Map;
using WelveLia.Shared.Enums;
using Xunit;
using ChangeType = WelveLia.Application.DTOs.ProcessModeling.Approval.HistoryActionTypes.ApproverChangeType;

namespace WelveLia.Tests.Server;

public class ProcessModelingRulesTests
{
    private static readonly IStringLocalizer<SharedResource> Localizer = new StringLocalizer<SharedResource>(
        new ResourceManagerStringLocalizerFactory(
            Options.Create(new LocalizationOptions { ResourcesPath = "Resources" }), NullLoggerFactory.Instance));

    // An approval runs Draft → InEditing → Approval → NeedsRevision/Cancelled…; a jump is refused.
    [Fact]
    public void Approval_state_machine_allows_its_steps_and_refuses_jumps()
    {
        var validator = new StateTransitionValidator(new TransitionModelValidator(Localizer));

        validator.ValidateTransition(ApprovalState.Draft, ApprovalState.InEditing, false);
        validator.ValidateTransition(ApprovalState.InEditing, ApprovalState.Approval, false);
        validator.ValidateTransition(ApprovalState.Approval, ApprovalState.NeedsRevision, false);
        validator.ValidateTransition(ApprovalState.NeedsRevision, ApprovalState.InEditing, false);
        validator.ValidateTransition(ApprovalState.Cancelled, ApprovalState.ScheduledPublication, false, DateTime.UtcNow);

        Assert.Throws<ValidationException>(() => validator.ValidateTransition(ApprovalState.Draft, ApprovalState.Published, false));
        Assert.Throws<ValidationException>(() => validator.ValidateTransition(ApprovalState.Approval, ApprovalState.Approval, false));
        // Scheduling a publication needs its date.
        Assert.Throws<ValidationException>(() => validator.ValidateTransition(ApprovalState.Cancelled, ApprovalState.ScheduledPublication, false));
    }

    private static ApprovalApproverRun Run(Guid approver, ushort order, params Guid[] deputies) =>
        new() { Id = Guid.NewGuid(), ApproverId = approver, Order = order, Deputies = deputies };

    // Changing a stage's approvers: a new one is added, a dropped one removed, a reordered one moved,
    // a changed deputy list reported; who already voted stays untouched.
    [Fact]
    public void Approver_change_detection_reports_added_removed_moved_and_deputies()
    {
        Guid voted = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), d1 = Guid.NewGuid(), d2 = Guid.NewGuid();
        var votedRun = Run(voted, 1);
        votedRun.HasApproved = true;
        var stage = Guid.NewGuid();

        var changes = ApproverChangeDetector.Detect(
            [votedRun],
            [Run(a, 2), Run(b, 3, d1)],
            [new ApproverDto { Id = voted, Order = 1 }, new ApproverDto { Id = b, Order = 2, Deputies = [d2] }, new ApproverDto { Id = c, Order = 3 }],
            stage, isSequential: true);

        Assert.Equal([c], changes.Added.Select(r => r.ApproverId));
        Assert.Equal([a], changes.Removed.Select(r => r.ApproverId));
        Assert.Equal([b], changes.Moved.Select(r => r.ApproverId));
        var deputies = Assert.Single(changes.UpdatedDeputies);
        Assert.Equal([d2], deputies.AddedDeputies);
        Assert.Equal([d1], deputies.RemovedDeputies);
        Assert.Contains(votedRun, changes.ResultApprovers);
        Assert.All(changes.NewNonVotedRuns, r => Assert.Equal(stage, r.ApprovalStageRunId));
        Assert.Equal(
            [(c, ChangeType.Added), (a, ChangeType.Removed), (b, ChangeType.Moved), (b, ChangeType.Updated)],
            changes.HistoryActions.Select(h => (h.userId, h.changeType)));
    }

    // The approval state a branch shows: published branches follow their version's approval, drafts
    // other than the approval's own go to InEditing while approval is on.
    [Fact]
    public void Branch_approval_state_follows_branch_kind_and_published_version()
    {
        var branch = Guid.NewGuid();
        Assert.Null(BranchApprovalStateResolver.Resolve(false, false, true, ApprovalState.Approval, null, branch, true));
        Assert.Equal(ApprovalState.Published, BranchApprovalStateResolver.Resolve(false, true, true, ApprovalState.Approval, null, branch, true));
        Assert.Equal(ApprovalState.Published, BranchApprovalStateResolver.Resolve(false, true, false, null, null, branch, true));
        Assert.Equal(ApprovalState.ReadyForPublication, BranchApprovalStateResolver.Resolve(false, true, false, ApprovalState.Approval, null, branch, true));
        Assert.Equal(ApprovalState.ScheduledPublication, BranchApprovalStateResolver.Resolve(false, true, false, ApprovalState.ScheduledPublication, null, branch, true));
        Assert.Equal(ApprovalState.Approval, BranchApprovalStateResolver.Resolve(true, false, false, ApprovalState.Approval, branch, branch, true));
        Assert.Equal(ApprovalState.InEditing, BranchApprovalStateResolver.Resolve(true, false, false, ApprovalState.Approval, Guid.NewGuid(), branch, true));
        Assert.Null(BranchApprovalStateResolver.Resolve(true, false, false, null, null, branch, false));
    }

    // A batch that adds nodes and removes others runs additions first and removals last; a connector
    // removal that the removal of one of its nodes already carries is dropped.
    [Fact]
    public void Map_command_batch_drops_cascaded_connector_removals_and_orders_by_kind()
    {
        Guid kept = Guid.NewGuid(), removed = Guid.NewGuid(), other = Guid.NewGuid();
        Guid cascaded = Guid.NewGuid(), standalone = Guid.NewGuid();
        var removeNode = new RemoveNodeMapCommand(removed) { ActionId = Guid.NewGuid() };
        var removeCascaded = new RemoveConnectorMapCommand(cascaded) { ActionId = Guid.NewGuid() };
        var removeStandalone = new RemoveConnectorMapCommand(standalone) { ActionId = Guid.NewGuid() };
        var addNode = new AddNodeMapCommand { ActionId = Guid.NewGuid(), NodeId = Guid.NewGuid(), X = 0, Y = 0, Width = 100, Height = 60, Type = "task" };

        var result = BatchCommandPreprocessor.Process(
            [removeNode, removeCascaded, removeStandalone, addNode],
            id => id == cascaded ? (kept, removed) : id == standalone ? (kept, other) : null);

        Assert.Equal(new BaseMapCommand[] { addNode, removeStandalone, removeNode }, result);
    }

    // The simple org-structure template: units (with a parent link), positions and employees, joined
    // one-to-many from unit to position to employee.
    [Fact]
    public void Simple_org_structure_template_builds_units_positions_and_employees()
    {
        var template = new OrgStructureTemplateService(Localizer).BuildTemplate(OrgStructureTemplate.SimplePattern, true);

        Assert.Equal(3, template.Datasets.Count());
        Assert.False(template.IsBusinessRolesEnabled);
        Assert.Equal(3, template.Relations.Count());
        Assert.All(template.Relations, r => Assert.Equal(ModelRelationshipType.OneToMany, r.RelationshipType));
        var units = template.Datasets.First();
        var selfLink = template.Relations.First();
        Assert.Equal(units.Id, selfLink.ParentDataSetId);
        Assert.Equal(units.Id, selfLink.ChildDataSetId);
        Assert.All(template.Datasets, ds => Assert.Single(ds.Fields, f => f.IsPrimaryKey));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            new OrgStructureTemplateService(Localizer).BuildTemplate((OrgStructureTemplate)99, false));
    }
}
