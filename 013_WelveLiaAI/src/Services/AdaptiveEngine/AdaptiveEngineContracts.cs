using WelveLia.AI.Models.AdaptiveEngine;
using WelveLia.AI.Models.ModelCalibration;

namespace WelveLia.AI.Services.AdaptiveEngine;

/// <summary>Adapts the system prompt to the user's client context (CCG).</summary>
public interface IAdaptiveEngine
{
    Task<AdaptiveEngineResult> AdaptAsync(string userId, CancellationToken cancellationToken = default);
}

/// <summary>Composes the system prompt from the base prompt and the knowledge layers that apply.</summary>
public interface IAdaptivePromptComposer
{
    AdaptivePromptResult Compose(WelveLia.AI.Models.Memory.ClientContext? clientContext);
    AdaptivePromptResult Compose(WelveLia.AI.Models.Memory.ClientContext? clientContext, PmKnowledgeTier? knowledgeTier);
}

/// <summary>Domain knowledge layer (DKL): prompt fragments per industry, role, function and maturity level; null when none is known.</summary>
public interface IDomainKnowledgeLayerService
{
    IndustryContext? GetIndustryContext(string industry);
    RolePlaybook? GetRolePlaybook(string role);
    FunctionContext? GetFunctionContext(string function);
    MaturityGuidance? GetMaturityGuidance(int level);
}
