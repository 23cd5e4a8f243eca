namespace WelveLia.AI.Services.Mcp;

// Results of the Operator's MCP tools (list sources, compile, extract, extraction status), as their JSON reads.

public sealed record DataSourceInfo(string Id, string Name, string? Type, string? Status = null);

public sealed record OperatorError(string Message, string? Code = null);

public sealed record ClarificationQuestion(string Question, IReadOnlyList<string>? Options, string? Default);

public sealed record SampleEvent(string CaseId, string Activity, string? Timestamp, string? Resource);

public sealed record CompileResult
{
    public string? MappingId { get; init; }
    public string? Status { get; init; }
    public bool NeedsClarification { get; init; }
    public IReadOnlyList<ClarificationQuestion>? Questions { get; init; }
    public IReadOnlyList<SampleEvent>? Sample { get; init; }
    public OperatorError? Error { get; init; }
    public bool HasError => Error is not null;
}

public sealed record ExtractResult(string? JobId, string? Mode, OperatorError? Error);

public sealed record ExtractionStatusResult(string JobId, string Status, long EventsExtracted, long EventsDelivered, long TotalEvents, string? Error, bool CanResume);
