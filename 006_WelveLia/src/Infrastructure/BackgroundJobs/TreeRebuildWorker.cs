using WelveLia.Application.Interfaces.ProcessModeling.Tree;
using WelveLia.Services.ProcessModeling.Map;

namespace WelveLia.Infrastructure.BackgroundJobs;

/// <summary>
/// Keeps the process trees whole: at start it checks both trees with
/// <see cref="TreeConsistencyValidator"/> and rebuilds the one that has issues; then it drains
/// <see cref="IPropertyRebuildQueue"/>, rebuilding the analytic tree once for every batch queued.
/// </summary>
public class TreeRebuildWorker(IServiceScopeFactory scopes, IPropertyRebuildQueue propertyQueue,
    ILogger<TreeRebuildWorker> logger) : BackgroundService
{
    private static readonly TimeSpan Poll = TimeSpan.FromSeconds(2);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try { await ValidateAndRepairAsync(stoppingToken); }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { logger.LogError(ex, "Tree consistency check failed"); }

        while (!stoppingToken.IsCancellationRequested)
        {
            try { await DrainPropertyQueueAsync(stoppingToken); }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested) { logger.LogError(ex, "Analytic rebuild failed"); }
            try { await Task.Delay(Poll, stoppingToken); } catch (OperationCanceledException) { }
        }
    }

    public async Task ValidateAndRepairAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var result = await scope.ServiceProvider.GetRequiredService<TreeConsistencyValidator>().ValidateAsync(ct);
        var trees = scope.ServiceProvider.GetRequiredService<ITreeMaterializerService>();
        if (result.AnalyticIssues.Count > 0)
        {
            logger.LogWarning("Analytic tree has {Count} issues; rebuilding", result.AnalyticIssues.Count);
            await trees.RebuildAnalyticTreeAsync(ct);
        }
        if (result.ProductIssues.Count > 0)
        {
            logger.LogWarning("Product tree has {Count} issues; rebuilding", result.ProductIssues.Count);
            await trees.RebuildProductTreeAsync(ct);
        }
    }

    public async Task<int> DrainPropertyQueueAsync(CancellationToken ct)
    {
        int count = 0;
        while (propertyQueue.TryDequeueAnalytic(out _, out _)) count++;
        if (count == 0) return 0;
        await using var scope = scopes.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<ITreeMaterializerService>().RebuildAnalyticTreeAsync(ct);
        return count;
    }
}
