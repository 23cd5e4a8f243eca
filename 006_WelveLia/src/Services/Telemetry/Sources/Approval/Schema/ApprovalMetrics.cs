using System.Text.Json.Serialization;
using WelveLia.Services.Telemetry.Sources.Approval.Schema;
using WelveLia.Domain.ProcessModeling.Entities.ApprovalTemplates;
using WelveLia.Shared.Enums;
using WelveLia.Models.Enums.Approvals;
using WelveLia.Shared.Models.Approvals;

namespace WelveLia.Services.Telemetry.Sources.Approval.Schema;

/// <summary>
/// Telemetry metrics for all approval templates in WelveLia.
/// </summary>
public readonly struct ApprovalMetrics {
    /// <summary>
    /// A bool is never null, so this is always written. A missing maps_by_status can be read
    /// against it.
    /// </summary>
    public bool ApprovalModeEnabled { get; init; }

    /// <summary>Number of maps per current approval state.</summary>
    public Dictionary<ApprovalState, int> MapsByStatus { get; init; }

    /// <summary>
    /// Keyed by template id.
    /// </summary>
    public Dictionary<Guid, ApprovalTemplateMetrics> Templates { get; init; }
}

/// <summary>
/// Telemetry metrics for a single approval template and its stages.
/// </summary>
public readonly struct ApprovalTemplateMetrics {
    /// <summary>
    /// The id is already the dictionary key in Templates, so it is left out of each value.
    /// </summary>
    [JsonIgnore]
    public Guid TemplateId { get; init; }

    public bool AutoPublish { get; init; }

    /// <summary>Number of approval edits.</summary>
    public int EditCount { get; init; }

    /// <summary>Number of approval stages in the template.</summary>
    public int StagesCount { get; init; }

    /// <summary>Number of maps currently bound to this template.</summary>
    public int TotalUsageCount { get; init; }
    public ApprovalStageMetrics[] Stages { get; init; }
}

/// <summary>
/// Telemetry metrics for a single approval stage.
/// </summary>
public readonly struct ApprovalStageMetrics {
    /// <summary>Number of approvers in the stage.</summary>
    public int ApproversCount { get; init; }

    /// <summary>Deputies raw data — used internally to compute the summary.</summary>
    [JsonIgnore]
    public ApprovalStageDeputy[] Deputies { get; init; }

    /// <summary>
    /// This is recomputed on every serialization from the ignored Deputies data, so only the
    /// summary reaches the file. Deputies must be set, because GroupBy on a null array throws and
    /// would fail the export. Approvers without deputies get no key. For example, deputies for
    /// approvers A, A and B give {A: 2, B: 1}.
    /// </summary>
    public Dictionary<Guid, int> DeputiesPerApprover =>
        Deputies.GroupBy(deputy => deputy.ApproverId)
            .ToDictionary(group => group.Key, group => group.Count());

    /// <summary>Whether time limit for casting a vote is enabled.</summary>
    public bool VoteTimeLimitEnabled { get; init; }

    /// <summary>Base voting time limit in days.</summary>
    public int? VoteLifetimeDays { get; init; }

    /// <summary>Increase the time to get to the abstained vote after reaching the minimum approval.</summary>
    public AbstainVoteStatus? AbstainedVotesStatus { get; init; }

    /// <summary>Whether vote changing is allowed.</summary>
    public bool AllowVoteChange { get; init; }

    /// <summary>Approval type of the stage.</summary>
    public ApprovalType ApprovalType { get; init; }

    /// <summary>How to evaluate to count as successful approval.</summary>
    public ApprovalSuccessPrinciple CompletionPrinciple { get; init; }

    /// <summary>Used if CompletionPrinciple evaluates to PercentageOfApprover as the target percentage of approvers that need to approve for the stage.</summary>
    public double? CompletionPercentage { get; init; }
}
