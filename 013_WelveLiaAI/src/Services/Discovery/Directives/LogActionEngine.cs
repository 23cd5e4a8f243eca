using Microsoft.Extensions.Logging;
using WelveLia.AI.Models.Graph;

namespace WelveLia.AI.Services.Discovery.Directives;

/// <summary>
/// Log action engine — logs directive triggers to structured logs only.
/// No external system calls. Minimal viable implementation.
/// </summary>
public sealed class LogActionEngine : IActionEngine
{
    private readonly ILogger<LogActionEngine> _logger;

    public LogActionEngine(ILogger<LogActionEngine> logger)
    {
        _logger = logger;
    }

    public Task<string> ExecuteAsync(
        PigDirective directive,
        DirectiveEvalResult result,
        CancellationToken cancellationToken)
    {
        var message = $"Directive '{directive.Name}' triggered: {result.Reasoning}";

        // The comparison is exact and case-sensitive. Only "Notify" logs as a warning, and any
        // other action type, null included, logs at Information.
        if (directive.ActionType == "Notify")
        {
            _logger.LogWarning("DIRECTIVE NOTIFICATION: {Message}", message);
        }
        else
        {
            _logger.LogInformation("Directive triggered: {Message}", message);
        }

        // The method completes synchronously and returns the same text it logged.
        return Task.FromResult(message);
    }
}
