/*
 * Persists token usage records through the database context and enforces monthly token limits
 * against them. Logging stores one row per call, with the total computed as input plus output, and
 * saves it at once. The budget check sums totals for the current UTC calendar month, testing a
 * global budget first and then a per-user one. It returns a message naming the exhausted budget,
 * or null when the call may proceed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.TokenTracking;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.TokenTracking;

public sealed class TokenUsageLogger(
    AiDbContext dbContext,
    ILogger<TokenUsageLogger> logger) : ITokenUsageLogger
{
    public async Task LogAsync(TokenUsageEntry entry, CancellationToken cancellationToken = default)
    {
        // A null execution time is stored as 0.
        var usage = new AiTokenUsage
        {
            OperationType = entry.OperationType,
            UserId = entry.UserId,
            SessionId = entry.SessionId,
            Provider = entry.Provider,
            ModelId = entry.ModelId,
            InputTokens = entry.InputTokens,
            OutputTokens = entry.OutputTokens,
            TotalTokens = entry.InputTokens + entry.OutputTokens,
            ExecutionTimeMs = entry.ExecutionTimeMs ?? 0,
        };

        dbContext.TokenUsages.Add(usage);
        // Saves immediately, so each call costs a database round trip. Any exception here reaches
        // the caller.
        await dbContext.SaveChangesAsync(cancellationToken);

        logger.LogDebug(
            "Token usage: {Operation} {Input}in/{Output}out ({Provider}/{Model})",
            entry.OperationType, entry.InputTokens, entry.OutputTokens, entry.Provider, entry.ModelId);
    }

    public async Task<string?> CheckBudgetAsync(
        string? userId, string operationType,
        CancellationToken cancellationToken = default)
    {
        // Only usage rows whose CreatedAt is at or after 00:00 UTC on the 1st of the current month
        // count toward either limit.
        var startOfMonth = new DateTime(
            DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);

        // Global hard limit
        var globalBudget = await dbContext.TokenBudgets
            .FirstOrDefaultAsync(budget => budget.Scope == "global" && budget.IsActive, cancellationToken);

        // Only an active budget marked as a hard limit is enforced. A missing or soft budget skips
        // the global sum entirely.
        if (globalBudget is { IsHardLimit: true })
        {
            var globalUsed = await dbContext.TokenUsages
                .Where(usage => usage.CreatedAt >= startOfMonth)
                .SumAsync(usage => usage.TotalTokens, cancellationToken);

            // The >= comparison refuses the call once the limit is reached exactly: a limit of
            // 1000 with 1000 used is refused.
            if (globalUsed >= globalBudget.MonthlyLimitTokens)
            {
                return "Глобальный бюджет токенов исчерпан на этот месяц";
            }
        }

        // User-level limit
        if (userId is not null)
        {
            // Without a user id, the user-level check is skipped.
            var userBudget = await dbContext.TokenBudgets
                .FirstOrDefaultAsync(budget => budget.Scope == "user" && budget.ScopeId == userId && budget.IsActive, cancellationToken);

            if (userBudget is { IsHardLimit: true })
            {
                // Only rows tagged with this user id count, so usage logged without a user id
                // never counts against any user budget.
                var userUsed = await dbContext.TokenUsages
                    .Where(usage => usage.UserId == userId && usage.CreatedAt >= startOfMonth)
                    .SumAsync(usage => usage.TotalTokens, cancellationToken);

                if (userUsed >= userBudget.MonthlyLimitTokens)
                {
                    return "Ваш бюджет токенов исчерпан на этот месяц";
                }
            }
        }

        // Null means no hard limit is exhausted and the call may proceed.
        return null;
    }
}
