using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using WelveLia.AI.Configuration;
using WelveLia.AI.Services;

namespace WelveLia.AI.HostedServices;

/// <summary>
/// At start-up indexes the knowledge-base documents found under DocumentsPath, when
/// EnableAutoIndexing is on. A failure is logged and does not stop the host.
/// </summary>
public sealed class KnowledgeBaseIndexingHostedService(
    IServiceScopeFactory scopeFactory,
    IOptions<KnowledgeBaseSettings> settings,
    ILogger<KnowledgeBaseIndexingHostedService> logger) : BackgroundService
{
    private static readonly string[] Extensions = [".md", ".txt", ".pdf", ".docx"];

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var options = settings.Value;
        if (!options.EnableAutoIndexing || !Directory.Exists(options.DocumentsPath)) return;
        var files = Directory.EnumerateFiles(options.DocumentsPath, "*", SearchOption.AllDirectories)
            .Where(file => Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (files.Count == 0) return;
        try
        {
            await using var scope = scopeFactory.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<IKnowledgeBaseService>()
                .IndexDocumentsAsync(files, options.DefaultLanguage, stoppingToken);
            logger.LogInformation("База знаний: проиндексировано {Count} документов", files.Count);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "База знаний: индексация не выполнена");
        }
    }
}
