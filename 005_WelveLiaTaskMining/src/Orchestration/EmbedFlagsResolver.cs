/*
 * Decides whether the embedding side of the AI settings can be used, returning NotConfigured or
 * Unsupported with a user-facing reason, or Ready with the embedding model id.
 */
using WelveLia.Application.Interfaces.Ai;

namespace WelveLia.TaskMining.Orchestration;

public record EmbedResolution(
    EmbedResolutionKind Kind,
    string? Reason,
    string? Model);

public static class EmbedFlagsResolver
{
    public const string NotConfiguredReason =
        "Подключение к ИИ (модель эмбеддинга) не настроено. Настройте раздел \"AI Ассистент\".";

    public const string GigaChatUnsupportedReason =
        "Провайдер эмбеддинга GigaChat пока не поддержан в пайплайне Task Mining.";

    public static EmbedResolution Resolve(AiRuntimeSettings? settings)
    {
        // Missing settings, disabled AI or an incomplete embedding section all give the same
        // NotConfigured result with no model.
        if (settings is null || !settings.Enabled || !settings.Embedding.IsFullyConfigured)
        {
            return new EmbedResolution(EmbedResolutionKind.NotConfigured, NotConfiguredReason, null);
        }

        var embedding = settings.Embedding;
        // Case-insensitive match, so "GigaChat" and "GIGACHAT" are rejected too.
        if (string.Equals(embedding.Provider, "gigachat", StringComparison.OrdinalIgnoreCase))
        {
            return new EmbedResolution(EmbedResolutionKind.Unsupported, GigaChatUnsupportedReason, null);
        }

        return new EmbedResolution(EmbedResolutionKind.Ready, null, embedding.ModelId);
    }
}
