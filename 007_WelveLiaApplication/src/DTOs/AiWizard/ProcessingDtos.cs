namespace WelveLia.Application.DTOs.AiWizard;

/// <summary>Request to start AI Wizard processing of uploaded files.</summary>
public class StartProcessingRequestDto
{
    public List<Guid> FileIds { get; set; } = new();
    public string? SpaceName { get; set; }
    public ProcessingOptionsDto? Options { get; set; }
}

/// <summary>Answer to a start request: the job id, or why no job was started.</summary>
public class StartProcessingResponseDto
{
    public string? JobId { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int EstimatedDurationMinutes { get; set; }
    public int FileCount { get; set; }
}

/// <summary>Background job contract; Hangfire serializes it into the job.</summary>
public class ProcessingJobDto
{
    public string JobId { get; set; } = string.Empty;
    public List<Guid> FileIds { get; set; } = new();
    public Guid UserId { get; set; }
    public string? SpaceName { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Extraction options; null members fall back to the service defaults.</summary>
public class ProcessingOptionsDto
{
    public string? PreferredNotation { get; set; }
    public string? Language { get; set; }
    public float MinConfidence { get; set; }
    public int MaxProcesses { get; set; } = int.MaxValue;
    public bool EnableDetailedDescriptions { get; set; }
}

/// <summary>Stored state of a processing job.</summary>
public class ProcessingStatusDto
{
    public string JobId { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public ProcessingStatus Status { get; set; }
    public int Progress { get; set; }
    public ProcessingProgressDto? CurrentProgress { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public int TotalFiles { get; set; }
    public int ProcessedFiles { get; set; }
    public string? ErrorMessage { get; set; }
    public string? HangfireJobId { get; set; }
    public ProcessingResultDto? Result { get; set; }
}

/// <summary>Current stage of a running job.</summary>
public class ProcessingProgressDto
{
    public string? StageName { get; set; }
    public string? CurrentAction { get; set; }
    public int StageProgress { get; set; }
    public int TotalProgress { get; set; }
    public string? CurrentFileName { get; set; }
    public int? CurrentFileNumber { get; set; }
    public int? TotalFiles { get; set; }
}

/// <summary>Outcome of a finished job.</summary>
public class ProcessingResultDto
{
    public string JobId { get; set; } = string.Empty;
    public List<ProcessMapDto> ProcessMaps { get; set; } = new();
    public List<DocumentFragmentDto> DocumentFragments { get; set; } = new();
    public int TotalFragments { get; set; }
    public int TotalProcessMaps { get; set; }
    public ProcessingStatsDto? Statistics { get; set; }
    public TimeSpan ProcessingDuration { get; set; }
    public string? EmptyResultReason { get; set; }
}

/// <summary>Processing statistics of a job.</summary>
public class ProcessingStatsDto
{
}

/// <summary>Request to cluster existing process maps.</summary>
public class StartClusteringRequestDto
{
    public List<string> ProcessMapIds { get; set; } = new();
}

/// <summary>Answer to a clustering start request.</summary>
public class StartClusteringResponseDto
{
    public string? JobId { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int ProcessMapCount { get; set; }
}

/// <summary>Outcome of integrating generated maps into the repository.</summary>
public class IntegrateProcessMapsResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int IntegratedMapsCount { get; set; }
    public List<MapIntegrationResultDto> Results { get; set; } = new();
}

/// <summary>Outcome for one integrated map.</summary>
public class MapIntegrationResultDto
{
    public Guid? MapId { get; set; }
    public Guid? BranchId { get; set; }
    public string? Title { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int NodesCreated { get; set; }
    public int ConnectorsCreated { get; set; }
    public Guid? LinkedToNodeId { get; set; }
}

/// <summary>Request to suggest where generated maps attach in the process tree.</summary>
public class SuggestMapMappingsRequestDto
{
    public List<ProcessMapDto>? ProcessMaps { get; set; }
    public List<WelveLia.Application.DTOs.ProcessModeling.NodesMap.TreeNodeInfoDto>? TreeNodes { get; set; }
}

/// <summary>Answer to a mapping suggestion request.</summary>
public class SuggestMapMappingsResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}
