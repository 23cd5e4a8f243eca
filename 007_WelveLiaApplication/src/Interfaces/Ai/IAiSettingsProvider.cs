/*
 * Declares async access to the AI runtime settings, plus a separate enabled check.
 */
namespace WelveLia.Application.Interfaces.Ai;

public interface IAiSettingsProvider
{
    Task<AiRuntimeSettings> GetAiSettingsAsync(CancellationToken ct = default);
    Task<bool> IsAiEnabledAsync(CancellationToken ct = default);
}
