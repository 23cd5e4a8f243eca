/*
 * Collects what a process map creation attempt produces: success state with its retry count and
 * messages, an optional clarification question, and both the abstract graph and the implementation
 * map, together with pool, participant and validation data.
 */
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.Map;
using WelveLia.AI.Workflows;

namespace WelveLia.AI.Models;

public class ProcessMapCreationResult
{
    public bool IsSuccess { get; set; }
    public string SerializedMap { get; set; } = string.Empty;
    public int RetryCount { get; set; }
    
    public List<string> Warnings { get; set; } = new();
    public List<string> Errors { get; set; } = new();
    
    public string? ClarificationQuestion { get; set; }
    public ProcessMapDto? AbstractGraph { get; set; }
    public MapDto? ImplementationMap { get; set; }

    public List<PoolAssignment> PoolAssignments { get; set; } = new();
    public List<ProcessParticipant> Participants { get; set; } = new();

    public GraphValidationResult? ValidationResult { get; set; }
}
