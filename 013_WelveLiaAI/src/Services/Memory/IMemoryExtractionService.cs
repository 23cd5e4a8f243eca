namespace WelveLia.AI.Services.Memory;

/// <summary>
/// Extrahuje potenciálne dlhodobo relevantné informácie z user-správ a uloží ich
/// ako UserMemoryFact kandidátov.
/// </summary>
public interface IMemoryExtractionService
{
    /// <summary>
    /// Analyzuje user-správu a uloží extrahovaných kandidátov.
    /// </summary>
    Task ExtractAndSaveAsync(string userId, string userMessage, CancellationToken cancellationToken = default);
}
