using System.Text.Json.Serialization;
using WelveLia.Application.DTOs.AiWizard;

namespace WelveLia.Infrastructure.Ai.Services;

// Elements extracted within one process boundary (ProcessElementsExtractionService) and the LLM's
// structured answers they come from; JSON names are those of the service's schemas.

public class ProcessEvent
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string BpmnType { get; set; } = "None";
    public string? Trigger { get; set; }
    public string? ThrowOrCatch { get; set; }
    public float Confidence { get; set; }
}

public class ProcessEvents
{
    public List<ProcessEvent> StartEvents { get; set; } = new();
    public List<ProcessEvent> IntermediateEvents { get; set; } = new();
    public List<ProcessEvent> EndEvents { get; set; } = new();
}

public class EventExtractionResult
{
    public ProcessEvents Events { get; set; } = new();
    public List<ProcessStepDto> StartEventNodes { get; set; } = new();
    public List<ProcessStepDto> IntermediateEventNodes { get; set; } = new();
    public List<ProcessStepDto> EndEventNodes { get; set; } = new();
}

public class GatewayExtractionResult
{
    public List<ProcessStepDto> GatewayNodes { get; set; } = new();
    public List<ProcessConnectionDto> Connections { get; set; } = new();
}

public class ProcessRole
{
    public string RoleName { get; set; } = string.Empty;
    public string RoleType { get; set; } = "person";
    public List<string> Synonyms { get; set; } = new();
    public float Confidence { get; set; }
    public List<RoleResponsibility> Responsibilities { get; set; } = new();
}

public class RoleResponsibility
{
    public string StepId { get; set; } = string.Empty;
    public string ResponsibilityType { get; set; } = "responsible";
}

public class RolesExtractionResult
{
    public List<ProcessRole> Roles { get; set; } = new();
    public List<ProcessStepDto> PoolNodes { get; set; } = new();
    public Dictionary<string, Guid> StepToPoolMapping { get; set; } = new();
}

public class DataExtractionResult
{
    public List<ProcessStepDto> DataObjectNodes { get; set; } = new();
    public List<ProcessStepDto> DataStorageNodes { get; set; } = new();
    public List<ProcessConnectionDto> DataConnections { get; set; } = new();
}

public class BusinessObjectExtractionResult
{
    public List<ProcessStepDto> ProductNodes { get; set; } = new();
    public List<ProcessStepDto> RiskNodes { get; set; } = new();
    public List<ProcessStepDto> EntityNodes { get; set; } = new();
    public List<ProcessStepDto> ClusterNodes { get; set; } = new();
    public List<ProcessConnectionDto> BusinessObjectConnections { get; set; } = new();
}

public class EventsAnalysisResponse
{
    [JsonPropertyName("events")] public List<EventAnalysisItem>? Events { get; set; }
}

public class EventAnalysisItem
{
    [JsonPropertyName("event_type")] public string? EventType { get; set; }
    [JsonPropertyName("bpmn_type")] public string? BpmnType { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("trigger")] public string? Trigger { get; set; }
    [JsonPropertyName("throw_or_catch")] public string? ThrowOrCatch { get; set; }
    [JsonPropertyName("related_step_id")] public string? RelatedStepId { get; set; }
    [JsonPropertyName("attachment_type")] public string? AttachmentType { get; set; }
    [JsonPropertyName("fragment_ids")] public List<string>? FragmentIds { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

public class GatewaysAnalysisResponse
{
    [JsonPropertyName("gateways")] public List<GatewayAnalysisItem>? Gateways { get; set; }
}

public class GatewayAnalysisItem
{
    [JsonPropertyName("from_step_id")] public string? FromStepId { get; set; }
    [JsonPropertyName("condition")] public string? Condition { get; set; }
    [JsonPropertyName("gateway_type")] public string? GatewayType { get; set; }
    [JsonPropertyName("outcomes")] public List<GatewayOutcome>? Outcomes { get; set; }
    [JsonPropertyName("fragment_ids")] public List<string>? FragmentIds { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

public class GatewayOutcome
{
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("to_step_id")] public string ToStepId { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string? Description { get; set; }
}

public class RolesAnalysisResponse
{
    [JsonPropertyName("roles")] public List<RoleAnalysisItem>? Roles { get; set; }
}

public class RoleAnalysisItem
{
    [JsonPropertyName("role_name")] public string? RoleName { get; set; }
    [JsonPropertyName("role_type")] public string? RoleType { get; set; }
    [JsonPropertyName("synonyms")] public List<string>? Synonyms { get; set; }
    [JsonPropertyName("responsibilities")] public List<RoleResponsibilityItem>? Responsibilities { get; set; }
    [JsonPropertyName("fragment_ids")] public List<string>? FragmentIds { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

public class RoleResponsibilityItem
{
    [JsonPropertyName("step_id")] public string? StepId { get; set; }
    [JsonPropertyName("responsibility_type")] public string? ResponsibilityType { get; set; }
}

public class DataObjectsAnalysisResponse
{
    [JsonPropertyName("data_objects")] public List<DataObjectAnalysisItem>? DataObjects { get; set; }
}

public class DataObjectAnalysisItem
{
    [JsonPropertyName("data_type")] public string? DataType { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("related_step_ids")] public List<string>? RelatedStepIds { get; set; }
    [JsonPropertyName("operations")] public List<DataOperation>? Operations { get; set; }
    [JsonPropertyName("fragment_ids")] public List<string>? FragmentIds { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}

public class DataOperation
{
    [JsonPropertyName("step_id")] public string? StepId { get; set; }
    [JsonPropertyName("operation_type")] public string? OperationType { get; set; }
}

public class BusinessObjectsAnalysisResponse
{
    [JsonPropertyName("business_objects")] public List<BusinessObjectAnalysisItem>? BusinessObjects { get; set; }
}

public class BusinessObjectAnalysisItem
{
    [JsonPropertyName("object_type")] public string? ObjectType { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("related_step_ids")] public List<string>? RelatedStepIds { get; set; }
    [JsonPropertyName("interaction_type")] public string? InteractionType { get; set; }
    [JsonPropertyName("fragment_ids")] public List<string>? FragmentIds { get; set; }
    [JsonPropertyName("confidence")] public double Confidence { get; set; }
}
