namespace WelveLia.AI.Services.ProcessKnowledge;

/// <summary>
/// PM knowledge layer for agent execution. <see cref="GetVersion"/> is the runtime marker of the PM program.
/// </summary>
public interface IProcessKnowledgeLayerService
{
    /// <summary>
    /// Prompt fragment for the given PM-competency tier.
    /// </summary>
    string GetPromptFragment(WelveLia.AI.Models.ModelCalibration.PmKnowledgeTier tier);

    /// <summary>
    /// PM program version.
    /// </summary>
    int GetVersion();
}
