/*
 * Workflow stages declared from planning through serialization, followed by Completed and Failed
 * values.
 */
namespace WelveLia.AI.Workflows;

public enum WorkflowStage
{
    Planning,
    ProcessAnalysis,
    StepExtraction,
    ArtifactDiscovery,
    ConnectionAnalysis,
    RoleAssignment,
    Validation,
    Layout,
    Serialization,
    Completed,
    Failed
}
