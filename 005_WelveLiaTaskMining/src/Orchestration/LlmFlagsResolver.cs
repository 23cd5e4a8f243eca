/*
 * Checks the completion side of the AI settings in the same way as the embedding check, returning
 * NotConfigured, Unsupported or Ready, with a reason only for the first two.
 */
using WelveLia.Application.Interfaces.Ai;

namespace WelveLia.TaskMining.Orchestration;

public sealed record LlmResolution(LlmResolutionKind Kind, string? Reason);

public static class LlmFlagsResolver
{
    public const string NotConfiguredReason =
        "Подключение к ИИ не настроено. Настройте раздел \"AI Ассистент\".";

    public const string GigaChatUnsupportedReason =
        "Провайдер GigaChat пока не поддержан в пайплайне Task Mining.";

    public static LlmResolution Resolve(AiRuntimeSettings? settings)
    {
        // Checks only the Completion section; the embedding section does not matter here.
        if (settings is null || !settings.Enabled || !settings.Completion.IsFullyConfigured)
        {
            return new LlmResolution(LlmResolutionKind.NotConfigured, NotConfiguredReason);
        }

        // Provider match ignores case.
        if (string.Equals(settings.Completion.Provider, "gigachat", StringComparison.OrdinalIgnoreCase))
        {
            return new LlmResolution(LlmResolutionKind.Unsupported, GigaChatUnsupportedReason);
        }

        return new LlmResolution(LlmResolutionKind.Ready, null);
    }
}
