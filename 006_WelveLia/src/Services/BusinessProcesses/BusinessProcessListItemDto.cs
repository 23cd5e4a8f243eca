namespace WelveLia.Services.BusinessProcesses;

/// <summary>One row of the business-process list (GET api/ai/processes).</summary>
public sealed record BusinessProcessListItemDto(
    Guid Id,
    string Name,
    string? Description,
    Guid OwnerUserId,
    Guid? IntentMapId,
    string Observability,
    DateTime CreatedAt,
    DateTime UpdatedAt);
