using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Memory;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.Memory;

/// <summary>
/// Keeps the lasting parts of a user message as personal memory: sentences that ask to remember
/// something, state a preference or give a standing instruction. Sensitive sentences and ones the
/// user already has are skipped.
/// </summary>
public sealed class MemoryExtractionService(
    AiDbContext dbContext,
    IPrivacyClassifier privacyClassifier,
    ILogger<MemoryExtractionService> logger) : IMemoryExtractionService
{
    private static readonly (string Marker, MemoryCategory Category)[] Markers =
    [
        ("запомни", MemoryCategory.Fact), ("remember", MemoryCategory.Fact),
        ("я предпочитаю", MemoryCategory.Preference), ("мне удобнее", MemoryCategory.Preference),
        ("i prefer", MemoryCategory.Preference),
        ("всегда", MemoryCategory.Instruction), ("никогда", MemoryCategory.Instruction),
        ("always", MemoryCategory.Instruction), ("never", MemoryCategory.Instruction),
    ];

    public async Task ExtractAndSaveAsync(string userId, string userMessage, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(userMessage)) return;

        var candidates = userMessage.Split(['.', '!', '?', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(sentence => (Sentence: sentence, Marker: Markers.FirstOrDefault(marker => sentence.Contains(marker.Marker, StringComparison.OrdinalIgnoreCase))))
            .Where(item => item.Marker.Marker != null && !privacyClassifier.ClassifyDeterministic(item.Sentence).IsSensitive)
            .ToList();
        if (candidates.Count == 0) return;

        var existing = await dbContext.PersonalMemories.Where(entry => entry.UserId == userId)
            .Select(entry => entry.Content).ToListAsync(cancellationToken);
        var known = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var (sentence, marker) in candidates)
        {
            if (!known.Add(sentence)) continue;
            dbContext.PersonalMemories.Add(new PersonalMemoryEntry { UserId = userId, Category = marker.Category, Content = sentence });
        }
        await dbContext.SaveChangesAsync(cancellationToken);
        logger.LogDebug("Память пользователя {UserId}: {Count} кандидатов", userId, candidates.Count);
    }
}
