/*
 * Lets the resume path reuse the chat orchestrator. ProcessResumeAsync forwards the request and
 * token unchanged to IntelligenceChatOrchestrator.ProcessAsync and returns that task without
 * awaiting it, so any result or exception passes straight through.
 */
using WelveLia.AI.Services.Intelligence;
using WelveLia.AI.Services.Watcher;

namespace WelveLia.Services.Intelligence;

/// <summary>
/// Adapter that fronts <see cref="IntelligenceChatOrchestrator"/> as an
/// <see cref="IResumeOrchestrator"/>.
/// </summary>
public sealed class ResumeOrchestratorAdapter : IResumeOrchestrator
{
    private readonly IntelligenceChatOrchestrator _orchestrator;

    public ResumeOrchestratorAdapter(IntelligenceChatOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public Task<IntelligenceChatResult> ProcessResumeAsync(
        IntelligenceOrchestratorRequest request, CancellationToken cancellationToken)
        => _orchestrator.ProcessAsync(request, cancellationToken);
}
