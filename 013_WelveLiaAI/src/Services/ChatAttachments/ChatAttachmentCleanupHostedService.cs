using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.ChatAttachments;

/// <summary>
/// Hourly removes chat attachments that stayed in a status longer than its TTL
/// (<see cref="ChatAttachmentOptions.TtlByStatus"/>, counted from the last update): file first, then the row.
/// </summary>
public sealed class ChatAttachmentCleanupHostedService(
    IServiceScopeFactory scopeFactory,
    IOptions<ChatAttachmentOptions> options,
    ILogger<ChatAttachmentCleanupHostedService> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
        do
        {
            try
            {
                await CleanupAsync(DateTime.UtcNow, stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogError(ex, "Chat attachment cleanup failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>Removes every expired attachment and returns how many were removed.</summary>
    public async Task<int> CleanupAsync(DateTime nowUtc, CancellationToken cancellationToken)
    {
        await using var scope = scopeFactory.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AiDbContext>();
        var storage = scope.ServiceProvider.GetRequiredService<IChatAttachmentStorage>();
        var removed = 0;
        foreach (var (status, ttl) in options.Value.TtlByStatus)
        {
            var cutoff = nowUtc - ttl;
            var expired = await db.ChatAttachments
                .Where(attachment => attachment.Status == status && attachment.UpdatedAt < cutoff)
                .ToListAsync(cancellationToken);
            foreach (var attachment in expired)
            {
                if (await storage.ExistsAsync(attachment.StoragePath, cancellationToken))
                    await storage.DeleteAsync(attachment.StoragePath, cancellationToken);
            }
            db.ChatAttachments.RemoveRange(expired);
            removed += expired.Count;
        }
        await db.SaveChangesAsync(cancellationToken);
        if (removed > 0)
            logger.LogInformation("Chat attachment cleanup removed {Count} attachments", removed);
        return removed;
    }
}
