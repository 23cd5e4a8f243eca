/*
 * Adds a short system message to an agent's prompt that lists the current business process's
 * unacknowledged alerts, active directives and undismissed insights. The caller sets
 * BusinessProcessId first; while it is empty, nothing is added. Each context request runs three
 * read-only queries and formats the rows as a text block. A process with no matching rows, or any
 * exception while building, gives an empty context, so the agent still runs without this block.
 */
using Microsoft.Agents.AI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Persistence;

namespace WelveLia.AI.Services.Intelligence.Maf;

/// <summary>
/// AIContextProvider, который добавляет PKL-контекст к prompt'у агента — без
/// необходимости MCP roundtrip'а. Каждый агент получает свежий словарь
/// алертов/директив/инсайтов на старте run'а.
///
/// Inject происходит в InvokingCoreAsync (перед LLM call'ом) — PKL всегда свежий.
/// </summary>
public sealed class PklContextProvider : AIContextProvider
{
    private readonly AiDbContext _dbContext;
    private readonly ILogger<PklContextProvider> _logger;

    /// <summary>
    /// Row caps per section: 5 alerts, 5 insights and 10 directives, so the block stays at most 20
    /// item lines.
    /// </summary>
    private const int RecentAlertsLimit = 5;
    private const int RecentInsightsLimit = 5;
    private const int ActiveDirectivesLimit = 10;

    public PklContextProvider(AiDbContext dbContext, ILogger<PklContextProvider> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    public Guid BusinessProcessId { get; set; }

    protected override async ValueTask<AIContext> ProvideAIContextAsync(
        AIContextProvider.InvokingContext context,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty means no process was assigned; this returns early and skips all database
        // access.
        if (BusinessProcessId == Guid.Empty)
        {
            return new AIContext();
        }

        try
        {
            var snippet = await BuildContextSnippetAsync(cancellationToken);
            if (string.IsNullOrEmpty(snippet))
            {
                return new AIContext();
            }

            return new AIContext
            {
                Messages =
                [
                    new ChatMessage(ChatRole.System, snippet)
                ]
            };
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception,
                "PklContextProvider: сбой при сборке контекста для BP={BusinessProcessId} — продолжаем без PKL augmentation",
                BusinessProcessId);
            return new AIContext();
        }
    }

    private async Task<string?> BuildContextSnippetAsync(CancellationToken cancellationToken)
    {
        // Read once into a local so all three queries filter on the same id, even if the property
        // is changed while they run.
        var bpId = BusinessProcessId;

        // The queries are awaited one at a time because they share one DbContext, which does not
        // allow parallel operations.
        var alerts = await _dbContext.ComparisonRuleAlerts
            .AsNoTracking()
            .Where(alert => alert.BusinessProcessId == bpId && !alert.Acknowledged)
            .OrderByDescending(alert => alert.TriggeredAt)
            .Take(RecentAlertsLimit)
            .Select(alert => new { alert.Severity, alert.Title, alert.TriggeredAt })
            .ToListAsync(cancellationToken);

        var directives = await _dbContext.PigDirectives
            .AsNoTracking()
            .Where(directive => directive.BusinessProcessId == bpId && directive.Status == WelveLia.AI.Models.Graph.DirectiveStatus.Active)
            .OrderByDescending(directive => directive.UpdatedAt)
            .Take(ActiveDirectivesLimit)
            .Select(directive => new { directive.Name, directive.Description })
            .ToListAsync(cancellationToken);

        // Insights have no process id of their own here and are matched through their ProcessMap's
        // BusinessProcessId.
        var insights = await _dbContext.PigInsights
            .AsNoTracking()
            .Where(insight => insight.ProcessMap.BusinessProcessId == bpId && !insight.IsDismissed)
            .OrderByDescending(insight => insight.CreatedAt)
            .Take(RecentInsightsLimit)
            .Select(insight => new { insight.Severity, insight.Title })
            .ToListAsync(cancellationToken);

        // Returning null when all three lists are empty makes the caller return an empty context
        // instead of a header with no items.
        if (alerts.Count == 0 && directives.Count == 0 && insights.Count == 0)
        {
            return null;
        }

        var builder = new System.Text.StringBuilder();
        builder.AppendLine("## Контекст процесса (PKL):");
        builder.AppendLine();

        // Empty sections are skipped. For example, 2 alerts, 0 directives and 1 insight give the
        // header, two alert lines, one insight line and the closing sentence, with no directives
        // heading.
        if (alerts.Count > 0)
        {
            builder.AppendLine("Непросмотренные алерты:");
            foreach (var a in alerts)
            {
                // The format yyyy-MM-dd keeps only the date of TriggeredAt and drops the time.
                builder.AppendLine($"  - [{a.Severity}] {a.Title} ({a.TriggeredAt:yyyy-MM-dd})");
            }
            builder.AppendLine();
        }

        if (directives.Count > 0)
        {
            builder.AppendLine("Активные standing directives:");
            foreach (var d in directives)
            {
                builder.AppendLine($"  - {d.Name}: {d.Description}");
            }
            builder.AppendLine();
        }

        if (insights.Count > 0)
        {
            builder.AppendLine("Свежие инсайты:");
            foreach (var i in insights)
            {
                builder.AppendLine($"  - [{i.Severity}] {i.Title}");
            }
            builder.AppendLine();
        }

        // The closing instruction uses Append without a newline, so the block ends with no
        // trailing line break.
        builder.Append("Учитывай эту историю — не повторяй отвергнутое, развивай удавшееся, ");
        builder.Append("ссылайся на конкретные artifacts в ответе.");

        _logger.LogDebug("PklContextProvider: BP={BusinessProcessId} alerts={Alerts} directives={Directives} insights={Insights}",
            bpId, alerts.Count, directives.Count, insights.Count);

        return builder.ToString();
    }
}
