namespace WelveLia.ViewModels.Discovery;

/// <summary>Status of a discovery job.</summary>
public sealed record DiscoveryStatusResponse(
    Guid ContextId,
    string Status,
    string? LastCompletedSignal,
    string? Error,
    DateTime CreatedAt,
    DateTime? CompletedAt);

/// <summary>Results of a discovery job.</summary>
public sealed record DiscoveryResultsResponse(
    Guid PigProcessMapId,
    List<DiscoveryStepDto> Steps,
    List<DiscoveryVariantDto> Variants,
    List<DiscoveryEntityLinkDto> EntityLinks);

/// <summary>A reconstructed action from discovery pipeline output.</summary>
public sealed record DiscoveryStepDto(
    Guid Id,
    string Name,
    int StepOrder);
