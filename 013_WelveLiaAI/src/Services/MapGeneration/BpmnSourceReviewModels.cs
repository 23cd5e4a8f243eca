using System.Text.Json.Serialization;

namespace WelveLia.AI.Services.MapGeneration;

public sealed record BpmnSourceExclusion(string SourceId, string Reason);

/// <summary>A numbered paragraph of the source text (P0001…), the unit plans and nodes cite.</summary>
public sealed record BpmnSourceParagraph(string Id, string Text);

/// <summary>One scenario of a document plan: its operative source paragraphs, heading context, and when it applies.</summary>
public sealed record BpmnScenarioPlan(
    string Id,
    string Name,
    IReadOnlyList<string> SourceIds,
    IReadOnlyList<string>? ContextSourceIds = null,
    string? SelectionCondition = null
);

/// <summary>
/// JsonRequired makes deserialization throw when Composition is missing from the JSON; the "single"
/// default applies only when the record is built in code.
/// </summary>
public sealed record BpmnDocumentPlan(
    string Name,
    IReadOnlyList<BpmnScenarioPlan> Scenarios,
    IReadOnlyList<BpmnSourceExclusion> Exclusions,
    [property: JsonRequired] string Composition = "single"
);

public sealed record BpmnGeneratedNode(
    string Id,
    string Name,
    string Type,
    string Responsible,
    string Description,
    IReadOnlyList<string> SourceIds
);

public sealed record BpmnGeneratedFlow(string Id, string Source, string Target, string Condition);

public sealed record BpmnScenarioGraph(
    IReadOnlyList<BpmnGeneratedNode> Nodes,
    IReadOnlyList<BpmnGeneratedFlow> Flows,
    IReadOnlyList<string> Assumptions
);

public sealed record BpmnReviewIssue(string ScenarioId, string Message);

/// <summary>
/// IsValid is stored as given, not derived from Errors.
/// </summary>
public sealed record BpmnSourceReview(
    bool IsValid,
    IReadOnlyList<BpmnReviewIssue> Errors,
    IReadOnlyList<string> Warnings
);
