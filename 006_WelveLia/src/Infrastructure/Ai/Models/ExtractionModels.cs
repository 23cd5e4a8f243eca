using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Infrastructure.Ai.Models;

// Process boundaries found in a document and the elements extracted within them. The *Response
// types are the LLM's structured answers; their JSON names are those of the services' schemas.

public class ProcessBoundary
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string SubprocessName { get; set; } = string.Empty;
    public string Goal { get; set; } = string.Empty;
    public List<Guid> InScopeFragmentIds { get; set; } = new();
    public List<Guid> OutOfScopeFragmentIds { get; set; } = new();
    public List<string> StartSignals { get; set; } = new();
    public List<string> EndSignals { get; set; } = new();
    public float Confidence { get; set; }
    public List<ProcessEvidence> Evidence { get; set; } = new();
    public string? ParentProcessId { get; set; }
    public int HierarchyLevel { get; set; }
}

public class ProcessEvidence
{
    public Guid FragmentId { get; set; }
    public string Quote { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}

public class FragmentCluster
{
    public string ClusterId { get; set; } = string.Empty;
    public List<Guid> FragmentIds { get; set; } = new();
}

/// <summary>Weights and limits of the fragment clustering that precedes boundary validation.</summary>
public class BoundaryExtractionConfig
{
    public float AlphaSemantic { get; set; } = 0.45f;
    public float BetaKeywords { get; set; } = 0.2f;
    public float GammaStructural { get; set; } = 0.2f;
    public float DeltaSequential { get; set; } = 0.1f;
    public float EpsilonReferences { get; set; } = 0.05f;
    public int KnnNeighbors { get; set; } = 30;
    public float HighConfidenceThreshold { get; set; } = 0.8f;
    public float LowConfidenceThreshold { get; set; } = 0.3f;
    public int MinClusterSize { get; set; } = 3;
    public int MaxClusterSize { get; set; } = 100;
}

public class ProcessBoundaryAnalysisResponse
{
    [JsonPropertyName("processes")] public List<SubprocessAnalysisResponse> Processes { get; set; } = new();
    [JsonPropertyName("out_of_scope_fragment_ids")] public List<string> OutOfScopeFragmentIds { get; set; } = new();
}

public class SubprocessAnalysisResponse
{
    [JsonPropertyName("subprocess_name")] public string? SubprocessName { get; set; }
    [JsonPropertyName("goal")] public string? Goal { get; set; }
    [JsonPropertyName("in_scope_fragment_ids")] public List<string> InScopeFragmentIds { get; set; } = new();
    [JsonPropertyName("out_of_scope_fragment_ids")] public List<string> OutOfScopeFragmentIds { get; set; } = new();
    [JsonPropertyName("start_signals")] public List<string>? StartSignals { get; set; }
    [JsonPropertyName("end_signals")] public List<string>? EndSignals { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
    [JsonPropertyName("evidence")] public List<EvidenceItem>? Evidence { get; set; }
}

public class EvidenceItem
{
    [JsonPropertyName("fragment_id")] public string FragmentId { get; set; } = string.Empty;
    [JsonPropertyName("quote")] public string Quote { get; set; } = string.Empty;
    [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
}
