/*
 * Holds the mutable data that the process-map creation workflow fills in phase by phase: the
 * request inputs, the analysed participants, goal, inputs and outputs, then steps, connections,
 * pool assignments and the validation verdict. The smaller types below are the shapes the agents'
 * JSON replies deserialize into and that the workflow copies into the final graph.
 */
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.AI.Workflows;

/// <summary>
/// Состояние workflow для создания карты процесса.
/// </summary>
public class ProcessMapWorkflowState
{
    public string UserRequest { get; set; } = string.Empty;
    /// <summary>
    /// "BPMN" and "ru" apply only when the creator does not set Notation and Language.
    /// </summary>
    public string Notation { get; set; } = "BPMN";
    public string Language { get; set; } = "ru";

    public List<ProcessParticipant> Participants { get; set; } = new();
    public string? ProcessGoal { get; set; }
    public List<string> ProcessInputs { get; set; } = new();
    public List<string> ProcessOutputs { get; set; } = new();

    public List<ProcessStepDto> Steps { get; set; } = new();
    public List<ProcessConnectionDto> Connections { get; set; } = new();
    public List<PoolAssignment> PoolAssignments { get; set; } = new();

    /// <summary>
    /// As a const, this limit is shared by all instances and is not stored per state object.
    /// </summary>
    public const int MaxRetries = 3;
    public int RetryCount { get; set; }
    public GraphValidationResult? ValidationResult { get; set; }
    public WorkflowStage CurrentStage { get; set; }
    public List<Artifact> FoundArtifacts { get; set; } = new();
}

/// <summary>
/// Участник процесса (роль, исполнитель, группа).
/// </summary>
public class ProcessParticipant
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "role", but stays nullable because an agent reply can set it to null explicitly.
    /// </summary>
    public string? Type { get; set; } = "role";
    public string? Description { get; set; }
}

/// <summary>
/// Назначение шага на пул.
/// </summary>
public class PoolAssignment
{
    public Guid PoolId { get; set; }
    public string PoolName { get; set; } = string.Empty;
    /// <summary>
    /// These must equal ProcessStepDto.Id values exactly for ApplyPoolAssignments to set a step's
    /// GroupId.
    /// </summary>
    public List<string> StepIds { get; set; } = new();
}

/// <summary>
/// Артефакт (техническая заготовка).
/// </summary>
public class Artifact
{
    public string Type { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public float Relevance { get; set; }
}

/// <summary>
/// Результат валидации графа.
/// </summary>
public class GraphValidationResult
{
    public bool IsValid { get; set; }
    /// <summary>
    /// The lists start empty, yet a JSON null in an agent reply can still set them to null, which
    /// is why the workflow falls back to empty lists when reading them.
    /// </summary>
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> Suggestions { get; set; } = new();
}
